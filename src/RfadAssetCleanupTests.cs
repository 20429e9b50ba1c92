/*
 * Exercises RfadAssetCleanup.ApplyAt against throwaway mod trees in which one older texture is
 * shadowed by a higher-priority winner. Each case builds a fresh fixture, serializes a cleanup
 * policy to JSON bytes, runs the cleanup with optional hooks, and asserts on the returned report,
 * the files on disk and the compressed backup. Run walks the cases in order, and static counters
 * track the fixture folders and passed checks. The outcome goes to result.txt in the area folder
 * as PASS with the check count or FAIL with the exception, which also sets a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Shared byte payloads and MO2-relative paths. Old sits in the lower-priority mod and Winner in
/// the higher one, so Old is the candidate for removal.
/// </summary>
internal static class RfadAssetCleanupTests {
    private static readonly byte[] Original = Encoding.UTF8.GetBytes("old superseded resource");
    private static readonly byte[] Current = Encoding.UTF8.GetBytes("current winning resource");
    private const string Old = "MO2/mods/Own Low/textures/environment/test.dds";
    private const string Winner = "MO2/mods/Own High/textures/environment/test.dds";
    private const string List = "MO2/profiles/RFAD - Pelvarix pack/modlist.txt";
    /// <summary>
    /// Incremented by every passing Check, then reported in the PASS line.
    /// </summary>
    private static int checks;
    /// <summary>
    /// Gives each Fixture its own subfolder (case1, case2, ...), so cases never share state on
    /// disk.
    /// </summary>
    private static int serial;
    
    /// <summary>
    /// Any failed assertion throws; Run's catch turns it into the FAIL result.
    /// </summary>
    private static void Check(bool value, string text) {
        if (!value) throw new Exception(text);
        checks++;
    }
    
    /// <summary>
    /// Lowercase hex SHA-256 with dashes stripped, so the result is 64 characters, the form the
    /// policy's Sha256 fields carry.
    /// </summary>
    private static string Sha(byte[] bytes) {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    
    private static byte[] Bytes(string s) {
        // Passing false omits the UTF-8 byte order mark, so written files hold exactly the
        // characters given.
        var encoding = new UTF8Encoding(false);
        return encoding.GetBytes(s);
    }
    
    /// <summary>
    /// Converts the forward-slash relative path to a Windows path under root and creates missing
    /// folders first, so any nested location can be seeded.
    /// </summary>
    private static void Put(string root, string path, byte[] bytes) {
        var p = Path.Combine(root, path.Replace('/', '\\'));
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, bytes);
    }
    
    /// <summary>
    /// Returns null rather than throwing when the file is gone, which lets checks write Get(...) ==
    /// null for removed files.
    /// </summary>
    private static byte[] Get(string root, string path) {
        var p = Path.Combine(root, path.Replace('/', '\\'));
        return File.Exists(p) ? File.ReadAllBytes(p) : null;
    }
    
    /// <summary>
    /// Only an IOException counts as the expected failure; any other exception escapes and fails
    /// the whole run.
    /// </summary>
    private static void Throws(Action action, string text) {
        var threw = false;
        try { action(); } catch (IOException) { threw = true; }
        Check(threw, text);
    }
    
    /// <summary>
    /// Same pattern as Throws, but only OperationCanceledException counts, so cancellation is told
    /// apart from I/O failures.
    /// </summary>
    private static void Canceled(Action action, string text) {
        var threw = false;
        try { action(); } catch (OperationCanceledException) { threw = true; }
        Check(threw, text);
    }
    
    /// <summary>
    /// Seeds the baseline: identical-looking loser and winner files plus a profile list where Own
    /// High is listed above Own Low, so Own High wins.
    /// </summary>
    private static string Fixture(string area) {
        var root = Path.Combine(area, "case" + (++serial));
        Put(root, Old, Original);
        Put(root, Winner, Current);
        Put(root, List, Bytes("# Mod Organizer\n+Own High\n+Own Low\n+Native\n"));
        
        return root;
    }
    
    /// <summary>
    /// Baseline policy that permits deleting only from Own Low, marks Native as protected, and
    /// describes one file with its exact size, hash and single approved winner.
    /// </summary>
    private static RfadCleanupPolicy Policy() {
        return new RfadCleanupPolicy {
            Format = 1,
            Product = "RFAD-Pelvarix-AssetCleanup",
            Revision = "test",
            MinimumSequence = 6,
            AllowedMods = new[] { "Own Low" },
            ProtectedMods = new[] { "Native" },
            Files = new[] {
                new RfadCleanupFile {
                    // Size and Sha256 match Original, so an unmodified Old qualifies, while edits
                    // to Old or Winner make the hashes differ.
                    Path = Old,
                    Size = Original.Length,
                    Sha256 = Sha(Original),
                    Blake3 = new string('a', 64),
                    Winners = new[] {
                        new RfadCleanupWinner { Path = Winner, Size = Current.Length, Sha256 = Sha(Current) }
                    }
                }
            }
        };
    }
    
    /// <summary>
    /// Sequence 6 equals the policy's MinimumSequence. With retained true, the release's file list
    /// names Old as managed, which the tests expect to block deletion.
    /// </summary>
    private static RfadRelease Release(long sequence = 6, bool retained = false) {
        return new RfadRelease {
            Product = "RFAD",
            BuildId = "rfad-se-by-immersive-chicken-n-2",
            Version = "1.0.6",
            Sequence = sequence,
            Files = retained
                ? new[] { new RfadFile { Path = Old, Size = Original.Length, Hash = new string('a', 64), Policy = "managed" } }
                : new RfadFile[0]
        };
    }
    
    /// <summary>
    /// Every parameter is optional. Null release and policy fall back to the baseline builders. The
    /// hook receives progress strings such as "backed-up:" or "retired:", idle is the busy or
    /// cancel guard, and progress reports done/total counts.
    /// </summary>
    private static RfadCleanupReport Apply(string root, RfadRelease release = null, RfadCleanupPolicy policy = null, Action<string> hook = null, Action idle = null, Action<int, int> progress = null) {
        // Raises the serializer length limit to 16 * 1024 * 1024 = 16,777,216 characters.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        var data = Bytes(serializer.Serialize(policy ?? Policy()));
        // The policy is handed over as a delegate returning the serialized bytes, not as an
        // object, so the cleanup parses it itself.
        return RfadAssetCleanup.ApplyAt(root, release ?? Release(), idle, delegate { return data; }, hook, progress);
    }
    
    /// <summary>
    /// Asserts that the backups folder holds exactly one zip whose single entry decompresses back
    /// to Original, so a repeated or resumed run must reuse the backup instead of adding another.
    /// </summary>
    private static void BackupExact(string root) {
        var backups = Directory.GetFiles(Path.Combine(root, ".rfad-update", "graphics-retired", "backups"), "*.zip");
        Check(backups.Length == 1, "Exactly one content-addressed backup");
        using (var input = File.OpenRead(backups[0]))
        using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
        using (var stream = archive.Entries.Single().Open())
        using (var memory = new MemoryStream()) {
            stream.CopyTo(memory);
            Check(memory.ToArray().SequenceEqual(Original), "Compressed backup reconstructs original bytes");
        }
    }

    public static void Run(string area) {
        area = Path.GetFullPath(area);
        // Refuses any path outside the fixed workspace prefix and any folder that already exists.
        // Because this throws before the try block, no result.txt is written in that case.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase) || Directory.Exists(area))
            throw new IOException("Fresh isolated area required");
        Directory.CreateDirectory(area);
        // Reset so that a second Run in the same process starts again at case1 and counts from
        // zero.
        checks = 0; serial = 0;
        try {
            var root = Fixture(area);
            var before = Get(root, List);
            // Baseline case: exactly one file is removed, its byte count is reported, and the
            // winner and profile bytes are untouched.
            var report = Apply(root);
            Check(report.Removed == 1 && report.RemovedActiveBytes == Original.Length && Get(root, Old) == null, "Only covered loser removed");
            Check(Get(root, Winner).SequenceEqual(Current) && Get(root, List).SequenceEqual(before), "Winner and profile unchanged");
            BackupExact(root);
            // The second run on the same tree finds the loser already gone and counts it as
            // AlreadyAbsent, not Removed.
            report = Apply(root);
            Check(report.Removed == 0 && report.AlreadyAbsent == 1, "Repeat is idempotent");
            BackupExact(root);

            // public catalogue predecessor ignores cleanup
            root = Fixture(area); report = Apply(root, Release(5));
            Check(report.Removed == 0 && Get(root, Old).SequenceEqual(Original), "Old public catalogue never triggers cleanup");

            root = Fixture(area); report = Apply(root, Release(6, true));
            Check(report.Removed == 0 && report.Preserved == 1 && Get(root, Old) != null, "Destination catalogue still owns file: preserve");

            // Each of the following cases changes one input (loser bytes, winner bytes, extra
            // profiles, disabled rows, foreign providers) and expects the loser to be kept and
            // counted as Preserved.
            root = Fixture(area); Put(root, Old, Bytes("personal edit"));
            report = Apply(root);
            Check(report.Preserved == 1 && Encoding.UTF8.GetString(Get(root, Old)) == "personal edit", "Unknown candidate bytes preserved");

            root = Fixture(area); Put(root, Winner, Bytes("changed winner"));
            report = Apply(root);
            Check(report.Preserved == 1 && Get(root, Old) != null, "Changed winner preserves fallback");

            root = Fixture(area); Put(root, "MO2/profiles/Personal/modlist.txt", Bytes("+Own Low\n+Own High\n"));
            report = Apply(root);
            Check(report.Preserved == 1 && Get(root, Old) != null, "Candidate winning in another profile preserved");

            // The profile folder name begins with a dot and is still expected to count when
            // deciding whether the loser wins anywhere.
            root = Fixture(area); Put(root, "MO2/profiles/.Personal/modlist.txt", Bytes("+Own Low\n+Own High\n"));
            report = Apply(root);
            Check(report.Preserved == 1 && Get(root, Old) != null, "Hidden personal profile participates in safety proof");

            root = Fixture(area); Put(root, List, Bytes("+Own High\n-Own Low\n"));
            report = Apply(root);
            Check(report.Preserved == 1, "Disabled-only mod retained for future use");

            // Personal is listed first, so its byte-identical copy outranks Own High; the test
            // expects preservation because that path is not an approved winner.
            root = Fixture(area); Put(root, "MO2/mods/Personal/textures/environment/test.dds", Current); Put(root, List, Bytes("+Personal\n+Own High\n+Own Low\n"));
            report = Apply(root);
            Check(report.Preserved == 1, "Unapproved custom winner path retained even if byte-identical");

            root = Fixture(area); Put(root, "MO2/overwrite/textures/environment/test.dds", Current);
            report = Apply(root);
            Check(report.Preserved == 1, "Private overwrite never treated as permanent approved replacement");

            // A second profile with the same order keeps Own High winning, so removal still goes
            // ahead.
            root = Fixture(area); Put(root, "MO2/profiles/Other/modlist.txt", Bytes("+Own High\n+Own Low\n"));
            report = Apply(root);
            Check(report.Removed == 1, "All current profiles with same approved winner accepted");

            root = Fixture(area);
            // The hook throws right after the backup step, so the file must survive and the next
            // run must reuse that backup.
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) throw new IOException("interrupted"); }), "Failure after backup interrupts before delete");
            Check(Get(root, Old).SequenceEqual(Original), "Original retained on predelete interruption");
            BackupExact(root);
            report = Apply(root); Check(report.Removed == 1, "Resume uses verified existing backup");

            root = Fixture(area);
            // The hook fails after the delete step; the rerun is expected to report AlreadyAbsent
            // and leave the single backup as it was.
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("retired:")) throw new IOException("interrupted"); }), "Failure after delete preserves resumable backup");
            Check(Get(root, Old) == null, "Only intended loser absent after postdelete interruption");
            BackupExact(root); report = Apply(root); Check(report.AlreadyAbsent == 1, "Postdelete interruption resumes without repeat mutation");

            root = Fixture(area);
            // The loser is rewritten after backup; the test expects its new bytes to be kept,
            // which requires a fresh hash check before deletion.
            report = Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) Put(root, Old, Bytes("new edit during operation")); });
            Check(report.Preserved == 1 && Encoding.UTF8.GetString(Get(root, Old)) == "new edit during operation", "Late candidate edit preserved");

            root = Fixture(area);
            report = Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) Put(root, Winner, Bytes("late winning edit")); });
            Check(report.Preserved == 1 && Get(root, Old) != null, "Late winner edit prevents retirement");

            root = Fixture(area);
            // From here on, changes made after backup (priority order, profile added or removed,
            // backup overwritten) are expected to abort with an IOException instead of preserving
            // quietly.
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) Put(root, List, Bytes("+Own Low\n+Own High\n")); }), "Late priority change aborts cleanup");
            Check(Get(root, Old) != null, "Original preserved after changed priority");

            root = Fixture(area);
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) Put(root, "MO2/profiles/New/modlist.txt", Bytes("+Own Low\n+Own High\n")); }), "New profile membership aborts cleanup");
            Check(Get(root, Old) != null, "Original preserved after new profile appeared");

            root = Fixture(area);
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) File.Delete(Path.Combine(root, List.Replace('/', '\\'))); }), "Removed profile membership aborts cleanup");
            Check(Get(root, Old) != null, "Original preserved after profile disappeared");

            root = Fixture(area);
            Throws(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) Put(root, ".rfad-update/graphics-retired/backups/" + Sha(Original) + ".zip", Bytes("corrupted after verification")); }), "Late backup corruption aborts cleanup");
            Check(Get(root, Old) != null, "Original preserved after backup corruption");

            root = Fixture(area);
            // The idle guard throws at once; no .rfad-update folder may exist afterwards, so the
            // guard must run before any journal or backup is written.
            Throws(() => Apply(root, null, null, null, delegate { throw new IOException("game busy"); }), "Busy guard precedes all mutation");
            Check(!Directory.Exists(Path.Combine(root, ".rfad-update")), "Busy operation created no journal or backup");

            root = Fixture(area);
            // Listing Own Low as both allowed and protected is expected to be rejected outright.
            var policy = Policy(); policy.ProtectedMods = new[] { "Native", "Own Low" };
            Throws(() => Apply(root, null, policy), "Protected original mod cannot enter deletion scope");
            Check(Get(root, Old) != null, "Protected input unchanged");

            // A path that uses ".." to climb above the mod folder is expected to be rejected
            // before anything is touched.
            root = Fixture(area); policy = Policy(); policy.Files[0].Path = "MO2/mods/Own Low/textures/../../../../outside.dds";
            Throws(() => Apply(root, null, policy), "Traversal rejected");
            Check(Get(root, Old) != null, "Traversal rejection before mutation");

            // A duplicated mod row makes the profile malformed; the report is expected to skip
            // cleanup and its notice to contain the checked text.
            root = Fixture(area); Put(root, List, Bytes("+Own Low\n+Own Low\n"));
            report = Apply(root);
            Check(report.Removed == 0 && Get(root, Old) != null && report.Notice.Contains("пропущена"), "Malformed personal profile skips cleanup without touching resources");

            root = Fixture(area);
            var corruptPath = ".rfad-update/graphics-retired/backups/" + Sha(Original) + ".zip";
            var raw = new MemoryStream();
            // leaveOpen true keeps raw usable after the archive is disposed, and disposal is what
            // finalizes the zip before ToArray copies it.
            using (var archive = new ZipArchive(raw, ZipArchiveMode.Create, true))
            using (var stream = archive.CreateEntry("payload").Open()) {
                var bytes = Bytes("corrupt");
                stream.Write(bytes, 0, bytes.Length);
            }
            // The zip is named after Original's hash but holds other bytes, so a backup that
            // exists but does not match must never permit deletion.
            Put(root, corruptPath, raw.ToArray());
            Throws(() => Apply(root), "Existing corrupt backup refuses deletion");
            Check(Get(root, Old).SequenceEqual(Original), "Corrupt backup cannot cause data loss");

            root = Fixture(area);
            var progressRows = new List<string>();
            var manyPolicy = Policy();
            var manyFiles = new List<RfadCleanupFile>(manyPolicy.Files);
            // Adds three more entries: retained, which the release will claim; absent, which is
            // never written; and personal, whose bytes differ from Original.
            foreach (var name in new[] { "retained", "absent", "personal" }) {
                var path = "MO2/mods/Own Low/textures/environment/" + name + ".dds";
                var winner = "MO2/mods/Own High/textures/environment/" + name + ".dds";
                manyFiles.Add(new RfadCleanupFile {
                    Path = path,
                    Size = Original.Length,
                    Sha256 = Sha(Original),
                    Blake3 = new string('a', 64),
                    Winners = new[] { new RfadCleanupWinner { Path = winner, Size = Current.Length, Sha256 = Sha(Current) } }
                });
                if (name != "absent")
                    Put(root, path, name == "personal" ? Bytes("personal") : Original);
            }
            manyPolicy.Files = manyFiles.ToArray();
            var retainedRelease = Release(6, false);
            // manyFiles[1] is the retained entry, because index 0 is the baseline Old file.
            retainedRelease.Files = new[] { new RfadFile { Path = manyFiles[1].Path, Size = Original.Length, Hash = new string('a', 64), Policy = "managed" } };
            report = Apply(root, retainedRelease, manyPolicy, null, null, delegate(int done, int total) { progressRows.Add(done + "/" + total); });
            // Four files give one 0/4 report and then one step each. Old is removed, retained and
            // personal are preserved, and absent is already absent, so the counts are 1, 2 and 1.
            Check(progressRows.SequenceEqual(new[] { "0/4", "1/4", "2/4", "3/4", "4/4" }), "Progress advances once for deleted, retained, absent and personal files");
            Check(report.Removed == 1 && report.Preserved == 2 && report.AlreadyAbsent == 1, "Progress count matches actual cleanup outcomes");

            root = Fixture(area); var stop = false;
            progressRows.Clear();
            // The hook sets stop after the backup, then the idle guard cancels; only 0/1 is
            // reported, and the file and backup must remain for the resumed run.
            Canceled(() => Apply(root, null, null, delegate(string s) { if (s.StartsWith("backed-up:")) stop = true; }, delegate { if (stop) throw new OperationCanceledException(); }, delegate(int done, int total) { progressRows.Add(done + "/" + total); }), "Cancellation before deletion propagates");
            Check(Get(root, Old).SequenceEqual(Original) && progressRows.SequenceEqual(new[] { "0/1" }), "Canceled file remains intact and is not reported completed");
            BackupExact(root);
            progressRows.Clear();
            report = Apply(root, null, null, null, null, delegate(int done, int total) { progressRows.Add(done + "/" + total); });
            Check(report.Removed == 1 && progressRows.SequenceEqual(new[] { "0/1", "1/1" }), "Canceled cleanup resumes using the verified backup");
            BackupExact(root);

            root = Fixture(area);
            // Cancelling from the progress callback at done == 1 happens after the delete, so the
            // file is gone and the rerun reports AlreadyAbsent.
            Canceled(() => Apply(root, null, null, null, null, delegate(int done, int total) { if (done == 1) throw new OperationCanceledException(); }), "Cancellation after completed file propagates");
            Check(Get(root, Old) == null, "Completed deletion remains recoverable after cancellation");
            BackupExact(root);
            report = Apply(root);
            Check(report.AlreadyAbsent == 1 && report.Removed == 0, "Resume after completed-file cancellation is idempotent");

            root = Fixture(area);
            // CRLF line endings and the three bundled DLC rows are expected to be accepted, and
            // the profile must stay byte-for-byte unchanged.
            var bundledList = Bytes("# Mod Organizer\r\n*DLC: Dawnguard\r\n*DLC: HearthFires\r\n*DLC: Dragonborn\r\n+Own High\r\n+Own Low\r\n+Native\r\n");
            Put(root, List, bundledList);
            report = Apply(root);
            Check(report.Removed == 1 && Get(root, Old) == null && Get(root, List).SequenceEqual(bundledList), "Exact bundled MO2 DLC rows are allowed without becoming loose providers or changing profile bytes");

            // Any other star row, or a repeated DLC row below, is expected to skip cleanup with
            // the same notice text.
            root = Fixture(area); Put(root, List, Bytes("*DLC: Unknown\n+Own High\n+Own Low\n"));
            report = Apply(root);
            Check(report.Removed == 0 && Get(root, Old) != null && report.Notice.Contains("пропущена"), "Unknown fixed row safely skips cleanup");

            root = Fixture(area); Put(root, List, Bytes("*DLC: Dawnguard\n*DLC: Dawnguard\n+Own High\n+Own Low\n"));
            report = Apply(root);
            Check(report.Removed == 0 && Get(root, Old) != null && report.Notice.Contains("пропущена"), "Duplicate bundled DLC row safely skips cleanup");

            // Reached only if every check passed; the count reflects all Check calls, including
            // those inside BackupExact.
            File.WriteAllText(Path.Combine(area, "result.txt"), "PASS " + checks + " checks; isolated cleanup only.");
        } catch (Exception exception) {
            // Any exception in the try block, including a failed Check, lands here.
            File.WriteAllText(Path.Combine(area, "result.txt"), "FAIL " + exception);
            Environment.ExitCode = 1;
        }
    }
}

/// <summary>
/// One entry of a release file list. Hash and Size identify the content, and the tests set Policy
/// to "managed" when the release still claims the file.
/// </summary>
internal sealed class RfadFile {
    public string Path;
    public string Hash;
    public string Policy;
    public long Size;
    public string[] Chunks, ReplaceHashes;
}

/// <summary>
/// Locates a stored piece of content by pack, offset and size.
/// </summary>
internal sealed class RfadChunk {
    public string Hash, Pack;
    public long Offset;
    public int Size, StoredSize;
}

/// <summary>
/// Release description passed to ApplyAt. The tests use only Product, BuildId, Version, Sequence
/// and Files; Sequence is compared with the policy's MinimumSequence.
/// </summary>
internal sealed class RfadRelease {
    public int Format;
    public string Product, BuildId, Version, MinimumLauncherVersion;
    public long Sequence;
    public string[] RequiredFeatures;
    public RfadFile[] Files;
    public RfadChunk[] Chunks;
}

/// <summary>
/// Release index fields, including the manifest hash and signature plus upstream and history data;
/// not used by these tests.
/// </summary>
internal sealed class RfadIndex {
    public int Format;
    public string Product, BuildId, Channel, Version, Manifest, ManifestHash, ManifestSignature;
    public long Sequence, CompressedBytes, PlainBytes;
    public string MinimumLauncherVersion;
    public string[] RequiredFeatures;
    public string UpstreamRevision, UpstreamVersion;
    public ReleaseNote[] History;
}

/// <summary>
/// Groups raw envelope and compressed bytes with their parsed index and release.
/// </summary>
internal sealed class RfadPeerCatalog {
    internal byte[] Envelope, Compressed;
    internal RfadIndex Index;
    internal RfadRelease Release;
}
