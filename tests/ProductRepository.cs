/*
 * Builds a throwaway product repository for each test in its own temp folder. The constructor
 * writes the files, creates the solution, a bare origin and a main branch with one commit, so the
 * repository starts clean. Write and Commit then change it, Build and Run start processes in Root,
 * and Dispose deletes the whole temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A product repository in a temp folder, made as the README describes: one root-level SDK project
/// "App" in App.sln, .nuke/parameters.json, buildSettings.json, a .gitignore and a bare origin.
/// </summary>
public sealed class ProductRepository : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries to the first folder holding stubs, and used for
    /// both the build project path and PATH.
    /// </summary>
    private static readonly string ProjectRoot = FindProjectRoot(AppContext.BaseDirectory);

    public string Temp { get; } = Directory.CreateTempSubdirectory("product-").FullName;
    public string Root => Path.Combine(Temp, "app");
    public string Origin => Path.Combine(Temp, "origin.git");

    public ProductRepository(string buildSettings)
    {
        Write(".nuke/parameters.json", "{ \"Solution\": \"App.sln\" }");
        Write("App/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework>" +
                                "<GenerateAssemblyInfo>false</GenerateAssemblyInfo></PropertyGroup></Project>");
        Write("App/Class.cs", "public class Class { }");
        // Generated and build-output paths are ignored so files matching them never count as
        // changes in git status.
        Write(".gitignore", ".nuke/temp/\n.nuke/build.schema.json\nbin/\nobj/\noutput/\nAssemblyVersionInfo.cs\n");
        if (buildSettings != null)
            Write("buildSettings.json", buildSettings.Replace("TEMP", Temp));
        Run("dotnet", "new sln --format sln -n App");
        Run("dotnet", "sln add --in-root App/App.csproj");
        Run("git", $"init -q --bare {Origin}");
        Run("git", "init -q -b main");
        Run("git", "config user.email build@example.test");
        Run("git", "config user.name Build");
        Run("git", $"remote add origin file://{Origin}");
        Commit();
    }

    public void Write(string path, string contents)
    {
        string file = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, contents);
    }

    public void Commit()
    {
        Run("git", "add -A");
        Run("git", "commit -q -m change");
    }

    /// <summary>Starts the build program from the repository's root, with stubs/ first on PATH.</summary>
    public (int ExitCode, string Output) Build(string arguments = "", string input = "")
    {
        // --no-build runs the already compiled build program, and check is false because tests
        // assert on failing exit codes.
        return Run("dotnet", $"run --no-build --project {ProjectRoot}/src/_build.csproj -- {arguments}", input, check: false);
    }

    public (int ExitCode, string Output) Run(string file, string arguments, string input = "", bool check = true)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // stubs goes first on PATH, so commands found there win over installed ones.
        start.Environment["PATH"] = Path.Combine(ProjectRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["DOCKER_STANDIN_DIR"] = Path.Combine(Temp, "docker");
        start.Environment["UPLOAD_STANDIN_DIR"] = Path.Combine(Temp, "upload");
        // Disabling MSBuild node reuse keeps build nodes from outliving the process.
        start.Environment["MSBUILDDISABLENODEREUSE"] = "1";

        using Process process = Process.Start(start);
        // Both streams are read asynchronously before waiting so a full pipe cannot stall the
        // child, and stdin is written then closed so reads from it end.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        process.WaitForExit();

        string text = output.Result + error.Result;
        if (check && process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {arguments} failed:\n{text}");
        return (process.ExitCode, text);
    }

    /// <summary>
    /// If no ancestor holds stubs, GetDirectoryName finally returns null and Path.Combine throws.
    /// </summary>
    private static string FindProjectRoot(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? directory : FindProjectRoot(Path.GetDirectoryName(directory));

    public void Dispose() => Directory.Delete(Temp, true);
}
