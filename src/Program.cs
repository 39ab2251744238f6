/*
 * Sets process-wide display and HTTP settings, deletes a leftover ".old" file beside the
 * executable, reads command-line switches and runs the launcher form. Auto and Snap are called on
 * the form before Application.Run starts its message loop. LauncherLog writes timestamped lines to
 * the one file named by Init, masking user folders and names first.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;

internal static class LauncherProgram {
  public const int LauncherVersion = 2;
  public static bool JustReplaced = false;
  [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
  [STAThread] private static void Main(string[] args) {
    try { SetProcessDPIAware(); } catch {}
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
    ServicePointManager.DefaultConnectionLimit = 16;
    ServicePointManager.Expect100Continue = false;
    WebRequest.DefaultWebProxy = null;
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try { string oldp = Application.ExecutablePath + ".old"; if (File.Exists(oldp)) File.Delete(oldp); } catch {}
    string shotPath = null, shotTab = null; float shotScale = 1;
    if (args.Length >= 3 && args[0] == "--shot") { shotPath = args[1]; shotTab = args[2]; }
    // The scale is parsed with the invariant culture, so "1.5" works on comma-decimal systems; a
    // malformed value throws before the form exists.
    if (args.Length >= 4 && args[0] == "--shot") shotScale = float.Parse(args[3], CultureInfo.InvariantCulture);
    foreach (string a in args) if (a == "--replaced") JustReplaced = true;
    var f = new ArenaLauncherForm(shotPath, shotTab, shotScale);
    // Each --auto or --snap needs two following arguments and is ignored if fewer remain; repeated
    // switches each make their own call.
    for (int i = 0; i < args.Length; i++) {
      if (args[i] == "--auto" && i + 2 < args.Length) f.Auto(args[i + 1], args[i + 2]);
      if (args[i] == "--snap" && i + 2 < args.Length) f.Snap(double.Parse(args[i + 1], CultureInfo.InvariantCulture), args[i + 2]);
    }
    Application.Run(f);
  }
}

internal static class LauncherLog {
  static string path;
  static readonly object gate = new object();
  public static void Init(string file) {
    path = file;
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      if (File.Exists(file) && new FileInfo(file).Length > 262144) {
        var all = File.ReadAllLines(file);
        int keep = Math.Min(all.Length, 400);
        var tail = new string[keep];
        Array.Copy(all, all.Length - keep, tail, 0, keep);
        File.WriteAllLines(file, tail);
      }
    } catch {}
  }
  static string[] hide;
  public static string Clean(string s) {
    if (s == null) return "";
    // The mask list is built once on first use; paths of three characters or fewer and
    // one-character names are left out.
    if (hide == null) {
      var hl = new System.Collections.Generic.List<string>();
      Environment.SpecialFolder[] sfs = {
        Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.UserProfile
      };
      foreach (var sf in sfs) { try { string p = Environment.GetFolderPath(sf); if (p != null && p.Length > 3) hl.Add(p); } catch {} }
      try { if (Environment.UserName.Length > 1) hl.Add(Environment.UserName); } catch {}
      try { if (Environment.MachineName.Length > 1) hl.Add(Environment.MachineName); } catch {}
      hide = hl.ToArray();
    }
    // Matches are replaced case-insensitively in list order, so a whole folder path becomes "~"
    // before the user name inside it is reached.
    foreach (string h in hide) {
      int i;
      while ((i = s.IndexOf(h, StringComparison.OrdinalIgnoreCase)) >= 0)
        s = s.Substring(0, i) + "~" + s.Substring(i + h.Length);
    }
    return s;
  }
  public static void Line(string s) {
    // Nothing is written before Init; the lock keeps concurrent appends from interleaving, and
    // write errors are dropped.
    if (path == null) return;
    s = Clean(s);
    try {
      lock (gate) File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z " + s + "\r\n");
    } catch {}
  }
}
