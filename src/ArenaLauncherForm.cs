/*
 * Runs the launcher window. The constructor builds the two tab pages and wires the buttons.
 * OnShown then does one of two things: it takes a single screenshot and closes, or it schedules
 * snapshots, starts a background check for a newer launcher and, if asked, signs in automatically.
 * Sign-in, the launcher check and the update each run on a background thread and hand results back
 * through Ui, which queues them on the window's thread. A successful sign-in switches to the Game
 * page and starts an update. The current Updater is kept in a field so the Cancel button and the
 * 200 ms progress timer can reach it, and Play starts the executable named by the last manifest.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

// The main window: signs the player in, brings the game up to the server's build, starts it, and
// replaces the launcher when the server offers a newer one.
internal class ArenaLauncherForm : Form {
  /// <summary>
  /// Built in the constructor from the Server setting, or the loopback default, with Reauth as its
  /// callback; the tests point its Base at their own server.
  /// </summary>
  internal readonly Api api;
  /// <summary>
  /// Resolved next to the running executable from the InstallDir setting (default Game); it is not
  /// readonly, so a caller can point it elsewhere before an update starts.
  /// </summary>
  internal string installDir;
  internal readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
  internal readonly TabPage signin = new TabPage("Sign in") { Name = "signin" }, game = new TabPage("Game") { Name = "game" };
  internal readonly TextBox email = new TextBox(), password = new TextBox { UseSystemPasswordChar = true };
  internal readonly Button signInButton = new Button { Text = "Sign in" }, cancel = new Button { Text = "Cancel", Enabled = false },
    action = new Button { Text = "Retry", Visible = false };
  internal readonly Label message = new Label(), status = new Label();
  readonly ProgressBar progress = new ProgressBar();
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
  readonly string shotPath, shotTab;
  /// <summary>
  /// Pairs from Snap: seconds after the window is shown, and the file to write then; OnShown turns
  /// each into a one-shot timer.
  /// </summary>
  readonly List<KeyValuePair<double, string>> snaps = new List<KeyValuePair<double, string>>();
  /// <summary>
  /// refresh holds the refresh token from the last sign-in and is read only by Reauth; launch holds
  /// the executable name from the last manifest and is read by Play.
  /// </summary>
  string refresh, autoEmail, autoPassword, launch;
  internal Updater updater;

  public ArenaLauncherForm(string shotPath, string shotTab, float shotScale) {
    this.shotPath = shotPath; this.shotTab = shotTab;
    LauncherLog.Init(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher", "launcher.log"));
    LauncherLog.Line("launcher version " + LauncherProgram.LauncherVersion + " starting");
    api = new Api(ConfigurationManager.AppSettings["Server"] ?? "http://127.0.0.1:8080/v1") { Reauth = Reauth };
    installDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ConfigurationManager.AppSettings["InstallDir"] ?? "Game");

    Text = "Arena Launcher"; ClientSize = new Size(420, 240); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
    Put(signin, new Label { Text = "Email" }, 20, 20, 80, 20); Put(signin, email, 110, 18, 270, 24);
    Put(signin, new Label { Text = "Password" }, 20, 56, 80, 20); Put(signin, password, 110, 54, 270, 24);
    Put(signin, signInButton, 110, 92, 100, 28); Put(signin, message, 20, 132, 360, 50);
    Put(game, status, 20, 20, 360, 40); Put(game, progress, 20, 66, 360, 22);
    Put(game, cancel, 20, 100, 100, 28); Put(game, action, 130, 100, 100, 28);
    tabs.TabPages.Add(signin); tabs.TabPages.Add(game); Controls.Add(tabs);
    AcceptButton = signInButton;
    signInButton.Click += delegate { SignInClicked(); };
    // Cancel only raises the flag on the running Updater; Run then throws, and the general catch
    // in StartUpdate offers Retry.
    cancel.Click += delegate { if (updater != null) updater.Cancel = true; cancel.Enabled = false; };
    action.Click += delegate { if (action.Text == "Play") Play(); else StartUpdate(); };
    timer.Tick += delegate { ShowProgress(); };
    // The window and every child control are scaled only in screenshot mode, so the saved image
    // grows with shotScale.
    if (shotPath != null) Scale(new SizeF(shotScale, shotScale));
    if (LauncherProgram.JustReplaced) {
      LauncherLog.Line("launcher replaced; now version " + LauncherProgram.LauncherVersion);
      message.Text = "Launcher updated to version " + LauncherProgram.LauncherVersion + ".";
    }
  }

  static void Put(Control parent, Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); parent.Controls.Add(c); }

  public void Auto(string email, string password) { autoEmail = email; autoPassword = password; }
  public void Snap(double seconds, string path) { snaps.Add(new KeyValuePair<double, string>(seconds, path)); }

  protected override void OnShown(EventArgs e) {
    base.OnShown(e);
    // Screenshot mode selects the page whose Name or Text matches shotTab, ignoring case; with no
    // match the first page stays selected. It saves half a second later and closes, and skips
    // snapshots, the launcher check and auto sign-in.
    if (shotPath != null) {
      foreach (TabPage p in tabs.TabPages)
        if (string.Equals(p.Name, shotTab, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Text, shotTab, StringComparison.OrdinalIgnoreCase)) tabs.SelectedTab = p;
      After(0.5, delegate { Save(shotPath); Close(); });
      return;
    }
    foreach (var s in snaps) { string path = s.Value; After(s.Key, delegate { Save(path); }); }
    // A launcher that was just restarted by an update skips the check.
    if (!LauncherProgram.JustReplaced) new Thread(CheckLauncher) { IsBackground = true }.Start();
    // Auto sign-in fills both boxes and then follows the same path as a click.
    if (autoEmail != null) { email.Text = autoEmail; password.Text = autoPassword; SignInClicked(); }
  }

  void After(double seconds, Action a) {
    // A WinForms timer interval must be at least 1 ms, so 0 seconds becomes 1 ms and 2.5 seconds
    // becomes 2500 ms.
    var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)(seconds * 1000)) };
    // Stopping on the first tick makes the timer fire once, and the action runs on the window's
    // thread.
    t.Tick += delegate { t.Stop(); a(); };
    t.Start();
  }

  // DrawToBitmap paints no child controls under Mono, so the window is copied from the screen.
  void Save(string path) {
    try {
      Refresh();
      Rectangle r = RectangleToScreen(ClientRectangle);
      using (var b = new Bitmap(r.Width, r.Height)) {
        using (var g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        b.Save(path, ImageFormat.Png);
      }
      LauncherLog.Line("screenshot saved: " + path);
    } catch (Exception e) { LauncherLog.Line("screenshot failed: " + e.Message); }
  }

  /// <summary>
  /// BeginInvoke throws InvalidOperationException once the window's handle is gone, for example
  /// after it closed; that exception is dropped, so a worker finishing late ends quietly.
  /// </summary>
  void Ui(Action a) { try { BeginInvoke(a); } catch (InvalidOperationException) {} }

  // ------------------------------------------------------------------ self-update
  void CheckLauncher() {
    try {
      var l = api.Call("GET", "/launcher", null, false);
      int v = Convert.ToInt32(l["version"]);
      if (v <= LauncherProgram.LauncherVersion) return;
      byte[] b = api.GetBytes(Convert.ToString(l["path"]), Convert.ToInt64(l["size"]));
      string sha;
      // The whole download is hashed, and the result is compared as a string with the server's
      // sha256; on a mismatch nothing on disk has been touched yet.
      using (var h = SHA256.Create()) sha = Updater.Hex(h.ComputeHash(b));
      if (sha != Convert.ToString(l["sha256"])) throw new IOException("the download of version " + v + " failed its SHA-256 check");
      string exe = Application.ExecutablePath;
      // The new file is written in full before the running one is renamed, so a failed write
      // leaves the executable in place. After both moves the new bytes sit at the original path
      // and the old ones at .old.
      File.WriteAllBytes(exe + ".new", b);
      File.Move(exe, exe + ".old");
      File.Move(exe + ".new", exe);
      LauncherLog.Line("launcher updated to version " + v + "; restarting");
      // The restarted copy is given --replaced; this window then closes from the UI thread.
      Process.Start(exe, "--replaced");
      Ui(Close);
    } catch (Exception e) { LauncherLog.Line("launcher update failed: " + e.Message); }
  }

  // ------------------------------------------------------------------ sign in
  internal void SignIn(string user, string pass) {
    // A refusal surfaces as an exception (the tests see ApiError carrying the server's message).
    // On success the access token goes to the Api and the refresh token stays here for Reauth.
    var r = api.Call("POST", "/login", new Dictionary<string, object> { { "email", user }, { "password", pass } }, false);
    api.Access = Convert.ToString(r["access"]);
    refresh = Convert.ToString(r["refresh"]);
  }

  /// <summary>
  /// Callback handed to the Api. It returns false when no one has signed in or the refresh request
  /// fails; otherwise it stores the new access token and returns true.
  /// </summary>
  bool Reauth() {
    if (refresh == null) return false;
    try {
      var r = api.Call("POST", "/refresh", new Dictionary<string, object> { { "refresh", refresh } }, false);
      api.Access = Convert.ToString(r["access"]);
      return true;
    } catch (Exception e) { LauncherLog.Line("refresh failed: " + e.Message); return false; }
  }

  void SignInClicked() {
    signInButton.Enabled = false; message.Text = "Signing in...";
    // Both boxes are read here on the UI thread, before the worker starts, since the worker must
    // not touch controls.
    string user = email.Text, pass = password.Text;
    new Thread(delegate() {
      try {
        SignIn(user, pass);
        LauncherLog.Line("signed in");
        Ui(delegate { signInButton.Enabled = true; message.Text = ""; tabs.SelectedTab = game; StartUpdate(); });
      } catch (ApiError e) {
        LauncherLog.Line("sign in failed: " + e.Message);
        // Only ApiError is handled here: the server's text is shown and the button comes back.
        Ui(delegate { signInButton.Enabled = true; message.Text = e.Message; });
      }
    }) { IsBackground = true }.Start();
  }

  // ------------------------------------------------------------------ update
  void StartUpdate() {
    // Each run gets a fresh Updater. The field is what Cancel and ShowProgress read; the worker
    // keeps its own reference u.
    var u = updater = new Updater(api, installDir) { Log = LauncherLog.Line };
    action.Visible = false; cancel.Enabled = true; progress.Value = 0; status.Text = "Getting the build...";
    timer.Start();
    new Thread(delegate() {
      try {
        var man = api.Call("GET", "/manifest", null, true);
        var stats = u.Run(man);
        // A failed stats post is only logged and does not fail the update.
        try { api.Call("POST", "/stats", stats, true); } catch (Exception e) { LauncherLog.Line("stats not sent: " + e.Message); }
        // A manifest without launch leaves null here, and Play then shows the error from
        // Path.Combine in the status.
        launch = man.ContainsKey("launch") ? Convert.ToString(man["launch"]) : null;
        Ui(delegate { Finished("Up to date: build " + stats.Build, "Play"); });
      } catch (ApiError e) when (e.Code == 401) {
        // A 401 that gets this far ends the update with no button and sends the player back to the
        // Sign in page with the same message.
        Ui(delegate { Finished(e.Message, null); tabs.SelectedTab = signin; message.Text = e.Message; });
      } catch (Exception e) {
        // Any other failure, cancellation included, offers Retry, which starts a new Updater.
        Ui(delegate { Finished(e.Message, "Retry"); });
      }
    }) { IsBackground = true }.Start();
  }

  void Finished(string text, string button) {
    timer.Stop(); cancel.Enabled = false;
    status.Text = text; LauncherLog.Line(text);
    if (button == "Play") progress.Value = 100;
    // A null button hides the action and resets its text to Retry.
    action.Text = button ?? "Retry"; action.Visible = button != null;
  }

  void ShowProgress() {
    var u = updater;
    if (u == null || u.Phase == "") return;
    bool fetching = u.Phase == "Downloading";
    // The worker thread updates these counters, so the 64-bit reads go through Interlocked.Read.
    // During Downloading the bar shows fetched bytes; in any other phase it shows work bytes.
    long done = fetching ? Interlocked.Read(ref u.FetchDone) : Interlocked.Read(ref u.WorkDone);
    long total = fetching ? u.FetchTotal : u.WorkTotal;
    // For example, 3 MiB done of 12 MiB gives 3145728*100/12582912 = 25 and the text "Downloading:
    // 3.0 of 12.0 MB". A zero total shows 0, and the percentage is capped at 100.
    progress.Value = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
    status.Text = string.Format("{0}: {1:0.0} of {2:0.0} MB", u.Phase, done / 1048576.0, total / 1048576.0);
  }

  void Play() {
    try {
      string exe = Path.Combine(installDir, launch);
      // The game starts with the install folder as its working folder.
      Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = installDir, UseShellExecute = false });
      LauncherLog.Line("started " + exe);
    } catch (Exception e) { status.Text = e.Message; LauncherLog.Line("start failed: " + e.Message); }
  }
}
