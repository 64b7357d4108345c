using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

// The launcher runs as the user starts it: its own copy of ValnoLor.exe in a folder of the test's,
// under Mono with the stand-in user32 (LD_LIBRARY_PATH) and MONO_IOMAP=all, on the display that
// the test command gives (xvfb-run).
public class WindowTests
{
	internal static string NewFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "valnolor-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValnoLor.exe"), Path.Combine(folder, "ValnoLor.exe"));
		return folder;
	}

	internal static Process Start(string Folder, string Arguments)
	{
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Folder, "ValnoLor.exe"), Arguments) { WorkingDirectory = Folder, UseShellExecute = false };
		info.EnvironmentVariables["MONO_IOMAP"] = "all";
		info.EnvironmentVariables["LD_LIBRARY_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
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

	[Fact]
	public void DemoPictureShowsTheWindow()
	{
		string folder = NewFolder(), picture = Path.Combine(folder, "pic.png");
		Assert.Equal(0, Run(folder, "demo " + picture));
		using (Bitmap shot = new Bitmap(picture))
		{
			Assert.Equal(new Size(560, 196), shot.Size);
			Color background = shot.GetPixel(0, 0);
			int other = 0;
			for (int x = 0; x < shot.Width; x++)
			{
				for (int y = 0; y < shot.Height; y++)
				{
					if (shot.GetPixel(x, y) != background)
					{
						other++;
					}
				}
			}
			Assert.True(other > 1000, "the picture holds little but the background");
		}
	}
}
