using System.Collections.Generic;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// The update server's manifest. Property names are lowercase because they are the JSON's
    /// names.
    /// </summary>
    public class Manifest
    {
        public string version { get; set; }
        public string notes { get; set; }
        public string gameExe { get; set; }
        public ManifestLauncher launcher { get; set; }
        public List<ManifestFile> files { get; set; } = new List<ManifestFile>();
    }

    /// <summary>The launcher release; url may be relative to the manifest's.</summary>
    public class ManifestLauncher
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public bool mandatory { get; set; }
    }

    public class ManifestFile
    {
        /// <summary>Relative to the game folder, with '/'.</summary>
        public string path { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    public class UpdateProgress
    {
        public string Phase { get; set; }
        public string Message { get; set; }
        public double Percent { get; set; }
        public long DoneBytes { get; set; }
        public long TotalBytes { get; set; }
        public int DoneFiles { get; set; }
        public int TotalFiles { get; set; }
        public long BytesPerSecond { get; set; }
        public long EtaSeconds { get; set; }
        public string CurrentFile { get; set; }
    }
}
