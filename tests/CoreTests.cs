/*
 * Tests settings parsing and repository status without running the build program: FromJson must
 * pick the target class named by the Type field, and HasUncommittedChanges must flip once a
 * tracked file is edited.
 */
using System.IO;
using core.nuke;
using Xunit;

public class CoreTests
{
    [Fact]
    public void FromJson_ReadsTheTargetIntoTheClassItsTypeNames()
    {
        var nuGet = BuildSettings.FromJson("""{ "Solution": "App", "Projects": ["App", "Lib"], "Target": { "Type": "NuGet", "Url": "feed", "ApiKey": "key" } }""");
        var docker = BuildSettings.FromJson("""{ "Solution": "App", "Target": { "Type": "Docker", "DockerRegistry": "reg", "ImageName": "img", "DockerFile": "Dockerfile" } }""");
        // An Installer target has no extra fields, so it stays a plain TargetProperties that
        // carries only its Type.
        var installer = BuildSettings.FromJson("""{ "Solution": "App", "UploadPackageName": "Up", "Target": { "Type": "Installer" } }""");

        Assert.Equal(["App", "Lib"], nuGet.Projects);
        var nuGetTarget = Assert.IsType<NuGetProperties>(nuGet.Target);
        Assert.Equal(("feed", "key"), (nuGetTarget.Url, nuGetTarget.ApiKey));
        var dockerTarget = Assert.IsType<DockerProperties>(docker.Target);
        Assert.Equal(TargetTypes.Docker, dockerTarget.Type);
        Assert.Equal(("reg", "img", "Dockerfile"), (dockerTarget.DockerRegistry, dockerTarget.ImageName, dockerTarget.DockerFile));
        Assert.Equal(TargetTypes.Installer, Assert.IsType<TargetProperties>(installer.Target).Type);
        Assert.Equal("Up", installer.UploadPackageName);
    }

    [Fact]
    public void HasUncommittedChanges_TellsCleanFromDirty()
    {
        // null settings still give a fully committed repository, so its status starts clean, and
        // appending to the tracked App/Class.cs then makes it dirty.
        using var product = new ProductRepository(null);
        Assert.False(RepositoryInformation.GetRepositoryInformationForPath(product.Root).HasUncommittedChanges);

        File.AppendAllText(Path.Combine(product.Root, "App/Class.cs"), "// changed");

        Assert.True(RepositoryInformation.GetRepositoryInformationForPath(product.Root).HasUncommittedChanges);
    }
}
