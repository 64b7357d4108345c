using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Launcher entry point and updater. Main runs in one of three modes: "check" updates without a
/// window, "demo" draws sample pictures of the form, and anything else shows the window and updates
/// on a worker thread.
/// </summary>
static class ValnoLorLauncher {
#if STUBS
  // The stand-in update server of stubs/UpdateServer, and the public half of its key (stubs/update-key.xml).
  const string Server = "http://localhost:8099";
  const string PublicKey = "<RSAKeyValue><Modulus>vroIsMcvhDTD/DwJrdHT3fQM2pdBUZMZk2OeaPAnv8Q459VOSZlZIWMa38h8Ti2Sm8W/Zw5aRJcCZi7dH2hlyF5cJH0WCyD4x/O8SVCm22pA93S5NDKDRFdVz4VhRwMZrWiYQ0jycv3aSF5g+WSmlulGp3igoTKePVro/ayKFtACcGbUKlMxR7ZoaaJGZyGEFFOo4H+yH2nmPZ51DsqEeczkl9WqeWZ9+dHkwYaJfA9XM+swWdKYXEnAAxm1XWDDy0mEhxK0Awugkel++PrhD0zpyzRPnzkBTrjPzsOC4haU+Q8IeXbA8m11xe496iIrfOZrgr6ttfyBreJSKwn6dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#else
  const string Server = "http://auth.launcher.example:8099";
  const string PublicKey = "<RSAKeyValue><Modulus>zmLMxH7ceuBZCkvO34EJweVEHgb7rGsZWSCzM48v9jfAMd7JYfVF0fgw/sxLOywNrcYSrWjZQyhlWuuKbi/3W9dt8U2QayaRj4WUO4009NvmtT2SctozjIMb6+8GFIMejugB76pH293quqcdygoR0HZzaarhLIIXz3SYjUYpf1TolNTg6b8APeW7pXdbOPZScTHEDWY9DmvGIgMUgGAGCW7wDTYZoFXaMYBqVcJpcM9tjF//jffEGnW57JByciic2f0l2oBBwPj45EGkmDrgceO9uT25k6f3MTNtYmUQcSPtzVZPuGb5z2wuaTNku4Hv+YSr1R0sTC6s7S0VgtkaeJdLNy9NaSVU7qrVLzjn1VQrLlrzjAhopPspeJT/3ttBY7j/zkiQa3R3B/i0do2tjog68SetW3cy5uTLotSlO4OhoXiZrg96w8STgOlidZoGtBc/FEeqEfTNnjRm/Fw1mZ5dLPx9eQgP/JN1jdxNaTA6v54jhX6HZuz4BZsWf2aR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#endif
  const string SelfName = "ValnoLor.exe";
  const string Site = "https://launcher.example/";
  static string Root, StateFile;
  static bool CheckOnly;
  static LauncherForm Window;
  /// <summary>
  /// Starts signalled, so downloads run until something calls Reset to pause them. Every download
  /// loop waits on it after each read.
  /// </summary>
  public static readonly ManualResetEvent Going = new ManualResetEvent(true);

  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern bool DeleteFile(string Name);
  [DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();

  [STAThread]
  static int Main(string[] Args) {
    // BaseDirectory ends in a separator; it is trimmed so Root compares equal to the bare folder
    // paths tested in IsGameFolder.
    Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    StateFile = Path.Combine(Root, @"Game\.installed.json");
    CheckOnly = Args.Length > 0 && Args[0].Trim('-', '/').ToLowerInvariant() == "check";
    Language = ReadLanguage();
    // Only TLS 1.2 is offered for HTTPS requests made by this process.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    // A leftover of a self-update: the old executable was renamed and could not be deleted while
    // it was still running.
    TryDelete(Path.Combine(Root, SelfName + ".old"));
    // Set by InstallElsewhere, which starts the copied launcher with "-moved <source path>" so the
    // copy can remove the original.
    string MovedFrom = Args.Length > 1 && Args[0].Trim('-', '/').ToLowerInvariant() == "moved" ? Args[1] : null;
    if (CheckOnly) {
      // Exit code 0 means the update finished and 1 means it failed. Update itself returns false
      // in this mode, so the game is never started.
      try { Update(); return 0; } catch (Exception E) { Log("FAIL: " + E.Message); return 1; }
    }
    Application.EnableVisualStyles();
    string Opt = Args.Length > 0 ? Args[0].Trim('-', '/').ToLowerInvariant() : "";
    // Anything after "demo" is the stage name, e.g. "demopaused" gives the stage "paused".
    if (Opt.StartsWith("demo")) { Demo(Args.Length > 1 ? Args[1] : null, Opt.Substring(4)); return 0; }
    if (!IsGameFolder(Root)) { InstallElsewhere(); return 0; }
    Unblock(Path.Combine(Root, SelfName));
    // The original is not deleted when it is the same file as this copy. The thread polls up to 40
    // times, 500 ms apart, about 20 s in all, because the original process may not have exited
    // yet.
    if (MovedFrom != null && !string.Equals(Path.GetFullPath(MovedFrom), Path.Combine(Root, SelfName), StringComparison.OrdinalIgnoreCase))
      new Thread(() => { for (int I = 0; I < 40 && File.Exists(MovedFrom); I++) { Thread.Sleep(500); TryDelete(MovedFrom); } }) { IsBackground = true }.Start();

    SetProcessDPIAware();
    Window = new LauncherForm();
    // Update and the download run off the UI thread. The worker blocks on PlayPressed until the
    // user presses Play.
    Thread Worker = new Thread(delegate() {
      try {
        if (Update() && GameIsHere()) { Window.Ready(ReadyVersion, ReadyEnglish, ReadyRussian); Window.PlayPressed.WaitOne(); StartGame(); }
      }
      catch (Exception E) { Fail(T("Could not start: ", "Не удалось запустить: ") + E.Message); }
      // Reached on every path, including failure and a self-update that returns false, so the
      // window always gets closed.
      Window.CloseLater();
    });
    Worker.IsBackground = true;
    // Started only once the form is shown, so the Window calls made by the worker find a live
    // form.
    Window.Shown += delegate(object S, EventArgs E) { Worker.Start(); };
    Application.Run(Window);
    return 0;
  }

  // Pictures for the site: the form as it looks while downloading.
  static void Demo(string Picture, string Stage) {
    SetProcessDPIAware();
    Window = new LauncherForm();
    // When a picture is wanted, the form is placed far off-screen and kept out of the taskbar, so
    // it is drawn but never seen.
    if (Picture != null) { Window.StartPosition = FormStartPosition.Manual; Window.Location = new Point(-20000, -20000); Window.ShowInTaskbar = false; }
    Thread Worker = new Thread(delegate() {
      Say("Checking for updates...", "Проверяю обновления...");
      Thread.Sleep(Picture != null ? 300 : 1500);
      long Total = 576716800L, Done = 0;
      string Ver = DateTime.Now.ToString("yyyy.MM.dd-HHmmss");
      while (Done < Total) {
        Going.WaitOne();
        // A ready picture jumps 10% at a time to finish fast. Otherwise it steps 681574 bytes per
        // 50 ms, roughly 13 MB/s.
        Done = Math.Min(Total, Done + (Picture != null && Stage == "ready" ? Total / 10 : 681574));
        Downloading(Ver, Done, Total);
        Thread.Sleep(50);
        // Non-ready pictures are taken at 18.3% progress, e.g. 576716800 × 183 / 1000 ≈ 105.5 MB.
        if (Picture != null && Stage != "ready" && Done >= Total * 183 / 1000) {
          // Reset pauses the next loop, so the form shows its paused state before the picture is
          // taken.
          if (Stage == "paused") { Going.Reset(); Thread.Sleep(300); }
          Shoot(Picture);
          Window.CloseLater();
          return;
        }
      }
      Window.Ready(Ver, "Updated: 1 file fetched.", "Обновлено: скачано файлов – 1.");
      if (Picture != null) { Thread.Sleep(300); Shoot(Picture); }
      else { Window.PlayPressed.WaitOne(); Thread.Sleep(700); }
      Window.CloseLater();
    });
    Worker.IsBackground = true;
    Window.Shown += delegate(object S, EventArgs E) { Worker.Start(); };
    Application.Run(Window);
  }

  static void Shoot(string Picture) {
    // DrawToBitmap has to run on the UI thread, so the call is marshalled through Invoke.
    Window.Invoke((MethodInvoker)delegate() {
      Window.Refresh();
      using (Bitmap Canvas = new Bitmap(Window.ClientSize.Width, Window.ClientSize.Height)) {
        Window.DrawToBitmap(Canvas, new Rectangle(0, 0, Canvas.Width, Canvas.Height));
        Canvas.Save(Picture, System.Drawing.Imaging.ImageFormat.Png);
      }
    });
  }

  // Returns true if the game may be started.
  static bool Update() {
    Say("Checking for updates...", "Проверяю обновления...");
    byte[] ManifestBytes, Signature;
    // Without a manifest the game is still allowed to start with the installed version. GameIsHere
    // then decides whether that version exists. Check mode counts it as a failed update.
    try {
      ManifestBytes = Fetch(Server + "/manifest.json");
      Signature = Fetch(Server + "/manifest.sig");
    }
    catch (Exception E) {
      Log("update server: " + E.Message);
      if (CheckOnly) throw;
      ReadyVersion = InstalledVersion();
      ReadyEnglish = "The update server cannot be reached – you can play the version you have.";
      ReadyRussian = "Сервер обновлений недоступен – можно играть в текущую версию.";
      return true;
    }
    using (RSA Key = RSA.Create()) {
      Key.FromXmlString(PublicKey);
      // Verification runs on the raw bytes before parsing, so an unsigned or altered list is never
      // acted on. The key takes an RSA signature with SHA-256 and PKCS#1 v1.5 padding.
      if (!Key.VerifyData(ManifestBytes, Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        throw new Exception(T("the list of the update's files failed its signature check; the update was cancelled.", "список файлов обновления не прошёл проверку подписи; обновление отменено."));
    }
    JavaScriptSerializer J = new JavaScriptSerializer();
    J.MaxJsonLength = int.MaxValue;
    Dictionary<string, object> Manifest = J.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ManifestBytes));
    string Version = Convert.ToString(Manifest["version"]);

    var Files = new List<Dictionary<string, object>>();
    foreach (object O in (System.Collections.IEnumerable)Manifest["files"]) {
      Dictionary<string, object> F = (Dictionary<string, object>)O;
      string P = Convert.ToString(F["path"]);
      // Files of the PowerShell launcher are skipped; they are deleted after the update.
      if (P == "Launcher.ps1" || P == "Launcher.exe") continue;
      Files.Add(F);
    }

    Dictionary<string, Dictionary<string, object>> State = new Dictionary<string, Dictionary<string, object>>();
    if (File.Exists(StateFile)) {
      try {
        Dictionary<string, object> Saved = J.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile));
        foreach (object O in (System.Collections.IEnumerable)Saved["files"]) {
          Dictionary<string, object> F = (Dictionary<string, object>)O;
          State[Convert.ToString(F["path"])] = F;
        }
      } catch (Exception) { }
    }

    var ToFetch = new List<Dictionary<string, object>>();
    long BytesToFetch = 0;
    int Index = 0;
    foreach (Dictionary<string, object> F in Files) {
      Index++;
      string P = Convert.ToString(F["path"]), Local = LocalPath(P);
      long Size = Convert.ToInt64(F["size"]);
      string Hash = Convert.ToString(F["sha256"]);
      bool Unchanged = false;
      if (File.Exists(Local)) {
        FileInfo Info = new FileInfo(Local);
        Dictionary<string, object> Known;
        bool HaveState = State.TryGetValue(P, out Known);
        // A file of the wrong size is always fetched again.
        if (Info.Length == Size) {
          // The costly hash is skipped only when the recorded hash matches and the write time is
          // the same to the tick. A known file whose mtime differs is fetched again without being
          // hashed.
          if (HaveState && Convert.ToString(Known["sha256"]) == Hash && Convert.ToInt64(Known["mtime"]) == Info.LastWriteTimeUtc.Ticks) Unchanged = true;
          else if (!HaveState) { Say(string.Format("Checking the game's files ({0} of {1})...", Index, Files.Count), string.Format("Проверяю файлы игры ({0} из {1})...", Index, Files.Count), (int)(1000L * Index / Math.Max(1, Files.Count))); Unchanged = Sha256(Local) == Hash; }
        }
      }
      // BytesToFetch is the total the progress bar runs against. Packed files count their unpacked
      // size, because BytesDone counts decompressed bytes.
      if (!Unchanged) { ToFetch.Add(F); BytesToFetch += Size; }
    }
    Log(string.Format("version {0}: {1} files, {2} to fetch ({3} bytes)", Version, Files.Count, ToFetch.Count, BytesToFetch));

    long BytesDone = 0;
    byte[] Buffer = new byte[1 << 20];
    bool SelfUpdated = false;
    foreach (Dictionary<string, object> F in ToFetch) {
      string P = Convert.ToString(F["path"]), Hash = Convert.ToString(F["sha256"]);
      bool Packed = F.ContainsKey("gz") && Convert.ToBoolean(F["gz"]);
      bool IsSelf = string.Equals(P, SelfName, StringComparison.OrdinalIgnoreCase);
      string Local = LocalPath(P), Part = Local + ".download";
      Directory.CreateDirectory(Path.GetDirectoryName(Local));
      // Got persists across retries, so a resumed request asks only for the bytes still missing.
      long Got = 0; // position in the part file – a dropped connection is taken up again here
      // There are six attempts in all, Tried 0 to 5. The sixth failure gives up and deletes the
      // part file.
      for (int Tried = 0; ; Tried++) {
        try {
          HttpWebRequest R = (HttpWebRequest)WebRequest.Create(Server + "/files/" + Hash + (Packed ? ".gz" : ""));
          R.Timeout = 30000; R.ReadWriteTimeout = 60000;
          bool Again = !Packed && Got > 0; // ranges refer to the file text, not the compressed stream
          if (Again) R.AddRange(Got);
          using (HttpWebResponse Response = (HttpWebResponse)R.GetResponse()) {
            // A server that ignores the Range header sends the whole file. Progress is then rolled
            // back and the part file is rewritten from the start.
            if (Again && Response.StatusCode != HttpStatusCode.PartialContent) { BytesDone -= Got; Got = 0; Again = false; }
            using (Stream Input = Response.GetResponseStream())
            using (Stream Source = Packed ? new System.IO.Compression.GZipStream(Input, System.IO.Compression.CompressionMode.Decompress) : Input)
            using (FileStream Output = Again ? new FileStream(Part, FileMode.Append, FileAccess.Write) : File.Create(Part)) {
              int BytesRead;
              while ((BytesRead = Source.Read(Buffer, 0, Buffer.Length)) > 0) {
                Output.Write(Buffer, 0, BytesRead);
                BytesDone += BytesRead;
                Got += BytesRead;
                Downloading(Version, BytesDone, BytesToFetch);
                // This is the pause point: it blocks between 1 MB reads while the Going event is
                // reset.
                Going.WaitOne();
              }
            }
          }
          // Reached only when the stream ends without an exception, which counts as a complete
          // download. The hash check below decides whether it is correct.
          break;
        } catch (Exception E) {
          if (Tried >= 5) { TryDelete(Part); throw new Exception(T("could not download ", "не удалось скачать ") + P + ": " + E.Message); }
          Log("download of " + P + " broke off (" + E.Message + "), taken up again");
          if (Packed) { BytesDone -= Got; Got = 0; } // nothing can be saved from a broken .gz – it starts over
          Going.WaitOne();
          Thread.Sleep(1500);
        }
      }
      // The hash is checked on the finished part file, so a damaged or mismatched download never
      // replaces the installed file.
      if (Sha256(Part) != Hash) { TryDelete(Part); throw new Exception(T("the file ", "файл ") + P + T(" arrived damaged. Please start the game again.", " пришёл повреждённым. Запустите игру ещё раз.")); }
      if (IsSelf) {
        // the file in use cannot be overwritten, but it can be renamed – the new ValnoLor.exe takes its
        // place and is started once this one has closed
        string Exe = Path.Combine(Root, SelfName);
        TryDelete(Exe + ".old");
        if (File.Exists(Exe)) File.Move(Exe, Exe + ".old");
        File.Move(Part, Exe);
        SelfUpdated = true;
      } else {
        // File.Move fails if the target exists, so the old copy is deleted first.
        TryDelete(Local);
        File.Move(Part, Local);
      }
    }
    Log(string.Format("version {0}: fetched {1} files, {2} bytes", Version, ToFetch.Count, BytesToFetch));

    // Remove what is not part of this version – the game's own folder only (the saved game, Game\Saved, is kept)
    HashSet<string> Needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (Dictionary<string, object> F in Files) Needed.Add(LocalPath(Convert.ToString(F["path"])));
    string GameDir = Path.Combine(Root, "Game");
    if (Directory.Exists(GameDir))
      foreach (string Found in Directory.GetFiles(GameDir, "*", SearchOption.AllDirectories)) {
        // Paths are compared through LocalPath on both sides, case-insensitively. The state file
        // and anything under a Saved folder anywhere below Game are kept.
        if (Needed.Contains(Found) || string.Equals(Found, StateFile, StringComparison.OrdinalIgnoreCase) || Found.Substring(GameDir.Length).IndexOf(Path.DirectorySeparatorChar + "Saved" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0) continue;
        TryDelete(Found);
      }

    // Remember the state
    StringBuilder NewState = new StringBuilder();
    // Only files present after the update are recorded. Their mtime is read after the move, which
    // is exactly what the fast check compares against next time.
    NewState.Append("{\"version\":").Append(J.Serialize(Version)).Append(",\"files\":[");
    bool First = true;
    foreach (Dictionary<string, object> F in Files) {
      string Local = LocalPath(Convert.ToString(F["path"]));
      if (!File.Exists(Local)) continue;
      if (!First) NewState.Append(',');
      First = false;
      NewState.Append("{\"path\":").Append(J.Serialize(Convert.ToString(F["path"]))).Append(",\"sha256\":").Append(J.Serialize(Convert.ToString(F["sha256"]))).Append(",\"mtime\":").Append(new FileInfo(Local).LastWriteTimeUtc.Ticks).Append('}');
    }
    NewState.Append("]}");
    Directory.CreateDirectory(GameDir);
    File.WriteAllText(StateFile, NewState.ToString(), new UTF8Encoding(false));

    // Check mode stops here, before cleanup, the shortcut and any restart.
    if (CheckOnly) return false;

    TryDelete(Path.Combine(Root, "Launcher.ps1"));   // leftovers of the PowerShell launcher
    TryDelete(Path.Combine(Root, "Launcher.exe"));
    TryDelete(Path.Combine(Root, "Start.bat"));
    MakeShortcut();
    // The new launcher is started and false is returned, so this process closes without starting
    // the game. The new one finds its own ".old" copy and deletes it.
    if (SelfUpdated) { Process.Start(new ProcessStartInfo(Path.Combine(Root, SelfName)) { WorkingDirectory = Root, UseShellExecute = false }); return false; }
    ReadyVersion = Version;
    ReadyEnglish = ToFetch.Count > 0 ? string.Format("Updated: {0} files fetched.", ToFetch.Count) : "The game is up to date.";
    ReadyRussian = ToFetch.Count > 0 ? string.Format("Обновлено: скачано файлов – {0}.", ToFetch.Count) : "Игра обновлена до последней версии.";
    return true;
  }

  static string ReadyVersion;
  static string ReadyEnglish = "The game is up to date.", ReadyRussian = "Игра обновлена до последней версии.";

  static string InstalledVersion() {
    try {
      if (File.Exists(StateFile)) {
        JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        Dictionary<string, object> Saved = J.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile));
        object V;
        return Saved.TryGetValue("version", out V) ? Convert.ToString(V) : null;
      }
    }
    catch (Exception) { }
    return null;
  }

  static string GameExe() { return Path.Combine(Root, @"Game\Ashfall.exe"); }

  static bool GameIsHere() {
    if (File.Exists(GameExe())) return true;
    Fail(T("The game has not been downloaded yet and the update server cannot be reached. Please try again later.", "Игра ещё не скачана, а сервер обновлений недоступен. Попробуйте позже."));
    return false;
  }

  /// <summary>
  /// Runs only after Play. The runtime is checked and installed before the game process starts.
  /// </summary>
  static void StartGame() { if (CheckOnly) return; EnsureRuntime(); Process.Start(new ProcessStartInfo(GameExe()) { WorkingDirectory = Path.Combine(Root, "Game"), UseShellExecute = false }); }

  // The game needs the Microsoft Visual C++ Runtime. It is installed from the Redist folder, once.
  static void EnsureRuntime() {
    string[] Keys = { @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64" };
    // Either registry view may hold the runtime's Installed flag, so both are read.
    foreach (string K in Keys)
      using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(K))
        if (Key != null && Convert.ToInt32(Key.GetValue("Installed", 0)) == 1) return;
    string Redist = Path.Combine(Root, @"Redist\vc_redist.x64.exe");
    if (!File.Exists(Redist)) return;
    Say("Installing Visual C++ (once)...", "Устанавливаю Visual C++ (один раз)...");
    try {
      // "runas" asks for elevation, which needs UseShellExecute. If the user declines, the
      // exception is swallowed and the game starts anyway.
      Process P = Process.Start(new ProcessStartInfo(Redist, "/install /passive /norestart") { Verb = "runas", UseShellExecute = true });
      if (P != null) P.WaitForExit();
    }
    catch (Exception) { }
  }

  static void MakeShortcut() {
    try {
      string Target = Path.Combine(Root, SelfName);
      string Link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ValnoLor.lnk");
      Type ShellType = Type.GetTypeFromProgID("WScript.Shell");
      object Shell = Activator.CreateInstance(ShellType);
      object Shortcut = ShellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, Shell, new object[] { Link });
      Type ShortcutType = Shortcut.GetType();
      string Current = Convert.ToString(ShortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, Shortcut, null));
      // The shortcut is rewritten only when it points elsewhere, so one the user has customized
      // with the same target stays untouched.
      if (!string.Equals(Current, Target, StringComparison.OrdinalIgnoreCase)) {
        ShortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, Shortcut, new object[] { Target });
        ShortcutType.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, Shortcut, new object[] { "" });
        ShortcutType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, Shortcut, new object[] { Root });
        ShortcutType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, Shortcut, new object[] { Target + ",0" });
        ShortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, Shortcut, null);
      }
    }
    catch (Exception E) { Log("shortcut: " + E.Message); }
  }

  // Is this really where the game lives? A launcher started from a personal folder, a drive root,
  // Program Files or a folder holding other files first asks for a folder of its own.
  static bool IsGameFolder(string Folder) {
    // A launcher saved under another file name always asks for a folder of its own.
    if (!string.Equals(Path.GetFileName(Application.ExecutablePath), SelfName, StringComparison.OrdinalIgnoreCase)) return false;
    string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // the usual personal folders
    List<string> Private = new List<string> { Home, Path.Combine(Home, "Downloads"), KnownDownloads(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
    foreach (string P in Private)
      if (!string.IsNullOrEmpty(P) && string.Equals(P.TrimEnd('\\'), Folder, StringComparison.OrdinalIgnoreCase)) return false;
    if (Path.GetPathRoot(Folder).TrimEnd('\\').Equals(Folder, StringComparison.OrdinalIgnoreCase)) return false; // a drive root is nobody's game folder
    foreach (Environment.SpecialFolder Special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
      string Programs = Environment.GetFolderPath(Special);
      // A trailing backslash is added to both sides, so "Program Files" does not also match
      // "Program Files Extra".
      if (!string.IsNullOrEmpty(Programs) && (Folder + @"\").StartsWith(Programs.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase)) return false;
    }
    // An existing install is accepted at once, whatever else lies in the folder.
    if (File.Exists(Path.Combine(Folder, @"Game\Ashfall.exe")) || File.Exists(StateFile)) return true;
    var Ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SelfName, SelfName + ".old", "ReadMe.txt", "launcher.log", "launcher.ini", "Launcher.ps1", "Launcher.exe", "Launcher.ico", "Start.bat", "desktop.ini" };
    // Any file that is not one of the launcher's own marks the folder as foreign, and the user is
    // asked to choose another.
    foreach (string FilePath in Directory.GetFiles(Folder)) if (!Ours.Contains(Path.GetFileName(FilePath))) return false;
    foreach (string Sub in Directory.GetDirectories(Folder)) { string Name = Path.GetFileName(Sub); if (!Name.Equals("Game", StringComparison.OrdinalIgnoreCase) && !Name.Equals("Redist", StringComparison.OrdinalIgnoreCase)) return false; }
    return true;
  }

  static string KnownDownloads() {
    try {
      using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders")) {
        // The value is stored with environment variables such as %USERPROFILE%, so they are
        // expanded before comparing.
        object V = Key == null ? null : Key.GetValue("{374DE290-123F-4565-9164-39C4925E467B}");
        return V == null ? null : Environment.ExpandEnvironmentVariables(Convert.ToString(V));
      }
    }
    catch (Exception) { return null; }
  }

  // A copy of the launcher on its own asks for a folder of its own – the game is downloaded there, the user
  // need not keep a separate archive folder.
  static void InstallElsewhere() {
    string Default = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar), @"Games\ValnoLor");
    while (true) {
      string Folder = InstallForm.Ask(Default);
      if (Folder == null) return;
      try {
        Directory.CreateDirectory(Folder);
        string Source = Application.ExecutablePath, Copy = Path.Combine(Folder, SelfName);
        // The copy is skipped when the chosen folder is the launcher's own, because a file cannot
        // be copied onto itself.
        if (!string.Equals(Path.GetFullPath(Source), Path.GetFullPath(Copy), StringComparison.OrdinalIgnoreCase)) File.Copy(Source, Copy, true);
        Unblock(Copy);
        Process.Start(new ProcessStartInfo(Copy, "-moved \"" + Source + "\"") { WorkingDirectory = Folder, UseShellExecute = false });
      }
      catch (Exception E) {
        MessageBox.Show(T("Could not install the game to ", "Не удалось установить игру в ") + Folder + ":\n" + E.Message + T("\n\nPlease choose another folder.", "\n\nВыберите другую папку."), "ValnoLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Default = Folder; // open for retrying, not from the default path again
        continue;
      }
      break;
    }
  }

  // Files from the internet carry MARK OF THE WEB, which opens SmartScreen's dialogs for them.
  static void Unblock(string FilePath) { try { DeleteFile(FilePath + ":Zone.Identifier"); } catch (Exception) { } }

  static string Language;
  public static string T(string English, string Russian) { return IsRussian() ? Russian : English; }
  public static bool IsRussian() {
    // A saved choice overrides the system language. Ukrainian and Belarusian systems also get
    // Russian.
    if (Language != null) return Language == "ru";
    string C = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    return C == "ru" || C == "uk" || C == "be";
  }
  public static void ChooseLanguage(bool Russian) {
    Language = Russian ? "ru" : "en";
    try { File.WriteAllText(Path.Combine(Root, "launcher.ini"), "language=" + Language + Environment.NewLine, new UTF8Encoding(false)); } catch (Exception) { }
  }
  static string ReadLanguage() {
    try {
      string Ini = Path.Combine(Root, "launcher.ini");
      // Only "language=ru" or "language=en" is accepted. Any other line is skipped, and null means
      // the choice follows the system culture.
      if (File.Exists(Ini)) foreach (string Line in File.ReadAllLines(Ini)) { string[] P = Line.Split('='); if (P.Length == 2 && P[0].Trim() == "language" && (P[1].Trim() == "ru" || P[1].Trim() == "en")) return P[1].Trim(); }
    }
    catch (Exception) { }
    return null;
  }

  public static void OpenSite() {
    try { Process.Start(new ProcessStartInfo(Site + (IsRussian() ? "ru/" : "en/")) { UseShellExecute = true }); }
    catch (Exception E) { Log("site: " + E.Message); }
  }

  /// <summary>
  /// Manifest paths use forward slashes and are resolved relative to Root.
  /// </summary>
  static string LocalPath(string ManifestPath) { return Path.Combine(Root, ManifestPath.Replace('/', Path.DirectorySeparatorChar)); }

  static byte[] Fetch(string Url) {
    HttpWebRequest R = (HttpWebRequest)WebRequest.Create(Url);
    R.Timeout = 15000;
    R.ReadWriteTimeout = 30000;
    using (WebResponse Response = R.GetResponse())
    using (Stream S = Response.GetResponseStream())
    using (MemoryStream Memory = new MemoryStream()) { S.CopyTo(Memory); return Memory.ToArray(); }
  }

  static string Sha256(string FilePath) {
    using (SHA256 Hash = SHA256.Create())
    using (FileStream S = File.OpenRead(FilePath))
      return BitConverter.ToString(Hash.ComputeHash(S)).Replace("-", "").ToLowerInvariant();
  }

  static void TryDelete(string FilePath) { try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { } }

  static void Log(string Text) {
    try { File.AppendAllText(Path.Combine(Root, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + Text + Environment.NewLine); }
    catch (Exception) { }
  }

  static void Say(string English, string Russian, int Progress = -1) { if (Window != null) Window.Report(English, Russian, Progress); }
  static void Downloading(string Version, long Done, long Total) { if (Window != null) Window.Downloading(Version, Done, Total); }
  static void Fail(string Text) { Log("FAIL: " + Text); if (Window != null) Window.Fail(Text); }
}
