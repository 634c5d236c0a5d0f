/*
 * Parses one command from the arguments, runs the matching job and returns its exit code. Each job
 * loads its own settings, profile, update or diagnostics services, so a folder set by one run is
 * what a later update run reads. Messages and progress go to the console. Any exception a job
 * throws is first reported through LauncherReporter, then its message is printed and 1 is
 * returned, so no exception leaves Main.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using BrasaRio.Models;
using BrasaRio.Services;

namespace BrasaRio;

/// <summary>
/// The launcher's start: creates the services and runs one job from a typed command.
/// Exits 0 on success, 1 on a failure or a wrong command.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Printed when the arguments match no job, and also when a profile action has the wrong number
    /// of arguments.
    /// </summary>
    private const string Usage = """
        usage: Launcher COMMAND
          folder PATH                  set the game folder
          update [--verify]            bring the game folder up to the server's file list
          updated VERSION [LOGFILE]    check that the self-update to VERSION applied
          upload                       upload the pending diagnostics reports
          profiles                     list the profiles
          profile add NAME | remove NAME | rename NAME NEW | use NAME | login NAME LOGIN PASSWORD
        """;

    /// <summary>
    /// Compared with the last progress status, so a successful update does not print this line
    /// twice.
    /// </summary>
    private const string ReadyToPlay = "Ready to play";

    private static async Task<int> Main(string[] args)
    {
        // With no arguments the empty command falls through to the usage arm.
        string command = args.Length > 0 ? args[0] : "";
        try
        {
            // Each arm checks the exact argument count, so 'folder' without a path or 'update
            // --force' prints the usage instead of running with a guess.
            return command switch
            {
                "folder" when args.Length == 2 => SetFolder(args[1]),
                "update" when args.Length == 1 => await UpdateAsync(verify: false),
                "update" when args.Length == 2 && args[1] == "--verify" => await UpdateAsync(verify: true),
                "updated" when args.Length is 2 or 3 => Updated(args[1], args.Length == 3 ? args[2] : null),
                "upload" when args.Length == 1 => await UploadAsync(),
                "profiles" when args.Length == 1 => ListProfiles(),
                "profile" when args.Length > 1 => EditProfile(args),
                _ => Fail(Usage),
            };
        }
        catch (Exception ex)
        {
            // Only the command name is passed with the exception, so arguments such as a password
            // given to 'profile login' are not handed to the reporter here.
            LauncherReporter.ReportException(command, ex);
            return Fail(ex.Message);
        }
    }

    private static int Fail(string message)
    {
        Console.WriteLine(message);
        return 1;
    }

    private static int SetFolder(string path)
    {
        var settingsService = new SettingsService();
        LauncherSettings settings = settingsService.Load();
        // Stored as an absolute path, so a relative PATH keeps naming the same folder whatever the
        // working directory of later runs.
        settings.ClientDirectory = Path.GetFullPath(path);
        settingsService.Save(settings);
        Console.WriteLine("Game folder: " + settings.ClientDirectory);
        return 0;
    }

    /// <summary>Checks the launcher's own update record, then brings the game folder up to the
    /// manifest; a pass with failures is listed, advised on and reported.</summary>
    private static async Task<int> UpdateAsync(bool verify)
    {
        LauncherSettings settings = new SettingsService().Load();
        if (string.IsNullOrEmpty(settings.ClientDirectory))
            return Fail("No game folder set: run 'folder PATH' first");
        // The configured hosts replace the default only when the list is non-empty; DistHosts is
        // static, so the value holds for every UpdateService in the process.
        if (settings.DistHosts is { Length: > 0 })
            UpdateService.DistHosts = settings.DistHosts;

        var service = new UpdateService(settings.ClientDirectory);
        string lastStatus = "";
        service.ProgressChanged += progress =>
        {
            // Downloads report from several threads; each status text is printed once.
            lock (service)
            {
                if (progress.Status == lastStatus) return;
                lastStatus = progress.Status;
                Console.WriteLine(lastStatus);
            }
        };

        // The launcher's own update record is only advisory: a timeout or a bad reply is printed
        // and the game update still runs.
        try
        {
            JsonNode? record = await service.FetchLauncherUpdateAsync(TimeSpan.FromSeconds(10));
            string? latest = record?["version"]?.GetValue<string>();
            // Both versions must parse, e.g. offered 1.2.0 against running 1.1.9 prints the
            // notice, while a missing or non-numeric version prints nothing.
            if (Version.TryParse(latest, out Version? offered)
                && Version.TryParse(LauncherReporter.LauncherVersion(), out Version? running)
                && offered > running)
                Console.WriteLine($"Launcher {latest} is available (this is {running})");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Launcher update record: " + ex.Message);
        }

        UpdateManifest? manifest = await service.FetchManifestAsync();
        if (manifest == null)
            return Fail("The server sent no file list");
        // forceFullHash makes the check rehash the files instead of accepting cached results; the
        // --verify test relies on this.
        List<FileEntry> outdated = await service.GetOutdatedFilesAsync(manifest, forceFullHash: verify);
        UpdateOutcome outcome = await service.UpdateAsync(manifest, outdated, Console.WriteLine);
        if (outcome.AllOk)
        {
            // Printed only if the last progress status was not already this text.
            if (lastStatus != ReadyToPlay)
                Console.WriteLine(ReadyToPlay);
            return 0;
        }

        // Each line is kind, manifest path and detail, e.g. "HashMismatch readme.txt: ...".
        foreach (UpdateFailure failure in outcome.Failures)
            Console.WriteLine($"{failure.Kind} {failure.Entry.Path}: {failure.Detail}");
        // Advice is given for the single culprit failure; the report also carries the manifest
        // version and base URL.
        Console.WriteLine(UpdateOutcome.AdviceFor(outcome.Culprit()));
        LauncherReporter.ReportUpdateFailure(outcome, manifest.Version, manifest.BaseUrl);
        return 1;
    }

    /// <summary>Run by the self-update after it replaced the launcher: reports when the
    /// launcher still is not the version it should be.</summary>
    private static int Updated(string version, string? logFile)
    {
        string current = LauncherReporter.LauncherVersion();
        if (current != version)
        {
            // Only the last 20 lines of the log are kept; a missing log file throws, which Main
            // reports and turns into exit 1.
            string? logTail = logFile == null ? null : string.Join("\n", File.ReadLines(logFile).TakeLast(20));
            LauncherReporter.ReportSelfUpdateFailed(current, version, logTail);
            return Fail($"The self-update did not apply: the launcher runs {current}, not {version}");
        }
        Console.WriteLine($"The launcher runs {version}");
        return 0;
    }

    /// <summary>Uploads the launcher's pending reports and the game's fresh logs.</summary>
    private static async Task<int> UploadAsync()
    {
        LauncherSettings settings = new SettingsService().Load();
        using var http = new HttpClient();
        // Sends the same identity headers as the updater; the upload test checks the User-Agent.
        UpdateService.ApplyIdentity(http);
        var uploader = new DiagUploader(http, settings.DiagEndpoint, settings.DiagToken);

        // Launcher reports come first; the game's Logs subfolder is scanned only when a game
        // folder is set.
        List<DiagCandidate> candidates = LauncherReporter.ScanPending();
        if (!string.IsNullOrEmpty(settings.ClientDirectory))
            candidates.AddRange(uploader.ScanLogs(Path.Combine(settings.ClientDirectory, "Logs")));

        var profiles = new ProfileService();
        GameProfile? active = profiles.ActiveProfile;
        var metadata = new DiagMetadata
        {
            ClientVersion = LauncherReporter.LauncherVersion(),
            OsVersion = Environment.OSVersion.VersionString,
            Framework = RuntimeInformation.FrameworkDescription,
            MachineId = MachineIdProvider.Get(),
            AccountName = active != null && profiles.HasCredentials(active) ? profiles.GetCredentials(active).Login : "",
        };

        DiagBatchResult result = await uploader.UploadAllAsync(candidates, metadata, new Printed<DiagBatchProgress>(p =>
        {
            // A progress report with an empty file name prints nothing; Done counts finished
            // files, so the first file shows as 1/N.
            if (p.CurrentFile.Length > 0)
                Console.WriteLine($"Uploading {p.Done + 1}/{p.Total}: {p.CurrentFile}");
        }));
        Console.WriteLine(result.Summary);
        foreach (string failure in result.Failures)
            Console.WriteLine(failure);
        // A single failed upload makes the exit code 1 even when the others succeeded.
        return result.Failed > 0 ? 1 : 0;
    }

    private static int ListProfiles()
    {
        var profiles = new ProfileService();
        GameProfile? active = profiles.ActiveProfile;
        foreach (GameProfile profile in profiles.Profiles)
        {
            string login = profiles.HasCredentials(profile) ? profiles.GetCredentials(profile).Login : "(no login)";
            // A star marks the active profile, e.g. "* Alt: (no login)".
            Console.WriteLine($"{(profile == active ? "*" : " ")} {profile.Name}: {login}");
        }
        return 0;
    }

    private static int EditProfile(string[] args)
    {
        string action = args[1];
        // Main sends only calls with at least two arguments here, and no such call has length 0,
        // so an unknown action always prints the usage.
        int expected = action switch
        {
            "add" or "remove" or "use" => 3,
            "rename" => 4,
            "login" => 5,
            _ => 0,
        };
        if (args.Length != expected)
            return Fail(Usage);

        var profiles = new ProfileService();
        // Present because every accepted action needs at least three arguments.
        string name = args[2];
        if (action == "add")
        {
            try
            {
                // Refusals such as the profile limit come back as InvalidOperationException and
                // are printed with exit 1.
                profiles.AddProfile(name);
            }
            catch (InvalidOperationException ex)
            {
                return Fail(ex.Message);
            }
            Console.WriteLine("Added profile " + name);
            return 0;
        }

        // The name must match exactly, and the first match wins.
        GameProfile? profile = profiles.Profiles.FirstOrDefault(p => p.Name == name);
        if (profile == null)
            return Fail("No profile named " + name);
        switch (action)
        {
            case "remove":
                profiles.RemoveProfile(profile);
                break;
            case "rename":
                profiles.RenameProfile(profile, args[3]);
                break;
            case "use":
                profiles.ActiveProfile = profile;
                break;
            case "login":
                profiles.SetCredentials(profile, args[3], args[4]);
                break;
        }
        Console.WriteLine($"Profile {name}: {action} done");
        return 0;
    }

    /// <summary>Reports progress on the reporting thread, so the lines print in order.</summary>
    private sealed class Printed<T>(Action<T> print) : IProgress<T>
    {
        /// <summary>
        /// Calls print synchronously inside Report, unlike Progress&lt;T&gt;, which posts each
        /// report to a captured context or the thread pool.
        /// </summary>
        public void Report(T value) => print(value);
    }
}
