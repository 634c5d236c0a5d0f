using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrasaRio.Services;

public record DiagCandidate(string Path, string Name, long Size, DateTime LastWriteTime, string CrashType);

public record DiagMetadata
{
    public string ClientVersion { get; init; } = "";
    public string BootstrapVersion { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string Framework { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string AccountName { get; init; } = "";
    public string Source { get; init; } = "launcher";
}

public record DiagUploadResult(
    bool IsSuccess, bool Duplicate, int? ReportId, string? ClusterHash, string? Error)
{
    public static DiagUploadResult Success(bool duplicate, int? reportId, string? clusterHash)
        => new(true, duplicate, reportId, clusterHash, null);

    public static DiagUploadResult Failure(string error)
        => new(false, false, null, null, error);
}

public record DiagBatchProgress(int Done, int Total, string CurrentFile);

public record DiagBatchResult(
    int Uploaded, int Duplicates, int Failed, List<string> Failures)
{
    /// <summary>
    /// Duplicates count as transferred, so a batch where every report was a duplicate still returns
    /// true.
    /// </summary>
    public bool AnyTransferred => Uploaded > 0 || Duplicates > 0;
    public string Summary => $"uploaded {Uploaded}, dup {Duplicates}, failed {Failed}";
}

/// <summary>
/// File hash cache for one client folder; all access to the entries, verify time and dirty flag
/// goes through _gate.
/// </summary>
public sealed class HashCache
{
    /// <summary>
    /// One cached file row.
    /// </summary>
    public sealed class Entry
    {
        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public long Size { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("mtime")]
        public long MtimeUtcTicks { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }

    private sealed class CacheFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("clientDir")]
        public string ClientDir { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("lastFullVerify")]
        public long LastFullVerifyUtcTicks { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("entries")]
        public Dictionary<string, Entry>? Entries { get; set; }
    }

    private const string FileName = "launcher_hashcache.json";
    private static readonly TimeSpan FullVerifyInterval = TimeSpan.FromDays(7);

    private readonly string _path;
    private readonly string _clientDir;
    private readonly Dictionary<string, Entry> _entries;
    private long _lastFullVerifyUtcTicks;
    private bool _dirty;
    private readonly object _gate = new();

    private HashCache(string path, string clientDir, Dictionary<string, Entry> entries, long lastFullVerifyUtcTicks)
    {
        _path = path;
        _clientDir = clientDir;
        _entries = entries;
        _lastFullVerifyUtcTicks = lastFullVerifyUtcTicks;
    }

    private static string KeyOf(string relativePath)
    {
        // Slash direction and case are folded, so "Sub\File.DAT" and "sub/file.dat" share the key
        // "sub/file.dat".
        return relativePath.Replace('\\', '/').ToLowerInvariant();
    }

    /// <summary>
    /// Loads (or creates) the cache for the given Guild Wars directory. If the stored
    /// directory does not match, or the file is missing or unreadable, the cache
    /// starts empty and a full verify is due.
    /// </summary>
    public static HashCache Load(string clientDir)
    {
        // The cache file sits beside the executable; if ProcessPath is null the app base directory
        // is used.
        var exeDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        var path = System.IO.Path.Combine(exeDir, FileName);
        var normalizedDir = NormalizeDir(clientDir);

        // Any read or JSON error falls through to the empty cache below.
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var file = JsonSerializer.Deserialize<CacheFile>(json);
                // The directory compare ignores case; a cache written for another folder is
                // discarded entirely.
                if (file != null && string.Equals(NormalizeDir(file.ClientDir), normalizedDir, StringComparison.OrdinalIgnoreCase))
                {
                    var map = new Dictionary<string, Entry>();
                    if (file.Entries != null)
                    {
                        foreach (var kv in file.Entries)
                        {
                            // Reject rows without a hash on read.
                            if (kv.Key != null && kv.Value != null && !string.IsNullOrEmpty(kv.Value.Sha256))
                                map[kv.Key] = kv.Value;
                        }
                    }
                    return new HashCache(path, normalizedDir, map, file.LastFullVerifyUtcTicks);
                }
            }
        }
        catch { }

        // Missing / invalid / dir-mismatch: start empty with no full verify recorded.
        return new HashCache(path, normalizedDir, new Dictionary<string, Entry>(), 0L);
    }

    /// <summary>
    /// True when a full re-scan verifies entries disk mtimes can miss.
    /// </summary>
    public bool NeedsPeriodicFullVerify()
    {
        lock (_gate)
        {
            if (_lastFullVerifyUtcTicks <= 0) return true;
            // Ticks above DateTime.MaxValue.Ticks would make the DateTime constructor throw, so a
            // corrupt stored value simply counts as due.
            if (_lastFullVerifyUtcTicks > DateTime.MaxValue.Ticks) return true;
            var then = new DateTime(_lastFullVerifyUtcTicks, DateTimeKind.Utc);
            // A stored time later than now, as after a clock change, also forces a verify instead
            // of waiting up to a week.
            return DateTime.UtcNow - then >= FullVerifyInterval || DateTime.UtcNow < then;
        }
    }

    /// <summary>
    /// Records that a full integrity scan completed (resets the weekly clock).
    /// </summary>
    public void MarkFullVerify()
    {
        lock (_gate)
        {
            _lastFullVerifyUtcTicks = DateTime.UtcNow.Ticks;
            // Marking dirty makes the next Save persist the new verify time even when no entries
            // changed.
            _dirty = true;
        }
    }

    private static string NormalizeDir(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return "";
        try
        {
            // Trailing separators are trimmed so "C:\GW\" and "C:\GW" compare equal in Load.
            return Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            // GetFullPath throws on malformed paths; the raw text, trimmed, is used instead.
            return dir.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Returns the cached lowercase hex SHA-256 only when size AND mtime match.
    /// Returns null on miss, stat mismatch, or malformed entry.
    /// </summary>
    public string? Get(string relativePath, long size, DateTime mtimeUtc)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(KeyOf(relativePath), out var entry) || entry == null)
                return null;

            // Raw ticks are compared with no Kind check, so callers must pass UTC; a local-time
            // value would never match an entry stored from UTC.
            if (entry.Size != size || entry.MtimeUtcTicks != mtimeUtc.Ticks)
                return null;

            return string.IsNullOrEmpty(entry.Sha256) ? null : entry.Sha256;
        }
    }

    public void Set(string relativePath, long size, DateTime mtimeUtc, string sha256)
    {
        lock (_gate)
        {
            _entries[KeyOf(relativePath)] = new Entry
            {
                Size = size,
                MtimeUtcTicks = mtimeUtc.Ticks,
                Sha256 = sha256
            };
            _dirty = true;
        }
    }

    public void SetFromDisk(string relativePath, string fullPath, string sha256)
    {
        try
        {
            var info = new FileInfo(fullPath);
            // A file that is gone or cannot be read leaves no entry; errors are swallowed.
            if (!info.Exists) return;
            Set(relativePath, info.Length, info.LastWriteTimeUtc, sha256);
        }
        catch { }
    }

    public void Remove(string relativePath)
    {
        lock (_gate)
        {
            // Only an actual removal marks the cache dirty, so removing an absent path causes no
            // write.
            if (_entries.Remove(KeyOf(relativePath)))
                _dirty = true;
        }
    }

    /// <summary>
    /// Writes the cache to disk only when dirty.
    /// </summary>
    public void Save()
    {
        string json;
        lock (_gate)
        {
            if (!_dirty) return;

            var file = new CacheFile
            {
                ClientDir = _clientDir,
                LastFullVerifyUtcTicks = _lastFullVerifyUtcTicks,
                Entries = new Dictionary<string, Entry>(_entries)
            };

            json = JsonSerializer.Serialize(file);
            // Cleared with the snapshot, so a change made during the write marks it dirty again.
            _dirty = false;
        }

        // The disk write runs outside the lock so other callers are not blocked; on failure _dirty
        // is set again and the next Save tries again.
        try
        {
            File.WriteAllText(_path, json);
        }
        catch
        {
            lock (_gate)
            {
                _dirty = true;
            }
        }
    }
}
