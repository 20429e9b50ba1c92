/*
 * Runs an end-to-end check of how applying a release rebases saved per-profile graphics snapshots,
 * and writes PASS or FAIL lines to a results file. Run builds a fixture root with a shared shader,
 * an 18 MiB random asset, rollback journals and several encoded profile snapshots, then gets a
 * plan from Plan and applies it, checking which snapshots change. It then corrupts a setup backup
 * and a payload delta and expects Restore to throw IOException without writing, mimics an
 * uncommitted setup journal, and rolls the payload back. Two more fixture roots cover a
 * before-image with no official baseline and a catalogue that drops one shader and adds another.
 * The first failed Check throws and skips the remaining steps, and the catch records FAIL and sets
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class GraphicsUpdateMigrationTests
{
    /// <summary>
    /// Relative path of the one shared shader the synthetic release replaces; snapshots, journal
    /// entries and staged files are all keyed by this exact string.
    /// </summary>
    private const string Shared = "enbseries/profile-update-test.fx";
    /// <summary>
    /// Resolves a relative path under root through SafePath with its flag set to true; nearly every
    /// fixture write and read-back below goes through this, so writes and comparisons resolve paths
    /// the same way.
    /// </summary>
    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    /// <summary>
    /// A false value throws a plain Exception carrying the message, which Run's catch turns into a
    /// FAIL line.
    /// </summary>
    private static void Check(bool value, string why) { if (!value) throw new Exception(why); }
    /// <summary>
    /// Passes only when the action throws IOException or a subclass; returning normally throws
    /// "Accepted …", and any other exception type propagates and also fails the run.
    /// </summary>
    private static void Reject(Action action, string why)
    {
        try { action(); } catch (IOException) { return; }
        throw new Exception("Accepted " + why);
    }

    private static void Put(string root, string path, byte[] bytes)
    {
        FileTransaction.Write(At(root, path), bytes);
    }

    /// <summary>
    /// Builds a one-file release whose file hash, single chunk hash and pack name all derive from
    /// the hash of after, with stored and plain sizes equal and offset zero. Its Sequence is 2, one
    /// above the sequence-1 journals seeded in Run.
    /// </summary>
    private static DistributionPlan Plan(string root, byte[] after)
    {
        string hash = DistributionProtocol.Hash(after);
        DistributionRelease release = new DistributionRelease { Format = 1, Product = "WELBELIO", Channel = "preview", Version = "2.3-graphics-journal", Sequence = 2, Files = new[] { new DistributionFile { Path = Shared, Policy = "replace", Hash = hash, Size = after.Length, Chunks = new[] { hash } } }, Chunks = new[] { new DistributionChunk { Hash = hash, StoredHash = hash, Size = after.Length, StoredSize = after.Length, Offset = 0, Pack = "packs/" + hash + ".pack" } } };
        // The live root is scanned before the payload is staged; the plan is then completed by
        // staging the bytes and capturing the profile, so it is ready for ApplyAndConfigure.
        DistributionPlan plan = DistributionUpdate.Scan(root, release, CancellationToken.None, null, false);
        // The staged file name is the content hash, the same string the release uses as the chunk
        // hash.
        Put(root, ".velrelix-update/staged/" + hash, after);
        DistributionInstallation.CaptureProfile(plan);
        return plan;
    }

    public static void Run(string directory)
    {
        // The directory must exist before the try block, because the results file is written into
        // it even when a check fails.
        Directory.CreateDirectory(directory);
        List<string> results = new List<string>();
        try
        {
            // A random eight-character suffix gives each scenario a fresh fixture root, so
            // repeated runs in the same directory do not collide.
            string root = LegacyStandardProfileTests.Fixture(directory, "graphics-rebase-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Player A");
            // Three distinct contents: old is the installed shader, after is what the release
            // ships, and custom is a player edit. All later checks tell them apart by byte
            // equality.
            byte[] old = FileTransaction.Bytes("old shared shader"), after = FileTransaction.Bytes("updated shared shader"), custom = FileTransaction.Bytes("player customized shader");
            Put(root, Shared, old);
            // Incompressible inactive asset: former codec expanded this beyond 16MB; compact diff must record only changed records.
            byte[] large = new byte[18 * 1024 * 1024];
            // A fixed seed keeps the random bytes identical between runs while leaving them
            // incompressible.
            new Random(31927).NextBytes(large);
            Put(root, "enbseries/large-test.dds", large);

            // A later unrelated completed publication should not hide the
            // committed predecessor. Scan both and pair baseline with the
            // payload journal that actually changed the shared file.
            string prior = ".velrelix-update/rollback/20261015-120000-" + Guid.NewGuid().ToString("N");
            // This journal records Shared with After equal to the hash of old, which makes it the
            // committed predecessor that installed the current shared file.
            Put(root, prior + "/journal.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal { Version = "2.3-previous", Sequence = 1, State = "complete", Files = new[] { new DistributionJournalEntry { Path = Shared, After = DistributionProtocol.Hash(old) } } })));
            string other = ".velrelix-update/rollback/20261015-130000-" + Guid.NewGuid().ToString("N");
            // The newer journal lists no files and links back to prior through Previous;
            // latest.json names it as a bare JSON string.
            Put(root, other + "/journal.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal { Version = "2.3-unrelated", Sequence = 1, State = "complete", Previous = prior, Files = new DistributionJournalEntry[0] })));
            Put(root, ".velrelix-update/latest.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(other)));

            // The capture taken before the update includes old at Shared and the large asset, so
            // encodedLarge is the saved image the rebase is expected to rewrite.
            Dictionary<string, byte[]> captured = GraphicsProfileSync.Capture(root);
            // Deliberately exceed the former 16MB journal ceiling without filling the
            // configured per-shader/per-snapshot limits. The compact record remains
            // proportional to one changed entry rather than the complete snapshot.
            byte[] encodedLarge = GraphicsProfileSync.Encode(captured);
            // The threshold of 16,000,000 bytes confirms that the random asset survived encoding
            // at full size, so the later size checks on the setup log are meaningful.
            Check(encodedLarge.Length > 16000000, "Fixture ZIP does not exceed former journal limit");
            Put(root, GraphicsProfileSync.PathFor("Player A"), encodedLarge);
            Put(root, GraphicsProfileSync.PathFor("Player B"), encodedLarge);
            // Player C differs from A and B only in holding custom at Shared, so it is expected to
            // come through the update byte-identical.
            captured[Shared] = custom;
            byte[] encodedCustom = GraphicsProfileSync.Encode(captured);
            Put(root, GraphicsProfileSync.PathFor("Player C"), encodedCustom);
            // These bytes are not a valid ZIP; the run expects LastWarning to name this profile
            // rather than the update failing.
            Put(root, GraphicsProfileSync.PathFor("Broken"), FileTransaction.Bytes("invalid player graphics ZIP"));
            string save = "MO2/profiles/Player A/saves/Hero.ess";
            // The save's bytes are recorded now so the recovery step can show that saves were left
            // untouched.
            byte[] beforeSave = File.ReadAllBytes(At(root, save));
            DistributionPlan plan = Plan(root, after);

            DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => { }, null);
            foreach (string profile in new[] { "Player A", "Player B" })
                Check(FileTransaction.Equal(GraphicsProfileSync.Decode(root, File.ReadAllBytes(At(root, GraphicsProfileSync.PathFor(profile))))[Shared], after), "Saved old shader was not rebased: " + profile);
            Check(FileTransaction.Equal(File.ReadAllBytes(At(root, GraphicsProfileSync.PathFor("Player C"))), encodedCustom), "Customized snapshot was replaced");
            Check(GraphicsUpdateMigration.LastWarning != null && GraphicsUpdateMigration.LastWarning.Contains("Broken"), "Invalid snapshot was not reported separately");
            // The setup log sits in the folder that Latest returns; keeping it under 1,000,000
            // bytes shows the 18 MiB snapshots were not inlined.
            string log = At(root, DistributionUpdate.Latest(root) + "/setup.json"); Check(new FileInfo(log).Length < 1000000, "Large snapshots embedded in setup JSON");
            DistributionSetupLog parsed = DistributionProtocol.Json.Deserialize<DistributionSetupLog>(File.ReadAllText(log));
            DistributionSetupEntry logged = parsed.Files.Single(e => e.Path == GraphicsProfileSync.PathFor("Player A"));
            // Before and After values carrying the "@sha256:" prefix are references to stored
            // blobs rather than embedded content.
            Check(logged.Before.StartsWith("@sha256:", StringComparison.Ordinal) && logged.After.StartsWith("@sha256:", StringComparison.Ordinal), "Snapshot backup not hash referenced");
            results.Add("PASS 18MiB incompressible snapshots rebased via compact journal and content-addressed backups; customized and malformed snapshots retained, warning surfaced");

            // The backup blob path is the setup-blobs folder beside setup.json plus the reference
            // with its eight-character prefix removed, so "@sha256:abc" names the file abc.
            string backup = FileTransaction.NativePath(Path.Combine(Path.GetDirectoryName(log), "setup-blobs", logged.Before.Substring("@sha256:".Length)));
            byte[] saved = File.ReadAllBytes(backup);
            FileTransaction.Write(backup, FileTransaction.Bytes("tampered backup"));
            // Player A's current hash is recorded so each rejected Restore can be shown to have
            // written nothing.
            string currentA = DistributionProtocol.FileHash(At(root, GraphicsProfileSync.PathFor("Player A")));
            Reject(() => DistributionSetupJournal.Restore(root), "tampered before blob");
            Check(DistributionProtocol.FileHash(At(root, GraphicsProfileSync.PathFor("Player A"))) == currentA, "Tampered backup caused partial write");
            // The original blob is put back so the recovery scenario below starts from a valid
            // backup.
            FileTransaction.Write(backup, saved);

            // The payload delta is stored in the latest rollback folder under graphics-payload,
            // named by the hash of after.
            string deltaPath = At(root, DistributionUpdate.Latest(root) + "/graphics-payload/" + DistributionProtocol.Hash(after));
            Put(root, DistributionUpdate.Latest(root) + "/graphics-payload/" + DistributionProtocol.Hash(after), FileTransaction.Bytes("tampered delta"));
            Reject(() => DistributionSetupJournal.Restore(root), "tampered payload delta");
            Check(DistributionProtocol.FileHash(At(root, GraphicsProfileSync.PathFor("Player A"))) == currentA, "Tampered delta caused partial write");
            // The delta file is rewritten with the after bytes before the interrupted-recovery
            // scenario uses it.
            FileTransaction.Write(deltaPath, after);
            results.Add("PASS altered snapshot backup and payload delta rejected before any restore writes");

            // Simulate crash before the Setup journal commit although Launchpad already projected Player A.
            // Recovery uses the recorded pre-mutation image, while an independently edited Shared file is not
            // silently destroyed simply because a graphics mutation touched the same shared path.
            Put(root, GraphicsProfileSync.PathFor("Player A"), encodedLarge);
            Put(root, Shared, custom);
            parsed.State = "applying";
            FileTransaction.Write(log, FileTransaction.Bytes(DistributionProtocol.Json.Serialize(parsed)));
            // Unlike the tampered cases, this Restore is expected to complete without throwing.
            DistributionSetupJournal.Restore(root);
            foreach (string profile in new[] { "Player A", "Player B" })
                Check(FileTransaction.Equal(File.ReadAllBytes(At(root, GraphicsProfileSync.PathFor(profile))), encodedLarge), "Interrupted restore did not recover exact snapshot");
            Check(FileTransaction.Equal(File.ReadAllBytes(At(root, GraphicsProfileSync.PathFor("Player C"))), encodedCustom) && FileTransaction.Equal(File.ReadAllBytes(At(root, save)), beforeSave), "Recovery touched custom graphics or saves");
            Check(FileTransaction.Equal(File.ReadAllBytes(At(root, Shared)), custom), "Setup recovery overwrote later shared-file edit");
            // Shared is set back to the released bytes so that payload rollback finds the file the
            // release installed, and the rollback must then bring back old.
            Put(root, Shared, after);
            DistributionUpdate.Rollback(root, null);
            Check(FileTransaction.Equal(File.ReadAllBytes(At(root, Shared)), old), "Payload rollback failed after snapshot recovery");
            results.Add("PASS interrupted snapshot rollback resumes using immutable delta rather than live shared after-file; personal edit preserved until explicitly restored for payload rollback");

            // The snapshot in this root holds custom at Shared, and its only journal claims
            // Before=custom and After=after, with no Previous link and no entry whose After is
            // old.
            string legacyRoot = LegacyStandardProfileTests.Fixture(directory, "unproven-rebase-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Player A");
            Put(legacyRoot, Shared, custom);
            byte[] legacyEncoded = GraphicsProfileSync.Encode(GraphicsProfileSync.Capture(legacyRoot));
            Put(legacyRoot, GraphicsProfileSync.PathFor("Player A"), legacyEncoded);
            string unrelated = ".velrelix-update/rollback/20261016-120000-" + Guid.NewGuid().ToString("N");
            Put(legacyRoot, unrelated + "/journal.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal { Version = "2.3-unproven", Sequence = 2, State = "complete", Files = new[] { new DistributionJournalEntry { Path = Shared, Before = DistributionProtocol.Hash(custom), After = DistributionProtocol.Hash(after) } } })));
            Put(legacyRoot, unrelated + "/before/enbseries/profile-update-test.fx", custom);
            Put(legacyRoot, Shared, after);
            Put(legacyRoot, ".velrelix-update/latest.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(unrelated)));
            // Planning with an empty change list must return no migrations, leave the snapshot
            // byte-identical and set a warning.
            Check(GraphicsUpdateMigration.Plan(legacyRoot, new FileChange[0]).Length == 0, "Actual custom before image was treated as previous official payload");
            Check(FileTransaction.Equal(File.ReadAllBytes(At(legacyRoot, GraphicsProfileSync.PathFor("Player A"))), legacyEncoded) && GraphicsUpdateMigration.LastWarning != null, "Unproven snapshot was changed without warning");
            results.Add("PASS actual journal before-image without official baseline proof does not replace saved personal shader");

            // A newer official profile catalogue may intentionally remove one ENB
            // shader and add another. The removed file is absent from the current
            // payload catalogue, so the scanner must neither recreate it nor miscount
            // it as a damaged/customized user file. A genuinely new catalogue shader
            // still installs and is rebased into saved profile images.
            string removalRoot = LegacyStandardProfileTests.Fixture(directory, "removed-assets-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Player A");
            Dictionary<string, byte[]> removed = GraphicsProfileSync.Capture(removalRoot);
            removed["enbseries/removed-by-style.fx"] = null; // Previously stored ENB shader which the new catalogue removes intentionally.
            Put(removalRoot, GraphicsProfileSync.PathFor("Player A"), GraphicsProfileSync.Encode(removed));
            Dictionary<string, byte[]> inactive = GraphicsProfileSync.Capture(removalRoot);
            // Player B's snapshot marks new-default.fx as deleted, so that profile has
            // intentionally removed the shader the release adds.
            inactive["enbseries/new-default.fx"] = null;
            byte[] encodedInactive = GraphicsProfileSync.Encode(inactive);
            Put(removalRoot, GraphicsProfileSync.PathFor("Player B"), encodedInactive);
            byte[] asset = FileTransaction.Bytes("new official shader");
            string assetHash = DistributionProtocol.Hash(asset);
            // Both catalogue entries share the same content, hash and single chunk, so the one
            // staged pack can serve either path.
            DistributionRelease baseline = new DistributionRelease { Format = 1, Product = "WELBELIO", Channel = "preview", Version = "2.3-removal", Sequence = 1, Files = new[] { "enbseries/removed-by-style.fx", "enbseries/new-default.fx" }.Select(p => new DistributionFile { Path = p, Policy = "replace", Hash = assetHash, Size = asset.Length, Chunks = new[] { assetHash } }).ToArray(), Chunks = new[] { new DistributionChunk { Hash = assetHash, StoredHash = assetHash, Size = asset.Length, StoredSize = asset.Length, Offset = 0, Pack = "packs/" + assetHash + ".pack" } } };
            DistributionPlan removalPlan = DistributionUpdate.Scan(removalRoot, baseline, CancellationToken.None, null, false);
            // The scan must report exactly one personal file and exactly one change, and that
            // change must be new-default.fx; the absent removed-by-style.fx must not become a
            // change.
            Check(removalPlan.Personal == 1 && removalPlan.Changes.Count == 1 && removalPlan.Changes[0].File.Path == "enbseries/new-default.fx", "Intentional missing ENB asset or genuine new asset classified incorrectly");
            Put(removalRoot, ".velrelix-update/staged/" + assetHash, asset);
            DistributionInstallation.CaptureProfile(removalPlan);
            DistributionInstallation.ApplyAndConfigure(removalPlan, null, null, null, () => { }, null);
            // The intentional absence and genuine new catalogue asset must both survive update and snapshot rebasing.
            Check(!File.Exists(At(removalRoot, "enbseries/removed-by-style.fx")) && FileTransaction.Equal(File.ReadAllBytes(At(removalRoot, "enbseries/new-default.fx")), asset), "Update recreated intentionally removed ENB shader or omitted new one");
            Dictionary<string, byte[]> removedAfter = GraphicsProfileSync.Decode(removalRoot, File.ReadAllBytes(At(removalRoot, GraphicsProfileSync.PathFor("Player A"))));
            // The initial snapshot did not contain new-default.fx, but Launchpad may
            // copy it into every saved profile while rebasing. The inactive profile
            // must keep its own intentional deletion of that shader.
            Check(removedAfter.ContainsKey("enbseries/removed-by-style.fx") && removedAfter["enbseries/removed-by-style.fx"] == null && FileTransaction.Equal(removedAfter["enbseries/new-default.fx"], asset), "Snapshot forgot intentional deletion or new shared asset");
            // Player B must stay byte-identical, keeping its own deletion of new-default.fx.
            Check(FileTransaction.Equal(File.ReadAllBytes(At(removalRoot, GraphicsProfileSync.PathFor("Player B"))), encodedInactive), "Shared addition erased inactive profile intentional deletion");
            // Exercise the exact-restore path after a payload committed but Setup recovery was appended.
            DistributionSetupJournal.Restore(removalRoot);
            DistributionUpdate.Rollback(removalRoot, null);
            Check(!File.Exists(At(removalRoot, "enbseries/removed-by-style.fx")) && !File.Exists(At(removalRoot, "enbseries/new-default.fx")) && GraphicsProfileSync.Decode(removalRoot, File.ReadAllBytes(At(removalRoot, GraphicsProfileSync.PathFor("Player A"))))["enbseries/removed-by-style.fx"] == null, "Removal-aware update did not roll back exactly");
            // A genuine history entry selected by latest.json may record an official
            // ENB shader before with After=null. If no live customization exists,
            // the scanner must still target that removal and never recreate the file.
            string officialHistory = ".velrelix-update/rollback/20261016-140000-" + Guid.NewGuid().ToString("N");
            // This history entry has Before equal to the catalogue hash and After null, recording
            // an official removal of the shader; latest.json is pointed at it.
            Put(removalRoot, officialHistory + "/journal.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal { Version = "2.3-official-removal", Sequence = 1, State = "complete", Files = new[] { new DistributionJournalEntry { Path = "enbseries/removed-by-style.fx", Before = assetHash, After = null } } })));
            Put(removalRoot, ".velrelix-update/latest.json", FileTransaction.Bytes(DistributionProtocol.Json.Serialize(officialHistory)));
            DistributionPlan rehydratePlan = DistributionUpdate.Scan(removalRoot, baseline, CancellationToken.None, null, false);
            // With that history selected, the same baseline scan must now produce two changes, one
            // of them targeting removed-by-style.fx.
            Check(rehydratePlan.Changes.Count == 2 && rehydratePlan.Changes.Any(c => c.File.Path == "enbseries/removed-by-style.fx"), "Official prior removal was treated as player preference");
            results.Add("PASS intentional absent ENB shader remains absent while genuine new catalogue shader installs and rebases; exact rollback retains deletion");
            results.Add("ALL PASS");
        }
        catch (Exception exception) { results.Add("FAIL " + exception.ToString()); Environment.ExitCode = 1; }
        // UTF8Encoding(true) writes a byte order mark; the file is written after both passing and
        // failing runs.
        File.WriteAllLines(Path.Combine(directory, "graphics-update-migration-results.txt"), results, new UTF8Encoding(true));
    }
}
