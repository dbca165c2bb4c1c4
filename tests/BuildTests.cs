/*
 * Each test creates a throwaway ProductRepository, runs the build program in it, and checks the
 * exit code, the combined stdout and stderr, and the files, git refs and manifests left behind.
 * Each assertion on the exit code passes that output as its failure message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

/// <summary>
/// Each test runs the build program as a user does, from the root of a product repository.
/// </summary>
public class BuildTests
{
    /// <summary>
    /// ProductRepository replaces TEMP with the test's temp folder, so the feed is a folder inside
    /// it, which the pushing test creates first.
    /// </summary>
    private const string NuGetSettings = """{ "Solution": "App", "Projects": ["App"], "Target": { "Type": "NuGet", "Url": "TEMP/feed", "ApiKey": "key" } }""";
    /// <summary>
    /// UploadPackageName MyApp is expected to show up lowercased as the upload folder name myapp.
    /// </summary>
    private const string InstallerSettings = """{ "Solution": "App", "UploadPackageName": "MyApp", "Projects": ["App"], "Target": { "Type": "Installer" } }""";
    /// <summary>
    /// A minimal installer script that writes its installer to ${OUTFILE} and packs every file
    /// under ../output/files, a path relative to the installer folder.
    /// </summary>
    private const string InstallerScript = "OutFile \"${OUTFILE}\"\nSection\n  SetOutPath \"$INSTDIR\"\n  File /r \"../output/files/*\"\nSectionEnd\n";

    [Fact]
    public void Push_OfNuGetProductOnMain_CompilesPacksPushesAndTags()
    {
        using var product = new ProductRepository(NuGetSettings);
        Directory.CreateDirectory(Path.Combine(product.Temp, "feed"));
        // A leftover file in output lets the test check that the build cleans the output folder.
        product.Write("output/stale.txt", "");

        var (exitCode, output) = product.Build();

        Assert.True(exitCode == 0, output);
        Assert.Contains("Check Git Branch Name [main]: Success", output);
        Assert.Contains("Nuke Version: 8.0.0.0", output);
        Assert.Contains("Nuke Core Version: ", output);
        Assert.False(File.Exists(Path.Combine(product.Root, "output/stale.txt")));
        // The single commit on main is expected to give version 0.0.1-1, which both the package
        // name and the pushed tag carry.
        Assert.True(File.Exists(Path.Combine(product.Temp, "feed/App.0.0.1-1.nupkg")));
        Assert.Equal("0.0.1.0", FileVersionInfo.GetVersionInfo(Path.Combine(product.Root, "output/bin/App.dll")).FileVersion);
        string remote = product.Run("git", $"ls-remote {product.Origin}").Output;
        Assert.Contains("refs/heads/main", remote);
        Assert.Contains("refs/tags/0.0.1-1", remote);
        // Empty porcelain status means the working tree is clean after the build.
        Assert.Equal("", product.Run("git", "status --porcelain").Output);
    }

    [Fact]
    public void Push_OfInstallerProduct_BuildsInstallerWithManifestAndUploadsIt()
    {
        using var product = new ProductRepository(InstallerSettings);
        product.Write("installer/installer.nsi", InstallerScript);
        // The script is committed so the repository stays clean, and this second commit is why the
        // version below starts with 0.0.1-2.
        product.Commit();

        var (exitCode, output) = product.Build();

        Assert.True(exitCode == 0, output);
        string files = Path.Combine(product.Root, "output/files");
        Assert.True(File.Exists(Path.Combine(files, "App.dll")));
        // No debug symbols may be copied into the files the installer packs.
        Assert.Empty(Directory.GetFiles(files, "*.pdb"));
        // Exactly one installer matching app_*.exe is expected, because Single throws otherwise,
        // and its manifest sits beside it with a .json extension.
        string installer = Directory.GetFiles(Path.Combine(product.Root, "output/package"), "app_*.exe").Single();
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(installer, ".json"))).RootElement;
        Assert.Equal("App", manifest.GetProperty("Name").GetString());
        Assert.Equal(Path.GetFileName(installer), manifest.GetProperty("Path").GetString());
        Assert.StartsWith("0.0.1-2+", manifest.GetProperty("Version").GetString());
        Assert.Equal(product.Run("git", "rev-parse HEAD").Output.Trim(), manifest.GetProperty("Sha").GetString());
        // The manifest's MD5 must equal the lowercase hex MD5 of the installer's bytes.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(installer))), manifest.GetProperty("MD5").GetString());
        Assert.True(File.Exists(Path.Combine(product.Temp, "upload/myapp", Path.GetFileName(installer))));
    }

    [Fact]
    public void Push_OfDockerProductWithoutStoredLogin_LogsInAtConsoleBuildsAndPushesBothTags()
    {
        using var product = new ProductRepository("""{ "Solution": "App", "Target": { "Type": "Docker", "DockerRegistry": "registry.test", "ImageName": "app", "DockerFile": "Dockerfile" } }""");
        product.Write("Dockerfile", "FROM scratch\n");
        product.Commit();

        // The username and password lines go to standard input for the console login that follows
        // the failed automatic login.
        var (exitCode, output) = product.Build(input: "user\nsecret\n");

        Assert.True(exitCode == 0, output);
        Assert.Contains("Auto Login Failed", output);
        Assert.True(File.Exists(Path.Combine(product.Temp, "docker/pushed/registry.test_app_0.0.1.0")), output);
        Assert.True(File.Exists(Path.Combine(product.Temp, "docker/pushed/registry.test_app_latest")), output);
    }

    [Fact]
    public void PackAndCommitRepo_InRelease_PackTheNuGetPackage()
    {
        using var product = new ProductRepository(NuGetSettings);

        // Runs only the Pack and CommitRepo targets in Release, and the package is expected in
        // output/nuget.
        var (exitCode, output) = product.Build("Pack CommitRepo --configuration Release");

        Assert.True(exitCode == 0, output);
        Assert.True(File.Exists(Path.Combine(product.Root, "output/nuget/App.0.0.1-1.nupkg")), output);
    }

    [Fact]
    public void CheckGitBranch_AcceptsOnlyTheNamedBranchKinds()
    {
        using var product = new ProductRepository(NuGetSettings);

        // A release/ branch must be rejected, while the hotfix/ branch created from it below must
        // pass.
        product.Run("git", "checkout -q -b release/1");
        Assert.NotEqual(0, product.Build("CheckGitBranch").ExitCode);
        product.Run("git", "checkout -q -b hotfix/1");
        var (exitCode, output) = product.Build("CheckGitBranch");
        Assert.True(exitCode == 0, output);
    }

    [Fact]
    public void Build_WithoutBuildSettings_StopsBeforeAnyTargetRuns()
    {
        // null leaves out buildSettings.json, so the build must fail before the branch check logs
        // anything or the output folder is cleaned.
        using var product = new ProductRepository(null);
        product.Write("output/stale.txt", "");

        var (exitCode, output) = product.Build();

        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain("Check Git Branch Name", output);
        Assert.True(File.Exists(Path.Combine(product.Root, "output/stale.txt")), output);
    }

    [Fact]
    public void Build_OnMainWithUncommittedChange_FailsInRestore()
    {
        using var product = new ProductRepository(NuGetSettings);
        // Changing a tracked file while on main makes the repository dirty.
        product.Write("App/Class.cs", "public class Changed { }");

        var (exitCode, output) = product.Build();

        Assert.NotEqual(0, exitCode);
        Assert.Contains("The Repository is not Clean", output);
    }

    [Fact]
    public void Push_InDebug_IsRefused()
    {
        using var product = new ProductRepository(NuGetSettings);

        // The default targets in Debug must be refused before the branch check runs.
        var (exitCode, output) = product.Build("--configuration Debug");

        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain("Check Git Branch Name", output);
    }

    [Fact]
    public void Version_WithSshOriginThatCannotBeFetched_RewritesOriginToHttps()
    {
        using var product = new ProductRepository(NuGetSettings);
        // Sets an scp-style SSH origin whose host cannot be fetched, which the Version target is
        // expected to rewrite to the matching https URL.
        product.Run("git", "remote set-url origin git@git.example:group/app.git");

        var (exitCode, output) = product.Build("Version");

        Assert.True(exitCode == 0, output);
        Assert.Equal("https://git.example/group/app.git", product.Run("git", "remote get-url origin").Output.Trim());
    }

    [Fact]
    public void PackInstaller_WithoutScript_LogsAndFails()
    {
        using var product = new ProductRepository(InstallerSettings);

        var (exitCode, output) = product.Build("PackInstaller");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Installer Script does not exist", output);
    }

    [Fact]
    public void Build_OnDetachedHead_StopsBeforeAnyTargetRuns()
    {
        using var product = new ProductRepository(NuGetSettings);
        // A detached HEAD must stop the build before it logs its version lines.
        product.Run("git", "checkout -q --detach");

        var (exitCode, output) = product.Build();

        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain("Nuke Version:", output);
    }
}
