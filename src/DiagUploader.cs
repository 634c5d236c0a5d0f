using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrasaRio.Services;

/// <summary>
/// Uploader for launcher diagnostics.
/// Scans the local logs/ folder for crash, hang and exception reports younger than
/// <see cref="FreshnessWindow"/> and POSTs them to a diagnostics server endpoint.
/// </summary>
public class DiagUploader
{
    public const string DefaultEndpoint = "https://diag.example/api/crashes.php";
    public const string DefaultToken = "YOUR_DIAG_TOKEN";
    public const long MaxFileSize = 10 * 1024 * 1024;

    public string Endpoint => _endpoint;
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _token;

    public DiagUploader(HttpClient http, string? endpoint = null, string? token = null)
    {
        _http = http;
        // Null or whitespace falls back to the default.
        _endpoint = string.IsNullOrWhiteSpace(endpoint) ? DefaultEndpoint : endpoint;
        _token    = string.IsNullOrWhiteSpace(token)    ? DefaultToken    : token;
    }

    // File extensions recognized at the end of a path segment.
    private const string FileExts =
        @"(?<=map\d{1,2}\.)bank|uogw|gwready|tmp\.want|dll|exe|pdb|cs|mul|uop|idx|def|txt|log|json|xml|cfg|ini|dmp|png|jpg|jpeg|bmp|gif|wav|mp3|ogg|ttf|zip|so|config|manifest|bat|cmd|ps1|lnk|dat|tmp|old|bak|xaml|html|htm|css|js|md|csv|sys|msi|cur|ico|enc|db|sqlite|lua|py";
    private static readonly TimeSpan FreshnessWindow = TimeSpan.FromDays(7);

    // Ordered: more specific prefixes first.
    private static readonly (Regex Re, string Type)[] FilePatterns = new (Regex, string)[]
    {
        (new Regex(@"^crash_bootstrap_.*\.txt$",        RegexOptions.IgnoreCase | RegexOptions.Compiled), "bootstrap"),
        (new Regex(@"^native_crash_bootstrap_.*\.(txt|dmp)$", RegexOptions.IgnoreCase | RegexOptions.Compiled), "bootstrap"),
        (new Regex(@"^orphan_bootstrap_.*\.txt$",       RegexOptions.IgnoreCase | RegexOptions.Compiled), "orphan"),
        (new Regex(@"^orphan_.*\.txt$",                 RegexOptions.IgnoreCase | RegexOptions.Compiled), "orphan"),
        (new Regex(@"^crash_cuo\.dll_.*\.txt$",         RegexOptions.IgnoreCase | RegexOptions.Compiled), "managed"),
        (new Regex(@"^native_crash_.*\.(txt|dmp)$",     RegexOptions.IgnoreCase | RegexOptions.Compiled), "native"),
        (new Regex(@"^hang_.*\.txt$",                   RegexOptions.IgnoreCase | RegexOptions.Compiled), "hang"),
        (new Regex(@"^task_exception_.*\.txt$",         RegexOptions.IgnoreCase | RegexOptions.Compiled), "task_exception"),
    };

    public List<DiagCandidate> ScanLogs(string logsDir)
    {
        var list = new List<DiagCandidate>();
        // A missing or empty path yields an empty list, not an exception.
        if (string.IsNullOrEmpty(logsDir) || !Directory.Exists(logsDir)) return list;
        var now = DateTime.Now;
        DirectoryInfo di;
        try { di = new DirectoryInfo(logsDir); }
        catch { return list; }

        foreach (var fi in di.EnumerateFiles())
        {
            // A file that throws, for example one removed after enumeration, is skipped on its own
            // without ending the scan.
            try
            {
                // Both times are local. A file exactly 7 days old is still included.
                if (now - fi.LastWriteTime > FreshnessWindow) continue;
                // Empty files are skipped, as are files over 10,485,760 bytes.
                if (fi.Length <= 0 || fi.Length > MaxFileSize) continue;
                // The markers themselves live in the same folder and must not be scanned.
                if (fi.Extension.Equals(".uploaded", StringComparison.OrdinalIgnoreCase)) continue;
                string marker = fi.FullName + ".uploaded";
                // The marker sits next to the report, for example "hang_1.txt.uploaded".
                if (File.Exists(marker)) continue;

                string? type = null;
                // First match wins. "native_crash_bootstrap_x.dmp" must hit "bootstrap" before the
                // broader "native_crash_" pattern.
                foreach (var (re, t) in FilePatterns)
                {
                    if (re.IsMatch(fi.Name)) { type = t; break; }
                }
                if (type == null) continue;
                list.Add(new DiagCandidate(fi.FullName, fi.Name, fi.Length, fi.LastWriteTime, type));
            }
            catch { /* skip */ }
        }
        // Newest first.
        list.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return list;
    }

    public Task<DiagUploadResult> UploadAsync(DiagCandidate candidate, DiagMetadata metadata, CancellationToken ct = default)
        => UploadToAsync(_endpoint, candidate, metadata, ct);

    private async Task<DiagUploadResult> UploadToAsync(string endpoint, DiagCandidate candidate,
        DiagMetadata metadata, CancellationToken ct)
    {
        try
        {
            using var content = new MultipartFormDataContent();

            // Text-report crashes get their embedded user paths anonymized before
            // upload; the local file on disk is never modified.
            HttpContent fileContent;
            // Only .txt, .log and .json are sanitized. A .dmp goes out as raw bytes.
            if (IsTextCrash(candidate.Name))
            {
                string text = await File.ReadAllTextAsync(candidate.Path, ct);
                string sanitized = SanitizeUserPaths(text);
                // GetBytes writes no BOM, whatever encoding ReadAllTextAsync detected.
                fileContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(sanitized));
                fileContent.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
            }
            else
            {
                var bytes = await File.ReadAllBytesAsync(candidate.Path, ct);
                fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            }
            content.Add(fileContent, "file", candidate.Name);
            content.Add(new StringContent(candidate.CrashType),       "crash_type");
            if (!string.IsNullOrEmpty(metadata.ClientVersion))
                content.Add(new StringContent(metadata.ClientVersion), "client_version");
            if (!string.IsNullOrEmpty(metadata.BootstrapVersion))
                content.Add(new StringContent(metadata.BootstrapVersion), "bootstrap_version");
            if (!string.IsNullOrEmpty(metadata.OsVersion))
                content.Add(new StringContent(metadata.OsVersion),        "os_version");
            if (!string.IsNullOrEmpty(metadata.Framework))
                content.Add(new StringContent(metadata.Framework),        "framework");
            if (!string.IsNullOrEmpty(metadata.MachineId))
                content.Add(new StringContent(metadata.MachineId),        "machine_id");
            if (!string.IsNullOrEmpty(metadata.AccountName))
                content.Add(new StringContent(metadata.AccountName),      "account_name");
            content.Add(new StringContent(metadata.Source ?? "launcher"), "source");
            content.Add(new StringContent(candidate.Name),                "original_name");

            var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Content = content;
            req.Headers.Add("X-Diag-Token", _token);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The caller's token and the 2-minute limit share one source. Both surface as
            // OperationCanceledException and are reported the same way.
            cts.CancelAfter(TimeSpan.FromMinutes(2));

            using var resp = await _http.SendAsync(req, cts.Token);
            // The body is read before the status check so a failure message can carry up to 200
            // characters of it.
            string body = await resp.Content.ReadAsStringAsync(cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                return DiagUploadResult.Failure($"HTTP {(int)resp.StatusCode}: {Truncate(body, 200)}");
            }

            // Mark local file as uploaded so it's not resent.
            try
            {
                // The marker is written only after a 2xx response. If writing it fails, the file
                // is offered again on the next scan.
                File.WriteAllText(candidate.Path + ".uploaded",
                    $"uploaded={DateTime.UtcNow:O}\nresponse={Truncate(body, 500)}\n");
            }
            catch { /* ignore */ }

            // Try to parse JSON envelope; gracefully handle non-JSON.
            try
            {
                // The marker is already written, so an unreadable reply still counts as success.
                // That covers non-JSON, a non-object root, a non-boolean "duplicate" or a
                // report_id beyond Int32, all of which throw here.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                bool dup = root.TryGetProperty("duplicate", out var d) && d.GetBoolean();
                int? reportId = root.TryGetProperty("report_id", out var r) && r.ValueKind == JsonValueKind.Number
                    ? r.GetInt32() : null;
                string? clusterHash = root.TryGetProperty("cluster_hash", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString() : null;
                return DiagUploadResult.Success(dup, reportId, clusterHash);
            }
            catch
            {
                return DiagUploadResult.Success(false, null, null);
            }
        }
        catch (OperationCanceledException)
        {
            return DiagUploadResult.Failure("cancelled or timeout");
        }
        catch (Exception ex)
        {
            // Read errors land here too. No marker is written, so the file stays a candidate.
            return DiagUploadResult.Failure(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Upload all candidates one-by-one, reporting progress.
    /// </summary>
    public async Task<DiagBatchResult> UploadAllAsync(
        IList<DiagCandidate> candidates,
        DiagMetadata metadata,
        IProgress<DiagBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        int ok = 0, dup = 0, failed = 0;
        var failures = new List<string>();
        for (int i = 0; i < candidates.Count; i++)
        {
            // Cancellation during an upload is counted as a failure. Only the check before the
            // next file throws.
            ct.ThrowIfCancellationRequested();
            var c = candidates[i];
            // The index is the number finished so far. The closing report passes Count with an
            // empty name.
            progress?.Report(new DiagBatchProgress(i, candidates.Count, c.Name));
            var res = await UploadAsync(c, metadata, ct);
            if (res.IsSuccess) { if (res.Duplicate) dup++; else ok++; }
            else { failed++; failures.Add($"{c.Name}: {res.Error}"); }
        }
        progress?.Report(new DiagBatchProgress(candidates.Count, candidates.Count, ""));
        return new DiagBatchResult(ok, dup, failed, failures);
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    private static bool IsTextCrash(string name)
    {
        string ext = Path.GetExtension(name).ToLowerInvariant();
        return ext == ".txt" || ext == ".log" || ext == ".json";
    }

    // --- Path / PII sanitization -------------------------------------------
    // Reports mention paths outside the launcher's own folder, so paths in a
    // report are anonymized before upload.

    // A path character that terminates a path segment.
    private static bool IsPathStop(char c) =>
        c is '\\' or '/' or ':' or '*' or '"' or '|' or ';' or '\r' or '\n' or '\t';

    // ", H:\" or "[I:\" starting a new path right after a previous one.
    private static bool NextPathStartsAt(string s, int i) =>
        i + 3 < s.Length && !char.IsLetterOrDigit(s[i]) && s[i] != '_' &&
        char.IsAsciiLetter(s[i + 1]) && s[i + 2] == ':' && (s[i + 3] == '\\' || s[i + 3] == '/');

    // First "unbalanced" closing mark of ' " ) ] — paths embedded in text
    // ("(C:\UO\logs\crash_(2024).txt)") must not absorb it. Returns
    // the index of the mark to cut at, or -1 when the segment ends naturally.
    private static int ClosingMarkIndex(string seg)
    {
        // A mark only counts when whitespace, punctuation or the end of the text follows it.
        foreach (Match m in ClosingMarkRegex.Matches(seg))
        {
            string before = seg.Substring(0, m.Index);
            char mark = seg[m.Index];
            bool unmatched = mark switch
            {
                ')' => !before.Contains('('),
                ']' => !before.Contains('['),
                _   => !before.Contains(mark), // quotes: opened earlier in the segment
            };
            if (unmatched) return m.Index;
        }
        return -1;
    }

    /// <summary>
    /// Anonymize folder names inside paths: folders that are neither on the
    /// known-safe list nor shaped like a version become &lt;DIR&gt;, while the
    /// drive/root and the file name at the end of a path are kept so uploaded
    /// logs still show which files the launcher was handling.
    /// </summary>
    public static string RedactPathFolders(string? s)
    {
        // Null comes back as null and empty as empty.
        if (string.IsNullOrEmpty(s)) return s!;
        var sb = new System.Text.StringBuilder(s.Length);
        int last = 0;

        // Example: "see C:\Games\ClassicUO\Data\Client.exe." becomes "see
        // C:\<DIR>\ClassicUO\Data\Client.exe."
        foreach (Match m in PathRootRegex.Matches(s))
        {
            // Skip anchors already consumed by a path we redacted.
            if (m.Index < last) continue;
            sb.Append(s, last, m.Index - last).Append(m.Value);
            int p = m.Index + m.Length;
            // A "\\" anchor already holds the separators, so the host segment has no separator in
            // front of it. extraBs also forces that segment to "<DIR>", even if its name is a file
            // name or a safe folder. Example: "\\srv\share\Logs\a.txt" becomes
            // "\\<DIR>\<DIR>\Logs\a.txt". The "\\?\UNC" anchor ends in "UNC", so the separator
            // after it is parsed normally.
            bool extraBs = m.Value[0] == '\\' && !m.Value.EndsWith("UNC");

            while (true)
            {
                // The path separator after the anchor (a doubled backslash counts
                // as one). Not expected for the first segment after a \\host
                // root, whose anchor already holds the separators.
                int sepStart = p;
                if (!extraBs)
                {
                    if (p < s.Length && s[p] == '/')
                        p++;
                    else if (p < s.Length && s[p] == '\\')
                    {
                        p++;
                        if (p < s.Length && s[p] == '\\') p++;
                    }
                    else
                        break;
                }
                string sepSeg = s.Substring(sepStart, p - sepStart);

                // The segment name: up to the next path stop or the start of
                // another path.
                int segStart = p;
                while (p < s.Length && !IsPathStop(s[p]) && !NextPathStartsAt(s, p)) p++;
                // Spaces are not path stops, so "Program Files" stays one segment. That is why the
                // flag, closing-mark and punctuation cuts below are needed to end a segment that
                // runs into prose.
                string raw = s.Substring(segStart, p - segStart);

                // No separator follows, so this is the last segment of the path. A ':', quote,
                // '|', ';' or line break also ends the path here.
                bool isLastSegment = p >= s.Length || (s[p] != '\\' && s[p] != '/');
                // "C:\ then" yields " then". It is treated as an empty final segment and p is
                // rewound, so the following text is copied unchanged after the root.
                if (raw.Length > 0 && char.IsWhiteSpace(raw[0]))
                {
                    p = segStart; raw = ""; isLastSegment = true;
                }
                // Non-final segments are cut only at module or data extensions, and only when
                // whitespace or a wrapping character follows. Example: in "C:\UO\Client.exe (from
                // \\srv)" the segment "Client.exe (from " ends the path at "Client.exe", and
                // "\\srv" is then handled as a new path.
                var bare = isLastSegment ? FileNameEndRegex.Match(raw) : StrongFileEndRegex.Match(raw);
                if (bare.Success && bare.Length < raw.Length &&
                    (isLastSegment || CutInsidePathRegex.IsMatch(raw.Substring(bare.Length))))
                {
                    raw = bare.Value;
                    p = segStart + bare.Length;
                    isLastSegment = true;
                }
                else if (isLastSegment)
                {
                    // Cut at the first unmatched closing mark of a path wrapped
                    // in "(...)", "[...]" or quotes.
                    int cut = ClosingMarkIndex(raw);
                    // Example: "Logs)." is cut to "Logs", because the ')' is followed by '.' and
                    // no '(' comes before it.
                    if (cut >= 0) { p = segStart + cut; raw = raw.Substring(0, cut); }
                    // Merged command lines ("...exe -settings C:\UO\file.txt"):
                    // a known ClassicUO/bootstrap flag marks where the command
                    // part begins — cut before it (the leading space stays).
                    var opt = CmdOptionRegex.Match(raw);
                    // Example: "UO -ip 1" is cut to "UO", and " -ip 1" is copied as plain text.
                    if (opt.Success) { p = segStart + opt.Index; raw = raw.Substring(0, opt.Index); }
                    // Trim dangling wrapping marks ("...1.4.4])" etc.) and sentence punctuation (". ", ",")
                    int ge = raw.Length;
                    while (ge > 0 && "')],;. ".IndexOf(raw[ge - 1]) >= 0) ge--;
                    if (ge < raw.Length) { p = segStart + ge; raw = raw.Substring(0, ge); }
                }
                // The separator is always written, so an empty segment leaves just the separator.
                sb.Append(sepSeg);

                // Order decides the result. A file name is kept only as the last segment, then
                // safe folders and versions are kept, and anything else becomes "<DIR>".
                if (raw.Length == 0) { /* root separator adjacent to a stop char */ }
                else if (isLastSegment && !extraBs && FileNameRegex.IsMatch(raw))
                    sb.Append(raw); // End-of-path file name (e.g. "C:\Data\Client.exe")
                else if (!extraBs && (SafeFolders.Contains(raw) || VersionSegmentRegex.IsMatch(raw)))
                    sb.Append(raw); // Known-generic Windows/.NET/version folders — not PII
                else
                    sb.Append("<DIR>"); // Unknown folders and host names

                extraBs = false;
                if (isLastSegment) break; // Last segment of the path: done
            }
            // Text after the cut point, such as a trimmed dot or a flag, is copied verbatim by the
            // next append.
            last = p;
        }
        sb.Append(s, last, s.Length - last);
        return sb.ToString();
    }

    /// <summary>
    /// Anonymize PII in a report's content before upload.
    /// </summary>
    public static string SanitizeUserPaths(string content)
    {
        // The steps run in order. The home prefix is replaced first so that PathRootRegex treats
        // "<USER_HOME>" as a root. Example: "C:\Users\someone\AppData\x.log" becomes
        // "<USER_HOME>\AppData\x.log".
        if (string.IsNullOrEmpty(content)) return content;

        // Redact user home directories: C:\Users\<username>\...
        content = UserHomeRegex.Replace(content, "<USER_HOME>");

        // Also redact the current OS username wherever it appears as a whole word;
        // very short names are skipped so generic words are not blindly replaced.
        string osUser = Environment.UserName;
        // This runs before path redaction. "<USER>" is in SafeFolders, so a replaced folder stays
        // "<USER>" instead of turning into "<DIR>".
        if (!string.IsNullOrEmpty(osUser) && osUser.Length >= 3)
        {
            try
            {
                // Regex.Escape makes the name literal. \b limits the match to word edges, and the
                // match ignores case.
                var userRe = new Regex(@"\b" + Regex.Escape(osUser) + @"\b", RegexOptions.IgnoreCase);
                content = userRe.Replace(content, "<USER>");
            }
            catch { /* invalid regex from weird username — skip */ }
        }

        // Machine identity + launcher's own player-identity fields.
        content = MachineNameAssignRegex.Replace(content, "MachineName=<MACHINE>");
        // Labels match only at line start, with optional indent. "$1 <REDACTED>" keeps the label
        // and adds one space: "Account:bob" becomes "Account: <REDACTED>".
        foreach (var re in PlayerFieldLines)
            content = re.Replace(content, "$1 <REDACTED>");
        content = LocalIpRegex.Replace(content, "localIp=<REDACTED>");
        // Group 1 keeps the flag and its spacing, and a quoted value is replaced whole. Example:
        // --pass "a b" becomes "--pass <REDACTED>".
        content = CmdLineSecretRegex.Replace(content, "$1<REDACTED>");

        // Unknown folder names in paths become <DIR>; roots and file names stay.
        content = RedactPathFolders(content);

        // Also scrub the bare machine name (often appears as identity tag).
        string machine = Environment.MachineName;
        // This runs after path redaction, so the inserted "<MACHINE>" is never rewritten to
        // "<DIR>". Names under 4 characters are left alone.
        if (!string.IsNullOrEmpty(machine) && machine.Length >= 4)
        {
            try
            {
                var mRe = new Regex(@"\b" + Regex.Escape(machine) + @"\b", RegexOptions.IgnoreCase);
                content = mRe.Replace(content, "<MACHINE>");
            }
            catch { }
        }
        return content;
    }

    // --- Sanitization regexes ------------------------------------------------
    // A drive-letter Users\<name> prefix. The name runs until a Windows
    // filename-forbidden character, a semicolon, a line ending, a command-line
    // option (" -x" / " --x") or the start of another drive path.
    private static readonly Regex UserHomeRegex = new Regex(
        @"[A-Za-z]:\\Users\\(?:(?![;\r\n]|\s-{1,2}[A-Za-z]|[\s,(=][A-Za-z]:[\\/])[^\\/""<>:|?*])+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Account-related command-line flags: keep the flag, replace the value
    // (a quoted value or the next non-space token).
    private static readonly Regex CmdLineSecretRegex = new Regex(
        @"(-{1,2}(?:password|password_enc|pass|pwd|username|lastcharactername|lastcharname)[ \t]+)(""[^""\r\n]*""|[^\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "MachineName=<value>" assignments.
    private static readonly Regex MachineNameAssignRegex = new Regex(
        @"MachineName\s*=\s*\S+",
        RegexOptions.Compiled);

    // Line-anchored identity fields: the label is kept, the rest of the line is replaced.
    private static readonly Regex[] PlayerFieldLines =
    {
        new Regex(@"(?m)^([ \t]*Account[ \t]*:)[^\r\n]*",   RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"(?m)^([ \t]*Shard[ \t]*:)[^\r\n]*",     RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"(?m)^([ \t]*Character[ \t]*:)[^\r\n]*", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"(?m)^([ \t]*username[ \t]*=)[^\r\n]*",  RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"(?m)^([ \t]*ip[ \t]*=)[^\r\n]*",        RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex(@"(?m)^([ \t]*uoDir[ \t]*=)[^\r\n]*",     RegexOptions.IgnoreCase | RegexOptions.Compiled),
    };

    // Absolute-path roots: a drive letter not glued to a preceding identifier,
    // the <USER_HOME> marker, the \\?\UNC long-path prefix, and network roots
    // (\\host\share). Each must be followed by a path separator or a name.
    private static readonly Regex PathRootRegex = new Regex(
        @"(?<![A-Za-z0-9_])[A-Za-z]:(?=[\\/])" +              // C:  D:
        @"|<USER_HOME>(?=[\\/])" +                            // <USER_HOME> from UserHomeRegex
        @"|\\\\\?\\UNC(?=\\)" +                              // \\?\UNC\server\share (long-path device name)
        @"|(?<![\\A-Za-z0-9_])\\{2,4}(?=[A-Za-z0-9_$.\-])",   // \\host\share
        RegexOptions.Compiled);

    // File name at the start of a segment, ending in a known extension and
    // followed by a delimiter, a trailing dot or the end. The first proper
    // extension terminates.
    private static readonly Regex FileNameEndRegex = new Regex(
        @"^.*?\.(?:" + FileExts + @")(?=[ )\],;'""]|\.(?:$|\s)|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Same, restricted to module / game data extensions; used for segments
    // that are followed by a path separator.
    private static readonly Regex StrongFileEndRegex = new Regex(
        @"^.*?\.(?:dll|exe|mul|uop|cs|pdb|idx|def)(?=[ )\],;'""]|\.(?:$|\s)|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A real file name ("Client.exe", "Data.uop", "map0.bank", "Misc.def").
    private static readonly Regex FileNameRegex = new Regex(
        @"\.(?:" + FileExts + @")$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // What may follow a segment once cut at its first known extension:
    // only whitespace, or a wrapping/delimiting character.
    private static readonly Regex CutInsidePathRegex = new Regex(
        @"^\s*$|^\s*[(\[,;'"")\]]",
        RegexOptions.Compiled);

    // Directory names that are safe to keep: Windows system, Program Files,
    // common Users\<user>\ subfolders, ClassicUO/UO installation folders,
    // well-known dev build folders, and app/framework layout — none of these
    // are PII, and keeping them makes reports useful for debugging.
    private static readonly HashSet<string> SafeFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Windows system & program roots
        "Windows","System32","SysWOW64","WinSxS","Program Files",
        "Program Files (x86)","ProgramData","Users","Public",
        // Users\<user>\ standard folders
        "AppData","Local","LocalLow","Roaming","Temp","Tmp","Microsoft",
        "Microsoft.NET","Framework","Framework64","assembly","GAC_MSIL",
        "GAC_64","GAC_32","NativeImages","dotnet","shared","host","fxr",
        "Microsoft.NETCore.App","Microsoft.WindowsDesktop.App",
        "Microsoft.AspNetCore.App","Desktop","Documents","Downloads","OneDrive",
        // Installs & apps (ClassicUO/UO + launcher + dev builds + .NET layout)
        "Dralezo","Golden World","Ultima Online Golden Classic","BrasaRio",
        "ClassicUO","Data","Plugins","Assistant","Client","Logs","Crashes",
        "Profiles","Razor","Scripts","Macros","Screenshots",
        "src","bin","obj","Release","Debug","x64","x86","win-x64",
        "net8.0","net8.0-windows","runtimes","lib","native",
        "ClassicUO.Client","ClassicUO.Utility","ClassicUO.Assets",
        "ClassicUO.Renderer","ClassicUO.IO","ClassicUO.Bootstrap",
        // Sanitize markers
        "<USER>","<MACHINE>","<USER_HOME>","<DIR>","<REDACTED>",
    };

    // Segments shaped like a version (15.0.0, 1.4.4, v2.1.0) stay intact.
    private static readonly Regex VersionSegmentRegex = new Regex(
        @"^v?\d+(\.\d+)+$",
        RegexOptions.Compiled);

    // Hex-encoded local IP values ("localIp=0x...").
    private static readonly Regex LocalIpRegex = new Regex(
        @"\blocalIp=0x[0-9A-Fa-f]+",
        RegexOptions.Compiled);

    // A closing ' " ) ] followed by whitespace, punctuation or the end of the text.
    private static readonly Regex ClosingMarkRegex = new Regex(@"['"")\]](?=\s|[.,;:!?]|$)", RegexOptions.Compiled);

    // ClassicUO / bootstrap command-line flags that never appear inside a
    // path: stop at the " -flag" so merged reports ("...exe -settings C:\UO\file.txt")
    // do not swallow the option and its following value into one enormous segment.
    private static readonly Regex CmdOptionRegex = new Regex(
        @" -{1,2}(?:settings|highdpi|username|password|password_enc|ip|port|filesoverride|" +
        @"uofilesoverride|ultimaonlinedirectory|uopath|profilespath|clientversion|lastcharactername|lastcharname|" +
        @"lastservernum|last_server_name|fps|debug|profiler|saveaccount|autologin|reconnect|reconnect_time|" +
        @"login_music|music|login_music_volume|music_volume|fixed_time_step|skiploginscreen|" +
        @"plugins|use_verdata|maps_layouts|encryption|force_driver|packetlog|language|no_server_ping)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

}
