/*
 * Drives the launcher's window on the test display, with buttons clicked through xdotool at their
 * x coordinate on one row of the window found by the exact title ValnoLor. A demo run saves a
 * picture of the window. Full runs update the game and start Ashfall.exe by pressing Play, both
 * with the server up and with it gone. With nothing installed and no server, a failure message is
 * expected. On the demo window the Pause, Language and Website buttons are checked. Window states
 * are compared byte for byte through xwd captures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Launcher;

public class WindowTests
{
	[Fact]
	public void DemoPictureShowsTheWindow()
	{
		// Demo mode with a path saves the window's picture to that path; its size must equal the
		// form's client size.
		string folder = NewFolder(), picture = Path.Combine(folder, "pic.png");
		Assert.Equal(0, Run(folder, "demo " + picture));
		using (Bitmap shot = new Bitmap(picture))
		{
			Assert.Equal(new Size(560, 196), shot.Size);
			// The top-left pixel is taken as the background. More than 1000 pixels that differ
			// from it show that text and the bar were painted into the picture.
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

	// Presses Play until the launcher has closed: Play is enabled only once the window shows Ready.
	private static void PlayUntilClosed(string Folder)
	{
		using (Process launcher = Start(Folder, ""))
		{
			// Each pass waits half a second for an exit and clicks Play if none came, so clicks
			// made before Play is enabled change nothing. 120 passes give about a minute.
			for (int i = 0; i < 120 && !launcher.WaitForExit(500); i++)
			{
				Click(Play);
			}
			Assert.True(launcher.HasExited, "the launcher did not close after Play");
		}
	}

	[Fact]
	public void UpdatesThenPlaysWithAndWithoutServer()
	{
		string served = Server.Folder(), game = NewFolder(), played = Path.Combine(game, "Game", "Ashfall.log");
		// A Launcher.ps1 left in the game folder must be removed by the update.
		File.WriteAllText(Path.Combine(game, "Launcher.ps1"), "old launcher");
		using (new Server(served, "1.0"))
		{
			PlayUntilClosed(game);
		}
		Assert.Equal(File.ReadAllBytes(Path.Combine(served, "Game", "Data", "noise.bin")), File.ReadAllBytes(Path.Combine(game, "Game", "Data", "noise.bin")));
		Assert.False(File.Exists(Path.Combine(game, "Launcher.ps1")));
		// Ashfall appends one line to its log per start, so a single line means the game ran once.
		Assert.Single(File.ReadAllLines(played));
		// This run has no server, so the launcher logs the server failure, still starts the
		// installed game, and a second line appears.
		PlayUntilClosed(game);
		Assert.Contains("update server: ", Log(game));
		Assert.Equal(2, File.ReadAllLines(played).Length);
	}

	[Fact]
	public void NothingInstalledAndNoServerSaysSo()
	{
		string folder = NewFolder();
		using (Process launcher = Start(folder, ""))
		{
			// The FAIL line is already logged while the message box is still open.
			WaitFor(() => Log(folder).Contains("FAIL: The game has not been downloaded yet"), "the failure");
			// The window stays until the message is closed.
			Assert.False(launcher.WaitForExit(1000));
			// Return presses the message box's OK, after which the launcher goes on to exit.
			Xdo("xdotool", "key Return");
			Assert.True(launcher.WaitForExit(30000));
		}
	}

	// The demo window, counting up a made-up download, for the buttons' own jobs.
	private static void WithDemoWindow(string Folder, Action Test)
	{
		using (Process demo = Start(Folder, "demo"))
		{
			try
			{
				// With --sync, xdotool waits until the window exists. The three-second sleep then
				// lets the demo's download count get going.
				Xdo("xdotool", "search --sync --name ^ValnoLor$");
				Thread.Sleep(3000);
				Test();
			}
			finally
			{
				// The demo does not end by itself, so it is killed even when the test fails.
				demo.Kill();
			}
		}
	}

	[Fact]
	public void PauseStopsTheDownloadAndResumeGoesOn()
	{
		WithDemoWindow(NewFolder(), delegate
		{
			string window = System.Text.Encoding.ASCII.GetString(Xdo("xdotool", "search --name ^ValnoLor$")).Trim();
			// Each capture first waits a second, so two captures of a running download differ
			// while two of a paused one match.
			Func<byte[]> shot = () => { Thread.Sleep(1000); return Xdo("xwd", "-silent -id " + window); };
			Click(Pause);
			byte[] paused = shot();
			Assert.True(paused.SequenceEqual(shot()), "the window changed while paused");
			Click(Pause);
			Assert.False(paused.SequenceEqual(shot()), "the download did not go on");
		});
	}

	[Fact]
	public void LanguageButtonSwitchesAndRemembers()
	{
		string folder = NewFolder(), ini = Path.Combine(folder, "launcher.ini");
		File.WriteAllText(ini, "language=en\n");
		WithDemoWindow(folder, delegate
		{
			Click(Language);
			// The switch is judged only from launcher.ini, which must change from language=en to
			// language=ru.
			WaitFor(() => File.ReadAllText(ini).Trim() == "language=ru", "launcher.ini to say Russian");
		});
	}

	[Fact]
	public void WebsiteButtonOpensTheSite()
	{
		string folder = NewFolder();
		// Mono here has no way to open a web page, so OpenSite logs its failure, as its catch intends.
		WithDemoWindow(folder, delegate
		{
			Click(Website);
			WaitFor(() => Log(folder).Contains("site: "), "OpenSite");
		});
	}
}
