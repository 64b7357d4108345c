// Stand-in for the maker's update server, which can't be had here. It serves one folder as a
// signed update on http://localhost:8099/:
//   UpdateServer.exe FOLDER VERSION [KEYFILE]
// manifest.json lists every file under FOLDER (path, size, sha256, gz) and manifest.sig is its
// RSA signature (SHA-256, PKCS#1 v1.5) made with KEYFILE, by default update-key.xml beside the exe.
// /files/SHA256 is the file as it is on disk when asked for (Range: bytes=N- answered with 206),
// /files/SHA256.gz its gzip.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class UpdateServer {
  static int Main(string[] Args) {
    if (Args.Length < 2) { Console.Error.WriteLine("usage: UpdateServer.exe FOLDER VERSION [KEYFILE]"); return 2; }
    string Folder = Path.GetFullPath(Args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    string KeyFile = Args.Length > 2 ? Args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-key.xml");
    var Files = new Dictionary<string, string>();
    var Entries = new List<object>();
    foreach (string FilePath in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories)) {
      byte[] Data = File.ReadAllBytes(FilePath);
      string Hash;
      using (SHA256 Sha = SHA256.Create()) Hash = BitConverter.ToString(Sha.ComputeHash(Data)).Replace("-", "").ToLowerInvariant();
      Files[Hash] = FilePath;
      Entries.Add(new { path = FilePath.Substring(Folder.Length).Replace(Path.DirectorySeparatorChar, '/'), size = Data.LongLength, sha256 = Hash, gz = Gzip(Data).Length < Data.Length });
    }
    byte[] Manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { version = Args[1], files = Entries }));
    byte[] Signature;
    using (RSA Key = RSA.Create()) {
      Key.FromXmlString(File.ReadAllText(KeyFile));
      Signature = Key.SignData(Manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    HttpListener Listener = new HttpListener();
    Listener.Prefixes.Add("http://localhost:8099/");
    Listener.Start();
    Console.WriteLine("Serving {0} as version {1} ({2} files) on http://localhost:8099/", Folder, Args[1], Entries.Count);
    while (true) {
      HttpListenerContext Context = Listener.GetContext();
      try { Serve(Context, Manifest, Signature, Files); }
      catch (Exception E) { Console.Error.WriteLine(Context.Request.Url.AbsolutePath + ": " + E.Message); }
      finally { Context.Response.Close(); }
    }
  }

  static void Serve(HttpListenerContext Context, byte[] Manifest, byte[] Signature, Dictionary<string, string> Files) {
    string Asked = Context.Request.Url.AbsolutePath, Hash = Asked.StartsWith("/files/") ? Asked.Substring(7) : null;
    bool Packed = Hash != null && Hash.EndsWith(".gz");
    if (Packed) Hash = Hash.Substring(0, Hash.Length - 3);
    byte[] Body;
    int From = 0;
    if (Asked == "/manifest.json") Body = Manifest;
    else if (Asked == "/manifest.sig") Body = Signature;
    else if (Hash != null && Files.ContainsKey(Hash)) {
      Body = File.ReadAllBytes(Files[Hash]);
      if (Packed) Body = Gzip(Body);
      string Range = Context.Request.Headers["Range"];
      if (Range != null && Range.StartsWith("bytes=") && Range.EndsWith("-")) {
        From = int.Parse(Range.Substring(6, Range.Length - 7));
        Context.Response.StatusCode = 206;
        Context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", From, Body.Length - 1, Body.Length));
      }
    }
    else { Context.Response.StatusCode = 404; return; }
    Context.Response.ContentLength64 = Body.Length - From;
    Context.Response.OutputStream.Write(Body, From, Body.Length - From);
  }

  static byte[] Gzip(byte[] Data) {
    using (MemoryStream Packed = new MemoryStream()) {
      using (GZipStream Zip = new GZipStream(Packed, CompressionMode.Compress)) Zip.Write(Data, 0, Data.Length);
      return Packed.ToArray();
    }
  }
}
