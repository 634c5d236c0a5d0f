/*
 * Keeps a local game folder in step with a server-side file list. It reads the manifest from the
 * first distribution host that answers, hashes local files (helped by a cache) to find the ones
 * that differ, and downloads those with resume, retries and SHA-256 checks. Each download lands in
 * a temp file beside its target. Ordinary files are moved into place at once, while members of the
 * atomic sets are only staged and then installed together or held back as a whole. Failure details
 * carry fixed marks that later code parses back, so their wording and their parsing must change
 * together.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRio.Models;

namespace BrasaRio.Services;

/// <summary>
/// Downloads the GW1 client files from the distribution server.
/// Reads manifest.json which specifies base_url + file list with SHA-256 hashes.
/// Only downloads files whose local hash doesn't match the manifest.
/// </summary>
public class UpdateService
{
    /// <summary>The launcher's build identity, sent on every request.</summary>
    public static string UserAgent { get; } = BuildUserAgent();

    /// <summary>
    /// Uses the assembly version cut to three parts (0.0.0 when there is none), the OS major.minor
    /// and the OS bitness; version 1.2.3 on OS 10.0, 64-bit gives the launcher name followed by
    /// /1.2.3 (Windows NT 10.0; x64).
    /// </summary>
    private static string BuildUserAgent()
    {
        string v = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var os = Environment.OSVersion.Version;
        string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        return $"BrasaRio/{v} (Windows NT {os.Major}.{os.Minor}; {arch})";
    }

    /// <summary>The distribution hosts, in the order they are tried.</summary>
    internal static string[] DistHosts =
        ["http://dist.launcher.example:8085/", "http://203.0.113.10:8085/"];

    // The host that answered last; every later request tries it first. A value that is not one
    // of the listed hosts falls back to the first listed.
    private static volatile string s_activeHost = DistHosts[0];
    /// <summary>
    /// Each read checks the stored value against DistHosts, so a host dropped from or changed in
    /// that array can never stay selected; writes are stored unchecked.
    /// </summary>
    private static string _activeHost
    {
        get
        {
            // The volatile field is read once, so the membership test and the returned value
            // always refer to the same string even if another thread writes in between.
            string current = s_activeHost;
            return Array.Exists(DistHosts, h => string.Equals(h, current, StringComparison.OrdinalIgnoreCase))
                ? current
                : DistHosts[0];
        }
        set => s_activeHost = value;
    }

    public string ActiveHost => _activeHost;

    /// <summary>
    /// Returns the listed host that the url starts with (case-insensitively), or null for a null,
    /// empty or foreign url; since every listed host ends in a slash, the matched prefix always
    /// ends on a path boundary.
    /// </summary>
    private static string? MatchDistHost(string? url)
        => string.IsNullOrEmpty(url)
            ? null
            : Array.Find(DistHosts, h => url.StartsWith(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the URL is one of the service's own addresses.</summary>
    public static bool IsDistUrl(string? url) => MatchDistHost(url) != null;

    /// <summary>A url on one of the service's own addresses, rewritten to the host that is
    /// serving this session. Any other url is returned as it is.</summary>
    public string OnActiveHost(string url)
    {
        string? matched = MatchDistHost(url);
        // Swaps only the matched prefix: a url made of the second host followed by files/x, while
        // the first host is active, becomes the first host followed by files/x.
        return matched == null ? url : _activeHost + url[matched.Length..];
    }

    /// <summary>
    /// The active host goes first, then the remaining hosts in listed order without duplicates;
    /// with two hosts and the second one active, the order is second, then first.
    /// </summary>
    private List<string> HostOrder()
    {
        var order = new List<string> { _activeHost };
        foreach (string h in DistHosts)
            if (!order.Contains(h, StringComparer.OrdinalIgnoreCase))
                order.Add(h);
        return order;
    }

    /// <summary>Connect failure, name not resolving, timeout. Anything else is the service
    /// answering, which on a static host means the file is missing, and asking the next host
    /// about a missing file gets the same answer.</summary>
    private static bool IsNetworkFailure(Exception ex)
        => ex is HttpRequestException or OperationCanceledException;

    /// <summary>Reads one artifact from the first host that answers, remembering the answer.
    ///
    /// A body that does not pass whatever the caller requires counts as an answered question,
    /// not an outage. The host is remembered only for an answer the caller accepted, so a bad
    /// body cannot move everyone else.</summary>
    private async Task<T?> FromFirstHostAsync<T>(
        Func<string, CancellationToken, Task<T?>> read,
        TimeSpan timeoutPerHost) where T : class
    {
        // answered keeps the most telling error from a host that replied, network keeps the last
        // transport failure, and answeredEmpty records that some host replied with a null result.
        ExceptionDispatchInfo? answered = null;
        ExceptionDispatchInfo? network = null;
        bool answeredEmpty = false;

        // An exception from one host never ends the loop; a later host that returns an accepted
        // result still wins.
        foreach (string host in HostOrder())
        {
            try
            {
                // Each host gets its own timeout, and the token reaches only the read delegate, so
                // a slow first host cannot use up the second host's time.
                using var cts = new CancellationTokenSource(timeoutPerHost);
                T? result = await read(host, cts.Token);
                // A null result means the host answered with nothing usable; the next host is
                // still tried.
                if (result == null)
                {
                    answeredEmpty = true;
                    continue;
                }

                // The shared active host moves only here, after the caller's checks have passed,
                // so every later request from any instance tries this host first.
                _activeHost = host;
                return result;
            }
            catch (Exception ex)
            {
                var captured = ExceptionDispatchInfo.Capture(ex);
                // Only the latest transport failure is kept; it is thrown only when no host
                // answered at all.
                if (IsNetworkFailure(ex)) { network = captured; continue; }
                // An untrusted base URL from one host outranks any other answer.
                if (answered == null || ex is UntrustedBaseUrlException
                        && answered.SourceException is not UntrustedBaseUrlException)
                    answered = captured;
            }
        }

        // Precedence is: an answered error, then an empty answer (null), then a network failure.
        // For example, if the first host times out and the second serves an empty file list, the
        // InvalidDataException is thrown. Throw rethrows with the original stack trace.
        answered?.Throw();
        if (answeredEmpty) return null;
        network?.Throw();
        return null;
    }

    /// <summary>The launcher's own update record, read from the first host that answers.</summary>
    public Task<JsonNode?> FetchLauncherUpdateAsync(TimeSpan timeoutPerHost)
        => FromFirstHostAsync(async (host, ct) =>
        {
            // Parsing a body that is the JSON literal null gives a null node, which counts as an
            // empty answer rather than an error.
            var node = JsonNode.Parse(await _http.GetStringAsync(host + LauncherUpdatePath, ct));
            if (node == null) return null;
            string? version = node["version"]?.GetValue<string>();
            // A record without a non-empty version is an answered error, so it is ranked above any
            // outage on the other host.
            if (version == null || version.Length == 0)
                throw new InvalidDataException($"{LauncherUpdatePath} has no version");
            return node;
        }, timeoutPerHost);

    /// <summary>
    /// Paths that belong to no set give null, and such files are committed as soon as they are
    /// verified.
    /// </summary>
    private static AtomicGroup? GroupOf(string path)
        => Array.Find(AtomicGroups, g => g.Contains(path));

    /// <summary>How a note names the other files installed without a file, read back out of a
    /// failure's detail; the wording lives here and in InstallNoteAt, next to each other.</summary>
    internal const string FirstInstallMark = "; first install - ";
    /// <summary>
    /// This second mark is used when the set was already on disk; InstallNoteAt looks for the
    /// first-install mark before this one.
    /// </summary>
    internal const string InstalledWithoutMark = "; installed without it - ";

    /// <summary>
    /// With installed 2 and firstInstall true, this gives the first-install mark followed by "2
    /// other file(s) of its set were installed without it".
    /// </summary>
    private static string InstallNote(int installed, bool firstInstall)
        => firstInstall
            ? $"{FirstInstallMark}{installed} other file(s) of its set were installed without it"
            : $"{InstalledWithoutMark}{installed} other file(s) of its set";

    /// <summary>
    /// Returns where the mark starts in detail, or -1 when neither mark is there. The digits right
    /// after the mark are parsed into installed: "x; installed without it - 3 other file(s)" gives
    /// 3 and firstInstall false. If there are no digits, or the number overflows, TryParse fails
    /// and installed is 0.
    /// </summary>
    private static int InstallNoteAt(string detail, out bool firstInstall, out int installed)
    {
        string note = FirstInstallMark;
        int at = detail.IndexOf(note, StringComparison.Ordinal);
        if (at < 0)
        {
            note = InstalledWithoutMark;
            at = detail.IndexOf(note, StringComparison.Ordinal);
        }
        // firstInstall is true only when the first-install mark was the one found.
        firstInstall = at >= 0 && note == FirstInstallMark;
        installed = 0;
        if (at < 0) return -1;
        int digits = 0;
        while (at + note.Length + digits < detail.Length
               && char.IsAsciiDigit(detail[at + note.Length + digits]))
            digits++;
        int.TryParse(detail.AsSpan(at + note.Length, digits), out installed);
        return at;
    }

    /// <summary>What one member of an atomic group says about itself on this machine. A missing
    /// file is absent; a file that cannot be looked at, or one the manifest still lists, is
    /// behind; anything else there is current.</summary>
    private OnDisk MemberOnDisk(string member, List<FileEntry> files)
    {
        try
        {
            // GetAttributes serves only as a probe that tells a missing file apart from one that
            // cannot be examined; a directory at the path counts as present.
            File.GetAttributes(SafeLocalPath(member));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return OnDisk.Absent;
        }
        catch
        {
            // Any other error, including a path that SafeLocalPath rejects, makes the member count
            // as behind.
            return OnDisk.Behind;
        }

        // A member the manifest no longer offers is not being checked against anything.
        return files.Any(f => string.Equals(EntryKey(f.Path), member, StringComparison.OrdinalIgnoreCase))
            ? OnDisk.Behind
            : OnDisk.Current;
    }

    /// <summary>Whether a set whose download partly failed may still be installed: either
    /// nothing of it that is behind would be left untouched, or a core member is absent so the
    /// set cannot run as it is anyway.</summary>
    private bool NothingOnDiskToKeep(
        AtomicGroup group, List<FileEntry> files, List<DownloadResult> staged)
    {
        // anyPresent records that some behind member has a staged replacement; core turns false
        // once a core member is found absent.
        bool anyPresent = false;
        bool core = true;
        foreach (string member in group.Members)
        {
            OnDisk state = MemberOnDisk(member, files);
            // An absent core member means the set cannot run as it stands, so installing what was
            // staged cannot make things worse.
            if (state == OnDisk.Absent && group.IsCore(member)) core = false;
            if (state != OnDisk.Behind) continue;
            // Keys are compared in forward-slash form, as the member names are written.
            if (!staged.Any(r => string.Equals(EntryKey(r.Entry.Path), member, StringComparison.OrdinalIgnoreCase)))
                // A member behind with nothing downloaded for it keeps the set as it is.
                return false;
            anyPresent = true;
        }

        // Example: map0.mul is behind and staged, the other members are current, and none is
        // absent, so anyPresent is true and core is true, and the result is false (keep the set).
        // If no member is behind, the result is always true.
        return !anyPresent || !core;
    }

    /// <summary>
    /// During a download run, every event passes the same UpdateProgress instance. Events are
    /// raised from worker tasks, outside the lock, so another worker may change the object while a
    /// handler reads it.
    /// </summary>
    public event Action<UpdateProgress>? ProgressChanged;

    /// <summary>
    /// One client serves the manifest, the launcher record and every file. The 30-minute limit
    /// covers a whole request, while stalled reads are cut off separately by IdleReadTimeoutSec.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _clientDir;

    /// <summary>
    /// Bytes received since the last speed sample; it resets whenever a new speed is computed.
    /// </summary>
    private long _speedBytesAccumulator;
    private double _currentSpeed;
    /// <summary>
    /// Bytes counted across the run, including whole sizes of files reused without downloading.
    /// </summary>
    private long _totalDownloaded;
    /// <summary>
    /// Files committed directly; staged set members are not counted here.
    /// </summary>
    private int _completedFiles;
    /// <summary>
    /// Files that reached any end (installed, staged or failed); drives the "n/m" numbers in the
    /// status.
    /// </summary>
    private int _finishedFiles;
    /// <summary>
    /// Number of set installs in progress, changed only with Interlocked and read by
    /// InstallingGroup.
    /// </summary>
    private int _installingGroup;
    private DateTime _speedLastSample = DateTime.UtcNow;
    /// <summary>
    /// Guards the counters above, which parallel downloads update.
    /// </summary>
    private readonly object _progressLock = new();

    /// <summary>
    /// A single read that delivers no bytes for this many seconds is cancelled and treated as a
    /// network error.
    /// </summary>
    private const int IdleReadTimeoutSec = 30;
    /// <summary>
    /// A file is given up after 12 attempts in a row without progress, or 60 attempts in all,
    /// whichever comes first.
    /// </summary>
    private const int MaxStalledAttempts = 12;
    private const int MaxTotalAttempts = 60;

    public UpdateService(string clientDir)
    {
        _clientDir = clientDir;
        // The normalised form always ends in exactly one separator, so the prefix test in
        // SafeLocalPath rejects a sibling such as C:\game2 when the folder is C:\game.
        _clientDirNormalized = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar)
                               + Path.DirectorySeparatorChar;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        ApplyIdentity(_http);
        _hashCache = HashCache.Load(clientDir);
    }

    /// <summary>Announces the launcher on every request an HttpClient makes.</summary>
    public static void ApplyIdentity(HttpClient http)
    {
        // ParseAdd throws on a value it cannot parse; the request then goes without the agent
        // header.
        try { http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent); }
        catch { /* identity is a nicety, never stand in the way of a fetch */ }
    }

    /// <summary>
    /// Exposes the same client, with its agent header and timeout, to other code.
    /// </summary>
    public HttpClient Http => _http;

    private const string ManifestPath = "manifest.json";
    public const string LauncherUpdatePath = "launcher_update.json";
    private readonly string _clientDirNormalized;
    private readonly HashCache _hashCache;
    /// <summary>
    /// Enforced by the semaphore in DownloadFilesAsync.
    /// </summary>
    private const int MaxParallelDownloads = 3;

    /// <summary>The ClassicUO trio. The executable, its library and the assistant must come
    /// from one build, so they are installed together or not at all.</summary>
    private static readonly string[] ClientTriple =
        ["ClassicUO.exe", "cuo.dll", "Data/Plugins/Assistant/Razor.exe"];

    /// <summary>The map files, which must all come from one publish.</summary>
    private static readonly string[] MapSet =
        ["map0.mul", "statics0.mul", "staidx0.mul", "map0.bank", "gwterrain.uogw"];

    /// <summary>Sets that have to be replaced whole or not at all, because the game only works
    /// from one build of them. <c>Core</c> names the members the set cannot run without.</summary>
    private sealed class AtomicGroup
    {
        public AtomicGroup(string[] members, string[] core, string why)
        {
            Members = members;
            Core = core;
            Why = why;
        }

        public string[] Members { get; }
        public string[] Core { get; }
        public string Why { get; }

        /// <summary>
        /// Exact name match, ignoring case; the member must already be in forward-slash form.
        /// </summary>
        public bool IsCore(string member)
            => Array.Exists(Core, c => string.Equals(c, member, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only the incoming path has its backslashes turned into slashes, so members must be
        /// written with forward slashes; a backslash path to the assistant still matches its
        /// member.
        /// </summary>
        public bool Contains(string path)
            => Array.Exists(Members, t => string.Equals(t, path.Replace('\\', '/'),
                                                        StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each entry lists the members, the core members and the reason quoted in held-back reports.
    /// In the map set, only three of the five files are core, so a missing bank or terrain file
    /// alone does not make the set unrunnable.
    /// </summary>
    private static readonly AtomicGroup[] AtomicGroups =
    [
        new(ClientTriple, ["ClassicUO.exe", "cuo.dll"],
            "ClassicUO.exe / cuo.dll / Razor.exe must match each other"),
        new(MapSet, ["map0.mul", "statics0.mul", "staidx0.mul"],
            "map0.mul / statics0.mul / staidx0.mul / map0.bank / gwterrain.uogw must come from one publish"),
    ];

    /// <summary>A file that could not be replaced for lack of rights.
    /// Kept apart from a failed transfer so the report can say what to do.</summary>
    public const string NoPermissionDetail = "no permission to replace this file";
    /// <summary>
    /// Opening of the folder-in-the-way report; HasOwnAdvice and FolderInTheWayName both recognise
    /// a report by it.
    /// </summary>
    public const string FolderInTheWayDetail = "a folder is in the way";
    /// <summary>
    /// FolderInTheWayName uses this ending to find where the file name stops.
    /// </summary>
    const string FolderInTheWayEnd = " - delete or rename it";

    /// <summary>The opening of the report a failed move gives when nothing more specific is
    /// known; the committing method recognises its own reports by it.</summary>
    const string CopyNotMoved = "the downloaded copy could not be moved";

    /// <summary>The report for a folder standing where a file has to go.</summary>
    private static string FolderInTheWay(string path)
        => $"{FolderInTheWayDetail}: {Path.GetFileName(path)}{FolderInTheWayEnd}";

    /// <summary>The file name a <see cref="FolderInTheWay"/> report names, read back out of
    /// the detail, or null when the detail is not such a report.</summary>
    internal static string? FolderInTheWayName(string detail)
    {
        // "a folder is in the way: cuo.dll - delete or rename it" gives cuo.dll.
        const string prefix = FolderInTheWayDetail + ": ";
        if (!detail.StartsWith(prefix, StringComparison.Ordinal)) return null;
        // The search starts after the prefix and takes the first ending found, so a name that
        // itself contains the ending is cut there.
        int end = detail.IndexOf(FolderInTheWayEnd, prefix.Length, StringComparison.Ordinal);
        // An ending found directly after the prefix means an empty name, and gives null.
        if (end <= prefix.Length) return null;
        return detail.Substring(prefix.Length, end - prefix.Length);
    }

    /// <summary>Whether a manifest path names a client file: not one of the updater's working
    /// names, no empty segment between others, no segment ending in a dot or space, and no
    /// drive, stream or 8.3 short name in any segment.</summary>
    internal static bool IsClientEntry(string path)
    {
        // Names ending in .tmp, .tmp.want or the ready suffix are never client files, so
        // GetOutdatedFilesAsync skips them instead of downloading over a temp.
        if (string.IsNullOrEmpty(path) || IsWorkingFileName(path)) return false;
        // first and last mark the outer non-empty segments; leading and trailing empties, as in
        // /a/b, are allowed.
        string[] parts = path.Split('/', '\\');
        int first = Array.FindIndex(parts, s => s.Length > 0);
        int last = Array.FindLastIndex(parts, s => s.Length > 0);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            if (part.Length == 0)
            {
                // An inner empty segment is "\\host" or "C:\\": a network or drive directory,
                // not a client directory.
                if (i > first && i < last) return false;
                continue;
            }
            // Windows drops a trailing dot or space from a name, so cuo.dll. would refer to the
            // same file as cuo.dll.
            if (part.EndsWith('.') || part.EndsWith(' '))
                return false;
            // A drive letter or stream name, and an 8.3 short name.
            if (part.Contains(':') || System.Text.RegularExpressions.Regex.IsMatch(part, @"~\d"))
                return false;
        }
        return true;
    }

    /// <summary>A one-line reason for a manifest path that is not a plain path in the game
    /// folder, in the terms a report speaks, or null when it is one.</summary>
    internal static string? WhyNotAPath(string path)
    {
        // Segments are checked left to right, and the first reason found is the one returned.
        string[] parts = path.Split('/', '\\');
        int first = Array.FindIndex(parts, s => s.Length > 0);
        int last = Array.FindLastIndex(parts, s => s.Length > 0);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Dot segments would climb out of or stay in a folder, and ? is a wildcard, so none of
            // them names a plain file.
            if (part is "." or ".." or "?")
                return $"Not a plain path in the game folder ('{part}' in it): {path}";
            // A leftover under a name the updater writes under is not a directory of the
            // player's, and one created as one would outlive the name it shadows.
            if (i < last && part.Length > 0 && IsWorkingFileName(part))
                return "Not a plain path in the game folder (a working name of the launcher, " +
                       $"'{part}', as a folder): {path}";
            // A drive is only looked for in the first non-empty segment, as in C:/x; later colons
            // are caught by IsClientEntry.
            if (i == first && part.Length >= 2 && part[1] == ':' && char.IsAsciiLetter(part[0]))
                return $"Not a plain path in the game folder (a drive): {path}";
            // A device name is a file whatever folder it is in, and one written with a trailing
            // dot or space is the same device with that part dropped.
            int dot = part.IndexOf('.');
            if (IsDeviceName((dot < 0 ? part : part[..dot]).TrimEnd(' ')))
                return $"Windows device name, not a file: {path}";
        }
        return null;
    }

    // Windows reserves these device names even with an extension, a trailing dot or a
    // trailing space.
    private static bool IsDeviceName(string name)
        => name.Equals("CON", StringComparison.OrdinalIgnoreCase)
           || name.Equals("PRN", StringComparison.OrdinalIgnoreCase)
           || name.Equals("AUX", StringComparison.OrdinalIgnoreCase)
           || name.Equals("NUL", StringComparison.OrdinalIgnoreCase)
           || name.Equals("CONIN$", StringComparison.OrdinalIgnoreCase)
           || name.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase)
           || (name.Length == 4 && (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                                    || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && "123456789\u00b9\u00b2\u00b3".Contains(name[3]));

    /// <summary>The canonical form of a manifest path, with forward slashes; keys are compared
    /// case-insensitively.</summary>
    private static string EntryKey(string path) => path.Replace('\\', '/');

    /// <summary>A name the updater itself writes under.</summary>
    internal static bool IsWorkingFileName(string path)
        => path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".tmp.want", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(ReadySuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A staged set member waits under its target name plus this suffix, in the target's folder,
    /// until the whole set moves into place.
    /// </summary>
    const string ReadySuffix = ".gwready";
    /// <summary>
    /// A small file beside a temp whose text is the hash that the temp's bytes were started for;
    /// only a matching marker allows a resume.
    /// </summary>
    const string WantSuffix = ".want";

    /// <summary>
    /// Rejects paths that resolve outside the client folder, comparing case-insensitively: ../x
    /// fails, and so does an absolute path, because Path.Combine then returns the second path
    /// unchanged.
    /// </summary>
    private string SafeLocalPath(string entryPath)
    {
        // A trailing separator would make the resolved path a directory, not a file.
        if (entryPath.EndsWith('/') || entryPath.EndsWith('\\'))
            throw new InvalidOperationException("Not a file name (ends with a separator): " + entryPath);
        string full = Path.GetFullPath(Path.Combine(_clientDir, entryPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(_clientDirNormalized, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path traversal blocked: " + entryPath);
        return full;
    }

    /// <summary>
    /// The base URL must start with one of the listed hosts. If not, the exception is thrown:
    /// FromFirstHostAsync ranks it above other answered errors, and TryFetchManifestAsync lets it
    /// through.
    /// </summary>
    private static void ValidateBaseUrl(string? baseUrl)
    {
        if (!IsDistUrl(baseUrl))
            throw new UntrustedBaseUrlException(baseUrl);
    }

    /// <summary>
    /// Each host gets ten seconds.
    /// </summary>
    public Task<UpdateManifest?> FetchManifestAsync()
        => FromFirstHostAsync(async (host, ct) =>
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await _http.GetStringAsync(host + ManifestPath, ct));
            // A body that is the JSON literal null deserialises to null and counts as an empty
            // answer.
            if (manifest == null) return null;
            if (manifest.Files == null || manifest.Files.Count == 0)
                throw new InvalidDataException("The file list on the server is empty");
            // The check runs before the manifest is accepted, so a manifest pointing elsewhere
            // never becomes the active host's answer.
            ValidateBaseUrl(manifest.BaseUrl);
            return manifest;
        }, TimeSpan.FromSeconds(10));

    /// <summary>
    /// Outages, empty answers and malformed bodies all become null; only an untrusted base URL
    /// escapes as an exception.
    /// </summary>
    public async Task<UpdateManifest?> TryFetchManifestAsync()
    {
        try
        {
            return await FetchManifestAsync();
        }
        catch (UntrustedBaseUrlException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the entries whose local copy is missing, unreadable or hashed differently. A path
    /// that is not a plain game-folder path throws for the whole list, working names are skipped,
    /// and duplicate paths keep their first entry.
    /// </summary>
    public async Task<List<FileEntry>> GetOutdatedFilesAsync(UpdateManifest manifest, bool forceFullHash = false)
    {
        ValidateBaseUrl(manifest.BaseUrl);
        var outdated = new List<FileEntry>();
        int total = manifest.Files.Count;
        // The hash cache can demand a periodic full pass, which then hashes every file as if
        // forced.
        if (!forceFullHash && _hashCache.NeedsPeriodicFullVerify())
            forceFullHash = true;
        // The original choice is kept so that a completed full pass is recorded by MarkFullVerify
        // only when every file was hashed.
        bool fullPass = forceFullHash;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < total; i++)
        {
            FileEntry entry = manifest.Files[i];
            // Keys are compared case-insensitively in forward-slash form, so a\b and A/B count as
            // the same entry.
            if (!seen.Add(EntryKey(entry.Path))) continue;
            string? why = WhyNotAPath(entry.Path);
            if (why != null) throw new InvalidOperationException(why);
            if (!IsClientEntry(entry.Path)) continue;

            string localPath = SafeLocalPath(entry.Path);
            // The byte fields carry file counts here, so a bar driven by bytes shows how far the
            // check has got.
            ProgressChanged?.Invoke(new UpdateProgress
            {
                Status = $"Checking {i + 1}/{total}: {Path.GetFileName(entry.Path)}",
                TotalFiles = total,
                CompletedFiles = i,
                TotalBytes = total,
                TotalBytesDownloaded = i,
            });

            var info = new FileInfo(localPath);
            if (!info.Exists)
            {
                _hashCache.Remove(entry.Path);
                outdated.Add(entry);
                continue;
            }

            // The cache answers only for the same size and last-write time; a forced pass skips it
            // and rehashes.
            string? hash = forceFullHash ? null : _hashCache.Get(entry.Path, info.Length, info.LastWriteTimeUtc);
            if (hash == null)
            {
                // A file that cannot be hashed is treated as outdated, and its cache entry is
                // removed.
                try
                {
                    hash = await HashService.ComputeSha256Async(localPath);
                    _hashCache.Set(entry.Path, info.Length, info.LastWriteTimeUtc, hash);
                }
                catch
                {
                    _hashCache.Remove(entry.Path);
                    outdated.Add(entry);
                    continue;
                }
            }

            // A matching file has nothing pending, so any leftover temp, marker or ready copy
            // beside it is deleted.
            if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                outdated.Add(entry);
            else
                DropKept(localPath);

            // The cache is saved at i = 49, 99, 149 and so on, so an interrupted check keeps most
            // of its hashing.
            if (i % 50 == 49)
                _hashCache.Save();
        }

        // Kept copies of set members the manifest no longer lists are of no further use.
        foreach (AtomicGroup group in AtomicGroups)
        {
            foreach (string member in group.Members)
            {
                // seen holds forward-slash keys, and the member names use the same form.
                if (seen.Contains(member)) continue;
                try
                {
                    // Errors are ignored; a kept copy that cannot be deleted stays for a later
                    // run.
                    DropKept(SafeLocalPath(member));
                }
                catch
                {
                }
            }
        }

        // Saving happens after the marking, so the record of the full pass is written to disk.
        if (fullPass)
            _hashCache.MarkFullVerify();
        _hashCache.Save();
        return outdated;
    }

    /// <summary>
    /// Downloads the given entries, commits ordinary files directly and installs or holds back each
    /// atomic set, returning one outcome with the count and the failures.
    /// </summary>
    public async Task<UpdateOutcome> DownloadFilesAsync(UpdateManifest manifest, List<FileEntry> files)
    {
        ValidateBaseUrl(manifest.BaseUrl);
        var outcome = new UpdateOutcome { Requested = files.Count };
        // An empty list returns Requested 0 without raising any progress event.
        if (files.Count == 0) return outcome;

        // Total bytes come from the sizes listed in the manifest, not from the server's responses.
        long totalBytes = files.Sum(f => f.Size);
        // These counters belong to the instance, so two runs at once on one instance would mix
        // their numbers.
        _totalDownloaded = 0;
        _completedFiles = 0;
        _finishedFiles = 0;
        _speedBytesAccumulator = 0;
        _speedLastSample = DateTime.UtcNow;
        _currentSpeed = 0;

        var progress = new UpdateProgress
        {
            TotalFiles = files.Count,
            TotalBytes = totalBytes,
            Status = $"Updating 0/{files.Count} files...",
        };

        // The loop waits for a free slot before starting each task, and each task releases its
        // slot when done, so at most three files download at once, started in list order.
        var semaphore = new SemaphoreSlim(MaxParallelDownloads);
        var tasks = new List<Task<DownloadResult>>();
        foreach (FileEntry entry in files)
        {
            await semaphore.WaitAsync();
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    // Set members are only staged: the verified temp is left in place for the
                    // group step below.
                    return await DownloadSingleFileAsync(manifest, entry, progress, GroupOf(entry.Path) != null);
                }
                finally
                {
                    semaphore.Release();
                }
            }));
        }
        DownloadResult[] results = await Task.WhenAll(tasks);

        // Members of a set are only staged; each set is installed whole here, or held back.
        var firstInstallFailed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (AtomicGroup group in AtomicGroups)
        {
            List<DownloadResult> staged = results
                .Where(r => r.StagedPath != null && group.Contains(r.Entry.Path))
                .ToList();
            bool anyFailed = results.Any(r => r.Failure != null && group.Contains(r.Entry.Path));
            // A core member counts as ready when a new copy was staged, or when the one on disk is
            // current.
            bool coreReady = group.Core.All(c =>
                staged.Any(r => string.Equals(EntryKey(r.Entry.Path), c, StringComparison.OrdinalIgnoreCase))
                || MemberOnDisk(c, files) == OnDisk.Current);

            // Partial install: with one member failed, the others are still installed when every
            // core member is ready and nothing behind would be left without its replacement.
            // Example: gwterrain.uogw fails while the three core map files are staged; the staged
            // files go in.
            if (anyFailed && coreReady && NothingOnDiskToKeep(group, files, staged))
            {
                // Computed before the commit, while the disk still shows the set as it was.
                bool firstInstall = group.Members.All(m => MemberOnDisk(m, files) == OnDisk.Absent);
                int before = outcome.Succeeded;
                await CommitGroupTogetherAsync(group, staged, outcome);
                // A note is added only when the commit installed something; if 4 files went in,
                // each failed member's detail gains "... 4 other file(s) ...".
                if (outcome.Succeeded > before)
                {
                    foreach (DownloadResult r in results)
                        if (r.Failure != null && group.Contains(r.Entry.Path))
                            firstInstallFailed[EntryKey(r.Entry.Path)] = InstallNote(outcome.Succeeded - before, firstInstall);
                }
            }
            else if (anyFailed)
            {
                // Held-back copies stay under their temp names, so a later run can reuse them when
                // their hash still matches.
                foreach (DownloadResult r in staged)
                {
                    outcome.Failures.Add(new UpdateFailure
                    {
                        Entry = r.Entry,
                        Kind = UpdateFailureKind.HeldBack,
                        Detail = "not installed: another file of its set failed, and " + group.Why,
                    });
                }
            }
            else if (staged.Count > 0)
            {
                // No member failed, so every staged file is installed together.
                await CommitGroupTogetherAsync(group, staged, outcome);
            }
        }

        // Staged results carry no failure and are not counted here; the commit step already
        // counted those that went in.
        foreach (DownloadResult r in results)
        {
            if (r.Failure != null && firstInstallFailed.TryGetValue(EntryKey(r.Entry.Path), out string? note))
            {
                outcome.Failures.Add(new UpdateFailure
                {
                    Entry = r.Failure.Entry,
                    Kind = r.Failure.Kind,
                    ActualHash = r.Failure.ActualHash,
                    Detail = r.Failure.Detail + note,
                });
            }
            else if (r.Failure != null)
            {
                outcome.Failures.Add(r.Failure);
            }
            else if (r.StagedPath == null)
            {
                outcome.Succeeded++;
            }
        }

        // Final progress event; on success the status reads "Ready to play".
        progress.CompletedFiles = outcome.Succeeded;
        progress.TotalBytesDownloaded = totalBytes;
        progress.CurrentFile = "";
        progress.SpeedBytesPerSec = 0;
        progress.EstimatedTimeRemaining = TimeSpan.Zero;
        progress.Status = outcome.AllOk
            ? "Ready to play"
            : $"Updated {outcome.Succeeded} of {outcome.Requested} files";
        ProgressChanged?.Invoke(progress);
        // Saves the hashes that commits recorded.
        _hashCache.Save();
        return outcome;
    }

    /// <summary>
    /// Runs one download pass, then retries checksum mismatches against a re-read list. An
    /// InvalidOperationException from the retry (an unplain path in the new list, or an untrusted
    /// base URL, which derives from it) becomes a failure filed under the manifest's own name. Any
    /// other error keeps the first outcome unchanged.
    /// </summary>
    public async Task<UpdateOutcome> UpdateAsync(UpdateManifest manifest, List<FileEntry> files, Action<string>? status = null)
    {
        UpdateOutcome outcome = await DownloadFilesAsync(manifest, files);
        try
        {
            return await RetryAgainstFreshManifestAsync(manifest, files, outcome, status);
        }
        catch (InvalidOperationException ex)
        {
            outcome.Failures.Add(new UpdateFailure
            {
                Entry = new FileEntry { Path = ManifestPath },
                Kind = UpdateFailureKind.NotFound,
                Detail = "the re-read file list was rejected: " + ex.Message,
            });
            return outcome;
        }
        catch
        {
            return outcome;
        }
    }

    /// <summary>After checksum mismatches, re-reads the file list and retries the files (and
    /// their sets) that were republished meanwhile, merging both outcomes into one.</summary>
    private async Task<UpdateOutcome> RetryAgainstFreshManifestAsync(
        UpdateManifest original, List<FileEntry> requested, UpdateOutcome outcome, Action<string>? status)
    {
        // Compares two manifest paths as keys: slashes are unified and case is ignored.
        static bool Same(string a, string b)
            => string.Equals(EntryKey(a), EntryKey(b), StringComparison.OrdinalIgnoreCase);

        List<UpdateFailure> mismatched = outcome.Failures
            .Where(f => f.Kind == UpdateFailureKind.HashMismatch)
            .ToList();
        if (mismatched.Count == 0) return outcome;

        status?.Invoke("Checksum mismatch — re-reading the file list...");
        // An outage gives null and keeps the first outcome; an untrusted base URL throws on to
        // UpdateAsync.
        UpdateManifest? fresh = await TryFetchManifestAsync();
        if (fresh == null) return outcome;
        ValidateBaseUrl(fresh.BaseUrl);

        // Only client entries are indexed, one per key, the first one winning; any unplain path in
        // the new list throws.
        var byPath = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry entry in fresh.Files)
        {
            string? why = WhyNotAPath(entry.Path);
            if (why != null) throw new InvalidOperationException(why);
            if (IsClientEntry(entry.Path))
                byPath.TryAdd(EntryKey(entry.Path), entry);
        }

        var retry = new List<FileEntry>();
        // Only a file whose listed hash has changed since the failure is retried; one listed with
        // the same hash stays failed.
        foreach (UpdateFailure failure in mismatched)
        {
            if (byPath.TryGetValue(EntryKey(failure.Entry.Path), out FileEntry? newer)
                && !string.Equals(newer.Sha256, failure.Entry.Sha256, StringComparison.OrdinalIgnoreCase))
                retry.Add(newer);
        }
        if (retry.Count == 0) return outcome;

        // A retried member takes the rest of its set along unless they already match.
        int extra = 0;
        // Holds failed members that need no retry any more, because they now match or are no
        // longer listed.
        var nowCurrent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (AtomicGroup group in AtomicGroups)
        {
            if (!retry.Any(r => group.Contains(r.Path))) continue;
            foreach (string member in group.Members)
            {
                if (retry.Any(r => Same(r.Path, member))) continue;

                // A failed member that the new list no longer offers counts as current, and its
                // kept copies are deleted.
                if (!byPath.TryGetValue(EntryKey(member), out FileEntry? entry))
                {
                    if (outcome.Failures.Any(f => Same(f.Entry.Path, member)))
                    {
                        nowCurrent.Add(member);
                        try
                        {
                            DropKept(SafeLocalPath(member));
                        }
                        catch
                        {
                        }
                    }
                    continue;
                }

                bool matches;
                // Any hashing or path error counts as a mismatch, so the member is retried.
                try
                {
                    string local = SafeLocalPath(entry.Path);
                    matches = File.Exists(local)
                              && string.Equals(await HashService.ComputeSha256Async(local), entry.Sha256,
                                               StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    matches = false;
                }

                // A member that failed or was held back, but whose local copy matches the new
                // list, is counted as now current.
                if (matches && outcome.Failures.Any(f => Same(f.Entry.Path, entry.Path)))
                {
                    nowCurrent.Add(EntryKey(entry.Path));
                    try
                    {
                        DropKept(SafeLocalPath(entry.Path));
                    }
                    catch
                    {
                    }
                }

                // A member that does not match goes into the retry with the rest of its set.
                if (!matches)
                {
                    retry.Add(entry);
                    if (!requested.Any(f => Same(f.Path, entry.Path)))
                        extra++;
                }
            }
        }

        status?.Invoke($"File list changed — retrying {retry.Count} file(s)...");
        // The second pass uses the fresh manifest and resets the shared progress counters.
        UpdateOutcome second = await DownloadFilesAsync(fresh, retry);

        // These retried files were counted as succeeded in the first pass and will be counted
        // again by the second pass. Example: the first pass requested a, b and c; a and b
        // succeeded and c mismatched. The retry takes c, b (republished) and d (unrequested, extra
        // 1). countedBefore is 1, and if all three succeed, merged Succeeded is 2 - 1 + 3 = 4 of
        // 4.
        int countedBefore = retry.Count(r =>
            requested.Any(f => Same(f.Path, r.Path))
            && !outcome.Failures.Any(f => Same(f.Entry.Path, r.Path)));
        var merged = new UpdateOutcome
        {
            Requested = outcome.Requested + extra,
            Succeeded = outcome.Succeeded - countedBefore + second.Succeeded + nowCurrent.Count,
        };

        var retried = new HashSet<string>(retry.Select(r => EntryKey(r.Path)), StringComparer.OrdinalIgnoreCase);
        // First-pass failures survive only for files that were neither retried nor found current.
        foreach (UpdateFailure failure in outcome.Failures)
        {
            if (!retried.Contains(EntryKey(failure.Entry.Path)) && !nowCurrent.Contains(EntryKey(failure.Entry.Path)))
                merged.Failures.Add(failure);
        }

        // Install notes from the first pass, by path, so a note's count is carried into the second
        // pass's failure.
        var notes = new Dictionary<string, (bool FirstInstall, int Installed)>(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFailure failure in outcome.Failures)
        {
            if (InstallNoteAt(failure.Detail, out bool firstInstall, out int installed) >= 0)
                notes.TryAdd(EntryKey(failure.Entry.Path), (firstInstall, installed));
        }

        // Requested files that went in during both passes; a second-pass note would count them a
        // second time.
        List<string> reinstalled = retry
            .Where(r => requested.Any(q => Same(q.Path, r.Path))
                        && !outcome.Failures.Any(x => Same(x.Entry.Path, r.Path))
                        && !second.Failures.Any(x => Same(x.Entry.Path, r.Path)))
            .Select(r => r.Path)
            .ToList();

        foreach (UpdateFailure failure in second.Failures)
        {
            if (!notes.TryGetValue(EntryKey(failure.Entry.Path), out var note))
            {
                merged.Failures.Add(failure);
                continue;
            }

            // If the second pass wrote a note of its own, it is cut off and its count taken over.
            string detail = failure.Detail;
            int installedNow;
            int at = InstallNoteAt(failure.Detail, out _, out int noted);
            if (at >= 0)
            {
                detail = failure.Detail.Substring(0, at);
                installedNow = noted;
            }
            else
            {
                // Otherwise the count is the number of retried members of the same set that did
                // not fail this time.
                installedNow = retry.Count(r =>
                    GroupOf(r.Path) == GroupOf(failure.Entry.Path)
                    && !second.Failures.Any(x => Same(x.Entry.Path, r.Path)));
            }
            // Example: the first note said 2, the second pass installed 1, and 1 of those was
            // already counted, so the note says 2 + 1 - 1 = 2.
            installedNow -= reinstalled.Count(p => GroupOf(p) == GroupOf(failure.Entry.Path));

            merged.Failures.Add(new UpdateFailure
            {
                Entry = failure.Entry,
                Kind = failure.Kind,
                ActualHash = failure.ActualHash,
                Detail = detail + InstallNote(note.Installed + installedNow, note.FirstInstall),
            });
        }

        if (merged.AllOk)
        {
            // Other files that changed between the two lists were not part of this update.
            var republished = new List<FileEntry>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // visited skips duplicate entries of the old list.
            foreach (FileEntry old in original.Files)
            {
                if (IsClientEntry(old.Path)
                    && visited.Add(EntryKey(old.Path))
                    && !retried.Contains(EntryKey(old.Path))
                    && !nowCurrent.Contains(EntryKey(old.Path))
                    && byPath.TryGetValue(EntryKey(old.Path), out FileEntry? current)
                    && !string.Equals(current.Sha256, old.Sha256, StringComparison.OrdinalIgnoreCase))
                    republished.Add(current);
            }

            // All such files are reported through one held-back entry, on the first of them,
            // carrying the count.
            if (republished.Count > 0)
            {
                merged.Failures.Add(new UpdateFailure
                {
                    Entry = republished[0],
                    Kind = UpdateFailureKind.HeldBack,
                    Detail = $"the file list changed again while updating; {republished.Count} more file(s) were published",
                });
            }
        }

        return merged;
    }

    /// <summary>
    /// The counter is raised and lowered with Interlocked, and the finally block restores it even
    /// when the install throws, so InstallingGroup is true exactly while some set is mid-install.
    /// </summary>
    private async Task CommitGroupTogetherAsync(AtomicGroup group, List<DownloadResult> staged, UpdateOutcome outcome)
    {
        Interlocked.Increment(ref _installingGroup);
        try
        {
            await CommitGroupTogetherCoreAsync(group, staged, outcome);
        }
        finally
        {
            Interlocked.Decrement(ref _installingGroup);
        }
    }

    public bool InstallingGroup => Volatile.Read(ref _installingGroup) != 0;

    /// <summary>Installs a set's staged files together: every target is checked first, the
    /// temps are moved beside their targets under the ready name, the targets are checked
    /// again, and only then is each moved into place. Anything that fails before the last
    /// step holds the whole set back.</summary>
    private async Task CommitGroupTogetherCoreAsync(AtomicGroup group, List<DownloadResult> staged, UpdateOutcome outcome)
    {
        // All paths are resolved first, so one bad path holds the whole set back before any file
        // moves.
        var targets = new List<(FileEntry Entry, string Temp, string Local)>();
        foreach (DownloadResult result in staged)
        {
            string local;
            try
            {
                local = SafeLocalPath(result.Entry.Path);
            }
            catch (Exception ex)
            {
                HoldBackGroup(group, staged, outcome, result.Entry.Path, ex.Message);
                return;
            }
            targets.Add((result.Entry, result.StagedPath!, local));
        }

        // Every target must be replaceable before anything is moved.
        foreach (var target in targets)
        {
            string? why = WhyNotReplaceable(target.Local);
            if (why != null)
            {
                HoldBackGroup(group, staged, outcome, target.Entry.Path, why);
                return;
            }
        }

        var ready = new List<(FileEntry Entry, string Temp, string Ready, string Local)>();
        foreach (var target in targets)
        {
            // The ready copy sits in the target's own folder, so the final move into place is a
            // rename within that folder.
            string readyPath = target.Local + ReadySuffix;
            string? moveError = await TryMoveAsync(target.Temp, readyPath, 3, null);
            if (moveError != null)
            {
                // Copies already moved are put back under their temp names, leaving the set as it
                // was.
                foreach (var done in ready)
                    TryMoveBack(done.Ready, done.Temp);
                // Reports that already say what to do, or come from WhyMoveDenied's fallback, are
                // kept as they are. Otherwise the temp's presence tells whether something is
                // holding it or it has vanished.
                string prefix = HasOwnAdvice(moveError) || moveError.StartsWith(CopyNotMoved, StringComparison.Ordinal)
                    ? ""
                    : File.Exists(target.Temp)
                        ? "the downloaded copy is held by another program: "
                        : "the downloaded copy is gone (removed by an antivirus?): ";
                HoldBackGroup(group, staged, outcome, target.Entry.Path, prefix + moveError);
                return;
            }
            ready.Add((target.Entry, target.Temp, readyPath, target.Local));
        }

        string? held = null;
        string heldPath = "";
        // Up to three checks, 300 ms apart, since another program may grab a target between the
        // first check and now.
        for (int pass = 0; pass < 3; pass++)
        {
            if (pass > 0) await Task.Delay(300);
            held = null;
            foreach (var item in ready)
            {
                held = WhyNotReplaceable(item.Local);
                if (held != null)
                {
                    heldPath = item.Entry.Path;
                    break;
                }
            }
            if (held == null) break;
        }
        if (held != null)
        {
            foreach (var item in ready)
                TryMoveBack(item.Ready, item.Temp);
            HoldBackGroup(group, staged, outcome, heldPath, held);
            return;
        }

        int installed = 0;
        for (int i = 0; i < ready.Count; i++)
        {
            var item = ready[i];
            string name = Path.GetFileName(item.Local);
            // The first file gets 3 tries; once one file is in, the rest get 20 tries (about 5.7 s
            // of waiting), since giving up then leaves the set mixed. The wait message appears
            // from the second try on.
            string? installError = await TryMoveAsync(item.Ready, item.Local, installed > 0 ? 20 : 3, () =>
                ProgressChanged?.Invoke(new UpdateProgress
                {
                    Status = "Installing " + name + " - waiting for another program to let go of it...",
                    TotalBytes = 1,
                    TotalBytesDownloaded = 1,
                }));

            if (installError == null)
            {
                // The marker is deleted only after the move has succeeded; the cache records the
                // installed file's hash.
                TryDelete(item.Temp + WantSuffix);
                _hashCache.SetFromDisk(item.Entry.Path, item.Local, item.Entry.Sha256);
                outcome.Succeeded++;
                installed++;
                continue;
            }

            // The cache entry is dropped so the next check hashes this file again.
            _hashCache.Remove(item.Entry.Path);
            outcome.Failures.Add(new UpdateFailure
            {
                Entry = item.Entry,
                Kind = UpdateFailureKind.Local,
                Detail = installed == 0
                    ? CouldNotBe("installed", installError)
                    : $"{CouldNotBe("installed", installError)}; {installed} other file(s) of its set already were, so the set is mixed until the next update",
            });
            // This file and every later one go back to their temp names; files already installed
            // stay in place.
            for (int j = i; j < ready.Count; j++)
                TryMoveBack(ready[j].Ready, ready[j].Temp);
            foreach (var rest in ready.Skip(i + 1))
            {
                outcome.Failures.Add(new UpdateFailure
                {
                    Entry = rest.Entry,
                    Kind = UpdateFailureKind.HeldBack,
                    Detail = "not installed: " + group.Why,
                });
            }
            return;
        }
    }

    /// <summary>Moves a file over its target, retrying while something lets go of it. Returns
    /// null on success, otherwise the reason of the last attempt.</summary>
    private static async Task<string?> TryMoveAsync(string from, string to, int tries = 3, Action? onWait = null)
    {
        string? last = null;
        for (int attempt = 0; attempt < tries; attempt++)
        {
            // onWait is raised once, just before the first retry's delay.
            if (attempt == 1) onWait?.Invoke();
            if (attempt > 0) await Task.Delay(300);
            try
            {
                File.Move(from, to, overwrite: true);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only the last denial is investigated, since WhyMoveDenied opens files to find
                // the cause.
                last = attempt == tries - 1 ? WhyMoveDenied(from, to, ex) : ex.Message;
            }
            catch (IOException ex)
            {
                last = ex.Message;
            }
        }
        // Null on success; otherwise the reason from the last attempt.
        return last;
    }

    /// <summary>Why a move was refused: the target, the source, or the folder it goes into.</summary>
    private static string WhyMoveDenied(string from, string to, UnauthorizedAccessException ex)
    {
        // The target is checked first, then the source, then the target's folder.
        string? why = WhyNotReplaceable(to);
        if (why != null) return why;

        try
        {
            // The source is opened exclusively with read and delete rights; a denial here means
            // the copy itself cannot be moved.
            using (OpenToReplace(from, FileSystemRights.Read))
            {
            }
        }
        catch (UnauthorizedAccessException denied)
        {
            return NoPermission(denied);
        }
        catch (IOException io)
        {
            return io.Message;
        }
        catch
        {
        }

        try
        {
            string? dir = Path.GetDirectoryName(to);
            if (dir != null)
            {
                // Creating and closing a uniquely named temp file tests whether the folder can be
                // written to; the file deletes itself on close.
                using var probe = new FileStream(
                    Path.Combine(dir, ".gwprobe_" + Guid.NewGuid().ToString("N") + ".tmp"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
        }
        catch (UnauthorizedAccessException denied)
        {
            return NoPermission(denied);
        }
        catch
        {
        }

        // The fallback starts with CopyNotMoved, so CommitGroupTogetherCoreAsync adds no prefix to
        // it.
        return CopyNotMoved + ": " + ex.Message;
    }

    /// <summary>Moves a ready copy back to its temp name, undoing a staged install.</summary>
    private static void TryMoveBack(string ready, string temp)
    {
        try
        {
            // Errors are ignored, leaving the ready copy where it is; DownloadSingleFileAsync
            // looks for such copies on the next run.
            if (File.Exists(ready)) File.Move(ready, temp, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>Why the file at this path could not be replaced, or null when it can (or is
    /// not there). A read-only flag is cleared on the way.</summary>
    private static string? WhyNotReplaceable(string path)
    {
        try
        {
            // A folder at the path can never be replaced by a file.
            if (Directory.Exists(path)) return FolderInTheWay(path);

            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing target is replaceable: the move simply creates it.
                return null;
            }

            // The read-only flag is cleared as a side effect, even when the check then fails for
            // another reason.
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                try
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
                catch (UnauthorizedAccessException ex)
                {
                    return "no permission to replace this file (it is read-only and the flag could not be cleared: " + ex.Message + ")";
                }
                catch (Exception ex)
                {
                    return "the file is read-only and the flag could not be cleared (" + ex.Message + ")";
                }
            }

            // An exclusive open with read, write and delete rights fails if any other handle to
            // the file is open.
            using (OpenToReplace(path, FileSystemRights.Read | FileSystemRights.Write))
            {
            }
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            return NoPermission(ex);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Opens an existing file only (FileMode.Open), always adds delete rights, and shares nothing.
    /// </summary>
    private static FileStream OpenToReplace(string path, FileSystemRights rights)
        => new FileInfo(path).Create(FileMode.Open, rights | FileSystemRights.Delete, FileShare.None, 4096,
                                     FileOptions.None, null);

    private static string NoPermission(UnauthorizedAccessException ex)
        => NoPermissionDetail + " (" + ex.Message + ")";

    private static bool IsNoPermission(string why)
        => why.StartsWith(NoPermissionDetail, StringComparison.Ordinal);

    /// <summary>
    /// Reports that already carry their own advice are passed through CouldNotBe without being
    /// wrapped.
    /// </summary>
    private static bool HasOwnAdvice(string why)
        => IsNoPermission(why) || why.StartsWith(FolderInTheWayDetail, StringComparison.Ordinal);

    /// <summary>
    /// CouldNotBe("installed", "busy") gives "could not be installed (busy)".
    /// </summary>
    private static string CouldNotBe(string done, string why)
        => HasOwnAdvice(why) ? why : $"could not be {done} ({why})";

    private void HoldBackGroup(AtomicGroup group, List<DownloadResult> staged, UpdateOutcome outcome,
                               string failedPath, string reason)
    {
        // Only the entry that caused the hold-back is a local failure; the others are held back.
        // Their temps are left in place either way.
        foreach (DownloadResult result in staged)
        {
            bool isFailed = string.Equals(result.Entry.Path, failedPath, StringComparison.OrdinalIgnoreCase);
            outcome.Failures.Add(new UpdateFailure
            {
                Entry = result.Entry,
                Kind = isFailed ? UpdateFailureKind.Local : UpdateFailureKind.HeldBack,
                Detail = isFailed
                    ? CouldNotBe("replaced", reason) + "; the other files of its set were left as they were"
                    : "not installed: " + group.Why,
            });
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A temp and its marker are always deleted together, so a marker never describes a different
    /// temp.
    /// </summary>
    private static void DropTemp(string tempPath)
    {
        TryDelete(tempPath);
        TryDelete(tempPath + WantSuffix);
    }

    /// <summary>
    /// Removes everything pending beside a target: its temp, its marker and its ready copy.
    /// </summary>
    private static void DropKept(string localPath)
    {
        DropTemp(localPath + ".tmp");
        TryDelete(localPath + ReadySuffix);
    }

    /// <summary>
    /// Installs a verified, ungrouped file by moving its temp over the target and recording its
    /// hash. Returns null on success or a local failure.
    /// </summary>
    private UpdateFailure? Commit(FileEntry entry, string tempPath)
    {
        string? localPath = null;
        try
        {
            localPath = SafeLocalPath(entry.Path);
            File.Move(tempPath, localPath, overwrite: true);
            TryDelete(tempPath + WantSuffix);
            _hashCache.SetFromDisk(entry.Path, localPath, entry.Sha256);
            return null;
        }
        catch (Exception ex)
        {
            // The cache entry is dropped so the next check hashes the file again; a denial is
            // analysed only once the target path is known.
            _hashCache.Remove(entry.Path);
            return new UpdateFailure
            {
                Entry = entry,
                Kind = UpdateFailureKind.Local,
                Detail = ex is UnauthorizedAccessException denied && localPath != null
                    ? WhyMoveDenied(tempPath, localPath, denied)
                    : ex.Message,
            };
        }
    }

    /// <summary>
    /// IOException is included because a connection breaking mid-body surfaces as one; file-write
    /// errors are caught separately inside the download loop.
    /// </summary>
    private static bool IsTransientNetworkError(Exception ex)
        => ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException;

    /// <summary>
    /// Only these statuses end a file at once; every other error status is retried.
    /// </summary>
    private static bool IsPermanentHttpStatus(HttpStatusCode code)
        => code == HttpStatusCode.NotFound || code == HttpStatusCode.Forbidden || code == HttpStatusCode.Gone;

    /// <summary>Downloads one file into its temp name, resuming a partial temp whose recorded
    /// hash matches, reusing a finished copy when it already matches, and verifying the result
    /// before it is installed or staged.</summary>
    private async Task<DownloadResult> DownloadSingleFileAsync(UpdateManifest manifest, FileEntry entry,
                                                              UpdateProgress progress, bool stageOnly)
    {
        // The base URL is moved to the active host, its trailing slashes are trimmed, and the path
        // is joined with forward slashes: a base ending in files/ and the path Data\x.bin give the
        // active host plus files/Data/x.bin.
        string url = OnActiveHost(manifest.BaseUrl).TrimEnd('/') + "/" + entry.Path.Replace('\\', '/');

        string localPath;
        try
        {
            localPath = SafeLocalPath(entry.Path);
        }
        catch (Exception ex)
        {
            return Failed(entry, UpdateFailureKind.Local, ex.Message);
        }

        try
        {
            // Creates the target's folder so the temp can be written beside it.
            string? dir = Path.GetDirectoryName(localPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            return Failed(entry, UpdateFailureKind.Local, ex.Message);
        }

        if (Directory.Exists(localPath))
            return Failed(entry, UpdateFailureKind.Local, FolderInTheWay(localPath));

        if (File.Exists(localPath))
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(localPath);
                // A read-only target is made writable before the lock probe.
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(localPath, attributes & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                return Failed(entry, UpdateFailureKind.Local,
                    "no permission to replace this file (its read-only flag could not be checked or cleared: " + ex.Message + ")");
            }

            Exception? openError = null;
            // Up to three probes, 300 ms apart: sharing errors (IOException) are retried, while a
            // denial ends probing at once.
            for (int probe = 0; probe < 3; probe++)
            {
                if (probe > 0) await Task.Delay(300);
                try
                {
                    using (OpenToReplace(localPath, FileSystemRights.Write))
                    {
                    }
                    openError = null;
                    break;
                }
                catch (IOException ex)
                {
                    openError = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    openError = ex;
                    break;
                }
            }
            if (openError != null)
            {
                string why = openError is UnauthorizedAccessException
                    ? NoPermissionDetail
                    : "file is in use — close the game, then press Verify";
                return Failed(entry, UpdateFailureKind.Local, why);
            }
        }

        string tempPath = localPath + ".tmp";
        string? reusedHash = null;
        bool mayResume = false;
        try
        {
            // A ready copy from an interrupted set install is reused if its size and hash match,
            // by moving it back to the temp name; otherwise it is deleted.
            string readyPath = localPath + ReadySuffix;
            if (File.Exists(readyPath))
            {
                string? readyHash = null;
                try
                {
                    // Hashing is only tried when the listed size is positive and equals the file's
                    // length.
                    if (entry.Size > 0 && new FileInfo(readyPath).Length == entry.Size)
                        readyHash = await HashService.ComputeSha256Async(readyPath);
                }
                catch
                {
                }

                if (readyHash != null && string.Equals(readyHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(readyPath, tempPath, overwrite: true);
                    TryDelete(tempPath + WantSuffix);
                    reusedHash = readyHash;
                }
                else
                {
                    TryDelete(readyPath);
                }
            }

            var temp = new FileInfo(tempPath);
            if (reusedHash == null && temp.Exists)
            {
                // A full-size temp is reused only if its hash matches; otherwise it is deleted.
                if (entry.Size > 0 && temp.Length == entry.Size)
                {
                    string? tempHash = null;
                    try
                    {
                        tempHash = await HashService.ComputeSha256Async(tempPath);
                    }
                    catch
                    {
                    }

                    if (tempHash != null && string.Equals(tempHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        reusedHash = tempHash;
                    else
                        DropTemp(tempPath);
                }
                else
                {
                    string? wanted = null;
                    try
                    {
                        if (File.Exists(tempPath + WantSuffix))
                            wanted = File.ReadAllText(tempPath + WantSuffix).Trim();
                    }
                    catch
                    {
                    }

                    // A partial temp is resumed only when it was started for this very hash.
                    if (temp.Length >= entry.Size || !string.Equals(wanted, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        DropTemp(tempPath);
                    else
                        mayResume = true;
                }
            }
        }
        catch
        {
        }

        if (reusedHash != null)
        {
            // Reused bytes still count toward the total, so the progress bar reaches the end.
            lock (_progressLock)
                _totalDownloaded += entry.Size;
            return FinishVerified(entry, tempPath, stageOnly);
        }

        // lastError holds the latest network error, which is retried; localError holds a disk or
        // unexpected error, which ends the loop.
        Exception? lastError = null;
        Exception? localError = null;
        int stalled = 0;
        int attempt = 0;
        while (stalled < MaxStalledAttempts && attempt < MaxTotalAttempts)
        {
            attempt++;
            // The backoff grows as 2 to the power of the stall count, capped at 8 s: stall counts
            // 0, 1, 2 and 3 or more wait 1, 2, 4 and 8 seconds.
            if (attempt > 1)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, Math.Min(stalled, 3)))));

            long resumeFrom = 0;
            try
            {
                var partial = new FileInfo(tempPath);
                if (partial.Exists)
                {
                    // A partial that has reached the listed size or more is deleted; a partial is
                    // resumed only when mayResume allows it, and otherwise it is overwritten from
                    // the start.
                    if (entry.Size > 0 && partial.Length >= entry.Size)
                        DropTemp(tempPath);
                    else
                        resumeFrom = mayResume ? partial.Length : 0;
                }
            }
            catch
            {
                resumeFrom = 0;
            }

            long bytesThisAttempt = 0;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks for the remaining bytes from resumeFrom to the end.
                if (resumeFrom > 0)
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

                using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    if (IsPermanentHttpStatus(response.StatusCode))
                    {
                        // 404, 403 and 410 end the file at once, and the temp is deleted.
                        DropTemp(tempPath);
                        return Failed(entry, UpdateFailureKind.NotFound,
                            $"server answered {(int)response.StatusCode} {response.ReasonPhrase}");
                    }
                    // 416 means the partial does not fit the server's file; it is deleted and
                    // counted as a stall.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        DropTemp(tempPath);
                        stalled++;
                        continue;
                    }
                    // Other error statuses throw HttpRequestException, which the transient catch
                    // below retries.
                    response.EnsureSuccessStatusCode();
                }

                // Only a 206 reply continues the partial; a full 200 body starts the temp over.
                bool append = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (resumeFrom > 0 && !append)
                {
                    DropTemp(tempPath);
                    resumeFrom = 0;
                }

                using Stream contentStream = await response.Content.ReadAsStreamAsync();
                FileStream fileStream;
                try
                {
                    fileStream = new FileStream(tempPath, append ? FileMode.Append : FileMode.Create,
                                                FileAccess.Write, FileShare.None, 81920, true);
                    // From here on, later attempts may resume whatever this attempt writes.
                    mayResume = true;
                    if (!append)
                    {
                        try
                        {
                            // The marker is written only on a fresh start, recording which hash
                            // the new bytes belong to.
                            File.WriteAllText(tempPath + WantSuffix, entry.Sha256);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Open errors that cannot clear on their own, or any error on the last allowed
                    // stall, become local errors; other errors (such as a briefly locked temp) are
                    // retried as stalls.
                    if (!(ex is UnauthorizedAccessException or DirectoryNotFoundException
                              or PathTooLongException or NotSupportedException)
                        && stalled + 1 < MaxStalledAttempts)
                    {
                        lastError = ex;
                        stalled++;
                        continue;
                    }
                    localError = ex;
                    break;
                }

                using (fileStream)
                {
                    byte[] buffer = new byte[81920];
                    // Counting starts at the resume offset, so per-file progress includes the
                    // bytes already on disk.
                    long fileRead = resumeFrom;
                    while (true)
                    {
                        // A new 30-second token for each read: a read that stalls is cancelled and
                        // surfaces as OperationCanceledException, which is retried.
                        using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(IdleReadTimeoutSec));
                        int read = await contentStream.ReadAsync(buffer, readCts.Token);
                        // The end of the body ends the loop; a body cut short shows up later as a
                        // hash mismatch.
                        if (read <= 0) break;

                        try
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, read));
                        }
                        catch (Exception ex)
                        {
                            localError = ex;
                            break;
                        }

                        fileRead += read;
                        bytesThisAttempt += read;
                        lock (_progressLock)
                        {
                            _totalDownloaded += read;
                            _speedBytesAccumulator += read;
                            DateTime now = DateTime.UtcNow;
                            double elapsed = (now - _speedLastSample).TotalSeconds;
                            // Speed is sampled at most every half second: 600,000 bytes over 0.6 s
                            // gives 1,000,000 B/s.
                            if (elapsed >= 0.5)
                            {
                                _currentSpeed = _speedBytesAccumulator / elapsed;
                                _speedBytesAccumulator = 0;
                                _speedLastSample = now;
                            }

                            // The remaining time is the remaining bytes divided by the current
                            // speed, or zero before the first sample.
                            long remaining = Math.Max(0, progress.TotalBytes - _totalDownloaded);
                            TimeSpan eta = _currentSpeed > 0
                                ? TimeSpan.FromSeconds(remaining / _currentSpeed)
                                : TimeSpan.Zero;

                            progress.CompletedFiles = _completedFiles;
                            progress.CurrentFile = entry.Path;
                            progress.CurrentFileBytes = fileRead;
                            progress.CurrentFileSize = entry.Size;
                            // Clamped, because bytes downloaded again after a restart are counted
                            // a second time.
                            progress.TotalBytesDownloaded = Math.Min(_totalDownloaded, progress.TotalBytes);
                            progress.SpeedBytesPerSec = _currentSpeed;
                            progress.EstimatedTimeRemaining = eta;
                            progress.Status = attempt == 1
                                ? $"Updating {_finishedFiles + 1}/{progress.TotalFiles}: {Path.GetFileName(entry.Path)}"
                                : $"Updating {_finishedFiles + 1}/{progress.TotalFiles}: {Path.GetFileName(entry.Path)} (resuming, attempt {attempt})";
                        }
                        // Raised outside the lock, so a slow handler never holds up the other
                        // downloads.
                        ProgressChanged?.Invoke(progress);
                    }

                    if (localError == null)
                    {
                        try
                        {
                            await fileStream.FlushAsync();
                        }
                        catch (Exception ex)
                        {
                            localError = ex;
                        }
                    }
                }

                // A write or flush error stops retrying; a complete body clears any earlier
                // network error.
                if (localError != null) break;
                lastError = null;
                break;
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                lastError = ex;
                // An attempt that made progress does not count as a stall.
                if (bytesThisAttempt > 0)
                {
                    stalled = 0;
                    continue;
                }
                stalled++;
            }
            catch (Exception ex)
            {
                // Errors that are not transient network errors end the attempts as local errors.
                localError = ex;
                break;
            }
        }

        if (localError != null)
        {
            // Local errors delete the temp; network errors keep it and its marker, so the next run
            // can resume.
            DropTemp(tempPath);
            return Failed(entry, UpdateFailureKind.Local,
                localError is UnauthorizedAccessException denied ? NoPermission(denied) : localError.Message);
        }

        if (lastError != null)
            return Failed(entry, UpdateFailureKind.Network, lastError.Message);

        string actualHash;
        try
        {
            actualHash = await HashService.ComputeSha256Async(tempPath);
        }
        catch (Exception ex)
        {
            DropTemp(tempPath);
            return Failed(entry, UpdateFailureKind.Local, ex.Message);
        }

        // On a mismatch, the temp is deleted and the failure carries the full hash received, while
        // the detail quotes 12-character prefixes of both hashes.
        if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            DropTemp(tempPath);
            return Failed(entry, UpdateFailureKind.HashMismatch,
                "expected " + Short(entry.Sha256) + ", server sent " + Short(actualHash), actualHash);
        }

        return FinishVerified(entry, tempPath, stageOnly);
    }

    /// <summary>
    /// Staged files count only as finished; committed files also count as completed when the commit
    /// succeeds.
    /// </summary>
    private DownloadResult FinishVerified(FileEntry entry, string tempPath, bool stageOnly)
    {
        if (stageOnly)
        {
            lock (_progressLock)
                _finishedFiles++;
            return new DownloadResult { Entry = entry, StagedPath = tempPath };
        }

        UpdateFailure? failure = Commit(entry, tempPath);
        lock (_progressLock)
        {
            _finishedFiles++;
            if (failure == null) _completedFiles++;
        }

        return failure != null
            ? new DownloadResult { Entry = entry, Failure = failure }
            : new DownloadResult { Entry = entry };
    }

    /// <summary>
    /// Every failure path counts the file as finished, so the "n/m" counter keeps advancing.
    /// </summary>
    private DownloadResult Failed(FileEntry entry, UpdateFailureKind kind, string detail, string actualHash = "")
    {
        lock (_progressLock)
            _finishedFiles++;
        return new DownloadResult
        {
            Entry = entry,
            Failure = new UpdateFailure { Entry = entry, Kind = kind, Detail = detail, ActualHash = actualHash },
        };
    }

    private static string Short(string? hash)
    {
        // Null or empty gives "?"; longer hashes are cut to their first 12 characters.
        if (string.IsNullOrEmpty(hash)) return "?";
        return hash.Length > 12 ? hash.Substring(0, 12) : hash;
    }

    /// <summary>
    /// Derives from InvalidOperationException, so UpdateAsync's catch reports it as a rejected file
    /// list.
    /// </summary>
    public sealed class UntrustedBaseUrlException : InvalidOperationException
    {
        public UntrustedBaseUrlException(string? baseUrl)
            : base("Untrusted base URL in manifest: " + baseUrl)
        {
        }
    }

    /// <summary>
    /// One result has one of three states: installed (both properties null), staged (StagedPath
    /// set) or failed (Failure set).
    /// </summary>
    private sealed class DownloadResult
    {
        public string? StagedPath { get; init; }
        public UpdateFailure? Failure { get; init; }
        public FileEntry Entry { get; init; } = new FileEntry();
    }

    /// <summary>
    /// How a set member's file on disk relates to the manifest, as decided by MemberOnDisk.
    /// </summary>
    private enum OnDisk
    {
        Absent,
        Current,
        Behind,
    }
}
