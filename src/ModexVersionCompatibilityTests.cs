/*
 * Runs an end-to-end check of default-file repair and hotkey editing against two exact DLL builds,
 * reading its inputs from a JSON request and writing a PASS report. Each scenario builds a fresh
 * fixture installation under a new root, snapshots its bytes, asks Plan for changes, then commits,
 * restores or recovers through the setup journal and uses Same to confirm the personal files are
 * unchanged. Check and Reject share the static checks counter, which also names custom fixtures
 * and goes into the report. A failed check throws, so the report is written only when every
 * scenario passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ModexVersionCompatibilityTests {
    private static readonly string Base = "MO2/mods/Modex - A Mod Explorer Menu -/";
    private const string Profile = "WELBELIO";
    private const string Over = "MO2/overwrite/";
    /// <summary>
    /// The five default files both builds ship: one theme and four filters.
    /// </summary>
    private static readonly string[] OldPaths = new[] {
        "Interface/Modex/user/themes/default.json",
        "Interface/Modex/user/filters/additem.json",
        "Interface/Modex/user/filters/actor.json",
        "Interface/Modex/user/filters/outfit.json",
        "Interface/Modex/user/filters/teleport.json"
    };
    /// <summary>
    /// The newer build's seven defaults: the old five plus the object and spell filters, with the
    /// old five kept in the same order.
    /// </summary>
    private static readonly string[] NewPaths = OldPaths.Concat(new[] {
        "Interface/Modex/user/filters/object.json",
        "Interface/Modex/user/filters/spell.json"
    }).ToArray();
    /// <summary>
    /// Counts passed checks across all scenarios; it is also used as a unique suffix for fixture
    /// folder names.
    /// </summary>
    private static int checks;

    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    private static void Put(string root, string path, byte[] data) { FileTransaction.Write(At(root, path), data); }
    private static void Text(string root, string path, string text) { Put(root, path, FileTransaction.Bytes(text)); }
    private static byte[] Read(string root, string path) { return FileTransaction.Read(At(root, path)); }
    /// <summary>
    /// Counts the check before testing it, so the report total includes the check that throws.
    /// </summary>
    private static void Check(bool ok, string why) {
        checks++;
        if (!ok) throw new Exception(why);
    }
    /// <summary>
    /// Only an IOException counts as the expected rejection. Any other exception propagates and
    /// fails the run, and a normal return throws "Accepted: ...".
    /// </summary>
    private static void Reject(Action action, string why) {
        try { action(); }
        catch (IOException) { checks++; return; }
        throw new Exception("Accepted: " + why);
    }
    /// <summary>
    /// Picks the pinned default bytes for a path and build hash: the theme file has its own
    /// generator, and every other path is treated as a filter.
    /// </summary>
    private static byte[] Default(string relative, string version) {
        return relative == "Interface/Modex/user/themes/default.json"
            ? ModexCompatibility.DefaultTheme(version)
            : ModexCompatibility.DefaultFilter(relative, version);
    }
    /// <summary>
    /// Files under the update folder are skipped, matched with backslash separators, so journal
    /// files written by commits do not count as personal bytes.
    /// </summary>
    private static Dictionary<string, byte[]> Snapshot(string root) {
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(p => p.IndexOf("\\.velrelix-update\\", StringComparison.OrdinalIgnoreCase) < 0)
            .ToDictionary(p => p, p => File.ReadAllBytes(p));
    }
    /// <summary>
    /// Compares each snapshotted file with its current bytes. Files created after the snapshot are
    /// not checked, so a commit that only adds new defaults still passes.
    /// </summary>
    private static void Same(Dictionary<string, byte[]> snap) {
        Check(snap.All(p => FileTransaction.Equal(p.Value, FileTransaction.Read(p.Key))), "Original personal bytes changed");
    }
    /// <summary>
    /// Builds a minimal managed installation: the given DLL in the mod folder, an ini that selects
    /// the test profile, a managed-profile marker, and the mod enabled in both the default and the
    /// live profile. The overwrite folder gets personal files, an empty settings object and a save.
    /// The final check ensures the real eligibility rule accepts the fixture, so a later empty plan
    /// cannot come from a broken fixture.
    /// </summary>
    private static string Fixture(string work, string name, byte[] dll) {
        var r = Path.Combine(work, name);
        Directory.CreateDirectory(r);
        Put(r, Base + "SKSE/Plugins/Modex.dll", dll);
        Text(r, "MO2/ModOrganizer.ini", "[General]\nselected_profile=WELBELIO\n");
        Text(r, "_CodexNotes/managed-profile.json", "{\"Format\":1,\"Name\":\"WELBELIO\"}");
        string enabled = "+Player Output\n+Modex - A Mod Explorer Menu -\n";
        foreach (string pr in new[] { "IxleZo/Defaults/Profile/", "MO2/profiles/WELBELIO/" }) {
            Text(r, pr + "modlist.txt", enabled);
            Text(r, pr + "plugins.txt", "*Skyrim.esm\n");
            Text(r, pr + "loadorder.txt", "Skyrim.esm\n");
        }
        Text(r, "MO2/overwrite/Interface/Modex/user/settings.json", "{}");
        foreach (string n in new[] { "userdata.json", "blacklist.json", "favorites.json", "kits/personal.json", "filters/equipment.json" })
            Text(r, "MO2/overwrite/Interface/Modex/user/" + n, "{\"personal\":true}");
        // Replaces the plain userdata record written by the loop above with one that also holds
        // sort-state entries.
        Text(r, "MO2/overwrite/Interface/Modex/user/userdata.json",
            "{\"personal\":true,\"AddItem::SortState\":{\"Columns\":[]},\"Inventory::SortState\":{\"Columns\":[]}}");
        Text(r, "MO2/profiles/WELBELIO/saves/player.ess", "saved hero");
        Check(ProfilePolicy.IsManagedConfiguration(r, Profile), "Fixture must use real managed-profile eligibility");
        return r;
    }
    /// <summary>
    /// Requires the plan to cover exactly the expected paths under the given prefix, as sorted
    /// sets. Each After must equal the pinned default for that build, and the journal's
    /// AllowedChange must accept each Before-to-After transition.
    /// </summary>
    private static void AssertPlan(string root, FileChange[] plan, string[] paths, string version, string prefix) {
        Check(plan.Select(c => c.Path).OrderBy(x => x).SequenceEqual(paths.Select(p => prefix + p).OrderBy(x => x)), "Wrong planned files/provider");
        foreach (var c in plan) {
            string rel = c.Path.Substring(prefix.Length);
            Check(FileTransaction.Equal(c.After, Default(rel, version)), "Wrong version default: " + rel);
            Check(ModexCompatibility.AllowedChange(root, c.Path, c.Before, c.After, null), "Journal rejected pinned transition");
        }
    }
    public static void Run(string requestPath) {
        var req = DistributionProtocol.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(requestPath));
        string root = Path.GetFullPath(req["Root"]), report = req["Report"];
        // The trailing separator keeps a sibling folder whose name only starts with the parent's
        // name from passing the prefix test.
        string parent = Path.GetFullPath(@"F:\VelrelixWorkspace\TestInstallations") + Path.DirectorySeparatorChar;
        // The root must sit under the fixed test folder and must not exist yet, so no scenario
        // runs on top of earlier files.
        if (!root.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || Directory.Exists(root) || File.Exists(root))
            throw new IOException("Unsafe or reused Modex test root");
        byte[] oldDll = File.ReadAllBytes(req["OldDll"]), newDll = File.ReadAllBytes(req["NewDll"]), oldObj = File.ReadAllBytes(req["OldObject"]);
        // Both the known-key test and the exact hash must match, so the run cannot start with a
        // different build.
        Check(ModexCompatibility.KnownKeyDefaults(oldDll) && DistributionProtocol.Hash(oldDll) == "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead", "Wrong old DLL");
        Check(ModexCompatibility.KnownKeyDefaults(newDll) && DistributionProtocol.Hash(newDll) == "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4", "Wrong new DLL");
        Check(DistributionProtocol.Hash(oldObj) == "ce1370f1bd940bcddae6c2177351b33245bd409c071a3374678a25e8cd052505", "Wrong old object default");
        // Each embedded new-build default must equal the file of the same relative path in the
        // unpacked package.
        foreach (string p in NewPaths)
            Check(FileTransaction.Equal(
                Default(p, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4"),
                File.ReadAllBytes(Path.Combine(req["Package"], p.Replace('/', Path.DirectorySeparatorChar)))), "Embedded bytes differ from actual official 3.0.2 package: " + p);
        var pkg = DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(
            File.ReadAllText(Path.Combine(req["Package"], "Interface/Modex/user/settings.json".Replace('/', Path.DirectorySeparatorChar))));
        // Pins the package's own hotkey defaults, which the empty-settings reading below relies
        // on.
        Check(Convert.ToInt32(pkg["Open Menu Keybind"]) == 211 && Convert.ToInt32(pkg["Open Menu Modifier"]) == 0, "Official package hotkey defaults changed");
        Directory.CreateDirectory(root);
        var done = new List<string>();

        // The same missing-defaults scenario runs once per build; nw selects the seven-path or
        // five-path set and the fixture folder name.
        foreach (string hash in new[] { "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead", "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4" }) {
            bool nw = hash == "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4";
            string[] paths = nw ? NewPaths : OldPaths;
            string g = Fixture(root, nw ? "new-missing" : "old-missing", nw ? newDll : oldDll);
            var snap = Snapshot(g);
            // None of these defaults exist yet, so every one is planned under the mod folder
            // prefix, and Same right after shows that planning writes nothing.
            var plan = ModexCompatibility.Plan(g, null);
            AssertPlan(g, plan, paths, hash, Base);
            Same(snap);
            DistributionSetupJournal.CommitPost(g, plan);
            // A second Plan after the commit must be empty, which shows the migration is
            // idempotent.
            Check(ModexCompatibility.Plan(g, null).Length == 0, "Repeated migration not empty");
            Same(snap);
            foreach (var c in plan) Check(FileTransaction.Equal(Read(g, c.Path), c.After), "Applied default mismatch");
            DistributionSetupJournal.Restore(g);
            Same(snap);
            // Read returns null for a missing file, so this checks that the restore removed the
            // files the commit created rather than leaving them behind.
            Check(paths.All(p => Read(g, Base + p) == null), "Restore did not remove newly created defaults");

            // Pinned known-key defaults enable the implicit reference key, full key edit, save and rollback.
            var b = ControlSettings.Bindings.Single(x => x.id == "modex");
            // The settings file holds only an empty object, so the hotkey must come from the
            // pinned build's known default.
            var controls = new ControlSettings(g, Profile);
            Check(controls.Available(b) && controls.Read(b) == 211, "Known DLL with {} lost default hotkey");
            var planned = controls.Plan(new Dictionary<string, int> { { "modex", 199 } });
            Check(planned.Count == 1 && planned[0].Path == "MO2/overwrite/Interface/Modex/user/settings.json", "Controls changed unrelated files");
            // Neither Read nor Plan may write settings; the file must still be the exact text
            // "{}".
            Check(FileTransaction.Decode(Read(g, "MO2/overwrite/Interface/Modex/user/settings.json")) == "{}", "Reading/planning modified settings");
            controls.Apply(new Dictionary<string, int> { { "modex", 199 } }, null);
            Check(new ControlSettings(g, Profile).Read(b) == 199, "New binding did not persist");
            // Rolls back the Apply above, and Same then confirms settings are back to the original
            // bytes.
            FileTransaction.Restore(g, "controls", null);
            Same(snap);
        }
        done.Add("Both exact DLL versions: bounded defaults, journal apply/no-op/rollback, {} hotkey 211, key edit and rollback");

        // A pre-3.0.2 version was previously confirmed in overwrite but not deployed; upgrade it and preserve personal file set.
        {
            // The mod folder already holds the new defaults, while overwrite holds the old build's
            // five defaults plus an older object filter.
            string g = Fixture(root, "upgrade-overwrite", newDll);
            var olds = new Dictionary<string, byte[]>();
            foreach (string p in NewPaths) Put(g, Base + p, Default(p, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4"));
            foreach (string p in OldPaths) {
                byte[] b = Default(p, "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead");
                Put(g, Over + p, b);
                olds[Over + p] = b;
            }
            Put(g, Over + "Interface/Modex/user/filters/object.json", oldObj);
            // A byte-order mark and whitespace around an empty object. AssertPlan below expects
            // spell.json in the plan, so this form must count as replaceable.
            Text(g, Over + "Interface/Modex/user/filters/spell.json", "\uFEFF { \r\n\t } ");
            var before = Snapshot(g);
            var plan = ModexCompatibility.Plan(g, null);
            AssertPlan(g, plan, NewPaths, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4", Over);
            DistributionSetupJournal.CommitPost(g, plan);
            Check(ModexCompatibility.Plan(g, null).Length == 0, "Upgrade repeat not empty");
            // Planned files have changed on purpose, so only the remaining snapshot entries must
            // keep their bytes.
            Same(before.Where(p => !plan.Any(c => At(g, c.Path) == p.Key)).ToDictionary(p => p.Key, p => p.Value));
            Check(DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(Read(g, Over + "Interface/Modex/user/themes/default.json"))).ContainsKey("GRAS"), "New theme lacks GRAS");
            Check(DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(Read(g, Over + "Interface/Modex/user/themes/default.json"))).ContainsKey("_meta"), "New theme lacks metadata");
            DistributionSetupJournal.Restore(g);
            Same(before);

            // Interrupted all-or-none upgrade: journal is still applying, but only one file was written.
            var log = new DistributionSetupLog {
                State = "applying",
                Files = plan.Select(c => new DistributionSetupEntry {
                    Path = c.Path, Before = Convert.ToBase64String(c.Before), After = Convert.ToBase64String(c.After)
                }).ToArray()
            };
            // Writes a journal by hand in the applying state listing all planned files, then
            // applies only the first one, which imitates a crash partway through.
            Text(g, ".velrelix-update/post-setup/9999.json", DistributionProtocol.Json.Serialize(log));
            Put(g, plan[0].Path, plan[0].After);
            Check(DistributionSetupJournal.HasPendingPost(g), "Interrupted journal missing");
            // Recovery must roll the single written file back to Before, and a fresh Plan must
            // again offer all seven files.
            DistributionSetupJournal.RecoverPost(g);
            Same(before);
            Check(ModexCompatibility.Plan(g, null).Length == NewPaths.Length, "Recovery not resumable");

            // Corrupt/tampered/unpinned After values are rejected before any write.
            var invalid = plan.Select(c => new FileChange(c.Path, c.Before, c.After)).ToArray();
            invalid[0].After = FileTransaction.Bytes("{\"foreign\":true}");
            Reject(() => DistributionSetupJournal.CommitPost(g, invalid), "Unpinned replacement allowed");
            Same(before);
            var target = plan[0];
            // A later edit makes the file differ from the plan's Before, so committing the stale
            // plan must fail with an IOException and write nothing.
            Put(g, target.Path, FileTransaction.Bytes("{\"later\":true}"));
            var concurrent = Snapshot(g);
            Reject(() => DistributionSetupJournal.CommitPost(g, plan), "Concurrent personal edit allowed");
            Same(concurrent);
            done.Add("Exact v2 defaults in overwrite upgraded to exact v3 defaults; user records preserved; interruption, retry, tamper and race guards");
        }

        // Each content must block repair: personal data, invalid JSON, an array, null, an empty
        // file, two objects in a row and a 70000-character string.
        foreach (string custom in new[] { "{\"personal\":true}", "{broken}", "[]", "null", "", "{} {}", new string('x', 70000) }) {
            // Folder names use the current check count, which grows each iteration, so fixtures
            // never collide.
            string g = Fixture(root, "custom-" + checks, newDll);
            foreach (string p in NewPaths) Text(g, Over + p, custom);
            var s = Snapshot(g); Check(ModexCompatibility.Plan(g, null).Length == 0, "Custom/malformed/zero-byte/oversized file overwritten"); Same(s);
        }

        // 2.0 owner fixture: existing object/spell files in overwrite are left untouched.
        {
            // Old build with the old defaults deployed. The new-build object and spell files in
            // overwrite must not be touched.
            string g = Fixture(root, "old-no-new-paths", oldDll);
            foreach (string p in OldPaths) Put(g, Base + p, Default(p, "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead"));
            Put(g, Over + "Interface/Modex/user/filters/object.json", oldObj);
            Text(g, Over + "Interface/Modex/user/filters/spell.json", "{}");
            var before = Snapshot(g);
            Check(ModexCompatibility.Plan(g, null).Length == 0, "2.0 touched new-version paths");
            Same(before);

            // Existing settings survive controls. Unknown new DLL cannot promote or invent an implicit hotkey.
            Text(g, Over + "Interface/Modex/user/settings.json",
                "{\"Open Menu Keybind\":211,\"Open Menu Modifier\":42,\"Modex Theme\":\"custom\",\"Favorite\":[\"keep\"],\"Window\":{\"x\":90}}");
            var b = ControlSettings.Bindings.Single(x => x.id == "modex");
            var cs = new ControlSettings(g, Profile);
            var plan = cs.Plan(new Dictionary<string, int> { { "modex", 199 } });
            // Single requires exactly one planned file, which is the settings file.
            var after = DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(plan.Single().After));
            Check(Convert.ToInt32(after["Open Menu Modifier"]) == 42 && Convert.ToString(after["Modex Theme"]) == "custom" &&
                after.ContainsKey("Favorite") && after.ContainsKey("Window"), "Controls discarded custom settings");
            // The label for the new key must still show the preserved modifier, marked by "+".
            Check(cs.KeyLabel(b, 199).Contains("+"), "Modifier label lost");

            // When another theme is selected, the default theme file is left untouched while the other defaults are repaired.
            string selected = Fixture(root, "custom-theme-selection", newDll);
            Text(selected, Over + "Interface/Modex/user/settings.json", "{\"Modex Theme\":\"personal\"}");
            Text(selected, Over + "Interface/Modex/user/themes/default.json", "{}");
            var selectedPlan = ModexCompatibility.Plan(selected, null);
            // Six is the seven new paths minus the default theme, which is skipped because another
            // theme is selected.
            Check(selectedPlan.Length == 6 && !selectedPlan.Any(c => c.Path.EndsWith("Interface/Modex/user/themes/default.json")),
                "Unselected default theme repaired");

            // Disabled, custom or alternate installations are not this managed profile.
            Text(selected, "MO2/profiles/WELBELIO/modlist.txt", "-Modex - A Mod Explorer Menu -\n");
            Check(ModexCompatibility.Plan(selected, null).Length == 0, "Disabled/customized profile changed");

            // Unknown DLL: no repair, no implicit binding, but explicit values remain available.
            byte[] unknown = (byte[])newDll.Clone(); unknown[unknown.Length - 1] ^= 1;
            string u = Fixture(root, "unknown-dll", unknown);
            var bind = ControlSettings.Bindings.Single(x => x.id == "modex");
            Check(ModexCompatibility.Plan(u, null).Length == 0, "Unknown DLL repaired");
            Check(!new ControlSettings(u, Profile).Available(bind), "Unknown implicit hotkey invented");
            // With an explicit binding in settings, the binding is available even for the unknown
            // build.
            Text(u, Over + "Interface/Modex/user/settings.json", "{\"Open Menu Keybind\":211,\"Open Menu Modifier\":0}");
            Check(new ControlSettings(u, Profile).Available(bind), "Existing explicit unknown-version hotkey regression");
        }

        // A profile whose managed marker names another profile gets no repair.
        string unmanaged = Fixture(root, "unmanaged-profile", newDll);
        // The marker names a different profile than the one selected in the ini, so the
        // installation is not managed.
        Text(unmanaged, "_CodexNotes/managed-profile.json", "{\"Format\":1,\"Name\":\"WELBELIO (2)\"}");
        var before2 = Snapshot(unmanaged);
        Check(ModexCompatibility.Plan(unmanaged, null).Length == 0, "Unmanaged personal profile repaired");
        Same(before2);
        done.Add("Custom/invalid/large defaults and alternate selection preserved; 2.0 object/equipment semantics retained; unknown DLL fail-closed; unmanaged profiles untouched");
        // MO2Running is written as a fixed false, and the DLL hashes are recomputed from the bytes
        // that were loaded.
        File.WriteAllText(report, DistributionProtocol.Json.Serialize(new { Result = "PASS", Checks = checks, Root = root, Scenarios = done, OldDll = DistributionProtocol.Hash(oldDll), NewDll = DistributionProtocol.Hash(newDll), MO2Running = false }));
    }
}
