/*
 * Starts the built launcher as a separate process for each command and checks its exit code, its
 * console output and the files it leaves. Each test gets a fresh temp root holding a copy of the
 * executable with a settings file aimed at a loopback server, a game folder and a home folder.
 * Afterwards the server is closed and the root deleted. Tests chain several runs, so a later run
 * sees the settings, profiles, cache and reports an earlier one wrote.
 */
using System.Diagnostics;
using System.Text.Json;
using BrasaRio.Models;
using BrasaRio.Services;
using Xunit;

namespace Launcher.Tests;

/// <summary>Runs the built launcher as its users do: its executable copied into a temp folder
/// (where its settings, profiles and hash cache go), with HOME in another (where its reports
/// and key go), against a loopback server.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Written into the settings and expected back as the X-Diag-Token header of each upload.
    /// </summary>
    private const string Token = "test-token";
    private readonly string _root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
    private readonly LoopbackServer _server = new();

    public LauncherTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "bin"));
        // Copies the apphost, its assembly and the deps and runtimeconfig files it needs to start
        // from the new folder.
        foreach (string name in new[] { "Launcher", "Launcher.dll", "Launcher.deps.json", "Launcher.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_root, "bin", name));
        Directory.CreateDirectory(DataHome);
        // The settings file beside the executable points the update hosts and the diagnostics
        // endpoint at the loopback server, so no run reaches another host.
        File.WriteAllText(Path.Combine(_root, "bin", "launcher_settings.json"), JsonSerializer.Serialize(new LauncherSettings
        {
            DistHosts = [_server.Url],
            DiagEndpoint = _server.Url + "api/crashes.php",
            DiagToken = Token,
        }));
    }

    private string Home => Path.Combine(_root, "home");
    private string DataHome => Path.Combine(Home, ".local", "share");
    private string Game => Path.Combine(_root, "game");
    /// <summary>
    /// Runs put their reports here because Run sets XDG_DATA_HOME to DataHome.
    /// </summary>
    private string Reports => Path.Combine(DataHome, "BrasaRio", "reports");

    private (int Exit, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(_root, "bin", "Launcher"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _root,
        };
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        // Both are overridden so that reports and the key land under the temp root rather than in
        // the real user's home.
        start.Environment["HOME"] = Home;
        start.Environment["XDG_DATA_HOME"] = DataHome;
        using Process process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read to its end; reading both
        // synchronously, one after the other, can deadlock once the unread pipe's buffer fills.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    private string InGame(string path) => File.ReadAllText(Path.Combine(Game, path));

    private static readonly string[] ClientSet = ["ClassicUO.exe", "cuo.dll", "Data/Plugins/Assistant/Razor.exe"];

    /// <summary>
    /// Each file's content is its path plus the build, e.g. "cuo.dll v2", so InGame shows which
    /// build every file came from.
    /// </summary>
    private void PublishClient(string build)
        => _server.Publish(ClientSet.Append("readme.txt").Select(p => (p, p + " " + build)).ToArray());

    [Fact]
    public void Update_InstallsTheManifestIntoTheFolderSetByFolder()
    {
        PublishClient("v1");
        Assert.Equal(0, Run("folder", Game).Exit);

        var (exit, output) = Run("update");

        Assert.True(exit == 0, output);
        Assert.Contains("Ready to play", output);
        foreach (string path in ClientSet.Append("readme.txt"))
            Assert.Equal(path + " v1", InGame(path));
        (exit, output) = Run("update");
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Updating", output);
    }

    [Fact]
    public void Update_ReplacesOutdatedFiles_AndHoldsBackTheClientSetWhileACoreFileIsHeld()
    {
        PublishClient("v1");
        Run("folder", Game);
        Assert.Equal(0, Run("update").Exit);
        PublishClient("v2");

        (int Exit, string Output) held;
        // The handle is opened with FileShare.None and stays open for exactly one run, so that
        // update cannot write cuo.dll.
        using (new FileStream(Path.Combine(Game, "cuo.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            held = Run("update");

        Assert.Equal(1, held.Exit);
        // The file outside the client set still updates, while the whole client set stays at v1.
        Assert.Equal("readme.txt v2", InGame("readme.txt"));
        Assert.Contains("Local cuo.dll:", held.Output);
        Assert.Contains("HeldBack ClassicUO.exe:", held.Output);
        Assert.Contains("HeldBack Data/Plugins/Assistant/Razor.exe:", held.Output);
        Assert.Contains(UpdateOutcome.AdviceFor(new UpdateFailure { Kind = UpdateFailureKind.Local }), held.Output);
        foreach (string path in ClientSet)
            Assert.Equal(path + " v1", InGame(path));

        // Once the handle is released, the next run replaces the whole client set.
        Assert.Equal(0, Run("update").Exit);
        foreach (string path in ClientSet)
            Assert.Equal(path + " v2", InGame(path));
    }

    [Fact]
    public void UpdateVerify_RehashesAFileTheHashCacheTakesAsCurrent()
    {
        PublishClient("v1");
        Run("folder", Game);
        Run("update");
        string readme = Path.Combine(Game, "readme.txt");
        DateTime written = File.GetLastWriteTimeUtc(readme);
        File.WriteAllText(readme, "readme.txt v9");
        // Putting back the old write time makes the edited file look unchanged to the hash cache.
        File.SetLastWriteTimeUtc(readme, written);

        Assert.DoesNotContain("Updating", Run("update").Output);
        Assert.Equal("readme.txt v9", InGame("readme.txt"));

        Assert.Equal(0, Run("update", "--verify").Exit);
        Assert.Equal("readme.txt v1", InGame("readme.txt"));
    }

    [Fact]
    public void Update_OnFileWithOtherBytes_GivesHashMismatchAdviceAndReport()
    {
        PublishClient("v1");
        // Overwritten after Publish, so the manifest still lists the hash of the v1 bytes while
        // the server sends other bytes.
        _server.Files["readme.txt"] = "tampered"u8.ToArray();
        Run("folder", Game);

        var (exit, output) = Run("update");

        Assert.Equal(1, exit);
        Assert.Contains("HashMismatch readme.txt:", output);
        Assert.Contains("server is mid-update, press Verify in a few minutes", output);
        // The download whose hash did not match is not left in the game folder.
        Assert.False(File.Exists(Path.Combine(Game, "readme.txt")));
        string report = File.ReadAllText(Assert.Single(Directory.GetFiles(Reports, "launcher_update_*.txt")));
        Assert.Contains("Type: UpdateFailure/HashMismatch", report);
    }

    [Fact]
    public void Update_RefusesAManifestPathThatLeavesTheGameFolder()
    {
        _server.Publish(("../outside.txt", "escaped"));
        Run("folder", Game);

        var (exit, output) = Run("update");

        Assert.Equal(1, exit);
        Assert.Contains("Not a plain path in the game folder", output);
        // Game is _root/game, so "../outside.txt" would have landed at _root/outside.txt.
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        // The refusal goes through Main's exception handler, so it leaves an error report rather
        // than an update report.
        Assert.Single(Directory.GetFiles(Reports, "launcher_error_*.txt"));
    }

    [Fact]
    public void WrongCommands_ExitWithOneAndSayWhatIsMissing()
    {
        // No folder is set yet in this fresh root, so the update stops before any request.
        var (exit, output) = Run("update");
        Assert.Equal(1, exit);
        Assert.Contains("'folder PATH'", output);

        (exit, output) = Run("frobnicate");
        Assert.Equal(1, exit);
        Assert.Contains("usage:", output);
    }

    [Fact]
    public void Upload_PostsALauncherReportAndMarksItUploaded()
    {
        // The launcher is not version 9.9.9, so this run leaves exactly one report to upload.
        Assert.Equal(1, Run("updated", "9.9.9").Exit);
        string report = Assert.Single(Directory.GetFiles(Reports, "launcher_error_*.txt"));

        var (exit, output) = Run("upload");

        Assert.True(exit == 0, output);
        Assert.Contains("uploaded 1, dup 0, failed 0", output);
        var (headers, body) = Assert.Single(_server.Uploads);
        Assert.Equal(Token, headers["X-Diag-Token"]);
        Assert.Equal(UpdateService.UserAgent, headers["User-Agent"]);
        Assert.Contains("SelfUpdateNotApplied", body);
        // The ".uploaded" marker beside the report keeps the next upload from sending it again.
        Assert.True(File.Exists(report + ".uploaded"));
        Assert.Contains("uploaded 0, dup 0, failed 0", Run("upload").Output);
    }

    [Fact]
    public void Updated_WithAnotherVersion_WritesTheSelfUpdateReport()
    {
        string log = Path.Combine(_root, "update.log");
        File.WriteAllLines(log, ["copying files", "replace failed: access denied"]);

        var (exit, output) = Run("updated", "2.0.0", log);

        Assert.Equal(1, exit);
        // The failure message names the version the launcher really runs.
        Assert.Contains("1.0.0", output);
        string report = File.ReadAllText(Assert.Single(Directory.GetFiles(Reports, "launcher_error_*.txt")));
        Assert.Contains("Type: SelfUpdateNotApplied", report);
        Assert.Contains("replace failed: access denied", report);
        // The same failure again within the repeat window writes no second report.
        Run("updated", "2.0.0", log);
        Assert.Single(Directory.GetFiles(Reports, "launcher_error_*.txt"));
        // Other failures within the same second each keep a report of their own.
        Parallel.Invoke(() => Run("updated", "3.0.0"), () => Run("updated", "4.0.0"), () => Run("updated", "5.0.0"));
        // Three different versions at once add three reports to the first one, four in all.
        Assert.Equal(4, Directory.GetFiles(Reports, "launcher_error_*.txt").Length);
        Assert.Equal(0, Run("updated", "1.0.0").Exit);
    }

    [Fact]
    public void Profiles_ShowWhatTheProfileCommandsSet()
    {
        Assert.Equal(0, Run("profile", "add", "Main").Exit);
        Assert.Equal(0, Run("profile", "add", "Alt").Exit);
        Assert.Equal(0, Run("profile", "login", "Main", "alice", "s3cret").Exit);
        Assert.Equal(0, Run("profile", "use", "Alt").Exit);

        // Profiles are listed in the order they were added.
        string[] lines = Run("profiles").Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(["  Main: alice", "* Alt: (no login)"], lines);
        string stored = File.ReadAllText(Path.Combine(_root, "bin", "profiles.json"));
        // Neither the login nor the password appears in plain text in profiles.json.
        Assert.DoesNotContain("alice", stored);
        Assert.DoesNotContain("s3cret", stored);

        // Removing the active profile makes the first one left active.
        Assert.Equal(0, Run("profile", "rename", "Main", "Primary").Exit);
        Assert.Equal(0, Run("profile", "remove", "Alt").Exit);
        Assert.Equal("* Primary: alice", Run("profiles").Output.Trim());
    }

    [Fact]
    public void Profile_RefusesAFourthProfileAndAnUnknownName()
    {
        foreach (string name in new[] { "One", "Two", "Three" })
            Assert.Equal(0, Run("profile", "add", name).Exit);

        var (exit, output) = Run("profile", "add", "Four");
        Assert.Equal(1, exit);
        Assert.Contains("Maximum 3 profiles allowed", output);

        (exit, output) = Run("profile", "use", "Nobody");
        Assert.Equal(1, exit);
        Assert.Contains("No profile named Nobody", output);
    }

    public void Dispose()
    {
        // The server is closed before the root is deleted.
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
