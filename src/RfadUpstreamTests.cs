/*
 * Exercises the RfadUpstream inspection and admission guard against disposable install trees
 * created under the output folder. Each scenario writes launcher state, patch files and journal
 * files, then inspects the tree and asserts what the snapshot reports and which releases
 * RequireCompatible admits or rejects. Check and Reject throw on the first failed expectation, and
 * the static counter tallies passes. Run resets that counter, writes every fixture beneath one
 * GUID-named folder, and records PASS or FAIL with the count in rfad-upstream-tests.txt. Some
 * scenarios reuse earlier results: the native-update snapshot and the release next feed later
 * conversion and size checks, and customRoot is rewritten near the end to test the version marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class RfadUpstreamTests {
    /// <summary>
    /// Count of passed expectations. It is static, so Run zeroes it before the scenarios and
    /// reports it in the log whether the run passes or fails.
    /// </summary>
    private static int checks;

    /// <summary>
    /// Throws a plain Exception carrying the text, which aborts Run at the first failure; only
    /// passing conditions are counted.
    /// </summary>
    private static void Check(bool condition, string text) {
        if (!condition) {
            throw new Exception(text);
        }
        checks++;
    }

    /// <summary>
    /// Passes only when the action throws IOException or OperationCanceledException. Any other
    /// exception escapes and fails Run, and an action that returns normally makes Check throw, so
    /// each text describes the case that was wrongly accepted.
    /// </summary>
    private static void Reject(Action action, string text) {
        bool ok = false;
        try {
            action();
        } catch (IOException) {
            ok = true;
        } catch (OperationCanceledException) {
            ok = true;
        }
        Check(ok, text);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes with BitConverter's dashes removed, giving 64
    /// characters; release entries and receipts both use it, so they match files written by Write.
    /// </summary>
    private static string Hash(string text) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Hash callback handed to InspectAt; it checks the token before opening each file, so a
    /// cancelled token surfaces as OperationCanceledException.
    /// </summary>
    private static string HashFile(string path, CancellationToken stop) {
        stop.ThrowIfCancellationRequested();
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void Write(string root, string relative, string text) {
        string path = RfadInstall.Safe(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Managed release entry under MO2/mods/RFAD_PATCH whose hash and size come from the text, e.g.
    /// "OLD A" gives Size 5, with no chunks.
    /// </summary>
    private static RfadFile Entry(string file, string text) {
        return new RfadFile {
            Path = "MO2/mods/RFAD_PATCH/" + file,
            Hash = Hash(text),
            Size = Encoding.UTF8.GetByteCount(text),
            Policy = "managed",
            Chunks = new string[0]
        };
    }

    /// <summary>
    /// The version string follows the sequence, e.g. 3 gives "1.0.3".
    /// </summary>
    private static RfadRelease Release(long sequence, params RfadFile[] files) {
        return new RfadRelease {
            Format = 1,
            Product = "RFAD",
            Sequence = sequence,
            Version = "1.0." + sequence,
            Files = files
        };
    }

    private static string Root(string parent, string name) {
        string path = Path.GetFullPath(Path.Combine(parent, name));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Models an earlier launcher install: installed.json holds the sequence and index.jsonl one
    /// receipt per file. The patch files themselves are not written; callers write, change or omit
    /// them to model native edits and removals.
    /// </summary>
    private static void Baseline(string root, long sequence, params RfadFile[] files) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        Write(root, ".rfad-update/installed.json", json.Serialize(new RfadInstallState {
            Format = 1,
            Product = "RFAD",
            Version = "1.0." + sequence,
            Sequence = sequence
        }));
        // One serialized receipt per line, with a final newline after the last row.
        Write(root, ".rfad-update/index.jsonl", string.Join("\n", files.Select(delegate(RfadFile f) {
            return json.Serialize(new RfadInstallReceipt {
                Path = f.Path,
                Hash = f.Hash,
                Size = f.Size
            });
        }).ToArray()) + "\n");
    }

    private static RfadUpstreamSnapshot Inspect(string root) {
        return RfadUpstream.InspectAt(root, CancellationToken.None, HashFile);
    }

    /// <summary>
    /// Counts only when RequireCompatible returns; a rejection throws through to Reject or aborts
    /// Run.
    /// </summary>
    private static void Admit(RfadUpstreamSnapshot snapshot, RfadRelease release) {
        RfadUpstream.RequireCompatible(snapshot, release);
        checks++;
    }

    internal static void Run(string output) {
        Directory.CreateDirectory(output);
        // Reset so that repeated calls within one process report only this run's checks.
        checks = 0;
        string log = Path.Combine(output, "rfad-upstream-tests.txt");
        try {
            // A fresh GUID-named folder keeps runs from sharing fixtures; the PASS line names it
            // as the place all fixtures were written.
            string disposable = Root(output, "rfad-upstream-" + Guid.NewGuid().ToString("N"));
            string empty = Root(disposable, "empty");
            RfadUpstreamSnapshot emptySnapshot = Inspect(empty);
            // A tree with no state and no patch reports nothing, and a first release is then
            // admitted.
            Check(!emptySnapshot.PatchPresent && emptySnapshot.Files.Length == 0 && emptySnapshot.InstalledSequence == 0, "Empty install inspection");
            Admit(emptySnapshot, Release(1, Entry("a.esp", "A")));

            // The baseline at sequence 2 records a as "OLD A" and b as "OLD B"; the disk then
            // shows a changed, plus new.esp and version.txt added. That gives 1 changed and 2
            // untracked files, and meta.ini is left out, so Files has 4 entries.
            string root = Root(disposable, "native-update");
            RfadFile a = Entry("a.esp", "OLD A");
            RfadFile b = Entry("scripts/b.pex", "OLD B");
            Baseline(root, 2, a, b);
            Write(root, a.Path, "NEW A");
            Write(root, b.Path, "OLD B");
            Write(root, "MO2/mods/RFAD_PATCH/new.esp", "NEW FILE");
            Write(root, "MO2/mods/RFAD_PATCH/version.txt", "\uFEFF20.10\r\n");
            Write(root, "MO2/mods/RFAD_PATCH/meta.ini", "LOCAL MOD ORGANIZER METADATA");
            Write(root, "MO2/profiles/Personal/modlist.txt", "+PERSONAL MOD\n");
            // Bytes of a profile file captured so the run can later confirm that admission left
            // profiles untouched.
            byte[] personal = File.ReadAllBytes(RfadInstall.Safe(root, "MO2/profiles/Personal/modlist.txt"));
            RfadUpstreamSnapshot snapshot = Inspect(root);
            // The marker carries a BOM and a trailing CRLF, yet the reported label must be exactly
            // "20.10".
            Check(snapshot.PatchVersionLabel == "20.10" && snapshot.InstalledSequence == 2, "Patch marker information");
            Check(snapshot.ChangedManagedFiles == 1 && snapshot.UntrackedFiles == 2 && snapshot.Files.Length == 4, "Changed/added classification");
            Check(!snapshot.Files.Any(delegate(RfadUpstreamFile f) { return f.Path.EndsWith("meta.ini"); }), "MO2 metadata excluded from patch coverage");
            // Releases carrying the old a are rejected at a lower, the same or a newer sequence,
            // and so is a much newer release whose content for a and new.esp differs from the
            // disk.
            Reject(delegate { Admit(snapshot, Release(2, a, b)); }, "Old same-sequence repair overwrote native update");
            Reject(delegate { Admit(snapshot, Release(1, a, b)); }, "Old lower-sequence repair overwrote native update");
            Reject(delegate { Admit(snapshot, Release(3, a, b)); }, "Partial newer release accepted");
            RfadRelease staleComplete = Release(300, Entry("a.esp", "CURATED A"), b, Entry("new.esp", "CURATED NEW"), Entry("version.txt", "\uFEFF20.10\r\n"));
            Reject(delegate { Admit(snapshot, staleComplete); }, "Sequence bump admitted contradictory official payload");
            // next matches every file now on disk, so it is admitted at sequence 3 and the bytes
            // on disk stay the same.
            RfadRelease next = Release(3, Entry("a.esp", "NEW A"), b, Entry("new.esp", "NEW FILE"), Entry("version.txt", "\uFEFF20.10\r\n"));
            Admit(snapshot, next);
            Check(File.ReadAllText(RfadInstall.Safe(root, a.Path)) == "NEW A", "Guard wrote patch bytes");
            Check(personal.SequenceEqual(File.ReadAllBytes(RfadInstall.Safe(root, "MO2/profiles/Personal/modlist.txt"))), "Guard wrote profile");
            // A pending.json at sequence 3 models an interrupted update; inspection must still
            // report installed sequence 2, and next is still admitted.
            Write(
                root,
                ".rfad-update/pending.json",
                "{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.3\",\"Sequence\":3}");
            RfadUpstreamSnapshot pending = Inspect(root);
            Check(pending.InstalledSequence == 2, "Pending sequence treated as installed");
            Admit(pending, next);

            // a is absent while its receipt remains, so it is reported as removed. The matching
            // release at sequence 2 is admitted, and so is sequence 300 under the conversion flag.
            string removalRoot = Root(disposable, "removed-by-native");
            Baseline(removalRoot, 2, a, b);
            Write(removalRoot, b.Path, "OLD B");
            RfadUpstreamSnapshot removalSnapshot = Inspect(removalRoot);
            Check(removalSnapshot.RemovedManagedFiles.SequenceEqual(new[] { a.Path }), "Removed managed file detection");
            Admit(removalSnapshot, Release(2, a, b));
            RfadUpstream.RequireCompatible(removalSnapshot, Release(300, a, b), true);
            checks++;

            // If the native updater also removed an author-owned former patch
            // file, the official payload is genuinely contradicted. Newer
            // official sequence cannot resurrect it, and neither can conversion.
            Write(removalRoot, b.Path, "AUTHOR B");
            RfadUpstreamSnapshot authorDeletion = Inspect(removalRoot);
            Reject(delegate {
                Admit(authorDeletion, Release(300, a, Entry("scripts/b.pex", "AUTHOR B")));
            }, "Newer sequence resurrected official deletion alongside external author content");
            Reject(delegate {
                RfadUpstream.RequireCompatible(
                    authorDeletion,
                    Release(300, a, Entry("scripts/b.pex", "AUTHOR B")),
                    true);
            }, "Conversion flag resurrected official deletion on managed installation");
            // The snapshot taken before b was rewritten admits a newer release that drops a and
            // supplies new b content.
            Admit(removalSnapshot, Release(3, Entry("scripts/b.pex", "NEW B")));

            // The disk matches the baseline exactly, so both the same release and a newer one that
            // changes a are admitted.
            string unchangedRoot = Root(disposable, "unchanged");
            Baseline(unchangedRoot, 2, a, b);
            Write(unchangedRoot, a.Path, "OLD A");
            Write(unchangedRoot, b.Path, "OLD B");
            RfadUpstreamSnapshot unchanged = Inspect(unchangedRoot);
            Admit(unchanged, Release(2, a, b));
            Admit(unchanged, Release(3, Entry("a.esp", "NEXT A"), b));

            // No launcher state exists and a holds unknown content. Normal admission needs the
            // release to match the disk, while the conversion flag admits different content and
            // leaves the file as it is.
            string adoptionRoot = Root(disposable, "no-launcher-baseline");
            Write(adoptionRoot, a.Path, "LOCAL UNKNOWN");
            RfadUpstreamSnapshot unknown = Inspect(adoptionRoot);
            Reject(delegate { Admit(unknown, Release(3, a)); }, "Unknown adopted patch was replaced without a baseline");
            Admit(unknown, Release(3, Entry("a.esp", "LOCAL UNKNOWN")));
            RfadUpstream.RequireCompatible(unknown, Release(3, a), true);
            checks++;
            Check(File.ReadAllText(RfadInstall.Safe(adoptionRoot, a.Path)) == "LOCAL UNKNOWN", "Conversion admission wrote source bytes");
            // With launcher state and a changed on disk, conversion is rejected at sequence 2 or
            // 300 but admitted with next, and new.esp must still exist afterwards.
            Reject(delegate { RfadUpstream.RequireCompatible(snapshot, Release(2, a, b), true); }, "Managed conversion bypassed current official patch");
            Reject(delegate { RfadUpstream.RequireCompatible(snapshot, Release(300, a, b), true); }, "Managed conversion plus sequence bump bypassed current official patch");
            RfadUpstream.RequireCompatible(snapshot, next, true);
            checks++;
            Check(File.Exists(RfadInstall.Safe(root, "MO2/mods/RFAD_PATCH/new.esp")), "Conversion admission removed an unlisted file");
            // Conversion must still reject an entry path that climbs out of the patch folder.
            Reject(delegate { RfadUpstream.RequireCompatible(unknown, Release(3, Entry("../escape.esp", "BAD")), true); }, "Conversion accepted invalid target path");

            // An untracked personal file in the patch folder neither blocks admission nor gets
            // modified.
            string customRoot = Root(disposable, "custom-file");
            Baseline(customRoot, 2, a);
            Write(customRoot, a.Path, "OLD A");
            Write(customRoot, "MO2/mods/RFAD_PATCH/custom.ini", "PERSONAL");
            RfadUpstreamSnapshot custom = Inspect(customRoot);
            Admit(custom, Release(2, a));
            Admit(custom, Release(3, Entry("a.esp", "NEXT")));
            Check(File.ReadAllText(RfadInstall.Safe(customRoot, "MO2/mods/RFAD_PATCH/custom.ini")) == "PERSONAL", "Unknown file modified");

            // The seed file was edited by the player. It is admitted while the policy stays seed,
            // but rejected once the same content is marked managed, even at sequence 300 with
            // conversion.
            string seedRoot = Root(disposable, "edited-seed");
            RfadFile seed = Entry("SKSE/Plugins/settings.ini", "OFFICIAL");
            seed.Policy = "seed";
            Baseline(seedRoot, 2, seed);
            Write(seedRoot, seed.Path, "PLAYER SETTINGS");
            Admit(Inspect(seedRoot), Release(2, seed));
            RfadFile managedSeed = Entry("SKSE/Plugins/settings.ini", "OFFICIAL");
            Reject(delegate { Admit(Inspect(seedRoot), Release(2, managedSeed)); }, "Managed policy overwrote edited settings");
            Reject(
                delegate {
                    RfadUpstream.RequireCompatible(
                        Inspect(seedRoot),
                        Release(300, managedSeed),
                        true);
                },
                "New sequence and conversion overwrote edited settings after seed-to-managed change");
            RfadUpstream.RequireCompatible(Inspect(seedRoot), Release(300, seed), true);
            checks++;

            // Without a baseline, a seed file holding player content is admitted and left
            // unwritten.
            string unknownSeed = Root(disposable, "unknown-seed");
            Write(unknownSeed, seed.Path, "PLAYER SETTINGS");
            RfadUpstreamSnapshot unknownSeedSnapshot = Inspect(unknownSeed);
            Admit(unknownSeedSnapshot, Release(3, seed));
            Check(File.ReadAllText(RfadInstall.Safe(unknownSeed, seed.Path)) == "PLAYER SETTINGS", "Seed admission wrote settings");

            // The hash matches the content on disk but the size is one byte too large, and this is
            // rejected even at sequence 300.
            RfadFile wrongSize = Entry("a.esp", "NEW A");
            wrongSize.Size += 1;
            Reject(delegate {
                Admit(snapshot, Release(300, wrongSize));
            }, "Incorrect signed length accepted for changed author content");
            // On the unchanged tree, conversion at sequence 300 with a new a is admitted.
            RfadUpstream.RequireCompatible(
                unchanged,
                Release(300, Entry("a.esp", "NEXT A"), b),
                true);
            checks++;

            // pending.json at sequence 3 with a already rewritten and b not yet: conversion admits
            // the pending release and changes neither file.
            string resumeRoot = Root(disposable, "managed-resume");
            Baseline(resumeRoot, 2, a, b);
            Write(resumeRoot, a.Path, "NEXT A");
            Write(resumeRoot, b.Path, "OLD B");
            Write(
                resumeRoot,
                ".rfad-update/pending.json",
                "{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.3\",\"Sequence\":3}");
            RfadUpstream.RequireCompatible(
                Inspect(resumeRoot),
                Release(3, Entry("a.esp", "NEXT A"), Entry("scripts/b.pex", "NEXT B")),
                true);
            checks++;
            Check(File.ReadAllText(RfadInstall.Safe(resumeRoot, a.Path)) == "NEXT A"
                && File.ReadAllText(RfadInstall.Safe(resumeRoot, b.Path)) == "OLD B",
                "Admission mutated in-progress update");

            // A post-modlist interruption may leave a managed file temporarily
            // absent. Its committed receipt is the durable rollback target, not
            // evidence that the official release contradicts its payload.
            File.Delete(RfadInstall.Safe(resumeRoot, b.Path));
            // The completion journal lists a with the hash of "NEXT A" and size 6, since those are
            // six ASCII bytes; inspection must not count a as changed.
            JavaScriptSerializer resumeJson = new JavaScriptSerializer();
            Write(resumeRoot, ".rfad-update/completed.jsonl", resumeJson.Serialize(new RfadInstallReceipt {
                Path = a.Path,
                Hash = Hash("NEXT A"),
                Size = 6
            }) + "\n");
            RfadUpstreamSnapshot resumeCompleted = Inspect(resumeRoot);
            Check(resumeCompleted.ChangedManagedFiles == 0, "Verified transaction writes were misclassified as official changes");
            RfadUpstream.RequireCompatible(
                resumeCompleted,
                Release(3, Entry("a.esp", "NEXT A"), Entry("scripts/b.pex", "NEXT B")),
                true);
            checks++;
            // The same journal followed by an unterminated partial row must still yield zero
            // changed files rather than a rejection.
            Write(resumeRoot, ".rfad-update/completed.jsonl", resumeJson.Serialize(new RfadInstallReceipt {
                Path = a.Path,
                Hash = Hash("NEXT A"),
                Size = 6
            }) + "\n{\"Path\":\"MO2/mods/RFAD_PATCH/truncated");
            Check(
                Inspect(resumeRoot).ChangedManagedFiles == 0,
                "Crash-truncated final completion row prevented safe journal recovery");

            // Native install with no launcher state and marker 11.01; conversion at sequence 300
            // is admitted both with and without a pending.json, and a keeps its bytes.
            string nativeRoot = Root(disposable, "native-1101");
            Write(nativeRoot, a.Path, "ORIGINAL NATIVE");
            Write(nativeRoot, "MO2/mods/RFAD_PATCH/version.txt", "11.01");
            RfadUpstream.RequireCompatible(Inspect(nativeRoot), Release(300, a, Entry("version.txt", "20.10")), true);
            checks++;
            Write(
                nativeRoot,
                ".rfad-update/pending.json",
                "{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.3\",\"Sequence\":3}");
            RfadUpstream.RequireCompatible(
                Inspect(nativeRoot),
                Release(300, a, Entry("version.txt", "20.10")),
                true);
            checks++;
            Check(File.ReadAllText(RfadInstall.Safe(nativeRoot, a.Path)) == "ORIGINAL NATIVE", "Native adoption guard mutated input");

            // With a token cancelled before inspection starts, InspectAt must fail with
            // cancellation instead of completing.
            using (CancellationTokenSource cancellation = new CancellationTokenSource()) {
                cancellation.Cancel();
                Reject(delegate { RfadUpstream.InspectAt(root, cancellation.Token, HashFile); }, "Cancellation ignored");
            }

            // A marker whose content is a relative path must not become a version label.
            Write(customRoot, "MO2/mods/RFAD_PATCH/version.txt", "../../wrong");
            Check(Inspect(customRoot).PatchVersionLabel == null, "Untrusted marker accepted as version");

            string malformed = Root(disposable, "malformed-index");
            Baseline(malformed, 2, a);
            Write(malformed, a.Path, "OLD A");
            // The index row has a hash that is not 64 hex characters and no size, so inspection
            // must fail with IOException.
            Write(malformed, ".rfad-update/index.jsonl", "{\"Path\":\"MO2/mods/RFAD_PATCH/a.esp\",\"Hash\":\"bad\"}");
            Reject(delegate { Inspect(malformed); }, "Malformed patch baseline accepted");

            // The count written here includes both Check passes and the direct increments after
            // accepted admissions.
            File.WriteAllText(log, "PASS " + checks + " checks\nAll fixtures and outputs remained under " + disposable + "\n", new UTF8Encoding(false));
        } catch (Exception error) {
            // The failure count and the full exception are logged, then rethrown so the caller
            // also sees the failure.
            File.WriteAllText(log, "FAIL after " + checks + " checks\n" + error, new UTF8Encoding(false));
            throw;
        }
    }
}
