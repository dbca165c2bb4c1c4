namespace core.nuke
{
    /// <summary>
    /// The versions that the Version target computes and logs.
    /// </summary>
    public class VersionInfo
    {
        public string AssemblyVersion { get; set; }
        public string AssemblyFileVersion { get; set; }
        public string PackageVersion { get; set; }
        public string PackageVersionExt { get; set; }
        public string AssemblyInformationalVersion { get; set; }
        public string Sha { get; set; }
    }
}
