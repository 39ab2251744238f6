// Per-run update telemetry.
class UpdateStats
{
    /// <summary>
    /// Starts as an empty string rather than null, so it can be read before anything assigns it.
    /// </summary>
    public string Build = "";
    public bool UpToDate;
    public int Files;
    public int FilesChanged;
    public long InstallBytes;
    public long ChangedBytes;
    /// <summary>
    /// Every numeric field here starts at zero until code sets it.
    /// </summary>
    public long Fetched;
    public long Reused;
    public long Resumed;
    public int Retries;
    public int Fallbacks;
    public double Seconds;
    public double PrepareSeconds;
    public double DownloadSeconds;
    public double CheckSeconds;
}
