namespace SyreTra
{
    /// <summary>
    /// Update notification handlers; each gets the VersionHelper instance involved.
    /// </summary>
    public delegate void OnNewVersionAvailableDelegate(VersionHelper v);
    public delegate void OnDownloadCompleteDelegate(VersionHelper v);
}
