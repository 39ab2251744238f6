using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds, the stand-in server, the window and Launcher.exe as the tests use them.
static class Help
{
    public const string User = "player@example.com", Password = "secret";

    public static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// The same seed always gives the same bytes, so a test can rebuild an identical or slightly
    /// changed file.
    /// </summary>
    public static byte[] Noise(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    // A build with every kind of file the manifest can describe; big.bin is the block-mapped one.
    public static string Build(string id, byte[] big)
    {
        var d = NewDir();
        File.WriteAllText(Path.Combine(d, "build_id.txt"), id);
        File.WriteAllText(Path.Combine(d, "readme.txt"), "hello");
        File.WriteAllText(Path.Combine(d, "text.dat"), string.Concat(Enumerable.Repeat("a line of game text\n", 5000)));
        File.WriteAllBytes(Path.Combine(d, "big.bin"), big);
        File.WriteAllBytes(Path.Combine(d, "empty.txt"), new byte[0]);
        // The two same.txt files have equal bytes and so one sha256, which makes the server hold a
        // single blob for both; together with the others the build has 7 files.
        File.WriteAllText(Path.Combine(d, "same.txt"), "same bytes");
        Directory.CreateDirectory(Path.Combine(d, "sub"));
        File.WriteAllText(Path.Combine(d, "sub", "same.txt"), "same bytes");
        return d;
    }

    // A game that leaves played.txt, holding its working folder, where it was started.
    public static void AddGame(string build)
    {
        // Compiles a one-line program into game.exe in the build; it writes played.txt into its
        // current folder.
        var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(build, "game.exe") },
            "class Game { static void Main() { System.IO.File.WriteAllText(\"played.txt\", System.Environment.CurrentDirectory); } }");
        Assert.False(r.Errors.HasErrors);
    }

    public static void SameFiles(string build, string install)
    {
        foreach (var f in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(install + f.Substring(build.Length)));
    }

    public static StandInServer Serve(string build)
    {
        // Port 0 lets the system choose a free port, which is read and released for the server to
        // take.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return new StandInServer(port, build, new[] { User + ":" + Password });
    }

    public static ArenaLauncherForm Form(StandInServer s)
    {
        var f = new ArenaLauncherForm(null, null, 1);
        f.api.Base = s.Url;
        return f;
    }

    public static ArenaLauncherForm SignedIn(StandInServer s)
    {
        var f = Form(s);
        f.SignIn(User, Password);
        return f;
    }

    // The window on its own UI thread, shown; T runs a call on that thread.
    public static ArenaLauncherForm Show(StandInServer s, string installDir)
    {
        ArenaLauncherForm f = null;
        var shown = new ManualResetEvent(false);
        var t = new Thread(delegate()
        {
            f = Form(s);
            f.installDir = installDir;
            f.Shown += delegate { shown.Set(); };
            Application.Run(f);
        }) { IsBackground = true };
        // WinForms needs an STA thread; Application.Run gives the window its own message loop
        // there.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Assert.True(shown.WaitOne(30000));
        return f;
    }

    /// <summary>
    /// Invoke runs fn synchronously on the control's thread and hands back its result.
    /// </summary>
    public static T On<T>(Control c, Func<T> fn) { return (T)c.Invoke(fn); }

    public static void Until(Func<bool> ok, int seconds = 60)
    {
        var w = Stopwatch.StartNew();
        while (!ok())
        {
            Assert.True(w.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(20);
        }
    }

    // --------------------------------------------------------- Launcher.exe in its own folder
    public static string BuiltLauncher
    {
        get
        {
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "Launcher.csproj"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "bin", "Debug", "net48", "Launcher.exe");
        }
    }

    public static string Install(StandInServer s)
    {
        var d = NewDir();
        File.Copy(BuiltLauncher, Path.Combine(d, "Launcher.exe"));
        // The copied config swaps the default server address for the test server's, or for a fixed
        // loopback address when no server is given.
        File.WriteAllText(Path.Combine(d, "Launcher.exe.config"),
            File.ReadAllText(BuiltLauncher + ".config").Replace("http://127.0.0.1:8080/v1", s == null ? "http://127.0.0.1:9/v1" : s.Url));
        return d;
    }

    public static Process Run(string dir, string args)
    {
        var p = new ProcessStartInfo("mono", Path.Combine(dir, "Launcher.exe") + " " + args) { WorkingDirectory = dir, UseShellExecute = false };
        // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so the launcher's log lands in
        // dir/Launcher/launcher.log, where Log reads it.
        p.EnvironmentVariables["XDG_DATA_HOME"] = dir;
        return Process.Start(p);
    }

    public static string Log(string dir)
    {
        var p = Path.Combine(dir, "Launcher", "launcher.log");
        // A missing or still-locked log reads as empty, so Until can keep polling.
        try { return File.ReadAllText(p); } catch (IOException) { return ""; }
    }

    /// <summary>
    /// pkill -f matches full command lines, so it ends every launcher started from this folder,
    /// including one that restarted itself.
    /// </summary>
    public static void End(string dir) { Process.Start("pkill", "-f " + dir).WaitForExit(); }
}
