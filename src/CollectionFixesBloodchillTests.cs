/*
 * Runs a self-test of CollectionFixes against throwaway profile copies under a unique work folder,
 * and records the outcome in a receipt file instead of letting exceptions escape. Run first
 * requires the shipped fix plugin to match an exact length and hash. Each scenario then builds a
 * fresh root with Fixture, records file bytes with Snapshot, and drives the CollectionFixes
 * planner and the DistributionSetupJournal commit, restore and recovery calls. Same compares the
 * recorded bytes afterwards, so any unexpected write shows up. Each group of scenarios adds one
 * PASS line, and the first failed Check ends the run with exit code 1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

internal static class CollectionFixesBloodchillTests {
    static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    /// <summary>
    /// Throws a plain Exception carrying the reason. The catch in Run turns it into the FAIL line
    /// of the receipt.
    /// </summary>
    static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    static byte[] Read(string root, string path) { return FileTransaction.Read(At(root, path)); }
    static void Put(string root, string path, string text) { FileTransaction.Write(At(root, path), FileTransaction.Bytes(text)); }
    static string Text(string root, string path) { return FileTransaction.Decode(Read(root, path)); }
    /// <summary>
    /// Passes only when the action throws IOException. Any other exception type reaches Run's catch
    /// and fails the run, and a normal return fails through Check.
    /// </summary>
    static void Reject(Action action, string why) {
        bool ok = false;
        try { action(); } catch (IOException) { ok = true; }
        Check(ok, why);
    }
    /// <summary>
    /// Removes only the whole line the fix adds. In modlist.txt that line is "+" or "-" followed by
    /// the mod name; in the other lists it is an optional "*" followed by the .esp name. For
    /// example, "*Inigo.esp\r\n*Velrelix - Bloodchill Entrance
    /// Fix.esp\r\n*HalfKhajiitImperiousPatch.esp" becomes
    /// "*Inigo.esp\r\n*HalfKhajiitImperiousPatch.esp". Comparing the result with the original text
    /// therefore proves that every other row, the BOM and the newline style were kept.
    /// </summary>
    static string Strip(string text, string file) {
        string label = file == "modlist.txt" ? @"[+-]" + Regex.Escape("Velrelix - Bloodchill Entrance Fix") : @"\*?" + Regex.Escape("Velrelix - Bloodchill Entrance Fix.esp");
        return Regex.Replace(text, "(?m)^" + label + @"\r?\n", "");
    }
    /// <summary>
    /// Holds eleven entries: the three lists, the five personal files, and three files outside the
    /// profile. Keys are paths relative to the root.
    /// </summary>
    static Dictionary<string, byte[]> Snapshot(string root) {
        IEnumerable<string> files = Lists.Concat(Personal).Select(delegate(string f) { return Prefix + f; })
            .Concat(new[] { "Skyrim.ccc", "enbseries.ini", "IxleZo/graphics-options.json" });
        return files.ToDictionary(delegate(string f) { return f; }, delegate(string f) { return Read(root, f); });
    }
    /// <summary>
    /// Only the keys in before are checked, so a filtered dictionary narrows the comparison.
    /// </summary>
    static void Same(string root, Dictionary<string, byte[]> before, string why) {
        Check(before.All(delegate(KeyValuePair<string, byte[]> f) { return FileTransaction.Equal(Read(root, f.Key), f.Value); }), why);
    }
    /// <summary>
    /// The newline argument shapes Skyrim.ccc and the three lists, while enbseries.ini always uses
    /// CRLF. A null payload leaves the fix plugin absent. The data masters hold placeholder text,
    /// so these scenarios rely only on the files existing.
    /// </summary>
    static string Fixture(string work, string name, byte[] payload, string newline = "\r\n") {
        string root = Path.Combine(work, name);
        if (payload != null) FileTransaction.Write(At(root, "MO2/mods/Velrelix - Bloodchill Entrance Fix/Velrelix - Bloodchill Entrance Fix.esp"), payload);
        foreach (string master in CollectionFixes.BloodchillDataMasters) Put(root, "Data/" + master, "Synthetic existence-only data master");
        Put(root, "Skyrim.ccc", "# Implicit official masters" + newline + "cceejsse005-cave.esm" + newline);
        // The leading BOM lets the tests prove that the planner keeps it.
        Put(root, Prefix + "modlist.txt", "\uFEFF# personal choices" + newline + "+InigoRus" + newline + "-IxleZo - FullGrass" + newline + "+GRAPHICS_512K-2K" + newline);
        // Inigo.esp sits between other active rows, and DisabledPersonal.esp has no "*", which
        // marks it inactive. loadorder.txt gets the same rows without the markers.
        string later = "\uFEFF# retained order" + newline + "*EarlierPlugin.esp" + newline + "*Inigo.esp" + newline + "*HalfKhajiitImperiousPatch.esp" + newline + "*Occlusion.esp" + newline + "DisabledPersonal.esp" + newline;
        Put(root, Prefix + "plugins.txt", later); Put(root, Prefix + "loadorder.txt", later.Replace("*", ""));
        foreach (string file in Personal)
            Put(root, Prefix + file, file == "ixlezo-profile.json" ? "{\"label\":\"Personal hero\",\"diagnostic\":false}" : "Personal " + file);
        Put(root, "enbseries.ini", "[EFFECT]\r\nPersonal=keep\r\n");
        Put(root, "IxleZo/graphics-options.json", "{\"personal\":true}");
        // Not part of Snapshot, so changes to this file are not checked.
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        return root;
    }
    /// <summary>
    /// Accepts either newline style. The fix row must come right after Inigo.esp and before
    /// HalfKhajiitImperiousPatch.esp, and planning a second time must return no changes.
    /// </summary>
    static void VerifyRows(string root) {
        string plugins = Text(root, Prefix + "plugins.txt");
        Check(plugins.Contains("*Inigo.esp\r\n*Velrelix - Bloodchill Entrance Fix.esp\r\n*HalfKhajiitImperiousPatch.esp") || plugins.Contains("*Inigo.esp\n*Velrelix - Bloodchill Entrance Fix.esp\n*HalfKhajiitImperiousPatch.esp"), "Patch was not inserted immediately after Inigo before later carriers");
        Check(CollectionFixes.PlanAll(root).Length == 0, "Repeat changes profile again");
    }
    public static void Run(string root) {
        // A new GUID per run keeps work folders apart. The receipt path is fixed, so each run
        // overwrites the previous receipt.
        string work = At(root, "_CodexNotes/bloodchill-" + Guid.NewGuid().ToString("N")), receipt = At(root, "_CodexNotes/collection-fixes-bloodchill-tests.txt"); Directory.CreateDirectory(work); var passed = new List<string>();
        try {
            // These exact bytes are reused as the payload in every fixture below.
            byte[] payload = Read(root, "MO2/mods/Velrelix - Bloodchill Entrance Fix/Velrelix - Bloodchill Entrance Fix.esp"); Check(payload != null && payload.Length == 12623 && DistributionProtocol.Hash(payload) == "399b6000174adc3adcd32441fa69feda8a285bc335a64d6e070cbdc9a0f1c976", "Exact reviewed v2 fixture missing");
            // Runs the same checks on a CRLF fixture and on an LF fixture.
            foreach (string newline in new[] { "\r\n", "\n" }) {
                string root2 = Fixture(work, newline.Length == 2 ? "crlf" : "lf", payload, newline);
                Dictionary<string, byte[]> before = Snapshot(root2);
                FileChange[] plan = CollectionFixes.PlanAll(root2);
                // Expects one change per list, each accepted by AllowedProfileChange.
                Check(plan.Length == 3 && plan.All(delegate(FileChange c) { return CollectionFixes.AllowedProfileChange(root2, c.Path, c.Before, c.After); }), "Owned-only three-list plan absent");
                Same(root2, before, "Planning writes profile");
                DistributionSetupJournal.CommitPost(root2, plan); VerifyRows(root2);
                foreach (string list in Lists)
                    Check(Strip(Text(root2, Prefix + list), list) == FileTransaction.Decode(before[Prefix + list]), "Unrelated row, BOM or newline changed");
                // Drops the three list entries and requires every other snapshotted file to be
                // byte-identical after the commit.
                Same(root2, before.Where(delegate(KeyValuePair<string, byte[]> f) { return !Lists.Any(delegate(string n) { return f.Key == Prefix + n; }); }).ToDictionary(delegate(KeyValuePair<string, byte[]> f) { return f.Key; }, delegate(KeyValuePair<string, byte[]> f) { return f.Value; }), "Personal settings/save changed");
                // Restore must bring back all eleven snapshotted files exactly.
                DistributionSetupJournal.Restore(root2); Same(root2, before, "Exact rollback failed");
            }
            passed.Add("PASS exact v2 thin addon: read-only planning; after-Inigo order preserves later carriers, BOM/LF/CRLF and unrelated graphics; repeat empty; exact rollback");
            string oldClient = Fixture(work, "legacy-completed-setup", payload, "\r\n"); Dictionary<string, byte[]> oldBefore = Snapshot(oldClient);
            // Commit, rather than CommitPost, creates a setup journal the way an earlier completed
            // setup would. The journal adds MO2/ModOrganizer.ini with no prior content.
            DistributionSetupJournal.Commit(oldClient, new[] { new FileChange("MO2/ModOrganizer.ini", null, FileTransaction.Bytes("[General]\r\nKeep=old setup\r\n")) }, null);
            // The journal bytes are captured before ApplyInstalled runs so the next Check can
            // prove that startup left them untouched.
            byte[] journal = Read(oldClient, ".velrelix-update/setup.json"); CollectionFixes.ApplyInstalled(oldClient); VerifyRows(oldClient);
            Check(FileTransaction.Equal(journal, Read(oldClient, ".velrelix-update/setup.json")), "New startup overwrote old client setup journal");
            DistributionSetupJournal.Restore(oldClient); Same(oldClient, oldBefore, "Old client additive startup rollback not exact");
            passed.Add("PASS new runtime startup activates payload after completed old-client setup without overwriting that setup journal");
            // Each case removes one required parent: Inigo.esp loses its "*", the cave master
            // leaves Skyrim.ccc, or Dawnguard.esm is deleted. Planning must then return nothing
            // and write nothing. Once the fix row is forced active, planning must throw
            // IOException.
            foreach (string kind in new[] { "disabled-inigo", "disabled-cave", "missing-dlc" }) {
                string root2 = Fixture(work, kind, payload, "\r\n");
                if (kind == "disabled-inigo") Put(root2, Prefix + "plugins.txt", Text(root2, Prefix + "plugins.txt").Replace("*Inigo.esp", "Inigo.esp"));
                if (kind == "disabled-cave") Put(root2, "Skyrim.ccc", "# CC disabled" + "\r\n");
                if (kind == "missing-dlc") File.Delete(At(root2, "Data/Dawnguard.esm"));
                Dictionary<string, byte[]> before = Snapshot(root2);
                Check(CollectionFixes.PlanAll(root2).Length == 0, "Inactive/missing parent was enabled implicitly");
                Same(root2, before, "Inactive-parent planning wrote files");
                Put(root2, Prefix + "plugins.txt", Text(root2, Prefix + "plugins.txt") + "*Velrelix - Bloodchill Entrance Fix.esp" + "\r\n");
                Action active = delegate() { CollectionFixes.PlanAll(root2); };
                Reject(active, "Already active fix accepted missing required parent");
            }
            // The cave master is placed first and the BOM is trimmed, so the explicit master loads
            // before Inigo.esp, and this case must be accepted.
            string cave = Fixture(work, "explicit-cave", payload, "\r\n"); Put(cave, "Skyrim.ccc", "# No implicit cave" + "\r\n"); Put(cave, Prefix + "plugins.txt", "*ccEEJSSE005-Cave.esm" + "\r\n" + Text(cave, Prefix + "plugins.txt").TrimStart('\uFEFF'));
            DistributionSetupJournal.CommitPost(cave, CollectionFixes.PlanAll(cave)); VerifyRows(cave);
            // Here the cave master is appended after every other row, which must be refused.
            string late = Fixture(work, "late-cave", payload, "\r\n"); Put(late, "Skyrim.ccc", "# No implicit cave" + "\r\n"); Put(late, Prefix + "plugins.txt", Text(late, Prefix + "plugins.txt") + "*ccEEJSSE005-Cave.esm" + "\r\n");
            Reject(delegate() { CollectionFixes.PlanAll(late); }, "Explicit late CC master accepted");
            passed.Add("PASS disabled Inigo/CC and absent DLC remain untouched; already-active invalid fix and late explicit CC master rejected; earlier explicit CC supported");
            foreach (string race in new[] { "ccc", "order", "payload" }) {
                // Commits the full plan, then flips the modlist row to "-" so that the next plan
                // contains only the modlist change.
                string root2 = Fixture(work, "race-" + race, payload, "\r\n"); DistributionSetupJournal.CommitPost(root2, CollectionFixes.PlanAll(root2));
                Put(root2, Prefix + "modlist.txt", Text(root2, Prefix + "modlist.txt").Replace("+Velrelix - Bloodchill Entrance Fix", "-Velrelix - Bloodchill Entrance Fix"));
                FileChange[] plan = CollectionFixes.PlanAll(root2); Check(plan.Length == 1, "Expected modlist-only race fixture");
                // Each case changes one source after planning: it disables the CCC parent, removes
                // the Inigo.esp anchor from loadorder.txt, or replaces the plugin bytes. The
                // commit must throw and change nothing.
                if (race == "ccc") Put(root2, "Skyrim.ccc", "# disabled after planning" + "\r\n"); if (race == "order") Put(root2, Prefix + "loadorder.txt", Text(root2, Prefix + "loadorder.txt").Replace("Inigo.esp" + "\r\n", "")); if (race == "payload") FileTransaction.Write(At(root2, "MO2/mods/Velrelix - Bloodchill Entrance Fix/Velrelix - Bloodchill Entrance Fix.esp"), FileTransaction.Bytes("changed ESP"));
                Dictionary<string, byte[]> before = Snapshot(root2);
                Reject(delegate() { DistributionSetupJournal.CommitPost(root2, plan); }, "Source race committed: " + race);
                Same(root2, before, "Rejected source race changed profile");
            }
            passed.Add("PASS modlist-only transaction rechecks unchanged CCC parent, anchored order and exact payload before commit");
            // With loadorder.txt deleted, the commit must recreate it and Restore must remove it
            // again.
            string absentOrder = Fixture(work, "missing-order", payload, "\r\n"); File.Delete(At(absentOrder, Prefix + "loadorder.txt")); Dictionary<string, byte[]> absentBefore = Snapshot(absentOrder);
            DistributionSetupJournal.CommitPost(absentOrder, CollectionFixes.PlanAll(absentOrder)); VerifyRows(absentOrder); DistributionSetupJournal.Restore(absentOrder); Same(absentOrder, absentBefore, "Absent loadorder rollback not exact");
            // A second Inigo.esp row makes the anchor ambiguous, so planning must throw.
            string conflict = Fixture(work, "duplicates", payload, "\r\n"); Put(conflict, Prefix + "loadorder.txt", Text(conflict, Prefix + "loadorder.txt") + "Inigo.esp" + "\r\n");
            Reject(delegate() { CollectionFixes.PlanAll(conflict); }, "Ambiguous anchor accepted");
            // A profile JSON with diagnostic set to true must produce an empty plan and no writes.
            string foreignConfig = Fixture(work, "foreign", payload, "\r\n"); Put(foreignConfig, Prefix + "ixlezo-profile.json", "{\"diagnostic\":true}"); Dictionary<string, byte[]> foreign = Snapshot(foreignConfig); Check(CollectionFixes.PlanAll(foreignConfig).Length == 0, "Diagnostic profile changed"); Same(foreignConfig, foreign, "Diagnostic profile wrote bytes");
            string absent = Fixture(work, "absent", null, "\r\n"); Dictionary<string, byte[]> noPayload = Snapshot(absent); Check(CollectionFixes.PlanAll(absent).Length == 0, "Absent patch is not harmless"); Same(absent, noPayload, "Absent patch changed bytes");
            passed.Add("PASS missing optional order rebuilt and removed on rollback; duplicate anchors refused; diagnostic profiles and absent payload remain unchanged");
            string interrupted = Fixture(work, "interruption", payload, "\r\n"); Dictionary<string, byte[]> interruptedBefore = Snapshot(interrupted);
            FileChange[] interruptedPlan = CollectionFixes.PlanAll(interrupted);
            // Hand-writes a post-setup log in the "applying" state. It lists every planned change
            // with Base64 before and after bytes, so recovery sees an unfinished transaction.
            DistributionSetupLog post = new DistributionSetupLog { State = "applying", Files = interruptedPlan.Select(delegate(FileChange c) { return new DistributionSetupEntry { Path = c.Path, Before = Convert.ToBase64String(c.Before), After = Convert.ToBase64String(c.After) }; }).ToArray() };
            Put(interrupted, ".velrelix-update/post-setup/0001.json", DistributionProtocol.Json.Serialize(post));
            // Simulate an interruption after the first owned list write and before its journal entry.
            FileTransaction.Write(At(interrupted, interruptedPlan[0].Path), interruptedPlan[0].After);
            // Recovery must return every snapshotted file to its exact bytes, including the list
            // that was already written.
            DistributionSetupJournal.RecoverPost(interrupted); Same(interrupted, interruptedBefore, "Partial transaction recovery failed");
            // After recovery, a fresh plan must commit normally.
            DistributionSetupJournal.CommitPost(interrupted, CollectionFixes.PlanAll(interrupted));
            // A player row added after the commit must make Restore throw and leave every list as
            // it is.
            Put(interrupted, Prefix + "plugins.txt", Text(interrupted, Prefix + "plugins.txt") + "*LaterPlayerMod.esp" + "\r\n"); Dictionary<string, byte[]> changed = Snapshot(interrupted);
            Reject(delegate() { DistributionSetupJournal.Restore(interrupted); }, "Rollback overwrote later personal edit"); Same(interrupted, changed, "Rejected rollback partially changed lists");
            passed.Add("PASS interrupted write recovers exactly then retries; rollback refuses later player edits without partial changes");
            // On success, the receipt lists each PASS line, then "ALL PASS", the work folder path,
            // and a note on what the test does not cover.
            File.WriteAllLines(receipt, passed.Concat(new[] { "ALL PASS", work, "Exact gameplay ESP bytes tested; synthetic master existence fixtures, no game rendering or full installation." }));
        } catch (Exception exception) { File.WriteAllLines(receipt, passed.Concat(new[] { "FAIL: " + exception, work })); Environment.ExitCode = 1; }
    }
    static string Hero = "IxleZo - Bloodchill";
    /// <summary>
    /// Static fields initialise in textual order, so Hero must stay above Prefix or Prefix would be
    /// built from null.
    /// </summary>
    static string Prefix = "MO2/profiles/" + Hero + "/";
    /// <summary>
    /// Snapshot, the strip comparison and the filtered Same check all iterate these three names.
    /// </summary>
    static string[] Lists = { "modlist.txt", "plugins.txt", "loadorder.txt" };
    static string[] Personal = { "Skyrim.ini", "SkyrimPrefs.ini", "ixlezo-profile.json", "saves/Hero.ess", "saves/Hero.skse" };
}
