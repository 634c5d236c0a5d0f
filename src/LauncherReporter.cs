/*
 * Turns launcher problems (update passes with failed files, a self-update that did not take, and
 * caught exceptions) into plain-text report files, and later lists them for upload. Each public
 * Report method builds frames, an extra text block and a signature string, then hands them to
 * Write. Write checks the signature's hashed key against a JSON throttle file, writes the report,
 * and only then records the key. ScanPending is the reading side: it prunes reports by age and
 * count and returns those without an .uploaded marker. Reports and the throttle file share one
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaRio.Models;

namespace BrasaRio.Services
{
    /// <summary>
    /// The launcher's own voice in the diagnostics channel: writes file+message reports into
    /// <c>%LOCALAPPDATA%\BrasaRio\reports</c> for <see cref="DiagUploader"/> to deliver.
    /// Never throws: a failing reporter must not break the main flow.
    /// Repeats of one signature collapse by client-side dedup (<see cref="RepeatWindow"/>),
    /// so an endless cause can't produce an endless stream of reports.
    /// </summary>
    public static class LauncherReporter
    {
        /// <summary>
        /// Every report name starts with one of these prefixes; ScanPending finds both through the
        /// launcher_*.txt pattern and uses ErrorPrefix to pick the report kind.
        /// </summary>
        public const string UpdateFailurePrefix = "launcher_update_";
        public const string ErrorPrefix = "launcher_error_";
        /// <summary>
        /// Cap on a report's text in characters; longer content is cut and marked (truncated).
        /// </summary>
        private const int MaxDetailChars = 64 * 1024;
        /// <summary>
        /// ScanPending keeps only this many newest reports and deletes the rest, uploaded or not.
        /// </summary>
        private const int MaxKeepFiles = 50;
        private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
        /// <summary>
        /// A signature seen within this window is not written again; entries stay in the throttle
        /// file until a day past it.
        /// </summary>
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromHours(12);

        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrasaRio", "reports");

        // Signatures of reports already written, so an endless cause can't make noise
        // endlessly. Stored hashed next to the reports.
        private static readonly string ThrottlePath = Path.Combine(Dir, "sent_signatures.json");

        /// <summary>An update pass that ended with failures: the cluster's kind becomes the report
        /// type, and the detail lists every failure.</summary>
        public static void ReportUpdateFailure(UpdateOutcome outcome, string manifestVersion, string baseUrl)
        {
            try
            {
                // A null outcome, or one with no failures, writes nothing.
                if (outcome == null || outcome.AllOk) return;

                // ClusterKind can rely on Culprit's fallback to Failures[0] because AllOk was
                // false, so at least one failure exists.
                var kind = outcome.ClusterKind();

                // one line per distinct failure of the cluster's kind
                var lines = outcome.Failures
                    .Where(f => f.Kind == kind)
                    .Select(f => $"{f.Kind,-13} {f.Entry.Path}")
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(s => s, StringComparer.Ordinal)
                    .ToList();
                if (lines.Count == 0) lines.Add($"{kind,-13} (no files listed)");

                var extra = new StringBuilder();
                extra.AppendLine($"UpdateFailures: {outcome.Failures.Count} of {outcome.Requested} requested, {outcome.Succeeded} installed");
                extra.AppendLine($"ManifestVersion: {manifestVersion}");
                extra.AppendLine($"BaseUrl: {baseUrl}");
                extra.AppendLine();
                extra.AppendLine("Per file:");
                // Unlike the frames, this lists every failure of every kind with its detail text,
                // without dedup.
                foreach (var f in outcome.Failures)
                    extra.AppendLine($"  {f.Kind,-13} {f.Entry.Path}  {f.Detail}");

                // The signature joins the kind with the sorted distinct lines, so the same set of
                // failing files gives the same key while a different set counts as new; detail
                // text is left out.
                Write(UpdateFailurePrefix, $"UpdateFailure/{kind}",
                    $"{outcome.Failures.Count} file(s) failed to update ({kind})", lines,
                    extra.ToString(), "update|" + kind + "|" + string.Join("|", lines));
            }
            catch { }
        }

        /// <summary>The self-update did not apply: the launcher still runs the old version
        /// instead of the expected one.</summary>
        public static void ReportSelfUpdateFailed(string currentVersion, string expectedVersion,
            string? logExcerpt)
        {
            try
            {
                // A single summary line fills the StackTrace section so it is never empty.
                var frames = new List<string>
                {
                    $"self-update {currentVersion} -> {expectedVersion} did not apply"
                };
                var extra = new StringBuilder();
                extra.AppendLine($"CurrentVersion: {currentVersion}");
                extra.AppendLine($"ExpectedVersion: {expectedVersion}");
                extra.AppendLine();
                extra.AppendLine("Update log tail:");
                // Splitting on LF and trimming a trailing CR handles both LF and CRLF logs; a null
                // excerpt becomes one placeholder line.
                foreach (var line in (logExcerpt ?? "(no log available)").Split('\n'))
                    extra.AppendLine("  " + line.TrimEnd('\r'));
                // The signature holds only the version pair, so repeats of the same failed upgrade
                // collapse whatever the log says.
                Write(ErrorPrefix, "SelfUpdateNotApplied",
                    "launcher stayed on " + currentVersion + ", expected " + expectedVersion, frames,
                    extra.ToString(), "selfupdate|" + currentVersion + "|" + expectedVersion);
            }
            catch { }
        }

        public static void ReportException(string where, System.Exception ex)
        {
            try
            {
                if (ex == null) return;
                var frames = new List<string>();
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    // Keeps at most 20 non-blank, CR-trimmed stack lines.
                    foreach (var line in ex.StackTrace.Split('\n'))
                    {
                        var l = line.TrimEnd('\r');
                        if (!string.IsNullOrWhiteSpace(l)) frames.Add(l);
                        if (frames.Count >= 20) break;
                    }
                }
                // An exception that was never thrown has no stack trace, so a marker line is used.
                if (frames.Count == 0) frames.Add("(no stack trace)");

                // The extra block carries ex.ToString(), which includes inner exceptions and the
                // trace beyond 20 frames. The signature uses type, location and flattened message
                // but not the stack, so the same error from the same 'where' dedups even if raised
                // on different paths.
                Write(ErrorPrefix, ex.GetType().FullName ?? ex.GetType().Name, OneLine(ex.Message), frames,
                    $"Where: {where}{Environment.NewLine}{Environment.NewLine}{ex}",
                    "error|" + ex.GetType().FullName + "|" + where + "|" + OneLine(ex.Message));
            }
            catch { }
        }

        /// <summary>
        /// Shared writer for all reports. Callers must pass a signature that stays identical for
        /// repeats of one cause, since only its hash is compared.
        /// </summary>
        private static void Write(string prefix, string type, string message, List<string> frames,
            string extra, string signature)
        {
            // Created first so both the report and the later throttle write have a folder.
            Directory.CreateDirectory(Dir);
            // A key recorded under 12 hours ago ends the call here without writing anything.
            if (RecentlyReported(signature)) return; // endless cause: one report, not a crowd

            var stack = new StringBuilder();
            // Local time is used in the header and file name; the throttle uses UTC ticks.
            stack.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            stack.AppendLine($"Type: {type}");
            stack.AppendLine($"Message: {message}");
            stack.AppendLine("StackTrace:");
            foreach (var f in frames) stack.AppendLine("  " + f);
            stack.AppendLine();
            stack.AppendLine("=== Launcher ===");
            stack.AppendLine($"LauncherVersion: {LauncherVersion()}");
            stack.AppendLine($"OS: {Environment.OSVersion.VersionString}");
            stack.AppendLine($"Framework: {RuntimeInformation.FrameworkDescription}");
            stack.AppendLine($"MachineId: {MachineIdProvider.Get()}");
            stack.AppendLine(extra);

            var content = stack.ToString();
            // Cut at 65,536 characters plus a marker; path sanitizing then runs over the cut text.
            if (content.Length > MaxDetailChars) content = content.Substring(0, MaxDetailChars) + "\n(truncated)\n";
            content = DiagUploader.SanitizeUserPaths(content);
            // UTF-8 without a BOM. The unique suffix keeps reports written in the same second
            // apart.
            File.WriteAllText(
                Path.Combine(Dir, $"{prefix}{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.txt"),
                content, new UTF8Encoding(false));
            // Recorded only after the write succeeds, so a failed write throws to the caller's
            // catch and a later repeat tries again.
            RememberReported(signature);
        }

        /// <summary>
        /// Turns CR and LF into spaces so a message fits one Message line and a one-line signature.
        /// </summary>
        private static string OneLine(string s)
            => string.IsNullOrEmpty(s) ? "" : s.Replace("\r", " ").Replace("\n", " ").Trim();

        /// <summary>
        /// Major.minor.build of the executing assembly, or ? when it has no version.
        /// </summary>
        public static string LauncherVersion()
            => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

        // ---- client-side dedup ------------------------------------------

        private static Dictionary<string, long> LoadThrottle()
        {
            try
            {
                // A missing, unreadable or malformed throttle file yields an empty map, so nothing
                // counts as recently reported.
                if (File.Exists(ThrottlePath))
                    return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(ThrottlePath)) ?? new();
            }
            catch { }
            return new Dictionary<string, long>();
        }

        private static bool RecentlyReported(string signature)
        {
            var key = Key(signature);
            // Ticks are read as UTC; an entry from 11 hours ago blocks, one from 13 hours ago does
            // not.
            return LoadThrottle().TryGetValue(key, out var ticks)
                && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < RepeatWindow;
        }

        private static void RememberReported(string signature)
        {
            try
            {
                var set = LoadThrottle();
                // Re-reads the file, then stamps this key with the current time, restarting its
                // window.
                set[Key(signature)] = DateTime.UtcNow.Ticks;
                // bound it: drop entries far past the window
                var cutoff = DateTime.UtcNow - RepeatWindow - TimeSpan.FromDays(1);
                var stale = new List<string>();
                foreach (var kv in set) if (new DateTime(kv.Value, DateTimeKind.Utc) < cutoff) stale.Add(kv.Key);
                foreach (var k in stale) set.Remove(k);
                // If this write fails the report still stands, but the next repeat is not
                // throttled.
                File.WriteAllText(ThrottlePath, JsonSerializer.Serialize(set));
            }
            catch { }
        }

        private static string Key(string signature)
        {
            // hashed: local-only state, no raw error text or paths
            using var sha = SHA256.Create();
            // Only the first 8 hash bytes are kept, giving a 16-character lowercase hex key.
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(signature)), 0, 8).ToLowerInvariant();
        }

        // ---- uploader side ----------------------------------------------

        /// <summary>Launcher-written reports ready for upload and not yet uploaded, newest first;
        /// the retention sweep removes old ones first.</summary>
        public static List<DiagCandidate> ScanPending()
        {
            var list = new List<DiagCandidate>();
            try
            {
                if (!Directory.Exists(Dir)) return list;
                var files = new List<FileInfo>();
                var di = new DirectoryInfo(Dir);
                foreach (var fi in di.EnumerateFiles("launcher_*.txt"))
                {
                    // Reports older than 30 days by last write time are deleted with their marker
                    // and never listed.
                    if (DateTime.Now - fi.LastWriteTime > Retention) { TryDelete(fi.FullName); continue; }
                    files.Add(fi);
                }
                // Newest first, so the count cap below removes the oldest.
                files.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime)); // newest first
                for (int i = 0; i < files.Count; i++)
                {
                    var fi = files[i];
                    // From the 51st newest on, files are deleted whatever their upload state.
                    if (i >= MaxKeepFiles) { TryDelete(fi.FullName); continue; }
                    // An .uploaded sibling marks a delivered report; it is skipped but stays until
                    // age or count removes it.
                    if (File.Exists(fi.FullName + ".uploaded")) continue;
                    // Files under 16 bytes or over the uploader's size limit stay on disk but are
                    // not offered.
                    if (fi.Length < 16 || fi.Length > DiagUploader.MaxFileSize) continue;
                    // launcher_error_ files (case-insensitive) are tagged managed; every other
                    // launcher_ file, update reports included, is tagged task_exception.
                    var kind = fi.Name.StartsWith(ErrorPrefix, StringComparison.OrdinalIgnoreCase) ? "managed" : "task_exception";
                    list.Add(new DiagCandidate(fi.FullName, fi.Name, fi.Length, fi.LastWriteTime, kind));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Deletes a report and its .uploaded marker; each step is tried on its own and failures
        /// are ignored.
        /// </summary>
        private static void TryDelete(string path)
        { try { File.Delete(path); } catch { } try { if (File.Exists(path + ".uploaded")) File.Delete(path + ".uploaded"); } catch { } }
    }
}
