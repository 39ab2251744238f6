using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using static Help;

public class LogTests
{
    [Fact]
    public void InitCutsALogPast256KiBToItsLast400Lines()
    {
        var f = Path.Combine(NewDir(), "launcher.log");
        var lines = new List<string>();
        // Lines run from 96 to 99 characters, so 3000 of them plus newlines come to about 299,000
        // bytes, past 256 KiB.
        for (int i = 0; i < 3000; i++) lines.Add("line " + i + new string('x', 90));
        File.WriteAllLines(f, lines);
        LauncherLog.Init(f);
        var kept = File.ReadAllLines(f);
        Assert.Equal(400, kept.Length);
        Assert.Equal(lines[2999], kept[399]);
    }

    [Fact]
    public void CleanHidesTheUsersFoldersAndName()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Expected result: the home folder becomes ~ and the user name becomes ~ too.
        string s = LauncherLog.Clean(Path.Combine(home, "game") + " for " + Environment.UserName);
        Assert.DoesNotContain(home, s);
        Assert.DoesNotContain(Environment.UserName, s);
        Assert.Equal("~" + Path.DirectorySeparatorChar + "game for ~", s);
    }
}

public class UpdateTests
{
    /// <summary>
    /// Fetching the manifest needs authorization, so the form must be signed in first.
    /// </summary>
    static Dictionary<string, object> Manifest(ArenaLauncherForm f) { return f.api.Call("GET", "/manifest", null, true); }

    [Fact]
    public void FreshInstallGivesEveryFileThenIsUpToDate()
    {
        var build = Build("b1", Noise(3 << 20, 1));
        var s = Serve(build);
        var f = SignedIn(s);
        var dir = NewDir();
        var stats = new Updater(f.api, dir).Run(Manifest(f));
        SameFiles(build, dir);
        // 7 matches the file count of Build, including the empty file and both same.txt copies. A
        // second Updater on the same folder finds nothing to do.
        Assert.Equal(7, stats.Files);
        Assert.False(stats.UpToDate);
        Assert.True(new Updater(f.api, dir).Run(Manifest(f)).UpToDate);
        s.Stop();
    }

    [Fact]
    public void ANewBuildReusesTheUnchangedBlocks()
    {
        var big = Noise(3 << 20, 2);
        var s = Serve(Build("b1", big));
        var f = SignedIn(s);
        var dir = NewDir();
        new Updater(f.api, dir).Run(Manifest(f));
        s.Stop();
        // Byte 100 is in the first 64 KiB block and byte 2,000,000 is in block 30. Only 2 of the
        // 48 blocks of this 3 MiB file change, so under 1 MiB must be fetched.
        big[100] ^= 1; big[2000000] ^= 1;
        var build2 = Build("b2", big);
        s = Serve(build2);
        // The new server knows none of the old tokens, so the form signs in again after its Base
        // is repointed.
        f.api.Base = s.Url;
        f.SignIn(User, Password);
        var stats = new Updater(f.api, dir).Run(Manifest(f));
        SameFiles(build2, dir);
        Assert.True(stats.Reused > 0);
        Assert.True(stats.Fetched < 1 << 20);
        s.Stop();
    }

    [Fact]
    public void ACancelledUpdateResumesWhatHadArrived()
    {
        var build = Build("b1", Noise(24 << 20, 3));
        var s = Serve(build);
        var f = SignedIn(s);
        var dir = NewDir();
        var u = new Updater(f.api, dir);
        // Once more than 1 MiB of the 24 MiB build has arrived, a side thread sets Cancel. Run
        // must throw UpdateCancelled, and a fresh Updater in the same folder must then report
        // resumed bytes.
        new Thread(delegate() { while (Interlocked.Read(ref u.FetchDone) < 1 << 20) Thread.Yield(); u.Cancel = true; }) { IsBackground = true }.Start();
        Assert.Throws<UpdateCancelled>(() => u.Run(Manifest(f)));
        var stats = new Updater(f.api, dir).Run(Manifest(f));
        Assert.True(stats.Resumed > 0);
        SameFiles(build, dir);
        s.Stop();
    }

    [Fact]
    public void AnExpiredTokenIsRefreshedAndTheUpdateFinishes()
    {
        var build = Build("b1", Noise(1 << 20, 4));
        var s = Serve(build);
        // Tokens last 1 second. The manifest is fetched first, then the sleep lets the access
        // token expire before any download, so the run finishes only if it gets a new access token
        // with the refresh token.
        s.TokenSeconds = 1;
        var f = SignedIn(s);
        var man = Manifest(f);
        Thread.Sleep(1500);
        var dir = NewDir();
        new Updater(f.api, dir).Run(man);
        SameFiles(build, dir);
        s.Stop();
    }

    [Fact]
    public void ErrorsStopTheUpdateWithTheirReason()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 5)));
        var f = Form(s);
        Assert.Equal("Wrong email or password.", Assert.Throws<ApiError>(() => f.SignIn(User, "wrong")).Message);
        f.SignIn(User, Password);
        var man = Manifest(f);
        s.Stop();
        Assert.Equal(0, Assert.Throws<ApiError>(() => f.SignIn(User, Password)).Code);   // nothing listens
        var other = Serve(Build("b1", Noise(1 << 20, 5)));
        f.api.Base = other.Url;   // a server that knows neither token: refresh can't cure the 401
        var e = Assert.Throws<ApiError>(() => new Updater(f.api, NewDir()).Run(man));
        Assert.Equal(401, e.Code);
        Assert.Equal("Please sign in again.", e.Message);
        other.Stop();

        // Assert.Throws in xUnit matches the exact type, so the Updater must throw a plain
        // Exception here. A path climbing out of the folder is refused first; after that, a gz
        // hash containing a slash is refused.
        var outside = new Dictionary<string, object> { { "build_id", "x" }, { "blob_url", "/blobs/{prefix}/{sha256}" }, { "files", new ArrayList {
            new Dictionary<string, object> { { "path", "../evil.txt" }, { "size", 1 }, { "sha256", new string('a', 64) } } } } };
        Assert.StartsWith("bad path in manifest", Assert.Throws<Exception>(() => new Updater(f.api, NewDir()).Run(outside)).Message);
        var entry = (Dictionary<string, object>)((ArrayList)outside["files"])[0];
        entry["path"] = "a.txt"; entry["gz"] = new Dictionary<string, object> { { "sha256", "x/y" }, { "size", 1 } };
        Assert.StartsWith("bad entry in manifest", Assert.Throws<Exception>(() => new Updater(f.api, NewDir()).Run(outside)).Message);
    }
}

public class WindowTests
{
    [Fact]
    public void SignInShowsTheServersMessageThenTheGamePage()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 6)));
        var f = Show(s, NewDir());
        // Only the email is filled, so the empty password draws the server's refusal text.
        On(f, () => { f.email.Text = User; f.signInButton.PerformClick(); return 0; });
        Until(() => On(f, () => f.message.Text) == "Wrong email or password.");
        On(f, () => { f.password.Text = Password; f.signInButton.PerformClick(); return 0; });
        Until(() => On(f, () => f.tabs.SelectedTab == f.game));
        Until(() => On(f, () => f.status.Text) == "Up to date: build b1");   // no update left running
        On(f, () => { f.Close(); return 0; });
        s.Stop();
    }

    [Fact]
    public void TheUpdateEndsUpToDateReportsStatsAndPlayStartsTheGame()
    {
        var build = Build("b7", Noise(1 << 20, 7));
        AddGame(build);
        var s = Serve(build);
        var dir = NewDir();
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var f = Show(s, dir);
            On(f, () => { f.email.Text = User; f.password.Text = Password; f.signInButton.PerformClick(); return 0; });
            Until(() => On(f, () => f.status.Text) == "Up to date: build b7");
            Assert.Contains("stats: {\"Build\":\"b7\"", output.ToString());
            SameFiles(build, dir);
            On(f, () => { f.action.PerformClick(); return 0; });
            // played.txt appearing in the install folder shows that Play started the game with
            // that folder as its working folder.
            Until(() => File.Exists(Path.Combine(dir, "played.txt")));
            On(f, () => { f.Close(); return 0; });
        }
        finally { Console.SetOut(console); s.Stop(); }
    }

    [Fact]
    public void CancelShowsItsMessageAndRetryFinishes()
    {
        var build = Build("b8", Noise(32 << 20, 8));
        var s = Serve(build);
        var dir = NewDir();
        var f = Show(s, dir);
        On(f, () => { f.email.Text = User; f.password.Text = Password; f.signInButton.PerformClick(); return 0; });
        // Cancel is pressed only once an Updater exists. The status must then read the
        // cancellation text with Retry offered, and Retry must finish the build.
        Until(() => On(f, () => f.updater != null));
        On(f, () => { f.cancel.PerformClick(); return 0; });
        Until(() => On(f, () => f.status.Text) == "Update cancelled.");
        Assert.Equal("Retry", On(f, () => f.action.Text));
        On(f, () => { f.action.PerformClick(); return 0; });
        Until(() => On(f, () => f.status.Text) == "Up to date: build b8");
        SameFiles(build, dir);
        On(f, () => { f.Close(); return 0; });
        s.Stop();
    }
}

public class LauncherExeTests
{
    [Fact]
    public void ANewerLauncherReplacesItselfAndRestarts()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 9)));
        var served = Path.Combine(NewDir(), "Launcher.exe");
        File.Copy(BuiltLauncher, served);
        // The appended byte makes the served launcher differ from the built one, so the replaced
        // file can be checked byte for byte.
        File.AppendAllText(served, "3");
        s.OfferLauncher(served, 3);
        var dir = Install(s);
        try
        {
            Run(dir, "");
            // "launcher replaced" is logged by the restarted copy, which was started with
            // --replaced.
            Until(() => Log(dir).Contains("launcher replaced"));
            Assert.Contains("launcher updated to version 3; restarting", Log(dir));
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(dir, "Launcher.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "Launcher.exe.old")));
        }
        finally { End(dir); s.Stop(); }
    }

    [Fact]
    public void ALauncherThatFailsItsCheckIsRefused()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 10)));
        var served = Path.Combine(NewDir(), "Launcher.exe");
        File.Copy(BuiltLauncher, served);
        s.OfferLauncher(served, 3);
        var bytes = File.ReadAllBytes(served);
        // The hash was taken before this flip, so the download fails its SHA-256 check and the
        // installed launcher must keep its original bytes.
        bytes[bytes.Length - 1] ^= 1;
        File.WriteAllBytes(served, bytes);
        var dir = Install(s);
        try
        {
            Run(dir, "");
            Until(() => Log(dir).Contains("launcher update failed"));
            Assert.Contains("failed its SHA-256 check", Log(dir));
            Assert.Equal(File.ReadAllBytes(BuiltLauncher), File.ReadAllBytes(Path.Combine(dir, "Launcher.exe")));
        }
        finally { End(dir); s.Stop(); }
    }

    [Fact]
    public void ShotSavesTheNamedPageScaledAndCloses()
    {
        var dir = Install(null);
        var game = Path.Combine(dir, "game.png");
        var signin = Path.Combine(dir, "signin.png");
        // Arguments are the file, the tab name and the scale; 1.5 must give a larger image than 1.
        // No server is needed.
        Assert.True(Run(dir, "--shot " + game + " game 1.5").WaitForExit(60000));
        Assert.True(Run(dir, "--shot " + signin + " signin 1").WaitForExit(60000));
        using (var a = System.Drawing.Image.FromFile(game))
        using (var b = System.Drawing.Image.FromFile(signin))
            Assert.True(a.Width > b.Width && a.Height > b.Height);
    }

    [Fact]
    public void SnapSavesTheWindowAtEachMomentWhileAutoSignsIn()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 11)));
        var dir = Install(s);
        try
        {
            // Snapshots at 0 and 4 seconds must differ, as the window moves from sign-in to an
            // up-to-date game page in between.
            Run(dir, "--auto " + User + " " + Password + " --snap 0 a.png --snap 4 b.png");
            Until(() => File.Exists(Path.Combine(dir, "b.png")));
            Assert.Contains("Up to date: build b1", Log(dir));
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(dir, "a.png")), File.ReadAllBytes(Path.Combine(dir, "b.png")));
        }
        finally { End(dir); s.Stop(); }
    }

    [Fact]
    public void AutoWithAWrongPasswordShowsTheServersMessage()
    {
        var s = Serve(Build("b1", Noise(1 << 20, 12)));
        var dir = Install(s);
        try
        {
            Run(dir, "--auto " + User + " wrong");
            // This text comes from the sign-in failure path, which logs the server's message.
            Until(() => Log(dir).Contains("sign in failed: Wrong email or password."));
        }
        finally { End(dir); s.Stop(); }
    }
}
