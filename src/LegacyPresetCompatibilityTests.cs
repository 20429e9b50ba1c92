/*
 * Builds throwaway game-folder fixtures, each holding the 13 legacy preset assets and five
 * profiles, then drives CollectionFixes planning and DistributionSetupJournal commit, restore and
 * recovery against them. Snapshot and Same check that only the planned modlists change and that
 * rollback brings back every byte. Passing groups add a PASS line to a report under _CodexNotes.
 * Any exception other than an expected IOException stops the run, writes FAIL with the exception
 * text and sets the process exit code to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal static class LegacyPresetCompatibilityTests {
    static readonly string Hero = "IxleZo - Presets current";
    static readonly string Other = "IxleZo - Presets other";
    static readonly string Diagnostic = "IxleZo - Diagnostic";
    static string AssetPrefix = "MO2/mods/VELRELIX - Legacy 2.2 Character Presets/";
    /// <summary>
    /// Every relative path goes through DistributionProtocol.SafePath with the true flag, so
    /// fixture writes and reads resolve the same way the code under test resolves them.
    /// </summary>
    static string At(string root, string path) {
        return DistributionProtocol.SafePath(root, path, true);
    }

    static byte[] Read(string root, string path) {
        return FileTransaction.Read(At(root, path));
    }

    static void Put(string root, string path, string value) {
        FileTransaction.Write(At(root, path), FileTransaction.Bytes(value));
    }

    static void Check(bool ok, string why) {
        if (!ok) {
            throw new Exception(why);
        }
    }

    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception propagates to Run's catch and
    /// fails the whole run, and a normal return throws an "Accepted:" failure.
    /// </summary>
    static void Reject(Action action, string why) {
        try {
            action();
        } catch (IOException) {
            return;
        }
        throw new Exception("Accepted: " + why);
    }

    static string Prefix(string name) {
        return "MO2/profiles/" + name + "/";
    }

    /// <summary>
    /// Files under .velrelix-update are left out so journal files written by a commit or recovery do
    /// not count as changed bytes.
    /// </summary>
    static Dictionary<string, byte[]> Snapshot(string root) {
        // Keys are full paths as GetFiles returns them, with backslash separators. That is why Run
        // compares them against At results case-insensitively.
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(p => p.IndexOf("\\.velrelix-update\\", StringComparison.OrdinalIgnoreCase) < 0).ToDictionary(p => p, p => File.ReadAllBytes(p));
    }

    static void Same(Dictionary<string, byte[]> before) {
        // Only files present at snapshot time are compared, so files created afterwards are not
        // detected here.
        Check(before.All(p => FileTransaction.Equal(p.Value, FileTransaction.Read(p.Key))), "Unrelated bytes changed");
    }

    /// <summary>
    /// Five profiles get the same modlist, plugins and loadorder bytes, a save sentinel and a
    /// profile JSON. The Diagnostic profile's JSON has diagnostic set to true, and the defaults
    /// folder copies Hero's files.
    /// </summary>
    static string Fixture(string work, string name, Dictionary<string, byte[]> assets, string newline = "\r\n", bool anchor = true) {
        string g = Path.Combine(work, name);
        Directory.CreateDirectory(g);
        foreach (var a in assets) {
            FileTransaction.Write(At(g, a.Key), a.Value);
        }
        string modlist = "\uFEFF# personal order" + newline + "+Personal presets" + newline + (anchor ? "+VELRELIX - Anita and Misti Presets" + newline : "") + "-Personal optional" + newline;
        string plugins = "*Stendarr Rising.esp" + newline + "*Vanilla Landscape Corrections.esp" + newline;
        foreach (string p in new[] { Hero, Other, "Velrelix 2.2 - Personal 18+", "Unmanaged", Diagnostic }) {
            Put(g, Prefix(p) + "modlist.txt", modlist);
            Put(g, Prefix(p) + "plugins.txt", plugins);
            Put(g, Prefix(p) + "loadorder.txt", plugins.Replace("*", ""));
            Put(g, Prefix(p) + "ixlezo-profile.json", p == Diagnostic ? "{\"diagnostic\":true}" : "{\"label\":\"Keep\"}");
            Put(g, Prefix(p) + "saves/User.ess", "Save sentinel");
        }
        foreach (string f in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) {
            // Copied only after Hero's files exist, so the defaults are byte-identical to the
            // current profile.
            FileTransaction.Write(At(g, "IxleZo/Defaults/Profile/" + f), Read(g, Prefix(Hero) + f));
        }
        Put(g, "_CodexNotes/launcher-profile.txt", Hero);
        Put(g, "MO2/ModOrganizer.ini", "[General]\nselected_profile=" + Hero + "\n");
        Put(g, "MO2/overwrite/SKSE/Plugins/CharGen/Presets/Personal.jslot", "personal preset");
        return g;
    }

    public static void Run(string root) {
        // A six-character GUID suffix keeps each run's fixtures in a separate folder.
        string work = At(root, "_CodexNotes/legacy-presets-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        string report = At(root, "_CodexNotes/legacy-presets-tests.txt");
        Directory.CreateDirectory(work);
        List<string> lines = new List<string>();
        try {
            Check(LegacyPresetCompatibility.Available(root), "Exact 13 legacy preset assets missing");
            string source = At(root, AssetPrefix.TrimEnd('/'));
            var assets = Directory.GetFiles(source, "*", SearchOption.AllDirectories).ToDictionary(p => AssetPrefix + p.Substring(source.Length).TrimStart('\\').Replace('\\', '/'), p => File.ReadAllBytes(p));
            Check(assets.Count == 13, "Unexpected legacy fixture assets");
            // Four combinations of CRLF/LF and anchor present/absent, named for example
            // "managed-2-True" or "managed-1-False".
            foreach (string newline in new[] { "\r\n", "\n" }) {
                foreach (bool anchor in new[] { true, false }) {
                    string g = Fixture(work, "managed-" + newline.Length + "-" + anchor, assets, newline, anchor);
                    var before = Snapshot(g);
                    var plan = CollectionFixes.PlanAll(g);
                    // Only the three profiles checked below are expected. Unmanaged and Diagnostic
                    // must not appear in the plan.
                    Check(plan.Length == 3 && plan.All(c => c.Path.EndsWith("/modlist.txt", StringComparison.Ordinal)), "Expected exactly 3 managed modlists");
                    // Planning alone must not write anything.
                    Same(before);
                    Check(plan.All(c => CollectionFixes.AllowedProfileChange(g, c.Path, c.Before, c.After)), "Owned preset delta denied");
                    DistributionSetupJournal.CommitPost(g, plan);
                    foreach (string p in new[] { Hero, Other, "Velrelix 2.2 - Personal 18+" }) {
                        string text = FileTransaction.Decode(Read(g, Prefix(p) + "modlist.txt"));
                        Check(text.Contains("+VELRELIX - Legacy 2.2 Character Presets" + newline), "Preset package not enabled");
                        if (anchor) {
                            // When the anchor line exists, the preset package line must come
                            // before it.
                            Check(text.IndexOf("+VELRELIX - Legacy 2.2 Character Presets", StringComparison.Ordinal) < text.IndexOf("+VELRELIX - Anita and Misti Presets", StringComparison.Ordinal), "Wrong anchor ordering");
                        }
                        Check(LegacyStandardProfile.Official(g, p), "Owned addition invalidates official profile");
                    }
                    var paths = new HashSet<string>(plan.Select(c => At(g, c.Path)), StringComparer.OrdinalIgnoreCase);
                    // After the commit, everything except the planned modlists must still match
                    // the snapshot.
                    Same(before.Where(p => !paths.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value));
                    // A second plan after the commit must be empty, so applying twice changes
                    // nothing.
                    Check(CollectionFixes.PlanAll(g).Length == 0, "Repeat modifies modlists");
                    DistributionSetupJournal.Restore(g);
                    Same(before);
                }
            }
            lines.Add("PASS 13 pinned assets, managed default/current/inactive profiles, LF/CRLF/BOM, anchor/fallback priority, unmanaged/diagnostic/saves/personal presets untouched, official recognition, repeat and exact rollback");

            foreach (string choice in new[] { "+", "-" }) {
                // Each of the three managed profiles gets an explicit "+" or "-" entry, and either
                // entry must suppress planning.
                string g = Fixture(work, "existing-" + (choice == "+" ? "on" : "off"), assets, "\r\n", true);
                foreach (string profile in new[] { Hero, Other, "Velrelix 2.2 - Personal 18+" }) {
                    Put(g, Prefix(profile) + "modlist.txt", FileTransaction.Decode(Read(g, Prefix(profile) + "modlist.txt")) + choice + "VELRELIX - Legacy 2.2 Character Presets" + "\r\n");
                }
                var before = Snapshot(g);
                Check(CollectionFixes.PlanAll(g).Length == 0, "Existing choice changed");
                Same(before);
                string path = Prefix(Hero) + "modlist.txt";
                var old = Read(g, path);
                var newer = FileTransaction.Bytes(FileTransaction.Decode(old).Replace("-VELRELIX - Legacy 2.2 Character Presets", "+VELRELIX - Legacy 2.2 Character Presets"));
                // Only the "-" case checks that turning the package on is refused as a profile
                // change.
                if (choice == "-") {
                    Check(!CollectionFixes.AllowedProfileChange(g, path, old, newer), "OFF-to-ON broadening accepted");
                }
            }
            string emptyAssets = Fixture(work, "custom-assets", assets, "\r\n", true);
            string emptyPath = assets.Keys.First();
            // Overwriting one asset with three bytes makes the package differ from the pinned set,
            // so it must not be auto-enabled.
            FileTransaction.Write(At(emptyAssets, emptyPath), new byte[] { 1, 2, 3 });
            var emptyBefore = Snapshot(emptyAssets);
            Check(CollectionFixes.PlanAll(emptyAssets).Length == 0, "Custom incomplete package auto-enabled");
            Same(emptyBefore);
            lines.Add("PASS explicit ON/OFF choices retained, OFF-to-ON journal rejected, incomplete/custom payload never silently activated");

            string raceRoot = Fixture(work, "payload-race", assets, "\r\n", true);
            // The plan is taken before the asset is altered, so the commit sees stale evidence and
            // must throw IOException without touching files.
            var racePlan = CollectionFixes.PlanAll(raceRoot);
            FileTransaction.Write(At(raceRoot, assets.Keys.First()), new byte[] { 1 });
            var raceBefore = Snapshot(raceRoot);
            Reject(() => DistributionSetupJournal.CommitPost(raceRoot, racePlan), "Payload race accepted");
            Same(raceBefore);

            raceRoot = Fixture(work, "profile-race", assets, "\r\n", true);
            racePlan = CollectionFixes.PlanAll(raceRoot);
            // Marking Hero as diagnostic after planning makes it ineligible, so the commit of the
            // earlier plan must be rejected.
            Put(raceRoot, Prefix(Hero) + "ixlezo-profile.json", "{\"diagnostic\":true}");
            var profileBefore = Snapshot(raceRoot);
            Reject(() => DistributionSetupJournal.CommitPost(raceRoot, racePlan), "Profile eligibility race accepted");
            Same(profileBefore);

            string interruptedRoot = Fixture(work, "interrupted", assets, "\r\n", true);
            var interruptedBefore = Snapshot(interruptedRoot);
            var changes = CollectionFixes.PlanAll(interruptedRoot);
            // This simulates a crash: a journal in state "applying" with base64 before and after
            // bytes, and only the first file already holding its after bytes.
            var setupJournal = new DistributionSetupLog {
                State = "applying",
                Files = changes.Select(c => new DistributionSetupEntry { Path = c.Path, Before = Convert.ToBase64String(c.Before), After = Convert.ToBase64String(c.After) }).ToArray()
            };
            Put(interruptedRoot, ".velrelix-update/post-setup/0001.json", DistributionProtocol.Json.Serialize(setupJournal));
            FileTransaction.Write(At(interruptedRoot, changes[0].Path), changes[0].After);
            // Recovery must return every file to its pre-plan bytes. The journal itself sits under
            // .velrelix-update, which Snapshot ignores.
            DistributionSetupJournal.RecoverPost(interruptedRoot);
            Same(interruptedBefore);
            // Startup activation must leave nothing left to plan.
            CollectionFixes.ApplyInstalled(interruptedRoot);
            Check(CollectionFixes.PlanAll(interruptedRoot).Length == 0, "Startup activation/recovery failed");
            Put(interruptedRoot, Prefix(Hero) + "modlist.txt", FileTransaction.Decode(Read(interruptedRoot, Prefix(Hero) + "modlist.txt")) + "+Later personal" + "\r\n");
            interruptedBefore = Snapshot(interruptedRoot);
            // After a later user edit, Restore must refuse with IOException rather than overwrite
            // the modlist.
            Reject(() => DistributionSetupJournal.Restore(interruptedRoot), "Later edit overwritten");
            Same(interruptedBefore);
            lines.Add("PASS payload/profile eligibility races, interrupted journal recovery/retry, startup activation and later edit rollback guard");

            byte[] terrain = Read(root, "MO2/mods/Velrelix - Stendarr Workshop Passage QA/Velrelix - Stendarr Workshop Passage QA.esp");
            // This group needs the exact terrain plugin from the real root, matched by hash. Read
            // may return null, which fails the check.
            Check(terrain != null && DistributionProtocol.Hash(terrain) == "30251a06e32cd5c0e1a54108326129c467d1522a4a33e62e8b71a2db8cdaefcb", "Exact Stendarr fixture required for combined owned delta");
            string combined = Fixture(work, "terrain-combined", assets, "\r\n", true);
            FileTransaction.Write(At(combined, "MO2/mods/Velrelix - Stendarr Workshop Passage QA/Velrelix - Stendarr Workshop Passage QA.esp"), terrain);
            var cb = Snapshot(combined);
            var cp = CollectionFixes.PlanAll(combined);
            // The test expects nine combined entries in a single plan.
            Check(cp.Length == 9, "Combined preset/terrain list count");
            Check(cp.All(c => CollectionFixes.AllowedProfileChange(combined, c.Path, c.Before, c.After)), "Combined delta rejected");
            DistributionSetupJournal.CommitPost(combined, cp);
            Check(CollectionFixes.PlanAll(combined).Length == 0, "Combined repeat modifies");
            DistributionSetupJournal.Restore(combined);
            Same(cb);
            lines.Add("PASS combined terrain and legacy preset modlist delta shares one transaction without duplicate path; repeat and rollback");
            // The report ends with ALL PASS or FAIL, followed by the work folder path.
            File.WriteAllLines(report, lines.Concat(new[] { "ALL PASS", work }));
        } catch (Exception e) {
            File.WriteAllLines(report, lines.Concat(new[] { "FAIL: " + e, work }));
            Environment.ExitCode = 1;
        }
    }
}
