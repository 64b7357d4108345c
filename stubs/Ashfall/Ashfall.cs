// Stand-in for the game (Game\Ashfall.exe), which can't be had here: it only notes in Ashfall.log,
// in the folder it was started in, that the launcher started it.
using System;
using System.IO;

static class Ashfall {
  static void Main() {
    File.AppendAllText("Ashfall.log", "Ashfall started in " + Environment.CurrentDirectory + Environment.NewLine);
  }
}
