using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The stand-in update server listens on a fixed port, and the windows share one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the launcher as the user starts it: its own copy of ValnoLor.exe in a folder of the test's,
// under Mono with the stand-in user32 (LD_LIBRARY_PATH) and MONO_IOMAP=all, on the display that
// the test command gives (xvfb-run); its window is worked with xdotool.
internal static class Launcher
{
	internal static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

	internal static string NewFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "valnolor-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		File.Copy(Path.Combine(Built, "ValnoLor.exe"), Path.Combine(folder, "ValnoLor.exe"));
		return folder;
	}

	internal static Process Start(string Folder, string Arguments)
	{
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Folder, "ValnoLor.exe"), Arguments) { WorkingDirectory = Folder, UseShellExecute = false };
		info.EnvironmentVariables["MONO_IOMAP"] = "all";
		info.EnvironmentVariables["LD_LIBRARY_PATH"] = Built;
		return Process.Start(info);
	}

	internal static int Run(string Folder, string Arguments)
	{
		using (Process launcher = Start(Folder, Arguments))
		{
			Assert.True(launcher.WaitForExit(120000), "ValnoLor.exe " + Arguments + " did not end");
			return launcher.ExitCode;
		}
	}

	internal static string Log(string Folder)
	{
		string log = Path.Combine(Folder, "launcher.log");
		return File.Exists(log) ? File.ReadAllText(log) : "";
	}

	// Waits up to 60 s for the condition.
	internal static void WaitFor(Func<bool> Condition, string What)
	{
		for (int i = 0; i < 120 && !Condition(); i++)
		{
			Thread.Sleep(500);
		}
		Assert.True(Condition(), "waited in vain for " + What);
	}

	// The buttons, in the window's own coordinates.
	internal const int Row = 165, Website = 66, Language = 170, Pause = 374, Play = 491;

	internal static byte[] Xdo(string Program, string Arguments)
	{
		using (Process tool = Process.Start(new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
		using (MemoryStream output = new MemoryStream())
		{
			tool.StandardOutput.BaseStream.CopyTo(output);
			tool.WaitForExit();
			return output.ToArray();
		}
	}

	internal static void Click(int X)
	{
		Xdo("xdotool", "search --name ^ValnoLor$ mousemove --window %1 " + X + " " + Row + " click 1");
	}
}

// The stand-in update server (stubs/UpdateServer) serving a folder for as long as it is kept.
internal sealed class Server : IDisposable
{
	private readonly Process Process;

	internal Server(string Folder, string Version, string KeyFile = "")
	{
		Process = Process.Start(new ProcessStartInfo(Path.Combine(Launcher.Built, "UpdateServer.exe"), Folder + " " + Version + " " + KeyFile) { UseShellExecute = false, RedirectStandardOutput = true });
		Assert.NotNull(Process.StandardOutput.ReadLine());
	}

	// A served folder with the stand-in game and two data files, one that gzips and one that does not.
	internal static string Folder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "valnolor-served-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(folder, "Game", "Data"));
		File.Copy(Path.Combine(Launcher.Built, "Ashfall.exe"), Path.Combine(folder, "Game", "Ashfall.exe"));
		File.WriteAllBytes(Path.Combine(folder, "Game", "Data", "zeros.bin"), new byte[300000]);
		byte[] noise = new byte[200000];
		new Random().NextBytes(noise);
		File.WriteAllBytes(Path.Combine(folder, "Game", "Data", "noise.bin"), noise);
		return folder;
	}

	public void Dispose()
	{
		Process.Kill();
		Process.WaitForExit();
	}
}
