/*
 * Copies the version strings GitVersion reports into a VersionInfo: assembly and file versions
 * from the AssemblySemVer forms, the package version from SemVer, its extended form from
 * FullSemVer, plus the informational version and commit Sha.
 */
using Nuke.Common.Tools.GitVersion;

namespace core.nuke
{
    public static class VersionCalculator
    {
        public static VersionInfo FromGitVersionResult(GitVersion gitVersion)
        {
            return new VersionInfo
            {
                AssemblyVersion = gitVersion.AssemblySemVer,
                AssemblyFileVersion = gitVersion.AssemblySemFileVer,
                PackageVersion = gitVersion.SemVer,
                PackageVersionExt = gitVersion.FullSemVer,
                AssemblyInformationalVersion = gitVersion.InformationalVersion,
                Sha = gitVersion.Sha
            };
        }
    }
}
