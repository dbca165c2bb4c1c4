using System;

namespace core.nuke
{
    /// <summary>
    /// The JSON manifest written next to an installer.
    /// </summary>
    public class PackageManifest
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Sha { get; set; }
        public DateTime BuildDate { get; set; }
        public string MD5 { get; set; }
    }
}
