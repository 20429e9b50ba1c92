/*
 * Self-tests for the catalog handling. Each case builds its own local-data folder under a
 * GUID-named root and calls PrepareAt with a stub runtime check, guard, pre-commit hook or suffix.
 * It then checks the status and the files left behind. Rejection cases pass only when an
 * IOException or UnauthorizedAccessException surfaces. Results go line by line into
 * content-catalog-tests.txt in the given directory, and the first failed check ends the run with a
 * FAIL line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

internal static class ContentCatalogCompatibilityTests
{
    /// <summary>
    /// The exact signature shape Classify looks for, reused to build matching, near-miss and
    /// altered catalogs.
    /// </summary>
    private const string Incompatible = "CSV2_a12aacea-74b0-4260-9b63-dddc8f30ec79";
    /// <summary>
    /// Used only in the last case, to plant a real symbolic link at the catalog path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CreateSymbolicLinkW(string link, string target, int flags);
    private static void Check(bool value, string why)
    {
        if (!value) throw new Exception(why);
    }
    /// <summary>
    /// Passes only when work throws one of the two exception types PrepareAt reports failures with.
    /// Any other exception propagates and fails the run, and normal completion fails too.
    /// </summary>
    private static void Reject(Action work, string why)
    {
        try { work(); }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        throw new Exception("Accepted " + why);
    }
    private static string Catalog(string local)
    {
        return Path.Combine(local, "Skyrim Special Edition", "ContentCatalog.txt");
    }
    /// <summary>
    /// Creates scope/name/Skyrim Special Edition and writes the catalog only when bytes is not
    /// null, so null gives an empty folder for the absent case. Returns the local-data path to hand
    /// to PrepareAt.
    /// </summary>
    private static string Local(string scope, string name, byte[] bytes)
    {
        string local = Path.Combine(scope, name);
        Directory.CreateDirectory(FileTransaction.NativePath(Path.GetDirectoryName(Catalog(local))));
        if (bytes != null) File.WriteAllBytes(FileTransaction.NativePath(Catalog(local)), bytes);
        return local;
    }
    private static byte[] Text(string s) { return new UTF8Encoding(false).GetBytes(s); }
    /// <summary>
    /// The runtime check here always passes. A null guard becomes a no-op, because PrepareAt
    /// refuses to modify without one.
    /// </summary>
    private static ContentCatalogCompatibilityResult RunAt(string local, Action guard = null, Action before = null, Func<string> suffix = null)
    {
        return ContentCatalogCompatibility.PrepareAt("unused synthetic game root", local,
            p => true, guard ?? (() => { }), before, suffix);
    }
    /// <summary>
    /// Besides matching bytes, the catalog must be the only file in its folder, proving no backup
    /// was made.
    /// </summary>
    private static void Intact(string local, byte[] bytes)
    {
        Check(File.ReadAllBytes(FileTransaction.NativePath(Catalog(local))).SequenceEqual(bytes), "Source bytes changed");
        Check(Directory.GetFiles(FileTransaction.NativePath(Path.GetDirectoryName(Catalog(local)))).Length == 1,
            "Unexpected backup or intermediate file");
    }
    public static void Run(string directory)
    {
        // These switches turn off legacy path handling and the long-path block, so the case beyond
        // 310 characters can run.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        var lines = new List<string>();
        string root = Path.Combine(Path.GetFullPath(directory), "content-catalog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(FileTransaction.NativePath(root));
        try
        {
            // A leading BOM and a second line check that the signature is found inside a realistic
            // file.
            byte[] incompatible = Text("\uFEFF" + Incompatible + "\r\nDawnfang & Duskfang\r\n");
            Check(ContentCatalogCompatibility.Classify(incompatible) == "incompatible-csv2-uuid", "Known crash token not detected");
            // Near misses: empty text, a non-GUID number, the token with a hyphen suffix or a word
            // prefix, a malformed GUID and free text must all fail to match.
            foreach (string unknown in new[] { "", "CSV2_123456789\r\n", Incompatible + "-extra", "prefix" + Incompatible, "CSV2_123-invalid", "arbitrary unknown text" })
                Check(ContentCatalogCompatibility.Classify(Text(unknown)) != "incompatible-csv2-uuid", "Unknown format matched");
            // 0xFF never occurs in valid UTF-8, so strict decoding fails.
            Check(ContentCatalogCompatibility.Classify(new byte[]{0xff,0xfe,0xff}) == "unknown-encoding", "Invalid encoding matched");
            // The NUL makes the content unknown even though the token is present.
            Check(ContentCatalogCompatibility.Classify(Text(Incompatible + "\0")) == "unknown-content", "Binary content matched");
            lines.Add("PASS exact known CSV2 UUID signature; numeric/empty/unknown/malformed/prefix/binary inputs do not trigger modification");

            var local = Local(root, "missing", null);
            // The folder exists without a catalog; the result must be absent and no file may be
            // created.
            Check(RunAt(local, null, null, null).Status == "absent" && !File.Exists(FileTransaction.NativePath(Catalog(local))), "Absent catalog created");
            local = Local(root, "other-runtime", incompatible);
            // Even with an incompatible catalog, a false runtime check returns before the throwing
            // guard is reached.
            Check(ContentCatalogCompatibility.PrepareAt("unused", local, p => false, () => { throw new Exception("guard invoked"); }, null, null).Status == "not-applicable-runtime", "Wrong runtime inspected");
            Intact(local, incompatible);
            // Each non-matching catalog gets its own folder. The status is not checked, only that
            // the file stays as it was.
            byte[][] nonKnown = new[] { Text("CSV2_123456789\r\n"), Text("unknown"), new byte[] { 0xff,0xfe,0xff }, Text(Incompatible + "\0") };
            foreach (var unchanged in nonKnown)
            {
                local = Local(root, Guid.NewGuid().ToString("N"), unchanged); RunAt(local, null, null, null); Intact(local, unchanged);
            }
            // One byte over the limit is caught by the length check before any read.
            local = Local(root, "oversized", new byte[ContentCatalogCompatibility.MaxBytes + 1]);
            Check(RunAt(local, null, null, null).Status == "unknown-size", "Oversized read");
            Intact(local, new byte[ContentCatalogCompatibility.MaxBytes + 1]);
            lines.Add("PASS absent, non1170 runtime, compatible/unknown/malformed/oversized files remain unchanged");

            // A successful rename must call the guard exactly twice.
            local = Local(root, "rename", incompatible); int guards = 0;
            // The backup must keep this last-write time as well as the bytes.
            var modified = File.GetLastWriteTimeUtc(FileTransaction.NativePath(Catalog(local)));
            var result = RunAt(local, () => guards++, null, null);
            Check(result.Status == "backed-up-incompatible" && guards == 2 && !File.Exists(FileTransaction.NativePath(Catalog(local))), "Known catalog not renamed exactly once");
            Check(File.ReadAllBytes(FileTransaction.NativePath(result.BackupPath)).SequenceEqual(incompatible) && File.GetLastWriteTimeUtc(FileTransaction.NativePath(result.BackupPath)) == modified, "Backup bytes or metadata changed");
            // With the catalog moved away, a second run reports absent and the folder still holds
            // only the one backup.
            Check(RunAt(local, null, null, null).Status == "absent" && Directory.GetFiles(FileTransaction.NativePath(Path.GetDirectoryName(Catalog(local)))).Length == 1, "Repeat duplicated backup");
            lines.Add("PASS exact-byte same-directory atomic backup with original timestamp; two idle guards; repeat is a no-op");

            string veryDeep = root;
            // Adds segments until the catalog path is at least 310 characters, past the
            // 260-character MAX_PATH.
            while (Path.Combine(veryDeep, "long-rename", "Skyrim Special Edition", "ContentCatalog.txt").Length < 310)
                veryDeep = Path.Combine(veryDeep, "catalog-long-path-segment");
            local = Local(veryDeep, "long-rename", incompatible);
            modified = File.GetLastWriteTimeUtc(FileTransaction.NativePath(Catalog(local)));
            result = RunAt(local, null, null, null);
            Check(result.BackupPath.Length > 310 && result.Status == "backed-up-incompatible" && !File.Exists(FileTransaction.NativePath(Catalog(local))), "Long source was not renamed");
            Check(File.ReadAllBytes(FileTransaction.NativePath(result.BackupPath)).SequenceEqual(incompatible) && File.GetLastWriteTimeUtc(FileTransaction.NativePath(result.BackupPath)) == modified, "Long backup bytes or metadata changed");
            Check(RunAt(local, null, null, null).Status == "absent", "Long path repeat was not a no-op");
            lines.Add("PASS explicit source/backup paths beyond MAX_PATH retain exact bytes and timestamp; repeat is a no-op");

            local = Local(root, "locked", incompatible);
            // A reader opened with FileShare.None makes the open in PrepareAt fail while it is
            // held. After release, the same file is renamed normally.
            using (var held = new FileStream(FileTransaction.NativePath(Catalog(local)), FileMode.Open, FileAccess.Read, FileShare.None))
                Reject(() => RunAt(local, null, null, null), "locked file");
            Intact(local, incompatible);
            Check(RunAt(local, null, null, null).Status == "backed-up-incompatible", "Retry after lock release failed");

            local = Local(root, "concurrent", incompatible); var changed = Text(Incompatible + " changed");
            // The hook rewrites the catalog between the first read and the reopen; the changed
            // bytes must be kept and no backup made.
            Reject(() => RunAt(local, null, () => File.WriteAllBytes(FileTransaction.NativePath(Catalog(local)), changed), null), "concurrent bytes");
            Intact(local, changed);
            local = Local(root, "concurrent-metadata", incompatible);
            // Only the write time moves back five minutes, with bytes unchanged, so the metadata
            // comparison alone must stop the rename.
            Reject(() => RunAt(local, null, () => File.SetLastWriteTimeUtc(FileTransaction.NativePath(Catalog(local)), DateTime.UtcNow.AddMinutes(-5)), null), "concurrent metadata");
            Intact(local, incompatible);
            lines.Add("PASS locked/read-unavailable catalog reports recoverable error; retry succeeds; concurrent content/metadata changes are retained and stop rename");

            local = Local(root, "collision", incompatible);
            // A fixed suffix makes the backup name predictable, so a file and then a folder can
            // occupy it first. The rename must replace neither.
            var existing = Path.Combine(Path.GetDirectoryName(Catalog(local)), "ContentCatalog.before-velrelix-fixed.txt.bak");
            File.WriteAllText(FileTransaction.NativePath(existing), "previous backup");
            Reject(() => RunAt(local, null, null, () => "fixed"), "existing backup");
            Check(File.ReadAllBytes(FileTransaction.NativePath(Catalog(local))).SequenceEqual(incompatible) && File.ReadAllText(FileTransaction.NativePath(existing)) == "previous backup", "Backup collision overwrote bytes");
            local = Local(root, "directory-collision", incompatible);
            Directory.CreateDirectory(FileTransaction.NativePath(Path.Combine(Path.GetDirectoryName(Catalog(local)), "ContentCatalog.before-velrelix-fixed.txt.bak")));
            Reject(() => RunAt(local, null, null, () => "fixed"), "backup directory");
            Check(File.ReadAllBytes(FileTransaction.NativePath(Catalog(local))).SequenceEqual(incompatible), "Failed atomic rename lost source");
            local = Local(root, "denied", incompatible);
            // The read-only attribute makes the delete-access open refuse the file before any
            // rename.
            File.SetAttributes(FileTransaction.NativePath(Catalog(local)), FileAttributes.ReadOnly);
            Reject(() => RunAt(local, null, null, null), "read-only file rename");
            Check(File.ReadAllBytes(FileTransaction.NativePath(Catalog(local))).SequenceEqual(incompatible), "Access failure lost source");
            File.SetAttributes(FileTransaction.NativePath(Catalog(local)), FileAttributes.Normal);
            lines.Add("PASS backup file/directory collisions and denied rename leave source intact; no overwrite or intermediate rollback required");

            local = Local(root, "idle-guard", incompatible);
            // A guard that throws on its first call stops the run before the second open.
            Reject(() => RunAt(local, () => { throw new IOException("game started"); }, null, null), "idle guard");
            Intact(local, incompatible);
            local = Local(root, "second-idle-guard", incompatible); guards = 0;
            // Throwing on the second call hits the guard that runs after verification, just before
            // the rename.
            Reject(() => RunAt(local, () => { guards++; if (guards == 2) throw new IOException("game started later"); }, null, null), "second idle guard");
            Intact(local, incompatible);
            local = Local(root, "runtime-race", incompatible); int calls = 0;
            // The runtime check passes only on its first call, so the recheck before the rename
            // fails.
            Reject(() => ContentCatalogCompatibility.PrepareAt("unused", local, p => ++calls == 1, () => { }, null, null), "runtime changed");
            Intact(local, incompatible);
            local = Local(root, "bad-suffix", incompatible);
            // Dots and a slash fall outside the suffix pattern.
            Reject(() => RunAt(local, null, null, () => "../elsewhere"), "backup path traversal");
            Intact(local, incompatible);
            lines.Add("PASS game-start guards, changed runtime and unsafe backup suffix stop before changes");

            string linked = Local(root, "link", null);
            string external = Local(root, "link-target", incompatible);
            // Flag 0x2 allows link creation without elevation where Windows permits it; otherwise
            // the case is recorded as SKIP. The link points at another folder's catalog, which
            // must keep its bytes.
            if (CreateSymbolicLinkW(FileTransaction.NativePath(Catalog(linked)), FileTransaction.NativePath(Catalog(external)), 0x2))
            {
                Reject(() => RunAt(linked, null, null, null), "file reparse point");
                Check(File.ReadAllBytes(FileTransaction.NativePath(Catalog(external))).SequenceEqual(incompatible), "Link target altered");
                lines.Add("PASS actual file symlink rejected and external target preserved");
            }
            else lines.Add("SKIP actual symlink creation unavailable; native handle reparse rejection remains implemented");
            lines.Add("ALL PASS");
        }
        catch (Exception error) { lines.Add("FAIL " + error); Environment.ExitCode = 1; }
        // The results file is written whether or not a case failed.
        File.WriteAllLines(FileTransaction.NativePath(Path.Combine(directory, "content-catalog-tests.txt")), lines, new UTF8Encoding(true));
    }
}
