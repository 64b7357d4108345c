/*
 * Calls InstallForm's non-public static WithOwnFolder in the built ValnoLor.exe through
 * reflection, and checks that a chosen folder, its ValnoLor subfolder, and that subfolder with a
 * trailing separator all resolve to the same ValnoLor folder.
 */
using System.IO;
using System.Reflection;
using Xunit;

public class InstallTests
{
	private static string WithOwnFolder(string Chosen)
	{
		MethodInfo rule = Assembly.LoadFrom(Path.Combine(Launcher.Built, "ValnoLor.exe")).GetType("InstallForm").GetMethod("WithOwnFolder", BindingFlags.NonPublic | BindingFlags.Static);
		return (string)rule.Invoke(null, new object[] { Chosen });
	}

	[Fact]
	public void ChosenFolderGetsItsOwnValnoLorFolder()
	{
		string games = Path.Combine(Path.GetTempPath(), "Games"), own = Path.Combine(games, "ValnoLor");
		Assert.Equal(own, WithOwnFolder(games));
		Assert.Equal(own, WithOwnFolder(own));
		Assert.Equal(own, WithOwnFolder(own + Path.DirectorySeparatorChar));
	}
}
