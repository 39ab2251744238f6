using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/* One HTTP door for the launcher: JSON calls, plus byte downloads. */

class ApiError : Exception
{
    public int Code;
    public ApiError(int c, string m) : base(m) { Code = c; }
}

class UpdateCancelled : Exception
{
    public UpdateCancelled() : base("Update cancelled.") {}
}

class Api
{
    public const string Agent = "ArenaLauncher/2";
    public string Base;                 // https://host/v1
    public string Access;               // bearer, null when signed out
    // Tries to mint a fresh access token. Called when a download comes back
    // 401. Returns true when Access was replaced; the failed request is then
    // retried once.
    public Func<bool> Reauth;
    private readonly object reauthLock = new object();
    /// <summary>
    /// Int32.MaxValue lifts the serializer's default length cap so large JSON replies deserialize.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

    /// <summary>
    /// The trailing slash is trimmed because every path is appended directly to Base.
    /// </summary>
    public Api(string b) { Base = b.TrimEnd('/'); }

    // JSON in, JSON out. Throws ApiError with the server's message.
    public Dictionary<string, object> Call(string verb, string path, object body, bool auth)
    {
        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(Base + path);
        rq.Method = verb; rq.UserAgent = Agent; rq.Timeout = 15000; rq.Proxy = null;
        if (auth && Access != null) rq.Headers["Authorization"] = "Bearer " + Access;

        try
        {
            // The body is sent inside the try, since a refused connection surfaces here first.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                rq.ContentType = "application/json";
                rq.ContentLength = data.Length;
                using (Stream s = rq.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse r = (HttpWebResponse)rq.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }
        catch (WebException ex)
        {
            HttpWebResponse r = ex.Response as HttpWebResponse;
            // No HTTP response means a network-level failure such as DNS, refused connection or
            // timeout; code 0 marks that case.
            if (r == null) throw new ApiError(0, "Can't reach the server (" + ex.Status + ").");
            string raw;
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                raw = sr.ReadToEnd();
            string msg = "Server error " + (int)r.StatusCode;
            // An error body that isn't JSON or lacks "message" keeps the generic "Server error N"
            // text; any parse failure is swallowed.
            try { Dictionary<string, object> j = json.Deserialize<Dictionary<string, object>>(raw);
                  if (j != null && j.ContainsKey("message")) msg = Convert.ToString(j["message"]); } catch {}
            throw new ApiError((int)r.StatusCode, msg);
        }
    }

    // --- file-host downloads --------------------------------------------
    // from/to are inclusive byte offsets; to < 0 means to end-of-file.
    // A 401 retries once after a token refresh.

    public HttpWebResponse Open(string path, long from, long to)
    {
        // The loop runs at most twice: the retry happens only when tries is 0, so a second 401
        // falls through to the sign-in error.
        for (int tries = 0; ; tries++)
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(Base + path);
            rq.UserAgent = Agent;
            // ReadWriteTimeout is a stall timeout (no data for 30 s).
            rq.Timeout = 30000; rq.ReadWriteTimeout = 30000; rq.Proxy = null;
            // The token is captured once so the lock below can tell whether another caller
            // replaced it after this request went out.
            string tok = Access;
            if (tok != null) rq.Headers["Authorization"] = "Bearer " + tok;
            // A negative from asks for the whole file with no Range header.
            if (from >= 0) rq.AddRange(from, to);
            try { return (HttpWebResponse)rq.GetResponse(); }
            catch (WebException ex)
            {
            int code = ex.Response is HttpWebResponse ? (int)((HttpWebResponse)ex.Response).StatusCode : 0;
            // The error response is closed before any retry or rethrow so its connection goes back
            // to the pool.
            if (ex.Response != null) ex.Response.Close();
            if (code == 401 && tries == 0 && Reauth != null)
            {
                // Another caller may already have refreshed the token. Reauth
                // under a lock; if the token changed while we waited, just
                // retry with what's there.
                bool renewed;
                // Reading Access against the token this attempt sent means only the first waiter
                // calls Reauth; later waiters see a changed token and retry without minting again.
                lock (reauthLock) renewed = Access != tok || Reauth();
                if (renewed) continue;
            }
            if (code == 401 || code == 403)
                throw new ApiError(code, code == 401 ? "Please sign in again." : "This account may not download the game.");
            throw;
            }
        }
    }

    // Whole-file download into memory.
    public byte[] GetBytes(string path, long size)
    {
        using (HttpWebResponse r = Open(path, -1, -1))
        using (Stream s = r.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            // A negative size skips the length check. A mismatch throws, so a truncated body is
            // never returned.
            if (size >= 0 && ms.Length != size) throw new IOException("short download");
            return ms.ToArray();
        }
    }
}
