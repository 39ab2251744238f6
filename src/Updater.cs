/*
 * Brings an install directory up to the build a manifest describes. Run compares each listed file
 * with the installed copy, using a size-and-time hash cache, and plans a download for each file
 * that differs. A plan either fetches 8 MB pieces, recorded in a state file so a later run can
 * resume, or, for files with a block map and no gzip form, first reuses matching 64 KB blocks from
 * an earlier partial file or from the installed file and fetches only the gaps. All planned ranges
 * go into the shared jobs list, which RunJobs drains on several threads. Finish then checks each
 * result by SHA-256, repairs or refetches it on a mismatch, and moves it into place. Progress
 * counters are updated with Interlocked so another thread can read them, and Cancel is polled
 * throughout and surfaces as UpdateCancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Updates the installed game to the build described by a server manifest.
/// Files are downloaded in pieces and checked by SHA-256; where a block map
/// is available, unchanged 64 KB blocks are reused from the installed file
/// or from an earlier partial download.
/// </summary>
class Updater
{
    /// <summary>
    /// LoadBlockMap rejects any map whose header gives a different block size; each map entry
    /// describes one Block of the target file.
    /// </summary>
    public const int Block = 65536;                 // size of a block-map block
    /// <summary>
    /// A block's composite hash is built from the MD5s of its sub-blocks, so SubsPerBlock must
    /// equal Block / Sub (65536 / 4096 = 16).
    /// </summary>
    public const int Sub = 4096;                    // size of a sub-block
    public const int SubsPerBlock = 16;
    /// <summary>
    /// Piece indices written to a state file are counted in units of this size: piece i starts at
    /// byte i * Piece.
    /// </summary>
    const long Piece = 8L << 20;                    // size of a downloaded piece
    /// <summary>
    /// RunJobs starts this many worker threads, or fewer when there are fewer jobs.
    /// </summary>
    const int Connections = 6;                      // downloads in parallel
    /// <summary>
    /// Attempts allowed without progress before FetchSmall or RunJob gives up with NetworkDown.
    /// </summary>
    const int MaxTries = 8;

    /// <summary>
    /// An empty delegate by default, so Log can be called without a null check.
    /// </summary>
    public Action<string> Log = delegate { };
    /// <summary>
    /// Set from outside; loops poll it and end by throwing UpdateCancelled.
    /// </summary>
    public volatile bool Cancel = false;
    /// <summary>
    /// Set by RunJobs when one worker fails, so the other workers abandon their current job.
    /// </summary>
    volatile bool stop = false;
    public volatile string Phase = "";
    /// <summary>
    /// FetchTotal and FetchDone are added to with Interlocked from the planning code and the
    /// download threads.
    /// </summary>
    public long FetchTotal;                         // bytes to download
    public long FetchDone;                          // bytes downloaded
    /// <summary>
    /// Run resets WorkDone and WorkTotal before the checking phase, so they describe planning first
    /// and then checking.
    /// </summary>
    public long WorkTotal;                          // bytes to checksum or copy
    public long WorkDone;                           // bytes checksummed or copied
    public readonly UpdateStats Stats = new UpdateStats();

    readonly Api api;
    readonly string installDir;
    readonly string tmpDir;
    string blobUrl;
    /// <summary>
    /// Each value is "sha256|size|ticks". LoadHashCache replaces the whole dictionary, and
    /// SaveHashCache and Finish lock on it.
    /// </summary>
    Dictionary<string, string> hashCache = new Dictionary<string, string>();  // path -> "sha256|size|mtime"
    /// <summary>
    /// Shared by every download phase. The planners append to it and RunJobs reads it by index, so
    /// Whole and the repair in Finish clear it before planning again.
    /// </summary>
    readonly List<Job> jobs = new List<Job>();

    /// <summary>
    /// The temp folder is only named here; Run creates it.
    /// </summary>
    public Updater(Api a, string dir)
    {
        api = a; installDir = dir;
        tmpDir = Path.Combine(dir, ".download");
    }

    // ---------------------------------------------------------------- hashing

    internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Reads the file in 1 MB chunks. When count is set, the bytes read are added to WorkDone.
    /// FileShare.ReadWrite lets it open files that other streams still hold.
    /// </summary>
    public string Sha256(string path, bool count)
    {
        using (var sha = new SHA256CryptoServiceProvider())
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan))
        {
            var buf = new byte[1 << 20];
            int n;
            while ((n = f.Read(buf, 0, buf.Length)) > 0)
            {
                if (Cancel) throw new UpdateCancelled();
                sha.TransformBlock(buf, 0, n, null, 0);
                if (count) Interlocked.Add(ref WorkDone, n);
            }
            // A zero-length final block completes the hash; sha.Hash is only valid after this
            // call.
            sha.TransformFinalBlock(buf, 0, 0);
            return Hex(sha.Hash);
        }
    }

    /// <summary>
    /// Fills the blob_url template; for a hash beginning "ab", {prefix} becomes "ab". It needs
    /// blobUrl to be set by Run first.
    /// </summary>
    string Url(string sha)
    {
        return blobUrl.Replace("{prefix}", sha.Substring(0, 2)).Replace("{sha256}", sha);
    }

    // ---------------------------------------------- data the server sends

    static string Str(Dictionary<string, object> d, string k)
    { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : null; }
    /// <summary>
    /// Returns null both when the key is missing and when its value is not a nested object.
    /// </summary>
    static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
    { return d.ContainsKey(k) ? d[k] as Dictionary<string, object> : null; }
    // A hash names a file in the download folder, so it must be 64 hex digits and nothing else.
    static bool IsSha(string s) { return s != null && Regex.IsMatch(s, @"\A[0-9a-fA-F]{64}\z"); }

    /// <summary>
    /// Hash[i] is the composite hash of block i of a file of Size bytes.
    /// </summary>
    class BlockMap { public long Size; public ulong[] Hash; }
    /// <summary>
    /// Thrown by LoadBlockMap; in Run it leads to a plain piece download of that file.
    /// </summary>
    class BadBlockMap : Exception { public BadBlockMap(string m) : base(m) { } }
    /// <summary>
    /// Derives from IOException but is rethrown by name in Run and Finish, so a lasting network
    /// failure stops the update instead of starting a fallback.
    /// </summary>
    class NetworkDown : IOException { public NetworkDown(string m) : base(m) { } }
    /// <summary>
    /// One per changed file. Part is named after the file's hash, so an interrupted download is
    /// found again by content, whatever its path.
    /// </summary>
    class Plan
    {
        public string Rel;
        public string Sha, Dst;
        public long Size;
        public string Part;
        public BlockMap Map;                                 // set if a block map is used
        public Dictionary<string, object> Blocks;            // block map, kept for repairs
        public string GzSha;
        public long GzSize;
        public string GzPart;                                // the compressed download
        public string StateFile;                             // the pieces already done
        public HashSet<int> DonePieces;
        public long Fetch;                                   // bytes to download
        public Plan CopyOf;                                  // same content as an earlier file
    }
    /// <summary>
    /// A byte range [From, From + Len) of Url, written at the same offset in File.
    /// </summary>
    class Job
    {
        public Plan P;
        public string Url;
        public string File;
        public long From, Len;
        public int Index;                                    // piece number for the state file, or -1
    }

    /// <summary>Creates an empty sparse file of the given size.</summary>
    static void CreateSparse(string path, long size)
    {
        // FileMode.Create truncates any file already at the path, so earlier content there is
        // discarded.
        using (var f = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            uint ret;
            // This control code asks for the file to be made sparse; the result and any failure
            // (no kernel32 under Mono) are ignored, so SetLength then makes an ordinary file.
            try
            {
                DeviceIoControl(f.SafeFileHandle, 0x000900c4, IntPtr.Zero, 0,
                                IntPtr.Zero, 0, out ret, IntPtr.Zero);
            }
            catch { }
            // The file is given its full length up front, so the jobs can write their ranges at
            // any offset and in any order.
            f.SetLength(size);
        }
    }

    /// <summary>
    /// Declared with SetLastError; the call in CreateSparse ignores the result.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h,
        uint code, IntPtr inBuf, uint inLen, IntPtr outBuf, uint outLen,
        out uint ret, IntPtr ov);

    // --------------------------------------------------- hash of the installed game

    /// <summary>Cache of the hashes of installed files, so that files whose
    /// size and time are unchanged are not hashed again.</summary>
    string HashCacheFile { get { return Path.Combine(installDir, "installed_hashes.json"); } }

    /// <summary>
    /// A missing, unreadable or unparsable cache file leaves the current cache unchanged, and a
    /// null result is ignored.
    /// </summary>
    void LoadHashCache()
    {
        try
        {
            if (File.Exists(HashCacheFile))
            {
                var d = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(HashCacheFile));
                if (d != null) hashCache = d;
            }
        }
        catch { }
    }
    /// <summary>
    /// A failed save is ignored; the only cost is hashing those files again on the next run.
    /// </summary>
    void SaveHashCache()
    {
        try
        {
            lock (hashCache)
                File.WriteAllText(HashCacheFile, new System.Web.Script.Serialization
                    .JavaScriptSerializer().Serialize(hashCache));
        }
        catch { }
    }

    /// <summary>
    /// A cache hit needs both the size and the UTC tick count to match the stored strings. An entry
    /// "…|1024|T" for a file that is still 1024 bytes with time T is returned without reading the
    /// file. Otherwise the file is hashed and the entry replaced.
    /// </summary>
    string InstalledHash(string dst, string rel)
    {
        var fi = new FileInfo(dst);
        string e;
        if (hashCache.TryGetValue(rel, out e))
        {
            var p = e.Split('|');
            if (p.Length == 3 && p[1] == fi.Length.ToString() && p[2] == fi.LastWriteTimeUtc.Ticks.ToString())
                return p[0];
        }
        var h = Sha256(dst, false);
        hashCache[rel] = h + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        return h;
    }

    /// <summary>
    /// Returns 16 bytes per sub-block. For example, size 10000 gives 3 sub-blocks and 48 bytes, and
    /// the last sub-block is hashed over its 1808 real bytes.
    /// </summary>
    byte[] SubHashes(string path, long size)
    {
        // MD5 of every sub-block, read in 16 MB segments in parallel.
        long nsubs = (size + Sub - 1) / Sub;
        var res = new byte[nsubs * 16];
        // 16 MB is a whole number of 4 KB sub-blocks, so no sub-block spans two segments.
        long seg = 16L << 20;                           // 16 MB per task
        // For example, a 40 MB file gives 3 segments of 16, 16 and 8 MB.
        long segs = (size + seg - 1) / seg;
        try
        {
            // Parallel.For wraps failures in an AggregateException. A cancellation in any segment
            // is rethrown as a single UpdateCancelled so callers can catch it; otherwise the first
            // inner exception is rethrown.
            SubHashSegments(path, size, res, seg, segs);
        }
        catch (AggregateException e)
        {
            foreach (var inner in e.Flatten().InnerExceptions)
                if (inner is UpdateCancelled) throw new UpdateCancelled();
            throw (e.Flatten().InnerException ?? e);
        }
        return res;
    }

    /// <summary>
    /// Each segment opens its own stream and MD5 and writes only its own slots in outp, so the at
    /// most four tasks share no mutable state.
    /// </summary>
    void SubHashSegments(string path, long size, byte[] outp, long seg, long segs)
    {
        Parallel.For(0, segs, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)) },
            delegate(long s)
            {
                // Every chunk read stays sub-block aligned within the segment: from only advances
                // by whole chunks until the end of the file or segment.
                using (var md5 = new MD5CryptoServiceProvider())
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite, Block, FileOptions.SequentialScan))
                {
                    long from = s * seg;
                    long end = Math.Min(size, from + seg);
                    f.Position = from;
                    var buf = new byte[1 << 20];
                    while (from < end)
                    {
                        if (Cancel) throw new UpdateCancelled();
                        int want = (int)Math.Min(buf.Length, end - from);
                        int n = 0, r;
                        while (n < want && (r = f.Read(buf, n, want - n)) > 0) n += r;
                        if (n == 0) break;
                        for (int p = 0; p < n; p += Sub)
                        {
                            var h = md5.ComputeHash(buf, p, Math.Min(Sub, n - p));
                            // The sub-block index (from + p) / Sub, times 16, gives the slot for
                            // its hash.
                            Buffer.BlockCopy(h, 0, outp, (int)((from + p) / Sub) * 16, 16);
                        }
                        from += n;
                        Interlocked.Add(ref WorkDone, n);
                    }
                }
            });
    }

    /// <summary>
    /// The composite hash is the first 8 bytes of an MD5 over n consecutive sub-block hashes, read
    /// with BitConverter and compared with the map's 64-bit entries.
    /// </summary>
    static UInt64 Composite(MD5 md5, byte[] subs, long first, int n)
    { return BitConverter.ToUInt64(md5.ComputeHash(subs, (int)(first * 16), n * 16), 0); }

    // ------------------------------------------------------------- downloads

    /// <summary>The block map and anything else small: it is all read, so a
    /// failure only repeats it.</summary>
    byte[] FetchSmall(string sha, long size)
    {
        // Only WebException and IOException are retried, and ApiError passes straight through. The
        // waits are 2, 4, 8, 16, then 30 seconds, slept in 100 ms steps so Cancel ends them early;
        // the next pass then throws UpdateCancelled.
        for (int tries = 1; ; tries++)
        {
            if (Cancel) throw new UpdateCancelled();
            try
            {
                var b = api.GetBytes(Url(sha), size);
                Interlocked.Add(ref Stats.Fetched, b.Length);
                return b;
            }
            catch (ApiError) { throw; }
            catch (Exception e)
            {
                if (!(e is WebException) && !(e is IOException)) throw;
                if (tries >= MaxTries) throw new NetworkDown("The download keeps failing (" + e.Message + "). Check your connection and press Retry: what has arrived is kept.");
                Interlocked.Increment(ref Stats.Retries);
                Log("retry " + tries + " for a block map: " + e.GetType().Name + " " + e.Message);
                int wait = Math.Min(30, 1 << Math.Min(tries, 5));
                for (int i = 0; i < wait * 10 && !Cancel; i++) Thread.Sleep(100);
            }
        }
    }

    BlockMap LoadBlockMap(Dictionary<string, object> d, long fileSize)
    {
        // The map is checked against its own hash before parsing. The layout is "GBM1", int32
        // block size at 4, int32 sub size at 8, int64 file size at 12, int32 count at 20, and one
        // uint64 per block from 24. A 200000-byte file needs 4 blocks and a 56-byte map.
        var b = FetchSmall(Str(d, "sha256"), Convert.ToInt64(d["size"]));
        using (var sha = new SHA256CryptoServiceProvider())
            if (Hex(sha.ComputeHash(b)) != Str(d, "sha256"))
                throw new BadBlockMap("block map check failed");
        if (b.Length < 24 || b[0] != 'G' || b[1] != 'B' || b[2] != 'M' || b[3] != '1')
            throw new BadBlockMap("unknown block map");
        if (BitConverter.ToInt32(b, 4) != Block || BitConverter.ToInt32(b, 8) != Sub)
            throw new BadBlockMap("unsupported block size");
        var m = new BlockMap { Size = BitConverter.ToInt64(b, 12) };
        int n = BitConverter.ToInt32(b, 20);
        if (m.Size != fileSize || n != (fileSize + Block - 1) / Block || b.Length != 24 + 8L * n)
            throw new BadBlockMap("block map does not fit the file");
        m.Hash = new ulong[n];
        for (int i = 0; i < n; i++) m.Hash[i] = BitConverter.ToUInt64(b, 24 + 8 * i);
        return m;
    }

    /// <summary>
    /// Splits a range into jobs of at most Piece bytes with Index -1, so nothing is written to a
    /// state file for them; for example, a 20 MB range gives 8, 8 and 4 MB jobs.
    /// </summary>
    void AddRange(Plan p, string sha, string file, long from, long len)
    {
        for (long off = from; off < from + len; off += Piece)
            jobs.Add(new Job { P = p, Url = Url(sha), File = file,
                               From = off, Len = Math.Min(Piece, from + len - off), Index = -1 });
    }

    /// <summary>Plans the download of a file in pieces; the pieces listed in
    /// the state file of an earlier run are kept if the file has the right
    /// size.</summary>
    void PlanPieces(Plan p, string sha, long size, string file)
    {
        // Resuming needs the file at exactly the expected size and a state file. If the state
        // cannot be read, no piece counts as done and every piece is fetched again into the
        // existing file.
        p.StateFile = file + ".state";
        p.DonePieces = new HashSet<int>();
        bool resumable = File.Exists(file) && new FileInfo(file).Length == size && File.Exists(p.StateFile);
        if (resumable)
        {
            try { foreach (var l in File.ReadAllLines(p.StateFile)) { int i; if (int.TryParse(l.Trim(), out i)) p.DonePieces.Add(i); } }
            catch { p.DonePieces.Clear(); }
        }
        else
        {
            // The old state is removed before the new empty file is made, so its indices cannot
            // mark pieces of that file as done.
            try { File.Delete(p.StateFile); } catch { }
            CreateSparse(file, size);
        }
        // For example, 20 MB gives 3 pieces, the last one 4 MB.
        int npieces = (int)((size + Piece - 1) / Piece);
        for (int i = 0; i < npieces; i++)
        {
            long off = i * Piece;
            long len = Math.Min(Piece, size - off);
            if (p.DonePieces.Contains(i))
            {
                // Kept pieces count toward Resumed but not toward Fetch.
                Interlocked.Add(ref Stats.Resumed, len);
                continue;
            }
            jobs.Add(new Job { P = p, Url = Url(sha), File = file, From = off, Len = len, Index = i });
            p.Fetch += len;
        }
    }

    /// <summary>
    /// Works in three steps: mark blocks of an existing partial file that already match, copy
    /// matching blocks from the installed file (which may lie at other offsets), and queue runs of
    /// whatever blocks remain. WorkTotal grows by the partial size, hashed once, plus twice the
    /// installed size, which is hashed and then walked for copying.
    /// </summary>
    void PlanBlocks(Plan p, Dictionary<string, object> blocks)
    {
        p.Map = LoadBlockMap(blocks, p.Size);
        p.Blocks = blocks;
        int n = p.Map.Hash.Length;
        var done = new bool[n];
        bool resumable = File.Exists(p.Part) && new FileInfo(p.Part).Length == p.Size;
        bool exists = File.Exists(p.Dst);
        Interlocked.Add(ref WorkTotal, (resumable ? p.Size : 0) + (exists ? new FileInfo(p.Dst).Length * 2 : 0));

        using (var md5 = new MD5CryptoServiceProvider())
        {
            if (resumable)
            {
                Phase = "Checking what was already downloaded";
                var subs = SubHashes(p.Part, p.Size);
                // The last block may have fewer than 16 sub-blocks; a 70000-byte file has 18, so
                // block 1 starts at sub-block 16 with cnt 2.
                long have = subs.Length / 16;
                for (int i = 0; i < n; i++)
                {
                    long first = (long)i * SubsPerBlock;
                    int cnt = (int)Math.Min(SubsPerBlock, have - first);
                    if (Composite(md5, subs, first, cnt) == p.Map.Hash[i])
                    {
                        done[i] = true;
                        Interlocked.Add(ref Stats.Resumed, Math.Min(Block, p.Size - i * (long)Block));
                    }
                }
            }
            else
                CreateSparse(p.Part, p.Size);

            if (exists)
            {
                Phase = "Reading the installed game";
                long dsize = new FileInfo(p.Dst).Length;
                var dsubs = SubHashes(p.Dst, dsize);
                // Only whole sub-blocks count; a trailing partial sub-block of the installed file
                // is ignored.
                long dnsub = dsize / Sub;
                // which composite hashes the installed file has, and where: the first wins
                var installed = new Dictionary<UInt64, long>();
                // The window moves in 4 KB steps, so a block that has shifted by any multiple of 4
                // KB is still found.
                for (long s = 0; s + SubsPerBlock <= dnsub; s++)
                {
                    var h = Composite(md5, dsubs, s, SubsPerBlock);
                    if (!installed.ContainsKey(h)) installed[h] = s * Sub;
                }
                Phase = "Reusing the installed game";
                using (var src = new FileStream(p.Dst, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, 1 << 20))
                using (var part = new FileStream(p.Part, FileMode.Open, FileAccess.Write,
                                                 FileShare.ReadWrite, 1 << 20))
                {
                    var buf = new byte[4 << 20];
                    int i = 0;
                    while (i < n)
                    {
                        if (Cancel) throw new UpdateCancelled();
                        // Only full 64 KB blocks are copied, so a short final block is downloaded
                        // unless the partial file already had it.
                        bool inSize = (long)(i + 1) * Block <= p.Size;
                        long at;
                        if (done[i] || !inSize || !installed.TryGetValue(p.Map.Hash[i], out at))
                        {
                            // copy only runs of blocks already in place
                            Interlocked.Add(ref WorkDone, Block);
                            i++;
                            continue;
                        }
                        // Grows the run while the next block's source follows on directly, up to
                        // the 4 MB buffer (64 blocks). Blocks 5, 6 and 7 found at 1 MB, 1 MB + 64
                        // KB and 1 MB + 128 KB become one 192 KB read.
                        int cnt = 1;
                        while (i + cnt < n && cnt * Block < buf.Length && !done[i + cnt] &&
                               (long)(i + cnt + 1) * Block <= p.Size)
                        {
                            long a2;
                            if (!installed.TryGetValue(p.Map.Hash[i + cnt], out a2) || a2 != at + cnt * (long)Block)
                                break;
                            cnt++;
                        }
                        int len = cnt * Block;
                        int gotn = 0;
                        // A short read means the installed file has shrunk since it was hashed;
                        // those blocks stay not done.
                        src.Position = at;
                        while (gotn < len)
                        {
                            int r = src.Read(buf, gotn, len - gotn);
                            if (r <= 0) break;
                            gotn += r;
                        }
                        if (gotn == len)  // otherwise the installed file had changed: fetch it
                        {
                            // Each block is written at its own offset in the target, whatever its
                            // offset in the source.
                            part.Position = (long)i * Block;
                            part.Write(buf, 0, len);
                            for (int k = 0; k < cnt; k++) done[i + k] = true;
                            Interlocked.Add(ref Stats.Reused, len);
                        }
                        // WorkDone advances whether or not the copy succeeded.
                        Interlocked.Add(ref WorkDone, len);
                        i += cnt;
                    }
                }
            }
        }

        // the rest of the file, as runs
        int run = -1;
        // The extra pass at i == n closes a run that reaches the last block. For done = [T, F, F,
        // T, F], blocks 1–2 give bytes 64K–192K and block 4 gives 256K up to Size.
        for (int i = 0; i <= n; i++)
        {
            bool need = i < n && !done[i];
            if (need && run < 0) run = i;
            if (!need && run >= 0)
            {
                long from = run * (long)Block;
                // Clamping to Size keeps a short final block from reaching past the end of the
                // file.
                long to = Math.Min(i * (long)Block, p.Size);
                AddRange(p, p.Sha, p.Part, from, to - from);
                p.Fetch += to - from;
                run = -1;
            }
        }
    }

    /// <summary>
    /// After a failure the next request starts at From + done, so bytes already written are kept.
    /// Because tries resets whenever progress was made, only MaxTries attempts in a row with
    /// nothing gained end the job.
    /// </summary>
    void RunJob(Job j)
    {
        long done = 0;
        int tries = 0;
        while (done < j.Len)
        {
            if (Cancel || stop) throw new UpdateCancelled();
            long from0 = done;
            try
            {
                using (var resp = api.Open(j.Url, j.From + done, j.From + j.Len - 1))
                using (var stream = resp.GetResponseStream())
                using (var f = new FileStream(j.File, FileMode.Open, FileAccess.Write,
                                              FileShare.ReadWrite, Block))
                {
                    // A non-206 reply is only accepted when the request begins at byte 0 and the
                    // body length equals the job. Any other full reply would put bytes at the
                    // wrong offset.
                    if (resp.StatusCode != HttpStatusCode.PartialContent &&
                        (j.From + done != 0 || resp.ContentLength != j.Len))
                        throw new IOException("the server did not send the requested part");
                    f.Position = j.From + done;
                    var buf = new byte[128 << 10];
                    int r;
                    // Reads are capped at the bytes still owed, so extra bytes from the server are
                    // never written past the range.
                    while (done < j.Len && (r = stream.Read(buf, 0, (int)Math.Min(buf.Length, j.Len - done))) > 0)
                    {
                        if (Cancel || stop) throw new UpdateCancelled();
                        f.Write(buf, 0, r);
                        done += r;
                        Interlocked.Add(ref FetchDone, r);
                        Interlocked.Add(ref Stats.Fetched, r);
                    }
                }
                // A stream that ends early is treated as an IOException and retried from where it
                // stopped.
                if (done < j.Len) throw new IOException("connection closed early");
            }
            catch (UpdateCancelled) { throw; }
            catch (ApiError) { throw; }
            catch (Exception e)
            {
                if (!(e is WebException) && !(e is IOException)) throw;
                if (done > from0) tries = 0;      // it made progress: start counting again
                if (++tries >= MaxTries)
                    throw new NetworkDown("The download keeps failing (" + e.Message + "). Check your connection and press Retry: what has arrived is kept.");
                Interlocked.Increment(ref Stats.Retries);
                Log("retry " + tries + " at " + (j.From + done) + ": " + e.GetType().Name + " " + e.Message);
                int wait = Math.Min(30, 1 << Math.Min(tries, 5));
                for (int i = 0; i < wait * 10 && !Cancel && !stop; i++) Thread.Sleep(100);
            }
        }
        // Only PlanPieces jobs have an index. It is appended after the whole piece is written, and
        // the lock covers pieces of the same file finishing on different threads.
        if (j.Index >= 0)
            lock (j.P)
            {
                File.AppendAllText(j.P.StateFile, j.Index + "\n");
                j.P.DonePieces.Add(j.Index);
            }
    }

    /// <summary>One body per connection instead of one thread per piece.</summary>
    void RunJobs()
    {
        // Workers claim job indices with Interlocked.Increment on next. The first failure is kept,
        // and stop makes the other workers drop their jobs; after all threads have joined, the
        // kept failure is rethrown on the calling thread.
        if (jobs.Count == 0) return;
        Phase = "Downloading";
        int next = -1;
        Exception fail = null;
        stop = false;
        var threads = new List<Thread>();
        ThreadStart body = delegate
        {
            for (;;)
            {
                int i = Interlocked.Increment(ref next);
                // Checking fail keeps workers from starting new jobs once any job has failed.
                if (i >= jobs.Count || fail != null) return;
                try { RunJob(jobs[i]); }
                catch (Exception e) { lock (jobs) if (fail == null) fail = e; stop = true; break; }
            }
        };
        // Background threads, so they do not keep the process alive on their own.
        for (int i = 0; i < Math.Min(Connections, jobs.Count); i++)
        {
            var t = new Thread(body) { IsBackground = true };
            threads.Add(t); t.Start();
        }
        foreach (var t in threads) t.Join();
        if (fail != null) throw fail;
    }

    /// <summary>
    /// Decompresses the whole gzip file into dest, replacing it. Size and hash are checked
    /// afterwards in Finish.
    /// </summary>
    void Unpack(string gz, string dest)
    {
        using (var src = new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        using (var z = new GZipStream(src, CompressionMode.Decompress))
        using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            var buf = new byte[1 << 20];
            int n;
            while ((n = z.Read(buf, 0, buf.Length)) > 0)
            {
                if (Cancel) throw new UpdateCancelled();
                dst.Write(buf, 0, n);
            }
        }
    }

    /// <summary>
    /// Removes a download and its state file, ignoring errors such as the file not existing.
    /// </summary>
    void Fresh(string file)
    {
        try { File.Delete(file); } catch { }
        try { File.Delete(file + ".state"); } catch { }
    }

    /// <summary>
    /// The last resort. Partial data is discarded, and a new Plan without a map or gzip form
    /// downloads the raw file in pieces. On a hash mismatch the part is deleted and an IOException
    /// is thrown.
    /// </summary>
    void Whole(Plan p)
    {
        Interlocked.Increment(ref Stats.Fallbacks);
        Log("fallback to a full download: " + p.Rel);
        Fresh(p.Part);
        if (p.GzPart != null) Fresh(p.GzPart);
        var q = new Plan { Rel = p.Rel, Sha = p.Sha, Dst = p.Dst, Size = p.Size, Part = p.Part };
        jobs.Clear();
        PlanPieces(q, q.Sha, q.Size, q.Part);
        Interlocked.Add(ref FetchTotal, q.Fetch);
        RunJobs();
        Phase = "Checking files";
        if (Sha256(q.Part, false) != q.Sha)
        {
            Fresh(q.Part);
            throw new IOException("Download check failed for " + p.Rel + ". Press Retry.");
        }
    }

    /// <summary>Checks a downloaded or copied file and moves it into place.</summary>
    void Finish(Plan p)
    {
        // Copies from the first plan with the same hash. Run orders copies after ordinary plans,
        // so that source is already in place.
        if (p.CopyOf != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p.Dst));
            File.Copy(p.CopyOf.Dst, p.Dst, true);
            var fi = new FileInfo(p.Dst);
            // Recording the copy's size and time lets the next run skip hashing it.
            lock (hashCache) hashCache[p.Rel] = p.Sha + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            return;
        }

        bool ok;
        if (p.GzSha != null)
        {
            // The compressed file is checked before unpacking, then the unpacked result is checked
            // for both size and hash.
            ok = Sha256(p.GzPart, true) == p.GzSha;
            if (ok)
            {
                Unpack(p.GzPart, p.Part);
                ok = new FileInfo(p.Part).Length == p.Size && Sha256(p.Part, true) == p.Sha;
            }
        }
        else
            ok = Sha256(p.Part, true) == p.Sha;

        // PlanBlocks hashes the now full-size part again, keeps the blocks that match and queues
        // the rest. Map is only set for files planned with a block map and no gzip form.
        if (!ok && p.Map != null)
        {
            // a file with a block map is repaired by fetching only the blocks
            // that differ instead of all of it again
            Log("repairing " + p.Rel);
            // A repair error other than the rethrown kinds is only logged, leaving ok false, so
            // Whole runs next.
            try
            {
                jobs.Clear();
                p.Fetch = 0;
                PlanBlocks(p, p.Blocks);
                Interlocked.Add(ref FetchTotal, p.Fetch);
                RunJobs();
                Phase = "Checking files";
                ok = Sha256(p.Part, false) == p.Sha;
            }
            catch (UpdateCancelled) { throw; }
            catch (ApiError) { throw; }
            catch (NetworkDown) { throw; }
            catch (Exception e) { Log("repair failed: " + e.Message); }
        }

        if (!ok)
            Whole(p);

        Directory.CreateDirectory(Path.GetDirectoryName(p.Dst));
        // The destination is deleted first because File.Move fails when the target exists.
        if (File.Exists(p.Dst)) File.Delete(p.Dst);
        File.Move(p.Part, p.Dst);
        // The part has already been moved, so this mainly removes its state file.
        Fresh(p.Part);
        if (p.GzPart != null) Fresh(p.GzPart);
        var fin = new FileInfo(p.Dst);
        lock (hashCache)
            hashCache[p.Rel] = p.Sha + "|" + fin.Length + "|" + fin.LastWriteTimeUtc.Ticks;
    }

    // ---------------------------------------------------------------- run

    /// <summary>Brings the install directory up to the build described by the
    /// manifest.</summary>
    public UpdateStats Run(Dictionary<string, object> man)
    {
        var watch = Stopwatch.StartNew();
        Stats.Build = Str(man, "build_id") ?? "";
        blobUrl = Str(man, "blob_url");
        // Each entry has path, sha256 and size, with optional gz and blocks objects.
        var files = (ArrayList)man["files"];
        Stats.Files = files.Count;

        string marker = Path.Combine(installDir, "build_id.txt");
        // If build_id.txt already holds this build id, no file is checked at all.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == Stats.Build)
        { Stats.UpToDate = true; return Stats; }

        Phase = "Checking installed files";
        Directory.CreateDirectory(installDir);
        Directory.CreateDirectory(tmpDir);
        LoadHashCache();
        // The trailing separator keeps a sibling such as "Game2" from passing the prefix check for
        // "Game".
        string root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var changed = new List<Dictionary<string, object>>();
        // Names of temp files still in use; a later pass deletes every other file in the temp
        // folder.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object> fe in files)
        {
            if (Cancel) throw new UpdateCancelled();
            var rel = Str(fe, "path");
            var sha = Str(fe, "sha256");
            var size = Convert.ToInt64(fe["size"]);
            var dst = Path.Combine(installDir, rel.Replace('/', Path.DirectorySeparatorChar));
            // Rejects entries whose full path lands outside the install directory, for example
            // through "..".
            if (!Path.GetFullPath(dst).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("bad path in manifest: " + rel);
            if (!IsSha(sha)) throw new Exception("bad entry in manifest: " + rel);
            Stats.InstallBytes += size;
            wanted.Add(sha + ".part");
            var gz = Obj(fe, "gz");
            if (gz != null && !IsSha(Str(gz, "sha256"))) throw new Exception("bad entry in manifest: " + rel);
            if (gz != null) wanted.Add(Str(gz, "sha256") + ".gz.part");
            // A file is unchanged only if size and hash both match; a size mismatch skips hashing.
            if (File.Exists(dst) && new FileInfo(dst).Length == size && InstalledHash(dst, rel) == sha)
                continue;
            changed.Add(fe);
            Stats.ChangedBytes += size;
        }
        // Saved after the scan, so the hashes survive even if the download fails later.
        SaveHashCache();
        Stats.FilesChanged = changed.Count;

        // a left-over from an interrupted run that nothing refers to any more
        foreach (var f in Directory.GetFiles(tmpDir))
        {
            // Stripping ".state" keeps a state file exactly as long as its download is kept.
            var nm = Path.GetFileName(f);
            if (nm.EndsWith(".state")) nm = nm.Substring(0, nm.Length - 6);
            if (!wanted.Contains(nm)) { try { File.Delete(f); } catch { } }
        }

        // Counts the raw size of every changed file plus its gzip size when there is one.
        long need = 0;
        foreach (var fe in changed)
            need += Convert.ToInt64(fe["size"]) + (Obj(fe, "gz") != null ? Convert.ToInt64(Obj(fe, "gz")["size"]) : 0);
        // Free space is only checked when nothing is left from an earlier run. A 64 MB margin is
        // added, so needing 3 GB with 2.5 GB free throws.
        if (Directory.GetFiles(tmpDir).Length == 0)
        {
            long free = -1;
            // If the free space cannot be read, free stays -1 and the check is skipped.
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installDir))).AvailableFreeSpace; } catch { }
            if (free >= 0 && free < need + (64L << 20))
                throw new IOException(string.Format("Not enough free disk space: the update needs {0:0.0} GB free and there is {1:0.0} GB.",
                                                    need / 1073741824.0, free / 1073741824.0));
        }

        var plans = new List<Plan>();
        var bySha = new Dictionary<string, Plan>();
        var sw = Stopwatch.StartNew();
        // biggest first, so the slowest file does not start last
        changed.Sort((a, b) => Convert.ToInt64(b["size"]).CompareTo(Convert.ToInt64(a["size"])));
        foreach (Dictionary<string, object> fe in changed)
        {
            if (Cancel) throw new UpdateCancelled();
            var p = new Plan { Rel = Str(fe, "path"), Sha = Str(fe, "sha256"),
                               Size = Convert.ToInt64(fe["size"]) };
            p.Dst = Path.Combine(installDir, p.Rel.Replace('/', Path.DirectorySeparatorChar));
            p.Part = Path.Combine(tmpDir, p.Sha + ".part");
            var blocks = Obj(fe, "blocks");
            var gz = Obj(fe, "gz");
            Plan same;
            // A second path with an already planned hash gets CopyOf and no download of its own.
            if (bySha.TryGetValue(p.Sha, out same))
            {
                // the same bytes at two paths
                p.CopyOf = same;
                plans.Add(p);
                continue;
            }
            bySha[p.Sha] = p;
            bool done = false;
            // Block reuse is only tried for files without a gzip form.
            if (blocks != null && gz == null)
            {
                // Snapshots so that a failed PlanBlocks can be undone: its jobs removed and its
                // counters restored.
                long r0 = Stats.Reused, s0 = Stats.Resumed;
                int j0 = jobs.Count;
                try { PlanBlocks(p, blocks); done = true; }
                catch (UpdateCancelled) { throw; }
                catch (ApiError) { throw; }
                catch (NetworkDown) { throw; }
                catch (Exception e)
                {
                    // back to a whole download rather than stop
                    Log("block reuse not possible for " + p.Rel + ": " + e.GetType().Name + " " + e.Message);
                    jobs.RemoveRange(j0, jobs.Count - j0);
                    Stats.Reused = r0; Stats.Resumed = s0;
                    p.Fetch = 0; p.Map = null;
                    // The partial file is deleted, so PlanPieces makes a new empty one.
                    Fresh(p.Part);
                }
            }
            if (!done)
            {
                if (gz != null)
                {
                    p.GzSha = Str(gz, "sha256");
                    p.GzSize = Convert.ToInt64(gz["size"]);
                    p.GzPart = Path.Combine(tmpDir, p.GzSha + ".gz.part");
                    PlanPieces(p, p.GzSha, p.GzSize, p.GzPart);
                }
                else if (p.Size == 0)
                {
                    // An empty file is written directly and queues no jobs; Finish still checks
                    // its hash.
                    File.WriteAllBytes(p.Part, new byte[0]);
                }
                else
                    PlanPieces(p, p.Sha, p.Size, p.Part);
            }
            // Copies reach this point only through the continue above, so they add nothing to
            // FetchTotal.
            Interlocked.Add(ref FetchTotal, p.Fetch);
            plans.Add(p);
        }
        Stats.PrepareSeconds = sw.Elapsed.TotalSeconds;
        Log(string.Format("build {0}: {1} of {2} files differ ({3:0} MB); to download {4:0.0} MB, reused {5:0} MB, kept from before {6:0} MB; prepared in {7:0.0} s",
            Stats.Build, changed.Count, files.Count, Stats.ChangedBytes / 1048576.0,
            FetchTotal / 1048576.0, Stats.Reused / 1048576.0, Stats.Resumed / 1048576.0, Stats.PrepareSeconds));

        // the downloads
        var swd = Stopwatch.StartNew();
        RunJobs();
        Stats.DownloadSeconds = swd.Elapsed.TotalSeconds;
        jobs.Clear();

        // checking and placement
        var swc = Stopwatch.StartNew();
        Phase = "Checking files";
        // WorkTotal counts every byte hashed in Finish: raw size plus gzip size, with copies left
        // out.
        WorkDone = 0; WorkTotal = 0;
        foreach (var p in plans)
            if (p.CopyOf == null)
                WorkTotal += p.Size + (p.GzSha != null ? p.GzSize : 0);
        // Copies come after ordinary files, so their source is in place. build_id.txt comes last,
        // so an interrupted run never matches the marker check at the start.
        Func<Plan, int> order = delegate(Plan q)
        { return q.Rel == "build_id.txt" ? 2 : (q.CopyOf != null ? 1 : 0); };
        var sorted = new List<Plan>();
        for (int pass = 0; pass <= 2; pass++)
            foreach (var p in plans)
                if (order(p) == pass) sorted.Add(p);
        plans = sorted;
        try
        {
            foreach (var p in plans)
            {
                if (Cancel) throw new UpdateCancelled();
                Finish(p);
            }
        }
        finally { SaveHashCache(); }
        // The temp folder is only removed after every Finish has succeeded; on an exception it
        // stays for the next run to resume from.
        try { Directory.Delete(tmpDir, true); } catch { }
        Stats.CheckSeconds = swc.Elapsed.TotalSeconds;

        // Total time includes scanning, planning, downloading and checking.
        Stats.Seconds = watch.Elapsed.TotalSeconds;
        Log(string.Format(
            "updated to {0}: downloaded {1:0.0} MB in {2:0.0} s ({3:0.0} MB/s), checked in {4:0.0} s, total {5:0.0} s, retries {6}, fallbacks {7}",
            Stats.Build, Stats.Fetched / 1048576.0, Stats.DownloadSeconds,
            Stats.Fetched / 1048576.0 / Math.Max(Stats.DownloadSeconds, 0.01),
            Stats.CheckSeconds, Stats.Seconds, Stats.Retries, Stats.Fallbacks));
        // The same Stats object is returned on every path, including the up-to-date return.
        return Stats;
    }
}
