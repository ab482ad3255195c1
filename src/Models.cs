namespace PriviNex
{
    /// <summary>
    /// Signed wrapper for a release: the payload is kept as text next to its signature, so it is
    /// checked before it is parsed into ReleaseInfo.
    /// </summary>
    public sealed class ReleaseEnvelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    public sealed class ReleaseInfo
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
    }
}
