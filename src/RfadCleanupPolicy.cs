/*
 * Defines plain data shapes for a cleanup policy, its per-file entries and winners, a per-file
 * receipt and a run summary. They hold public fields only, with no behavior.
 */
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class RfadCleanupWinner {
    public string Path;
    public string Sha256;
    public long Size;
}
internal sealed class RfadCleanupFile {
    public string Path;
    public string Sha256;
    public string Blake3;
    public long Size;
    /// <summary>
    /// Each file entry carries its own list of winner records, each with a path, a SHA-256 and a
    /// size.
    /// </summary>
    public RfadCleanupWinner[] Winners;
}
internal sealed class RfadCleanupPolicy {
    public int Format;
    public string Product;
    public string Revision;
    public long MinimumSequence;
    public string[] AllowedMods;
    public string[] ProtectedMods;
    public RfadCleanupFile[] Files;
}
internal sealed class RfadCleanupReceipt {
    /// <summary>
    /// New receipts start with Format 1 unless it is set otherwise.
    /// </summary>
    public int Format=1;
    public string Path;
    public string Sha256;
    public string Backup;
    public string Stage;
    public long Size;
}
internal sealed class RfadCleanupReport {
    /// <summary>
    /// Tallies of removed, already absent and preserved files for one run.
    /// </summary>
    public int Removed,AlreadyAbsent,Preserved;
    public long RemovedActiveBytes;
    public string BackupDirectory,Notice;
}
