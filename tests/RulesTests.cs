/*
 * Calls the rules behind the update and diagnostics jobs directly, with no launcher process or
 * server. It checks which failure is blamed and which kind a report is clustered on, the advice a
 * failure gets, and which manifest paths are refused or not counted as client files. It also
 * checks which log reports are picked up and how report text is scrubbed.
 */
using BrasaRio.Models;
using BrasaRio.Services;
using Xunit;

namespace Launcher.Tests;

/// <summary>The rules the jobs rest on, called directly.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// The entry's path is the kind name plus ".dat", e.g. "Local.dat", so every failure names a
    /// distinct file.
    /// </summary>
    private static UpdateFailure Failure(UpdateFailureKind kind, string detail = "")
        => new() { Entry = new FileEntry { Path = kind + ".dat" }, Kind = kind, Detail = detail };

    [Fact]
    public void Outcome_BlamesTheFirstFileNotHeldBack_AndClustersOnServerFaultsFirst()
    {
        var outcome = new UpdateOutcome();
        outcome.Failures.Add(Failure(UpdateFailureKind.HeldBack));
        outcome.Failures.Add(Failure(UpdateFailureKind.Local));
        outcome.Failures.Add(Failure(UpdateFailureKind.NotFound));

        // HeldBack comes first in the list, yet the culprit is Local, the first failure not held
        // back; the cluster kind is NotFound, a server fault, ahead of the local one.
        Assert.Equal(UpdateFailureKind.Local, outcome.Culprit().Kind);
        Assert.Equal(UpdateFailureKind.NotFound, outcome.ClusterKind());
    }

    [Fact]
    public void Advice_NamesTheFolderInTheWayAndAMissingPermission()
    {
        // The folder's name is taken out of the failure detail and put into the advice.
        Assert.Equal("a folder named cuo.dll is in the way, delete or rename it and press Verify",
            UpdateOutcome.AdviceFor(Failure(UpdateFailureKind.Local, "a folder is in the way: cuo.dll - delete or rename it")));
        Assert.Equal("no permission to write it, check the game folder's permissions and press Verify",
            UpdateOutcome.AdviceFor(Failure(UpdateFailureKind.Local, UpdateService.NoPermissionDetail + " (denied)")));
    }

    [Theory]
    [InlineData("C:/Windows/x.dll", "a drive")]
    [InlineData("Data/aux.txt", "device name")]
    [InlineData("Data/cuo.dll.tmp/x", "working name")]
    public void ManifestPaths_OutsideThePlainGameFolderAreRefused(string path, string why)
        => Assert.Contains(why, UpdateService.WhyNotAPath(path));

    [Fact]
    public void ManifestPaths_UnderTheUpdatersWorkingNamesOrShortNamesAreNotClientFiles()
    {
        Assert.True(UpdateService.IsClientEntry("Data/Plugins/Assistant/Razor.exe"));
        Assert.False(UpdateService.IsClientEntry("cuo.dll.tmp"));
        Assert.False(UpdateService.IsClientEntry("map0.mul.gwready"));
        Assert.False(UpdateService.IsClientEntry("PROGRA~1/x.dll"));
        Assert.False(UpdateService.IsClientEntry("Data/x.dll."));
    }

    [Fact]
    public void ScanLogs_TakesFreshReportsByTheirMostSpecificName_AndSkipsUploadedOnes()
    {
        string logs = Directory.CreateTempSubdirectory("launcher-logs-").FullName;
        try
        {
            foreach (string name in new[] { "native_crash_bootstrap_1.dmp", "hang_2.txt", "hang_3.txt", "notes.txt" })
                File.WriteAllText(Path.Combine(logs, name), "report");
            File.WriteAllText(Path.Combine(logs, "hang_3.txt.uploaded"), "uploaded");
            // hang_2 is made eight days old, hang_3 already has its ".uploaded" marker, and
            // notes.txt has no report name, which leaves only the dump.
            File.SetLastWriteTime(Path.Combine(logs, "hang_2.txt"), DateTime.Now.AddDays(-8));

            // The uploader gets only an HttpClient, since scanning needs no endpoint or token.
            var found = new DiagUploader(new HttpClient()).ScanLogs(logs);

            var candidate = Assert.Single(found);
            // The crash type comes from the most specific part of the file name.
            Assert.Equal(("native_crash_bootstrap_1.dmp", "bootstrap"), (candidate.Name, candidate.CrashType));
        }
        finally
        {
            Directory.Delete(logs, recursive: true);
        }
    }

    [Fact]
    public void Sanitize_HidesTheUserHomeSecretsAndUnknownFolders_AndKeepsFileNames()
    {
        // The input mixes a home path, a password argument, an account line and a game path on
        // another drive.
        string sanitized = DiagUploader.SanitizeUserPaths(
            "at C:\\Users\\someone\\AppData\\Local\\x.log\n" +
            "run: cuo.exe --password hunter2\n" +
            "Account: someone\n" +
            "in D:\\Games\\MyShard\\ClassicUO\\cuo.dll");

        Assert.Contains("<USER_HOME>\\AppData\\Local\\x.log", sanitized);
        Assert.Contains("--password <REDACTED>", sanitized);
        Assert.Contains("Account: <REDACTED>", sanitized);
        // Unknown folders become <DIR>, while the client folder and the file name are kept.
        Assert.Contains("D:\\<DIR>\\<DIR>\\ClassicUO\\cuo.dll", sanitized);
        Assert.DoesNotContain("someone", sanitized);
        Assert.DoesNotContain("hunter2", sanitized);
    }
}
