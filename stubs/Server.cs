// Stand-in for the game's server, which can't be had here: not the real service. It serves one
// build folder to the launcher as shared/DESIGN.md lays out (sign-in and token refresh, the
// launcher check, manifests with gz and block maps, ranged blob downloads, /stats), keeping the build
// in memory and printing one line per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class StandInServer
{
    readonly HttpListener listener = new HttpListener();
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    readonly Dictionary<string, string> users = new Dictionary<string, string>();
    readonly Dictionary<string, DateTime> access = new Dictionary<string, DateTime>();
    readonly Dictionary<string, string> refresh = new Dictionary<string, string>();
    readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
    readonly Dictionary<string, object> manifest = new Dictionary<string, object>();
    readonly Dictionary<string, object> launcher = new Dictionary<string, object> { { "version", 0 } };
    string launcherFile;
    public double TokenSeconds = 3600;
    public readonly string Url;

    public static void Main(string[] args)
    {
        int port = 8080; string build = null, file = null; int version = 0;
        var s = new List<string>(); double seconds = 3600;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--build") build = args[i + 1];
            else if (args[i] == "--user") s.Add(args[i + 1]);
            else if (args[i] == "--token-seconds") seconds = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--launcher") file = args[i + 1];
            else if (args[i] == "--launcher-version") version = int.Parse(args[i + 1]);
        }
        if (build == null) { Console.Error.WriteLine("usage: Server.exe [--port 8080] --build DIR --user EMAIL:PASSWORD [--token-seconds 3600] [--launcher FILE --launcher-version N]"); Environment.Exit(2); }
        var server = new StandInServer(port, build, s.ToArray()) { TokenSeconds = seconds };
        if (file != null) server.OfferLauncher(file, version);
        Console.WriteLine("serving build " + server.manifest["build_id"] + " at " + server.Url);
        Thread.Sleep(Timeout.Infinite);
    }

    public StandInServer(int port, string build, string[] userPasswords)
    {
        foreach (var u in userPasswords) { int c = u.IndexOf(':'); users[u.Substring(0, c)] = u.Substring(c + 1); }
        manifest["build_id"] = File.ReadAllText(Path.Combine(build, "build_id.txt")).Trim();
        manifest["blob_url"] = "/blobs/{prefix}/{sha256}";
        string root = Path.GetFullPath(build).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var exe = Directory.GetFiles(root, "*.exe").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault();
        if (exe != null) manifest["launch"] = Path.GetFileName(exe);
        var files = new List<object>();
        foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            byte[] b = File.ReadAllBytes(f);
            var e = new Dictionary<string, object> {
                { "path", f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/') }, { "size", b.Length }, { "sha256", Add(b) } };
            byte[] gz = Gzip(b);
            if (gz.Length <= b.Length * 0.9) e["gz"] = Entry(gz);
            else if (b.Length >= 65536) e["blocks"] = Entry(BlockMap(b));
            files.Add(e);
        }
        manifest["files"] = files;
        Url = "http://127.0.0.1:" + port + "/v1";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public void OfferLauncher(string file, int version)
    {
        byte[] b = File.ReadAllBytes(file);
        launcher["version"] = version; launcher["path"] = "/launcher/file";
        launcher["sha256"] = Sha(b); launcher["size"] = b.Length;
        launcherFile = file;
    }

    public void Stop() { listener.Close(); }

    static string Sha(byte[] b)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    string Add(byte[] b) { string s = Sha(b); lock (blobs) blobs[s] = b; return s; }
    Dictionary<string, object> Entry(byte[] b) { return new Dictionary<string, object> { { "sha256", Add(b) }, { "size", b.Length } }; }

    static byte[] Gzip(byte[] b)
    {
        var ms = new MemoryStream();
        using (var z = new GZipStream(ms, CompressionLevel.Optimal)) z.Write(b, 0, b.Length);
        return ms.ToArray();
    }

    // "GBM1", block size, sub-block size, file size, block count, then per 64 KiB block the first
    // 8 bytes of the MD5 over the MD5s of its 4 KiB sub-blocks.
    static byte[] BlockMap(byte[] b)
    {
        int n = (b.Length + 65535) / 65536;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("GBM1")); w.Write(65536); w.Write(4096); w.Write((long)b.Length); w.Write(n);
        using (var md5 = MD5.Create())
            for (int i = 0; i < n; i++)
            {
                var subs = new MemoryStream();
                for (int off = i * 65536; off < Math.Min(b.Length, (i + 1) * 65536); off += 4096)
                    subs.Write(md5.ComputeHash(b, off, Math.Min(4096, b.Length - off)), 0, 16);
                w.Write(md5.ComputeHash(subs.ToArray()), 0, 8);
            }
        w.Flush();
        return ms.ToArray();
    }

    void Loop()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
        }
    }

    string NewToken() { return Guid.NewGuid().ToString("N"); }

    bool Authorized(HttpListenerRequest rq)
    {
        string h = rq.Headers["Authorization"] ?? "";
        DateTime until;
        lock (access) return h.StartsWith("Bearer ") && access.TryGetValue(h.Substring(7), out until) && until > DateTime.UtcNow;
    }

    void Handle(HttpListenerContext c)
    {
        var rq = c.Request; var rs = c.Response;
        string path = rq.Url.AbsolutePath;
        int code = 200; object reply = null; byte[] bytes = null;
        try
        {
            string body = new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEnd();
            var j = body.Length > 0 ? json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
            string p = path.StartsWith("/v1/") ? path.Substring(3) : path;
            if (p == "/login" && rq.HttpMethod == "POST")
            {
                string email = j.ContainsKey("email") ? Convert.ToString(j["email"]) : "", pass = j.ContainsKey("password") ? Convert.ToString(j["password"]) : "";
                string want;
                if (email == "" || pass == "" || !users.TryGetValue(email, out want) || want != pass) { code = 401; reply = Message("Wrong email or password."); }
                else
                {
                    string a = NewToken(), r = NewToken();
                    lock (access) { access[a] = DateTime.UtcNow.AddSeconds(TokenSeconds); refresh[r] = email; }
                    reply = new Dictionary<string, object> { { "access", a }, { "refresh", r } };
                }
            }
            else if (p == "/refresh" && rq.HttpMethod == "POST")
            {
                string r = j.ContainsKey("refresh") ? Convert.ToString(j["refresh"]) : "";
                lock (access)
                    if (refresh.ContainsKey(r)) { string a = NewToken(); access[a] = DateTime.UtcNow.AddSeconds(TokenSeconds); reply = new Dictionary<string, object> { { "access", a } }; }
                    else { code = 401; reply = Message("Please sign in again."); }
            }
            else if (p == "/launcher") reply = launcher;
            else if (p == "/launcher/file" && launcherFile != null) bytes = File.ReadAllBytes(launcherFile);
            else if (p == "/manifest" || p.StartsWith("/blobs/") || p == "/stats")
            {
                if (!Authorized(rq)) { code = 401; reply = Message("Please sign in again."); }
                else if (p == "/manifest") reply = manifest;
                else if (p == "/stats") { Console.WriteLine("stats: " + body); reply = new Dictionary<string, object>(); }
                else
                {
                    lock (blobs) blobs.TryGetValue(p.Substring(p.LastIndexOf('/') + 1), out bytes);
                    if (bytes == null) { code = 404; reply = Message("No such file."); }
                }
            }
            else { code = 404; reply = Message("Not found."); }

            long from = 0, to = bytes != null ? bytes.LongLength - 1 : 0;
            string range = rq.Headers["Range"];
            if (bytes != null && range != null && range.StartsWith("bytes="))
            {
                var ab = range.Substring(6).Split('-');
                from = long.Parse(ab[0]);
                if (ab[1] != "") to = Math.Min(to, long.Parse(ab[1]));
                if (from > to) { code = 416; reply = Message("Bad range."); bytes = null; }
                else { code = 206; rs.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + bytes.LongLength); }
            }
            rs.StatusCode = code;
            if (bytes == null) { bytes = Encoding.UTF8.GetBytes(json.Serialize(reply)); from = 0; to = bytes.Length - 1; rs.ContentType = "application/json"; }
            Console.WriteLine(rq.HttpMethod + " " + path + (range != null ? " " + range : "") + " " + code);
            rs.ContentLength64 = to - from + 1;
            rs.OutputStream.Write(bytes, (int)from, (int)(to - from + 1));
            rs.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine(rq.HttpMethod + " " + path + " failed: " + e.Message);
            try { rs.Abort(); } catch { }
        }
    }

    static Dictionary<string, object> Message(string m) { return new Dictionary<string, object> { { "message", m } }; }
}
