/*
 * Runs RfadInstall, RfadCatalog, RfadOriginalGuard and RfadChunkCache against throwaway directory
 * trees built from tiny synthetic catalogues. Each scenario asserts which files get replaced,
 * backed up, preserved or left pending. Run creates one uniquely named area and calls the scenario
 * groups in a fixed order. It then runs the basic install checks and writes a PASS or FAIL line,
 * with the running check count, to rfad-install-tests.txt. Every scenario builds a Data catalogue
 * whose Fetch returns pre-framed chunks, so network use just means counting or forbidding Fetch
 * calls. The first failed check aborts the whole run by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class RfadInstallTests
{
    /// <summary>
    /// Count of assertions passed so far. Run resets it before the scenarios and reports it in both
    /// the PASS and FAIL lines, so on failure it shows how far the run got.
    /// </summary>
    private static int checks;

    /// <summary>
    /// A failed assertion throws a plain Exception carrying the message, which unwinds straight to
    /// Run's catch; a passed one only bumps the counter.
    /// </summary>
    private static void Check(bool ok, string text) { if (!ok) throw new Exception(text); checks++; }
    /// <summary>
    /// Passes only when the action throws IOException, ArgumentException or
    /// OperationCanceledException, or a subclass of one of them. Any other exception type is
    /// rethrown, so fetch callbacks that throw a plain Exception to forbid downloads still fail the
    /// run inside Reject. An action that returns normally fails the Check.
    /// </summary>
    private static void Reject(Action action, string text)
    {
        bool rejected = false;
        try { action(); }
        catch (Exception error)
        {
            // Subclasses count too, so cancellation raised by ThrowIfCancellationRequested inside
            // a fetch callback registers as a rejection.
            if (error is IOException || error is ArgumentException || error is OperationCanceledException)
                rejected = true;
            else throw;
        }
        Check(rejected, text);
    }
    /// <summary>
    /// Resolves to an absolute path before creating it, so later prefix comparisons and the \\?\
    /// long-path forms built from it start from a full path.
    /// </summary>
    private static string Make(string root, string name) { var p = Path.GetFullPath(Path.Combine(root, name)); Directory.CreateDirectory(p); return p; }
    /// <summary>
    /// Creates the parent directory first so fixtures can drop files deep inside mod folders that
    /// do not exist yet; an existing file is overwritten.
    /// </summary>
    private static void Write(string path, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); }
    private static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    /// <summary>
    /// Wraps raw bytes in a minimal Zstandard frame: a single-segment header with a one-byte
    /// content size, then one raw block marked as last. The block header packs size &lt;&lt; 3 with
    /// bit 0 set. For 7 bytes that is 7*8+1 = 57, written little-endian as 0x39, 0x00, 0x00.
    /// </summary>
    private static byte[] Frame(byte[] bytes)
    {
        // The content size occupies a single byte, so longer payloads cannot be described by this
        // frame layout.
        if (bytes.Length > 255) throw new Exception("Small test frame expected");
        var header = bytes.Length << 3 | 1;
        return new byte[] { 0x28, 0xB5, 0x2F, 0xFD, 0x20, (byte)bytes.Length, (byte)header, (byte)(header >> 8), (byte)(header >> 16) }
            .Concat(bytes).ToArray();
    }
    /// <summary>
    /// Shorthand for a plain run with no progress, idle, verification, template or finalize hooks;
    /// only root, catalogue sequence and the full flag vary. Data.Release(4) yields version
    /// "1.0.4", the string InstalledVersion results are compared with afterwards.
    /// </summary>
    private static void Install(string root, Data data, int sequence, bool full = false)
    {
        RfadInstall.RunAt(root, data.Release(sequence), full, CancellationToken.None, null, data.Fetch, () => { },
            null, false, null, null, false, null, null);
    }
    /// <summary>
    /// Lists backup payloads (*.bak, not their .json receipts) recursively through the \\?\ prefix,
    /// so deep mod paths beyond the legacy length limit still enumerate. Directory.GetFiles throws
    /// when the backups folder was never created, which is why the interrupted bulk case checks
    /// Directory.Exists first.
    /// </summary>
    private static string[] BackupFiles(string root) { return Directory.GetFiles(@"\\?\" + Path.Combine(root, ".rfad-update", "backups"), "*.bak", SearchOption.AllDirectories); }
    /// <summary>
    /// Requires exactly one backup whose receipt Path equals relative under ordinal, case-sensitive
    /// comparison and whose Hash matches the original bytes. It then checks that the receipt's
    /// Format, its Size, the stored bytes and the recomputed file hash all agree. Two receipts for
    /// the same path and hash count as a duplicate and fail.
    /// </summary>
    private static void ExactBackup(string root, string relative, string original)
    {
        // The hash covers the raw UTF-8 text, the same way Data.Add hashes file content, so it
        // equals the catalogue-style hash of those bytes.
        var hash = RfadCodec.Hash(Bytes(original));
        var serializer = new JavaScriptSerializer();
        // Backups without a sibling .json receipt are skipped here; the interrupted bulk case
        // inspects those separately.
        var candidates = BackupFiles(root).Where(p => File.Exists(p + ".json"))
            .Select(p => new { Path = p, Receipt = serializer.Deserialize<RfadInstallBackup>(File.ReadAllText(p + ".json")) })
            .Where(p => p.Receipt.Path == relative && p.Receipt.Hash == hash).ToArray();
        Check(candidates.Length == 1, "Expected one durable backup and path mapping: " + relative);
        var match = candidates[0];
        Check(match.Receipt.Format == 1 && match.Receipt.Size == Bytes(original).Length &&
              File.ReadAllBytes(match.Path).SequenceEqual(Bytes(original)) && RfadCodec.HashFile(match.Path) == hash,
              "Backup bytes or metadata differ: " + relative);
    }
    /// <summary>
    /// Covers adopting an install that already has unknown files in the RFAD_PATCH folder. Native
    /// files are aligned to signed targets with durable backups, and profile templates reach the
    /// finalize hook as signed bytes. A failing finalize leaves the update pending. Resume,
    /// repeated repair, corrupt backups, concurrent edits and bad template paths are each checked
    /// in turn.
    /// </summary>
    private static void ConversionTests(string area)
    {
        string root = Make(area, "native-conversion");
        var data = new Data();
        const string managed = "MO2/mods/RFAD_PATCH/";
        const string profile = "MO2/profiles/RFAD Graphics + gameplay mods/";
        // version.txt is catalogued as managed with target 20.10 while the fixture on disk holds
        // 11.01, so both it and native.esp must be replaced and backed up.
        data.Add(managed + "version.txt", "managed", "20.10");
        data.Add(managed + "native.esp", "managed", "SIGNED TARGET");
        data.Add(managed + "new.esp", "managed", "NEW TARGET");
        // Seed entries describe defaults; the personal map below writes different bytes at these
        // same paths, and each must survive every run in this method unchanged.
        data.Add(managed + "SKSE/Plugins/personal.ini", "seed", "OFFICIAL DEFAULT");
        data.Add("MO2/ModOrganizer.ini", "seed", "[General]\nselected_profile=OFFICIAL DEFAULT\n");
        data.Add(profile + "modlist.txt", "seed", "+TARGET MOD\n");
        data.Add(profile + "plugins.txt", "seed", "*Target.esp\n");
        data.Add(profile + "loadorder.txt", "seed", "Target.esp\n");
        string native = Path.Combine(root, managed + "native.esp");
        Write(native, Bytes("UNKNOWN AUTHOR PATCH"));
        Write(Path.Combine(root, managed + "version.txt"), Bytes("11.01"));
        // Player-owned files written before the first run. unlisted.esp, the save and the
        // overwrite file have no catalogue entry at all, while the others collide with seed paths.
        var personal = new Dictionary<string, string>
        {
            { "MO2/ModOrganizer.ini", "[General]\nselected_profile=Native\n" },
            { managed + "SKSE/Plugins/personal.ini", "PLAYER SETTING" },
            { managed + "unlisted.esp", "UNKNOWN EXTRA PRESERVED" },
            { profile + "modlist.txt", "+ORIGINAL MOD\n" }, { profile + "plugins.txt", "*Original.esp\n" }, { profile + "loadorder.txt", "Original.esp\n" },
            { "MO2/profiles/Native/saves/hero.ess", "SAVE SENTINEL" }, { "MO2/overwrite/private.txt", "OVERWRITE SENTINEL" }
        };
        foreach (var item in personal) Write(Path.Combine(root, item.Key), Bytes(item.Value));
        var templates = new[] { profile + "modlist.txt", profile + "plugins.txt", profile + "loadorder.txt" };
        var serializer = new JavaScriptSerializer();
        var paths = templates.Concat(new[] { "MO2/ModOrganizer.ini" });
        // Pre-seeds index.jsonl with receipts for the three profile files and ModOrganizer.ini
        // that describe the player's own bytes, size and current write time. The adoption must
        // keep these receipts rather than swap in target hashes, which is checked after the
        // resume.
        Write(Path.Combine(root, ".rfad-update", "index.jsonl"), Bytes(string.Join("\n", paths.Select(path => serializer.Serialize(new RfadInstallReceipt
        {
            Path = path, Hash = RfadCodec.Hash(Bytes(personal[path])), Size = Bytes(personal[path]).Length,
            WriteUtc = File.GetLastWriteTimeUtc(Path.Combine(root, path)).Ticks
        }))) + "\n"));

        // A separate root with no templates, finalize hook or index, showing that an ordinary run
        // by itself overwrites the unknown native patch and leaves one exact backup per replaced
        // file.
        string ordinary = Make(area, "ordinary-native-repair");
        Write(Path.Combine(ordinary, managed + "native.esp"), Bytes("UNKNOWN AUTHOR PATCH"));
        Write(Path.Combine(ordinary, managed + "version.txt"), Bytes("11.01"));
        Install(ordinary, data, 4);
        Check(RfadInstall.InstalledVersion(ordinary) == "1.0.4" &&
              File.ReadAllText(Path.Combine(ordinary, managed + "native.esp")) == "SIGNED TARGET",
            "Ordinary repair failed to align unknown native patch");
        ExactBackup(ordinary, managed + "native.esp", "UNKNOWN AUTHOR PATCH");
        ExactBackup(ordinary, managed + "version.txt", "11.01");

        int finalizes = 0;
        bool verified = false;
        // First finalize hook. At call time it asserts that nothing is published yet (no installed
        // version, pending.json present) and that it received the three signed template bodies
        // rather than the player's local copies. It also confirms that every personal file is
        // intact, then throws an IOException to simulate a failed profile step.
        Action<IDictionary<string, byte[]>> finalize = defaults =>
        {
            finalizes++;
            Check(RfadInstall.InstalledVersion(root) == null && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")),
                "Conversion completed before profile finalization");
            // defaults is keyed by the same relative template strings passed in; only the first
            // two bodies are compared, while the count pins all three.
            Check(defaults.Count == 3 && Encoding.UTF8.GetString(defaults[templates[0]]) == "+TARGET MOD\n" &&
                  Encoding.UTF8.GetString(defaults[templates[1]]) == "*Target.esp\n",
                "Profile callback received local instead of signed target templates");
            foreach (var item in personal)
                Check(File.ReadAllText(Path.Combine(root, item.Key)) == item.Value, "Conversion changed personal file: " + item.Key);
            throw new IOException("Synthetic profile finalization failure");
        };
        IOException firstFailure = null;
        // The ninth argument true plus the templates array route the run through finalize. The
        // verification callback only sets verified, so any call to it would be visible after the
        // injected failure.
        try { RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null, data.Fetch, () => { },
            r => verified = true, true, templates, finalize, false, null, null); }
        catch (IOException error) { firstFailure = error; }
        Check(firstFailure != null && firstFailure.Message == "Synthetic profile finalization failure",
            "Expected injected profile failure, received: " + (firstFailure == null ? "no exception" : firstFailure.ToString()));
        // A finalize failure must stop before verification and completion: one finalize call,
        // verified still false, and the version still unpublished.
        Check(finalizes == 1 && !verified && RfadInstall.InstalledVersion(root) == null, "Failed profile callback published readiness");
        Check(File.ReadAllText(native) == "SIGNED TARGET" &&
              File.ReadAllText(Path.Combine(root, managed + "new.esp")) == "NEW TARGET", "Conversion did not align managed native files");
        // Exactly two backups are expected: native.esp's "UNKNOWN AUTHOR PATCH" and version.txt's
        // "11.01". Personal files collide with seed paths but stay in place, so they add none.
        var backups = BackupFiles(root);
        Check(backups.Length == 2 && backups.Any(p => File.ReadAllText(p) == "UNKNOWN AUTHOR PATCH") &&
              backups.Any(p => File.ReadAllText(p) == "11.01"), "Durable native originals missing");
        foreach (var backup in backups)
        {
            var receipt = new JavaScriptSerializer().Deserialize<RfadInstallBackup>(File.ReadAllText(backup + ".json"));
            Check(receipt.Format == 1 && receipt.Hash == RfadCodec.HashFile(backup) &&
                  receipt.Size == new FileInfo(backup).Length && receipt.Path.StartsWith(managed, StringComparison.Ordinal),
                "Backup mapping incorrect");
        }
        // Resume run. The fetch callback throws IOException, so any redownload fails the run. The
        // verification hook asserts that finalize already ran a second time, fixing the order:
        // finalize, then verify, then publish.
        RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null,
            (c, s) => { throw new IOException("Resume redownloaded verified content"); }, () => { },
            p =>
            {
                Check(finalizes == 2 && RfadInstall.InstalledVersion(root) == null, "Final launch verification ran before profile callback");
                verified = true;
            },
            true, templates, defaults => { finalizes++; Check(defaults.Count == 3, "Resume lost target templates"); }, false, null, null);
        Check(verified && RfadInstall.InstalledVersion(root) == "1.0.4" &&
              !File.Exists(Path.Combine(root, ".rfad-update", "pending.json")), "Completed conversion not committed");
        // Still two backups after the resume, so originals that were already saved are not copied
        // again.
        Check(BackupFiles(root).Length == 2, "Resume duplicated native backups");
        foreach (var item in personal) Check(File.ReadAllText(Path.Combine(root, item.Key)) == item.Value, "Resume changed personal file");
        // Re-reads the index and requires each preserved path's receipt hash still to equal the
        // player's bytes, not the signed template.
        var matchingIndex = File.ReadAllLines(Path.Combine(root, ".rfad-update", "index.jsonl"))
            .Where(line => !string.IsNullOrWhiteSpace(line)).Select(serializer.Deserialize<RfadInstallReceipt>)
            .ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
            Check(matchingIndex[path].Hash == RfadCodec.Hash(Bytes(personal[path])),
                "Adoption fabricated target receipt for preserved original profile or selection");
        // "EDITED TARGET" has the same 13-byte length as "SIGNED TARGET", and the write time is
        // put back, so size and timestamp match the recorded receipt. The ordinary run with the
        // twelfth argument false must still detect and restore the content.
        var editedStamp = File.GetLastWriteTimeUtc(native);
        Write(native, Bytes("EDITED TARGET"));
        File.SetLastWriteTimeUtc(native, editedStamp);
        RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null, data.Fetch, () => { }, null,
            true, null, null, false, null, null);
        Check(File.ReadAllText(native) == "SIGNED TARGET", "Same-size/time patch was not restored");
        ExactBackup(root, managed + "native.esp", "EDITED TARGET");
        // Release 5 is a newer sequence, and this 20-byte edit differs in length, so it is
        // restored and a fourth backup appears.
        Write(native, Bytes("HIGHER SEQUENCE EDIT"));
        RfadInstall.RunAt(root, data.Release(5), false, CancellationToken.None, null, data.Fetch, () => { }, null,
            true, null, null, false, null, null);
        Check(File.ReadAllText(native) == "SIGNED TARGET", "Higher-sequence repair failed");
        ExactBackup(root, managed + "native.esp", "HIGHER SEQUENCE EDIT");
        // A full run at the same sequence. The backup count then reaches five: the two native
        // originals plus the three later edits.
        Write(native, Bytes("FULL VERIFICATION EDIT"));
        RfadInstall.RunAt(root, data.Release(5), true, CancellationToken.None, null, data.Fetch, () => { }, null,
            true, null, null, false, null, null);
        Check(File.ReadAllText(native) == "SIGNED TARGET" && BackupFiles(root).Length == 5 &&
              !File.Exists(Path.Combine(root, ".rfad-update", "pending.json")) && RfadInstall.InstalledVersion(root) == "1.0.5",
            "Full repair did not complete with retained originals");
        ExactBackup(root, managed + "native.esp", "FULL VERIFICATION EDIT");
        foreach (var item in personal)
            Check(File.ReadAllText(Path.Combine(root, item.Key)) == item.Value, "Repeated managed repair changed preserved adoption profile or personal file");

        // Corrupt-backup scenario. A finalize hook that throws leaves the adoption pending with a
        // durable backup of the unknown patch. The backup's bytes are then altered while its
        // receipt still describes the original.
        string backupRoot = Make(area, "conversion-corrupt-backup");
        var backupData = new Data();
        backupData.Add(managed + "native.esp", "managed", "SIGNED TARGET");
        string backupNative = Path.Combine(backupRoot, managed + "native.esp");
        Write(backupNative, Bytes("UNKNOWN AUTHOR PATCH"));
        Reject(() => RfadInstall.RunAt(backupRoot, backupData.Release(4), false, CancellationToken.None, null,
            backupData.Fetch, () => { }, null, true, null,
            defaults => { throw new IOException("Synthetic pending adoption"); }, false, null, null), "Incomplete adoption unexpectedly completed");
        // Single also asserts that only one backup holds the patch bytes.
        string durableBackup = BackupFiles(backupRoot).Single(p => File.ReadAllText(p) == "UNKNOWN AUTHOR PATCH");
        // Puts the unknown bytes back on the live file, so the rerun must reconcile against the
        // existing backup rather than treat it as a plain target.
        Write(backupNative, Bytes("UNKNOWN AUTHOR PATCH"));
        File.WriteAllText(durableBackup, "CORRUPTED BACKUP");
        // A full rerun must refuse once the stored backup no longer matches its receipt.
        // Afterwards neither the live file nor the damaged backup may have changed.
        Reject(() => RfadInstall.RunAt(backupRoot, backupData.Release(4), true, CancellationToken.None, null,
            backupData.Fetch, () => { }, null, true, null, null, false, null, null), "Corrupt existing conversion backup accepted");
        Check(File.ReadAllText(backupNative) == "UNKNOWN AUTHOR PATCH" &&
              File.ReadAllText(durableBackup) == "CORRUPTED BACKUP" &&
              RfadInstall.InstalledVersion(backupRoot) == null, "Backup rejection changed originals or uncertain backup");

        // Concurrent-edit scenario. The idle callback rewrites the source once the first backup
        // receipt appears, so the file changes after it was backed up but before it is replaced.
        string concurrent = Make(area, "conversion-concurrent");
        var one = new Data();
        one.Add(managed + "a.esp", "managed", "TARGET");
        string source = Path.Combine(concurrent, managed + "a.esp");
        Write(source, Bytes("SOURCE"));
        bool edited = false;
        Action concurrentIdle = () =>
        {
            string directory = Path.Combine(concurrent, ".rfad-update", "backups");
            // Matches *.bak.json under the long-path prefix; the edited flag limits the
            // interference to a single rewrite.
            if (!edited && Directory.Exists(directory) && Directory.GetFiles(@"\\?\" + directory, "*.bak.json", SearchOption.AllDirectories).Length > 0)
            {
                Write(source, Bytes("EXTERNAL EDIT"));
                edited = true;
            }
        };
        RfadInstall.RunAt(concurrent, one.Release(4), false, CancellationToken.None, null, one.Fetch, concurrentIdle,
            null, true, null, null, false, null, null);
        // Recovery means the target ends signed, the version publishes, and both the pre-edit and
        // post-edit bytes each have exactly one backup.
        Check(edited && File.ReadAllText(source) == "TARGET" && RfadInstall.InstalledVersion(concurrent) == "1.0.4",
            "One-off conversion conflict did not recover");
        ExactBackup(concurrent, managed + "a.esp", "SOURCE");
        ExactBackup(concurrent, managed + "a.esp", "EXTERNAL EDIT");

        // "../bad" escapes the root, so the run must be rejected, and no .rfad-update directory
        // may exist afterwards, meaning the check happens before any state is written.
        string invalid = Make(area, "conversion-invalid-template");
        Reject(() => RfadInstall.RunAt(invalid, one.Release(4), false, CancellationToken.None, null, one.Fetch, () => { },
            null, true, new[] { "../bad" }, null, false, null, null), "Invalid completion template accepted");
        Check(!Directory.Exists(Path.Combine(invalid, ".rfad-update")), "Invalid template created update state");
    }
    /// <summary>
    /// Exercises the size/time receipt index for managed files. A trusted index lets a run with the
    /// twelfth argument true skip reading files. A content check is still forced by changed
    /// metadata, a full repair, a new catalogue hash, a missing index, an install that never
    /// completed, and RFAD_PATCH paths.
    /// </summary>
    private static void ManagedUpdateCacheTests(string area)
    {
        string root = Make(area, "managed-fast-update");
        var data = new Data();
        data.Add("Data/cache.bin", "managed", "ORIGINAL");
        // Baseline install of "ORIGINAL" (8 bytes) at sequence 4, which writes the receipts the
        // later runs rely on.
        RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, false, null, null);
        string installed = Path.Combine(root, "Data/cache.bin");

        // Holding the file with FileShare.None makes any other open fail with a sharing
        // IOException. The run with the twelfth argument true still finishes and its fetch forbids
        // downloads, so it decided from the index without opening the file.
        using (var opened = new FileStream(installed, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null,
                (c, s) => { throw new IOException("Unchanged managed update downloaded content"); }, () => { }, null, true, null, null, true, null, null);
            Check(RfadInstall.InstalledVersion(root) == "1.0.4", "Cached managed update did not complete");
            // The same lock with full set must make the run read the file and hit the sharing
            // violation, which Reject accepts as IOException.
            Reject(() => { RfadInstall.RunAt(root, data.Release(4), true, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, true, null, null); },
                "Explicit full repair reused the fast index");
        }

        // "EDITED!!" keeps the 8-byte size, but the timestamp moves two seconds, so the index no
        // longer matches. The content must be restored and the edit backed up.
        var stamp = File.GetLastWriteTimeUtc(installed);
        Write(installed, Bytes("EDITED!!"));
        File.SetLastWriteTimeUtc(installed, stamp.AddSeconds(2));
        RfadInstall.RunAt(root, data.Release(4), false, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(installed) == "ORIGINAL" && BackupFiles(root).Any(p => File.ReadAllText(p) == "EDITED!!"),
            "Changed metadata was trusted or backup lost");

        // Same size and the exact previous timestamp hide this edit from the index; only full
        // hashing can catch it.
        stamp = File.GetLastWriteTimeUtc(installed);
        Write(installed, Bytes("HIDDEN!!"));
        File.SetLastWriteTimeUtc(installed, stamp);
        RfadInstall.RunAt(root, data.Release(4), true, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(installed) == "ORIGINAL" && BackupFiles(root).Any(p => File.ReadAllText(p) == "HIDDEN!!"),
            "Full repair missed same-size/time modification");

        // Release 5 changes the target hash. The receipt still matches the file's size and time
        // but names the old hash, so the file must be replaced.
        var replacement = new Data();
        replacement.Add("Data/cache.bin", "managed", "NEW DATA");
        RfadInstall.RunAt(root, replacement.Release(5), false, CancellationToken.None, null, replacement.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(installed) == "NEW DATA", "New catalogue hash was skipped by old receipt");

        // With index.jsonl deleted there is nothing to trust. "NO INDEX" is 8 bytes like "NEW
        // DATA", so only content hashing exposes it.
        File.Delete(Path.Combine(root, ".rfad-update", "index.jsonl"));
        Write(installed, Bytes("NO INDEX"));
        RfadInstall.RunAt(root, replacement.Release(5), false, CancellationToken.None, null, replacement.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(installed) == "NEW DATA", "Missing receipt index skipped verification");

        // A fresh root with a forged index claiming the file is ORIGINAL (size 8, current time),
        // but with no completed installation. The first run must ignore that index and restore the
        // file.
        string nativeRoot = Make(area, "native-stale-fast-index");
        string nativeFile = Path.Combine(nativeRoot, "Data/cache.bin");
        Write(nativeFile, Bytes("EDITED!!"));
        var serializer = new JavaScriptSerializer();
        Write(Path.Combine(nativeRoot, ".rfad-update", "index.jsonl"), Bytes(serializer.Serialize(new RfadInstallReceipt
        {
            Path = "Data/cache.bin", Hash = data.Files[0].Hash, Size = 8,
            WriteUtc = File.GetLastWriteTimeUtc(nativeFile).Ticks
        }) + "\n"));
        RfadInstall.RunAt(nativeRoot, data.Release(4), false, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(nativeFile) == "ORIGINAL" && BackupFiles(nativeRoot).Any(p => File.ReadAllText(p) == "EDITED!!"),
            "First adoption trusted stale index without completed installation");

        // Files under MO2/mods/RFAD_PATCH must be content-checked even when size and time match
        // the receipt. This holds both in the ordinary Install and in the run with the twelfth
        // argument true.
        string patchRoot = Make(area, "patch-same-size-time");
        var patchData = new Data();
        patchData.Add("MO2/mods/RFAD_PATCH/ChihSkillTree.esp", "managed", "ORIGINAL");
        Install(patchRoot, patchData, 4);
        string patch = Path.Combine(patchRoot, "MO2/mods/RFAD_PATCH/ChihSkillTree.esp");
        var patchStamp = File.GetLastWriteTimeUtc(patch);
        Write(patch, Bytes("EDITED!!"));
        File.SetLastWriteTimeUtc(patch, patchStamp);
        // Guards the fixture itself: if size or timestamp had drifted, the following restore would
        // prove nothing about forged metadata.
        Check(new FileInfo(patch).Length == 8 && File.GetLastWriteTimeUtc(patch) == patchStamp,
            "Patch fixture failed to retain cached size/time");
        Install(patchRoot, patchData, 4);
        Check(File.ReadAllText(patch) == "ORIGINAL", "Ordinary update trusted forged RFAD_PATCH size/time");
        ExactBackup(patchRoot, "MO2/mods/RFAD_PATCH/ChihSkillTree.esp", "EDITED!!");
        Write(patch, Bytes("HIDDEN!!"));
        // Single asserts the index holds one receipt. Its WriteUtc ticks are copied onto the
        // edited file, so the forgery matches the installer's own record exactly.
        var patchReceipt = new JavaScriptSerializer().Deserialize<RfadInstallReceipt>(
            File.ReadAllLines(Path.Combine(patchRoot, ".rfad-update", "index.jsonl")).Single());
        File.SetLastWriteTimeUtc(patch, new DateTime(patchReceipt.WriteUtc, DateTimeKind.Utc));
        RfadInstall.RunAt(patchRoot, patchData.Release(4), false, CancellationToken.None, null, patchData.Fetch, () => { }, null, true, null, null, true, null, null);
        Check(File.ReadAllText(patch) == "ORIGINAL", "Managed normal update trusted forged RFAD_PATCH size/time");
        ExactBackup(patchRoot, "MO2/mods/RFAD_PATCH/ChihSkillTree.esp", "HIDDEN!!");
    }
    /// <summary>
    /// Covers the protected set of original mod files: its scope and case-insensitive matching, and
    /// index use in ordinary runs. It also covers repair of edited or missing assets and
    /// preservation of unlisted extras and seeds. First adoption and a concurrent edit while an
    /// update is pending close it out.
    /// </summary>
    private static void OriginalManagedRepairTests(string area)
    {
        // ProtectedCount 401 pins the exact size of the guard's list, and mixed-case paths must
        // match because Windows names are case-insensitive.
        Check(RfadOriginalGuard.ProtectedCount == 401 &&
              RfadOriginalGuard.ProtectedPath("MO2/mods/RfaD - Graphics/textures/first.dds") &&
              RfadOriginalGuard.ProtectedPath("mo2/MODS/rfad - graphics/test.esp"),
            "Original protection scope or Windows name matching incorrect");
        // A sibling folder that merely shares the name as a prefix is outside the scope, and the
        // mod's meta.ini is excluded.
        Check(!RfadOriginalGuard.ProtectedPath("MO2/mods/RfaD - Graphics Personal/textures/a.dds") &&
              !RfadOriginalGuard.ProtectedPath("MO2/mods/RfaD - Graphics/meta.ini"),
            "Protected mod scope uses a prefix or includes mutable MO2 metadata");
        string root = Make(area, "original-protection");
        var data = new Data();
        data.Add("MO2/mods/RfaD - Graphics/textures/first.dds", "managed", "BASE FIRST");
        data.Add("MO2/mods/RfaD - Graphics/meshes/second.nif", "managed", "BASE SECOND");
        data.Add("MO2/mods/RFAD_PATCH/version.txt", "managed", "20.10");
        // A seed and an own mod sit beside the protected files, so later runs can show the seed is
        // kept and the own mod repaired.
        data.Add("MO2/mods/RfaD - Graphics/SKSE/Plugins/settings.ini", "seed", "DEFAULT");
        data.Add("MO2/mods/Own Gameplay/textures/test.dds", "managed", "OWN BASE");
        RfadInstall.RunAt(root, data.Release(5), false, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, false, null, null);
        string first = Path.Combine(root, "MO2/mods/RfaD - Graphics/textures/first.dds");
        string second = Path.Combine(root, "MO2/mods/RfaD - Graphics/meshes/second.nif");
        // With first.dds locked exclusively, an ordinary run must still complete from the verified
        // index without downloading. Full verification has to open the file and fails on the
        // sharing error.
        using (var opened = new FileStream(first, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            RfadInstall.RunAt(root, data.Release(5), false, CancellationToken.None, null,
                (c, s) => { throw new IOException("Unchanged protected asset downloaded"); }, () => { }, null,
                true, null, null, true, null, null);
            Check(RfadInstall.InstalledVersion(root) == "1.0.5", "Protected original bypassed normal verified index");
            Reject(() => { RfadInstall.RunAt(root, data.Release(5), true, CancellationToken.None, null, data.Fetch, () => { },
                null, true, null, null, true, null, null); }, "Full verification skipped a protected original asset");
        }

        // A new sequence with the ninth argument false. The edited protected file goes back to
        // BASE FIRST, the untouched second asset stays, and the edit is backed up.
        Write(first, Bytes("NEW AUTHOR"));
        int fetches = 0;
        RfadInstall.RunAt(root, data.Release(6), false, CancellationToken.None, null,
            (c, s) => { fetches++; return data.Fetch(c, s); },
            () => { }, null, false, null, null, false, null, null);
        Check(File.ReadAllText(first) == "BASE FIRST" && File.ReadAllText(second) == "BASE SECOND" &&
              RfadInstall.InstalledVersion(root) == "1.0.6" &&
              !File.Exists(Path.Combine(root, ".rfad-update", "pending.json")), "Ordinary original-file repair did not complete");
        ExactBackup(root, "MO2/mods/RfaD - Graphics/textures/first.dds", "NEW AUTHOR");
        // A full repeat with a throwing fetch must not download, must not rewrite first.dds (its
        // timestamp is compared) and must not add backups.
        var stamp = File.GetLastWriteTimeUtc(first);
        int backups = BackupFiles(root).Length;
        RfadInstall.RunAt(root, data.Release(6), true, CancellationToken.None, null,
            (c, s) => { throw new Exception("Repeated original repair downloaded"); }, () => { }, null, false, null, null, false, null, null);
        Check(File.GetLastWriteTimeUtc(first) == stamp && BackupFiles(root).Length == backups, "Repeated original repair rewrote bytes or backups");

        // The replacement catalogue changes both protected targets, so the restored BASE FIRST
        // becomes NEW AUTHOR. An unlisted file dropped into the protected folder must survive.
        var replacement = new Data();
        replacement.Add("MO2/mods/RfaD - Graphics/textures/first.dds", "managed", "NEW AUTHOR");
        replacement.Add("MO2/mods/RfaD - Graphics/meshes/second.nif", "managed", "NEXT SECOND");
        replacement.Add("MO2/mods/RFAD_PATCH/version.txt", "managed", "20.10");
        Write(Path.Combine(root, "MO2/mods/RfaD - Graphics/unlisted.dds"), Bytes("PERSONAL EXTRA"));
        RfadInstall.RunAt(root, replacement.Release(6), false, CancellationToken.None, null, replacement.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(first) == "NEW AUTHOR" && File.ReadAllText(second) == "NEXT SECOND" &&
              File.ReadAllText(Path.Combine(root, "MO2/mods/RfaD - Graphics/unlisted.dds")) == "PERSONAL EXTRA",
            "Exact source match or unlisted preservation failed");
        // Deleting one protected asset on its own must be repairable by a full run.
        File.Delete(second);
        RfadInstall.RunAt(root, replacement.Release(6), true, CancellationToken.None, null, replacement.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(second) == "NEXT SECOND", "Standalone missing original asset was not repairable");

        File.Delete(second); Write(first, Bytes("AUTHOR TWO"));  // Missing asset beside matching author content.
        // Release 7 names "AUTHOR TWO" for first.dds, which is already on disk, while second.nif
        // is missing. Both must end correct and the update must leave no pending state.
        var continuityLoss = new Data();
        continuityLoss.Add("MO2/mods/RfaD - Graphics/meshes/second.nif", "managed", "NEXT SECOND");
        continuityLoss.Add("MO2/mods/RfaD - Graphics/textures/first.dds", "managed", "AUTHOR TWO");
        continuityLoss.Add("MO2/mods/RFAD_PATCH/version.txt", "managed", "20.10");
        RfadInstall.RunAt(root, continuityLoss.Release(7), true, CancellationToken.None, null, continuityLoss.Fetch, () => { }, null, false, null, null, false, null, null);
        Check(File.ReadAllText(second) == "NEXT SECOND" && File.ReadAllText(first) == "AUTHOR TWO" &&
              !File.Exists(Path.Combine(root, ".rfad-update", "pending.json")) && RfadInstall.InstalledVersion(root) == "1.0.7",
            "Missing companion asset repair failed beside matching author content");

        // First adoption into a root holding an older native copy of a protected file: it is
        // replaced and the native bytes are backed up.
        string adoption = Make(area, "original-native-adoption");
        Write(Path.Combine(adoption, "MO2/mods/RfaD - Graphics/textures/first.dds"), Bytes("NATIVE OLD"));
        RfadInstall.RunAt(adoption, data.Release(5), false, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(Path.Combine(adoption, "MO2/mods/RfaD - Graphics/textures/first.dds")) == "BASE FIRST" &&
              BackupFiles(adoption).Any(p => File.ReadAllText(p) == "NATIVE OLD"), "First native adoption no longer accepted any original version");
        // After adoption, a player edit to the seed must survive a full run while the edited
        // own-mod file is restored to OWN BASE.
        string seed = Path.Combine(adoption, "MO2/mods/RfaD - Graphics/SKSE/Plugins/settings.ini");
        string own = Path.Combine(adoption, "MO2/mods/Own Gameplay/textures/test.dds");
        Write(seed, Bytes("PLAYER SETTING"));
        Write(own, Bytes("EDITED OWN"));
        RfadInstall.RunAt(adoption, data.Release(5), true, CancellationToken.None, null, data.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(seed) == "PLAYER SETTING" && File.ReadAllText(own) == "OWN BASE",
            "Original seed preservation or own-mod repair was changed");
        // Without index.jsonl there is no baseline, yet an ordinary run at release 6 must still
        // restore the protected file and back up the unknown bytes.
        File.Delete(Path.Combine(adoption, ".rfad-update", "index.jsonl"));
        Write(Path.Combine(adoption, "MO2/mods/RfaD - Graphics/textures/first.dds"), Bytes("NO BASELINE"));
        RfadInstall.RunAt(adoption, data.Release(6), false, CancellationToken.None, null, data.Fetch, () => { }, null, false, null, null, false, null, null);
        Check(File.ReadAllText(Path.Combine(adoption, "MO2/mods/RfaD - Graphics/textures/first.dds")) == "BASE FIRST", "No-index ordinary repair failed");
        ExactBackup(adoption, "MO2/mods/RfaD - Graphics/textures/first.dds", "NO BASELINE");

        // Race scenario. While the sequence 6 update is pending, the idle callback writes new
        // bytes to the protected file once. The run must reconcile, land on AFTER, publish 1.0.6
        // and keep a backup of the concurrent bytes.
        string race = Make(area, "original-concurrent");
        var raceData = new Data();
        raceData.Add("MO2/mods/RfaD - Graphics/textures/first.dds", "managed", "BEFORE");
        RfadInstall.RunAt(race, raceData.Release(5), false, CancellationToken.None, null, raceData.Fetch, () => { }, null, true, null, null, false, null, null);
        var next = new Data();
        next.Add("MO2/mods/RfaD - Graphics/textures/first.dds", "managed", "AFTER");
        bool edited = false;
        RfadInstall.RunAt(race, next.Release(6), false, CancellationToken.None, null, next.Fetch, () =>
        {
            if (!edited && File.Exists(Path.Combine(race, ".rfad-update", "pending.json")))
            {
                Write(Path.Combine(race, "MO2/mods/RfaD - Graphics/textures/first.dds"), Bytes("CONCURRENT AUTHOR"));
                edited = true;
            }
        }, null, true, null, null, false, null, null);
        Check(edited && File.ReadAllText(Path.Combine(race, "MO2/mods/RfaD - Graphics/textures/first.dds")) == "AFTER" &&
              RfadInstall.InstalledVersion(race) == "1.0.6", "Concurrent managed source did not reconcile");
        ExactBackup(race, "MO2/mods/RfaD - Graphics/textures/first.dds", "CONCURRENT AUTHOR");
    }
    /// <summary>
    /// Three MetaSkillsMenu JSON files act as runtime state. Defaults are installed when they are
    /// absent, but existing bytes and timestamps are kept across updates, repeats, index loss,
    /// adoption and retry, and they get no index receipt. Nearby authored files, including ones
    /// with look-alike names, are still repaired normally.
    /// </summary>
    private static void RuntimeMenuTests(string area)
    {
        var paths = new[]
        {
            "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMData.json",
            "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMHidden.json",
            "MO2/mods/Custom Skills Framework/interface/MetaSkillsMenu/MSM_FLASH_SETTINGS.json"
        };
        var initial = new Data();
        var next = new Data();
        for (int i = 0; i < paths.Length; i++)
        {
            initial.Add(paths[i], "managed", "{\"initial\":" + i + "}");
            // The next catalogue spells the third path in upper case, so runtime detection must
            // match it case-insensitively against the lower-case file already installed.
            next.Add(i == 2 ? paths[i].ToUpperInvariant() : paths[i], "managed", "{\"next\":" + i + "}");
        }
        initial.Add("Data/runtime-companion.bin", "managed", "BEFORE");
        next.Add("Data/runtime-companion.bin", "managed", "AFTER");

        string root = Make(area, "runtime-menu");
        Install(root, initial, 5);
        foreach (string path in paths)
            Check(File.ReadAllBytes(Path.Combine(root, path)).SequenceEqual(Bytes("{\"initial\":" + Array.IndexOf(paths, path) + "}")), "Fresh runtime defaults missing");
        Write(Path.Combine(root, paths[0]), Bytes("{\"player\":\"current skills\"}"));

        var expectedBytes = paths.ToDictionary(p => p, p => File.ReadAllBytes(Path.Combine(root, p)));
        var expectedTimes = paths.ToDictionary(p => p, p => File.GetLastWriteTimeUtc(Path.Combine(root, p)));
        // Chunk hashes of the next runtime defaults. The fetch callback throws if any of them is
        // requested, proving existing runtime files are not replaced. The companion file's chunk
        // is excluded because it must change.
        var runtimeChunks = new HashSet<string>(next.Files.Where(f => f.Path != "Data/runtime-companion.bin").SelectMany(f => f.Chunks));
        RfadInstall.RunAt(root, next.Release(6), false, CancellationToken.None, null,
            (c, s) => { if (runtimeChunks.Contains(c.Hash)) throw new Exception("Existing runtime state was downloaded"); return next.Fetch(c, s); },
            () => { }, null, true, null, null, true, null, null);
        foreach (string path in paths)
        {
            Check(File.ReadAllBytes(Path.Combine(root, path)).SequenceEqual(expectedBytes[path]) &&
                  File.GetLastWriteTimeUtc(Path.Combine(root, path)) == expectedTimes[path],
                "Update rewrote existing runtime bytes or timestamp: " + path);
        }
        Check(File.ReadAllText(Path.Combine(root, "Data/runtime-companion.bin")) == "AFTER" && RfadInstall.InstalledVersion(root) == "1.0.6",
            "Runtime preservation prevented unrelated update completion");
        // A case-insensitive search of the whole index text for each runtime path must find
        // nothing.
        string index = File.ReadAllText(Path.Combine(root, ".rfad-update", "index.jsonl"));
        Check(paths.All(p => index.IndexOf(p, StringComparison.OrdinalIgnoreCase) < 0), "Preserved generated state received an authoritative payload receipt");

        // Full and then index-less repeats are forbidden from downloading, and the runtime bytes
        // captured before the update must still be present.
        RfadInstall.RunAt(root, next.Release(6), true, CancellationToken.None, null,
            (c, s) => { throw new Exception("Full runtime repeat downloaded"); }, () => { }, null, true, null, null, false, null, null);
        File.Delete(Path.Combine(root, ".rfad-update", "index.jsonl"));
        RfadInstall.RunAt(root, next.Release(6), false, CancellationToken.None, null,
            (c, s) => { throw new Exception("No-index runtime repeat downloaded"); }, () => { }, null, true, null, null, false, null, null);
        foreach (string path in paths)
            Check(File.ReadAllBytes(Path.Combine(root, path)).SequenceEqual(expectedBytes[path]), "Full/no-index repeat changed runtime state: " + path);

        // Adoption root: every runtime file already holds player content before the first run, and
        // a full run must keep all three.
        string adoption = Make(area, "runtime-adoption");
        foreach (string path in paths) Write(Path.Combine(adoption, path), Bytes("{\"player\":\"adopted\"}"));
        RfadInstall.RunAt(adoption, next.Release(6), true, CancellationToken.None, null,
            (c, s) => { if (runtimeChunks.Contains(c.Hash)) throw new Exception("Adoption replaced existing runtime state"); return next.Fetch(c, s); }, () => { },
            null, true, null, null, false, null, null);
        foreach (string path in paths)
            Check(File.ReadAllText(Path.Combine(adoption, path)) == "{\"player\":\"adopted\"}", "Adoption lost existing runtime state: " + path);
        // Once deleted, the runtime files are installed from the next defaults, so their absence
        // is what triggers installation.
        for (int i = 0; i < paths.Length; i++) File.Delete(Path.Combine(adoption, paths[i]));
        RfadInstall.RunAt(adoption, next.Release(6), true, CancellationToken.None, null, next.Fetch, () => { }, null, true, null, null, false, null, null);
        for (int i = 0; i < paths.Length; i++)
            Check(File.ReadAllText(Path.Combine(adoption, paths[i])) == "{\"next\":" + i + "}", "Missing runtime default was not installed: " + paths[i]);

        // Retry scenario. The verification callback throws after files are written, so 1.0.5 stays
        // published and pending.json stays in place. The player then changes the runtime files
        // again, and the resumed full run must finish without downloads and keep those later
        // bytes.
        string retry = Make(area, "runtime-retry");
        Install(retry, initial, 5);
        foreach (string path in paths) Write(Path.Combine(retry, path), Bytes("{\"player\":\"before failure\"}"));
        Reject(() => RfadInstall.RunAt(retry, next.Release(6), false, CancellationToken.None, null, next.Fetch, () => { },
            r => { throw new IOException("Synthetic final verification failure"); }, true, null, null, false, null, null), "Runtime retry fixture did not stop at final verification");
        Check(RfadInstall.InstalledVersion(retry) == "1.0.5" && File.Exists(Path.Combine(retry, ".rfad-update", "pending.json")),
            "Interrupted runtime update published completion");
        foreach (string path in paths) Write(Path.Combine(retry, path), Bytes("{\"player\":\"after failure\"}"));
        RfadInstall.RunAt(retry, next.Release(6), true, CancellationToken.None, null,
            (c, s) => { throw new Exception("Runtime retry downloaded completed work"); }, () => { }, null, true, null, null, false, null, null);
        foreach (string path in paths) Check(File.ReadAllText(Path.Combine(retry, path)) == "{\"player\":\"after failure\"}", "Retry reset runtime data: " + path);
        Check(RfadInstall.InstalledVersion(retry) == "1.0.6" && !File.Exists(Path.Combine(retry, ".rfad-update", "pending.json")), "Runtime retry did not complete");

        // An ordinary authored file in the same menu folder; deleting it must trigger repair even
        // though the neighbouring runtime file is modified.
        const string definitions = "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/SkillDefinitions.json";
        var authored = new Data();
        authored.Add(paths[0], "managed", "{\"initial\":0}");
        authored.Add(definitions, "managed", "AUTHOR BASE");
        string missingOriginal = Make(area, "runtime-missing-original");
        Install(missingOriginal, authored, 5);
        Write(Path.Combine(missingOriginal, paths[0]), Bytes("{\"player\":\"changed\"}"));
        File.Delete(Path.Combine(missingOriginal, definitions));
        RfadInstall.RunAt(missingOriginal, authored.Release(6), true, CancellationToken.None, null, authored.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(Path.Combine(missingOriginal, definitions)) == "AUTHOR BASE" &&
              File.ReadAllText(Path.Combine(missingOriginal, paths[0])) == "{\"player\":\"changed\"}",
            "Generated cache falsely prevented ordinary authored-file repair");

        // The reverse case: the runtime file is missing and the authored file already matches the
        // next catalogue. The runtime default is installed, and the missing file is not treated as
        // an upstream deletion.
        string missingCache = Make(area, "runtime-missing-cache");
        Install(missingCache, authored, 5);
        File.Delete(Path.Combine(missingCache, paths[0]));
        Write(Path.Combine(missingCache, definitions), Bytes("AUTHOR NEXT"));
        var authoredNext = new Data();
        authoredNext.Add(paths[0], "managed", "{\"next\":0}");
        authoredNext.Add(definitions, "managed", "AUTHOR NEXT");
        RfadInstall.RunAt(missingCache, authoredNext.Release(6), true, CancellationToken.None, null, authoredNext.Fetch, () => { }, null, true, null, null, false, null, null);
        Check(File.ReadAllText(Path.Combine(missingCache, paths[0])) == "{\"next\":0}" &&
              File.ReadAllText(Path.Combine(missingCache, definitions)) == "AUTHOR NEXT",
            "Generated cache falsely counted as an upstream authored deletion");

        // Paths that resemble runtime files by folder, stem or name but are not the protected
        // trio. Each must be handled as ordinary authored content, repaired and backed up. Even
        // indices run full, odd ones ordinary.
        var neighbors = new[]
        {
            definitions, paths[0] + ".bak", paths[0].Replace(".json", ".pex"),
            "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSM_FLASH_SETTINGS.json",
            "MO2/mods/Custom Skills Framework/interface/MetaSkillsMenu/MSMData.json"
        };
        for (int i = 0; i < neighbors.Length; i++)
        {
            string neighborRoot = Make(area, "runtime-neighbor-" + i);
            var neighbor = new Data();
            neighbor.Add(paths[0], "managed", "{\"initial\":0}");
            neighbor.Add(neighbors[i], "managed", "AUTHOR BASE");
            Install(neighborRoot, neighbor, 5);
            Write(Path.Combine(neighborRoot, paths[0]), Bytes("{\"player\":\"changed\"}"));
            Write(Path.Combine(neighborRoot, neighbors[i]), Bytes("UNKNOWN AUTHOR"));
            RfadInstall.RunAt(neighborRoot, neighbor.Release(6), i % 2 == 0, CancellationToken.None, null, neighbor.Fetch, () => { }, null, false, null, null, false, null, null);
            Check(File.ReadAllText(Path.Combine(neighborRoot, neighbors[i])) == "AUTHOR BASE" &&
                  File.ReadAllText(Path.Combine(neighborRoot, paths[0])) == "{\"player\":\"changed\"}" &&
                  RfadInstall.InstalledVersion(neighborRoot) == "1.0.6" &&
                  !File.Exists(Path.Combine(neighborRoot, ".rfad-update", "pending.json")),
                "Adjacent authored repair or runtime preservation failed: " + neighbors[i]);
            ExactBackup(neighborRoot, neighbors[i], "UNKNOWN AUTHOR");
        }

        // A deleted authored script sits beside a changed runtime file and an already-updated
        // definitions file. The full run must restore the script, keep the runtime bytes and clear
        // pending.
        string deletion = Make(area, "runtime-real-deletion");
        const string script = "MO2/mods/6_2_Base/scripts/other.pex";
        var deleted = new Data();
        deleted.Add(paths[0], "managed", "{\"initial\":0}");
        deleted.Add(definitions, "managed", "AUTHOR BASE");
        deleted.Add(script, "managed", "AUTHORED SCRIPT");
        Install(deletion, deleted, 5);
        Write(Path.Combine(deletion, paths[0]), Bytes("{\"player\":\"changed\"}"));
        Write(Path.Combine(deletion, definitions), Bytes("AUTHOR NEXT"));
        File.Delete(Path.Combine(deletion, script));
        var restored = new Data();
        restored.Add(paths[0], "managed", "{\"next\":0}");
        restored.Add(definitions, "managed", "AUTHOR NEXT");
        restored.Add(script, "managed", "AUTHORED SCRIPT");
        RfadInstall.RunAt(deletion, restored.Release(6), true, CancellationToken.None, null, restored.Fetch, () => { }, null, false, null, null, false, null, null);
        Check(File.ReadAllText(Path.Combine(deletion, script)) == "AUTHORED SCRIPT" &&
              File.ReadAllText(Path.Combine(deletion, paths[0])) == "{\"player\":\"changed\"}" &&
              !File.Exists(Path.Combine(deletion, ".rfad-update", "pending.json")),
            "Companion authored repair changed runtime state or remained pending");
    }
    /// <summary>
    /// Runs a 161-file catalogue spread over RFAD_PATCH, a base mod, a protected original mod and
    /// an own mod. It runs twice: once as an ordinary repair, and once interrupted by cancellation
    /// first. Each pass checks targets, exact backups, untouched personal and already-current
    /// files, and download-free repeats.
    /// </summary>
    private static void GeneralManagedRepairTests(string area)
    {
        foreach (bool full in new[] { false, true })
        {
            string root = Make(area, full ? "bulk-managed-interrupted" : "bulk-managed-ordinary");
            var data = new Data();
            var targets = new Dictionary<string, string>();
            var unchanged = new Dictionary<string, string>();
            var currentSource = new Dictionary<string, DateTime>();
            string[] roots = { "MO2/mods/RFAD_PATCH/", "MO2/mods/6_2_Base/", "MO2/mods/RfaD - Graphics/", "MO2/mods/Own Gameplay/" };
            for (int i = 0; i < 160; i++)
            {
                // Even i gives meshes/part-i.nif and odd i gives scripts/part-i.pex, rotating
                // through the four roots; for i = 6 that is "MO2/mods/RfaD -
                // Graphics/meshes/part-6.nif".
                string path = roots[i % roots.Length] + (i % 2 == 0 ? "meshes/part-" : "scripts/part-") + i + (i % 2 == 0 ? ".nif" : ".pex");
                string text = "SIGNED BULK TARGET " + i;
                targets.Add(path, text);
                data.Add(path, "managed", text);
                // i % 5 sets the starting state: 0 leaves the file missing, 1 writes the signed
                // target already (recording its timestamp), and 2 to 4 write altered bytes that
                // must be backed up. Of 160 files that gives 32 missing, 32 current and 96
                // altered.
                if (i % 5 != 0)
                {
                    if (i % 5 == 1)
                    {
                        Write(Path.Combine(root, path), Bytes(text));
                        currentSource.Add(path, File.GetLastWriteTimeUtc(Path.Combine(root, path)));
                    }
                    else
                    {
                        string edited = "ALTERED ORIGINAL " + i;
                        Write(Path.Combine(root, path), Bytes(edited));
                        unchanged.Add(path, edited);
                    }
                }
            }
            data.Add("MO2/mods/RFAD_PATCH/version.txt", "managed", "20.10");
            targets.Add("MO2/mods/RFAD_PATCH/version.txt", "20.10");
            // version.txt also starts altered, so the altered set ends with 97 entries, the exact
            // backup count expected later.
            Write(Path.Combine(root, "MO2/mods/RFAD_PATCH/version.txt"), Bytes("NEWER UNRECOGNIZED AUTHOR PATCH"));
            unchanged.Add("MO2/mods/RFAD_PATCH/version.txt", "NEWER UNRECOGNIZED AUTHOR PATCH");
            var personal = new Dictionary<string, string>
            {
                { "MO2/mods/RFAD_PATCH/SKSE/Plugins/personal.ini", "PLAYER CUSTOM INI" },
                { "MO2/ModOrganizer.ini", "[General]\nselected_profile=Personal\n" },
                { "MO2/profiles/Personal/modlist.txt", "+PLAYER MOD\n" },
                { "MO2/profiles/Personal/plugins.txt", "*PLAYER.esp\n" },
                { "MO2/profiles/Personal/loadorder.txt", "PLAYER.esp\n" },
                { "MO2/profiles/Personal/saves/hero.ess", "PLAYER SAVE" },
                { "MO2/profiles/Personal/saves/hero.skse", "PLAYER COSAVE" },
                { "MO2/overwrite/personal.txt", "PLAYER OVERWRITE" },
                { "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMData.json", "{\"personalSkills\":true}" },
                { "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMHidden.json", "{\"personalHidden\":true}" },
                { "MO2/mods/Custom Skills Framework/interface/MetaSkillsMenu/MSM_FLASH_SETTINGS.json", "{\"personalSettings\":true}" }
            };
            // Each personal file is written first. Those outside saves and overwrite also get a
            // catalogue entry carrying a conflicting default: seed for the ini and profile files,
            // managed for the runtime menu JSON. The installer therefore sees a signed target at
            // the same path and must keep the player's bytes.
            foreach (var item in personal)
            {
                Write(Path.Combine(root, item.Key), Bytes(item.Value));
                if (item.Key.IndexOf("/saves/", StringComparison.Ordinal) < 0 && !item.Key.StartsWith("MO2/overwrite/", StringComparison.Ordinal))
                {
                    bool format = item.Key.EndsWith("personal.ini", StringComparison.Ordinal) || item.Key == "MO2/ModOrganizer.ini" ||
                        item.Key.StartsWith("MO2/profiles/", StringComparison.Ordinal);
                    data.Add(item.Key, format ? "seed" : "managed", "SIGNED DEFAULT MUST NOT REPLACE PERSONAL");
                }
            }
            // Two extras with no catalogue entry: one inside the protected original mod folder and
            // one in a player-added mod.
            personal.Add("MO2/mods/RfaD - Graphics/unlisted-extra.dds", "UNLISTED ORIGINAL EXTRA");
            personal.Add("MO2/mods/Player Added Mod/custom.esp", "PLAYER ADDED MOD");
            foreach (var item in personal)
                if (!File.Exists(Path.Combine(root, item.Key))) Write(Path.Combine(root, item.Key), Bytes(item.Value));
            // Timestamps are captured after all writes, so assertPersonal can prove no personal
            // file was rewritten even with identical bytes.
            var personalStamps = personal.ToDictionary(p => p.Key, p => File.GetLastWriteTimeUtc(Path.Combine(root, p.Key)));
            Action assertPersonal = () =>
            {
                foreach (var item in personal)
                    Check(File.ReadAllText(Path.Combine(root, item.Key)) == item.Value &&
                        File.GetLastWriteTimeUtc(Path.Combine(root, item.Key)) == personalStamps[item.Key],
                        "Bulk repair rewrote personal/runtime/extra file: " + item.Key);
            };
            // Interrupted variant: the 24th fetch cancels the token and throws, and Reject accepts
            // the OperationCanceledException. Interlocked is used because fetches can run on
            // several workers at once.
            if (full)
            {
                int fetched = 0;
                using (var stop = new CancellationTokenSource())
                    Reject(() => RfadInstall.RunAt(root, data.Release(8), false, stop.Token, null,
                        (c, s) => { if (Interlocked.Increment(ref fetched) == 24) { stop.Cancel(); s.ThrowIfCancellationRequested(); }
                            return data.Fetch(c, s); }, () => { }, null, false, null, null, false, null, null), "Bulk repair ignored cancellation");
                // fetched can exceed 24 because other workers may fetch before they observe the
                // cancellation.
                Check(fetched >= 24 && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")) &&
                      RfadInstall.InstalledVersion(root) == null, "Interrupted bulk repair published readiness or lost pending state");
                assertPersonal();
                // Backups present at the moment of interruption. Those with a receipt must hold
                // the exact altered bytes of the path they name. Those without one must still
                // equal a live source file, showing no source was replaced before its mapping was
                // durable.
                var partiallyBackedUp = Directory.Exists(Path.Combine(root, ".rfad-update", "backups")) ? BackupFiles(root) : new string[0];
                var partialSerializer = new JavaScriptSerializer();
                foreach (string backup in partiallyBackedUp)
                {
                    if (File.Exists(backup + ".json"))
                    {
                        var receipt = partialSerializer.Deserialize<RfadInstallBackup>(File.ReadAllText(backup + ".json"));
                        Check(unchanged.ContainsKey(receipt.Path) && File.ReadAllText(backup) == unchanged[receipt.Path],
                            "Interrupted bulk repair lost original backup");
                    }
                    else
                    {
                        // Single works because every altered text embeds its index, so each value
                        // is unique.
                        var current = unchanged.Single(p => p.Value == File.ReadAllText(backup));
                        Check(File.ReadAllText(Path.Combine(root, current.Key)) == current.Value,
                            "Source replaced before durable backup mapping");
                    }
                }
            }
            // The completion run is the same for both variants; for the interrupted one it resumes
            // the pending state.
            Install(root, data, 8);
            Check(RfadInstall.InstalledVersion(root) == "1.0.8" &&
                  !File.Exists(Path.Combine(root, ".rfad-update", "pending.json")), "Bulk managed repair did not finish");
            foreach (var item in targets)
                Check(File.ReadAllText(Path.Combine(root, item.Key)) == item.Value, "Bulk target not restored: " + item.Key);
            foreach (var item in unchanged)
                ExactBackup(root, item.Key, item.Value);
            // The backup count equals the altered set (97), so missing, already-current and
            // personal files produced none and no original was backed up twice.
            Check(BackupFiles(root).Length == unchanged.Count, "Bulk repair backed up missing/current/personal files or duplicated originals");
            assertPersonal();
            foreach (var item in currentSource)
                Check(File.GetLastWriteTimeUtc(Path.Combine(root, item.Key)) == item.Value, "Already-current bulk target was rewritten");
            // Snapshots each target's timestamp and the hash and timestamp of every backup and
            // receipt, so the repeats below can show nothing was rewritten.
            var verifiedStamps = targets.ToDictionary(p => p.Key, p => File.GetLastWriteTimeUtc(Path.Combine(root, p.Key)));
            var backupMetadata = BackupFiles(root).SelectMany(p => new[] { p, p + ".json" })
                .ToDictionary(p => p, p => new { Hash = RfadCodec.HashFile(p), Stamp = File.GetLastWriteTimeUtc(p) });

            // Ordinary and full repeats with a throwing fetch must leave every snapshot unchanged.
            foreach (bool repeatFull in new[] { false, true })
            {
                RfadInstall.RunAt(root, data.Release(8), repeatFull, CancellationToken.None, null, (c, s) =>
                    { throw new Exception("Repeated bulk repair downloaded verified target"); }, () => { }, null, false, null, null, false, null, null);
                foreach (var item in verifiedStamps)
                    Check(File.GetLastWriteTimeUtc(Path.Combine(root, item.Key)) == item.Value, "Repeated bulk repair rewrote target");
                Check(BackupFiles(root).Length == unchanged.Count, "Repeated bulk repair added backups");
                foreach (var item in backupMetadata)
                    Check(RfadCodec.HashFile(item.Key) == item.Value.Hash && File.GetLastWriteTimeUtc(item.Key) == item.Value.Stamp,
                        "Repeated bulk repair rewrote original backup or mapping");
                assertPersonal();
            }
        }
    }
    /// <summary>
    /// Leaves a pending repair with one backup of "ORIGINAL SOURCE". It then either retries with a
    /// differently cased catalogue path or tampers with one receipt field. The case-only retry must
    /// reuse the receipt; a wrong path, hash or size must make a full Install refuse without
    /// touching anything.
    /// </summary>
    private static void BackupMetadataTests(string area)
    {
        var serializer = new JavaScriptSerializer();
        foreach (string mode in new[] { "case-only", "wrong-path", "wrong-hash", "wrong-size" })
        {
            string root = Make(area, "backup-metadata-" + mode);
            var data = new Data();
            data.Add("MO2/mods/RFAD_PATCH/CaseAsset.esp", "managed", "SIGNED TARGET");
            string installed = Path.Combine(root, "MO2/mods/RFAD_PATCH/CaseAsset.esp");
            Write(installed, Bytes("ORIGINAL SOURCE"));
            // The verification callback throws, so files are replaced and backed up but the
            // release is not published.
            Reject(() => RfadInstall.RunAt(root, data.Release(9), false, CancellationToken.None, null, data.Fetch, () => { },
                r => { throw new IOException("Synthetic incomplete ordinary repair"); }, false, null, null, false, null, null), "Metadata fixture did not stop before completion");
            string backup = BackupFiles(root).Single(), metadataPath = backup + ".json";
            byte[] originalMetadata = File.ReadAllBytes(metadataPath);
            ExactBackup(root, "MO2/mods/RFAD_PATCH/CaseAsset.esp", "ORIGINAL SOURCE");
            // Puts back the source bytes the installer replaced, so the retry sees the same
            // original the backup describes.
            Write(installed, Bytes("ORIGINAL SOURCE"));
            if (mode == "case-only")
            {
                // Upper-casing the whole path names the same file on Windows. The full retry must
                // reuse the cached target without downloading, leave the receipt bytes identical,
                // and still have one backup.
                var spelled = new Data();
                spelled.Add("MO2/mods/RFAD_PATCH/CaseAsset.esp".ToUpperInvariant(), "managed", "SIGNED TARGET");
                RfadInstall.RunAt(root, spelled.Release(9), true, CancellationToken.None, null,
                    (c, s) => { throw new Exception("Case-only retry downloaded cached target"); }, () => { }, null, false, null, null, false, null, null);
                Check(File.ReadAllText(installed) == "SIGNED TARGET" && File.ReadAllBytes(metadataPath).SequenceEqual(originalMetadata) &&
                      BackupFiles(root).Length == 1, "Case-only catalogue spelling failed to reuse immutable backup mapping");
                continue;
            }
            var receipt = serializer.Deserialize<RfadInstallBackup>(Encoding.UTF8.GetString(originalMetadata));
            if (mode == "wrong-path") receipt.Path = "MO2/mods/RFAD_PATCH/OtherAsset.esp";
            if (mode == "wrong-hash") receipt.Hash = RfadCodec.Hash(Bytes("DIFFERENT ORIGINAL"));
            // For "wrong-size" the recorded Size grows by one, e.g. 15 becomes 16 for the 15-byte
            // "ORIGINAL SOURCE".
            if (mode == "wrong-size") receipt.Size++;
            Write(metadataPath, Bytes(serializer.Serialize(receipt)));
            byte[] tamperedMetadata = File.ReadAllBytes(metadataPath);
            Action snapshotRetry = () => Install(root, data, 9, true);
            Reject(snapshotRetry, "Invalid backup metadata accepted: " + mode);
            // After the refusal, the source, the backup bytes and the tampered receipt must all be
            // exactly as left, and no version may be published.
            Check(File.ReadAllText(installed) == "ORIGINAL SOURCE" && File.ReadAllText(backup) == "ORIGINAL SOURCE" &&
                  File.ReadAllBytes(metadataPath).SequenceEqual(tamperedMetadata) &&
                  RfadInstall.InstalledVersion(root) == null, "Invalid backup metadata failure changed source/evidence: " + mode);
        }
    }
    /// <summary>
    /// Exercises edits made while an update is pending or just after a backup receipt appears, plus
    /// sharing locks and cancellation during commit. Signed bytes must still land and concurrent
    /// bytes must be backed up. Retries must stay bounded, and resumes must reuse staged data
    /// without a second download.
    /// </summary>
    private static void ReconciliationTests(string area)
    {
        // largeFile only decides whether the target already exists with "OLD WATER"; with false
        // there is no file before the run.
        foreach (bool largeFile in new[] { false, true })
        {
            // The first change writes exactly the signed bytes and the second writes foreign
            // bytes; only the second may produce a backup.
            string[] changes = { "SIGNED WATER", "NEW EXTERNAL BYTES" };
            for (int item = 0; item < changes.Length; item++)
            {
                string changedText = changes[item];
                string root = Make(area, "reconcile-" + largeFile + "-" + changedText.Replace(' ', '-'));
                var data = new Data();
                data.Add("MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "managed", "SIGNED WATER");
                string target = Path.Combine(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds");
                if (largeFile) Write(target, Bytes("OLD WATER"));
                bool edited = false;
                int network = 0;
                Action idle = () =>
                {
                    if (!edited && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")))
                    {
                        Write(target, Bytes(changedText));
                        edited = true;
                    }
                };
                RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null,
                    (c, s) => { network++; return data.Fetch(c, s); }, idle, null, false, null, null, false, null, null);
                Check(edited && File.ReadAllText(target) == "SIGNED WATER" && RfadInstall.InstalledVersion(root) == "1.0.10",
                    "Single source change prevented signed repair");
                // The catalogue has one chunk, so at most one fetch is allowed for the whole
                // reconciliation.
                Check(network <= data.Chunks.Count, "Reconciliation downloaded the same payload again");
                if (changedText != "SIGNED WATER") ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", changedText);
                else Check(!Directory.Exists(Path.Combine(root, ".rfad-update", "backups")), "Already correct target was backed up/replaced");
                // A leftover .part file in stage would mean staged data outlived the successful
                // commit.
                Check(Directory.GetFiles(Path.Combine(root, ".rfad-update", "stage"), "*.part").Length == 0, "Completed repair retained staging data");
                // A full repeat must find everything verified and never call fetch.
                RfadInstall.RunAt(root, data.Release(10), true, CancellationToken.None, null,
                    (c, s) => { throw new Exception("Verified repeat downloaded again"); }, () => { }, null, false, null, null, false, null, null);
            }
        }

        // A player's documented settings/profile must never be substituted during a signed publication conflict.
        // Cover the seed path itself and two other personal-only paths, with and without an exercised seed upgrade.
        var personalPaths = new[] { "MO2/profiles/Personal/plugins.txt", "MO2/ModOrganizer.ini",
            "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMData.json" };
        // The .json runtime path is catalogued as managed and the others as seed; each run gets a
        // fresh GUID-named root.
        foreach (string path in personalPaths)
        {
            string root = Make(area, "personal-race-" + Guid.NewGuid().ToString("N"));
            var data = new Data();
            data.Add(path, path.EndsWith(".json") ? "managed" : "seed", "DEFAULT");
            bool edited = false;
            RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null, data.Fetch, () =>
            {
                if (!edited && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")))
                {
                    Write(Path.Combine(root, path), Bytes("PLAYER EDIT")); edited = true;
                }
            }, null, false, null, null, false, null, null);
            Check(edited && File.ReadAllText(Path.Combine(root, path)) == "PLAYER EDIT", "Concurrent personal file was overwritten: " + path);
            // The index may not mention the path at all, so the player's bytes never become a
            // recorded signed baseline.
            Check(!File.ReadAllText(Path.Combine(root, ".rfad-update", "index.jsonl")).Contains(path),
                "Personal bytes recorded as signed defaults");
            Install(root, data, 10, true);
            Check(File.ReadAllText(Path.Combine(root, path)) == "PLAYER EDIT", "Full repeat reset preserved personal file");
        }
        {
            // Seed upgrade over a prior official baseline (OLD DEFAULT at sequence 9). The player
            // edits plugins.txt while sequence 10 is pending, and a save under the same profile
            // must also survive the full repeat.
            string root = Make(area, "seed-upgrade-race");
            string path = "MO2/profiles/Personal/plugins.txt";
            var oldData = new Data(); oldData.Add(path, "seed", "OLD DEFAULT"); Install(root, oldData, 9);
            var next = new Data(); next.Add(path, "seed", "NEW DEFAULT");
            string save = Path.Combine(root, "MO2/profiles/Personal/saves/hero.ess");
            Write(save, Bytes("PERSONAL SAVE"));
            bool edited = false;
            RfadInstall.RunAt(root, next.Release(10), false, CancellationToken.None, null, next.Fetch, () =>
            {
                if (!edited && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")))
                { Write(Path.Combine(root, path), Bytes("PERSONAL PLUGINS")); edited = true; }
            }, null, false, null, null, false, null, null);
            Install(root, next, 10, true);
            Check(edited && File.ReadAllText(Path.Combine(root, path)) == "PERSONAL PLUGINS" && File.ReadAllText(save) == "PERSONAL SAVE",
                "Seed upgrade race reset personal profile/save");
        }

        // Backup-race loop: idle compares the number of *.bak.json receipts with edits and
        // rewrites the target whenever a new receipt appears. In the continuous variant this
        // happens for every receipt, otherwise only once.
        foreach (bool continuous in new[] { false, true })
        {
            string root = Make(area, "backup-race-" + continuous);
            var data = new Data();
            data.Add("MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "managed", "SIGNED WATER");
            string target = Path.Combine(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds");
            Write(target, Bytes("ORIGINAL"));
            int edits = 0, network = 0;
            Action idle = () =>
            {
                string backupDirectory = Path.Combine(root, ".rfad-update", "backups");
                if (Directory.Exists(backupDirectory) &&
                    Directory.GetFiles(backupDirectory, "*.bak.json", SearchOption.AllDirectories).Length > edits)
                {
                    if (continuous || edits == 0)
                    {
                        edits++;
                        Write(target, Bytes("EXTERNAL CHANGE " + edits));
                    }
                }
            };
            Action install = () => RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null,
                (c, s) => { network++; return data.Fetch(c, s); }, idle, null, false, null, null, false, null, null);
            // Continuous trace: receipts for ORIGINAL, CHANGE 1 and CHANGE 2 each trigger one
            // edit, so edits reaches 3. The installer then gives up with CHANGE 3 on disk and the
            // update pending. The resume, with no interference, backs up CHANGE 3 and commits
            // without fetching.
            if (continuous)
            {
                Reject(install, "Continuously changing file should not be overwritten");
                Check(edits == 3 && File.ReadAllText(target) == "EXTERNAL CHANGE 3", "Retry was unbounded or lost concurrent bytes");
                Check(RfadInstall.InstalledVersion(root) == null && File.Exists(Path.Combine(root, ".rfad-update", "pending.json")),
                    "Failed commit published completion");
                RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null,
                    (c, s) => { throw new Exception("Resume redownloaded staged data"); }, () => { }, null, false, null, null, false, null, null);
                ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "EXTERNAL CHANGE 3");
            }
            else
            {
                install();
                Check(edits == 1, "One-off backup mutation was not exercised");
                ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "EXTERNAL CHANGE 1");
            }
            Check(System.IO.File.ReadAllText(target) == "SIGNED WATER" && RfadInstall.InstalledVersion(root) == "1.0.10",
                "Backup reconciliation failed");
            // Across the failed attempt and the resume the payload is fetched once, and the
            // ORIGINAL backup is expected in both variants.
            Check(network == 1, "Backup reconciliation downloaded payload more than once");
            ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "ORIGINAL");
        }
        foreach (bool continuous in new[] { false, true })
        {
            // Commit-lock loop: once the first backup receipt exists, idle opens the target with
            // FileShare.None, so the commit hits a sharing violation. The progress hook counts the
            // retry phase and, in the one-off variant, releases the lock on the first retry.
            string root = Make(area, "commit-locked-" + continuous);
            var data = new Data();
            data.Add("MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "managed", "SIGNED WATER");
            string target = Path.Combine(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds");
            Write(target, Bytes("ORIGINAL"));
            FileStream blocker = null;
            bool locked = false;
            int retries = 0, network = 0;
            Action idle = () =>
            {
                string backupDirectory = Path.Combine(root, ".rfad-update", "backups");
                if (!locked && Directory.Exists(backupDirectory) &&
                    Directory.GetFiles(backupDirectory, "*.bak.json", SearchOption.AllDirectories).Length > 0)
                {
                    blocker = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.None);
                    locked = true;
                }
            };
            // The phase label is compared verbatim, so only progress reports with exactly this
            // text count as retries.
            Action<DistributionProgress> progress = p => { if (p.Phase == "Повторяем запись файла RFAD") { retries++;
                if (!continuous && blocker != null) { blocker.Dispose(); blocker = null; } } };
            Action install = () => RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, progress,
                (c, s) => { network++; return data.Fetch(c, s); }, idle, null, false, null, null, false, null, null);
            try
            {
                if (continuous) Reject(install, "Persistent sharing violation was ignored");
                else install();
            }
            finally { if (blocker != null) blocker.Dispose(); }
            // retries is 1 when the lock is released at the first retry and 2 when it is held
            // throughout, which shows the retry loop is bounded.
            Check(locked && retries == (continuous ? 2 : 1), "Sharing violation retries were missing or unbounded");
            if (continuous)
            {
                // With the lock held, the target keeps "ORIGINAL" and nothing is published. Once
                // the finally has released the lock, the resume commits from staged bytes without
                // fetching.
                Check(File.ReadAllText(target) == "ORIGINAL" && RfadInstall.InstalledVersion(root) == null,
                    "Locked target was changed or marked complete");
                RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null,
                    (c, s) => { throw new Exception("Locked commit redownloaded staged bytes"); }, () => { }, null, false, null, null, false, null, null);
            }
            Check(network == 1 && File.ReadAllText(target) == "SIGNED WATER" && RfadInstall.InstalledVersion(root) == "1.0.10",
                "Sharing retry did not resume with signed staged bytes");
            ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "ORIGINAL");
        }
        {
            // Cancellation during commit. After a backup receipt exists, idle writes new bytes and
            // cancels the token. The run must abort, leave those bytes and publish nothing; a
            // later resume must back them up and finish without downloading.
            string root = Make(area, "reconcile-cancel");
            var data = new Data();
            data.Add("MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "managed", "SIGNED WATER");
            string target = Path.Combine(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds");
            Write(target, Bytes("ORIGINAL"));
            Reject(() =>
            {
                using (var cancellation = new CancellationTokenSource())
                    RfadInstall.RunAt(root, data.Release(10), false, cancellation.Token, null,
                        data.Fetch, () =>
                        {
                            string directory = Path.Combine(root, ".rfad-update", "backups");
                            if (Directory.Exists(directory) && Directory.GetFiles(directory, "*.bak.json", SearchOption.AllDirectories).Length > 0)
                            {
                                Write(target, Bytes("CANCELLED EXTERNAL"));
                                cancellation.Cancel();
                            }
                        }, null, false, null, null, false, null, null);
            }, "Commit ignored cancellation");
            Check(File.ReadAllText(target) == "CANCELLED EXTERNAL" && RfadInstall.InstalledVersion(root) == null,
                "Cancellation overwrote source or committed installation");
            RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null,
                (c, s) => { throw new Exception("Cancelled commit redownloaded staged bytes"); }, () => { }, null, false, null, null, false, null, null);
            ExactBackup(root, "MO2/mods/Realistic Water Two SE/textures/effects/fxwhitewater01.dds", "CANCELLED EXTERNAL");
        }
    }

    /// <summary>
    /// Covers a seed whose catalogue entry carries ReplaceHashes: a file with a listed hash is
    /// upgraded to the new stock, other existing content is kept, and a missing file is installed.
    /// It also covers a player edit recorded by an earlier receipt and a concurrent edit during
    /// download. Finally it runs each rule RfadCatalog.Validate applies to such entries.
    /// </summary>
    private static void EnbDefaultUpdateTests(string area)
    {
        var data = new Data();
        data.Add("enbseries/enbeffect.fx.ini", "seed", "KAUZ STOCK CURRENT");
        var file = data.Files[0];
        // The single hash in the replacement list is that of the previous stock text, marking
        // those exact bytes as replaceable.
        file.ReplaceHashes = new[] { RfadCodec.Hash(Bytes("KAUZ STOCK PREVIOUS")) };
        var release = data.Release(1);
        // Format 2, the launcher version and the extra feature name together form the combination
        // Validate accepts at the end; legacy format 1 without them is rejected.
        release.Format = 2;
        release.MinimumLauncherVersion = RfadCatalog.LauncherFileVersion;
        release.RequiredFeatures = RfadCatalog.LayerFeatures.Concat(new[] { "rfad-enb-defaults-v1" }).ToArray();
        // null means no file exists before the run.
        string[] cases = { "KAUZ STOCK PREVIOUS", "PLAYER COLOUR TWEAK", "KAUZ STOCK CURRENT", null };

        foreach (bool repair in new[] { false, true })
        {
            foreach (bool full in new[] { false, true })
            {
                foreach (string stock in cases)
                {
                    string root = Make(area, "enb-" + Guid.NewGuid().ToString("N"));
                    string effect = Path.Combine(root, "enbseries/enbeffect.fx.ini".Replace('/', Path.DirectorySeparatorChar));
                    if (stock != null) Write(effect, Bytes(stock));
                    string local = Path.Combine(root, "enblocal.ini");
                    Write(local, Bytes("FPS=117; PERSONAL FG"));
                    string profile = Path.Combine(root, "MO2/profiles/Player/plugins.txt");
                    Write(profile, Bytes("*PLAYER.esp"));
                    int fetched = 0;
                    // All 32 combinations of the repair flag, the ninth argument and the starting
                    // content share the same release object.
                    RfadInstall.RunAt(root, release, repair, CancellationToken.None, null,
                        (c, t) => { fetched++; return data.Fetch(c, t); }, () => { }, null, full, null, null, false, null, null);
                    Check(File.ReadAllText(effect) == (stock == "PLAYER COLOUR TWEAK" ? "PLAYER COLOUR TWEAK" : "KAUZ STOCK CURRENT"),
                        "ENB stock migration or personal preservation failed");
                    // Exactly one fetch when the file must be written (previous stock or absent);
                    // none when the player's tweak or the current stock is already there.
                    Check(fetched == (stock == "KAUZ STOCK PREVIOUS" || stock == null ? 1 : 0), "ENB migration fetched unnecessary data");
                    Check(File.ReadAllText(local) == "FPS=117; PERSONAL FG" && File.ReadAllText(profile) == "*PLAYER.esp",
                        "ENB changed unrelated settings/profile");
                    if (stock == "KAUZ STOCK PREVIOUS") ExactBackup(root, "enbseries/enbeffect.fx.ini", "KAUZ STOCK PREVIOUS");
                    // A repeat full run may neither fetch nor change the file's timestamp.
                    var stamp = File.GetLastWriteTimeUtc(effect);
                    RfadInstall.RunAt(root, release, true, CancellationToken.None, null,
                        (c, t) => { throw new Exception("Repeat ENB download"); }, () => { }, null, false, null, null, false, null, null);
                    Check(File.GetLastWriteTimeUtc(effect) == stamp, "Repeat ENB migration rewrote file");
                }
            }
        }
        {
            // Receipt case: the previous stock is installed through an ordinary sequence 1
            // release, so a receipt records it, and then the player edits it. The ENB release, now
            // at sequence 2, must keep the edit without fetching.
            string root = Make(area, "enb-edited-receipt");
            var current = new Data();
            current.Add("enbseries/enbeffect.fx.ini", "seed", "KAUZ STOCK PREVIOUS");
            Install(root, current, 1);
            Write(Path.Combine(root, "enbseries/enbeffect.fx.ini".Replace('/', Path.DirectorySeparatorChar)), Bytes("PLAYER COLOUR TWEAK"));
            // Sets Sequence on the shared release, so the concurrent-edit block below also runs at
            // sequence 2.
            release.Sequence = 2;
            RfadInstall.RunAt(root, release, true, CancellationToken.None, null,
                (c, t) => { throw new Exception("Edited preset fetched"); }, () => { }, null, false, null, null, false, null, null);
            Check(File.ReadAllText(Path.Combine(root, "enbseries/enbeffect.fx.ini".Replace('/', Path.DirectorySeparatorChar))) == "PLAYER COLOUR TWEAK",
                "Receipt reset custom preset");
        }
        {
            // The progress hook writes the player's tweak when the download phase is reported,
            // after the previous stock was already on disk. Both the result and a no-fetch resume
            // must keep the tweak.
            string root = Make(area, "enb-concurrent-edit");
            string raceFile = Path.Combine(root, "enbseries/enbeffect.fx.ini".Replace('/', Path.DirectorySeparatorChar));
            Write(raceFile, Bytes("KAUZ STOCK PREVIOUS"));
            bool changed = false;
            RfadInstall.RunAt(root, release, true, CancellationToken.None, p =>
                {
                    if (!changed && p.Phase == "Скачиваем и устанавливаем RFAD") { Write(raceFile, Bytes("PLAYER COLOUR TWEAK")); changed = true; }
                }, data.Fetch, () => { }, null, false, null, null, false, null, null);
            Check(changed && File.ReadAllText(raceFile) == "PLAYER COLOUR TWEAK", "Concurrent preset edit not preserved");
            RfadInstall.RunAt(root, release, true, CancellationToken.None, null,
                (c, t) => { throw new Exception("Resume custom preset fetched"); }, () => { }, null, false, null, null, false, null, null);
            Check(File.ReadAllText(raceFile) == "PLAYER COLOUR TWEAK" && !File.Exists(Path.Combine(root, ".rfad-update/pending.json")),
                "ENB resume did not preserve edit");
        }

        // The full release passes once, counted by hand because Validate is not wrapped in Check;
        // each change below must then be rejected.
        string validation = Make(area, "enb-validation");
        RfadCatalog.Validate(release, validation);
        checks++;
        release.RequiredFeatures = RfadCatalog.LayerFeatures;
        Reject(() => RfadCatalog.Validate(release, validation), "ENB directive accepted without capability gate");
        release.RequiredFeatures = RfadCatalog.LayerFeatures.Concat(new[] { "rfad-enb-defaults-v1" }).ToArray();
        // Any path other than enbseries/enbeffect.fx.ini must be refused for a replacement
        // directive, including profile, overwrite, enblocal.ini and sibling ENB files.
        foreach (string path in new[] { "MO2/profiles/RFAD/plugins.txt", "MO2/overwrite/player.ini", "enblocal.ini",
            "enbseries/enbframegeneration.ini", "enbseries/enbantialiasing.ini", "Data/anything.ini" })
        {
            file.Path = path;
            Reject(() => RfadCatalog.Validate(release, validation), "Unrelated replacement path accepted");
        }
        file.Path = "enbseries/enbeffect.fx.ini";
        file.Policy = "managed";
        Reject(() => RfadCatalog.Validate(release, validation), "Managed replacement directive accepted");
        file.Policy = "seed";
        // Invalid lists: empty, a non-hash string, the target's own hash, and the same hash twice.
        foreach (string[] invalid in new[] { new string[0], new[] { "bad" }, new[] { file.Hash }, new[] { file.ReplaceHashes[0], file.ReplaceHashes[0] } })
        {
            file.ReplaceHashes = invalid;
            Reject(() => RfadCatalog.Validate(release, validation), "Invalid replacement hashes accepted");
        }
        file.ReplaceHashes = new[] { RfadCodec.Hash(Bytes("KAUZ STOCK PREVIOUS")) };
        release.Format = 1; release.MinimumLauncherVersion = null; release.RequiredFeatures = null;
        Reject(() => RfadCatalog.Validate(release, validation), "Legacy format accepted seed migration");
    }

    /// <summary>
    /// Pauses an install after its first chunk, moves the whole root to a new name and resumes
    /// there. Only the second chunk may be fetched, the file must join both parts, and a save in
    /// the tree must come through unchanged.
    /// </summary>
    private static void RenamedInstallResumeTest(string area)
    {
        string before = Make(area, "rename-before");
        string after = Path.GetFullPath(Path.Combine(area, "rename-after"));
        var data = new Data();
        // Two chunks, so cancelling on the second fetch leaves exactly one verified chunk behind.
        data.Add("Data/resume.bin", "managed", "FIRST", "SECOND");
        int fetched = 0;
        Write(Path.Combine(before, "MO2/profiles/Personal/saves/private.ess"), Bytes("PRIVATE SAVE"));

        Reject(() =>
        {
            using (var cancel = new CancellationTokenSource())
                RfadInstall.RunAt(before, data.Release(10), false, cancel.Token, null,
                    (c, t) =>
                    {
                        if (++fetched == 2) { cancel.Cancel(); t.ThrowIfCancellationRequested(); }
                        return data.Fetch(c, t);
                    }, () => { }, null, false, null, null, false, null, null);
        }, "Rename fixture did not pause");

        // Both paths must lie under the test area before Directory.Move runs, so a bad path cannot
        // move anything outside it.
        string suffix = Path.GetFullPath(area).TrimEnd('\\') + "\\";
        Check(Path.GetFullPath(before).StartsWith(suffix, StringComparison.OrdinalIgnoreCase) && after.StartsWith(suffix, StringComparison.OrdinalIgnoreCase), "Rename fixture escaped its test directory");
        Directory.Move(before, after);
        fetched = 0;
        RfadInstall.RunAt(after, data.Release(10), false, CancellationToken.None, null,
            (c, t) => { fetched++; return data.Fetch(c, t); }, () => { }, null, false, null, null, false, null, null);
        // fetched 1 means the first chunk came from the moved root rather than being fetched
        // again.
        Check(fetched == 1 && RfadInstall.InstalledVersion(after) == "1.0.10", "Closed installation could not resume at renamed root");
        Check(File.ReadAllText(Path.Combine(after, "Data/resume.bin")) == "FIRSTSECOND" && !Directory.Exists(before), "Rename resume used stale root or lost staged bytes");
        Check(File.ReadAllText(Path.Combine(after, "MO2/profiles/Personal/saves/private.ess")) == "PRIVATE SAVE", "Rename resume changed personal save");
    }

    /// <summary>
    /// Checks that the chunk cache is optional under Windows locks. A locked cached entry falls
    /// back to fetching, and a locked write waits and then gives up without failing the install.
    /// RfadChunkCache.Commit retries a sharing violation once and honours cancellation. Bad network
    /// data is still rejected while a valid cache entry is locked, and non-sharing errors surface.
    /// </summary>
    private static void CacheLockTests(string area)
    {
        foreach (bool persistent in new[] { false, true })
        {
            string root = Make(area, "cache-busy-" + persistent);
            var data = new Data();
            data.Add("Data/cache-test.bin", "managed", "VERIFIED PAYLOAD");
            var chunk = data.Chunks.Values.Single();
            // persistent here picks which cache file kind is pre-seeded: a .peer entry built by
            // PeerChunks.Compress, or a .zst frame.
            string path = Path.Combine(root, ".rfad-update", "cache", chunk.Hash + (persistent ? ".peer" : ".zst"));
            Write(path, persistent ? PeerChunks.Compress(Bytes("VERIFIED PAYLOAD")) : data.Stored[chunk.Hash]);
            int fetched = 0;
            // The exclusive handle makes the cached chunk unreadable, so the install has to fetch
            // once and check that payload instead.
            using (var blocker = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null, (c, t) =>
                {
                    fetched++; return data.Fetch(c, t);
                }, () => { }, null, false, null, null, false, null, null);
                Check(RfadInstall.InstalledVersion(root) == "1.0.10", "Busy optional cache blocked installation");
            }
            Check(fetched == 1 && File.ReadAllText(Path.Combine(root, "Data/cache-test.bin")) == "VERIFIED PAYLOAD", "Busy-cache fallback did not validate/apply payload");
            // After the lock is gone, a full repeat must complete without fetching.
            RfadInstall.RunAt(root, data.Release(10), true, CancellationToken.None, null, (c, t) =>
            {
                throw new Exception("Completed install redownloaded a cache miss");
            }, () => { }, null, false, null, null, false, null, null);
        }
        // Write-contention loop: the fetch callback writes stale bytes into the cache path and
        // locks it, so storing the verified chunk hits a sharing violation. Here persistent means
        // the lock stays held; otherwise the wait phase releases it.
        foreach (bool persistent in new[] { false, true })
        {
            string root = Make(area, "cache-write-busy-" + persistent);
            var data = new Data();
            data.Add("Data/cache-test.bin", "managed", "NEW VERIFIED");
            var chunk = data.Chunks.Values.Single();
            string path = Path.Combine(root, ".rfad-update", "cache", chunk.Hash + ".zst");
            FileStream blocker = null;
            int fetched = 0, waits = 0;
            try
            {
                // The wait phase is matched by its exact label. Each report counts once, and in
                // the transient variant the first one frees the cache file.
                RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, progress =>
                {
                    if (progress.Phase == "Ожидаем освобождения кэша RFAD")
                    {
                        waits++;
                        if (!persistent && blocker != null) { blocker.Dispose(); blocker = null; }
                    }
                }, (c, t) =>
                {
                    fetched++;
                    Write(path, Bytes("OLD CACHE"));
                    blocker = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    return data.Fetch(c, t);
                }, () => { }, null, false, null, null, false, null, null);
            }
            finally { if (blocker != null) blocker.Dispose(); }
            Check(fetched == 1 && waits > 0 && RfadInstall.InstalledVersion(root) == "1.0.10",
                "Cache write contention failed to recover without download retry");
            Check(File.ReadAllText(Path.Combine(root, "Data/cache-test.bin")) == "NEW VERIFIED", "Cache contention changed installed data");
            // With the lock held, the stale cache bytes stay as they were; once it is released,
            // the stored frame replaces them.
            Check(File.ReadAllBytes(path).SequenceEqual(persistent ? Bytes("OLD CACHE") : data.Stored[chunk.Hash]),
                "Busy cache changed without a successful atomic commit");
            // Temporary cache files created for the commit must be gone in both variants.
            Check(Directory.GetFiles(Path.GetDirectoryName(path), "*.tmp-*").Length == 0, "Unlocked private temporary cache was leaked");
        }

        // Direct Commit checks with the temporary file held open under FileShare.Read, which
        // blocks moving it. The wait callback fires once: in the transient variant it releases the
        // handle and the commit succeeds. Otherwise Commit returns false after that single wait
        // and the old destination stays.
        foreach (bool persistent in new[] { false, true })
        {
            string root = Make(area, "cache-temp-busy-" + persistent);
            string destination = Path.Combine(root, "chunk.zst");
            string temporary = destination + ".tmp-case";
            Write(temporary, Bytes("NEW"));
            Write(destination, Bytes("OLD"));
            int waits = 0;
            FileStream blocker = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                bool committed = RfadChunkCache.Commit(temporary, destination, CancellationToken.None, () =>
                {
                    waits++;
                    if (!persistent) { blocker.Dispose(); blocker = null; }
                });
                Check(committed == !persistent && waits == 1, "Temporary-file sharing retry missing or unbounded");
                Check(File.ReadAllText(destination) == (persistent ? "OLD" : "NEW"), "Cache commit damaged prior entry");
                // CleanupTemporary must leave a still-locked temporary in place without throwing,
                // and delete it once unlocked; the finally repeats it after the handle is
                // disposed.
                RfadChunkCache.CleanupTemporary(temporary);
                Check(File.Exists(temporary) == persistent, "Cleanup mishandled a locked temporary file");
            }
            finally
            {
                if (blocker != null) blocker.Dispose();
                RfadChunkCache.CleanupTemporary(temporary);
            }
        }

        {
            // The wait callback cancels the token, so Commit must throw OperationCanceledException
            // instead of retrying, and the destination keeps "OLD".
            string root = Make(area, "cache-cancel");
            string destination = Path.Combine(root, "chunk.zst");
            string temporary = destination + ".tmp-case";
            Write(temporary, Bytes("NEW"));
            Write(destination, Bytes("OLD"));
            using (var cancel = new CancellationTokenSource())
            using (var blocker = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                bool cancelled = false;
                try { RfadChunkCache.Commit(temporary, destination, cancel.Token, () => cancel.Cancel()); }
                catch (OperationCanceledException) { cancelled = true; }
                Check(cancelled && File.ReadAllText(destination) == "OLD", "Cache retry ignored cancellation or committed after cancellation");
            }
            RfadChunkCache.CleanupTemporary(temporary);
        }

        {
            // A valid cache entry is locked while the network returns a frame of wrong bytes, so
            // the install must reject it and write nothing. After the lock is gone, a rerun with a
            // throwing fetch must finish from the still-intact cache.
            string root = Make(area, "cache-invalid-under-lock");
            var data = new Data();
            data.Add("Data/test.bin", "managed", "CORRECT");
            var chunk = data.Chunks.Values.Single();
            string path = Path.Combine(root, ".rfad-update", "cache", chunk.Hash + ".zst");
            Write(path, data.Stored[chunk.Hash]);
            using (var blocker = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Reject(() => RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null, (c, t) =>
                    Frame(Bytes("WRONG!!")), () => { }, null, false, null, null, false, null, null), "Busy cache bypassed payload integrity");
            }
            Check(!File.Exists(Path.Combine(root, "Data/test.bin")) && RfadInstall.InstalledVersion(root) == null,
                "Bad network data was installed");
            RfadInstall.RunAt(root, data.Release(10), false, CancellationToken.None, null, (c, t) =>
            {
                throw new Exception("Failure destroyed valid cache");
            }, () => { }, null, false, null, null, false, null, null);
        }

        {
            // The destination is an existing directory, which is not a sharing violation. Commit
            // must throw IOException or UnauthorizedAccessException rather than report a soft
            // failure, and the directory must remain.
            string root = Make(area, "cache-path-error");
            string destination = Path.Combine(root, "chunk.zst");
            string temporary = Path.Combine(root, "temp.zst");
            Write(temporary, Bytes("DATA"));
            Directory.CreateDirectory(destination);
            bool threw = false;
            try { RfadChunkCache.Commit(temporary, destination, CancellationToken.None, null); }
            catch (IOException) { threw = true; }
            catch (UnauthorizedAccessException) { threw = true; }
            Check(threw && Directory.Exists(destination), "Non-sharing cache/path error was swallowed");
        }
    }

    /// <summary>
    /// Entry point. Any exception from any scenario lands in the catch, which writes FAIL with the
    /// current check count and the exception text and sets a non-zero exit code; reaching the end
    /// writes PASS with the count.
    /// </summary>
    internal static void Run(string root)
    {
        Directory.CreateDirectory(root);
        var result = Path.Combine(root, "rfad-install-tests.txt");
        try
        {
            checks = 0;
            // A GUID-named area keeps repeated runs under the same root from sharing state.
            var area = Make(root, "rfad-install-" + Guid.NewGuid().ToString("N"));
            CacheLockTests(area);
            RenamedInstallResumeTest(area);
            EnbDefaultUpdateTests(area);
            ReconciliationTests(area);
            ConversionTests(area);
            ManagedUpdateCacheTests(area);
            OriginalManagedRepairTests(area);
            RuntimeMenuTests(area);
            GeneralManagedRepairTests(area);
            BackupMetadataTests(area);
            var first = Make(area, "first");
            // A sibling directory with a sentinel file, checked after the first install and again
            // at the very end, to show installs never reach outside their own root.
            var untouched = Make(area, "VELRELIX-untouched");
            Write(Path.Combine(untouched, "sentinel.txt"), Bytes("VELRELIX PRIVATE"));

            var data = new Data();
            // Both files start with the chunk "COMMON", so the catalogue holds six distinct chunks
            // for five files and each must be fetched exactly once.
            data.Add("Data/shared-a.bin", "managed", "COMMON", "AAAA");
            data.Add("Data/shared-b.bin", "managed", "COMMON", "BBBB");
            data.Add("MO2/profiles/RFAD/modlist.txt", "seed", "+RFAD\r\n");
            data.Add("MO2/ModOrganizer.ini", "seed", "[General]\r\nselected_profile=RFAD\r\n");
            data.Add("MO2/profiles/RFAD/plugins.txt", "seed", "*BASE.esm\r\n");
            int network = 0;
            // Interlocked because fetches may run in parallel, as the concurrency scenario below
            // measures.
            RfadInstall.RunAt(first, data.Release(1), false, CancellationToken.None, null,
                (c, s) => { Interlocked.Increment(ref network); return data.Fetch(c, s); }, () => { }, null, false, null, null, false, null, null);
            Check(network == data.Chunks.Count, "Shared chunks downloaded more than once");
            // LatestSequence reads the recorded sequence; 1 matches Release(1).
            Check(RfadInstall.InstalledVersion(first) == "1.0.1" && RfadInstall.LatestSequence(first) == 1, "Completion/version state");
            Check(!File.Exists(Path.Combine(first, ".rfad-update", "pending.json")), "Pending marker remains after success");
            Check(File.ReadAllText(Path.Combine(untouched, "sentinel.txt")) == "VELRELIX PRIVATE", "Other collection changed");

            var file = Path.Combine(first, "Data", "shared-a.bin");
            var firstWrite = File.GetLastWriteTimeUtc(file);
            // The player edits the seeded modlist and the MO2 config. A full repeat must not
            // download, must not rewrite the unchanged managed file (checked by timestamp) and
            // must not reset those edits.
            var personal = Path.Combine(first, "MO2", "profiles", "RFAD", "modlist.txt");
            Write(personal, Bytes("+PLAYER PRIVATE MOD\r\n"));
            var mo2Config = Path.Combine(first, "MO2", "ModOrganizer.ini");
            Write(mo2Config, Bytes("PLAYER PRIVATE CONFIG"));
            RfadInstall.RunAt(first, data.Release(1), true, CancellationToken.None, null,
                (c, s) => { throw new Exception("Repeat downloaded"); }, () => { }, null, false, null, null, false, null, null);
            Check(File.GetLastWriteTimeUtc(file) == firstWrite, "Unchanged managed file rewritten");
            Check(File.ReadAllText(personal) == "+PLAYER PRIVATE MOD\r\n", "Full check reset personal modlist");
            Check(File.ReadAllText(mo2Config) == "PLAYER PRIVATE CONFIG", "Full check reset MO2 settings");

            // Update trace: COMMON and BBBB are already present, and modlist and ModOrganizer.ini
            // are player-edited, so their new defaults are skipped. That leaves NEW-A and the new
            // plugins body, hence exactly two fetches.
            var update = new Data();
            update.Add("Data/shared-a.bin", "managed", "COMMON", "NEW-A");
            update.Add("Data/shared-b.bin", "managed", "COMMON", "BBBB");
            update.Add("MO2/profiles/RFAD/modlist.txt", "seed", "+NEW DEFAULT\r\n");
            update.Add("MO2/ModOrganizer.ini", "seed", "[General]\r\nnew=true\r\n");
            update.Add("MO2/profiles/RFAD/plugins.txt", "seed", "*BASE.esm\r\n*NEW.esp\r\n");
            network = 0;
            RfadInstall.RunAt(first, update.Release(2), false, CancellationToken.None, null,
                (c, s) => { Interlocked.Increment(ref network); return update.Fetch(c, s); }, () => { }, null, false, null, null, false, null, null);
            Check(network == 2, "Incremental install failed to reuse target/cache chunks");
            Check(File.ReadAllText(file) == "COMMONNEW-A", "Update content incorrect");
            var plugins = Path.Combine(first, "MO2", "profiles", "RFAD", "plugins.txt");
            Check(File.ReadAllText(plugins) == "*BASE.esm\r\n*NEW.esp\r\n", "Unmodified official seed did not update");
            Check(File.ReadAllText(personal) == "+PLAYER PRIVATE MOD\r\n", "Updated release overwrote personal seed");
            Check(File.ReadAllText(mo2Config) == "PLAYER PRIVATE CONFIG", "Updated release overwrote personal MO2 config");
            // Two backups: the old shared-a bytes and the unedited official plugins.txt that the
            // new default replaced; each is read through the \\?\ prefix.
            var backups = Directory.GetFiles(Path.Combine(first, ".rfad-update", "backups"), "*.bak", SearchOption.AllDirectories);
            Check(backups.Length == 2 && backups.Any(p => File.ReadAllText(@"\\?\" + p) == "COMMONAAAA") &&
                backups.Any(p => File.ReadAllText(@"\\?\" + p) == "*BASE.esm\r\n"), "Old asset/official seed backup missing");
            RfadInstall.RunAt(first, update.Release(2), true, CancellationToken.None, null,
                (c, s) => { throw new Exception("Repeat updated defaults downloaded"); }, () => { }, null, false, null, null, false, null, null);
            // The index must keep the old official modlist hash, since the player's version was
            // not replaced, and record the new plugins hash.
            string index = File.ReadAllText(Path.Combine(first, ".rfad-update", "index.jsonl"));
            Check(index.Contains(data.Files.Single(f => f.Path.EndsWith("modlist.txt")).Hash) &&
                  index.Contains(update.Files.Single(f => f.Path.EndsWith("plugins.txt")).Hash),
                "Repeat discarded official seed baselines");
            // Installing sequence 1 after sequence 2 must be rejected.
            Reject(() => Install(first, data, 1), "Older release permitted");

            // Adoption of a root where a seed path already holds unknown content. It is kept
            // without download and no baseline receipt is invented, so a later seed default also
            // leaves it alone.
            var adopted = Make(area, "adopted");
            var existing = new Data();
            existing.Add("MO2/profiles/RFAD/plugins.txt", "seed", "*OFFICIAL.esm\r\n");
            string local = Path.Combine(adopted, "MO2", "profiles", "RFAD", "plugins.txt");
            Write(local, Bytes("*UNKNOWN PLAYER LIST.esm\r\n"));
            RfadInstall.RunAt(adopted, existing.Release(1), true, CancellationToken.None, null,
                (c, s) => { throw new Exception("Unknown seed downloaded"); }, () => { }, null, false, null, null, false, null, null);
            Check(File.ReadAllText(local) == "*UNKNOWN PLAYER LIST.esm\r\n", "Adoption overwrote unknown seed");
            Check(!File.ReadAllText(Path.Combine(adopted, ".rfad-update", "index.jsonl")).Contains("plugins.txt"),
                "Adoption invented official seed baseline");
            var later = new Data();
            later.Add("MO2/profiles/RFAD/plugins.txt", "seed", "*NEW OFFICIAL.esm\r\n");
            RfadInstall.RunAt(adopted, later.Release(2), false, CancellationToken.None, null,
                (c, s) => { throw new Exception("Unknown seed update downloaded"); }, () => { }, null, false, null, null, false, null, null);
            Check(File.ReadAllText(local) == "*UNKNOWN PLAYER LIST.esm\r\n", "Later release overwrote adopted personal seed");

            var parallel = Make(area, "parallel");
            var parallelData = new Data();
            // 36 files, enough to keep several workers busy at once.
            for (int i = 0; i < 36; i++) parallelData.Add("Data/parallel-" + i + ".bin", "managed", "PARALLEL CONTENT " + i);
            int active = 0, peak = 0;
            // Each fetch raises active and lifts peak with a compare-and-swap loop, so concurrent
            // raises never lose the highest value. It then sleeps 25 ms to make calls overlap and
            // lowers active in finally.
            RfadInstall.RunAt(parallel, parallelData.Release(1), false, CancellationToken.None, null, (c, s) =>
            {
                int now = Interlocked.Increment(ref active);
                int observed;
                do { observed = Volatile.Read(ref peak); }
                while (observed < now && Interlocked.CompareExchange(ref peak, now, observed) != observed);
                try { Thread.Sleep(25); return parallelData.Fetch(c, s); }
                finally { Interlocked.Decrement(ref active); }
            }, () => { }, null, false, null, null, false, null, null);
            // Concurrency must exceed one and stay at or below twelve, with every call finished.
            Check(peak > 1 && peak <= 12 && active == 0,
                "File workers exceeded their concurrency bound");

            // Pause trace: three chunks, and the second fetch cancels, so one verified chunk sits
            // in a single .part file while the update stays pending.
            var paused = Make(area, "paused");
            var resume = new Data();
            resume.Add("Data/resume.bin", "managed", "ONE-CHUNK", "TWO-CHUNK", "THREE-CHUNK");
            int calls = 0;
            using (var cancellation = new CancellationTokenSource())
                Reject(() => RfadInstall.RunAt(paused, resume.Release(3), false, cancellation.Token, null, (c, s) =>
                {
                    if (Interlocked.Increment(ref calls) == 2) { cancellation.Cancel(); s.ThrowIfCancellationRequested(); }
                    return resume.Fetch(c, s);
                }, () => { }, null, false, null, null, false, null, null), "Pause did not interrupt");
            Check(File.Exists(Path.Combine(paused, ".rfad-update", "pending.json")) && RfadInstall.InstalledVersion(paused) == null,
                "Paused install was marked complete");
            var partial = Directory.GetFiles(Path.Combine(paused, ".rfad-update", "stage"), "*.part").Single();
            Check(File.ReadAllText(partial) == "ONE-CHUNK", "Verified first chunk not retained");
            // Deleting the first chunk's cache entry shows the resume takes it from the .part
            // file: the run fetches only the remaining two chunks.
            var firstChunk = resume.Files[0].Chunks[0];
            File.Delete(Path.Combine(paused, ".rfad-update", "cache", firstChunk + ".zst"));
            calls = 0;
            RfadInstall.RunAt(paused, resume.Release(3), false, CancellationToken.None, null,
                (c, s) => { Interlocked.Increment(ref calls); return resume.Fetch(c, s); }, () => { }, null, false, null, null, false, null, null);
            Check(calls == 2 && File.ReadAllText(Path.Combine(paused, "Data", "resume.bin")) == "ONE-CHUNKTWO-CHUNKTHREE-CHUNK",
                "Resume redownloaded verified prefix");
            Check(!File.Exists(partial), "Stage file not consumed after success");

            // The network returns a frame of wrong bytes, so the hash check rejects it and nothing
            // is installed; a clean install afterwards succeeds.
            var corrupt = Make(area, "corrupt");
            var corrupted = new Data(); corrupted.Add("Data/bad.bin", "managed", "CORRECT");
            Reject(() => RfadInstall.RunAt(corrupt, corrupted.Release(1), false, CancellationToken.None, null,
                (c, s) => Frame(Bytes("WRONG!!")), () => { }, null, false, null, null, false, null, null), "Wrong hash accepted");
            Check(!File.Exists(Path.Combine(corrupt, "Data", "bad.bin")) && RfadInstall.InstalledVersion(corrupt) == null, "Corrupt file installed");
            Install(corrupt, corrupted, 1);
            Check(File.ReadAllText(Path.Combine(corrupt, "Data", "bad.bin")) == "CORRECT", "Corrupt download not recoverable");
            // A user change plus a damaged cached chunk: the full run must detect both, fetch once
            // and restore CORRECT.
            Write(Path.Combine(corrupt, "Data", "bad.bin"), Bytes("USER CHANGE"));
            Write(Path.Combine(corrupt, ".rfad-update", "cache", corrupted.Files[0].Chunks[0] + ".zst"), Bytes("CORRUPTED CACHE"));
            calls = 0;
            RfadInstall.RunAt(corrupt, corrupted.Release(1), true, CancellationToken.None, null,
                (c, s) => { Interlocked.Increment(ref calls); return corrupted.Fetch(c, s); }, () => { }, null, false, null, null, false, null, null);
            Check(calls == 1 && File.ReadAllText(Path.Combine(corrupt, "Data", "bad.bin")) == "CORRECT", "Damaged cache not repaired");

            // A throwing verification callback leaves the release unpublished but records sequence
            // 7 and keeps pending.json. The retry reaches verification without downloading and
            // publishes 1.0.7.
            var verification = Make(area, "verify-failure");
            var verifyData = new Data();
            verifyData.Add("Data/ready.bin", "managed", "READY");
            Reject(() => RfadInstall.RunAt(verification, verifyData.Release(7), false, CancellationToken.None, null,
                verifyData.Fetch, () => { }, r => { throw new IOException("Missing selected RFAD profile"); }, false, null, null, false, null, null), "Launch verification failure ignored");
            Check(RfadInstall.InstalledVersion(verification) == null && RfadInstall.LatestSequence(verification) == 7,
                "Failed verification published completion or lost sequence");
            Check(File.Exists(Path.Combine(verification, ".rfad-update", "pending.json")), "Failed verification lost forward state");
            bool verified = false;
            RfadInstall.RunAt(verification, verifyData.Release(7), false, CancellationToken.None, null,
                (c, s) => { throw new Exception("Verified file downloaded twice"); }, () => { }, r => verified = true, false, null, null, false, null, null);
            Check(verified && RfadInstall.InstalledVersion(verification) == "1.0.7", "Verification retry failed");

            var locked = Make(area, "locked");
            Directory.CreateDirectory(Path.Combine(locked, ".rfad-update"));
            // Holding install.lock open with FileShare.None stands for a second installer, and the
            // run must refuse.
            using (var held = new FileStream(Path.Combine(locked, ".rfad-update", "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Reject(() => Install(locked, verifyData, 7), "Concurrent RFAD installer allowed");
            // A malformed installed.json, and a JSON object with only Version and Sequence, must
            // both make LatestSequence throw rather than return a value.
            Write(Path.Combine(locked, ".rfad-update", "installed.json"), Bytes("BROKEN"));
            Reject(() => RfadInstall.LatestSequence(locked), "Malformed sequence silently accepted");
            Write(Path.Combine(locked, ".rfad-update", "installed.json"), Bytes("{\"Version\":\"1.0.1\",\"Sequence\":1}"));
            Reject(() => RfadInstall.LatestSequence(locked), "Incomplete sequence state accepted");
            // Path validation: parent traversal, the reserved device name CON and an alternate
            // data stream colon must all be refused.
            Reject(() => RfadInstall.Safe(first, "../outside"), "Traversal path allowed");
            Reject(() => RfadInstall.Safe(first, "Data/CON"), "Reserved device path allowed");
            Reject(() => RfadInstall.Safe(first, "Data/file:stream"), "Alternate stream path allowed");
            // A 206 response of 4 bytes labelled bytes 8-11 of 20 matches a request for 4 bytes at
            // offset 8. Each following case breaks one condition: a 200 status, a shifted start, a
            // 5-byte body, or an unknown total.
            RfadInstall.ValidateRange(System.Net.HttpStatusCode.PartialContent, 4, "bytes 8-11/20", 8, 4);
            checks++;
            Reject(() => RfadInstall.ValidateRange(System.Net.HttpStatusCode.OK, 4, "bytes 8-11/20", 8, 4), "Full response accepted for range");
            Reject(() => RfadInstall.ValidateRange(System.Net.HttpStatusCode.PartialContent, 4, "bytes 9-12/20", 8, 4), "Wrong offset accepted");
            Reject(() => RfadInstall.ValidateRange(System.Net.HttpStatusCode.PartialContent, 5, "bytes 8-12/20", 8, 4), "Oversized response accepted");
            Reject(() => RfadInstall.ValidateRange(System.Net.HttpStatusCode.PartialContent, 4, "bytes 8-11/*", 8, 4), "Unknown range total accepted");

            var longRoot = Make(area, "long-path");
            var longPathData = new Data();
            // The relative path is 201 characters ("Data/" plus segments of 75, 75 and 40
            // characters plus ".bin"), so with the area prefix it passes the classic 260-character
            // limit.
            var longRelative = "Data/" + new string('a', 75) + "/" + new string('b', 75) + "/" + new string('c', 40) + ".bin";
            longPathData.Add(longRelative, "managed", "LONG-PATH");
            Install(longRoot, longPathData, 1);
            var longInstalled = longRoot + "\\" + longRelative.Replace('/', '\\');
            Check(longInstalled.Length > 260 && File.ReadAllText(@"\\?\" + longInstalled) == "LONG-PATH", "Long-path installation failed");
            Check(File.ReadAllText(Path.Combine(untouched, "sentinel.txt")) == "VELRELIX PRIVATE", "Isolation sentinel changed");

            File.WriteAllText(result, "PASS " + checks + " RFAD installer checks: transient/persistent Windows locks on .zst/.peer cache reads, writes and unique temporary rename; bounded retry/cancellation, verified-memory fallback, corruption rejection, closed-root rename/resume with saves retained; ordinary managed repair across RFAD_PATCH/original/own mods, two 161-file mixed current/altered/missing bulk cases, interrupted repair and repeat without payload/backup rewrites; exact runtime-menu state preservation, adjacent authored repair, full/no-index/retry/adoption, durable deduplicated originals and .bak.json maps even without conversion, case-insensitive backup reuse and wrong path/hash/size refusal, concurrent-edit/corrupt-backup refusal, signed target templates before final profile/launch hooks, failed finalization and no-download resume, forced full hashing, personal profiles/seeds/saves/unknown extras preserved; real BLAKE3/Zstd codec, fresh/repeat/incremental install, shared cache/target chunk reuse, interrupted verified-part resume, checksum failure and corrupt cache repair, atomic old asset backup, pending/antirollback, concurrent install refusal, bounds/ranges, paths over260, sibling VELRELIX preservation. Synthetic tiny payloads only; no live game/full RFAD install/network call.", Encoding.UTF8);
        }
        catch (Exception problem)
        {
            File.WriteAllText(result, "FAIL " + checks + "\r\n" + problem, Encoding.UTF8);
            Environment.ExitCode = 1;
        }
    }
    /// <summary>
    /// In-memory catalogue and chunk store used by all scenarios: Add records files and
    /// deduplicates chunks, Release builds a catalogue at a given sequence, and Fetch serves stored
    /// frames.
    /// </summary>
    private sealed class Data
    {
        /// <summary>
        /// Framed chunk bytes keyed by the hash of their unframed content; Fetch returns these.
        /// </summary>
        public readonly Dictionary<string, byte[]> Stored = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, RfadChunk> Chunks = new Dictionary<string, RfadChunk>();
        public readonly List<RfadFile> Files = new List<RfadFile>();
        /// <summary>
        /// Each part becomes one chunk hashed over its raw bytes, and equal parts reuse one entry.
        /// The file hash covers the concatenation of all parts: for ("COMMON", "AAAA") it is the
        /// hash of "COMMONAAAA".
        /// </summary>
        public void Add(string path, string policy, params string[] parts)
        {
            var originals = parts.Select(Bytes).ToArray(); var hashes = new List<string>();
            foreach (var original in originals)
            {
                string hash = RfadCodec.Hash(original); hashes.Add(hash);
                if (!Chunks.ContainsKey(hash))
                {
                    var framed = Frame(original); Stored[hash] = framed;
                    // Pack nests by the first two and the next two hash characters; Offset is 0
                    // because each chunk has a pack of its own.
                    Chunks.Add(hash, new RfadChunk { Hash = hash, Size = original.Length, StoredSize = framed.Length, Offset = 0,
                        Pack = "objects/" + hash.Substring(0, 2) + "/" + hash.Substring(2, 2) + "/" + hash + ".zst" });
                }
            }
            var bytes = originals.SelectMany(b => b).ToArray();
            Files.Add(new RfadFile { Path = path, Policy = policy, Size = bytes.Length, Hash = RfadCodec.Hash(bytes), Chunks = hashes.ToArray() });
        }
        /// <summary>
        /// Version is "1.0." plus the sequence, so sequence 10 gives "1.0.10", the string
        /// InstalledVersion results are compared with. Files and Chunks are copied into fresh
        /// arrays on each call.
        /// </summary>
        public RfadRelease Release(int sequence)
        {
            return new RfadRelease { Format = 1, Product = "RFAD", BuildId = "rfad-se-by-immersive-chicken-n-2",
                Version = "1.0." + sequence, Sequence = sequence, Files = Files.ToArray(), Chunks = Chunks.Values.ToArray() };
        }
        /// <summary>
        /// Checks the token before returning, so a caller that cancels mid-run sees
        /// OperationCanceledException; an unknown hash throws KeyNotFoundException from the
        /// dictionary.
        /// </summary>
        public byte[] Fetch(RfadChunk c, CancellationToken stop) { stop.ThrowIfCancellationRequested(); return Stored[c.Hash]; }
    }
}
