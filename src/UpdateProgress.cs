using System;
using System.Collections.Generic;
using System.Linq;
using BrasaRio.Models;

namespace BrasaRio.Services
{
    public class UpdateProgress
    {
        public string Status { get; set; } = "";
        public int TotalFiles { get; set; }
        public int CompletedFiles { get; set; }
        public string CurrentFile { get; set; } = "";
        public long CurrentFileBytes { get; set; }
        public long CurrentFileSize { get; set; }
        public long TotalBytes { get; set; }
        public long TotalBytesDownloaded { get; set; }
        public double SpeedBytesPerSec { get; set; }
        public TimeSpan EstimatedTimeRemaining { get; set; }
    }

    /// <summary>One file that didn't make it through an update pass, with the kind of failure
    /// and a detail text.</summary>
    public sealed class UpdateFailure
    {
        /// <summary>
        /// Entry defaults to a new instance, so Entry.Path is never read from a null.
        /// </summary>
        public FileEntry Entry { get; init; } = new();
        public UpdateFailureKind Kind { get; init; }
        public string Detail { get; init; } = "";
        /// <summary>
        /// Derived from Entry.Path, for example "data/x.dat" gives "x.dat".
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Entry.Path);
        public string ActualHash { get; init; } = "";
    }

    /// <summary>Result of one update pass: how many files were requested, how many were
    /// installed, and the failures.</summary>
    public sealed class UpdateOutcome
    {
        public int Requested { get; set; }
        public int Succeeded { get; set; }
        /// <summary>
        /// True for an empty pass too, with Requested and Succeeded left untouched.
        /// </summary>
        public bool AllOk => Failures.Count == 0;

        // the report-type kind for a cluster: HashMismatch or NotFound if either shows,
        // otherwise the culprit's kind
        public UpdateFailureKind ClusterKind()
        {
            // HashMismatch and NotFound outrank all other kinds. Among them, the first one in list
            // order wins.
            foreach (var f in Failures)
                if (f.Kind == UpdateFailureKind.HashMismatch || f.Kind == UpdateFailureKind.NotFound)
                    return f.Kind;
            // Reached only when no HashMismatch or NotFound exists. It throws when Failures is
            // empty.
            return Culprit().Kind;
        }

        public List<UpdateFailure> Failures { get; } = new();

        // the first failure that isn't HeldBack, or the first failure if all are held back
        public UpdateFailure Culprit()
        {
            // Failures[0] throws on an empty list, so callers check AllOk first.
            return Failures.FirstOrDefault(f => f.Kind != UpdateFailureKind.HeldBack)
                ?? Failures[0];
        }

        // the advice shown to the user for the culprit failure
        public static string AdviceFor(UpdateFailure culprit) => culprit.Kind switch
        {
            UpdateFailureKind.HashMismatch => "server is mid-update, press Verify in a few minutes",
            UpdateFailureKind.NotFound => "missing on the server, press Verify later",
            UpdateFailureKind.Network => "connection problem, press Verify to resume",
            UpdateFailureKind.Local when culprit.Detail.StartsWith(
                "no permission to replace this file", StringComparison.Ordinal)
                => "no permission to write it, check the game folder's permissions and press Verify",
            UpdateFailureKind.Local when culprit.Detail.StartsWith(
                "a folder is in the way", StringComparison.Ordinal) =>
                UpdateService.FolderInTheWayName(culprit.Detail) is { } blocked
                    ? $"a folder named {blocked} is in the way, delete or rename it and press Verify"
                    : "a folder is in the way, delete or rename it and press Verify",
            UpdateFailureKind.Local =>
                "could not be saved, close programs using the game folder and press Verify",
            _ => "server is mid-update, press Verify in a few minutes",
        };
    }
}
