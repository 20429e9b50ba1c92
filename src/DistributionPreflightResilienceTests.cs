/*
 * Checks that an update leaves alone any file that already matches its signed target. Such a file
 * must be verified and kept open against writers, but never rewritten, journaled or backed up. Run
 * creates a fresh root inside a fixed boundary and runs the scenario groups in a fixed order:
 * plain apply, apply-and-configure failures, lock holding under injected exceptions, strict
 * rejections, interruption recovery and staging faults, and then diagnostics. Each scenario builds
 * its own Fixture directory holding original files, a personal save, a synthetic release and a
 * scan plan taken before any file is made current. Passing scenarios add lines to the shared
 * results list, and the first failed Check ends the run.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Windows;using System.Windows.Media;using System.Windows.Controls;using System.Windows.Threading;using Microsoft.Win32;using System.Security.Cryptography;using System.Security.Principal;using System.Diagnostics;using System.Collections;
using System.Collections.Specialized;using System.Globalization;using System.Net;using System.Windows.Data;using System.Windows.Input;using System.Web.Script.Serialization;using System.IO.Compression;using System.Windows.Media.Animation;
using System.Runtime.InteropServices; using System.Diagnostics.CodeAnalysis; using System.Windows.Threading; using System.Text.RegularExpressions; using System.ComponentModel;using System.Security.Cryptography.X509Certificates;using Microsoft.Win32.SafeHandles;using System.Xml;using System.Windows.Input;using System.Windows.Media.Animation;using System.Windows.Media.Effects;

internal static class DistributionPreflightResilienceTests {
    /// <summary>
    /// Every fixture root must resolve under this prefix, compared without case, before anything is
    /// created on disk.
    /// </summary>
    private const string Boundary = @"F:\VelrelixWorkspace\TestInstallations\";
    /// <summary>
    /// Shared by every scenario; Run clears it, and its final order is the order in which cases
    /// passed.
    /// </summary>
    private static readonly List<string> results = new List<string>();
    private static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    /// <summary>
    /// Every assertion goes through here; the thrown exception stops the remaining scenarios and is
    /// recorded by Run's catch.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception("preflight resilience: " + message); }
    /// <summary>
    /// Every relative path used by the helpers below is resolved through
    /// DistributionProtocol.SafePath, with the flag set to true.
    /// </summary>
    private static string At(string root, string relative) { return DistributionProtocol.SafePath(root, relative, true); }
    private static void Put(string root, string relative, byte[] bytes) { FileTransaction.Write(At(root, relative), bytes); }
    private static string Hash(string root, string relative) { return DistributionProtocol.FileHash(At(root, relative)); }
    /// <summary>
    /// Turns an expected rejection into a value: it returns whatever the action threw, and throws
    /// outside the try if the action completed, so an accepted bad case fails the run.
    /// </summary>
    private static Exception Fail(Action action) { try { action(); } catch (Exception e) { return e; } throw new Exception("Expected failure was accepted"); }
    /// <summary>
    /// Walks the InnerException chain, so an IOException wrapped in another exception still matches
    /// at the second step; a null error returns false.
    /// </summary>
    private static bool Has<T>(Exception error) where T : Exception { while (error != null) { if (error is T) return true; error = error.InnerException; } return false; }
    private static void Pass(string text) { results.Add("PASS " + text); }
    /// <summary>
    /// Opening with FileShare.None succeeds only once no other handle on the file is open, so this
    /// proves the engine released its hold on a retained target; otherwise it throws.
    /// </summary>
    private static void Writable(string path) { using (var s = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
    /// <summary>
    /// Refuses roots outside the boundary and any existing ancestor that is a reparse point, so a
    /// junction cannot redirect fixture writes; ancestors that do not exist yet are skipped by the
    /// two catches.
    /// </summary>
    private static void Bound(string root) {
        string full = Path.GetFullPath(root);
        Check(full.StartsWith(Boundary, StringComparison.OrdinalIgnoreCase), "unsafe fixture boundary");
        // The walk climbs parent by parent and ends when GetDirectoryName returns null at the
        // drive root.
        for (string current = full; current != null; current = Path.GetDirectoryName(current)) {
            try { Check((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "reparse fixture ancestor"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// One isolated installation tree per scenario. Paths, Target and Original are parallel arrays,
    /// and Release.Files is built in the same index order, which Installed depends on.
    /// </summary>
    private sealed class Fixture {
        internal string Root;
        internal DistributionRelease Release;
        internal DistributionPlan Plan;
        /// <summary>
        /// Target holds the bytes the release describes and Original the bytes first seeded on
        /// disk; Old and Installed compare file hashes against these.
        /// </summary>
        internal byte[][] Target;
        internal byte[][] Original;
        internal string[] Paths;
        internal Fixture(string scope, string name, int count = 2, bool sameTarget = false) {
            Root = Path.Combine(scope, name);
            Bound(Root);
            // Fixture names must be new inside the fresh run root, so leftovers can never pass for
            // results.
            Check(!Directory.Exists(Root), "fixture reused");
            Directory.CreateDirectory(Root);
            var releases = new List<DistributionRelease>();
            Paths = new string[count];
            Target = new byte[count][];
            Original = new byte[count][];
            for (int i = 0; i < count; i++) {
                Paths[i] = "Data/resilience-" + i + ".bsa";
                // With sameTarget, every path gets identical content and therefore identical chunk
                // hashes. For example, count 3 gives three Files entries but only one file's
                // chunks after the GroupBy below.
                Target[i] = Bytes(sameTarget ? "same signed target" : "signed target " + i);
                Original[i] = Bytes("old baseline " + i);
                byte[] unused;
                // The out value is discarded; only each single-file release's Files and Chunks are
                // merged into the combined release.
                releases.Add(DistributionTests.Release(Target[i], Paths[i], out unused));
                // Every path starts at its baseline, so the scan below lists each one as a change
                // that needs a write.
                Put(Root, Paths[i], Original[i]);
            }
            Release = new DistributionRelease {
                Format = 1,
                Product = "WELBELIO",
                Version = "2.4.10-test",
                Channel = "preview",
                Sequence = 2410,
                Files = releases.SelectMany(x => x.Files).ToArray(),
                Chunks = releases.SelectMany(x => x.Chunks).GroupBy(x => x.Hash).Select(x => x.First()).ToArray()
            };
            // This save lies outside the release's file list; Safe checks that it is
            // byte-identical after every scenario.
            Put(Root, "MO2/profiles/Hero/saves/Hero.ess", Bytes("personal save untouched"));
            // The scan runs while every path still holds Original. A later Current call therefore
            // makes a file match without rescanning, which is the stale-plan case that Apply's
            // preflight must reconcile.
            Scan();
        }
        internal void Scan() { Plan = DistributionUpdate.Scan(Root, Release, CancellationToken.None, null, true); }
        /// <summary>
        /// Stages target bytes under their hash, looking up the content by path. With sameTarget,
        /// the same staged file is rewritten with identical bytes.
        /// </summary>
        internal void Stage() {
            foreach (DistributionFile file in Release.Files)
                Put(Root, ".velrelix-update/staged/" + file.Hash, Target[Array.IndexOf(Paths, file.Path)]);
        }
        /// <summary>
        /// Makes path i already equal to its target after the plan was scanned, which is the
        /// situation these tests target.
        /// </summary>
        internal void Current(int i) { Put(Root, Paths[i], Target[i]); }
        internal void Old(int i) { Check(Hash(Root, Paths[i]) == DistributionProtocol.Hash(Original[i]), "original not retained/restored " + i); }
        /// <summary>
        /// Relies on Release.Files[i] describing Paths[i]; the prior-complete scenario keeps that
        /// order when it swaps in the next generation.
        /// </summary>
        internal void Installed(int i) { Check(Hash(Root, Paths[i]) == Release.Files[i].Hash, "target missing " + i); }
        internal void Safe() { Check(Hash(Root, "MO2/profiles/Hero/saves/Hero.ess") == DistributionProtocol.Hash(Bytes("personal save untouched")), "save changed"); }
        /// <summary>
        /// Both marker files must be gone after success, rollback or recovery.
        /// </summary>
        internal void NoPending() { Check(!File.Exists(At(Root, ".velrelix-update/pending.json")) && !File.Exists(At(Root, ".velrelix-update/setup-pending.json")), "pending remained"); }
        /// <summary>
        /// The transaction id returned by Apply or Latest is a root-relative directory that holds
        /// journal.json.
        /// </summary>
        internal DistributionJournal Journal(string relative) { return DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(At(Root, relative + "/journal.json"))); }
    }
    /// <summary>
    /// Three files share one target, and path 0 becomes current after the scan, so only paths 1 and
    /// 2 may be written, journaled and rolled back.
    /// </summary>
    private static void Basic(string scope) {
        var f = new Fixture(scope, "mixed", 3, true);
        f.Stage();
        f.Current(0);
        // Captured from the plan made while path 0 held Original, to prove that Apply does not
        // overwrite Before with the now-current hash.
        string original = f.Plan.Changes[0].Before;
        int writes = 0;
        var sequence = new List<DistributionProgress>();
        // The write callback fires once per file actually written, so the expected count is 2 of
        // 3.
        string transaction = DistributionUpdate.Apply(f.Plan, null, count => writes++, sequence.Add, null, null, null);
        Check(writes == 2, "retained path was written");
        Check(f.Plan.Changes[0].Before == original, "Before was fabricated");
        DistributionJournal journal = f.Journal(transaction);
        Check(journal.Files.Length == 2 && journal.Files.All(x => x.Path != f.Paths[0]), "retained path entered rollback journal");
        Check(!File.Exists(At(f.Root, transaction + "/before/" + f.Paths[0])), "retained path has invented backup");
        // One retained file is counted, and its bytes equal Target[0].Length.
        Check(f.Plan.PreflightAlreadyCurrentFiles == 1 && f.Plan.PreflightAlreadyCurrentBytes == f.Target[0].Length, "reconciliation counters wrong");
        for (int i = 0; i < 3; i++) f.Installed(i);
        f.NoPending();
        f.Safe();
        // Writes report done 2 of 2, while final verification covers all 3 paths, retained one
        // included.
        Check(sequence.Any(x => x.Phase == "Установка файлов" && x.Done == 2 && x.Total == 2) &&
            sequence.Any(x => x.Phase == "Проверка установленных файлов" && x.Done == 3 && x.Total == 3), "filtered write/final verification progress incomplete");
        // Commit must return true. A rescan with the last flag false must then find all 3 files on
        // the fast path with no changes.
        Check(f.Plan.ScanIndex.Commit(), "scan index not saved");
        DistributionPlan rescanned = DistributionUpdate.Scan(f.Root, f.Release, CancellationToken.None, null, false);
        Check(rescanned.Changes.Count == 0 && rescanned.FastFiles == 3, "retained target not indexed");
        // Rollback may touch only journaled paths: path 0 stays at target because it was current
        // before Apply, while 1 and 2 return to Original.
        DistributionUpdate.Rollback(f.Root, null);
        f.Installed(0); f.Old(1); f.Old(2); f.NoPending(); f.Safe();
        Writable(At(f.Root, f.Paths[0]));
        Pass("mixed writes/shared target chunks, actual Before retained, journal excludes kept file, rollback restores only genuine writes, index/progress/personal data");

        // Nothing is staged here: when every path is current, Apply must succeed without needing
        // any staged file.
        f = new Fixture(scope, "all-current", 2, false);
        f.Current(0); f.Current(1);
        int noWrites = 0;
        transaction = DistributionUpdate.Apply(f.Plan, null, count => noWrites++, null, null, null, null);
        // An empty journal is still published, and LatestSequence reports the release's 2410.
        Check(noWrites == 0 && f.Journal(transaction).Files.Length == 0 && DistributionUpdate.LatestSequence(f.Root) == 2410, "all-current transaction contract");
        Check(f.Plan.PreflightAlreadyCurrentFiles == 2, "all-current counters");
        // Cleanup and then Rollback on an empty journal must leave both current files in place.
        DistributionUpdate.Cleanup(f.Plan);
        DistributionUpdate.Rollback(f.Root, null);
        f.Installed(0); f.Installed(1); f.NoPending(); f.Safe();
        f.Scan();
        // After a fresh scan, an Apply with no changes returns an empty transaction id.
        Check(f.Plan.Changes.Count == 0 && DistributionUpdate.Apply(f.Plan, null, null, null, null, null, null) == "", "fresh repeat was not no-op");
        // An outside edit made after the run must show up as a change on the next scan.
        Put(f.Root, f.Paths[0], Bytes("later player change"));
        f.Scan();
        Check(f.Plan.Changes.Any(x => x.File.Path == f.Paths[0]), "later change was not detected");
        Pass("all-current skips missing staging, empty journal preserves setup/rollback contract, cleanup/retry and later change detection");
    }
    private static void Setup(string scope) {
        var f = new Fixture(scope, "setup-all", 2, false);
        f.Current(0); f.Current(1);
        // Switches on the profile setup path, so ApplyAndConfigure runs the configure and verify
        // callbacks after the files.
        f.Plan.ManagedProfileSetup = true;
        bool configured = false, verified = false;
        DistributionInstallation.ApplyAndConfigure(f.Plan, null, null, () => configured = true, () => verified = true, null);
        // Both callbacks ran, and the latest transaction's journal is empty, because nothing
        // needed writing.
        Check(configured && verified && f.Journal(DistributionUpdate.Latest(f.Root)).Files.Length == 0, "all-current setup did not finalize");
        f.NoPending(); f.Safe();
        Pass("ApplyAndConfigure all-current finalization consumes empty current-attempt journal and removes own marker");

        // Path 0 is retained and path 1 is written, then configuration throws; path 1 must go back
        // to Original while path 0 keeps its target.
        f = new Fixture(scope, "setup-fails", 2, false);
        f.Stage();
        f.Current(0);
        var failure = new IOException("injected setup failure");
        var failed = Fail(delegate { DistributionInstallation.ApplyAndConfigure(f.Plan, null, null, delegate { throw failure; }, delegate { }, null); });
        Check(Has<IOException>(failed), "setup failure swallowed");
        f.Installed(0);
        f.Old(1);
        f.NoPending();
        f.Safe();
        Writable(At(f.Root, f.Paths[0]));
        // A failed setup must not leave a committed scan index behind.
        Check(!File.Exists(At(f.Root, ".velrelix-update/scan-index.bin")), "failed setup committed scan index");
        Pass("configuration failure rolls back written neighbor without changing retained target or leaking lock");

        // A first full apply writes both files and backs up Original. A second generation then
        // finds both paths already current, and its setup fails.
        f = new Fixture(scope, "prior-complete-empty-failure", 2, false);
        f.Stage();
        string previous = DistributionUpdate.Apply(f.Plan, null, null, null, null, null, null);
        string previousHash = Hash(f.Root, previous + "/journal.json");
        var next = new List<DistributionRelease>();
        for (int i = 0; i < 2; i++) {
            // New target bytes give new hashes; Files and Chunks are replaced in path order, and
            // the sequence moves from 2410 to 2411.
            f.Target[i] = Bytes("next signed generation " + i);
            byte[] unused;
            next.Add(DistributionTests.Release(f.Target[i], f.Paths[i], out unused));
        }
        f.Release.Files = next.SelectMany(x => x.Files).ToArray();
        f.Release.Chunks = next.SelectMany(x => x.Chunks).ToArray();
        f.Release.Sequence++;
        f.Scan();
        // Both paths match the new generation before Apply, so the new attempt's journal is empty.
        f.Current(0); f.Current(1);
        Fail(delegate {
            DistributionInstallation.ApplyAndConfigure(f.Plan, null, null, delegate { throw new IOException("new setup failure"); }, delegate { }, null);
        });
        string empty = DistributionUpdate.Latest(f.Root);
        DistributionJournal emptyJournal = f.Journal(empty);
        // Only the new empty attempt is marked rolled back, and the earlier complete journal is
        // byte-identical.
        Check(empty != previous && emptyJournal.State == "rolled-back" && emptyJournal.Files.Length == 0, "empty current attempt not rolled back");
        Check(Hash(f.Root, previous + "/journal.json") == previousHash, "previous complete journal changed");
        for (int i = 0; i < 2; i++) {
            f.Installed(i);
            // The earlier transaction's before/ backups must still hold the Original bytes.
            Check(Hash(f.Root, previous + "/before/" + f.Paths[i]) == DistributionProtocol.Hash(f.Original[i]), "previous backup changed");
        }
        Check(!File.Exists(At(f.Root, ".velrelix-update/scan-index.bin")), "failed empty setup committed index");
        f.NoPending();
        f.Safe();
        Pass("new all-current setup failure rolls back only empty new journal and preserves previous complete release/backup");
    }
    private static void Locks(string scope) {
        var f = new Fixture(scope, "held-through-write");
        f.Stage();
        f.Current(0);
        int probes = 0;
        // The write callback runs mid-transaction while path 1 is being written. There, the
        // retained path 0 must refuse write, delete and rename with IOException, because the
        // engine still holds it open.
        DistributionUpdate.Apply(f.Plan, null, _ => {
            Check(Has<IOException>(Fail(() => File.WriteAllBytes(At(f.Root, f.Paths[0]), Bytes("intruder")))), "retained target allowed write");
            Check(Has<IOException>(Fail(() => File.Delete(At(f.Root, f.Paths[0])))), "retained target allowed delete");
            probes++;
            Check(Has<IOException>(Fail(() => File.Move(At(f.Root, f.Paths[0]), At(f.Root, f.Paths[0]) + ".moved"))), "retained target allowed rename");
        }, null, null, null, null);
        // Only path 1 is written, so the callback and its probes run exactly once.
        Check(probes == 1, "write lock probe not exercised");
        f.Installed(0); f.Installed(1); Writable(At(f.Root, f.Paths[0])); f.Safe();
        Pass("same verified FileShare.Read handle prevents write/delete during payload transaction and releases at success");
        // The failure points are: the first staged-file check report, the write callback, the
        // final check report for path 0, the guard after that report, and cancellation at the
        // guard once a write began.
        string[] kinds = { "preflight-report", "write-callback", "final-report", "final-guard", "cancel" };
        foreach (string kind in kinds) {
            f = new Fixture(scope, "exception-" + kind);
            f.Stage();
            f.Current(0);
            bool atFinal = false, atWrite = false;
            int calls = 0;
            Exception sentinel = kind == "cancel" ? (Exception)new OperationCanceledException("injected cancel") : new IOException("injected " + kind);
            Action<DistributionProgress> report = p => {
                // The calls++ == 0 test makes only the first matching report throw.
                if (kind == "preflight-report" && p.Phase == "Проверка подготовленных файлов" && p.Done == 1 && calls++ == 0) throw sentinel;
                if (p.Phase == "Проверка установленных файлов" && p.Path == f.Paths[0]) { atFinal = true; if (kind == "final-report") throw sentinel; }
            };
            // && binds tighter than ||, so each kind fires only under its own condition.
            Action guard = () => { if (kind == "final-guard" && atFinal || kind == "cancel" && atWrite) throw sentinel; };
            Exception failure = Fail(() => DistributionUpdate.Apply(f.Plan, guard, count => { atWrite = true; if (kind == "write-callback") throw sentinel; }, report, null, null, null));
            Check(Has<IOException>(failure) || Has<OperationCanceledException>(failure), "exception lost");
            // Some failure points leave pending.json for Recover, and others roll back inline;
            // both must end with path 0 at target, path 1 at Original and the lock released.
            if (File.Exists(At(f.Root, ".velrelix-update/pending.json"))) DistributionUpdate.Recover(f.Root, null);
            f.Installed(0); f.Old(1); f.NoPending(); f.Safe(); Writable(At(f.Root, f.Paths[0]));
            Pass(kind + " failure releases retained lock and restores only genuine payload changes");
        }
    }
    private static void Strict(string scope) {
        // Each case leaves path 0 current and makes path 1 invalid in one way after the scan;
        // Apply must reject the whole plan before publishing anything.
        string[] cases = { "unknown", "same-metadata", "missing", "newly-appeared", "seed", "retire", "size", "busy", "directory", "path" };
        foreach (string name in cases) {
            var f = new Fixture(scope, "reject-" + name);
            f.Stage();
            f.Current(0);
            FileStream busy = null;
            try {
                if (name == "unknown") Put(f.Root, f.Paths[1], Bytes("unknown changed contents"));
                if (name == "same-metadata") {
                    string path = At(f.Root, f.Paths[1]);
                    DateTime time = File.GetLastWriteTimeUtc(path);
                    // Flips the lowest bit of the first byte and restores the timestamp, keeping
                    // size and time the same; for example 0x6F becomes 0x6E, so only a content
                    // hash can tell.
                    byte[] replacement = (byte[])f.Original[1].Clone();
                    replacement[0] ^= 0x01;
                    File.WriteAllBytes(path, replacement);
                    File.SetLastWriteTimeUtc(path, time);
                }
                if (name == "missing") File.Delete(At(f.Root, f.Paths[1]));
                // The plan is scanned with path 1 absent, and then the file appears already
                // holding its target.
                if (name == "newly-appeared") {
                    File.Delete(At(f.Root, f.Paths[1]));
                    f.Scan();
                    f.Current(1);
                }
                if (name == "seed") {
                    // The policy and replace list change after the scan while the file is already
                    // at target.
                    f.Release.Files[1].Policy = "seed";
                    f.Release.Files[1].ReplaceHashes = new[] { DistributionProtocol.Hash(f.Original[1]) };
                    f.Current(1);
                }
                if (name == "retire") {
                    // The plan entry for path 1 becomes a retire entry with no hash, yet the file
                    // holds target content.
                    f.Plan.Changes[1].File = new DistributionFile { Path = f.Paths[1], Hash = null, Policy = "retire", Size = 0, Chunks = new string[0] };
                    f.Current(1);
                }
                if (name == "size") {
                    // The declared size grows by one, so the current file's length no longer
                    // matches it.
                    f.Current(1); f.Release.Files[1].Size++;
                }
                // The test holds an exclusive handle; finally disposes it even when a Check
                // throws.
                if (name == "busy") busy = new FileStream(At(f.Root, f.Paths[1]), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                if (name == "directory") {
                    File.Delete(At(f.Root, f.Paths[1]));
                    Directory.CreateDirectory(At(f.Root, f.Paths[1]));
                }
                // The relative path climbs out of the root.
                if (name == "path") f.Plan.Changes[1].File = new DistributionFile { Path = "../outside", Hash = f.Release.Files[1].Hash, Size = f.Target[1].Length, Policy = "replace" };
                Exception error = Fail(() => DistributionUpdate.Apply(f.Plan, null, null, null, null, null, null));
                Check(Has<IOException>(error) || Has<UnauthorizedAccessException>(error), "unexpected rejection type " + name + ": " + error.GetType().Name);
                // A rejected plan must leave no transaction for Latest to find.
                Check(DistributionUpdate.Latest(f.Root) == null, "rejected case published journal " + name);
                f.NoPending(); f.Installed(0); f.Safe(); Writable(At(f.Root, f.Paths[0]));
                Pass("strict " + name + " rejection; retained neighbor unchanged and lock released");
            }
            finally { if (busy != null) busy.Dispose(); }
        }
    }
    private static void Resume(string scope) {
        var f = new Fixture(scope, "recover-retry");
        f.Stage();
        f.Current(0);
        bool interrupted = false;
        Fail(delegate {
            // The first write throws and sets interrupted, and the guard then throws on its next
            // call; this leaves the pending marker a crash would leave.
            DistributionUpdate.Apply(f.Plan, delegate { if (interrupted) throw new IOException("stopped process"); }, delegate { interrupted = true; throw new IOException("write interruption"); }, null, null, null, null);
        });
        Check(File.Exists(At(f.Root, ".velrelix-update/pending.json")), "interruption journal absent");
        // pending.json holds the transaction id serialized as a JSON string.
        string pending = DistributionProtocol.Json.Deserialize<string>(File.ReadAllText(At(f.Root, ".velrelix-update/pending.json")));
        DistributionJournal interruption = f.Journal(pending);
        Check(interruption.Files.Length == 1 && interruption.Files[0].Path == f.Paths[1], "interrupted journal includes retained file");
        // Path 0 is edited after the interruption; recovery must not touch it, because only path 1
        // was journaled.
        Put(f.Root, f.Paths[0], Bytes("player edit after interruption"));
        DistributionUpdate.Recover(f.Root, null);
        Check(File.ReadAllText(At(f.Root, f.Paths[0])) == "player edit after interruption", "recovery clobbered separately retained file");
        f.Old(1); f.NoPending(); f.Safe();
        f.Current(0);
        f.Scan();
        // Path 0 is put back at target and the plan rescanned, so only path 1 remains as a change.
        Check(f.Plan.Changes.Count == 1, "retry did not omit valid target");
        f.Stage();
        DistributionUpdate.Apply(f.Plan, null, null, null, null, null, null);
        f.Installed(0); f.Installed(1); f.NoPending();
        Pass("durable interruption/recovery excludes retained file even after independent later edits; fresh retry installs only remaining change");

        f = new Fixture(scope, "staging-fault");
        f.Stage();
        f.Current(0);
        // Removing path 1's staged file forces a repair; the fifth argument is the repair
        // callback, and it fails once.
        File.Delete(At(f.Root, ".velrelix-update/staged/" + f.Release.Files[1].Hash));
        Exception error = Fail(delegate { DistributionUpdate.Apply(f.Plan, null, null, null, delegate(DistributionFile _) { throw new IOException("download failed"); }, null, null); });
        Check(Has<IOException>(error) && f.Plan.StagedRepairAttempts == 1, "stage repair failure bypassed");
        f.Installed(0); f.Old(1); f.NoPending(); Writable(At(f.Root, f.Paths[0]));
        Pass("existing staged repair failure stays strict and releases retained lock");

        f = new Fixture(scope, "current-corrupt-stage");
        f.Current(0); f.Current(1);
        // Both paths are current, so the corrupt staged copies must never be read or repaired.
        foreach (DistributionFile file in f.Release.Files) Put(f.Root, ".velrelix-update/staged/" + file.Hash, Bytes("corrupt unused stage"));
        int repairs = 0;
        DistributionUpdate.Apply(f.Plan, null, null, null, _ => { repairs++; throw new IOException("must not repair unused stage"); }, null, null);
        Check(repairs == 0 && f.Plan.StagedRepairAttempts == 0, "already-current path attempted staged repair");
        f.Installed(0); f.Installed(1); f.NoPending(); f.Safe();
        Pass("already-current targets do not depend on or repair corrupted unused staging");
    }
    private static void Diagnostics(string scope) {
        var f = new Fixture(scope, "diagnostics");
        f.Current(0); f.Current(1);
        DistributionUpdate.Apply(f.Plan, null, null, null, null, null, null);
        string report = Path.Combine(f.Root, "report.zip");
        DistributionDiagnostics.Export(f.Root, f.Plan, "synthetic QA", report);
        // JavaScriptSerializer returns nested objects as Dictionary<string, object> and numbers as
        // boxed values, hence the cast and the Convert calls.
        using (ZipArchive archive = ZipFile.OpenRead(report)) {
            using (StreamReader reader = new StreamReader(archive.GetEntry("report.json").Open())) {
                var value = DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                var counters = (Dictionary<string, object>)value["AlreadyCurrentAtCommit"];
                Check(Convert.ToInt32(counters["Files"]) == 2 && Convert.ToInt64(counters["Bytes"]) == f.Target.Sum(x => (long)x.Length), "diagnostic reconciliation data wrong");
            }
        }
        Pass("diagnostic report records exact count/bytes of verified already-current paths without source contents");
    }
    /// <summary>
    /// The root must not exist yet and must pass Bound; every scenario creates its own subdirectory
    /// under it.
    /// </summary>
    public static void Run(string root) {
        Bound(root);
        Check(!Directory.Exists(root), "test root already exists");
        Directory.CreateDirectory(root);
        results.Clear();
        try {
            Basic(root);
            Setup(root);
            Locks(root);
            Strict(root);
            Resume(root);
            Diagnostics(root);
            // The count excludes this line: 2 + 3 + 6 + 10 + 3 + 1 gives 25 when all cases pass.
            results.Add("ALL PASS: " + results.Count + " preflight resilience cases");
        } catch (Exception e) {
            results.Add("FAIL " + e);
            throw;
        } finally {
            // Runs on both success and failure before the rethrow, writing UTF-8 without a byte
            // order mark.
            File.WriteAllLines(Path.Combine(root, "RESULT.txt"), results, new UTF8Encoding(false));
        }
    }
}
