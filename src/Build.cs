/*
 * NUKE build script that takes a solution from a branch check through versioning, compiling and
 * packaging to publishing, with Push as the default entry point. ParseBuildSettings reads
 * buildSettings.json, and the target type in it decides which one of three publishing paths does
 * any work: a NuGet package, an NSIS installer with a JSON manifest, or a Docker image. Targets
 * pass results to each other through instance fields (buildSettings, versionInfo, packageFile). A
 * target that reads one of these fields must therefore have the target that fills it among its
 * dependencies. After a successful Push, tagging is triggered.
 */
using core.nuke;
using core.nuke.Tools;
using LibGit2Sharp;
using Nuke.Common;
using Nuke.Common.CI;
using Nuke.Common.Execution;
using Nuke.Common.Git;
using Nuke.Common.IO;
using Nuke.Common.ProjectModel;
using Nuke.Common.Tools.GitVersion;
using Nuke.Common.Tools.MSBuild;
using Nuke.Common.Tooling;
using Nuke.Common.Utilities;
using Nuke.Common.Utilities.Collections;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nuke.Common.Tools.Git;
using Nuke.Common.Tools.DotNet;
using Nuke.Common.Tools.Slack;
using Nuke.Common.Tools.Teams;
using System.Security.Cryptography;

class Build : NukeBuild
{
    /// <summary>
    /// Running the build without naming a target runs Push and its whole dependency chain.
    /// </summary>
    public static int Main() => Execute<Build>(x => x.Push);

    [GitRepository] private readonly GitRepository GitRepository;
    [Solution] private readonly Solution Solution;

    /// <summary>
    /// Starts as Release whatever the parameter text says; Pack, Push and CommitRepo refuse to run
    /// unless it is Release.
    /// </summary>
    [Parameter("Configuration to build - Default is 'Debug' (local) or 'Release' (server)")] private Configuration Configuration = Configuration.Release;
    
    /// <summary>
    /// These tools are resolved from PATH variables; NSIS instead comes from a fixed Windows or
    /// Linux path.
    /// </summary>
    [PathVariable("dnt")] private readonly Tool DotNetTool;
    [PathVariable("Updater.UploadTool")] private readonly Tool UploadTool;
    [PathVariable("Eazfuscator.NET")] private readonly Tool EazFuscator;
    [PathVariable("TortoiseGitProc")] private readonly Tool TortoiseGit;
    [LocalPath("C:\\Program Files (x86)\\NSIS\\makensis.exe", "/usr/bin/makensis")] private readonly Tool NSIS;
    [PathVariable("docker")] private readonly Tool Docker;

    /// <summary>
    /// Set by Version; packageFile is set by PackInstaller and read by PushInstaller, which depends
    /// on PackInstaller so the path exists within the same run.
    /// </summary>
    private GitVersion gitVersion;
    private string packageFile;

    /// Private Vars
    private AbsolutePath SourceDirectory => RootDirectory / "src";
    private AbsolutePath TestsDirectory => RootDirectory / "tests";
    private AbsolutePath OutputDirectory => RootDirectory / "output";
    private AbsolutePath NugetDirectory => OutputDirectory / "nuget";

    private AbsolutePath InstallerPackageDirectory => OutputDirectory / "package";
    private AbsolutePath InstallerFilesDirectory => OutputDirectory / "files";
    private AbsolutePath InstallerScriptDirectory => RootDirectory / "installer";
    private AbsolutePath PathBuildSettings => Solution.Directory / "buildSettings.json";

    /// <summary>
    /// Both are empty until Version and ParseBuildSettings run; each OnlyWhenDynamic check reads
    /// buildSettings.Target, so those targets list ParseBuildSettings among their dependencies,
    /// directly or through another target.
    /// </summary>
    private VersionInfo versionInfo;
    private BuildSettings buildSettings;

    /// <summary>
    /// Patterns are anchored only at the start, so "develop/login" matches the dev rule and
    /// "mainline" matches the main rule, while "release/1.0" matches none and the Requires check
    /// stops the build.
    /// </summary>
    Target CheckGitBranch => _ => _
        .Requires(() => Regex.Match(GitRepository.Branch, "^[Mm]aster|^[Mm]ain").Success ||  // Support Master AND Main
                        Regex.Match(GitRepository.Branch, "^[Dd]ev(elop)?(ment)?[-/#]?")
                            .Success || // create Build of Dev Branch
                        Regex.Match(GitRepository.Branch, "^[Ff]eat(ure)?[-/#]?").Success ||
                        Regex.Match(GitRepository.Branch, "^([Bb]ug)?([Ff]ix)[-/#]?|^([Hh]ot)?([Ff]ix)[-/#]?|^[Bb]ug[-/#]?").Success)
        .Executes
        (
            () => Log.Information($"Check Git Branch Name [{GitRepository.Branch}]: Success")
        );

    /// <summary>
    /// Logs the assembly versions of the NUKE library and of the core.nuke library that defines
    /// BuildSettings.
    /// </summary>
    Target LogNukeVersion => _ => _.Executes(() =>
    {
        System.Version nukeVersion = typeof(NukeBuild).Assembly.GetName().Version;
        Log.Information($"Nuke Version: {nukeVersion}");

        System.Version nukeCoreVersion = typeof(BuildSettings).Assembly.GetName().Version;
        Log.Information($"Nuke Core Version: {nukeCoreVersion}");
    });

    Target Clean => _ => _.Executes(() =>
    {
        // Deleting every bin and obj folder, together with the Rebuild target in Compile, keeps
        // stale outputs out of the packages.
        SourceDirectory.GlobDirectories("**/bin", "**/obj").DeleteDirectories();
        TestsDirectory.GlobDirectories("**/bin", "**/obj").DeleteDirectories();
        OutputDirectory.CreateOrCleanDirectory();
    });

    Target Restore => _ => _
        .DependsOn(Clean)
        .Executes(() =>
        {
            // A clean working copy is required only on master/main; other branches may build with
            // local changes.
            if (Regex.Match(GitRepository.Branch, "^[Mm]aster|^[Mm]ain").Success){
                Assert.True(GitTasks.GitHasCleanWorkingCopy(), "The Repository is not Clean");
            }
            
            // Restore runs here as its own MSBuild target, which is why Compile and PackNuGet pass
            // SetRestore(false).
            MSBuildTasks.MSBuild(x => x
                .SetTargetPath(Solution)
                .SetTargets("Restore"));
        });

    Target ParseBuildSettings => s =>
    {
        // The file check runs before execution, so a missing buildSettings.json fails the build
        // before anything reads it.
        return s.DependsOn(CheckGitBranch).Requires(()=>File.Exists(PathBuildSettings.ToString()))
        .Executes(() =>
        {
            string fileContents = File.ReadAllText(PathBuildSettings.ToString());
            // Every later OnlyWhenDynamic condition and the project filter in Version depend on
            // this deserialized object.
            buildSettings = BuildSettings.FromJson(fileContents);
        });
    };

    Target Version => _ => _
        .DependsOn(CheckGitBranch)
        .DependsOn(LogNukeVersion, ParseBuildSettings)
        .Executes
        (
            () =>
            {
                // Fetches so GitVersion sees remote branches and tags; on a LibGit2Sharp error the
                // origin URL is switched from the SSH-style prefix to its HTTPS form.
                using (Repository repo = new Repository(Solution.Directory))
                {
                    try
                    {
                        LibGit.FetchRepo(repo);
                    }
                    catch (LibGit2SharpException)
                    {
                        var origin = repo.Network.Remotes["origin"].Url;

                        if (origin != null)
                        {
                            string remoteUrl = origin.Replace("git@git.example:", "https://git.example/");
                            LibGit.UpdateRemoteUrl(repo, remoteUrl);
                        }
                    }
                }

                Log.Information("Use GitVersion Default Config");

                // GitVersion computes the version variables; VersionCalculator turns them into the
                // assembly, file, package and informational versions logged below.
                gitVersion = GitVersionTasks.GitVersion().Result;
                versionInfo = VersionCalculator.FromGitVersionResult(gitVersion);

                Log.Information($"AssemblyVersion: {versionInfo.AssemblyVersion}");
                Log.Information($"AssemblyFileVersion: {versionInfo.AssemblyFileVersion}");
                Log.Information($"PackageVersion: {versionInfo.PackageVersion}");
                Log.Information($"PackageVersionExt: {versionInfo.PackageVersionExt}");
                Log.Information($"AssemblyInformationalVersion: {versionInfo.AssemblyInformationalVersion}");

                // The version is stamped only into projects listed in buildSettings.Projects, and
                // never into the _build project itself.
                Solution.Projects.Where(x => x.Name != "_build").Where(x => buildSettings.Projects.Contains(x.Name))
                    .ForEach(x => AssemblyVersionUpdater.Run(x, versionInfo));
            }
        );

    /// <summary>
    /// Before() only orders Compile ahead of the pack targets when both are scheduled; their own
    /// DependsOn(Compile) is what actually pulls it in.
    /// </summary>
    Target Compile => _ => _
        .DependsOn(Restore, Version)
        .Before(PackInstaller)
        .Before(PackNuGet)
        .Executes(() =>
        {
            // All outputs go to output/bin, which PackInstaller copies from; on Windows MSBuild
            // runs as x86, elsewhere null keeps the default, and nodes are reused only on local
            // builds.
            MSBuildTasks.MSBuild(x => x
                .SetTargetPath(Solution)
                .SetOutDir(OutputDirectory / "bin")
                .SetTargets("Rebuild")
                .SetRestore(false)
                .SetMSBuildPlatform(EnvironmentInfo.IsWin ? MSBuildPlatform.x86 : null)
                .SetConfiguration(Configuration)
                .SetVerbosity(MSBuildVerbosity.Minimal)
                .SetMaxCpuCount(Environment.ProcessorCount)
                .SetNodeReuse(IsLocalBuild));
        });

    /// <summary>
    /// Has no body of its own; of the two pack dependencies at most one does work, because each
    /// one's OnlyWhenDynamic checks a different target type.
    /// </summary>
    Target Pack => s =>
    {
        return s
            .Requires(() => GitTasks.GitHasCleanWorkingCopy())
            .DependsOn(PackInstaller, PackNuGet, Compile)
            .Requires(() => Configuration.Equals(Configuration.Release))
            .Executes(() =>
            {
            });
    };

    Target PackNuGet => s =>
    {
        return s
            .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.NuGet)
            .DependsOn(ParseBuildSettings)
            .DependsOn(Compile)
            .Executes(() =>
            {
                // Writes the .nupkg files with versionInfo.PackageVersion into output/nuget, where
                // PushNuget globs for them.
                MSBuildTasks.MSBuild(x => x
                    .SetTargetPath(Solution)
                    .SetTargets("Pack")
                    .SetRestore(false)
                    .SetPackageVersion(versionInfo.PackageVersion)
                    .SetPackageOutputPath(NugetDirectory)
                    .SetConfiguration(Configuration)
                    .SetVerbosity(MSBuildVerbosity.Minimal)
                    .SetMaxCpuCount(Environment.ProcessorCount));
            });
    };

    Target PackInstaller => s =>
    {
        return s
            .DependsOn(ParseBuildSettings)
            .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.Installer)
            .DependsOn(Compile)
            .Executes(() =>
            {
                // Fails the target early when the NSIS script is missing, before any output
                // folders are cleaned.
                string installScript = InstallerScriptDirectory / "installer.nsi";

                if (!File.Exists(installScript))
                {
                    Assert.Fail($"Installer Script does not exist at {installScript}");
                }

                InstallerFilesDirectory.CreateOrCleanDirectory();

                // Copies the compiled output into output/files and then removes the .pdb symbol
                // files so they are not packaged.
                FileSystemTasks.CopyDirectoryRecursively(OutputDirectory / "bin", InstallerFilesDirectory, DirectoryExistsPolicy.Merge, FileExistsPolicy.Overwrite);

                InstallerFilesDirectory.GlobFiles("*.pdb").DeleteFiles();

                InstallerPackageDirectory.CreateOrCleanDirectory();

                // For Solution "MyApp" and PackageVersion "1.2.3" this gives
                // output/package/myapp_1.2.3.exe.
                packageFile = Path.Combine(InstallerPackageDirectory, $"{buildSettings.Solution.ToLower()}_{versionInfo.PackageVersion}.exe");
                // OUTFILE and VERSION are passed as NSIS defines, so the script reads the target
                // file name and version from them.
                NSIS.Invoke($"-DOUTFILE=\"{packageFile}\" -DVERSION={versionInfo.PackageVersion} {installScript}");

                // The manifest sits beside the installer with the same base name, e.g.
                // myapp_1.2.3.exe gives myapp_1.2.3.json.
                var packageJsonFile = packageFile.Replace(".exe", ".json");
                var jsonOut = new PackageManifest()
                {
                    Name = buildSettings.Solution,
                    Path = Path.GetFileName(packageFile),
                    Version = versionInfo.AssemblyInformationalVersion,
                    Sha = versionInfo.Sha,
                    BuildDate = DateTime.Now
                };

                // The hash is taken after makensis has written the installer; BitConverter gives
                // "AB-01", which becomes "ab01".
                using (var md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(packageFile))
                    {
                        byte[] checksum = md5.ComputeHash(stream);
                        jsonOut.MD5 = BitConverter.ToString(checksum).Replace("-", String.Empty).ToLowerInvariant();
                    }
                }

                using (StreamWriter writer = new StreamWriter(packageJsonFile))
                {
                    writer.Write(JsonSerializer.Serialize(jsonOut));    
                }
            });
    };
    
    Target PushNuget => s =>
    {
        return s
            .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.NuGet)
            .DependsOn(PackNuGet)
            .Executes(() =>
            {
                // The settings target must be NuGetProperties to supply the feed URL and API key;
                // every .nupkg found in output/nuget is pushed.
                NuGetProperties nuGetProperties = buildSettings.Target as NuGetProperties;
                
                NugetDirectory.GlobFiles("*.nupkg").ForEach(x =>
                {
                    DotNetTasks.DotNetNuGetPush(settings => settings
                        .SetTargetPath(x)
                        .SetSource(nuGetProperties.Url)
                        .SetApiKey(nuGetProperties.ApiKey));
                });
            });
    };

    Target PushInstaller => s =>
    {
        return s
            .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.Installer)
            .DependsOn(PackInstaller)
            .Executes(() =>
            {
                // Uses UploadPackageName when set, otherwise Solution, lowercased, plus the
                // installer path from PackInstaller in this run.
                string baseCommand = $"-e -n={(buildSettings.UploadPackageName ?? buildSettings.Solution).ToLower()} -p={packageFile}";
                
                UploadTool.Invoke(baseCommand);
            });
    };
    
    /// <summary>
    /// Not reached from Push's chain; it runs only when requested by name.
    /// </summary>
    Target CommitRepo => s =>
    {
        return s
            .DependsOn(CheckGitBranch)
            .Requires(() => Configuration.Equals(Configuration.Release))
            .Executes(() =>
            {
                using (new Repository(Solution.Directory))
                {
                    _ = RepositoryInformation.GetRepositoryInformationForPath(Solution.Directory).HasUncommittedChanges;
                }
            });
    };

    /// <summary>
    /// Triggered by Push: pushes the current branch, then creates a tag named after PackageVersion
    /// and pushes it.
    /// </summary>
    Target CreateTag => s =>
    {
        return s
            .DependsOn(Version)
            .Executes(() =>
            {
                using (Repository repo = new Repository(Solution.Directory))
                {
                    LibGit.Push(repo);
                    LibGit.CreateTagAndPush(repo, versionInfo.PackageVersion);
                }
            });
    };

    /// <summary>
    /// Each publishing dependency skips itself unless its target type matches, so only one path
    /// publishes before CreateTag is triggered.
    /// </summary>
    Target Push => s =>
    {
        return s
            .DependsOn(PushNuget, PushInstaller, PushDockerImage)
            .Triggers(CreateTag)
            .Requires(() => Configuration.Equals(Configuration.Release))
            .Executes(() =>
            {
            });
    };
    
    /// <summary>
    /// With a registry set, first tries a login without prompting and falls back to asking on the
    /// console; without one, logs into Docker's default registry. The :r format keeps the password
    /// out of NUKE's logged command line.
    /// </summary>
    Target LoginDockerRegistry => s => s
        .DependsOn(ParseBuildSettings)
        .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.Docker)
        .Executes(() =>
        {
            var dockerProperties = buildSettings.Target as DockerProperties;

            if(dockerProperties.DockerRegistry != null){
                if(!DockerLogin(dockerProperties.DockerRegistry))
                {
                    Console.WriteLine("Auto Login Failed");
                    Console.WriteLine("Login with username & password");
                    Console.Write("Enter Docker username: ");
                    var username = Console.ReadLine();

                    Console.Write("Enter Docker password: ");
                    var password = Console.ReadLine();

                    Docker($"login {dockerProperties.DockerRegistry} -u {username} -p {password:r}");
                }
            } else {
                Docker("login");
            }

        });

    Target BuildDockerImage => s => s
        .DependsOn(ParseBuildSettings, Version, LoginDockerRegistry)
        .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.Docker)
        .Executes(() =>
        {
            var dockerProperties = buildSettings.Target as DockerProperties;
            // With registry "myregistry" and ImageName "app" the image is myregistry/app; it is
            // tagged with AssemblyVersion and latest and built from the current directory.
            string imageName = $"{dockerProperties.DockerRegistry ?? "exampleuser"}/{dockerProperties.ImageName}";

            Docker($"build -t {imageName}:{versionInfo.AssemblyVersion} -t {imageName}:latest -f {dockerProperties.DockerFile} .");
        });

    
    Target PushDockerImage => s => s
        .DependsOn(BuildDockerImage)
        .After(BuildDockerImage)
        .OnlyWhenDynamic(()=>buildSettings.Target.Type == TargetTypes.Docker)
        .Executes(() =>
        {
            var dockerProperties = buildSettings.Target as DockerProperties;
            string imageName = $"{dockerProperties.DockerRegistry ?? "exampleuser"}/{dockerProperties.ImageName}";

            // Both tags created by BuildDockerImage are pushed, the versioned one first.
            Docker($"push {imageName}:{versionInfo.AssemblyVersion}");
            Docker($"push {imageName}:latest");
        });
    
    /// <summary>
    /// Returns true only when docker login exits with code 0 within two seconds. A login still
    /// waiting for input is killed, and any exception also yields false, which sends
    /// LoginDockerRegistry to the console prompt.
    /// </summary>
    private bool DockerLogin(string registryUrl)
    {
        Task<bool> processEnd;
        try
        {
            using var process = ProcessTasks.StartProcess("docker", $"login {registryUrl}", logInvocation: true, logOutput:true);
            processEnd = Task.Run(() => process.WaitForExit());

            // WhenAny returns whichever task ends first; because of the short-circuit, ExitCode is
            // read only when the process has exited.
            if (Task.WhenAny(processEnd, Task.Delay(2000)).Result == processEnd && process.ExitCode == 0)
            {
                return true;
            }

            process.Kill();
        }
        catch { }

        return false;
    } 
}
