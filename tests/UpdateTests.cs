/*
 * Runs the launcher in check mode against the UpdateServer process and checks the result on disk,
 * in launcher.log and in the exit code, where 0 and 1 are the outcomes asserted. Each test builds
 * a fresh served folder and a fresh launcher folder. The server lives only inside a using block,
 * so it is killed before the assertions that follow that block. The tests cover a first install
 * followed by an idle recheck, a manifest signed with a foreign key, a file changed after the
 * manifest was built, and a served launcher that replaces the running one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using static Launcher;

// The update as `ValnoLor.exe check` runs it, against the stand-in update server.
public class UpdateTests
{
	/// <summary>
	/// Name is passed with forward slashes, like the manifest's paths, and Path.Combine keeps them
	/// as given.
	/// </summary>
	private static string InGame(string Folder, string Name)
	{
		return Path.Combine(Folder, "Game", Name);
	}

	[Fact]
	public void CheckInstallsTheVersionAndKeepsSaves()
	{
		string served = Server.Folder(), game = NewFolder();
		// The save and the stray file are in place before the first check. Afterwards the save
		// must survive, while the stray file, which the manifest does not list, must be gone.
		Directory.CreateDirectory(InGame(game, "Saved"));
		File.WriteAllText(InGame(game, "Saved/slot1"), "saved game");
		File.WriteAllText(InGame(game, "stray.txt"), "no longer part of the game");
		using (new Server(served, "1.0"))
		{
			Assert.Equal(0, Run(game, "check"));
			foreach (string name in new[] { "Ashfall.exe", "Data/zeros.bin", "Data/noise.bin" })
			{
				Assert.Equal(File.ReadAllBytes(InGame(served, name)), File.ReadAllBytes(InGame(game, name)));
			}
			Assert.True(File.Exists(InGame(game, "Saved/slot1")));
			Assert.False(File.Exists(InGame(game, "stray.txt")));
			Assert.Contains("\"version\":\"1.0\"", File.ReadAllText(InGame(game, ".installed.json")));
			Assert.Contains("3 files, 3 to fetch", Log(game));
			// A second check over files that now match the manifest should fetch none of them, as
			// the log line shows.
			Assert.Equal(0, Run(game, "check"));
			Assert.Contains("3 files, 0 to fetch", Log(game));
		}
		// With the server gone nothing is updated, and check mode says so.
		Assert.Equal(1, Run(game, "check"));
	}

	[Fact]
	public void ForeignSignatureInstallsNothing()
	{
		// A freshly made RSA key is not the update-key.xml the launcher expects, so the manifest's
		// signature cannot verify. The key file is named after the game folder and sits beside it.
		string served = Server.Folder(), game = NewFolder(), key = Path.Combine(game, "..", Path.GetFileName(game) + ".key");
		using (RSA other = RSA.Create())
		{
			File.WriteAllText(key, other.ToXmlString(true));
		}
		// Setting launcher.ini to Russian makes the logged failure come out in Russian, which is
		// the text the last assertion matches.
		File.WriteAllText(Path.Combine(game, "launcher.ini"), "language=ru\n");
		using (new Server(served, "1.0", key))
		{
			Assert.Equal(1, Run(game, "check"));
		}
		// No Game folder at all shows that nothing listed in the rejected manifest was written.
		Assert.False(Directory.Exists(Path.Combine(game, "Game")));
		Assert.Contains("FAIL: список файлов обновления не прошёл проверку подписи", Log(game));
	}

	[Fact]
	public void FileChangedOnTheServerArrivesDamaged()
	{
		string served = Server.Folder(), game = NewFolder();
		Directory.CreateDirectory(InGame(game, "Data"));
		File.WriteAllText(InGame(game, "Data/noise.bin"), "installed copy");
		using (new Server(served, "1.0"))
		{
			// The file is rewritten after the server has hashed and signed its manifest. The
			// manifest still lists the old hash, but the server reads the path from disk on each
			// request, so it serves 200000 zero bytes that fail the check.
			File.WriteAllBytes(InGame(served, "Data/noise.bin"), new byte[200000]);
			Assert.Equal(1, Run(game, "check"));
		}
		Assert.Contains("Data/noise.bin arrived damaged", Log(game));
		// No .download file is left anywhere, and the installed copy is unchanged, so the bad
		// download was thrown away.
		Assert.Empty(Directory.GetFiles(game, "*.download", SearchOption.AllDirectories));
		Assert.Equal("installed copy", File.ReadAllText(InGame(game, "Data/noise.bin")));
	}

	[Fact]
	public void ServedLauncherReplacesTheRunningOne()
	{
		string served = Server.Folder(), game = NewFolder();
		byte[] running = File.ReadAllBytes(Path.Combine(game, "ValnoLor.exe")), newer = new byte[running.Length + 1];
		// The same program with one more byte at its end stands for a newer build.
		running.CopyTo(newer, 0);
		// A ValnoLor.exe at the top of the served folder becomes a manifest entry beside Game, so
		// check fetches a launcher whose bytes differ from the running one.
		File.WriteAllBytes(Path.Combine(served, "ValnoLor.exe"), newer);
		using (new Server(served, "1.1"))
		{
			Assert.Equal(0, Run(game, "check"));
		}
		Assert.Equal(newer, File.ReadAllBytes(Path.Combine(game, "ValnoLor.exe")));
		// The launcher that was replaced is expected to remain as ValnoLor.exe.old with its former
		// bytes.
		Assert.Equal(running, File.ReadAllBytes(Path.Combine(game, "ValnoLor.exe.old")));
	}
}
