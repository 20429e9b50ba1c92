/*
 * Declares three plain data holders with public fields and no methods. DistributionPlan gathers
 * collections, flags and counters in one mutable object. DistributionJournal carries header
 * strings, a sequence number and an array of DistributionJournalEntry records, each naming a path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Web.Script.Serialization;

internal sealed class DistributionPlan
{
    public string Root;
    public DistributionRelease Release;
    /// <summary>
    /// Readonly fixes only the reference, so these collections are filled or cleared in place and
    /// every holder of the plan shares the same instances.
    /// </summary>
    public readonly List<DistributionChange> Changes = new List<DistributionChange>();
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so keys differing only in case
    /// stay separate entries.
    /// </summary>
    public readonly Dictionary<string, DistributionLocalChunk> Local = new Dictionary<string, DistributionLocalChunk>();
    /// <summary>
    /// Re-adding a present string is ignored, so each key appears once.
    /// </summary>
    public readonly HashSet<string> Needed = new HashSet<string>();
    public readonly Dictionary<string, long> FullPacks = new Dictionary<string, long>();
    public readonly List<string> ArchivedUnknown = new List<string>();
    public readonly List<string> GraphicsWarnings = new List<string>();
    public bool NewGame;
    public int Unchanged;
    public int Personal;
    public int HashedFiles;
    public int FastFiles;
    /// <summary>
    /// Byte totals are long, so sums past about 2 GB don't overflow.
    /// </summary>
    public long HashedBytes;
    public long DownloadBytes;
    public long StageBytes;
    internal LegacyStandardProfilePlan StandardProfile;
    internal LegacyStandardProfilePlan ProfileSnapshot;
    internal int StagedRepairAttempts;
    internal int StagedRepairCompleted;
    internal string StagedRepairLastHash;
    internal string StagedRepairState;
    internal int PreflightAlreadyCurrentFiles;
    internal long PreflightAlreadyCurrentBytes;
    internal bool ManagedProfileSetup;
    internal bool ProfileChecked;
    internal bool ForceStandardProfile;
    internal string ProfileAtCheck;
    internal DistributionPreparedTree PreparedTree;
    internal DistributionScanIndex ScanIndex;
}

internal sealed class DistributionJournalEntry
{
    public string Path;
    public string Before;
    public string After;
    public string[] ReplaceHashes;
}

internal sealed class DistributionJournal
{
    public string Version;
    public string State;
    public long Sequence;
    public string PreparedTree;
    public string Previous;
    public string InstallationAttempt;
    public DistributionJournalEntry[] Files;
}
