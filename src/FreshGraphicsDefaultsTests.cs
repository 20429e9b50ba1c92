/*
 * Runs an end-to-end regression of fresh Low graphics defaults against real files on disk. Run
 * plans seed files from a fixture profile, writes them to a planned tree and a release payload,
 * and checks the Low values, the list order and that planning can be repeated. It then drives
 * three scenarios through the real install code: a fresh and a customised install with rollback,
 * legacy and healthy profile migrations, and new-character creation from an imported profile. Any
 * failed check throws, and the PASS lines are collected into result.txt only when every scenario
 * completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

internal static class FreshGraphicsDefaultsTests
{
    /// <summary>
    /// Every failure ends the run with an exception, so later scenarios run only if earlier ones
    /// passed.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    /// <summary>
    /// Every fixture path goes through the distribution path resolver, so tests build paths the
    /// same way the installer does.
    /// </summary>
    private static string At(string root, string relative)
    {
        return DistributionProtocol.SafePath(root, relative, true);
    }

    /// <summary>
    /// Writes go through FileTransaction rather than File.WriteAllBytes, matching how the product
    /// writes files.
    /// </summary>
    private static void Put(string root, string relative, byte[] bytes)
    {
        FileTransaction.Write(At(root, relative), bytes);
    }

    private static void Text(string root, string relative, string text)
    {
        Put(root, relative, FileTransaction.Bytes(text));
    }

    private static string Read(string root, string relative)
    {
        return File.ReadAllText(At(root, relative));
    }

    /// <summary>
    /// Only paths inside the fixture profile folder, including the trailing slash, are remapped.
    /// Root-level targets keep their relative path in the payload unchanged.
    /// </summary>
    private static string PayloadPath(string path)
    {
        // Normalize the fixture profile path to the canonical defaults path
        // used by release payloads.
        return path.Replace(
            "MO2/profiles/FreshGraphicsSeedFixture/",
            "IxleZo/Defaults/Profile/");
    }

    /// <summary>
    /// Asserts that a store holds the complete Low preset: preset and texture detection at 0, every
    /// quality setting at its first value, and the expected resolution, component and LOD state.
    /// </summary>
    private static void VerifyLow(SettingsStore s)
    {
        Check(s.DetectPreset() == 0 && s.DetectTexture() == 0, "Fresh preset/texture detection mismatch");
        foreach (Setting expected in SettingsStore.Quality)
        {
            string actual = SettingsStore.SectionGet(
                s.Read(expected.File), expected.Section, expected.Key);
            // Values[0] is the Low column of each quality setting; SameValue is used rather than
            // string equality.
            Check(SettingsStore.SameValue(actual, expected.Values[0]),
                "Fresh Low mismatch: " + expected.Section + "/" + expected.Key);
        }
        // Pins the policy size so that adding a quality setting fails here until its Low default
        // is reviewed.
        Check(SettingsStore.Quality.Length == 93,
            "Quality policy changed; review new defaults");
        // Index 1 and index 2 are separate config files that must agree on 1920x1080. One stores a
        // single Resolution string and the other stores width and height separately.
        Check(
            SettingsStore.Get(s.Read(1), "Resolution") == "1920x1080" &&
            SettingsStore.Get(s.Read(2), "iSize W") == "1920" &&
            SettingsStore.Get(s.Read(2), "iSize H") == "1080",
            "Resolution sources disagree");
        Check(
            SettingsStore.Active(s.Read(0), "ENB Frame Generation") &&
            SettingsStore.Get(s.Read(11), "FrameGenerationMode") == "1",
            "FG component/state mismatch");
        Check(
            SettingsStore.Active(s.Read(0), "ENB Anti-Aliasing") &&
            SettingsStore.Active(s.Read(0), "Personal Settings") &&
            !SettingsStore.Active(s.Read(0), "Auto Resolution"),
            "Fresh required graphics component missing");
        Check(
            !FullGrass.Enabled(s.Read(0)) &&
            SettingsStore.Active(s.Read(0), "DynDOLOD_NoDrass") &&
            !SettingsStore.Active(s.Read(0), "DynDOLOD_FullGrass"),
            "FullGrass/DynDOLOD policy mismatch");
        GraphicsOptions options = GraphicsOptions.Read(s);
        Check(options.TextureChoice == 0 && options.TextureAtSave == 0,
            "Fresh economic texture intent not recognized");
        Check(!LodSettings.ForCurrent(s, 0).Grass[0] && LodSettings.ForCurrent(s, 0).Choices[0] == -1,
            "Fresh LOD does not follow Low");
        Check(SettingsStore.Get(s.Read(1), "DisableBufferResizing") == "true",
            "Borderless display compatibility lost");
    }

    /// <summary>
    /// Builds an in-memory release manifest from every file under a payload folder. Each file is
    /// one chunk keyed by its own hash, with offset 0, and identical files share a single chunk
    /// entry.
    /// </summary>
    private static DistributionRelease Release(string payload)
    {
        DistributionFile[] files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories)
            .Select(path =>
            {
                byte[] bytes = File.ReadAllBytes(path);
                // Assumes the payload path has no trailing separator. For example, payload
                // "C:\e\payload" and file "C:\e\payload\a\b.ini" give "a/b.ini".
                string relative = path.Substring(payload.Length + 1).Replace('\\', '/');
                string hash = DistributionProtocol.Hash(bytes);
                return new DistributionFile
                {
                    Path = relative,
                    Hash = hash,
                    Size = bytes.Length,
                    Policy = relative.StartsWith("IxleZo/Defaults/Profile/")
                        ? "replace" : "seed",
                    Chunks = new[] { hash }
                };
            }).ToArray();
        // GroupBy removes duplicate content, so two byte-identical files produce one chunk rather
        // than two entries with the same hash.
        DistributionChunk[] chunks = files.GroupBy(f => f.Hash)
            .Select(g => new DistributionChunk
            {
                Hash = g.Key,
                StoredHash = g.Key,
                Size = (int)g.First().Size,
                StoredSize = (int)g.First().Size,
                Offset = 0,
                Pack = "packs/" + g.Key + ".pack"
            }).ToArray();
        return new DistributionRelease
        {
            Format = 1,
            Product = "WELBELIO",
            Channel = "preview",
            Version = "fresh-low-test",
            Sequence = 1,
            Files = files,
            Chunks = chunks
        };
    }

    /// <summary>
    /// Puts each planned file's bytes where the installer expects staged content: a file named by
    /// its hash in the staged folder. Files with equal hashes rewrite the same staged file with
    /// identical bytes.
    /// </summary>
    private static void Stage(DistributionPlan plan, string payload)
    {
        foreach (DistributionFile file in plan.Release.Files)
        {
            Put(plan.Root, ".velrelix-update/staged/" + file.Hash,
                File.ReadAllBytes(At(payload, file.Path)));
        }
    }

    /// <summary>
    /// Exercises the update engine twice on one release: first on an empty folder, then on a folder
    /// where every file already holds personal content.
    /// </summary>
    private static void SeedTransactions(string work, string payload, List<string> results)
    {
        DistributionRelease release = Release(payload);
        string fresh = Path.Combine(work, "fresh-catalog");
        Directory.CreateDirectory(fresh);
        DistributionPlan freshPlan = DistributionUpdate.Scan(
            fresh, release, CancellationToken.None, null, false);
        // On an empty folder all 16 payload files must be planned and none counted as personal.
        Check(release.Files.Length == 16 && freshPlan.Changes.Count == release.Files.Length &&
            freshPlan.Personal == 0,
            "Empty install did not request coherent seeds and canonical lists");
        Stage(freshPlan, payload);
        DistributionInstallation.ApplyAndConfigure(freshPlan, null, null,
            delegate() { }, delegate() { }, null);
        Check(release.Files.All(f => DistributionProtocol.FileHash(At(fresh, f.Path)) == f.Hash),
            "Fresh payload differs from seeds");
        // A second scan after applying must find nothing to change or download, which shows the
        // installed hashes match the manifest.
        DistributionPlan freshRescan = DistributionUpdate.Scan(
            fresh, release, CancellationToken.None, null, false);
        Check(freshRescan.Changes.Count == 0 && freshRescan.Needed.Count == 0,
            "Repeated low seed install has changes");
        // Rollback of a fresh install must delete the seeded files, not merely restore older
        // content.
        DistributionUpdate.Rollback(fresh, null);
        Check(release.Files.All(f => !File.Exists(At(fresh, f.Path))),
            "Fresh rollback retained newly installed seed");
        results.Add("PASS real 16-file fresh payload install / no-op rescan / rollback; Low and snow repair are supplied by canonical seeds, not a forced setup reset");

        string existing = Path.Combine(work, "custom-catalog");
        Directory.CreateDirectory(existing);
        var custom = new Dictionary<string, byte[]>();
        foreach (DistributionFile file in release.Files)
        {
            // Each personal file gets distinct content, so the plan cannot mistake any of them for
            // the payload's version.
            byte[] bytes = FileTransaction.Bytes("; personal sentinel: " + file.Path + "\r\ncustom=3440x1440\r\n");
            Put(existing, file.Path, bytes);
            custom.Add(file.Path, bytes);
        }
        DistributionPlan existingPlan = DistributionUpdate.Scan(
            existing, release, CancellationToken.None, null, false);
        // The counts split the 16 files by policy. The 10 seed files already exist and count as
        // personal, and only the 6 replace-policy files under the defaults profile may be planned.
        Check(existingPlan.Personal == 10 && existingPlan.Changes.Count == 6 && existingPlan.Changes.All(
            c => c.File.Path.StartsWith("IxleZo/Defaults/Profile/")),
            "Existing shared settings planned for replacement");
        Stage(existingPlan, payload);
        DistributionInstallation.ApplyAndConfigure(existingPlan, null, null,
            delegate() { }, delegate() { }, null);
        // Only seed-policy files are compared here, because replace-policy files are expected to
        // change.
        foreach (DistributionFile file in release.Files.Where(f => f.Policy == "seed"))
            Check(FileTransaction.Equal(custom[file.Path],
                FileTransaction.Read(At(existing, file.Path))),
                "Custom seed changed: " + file.Path);
        DistributionUpdate.Rollback(existing, null);
        // After rollback all 16 files, including the replaced defaults, must match their personal
        // bytes again.
        Check(custom.All(p => FileTransaction.Equal(p.Value,
            FileTransaction.Read(At(existing, p.Key)))),
            "Existing rollback did not preserve original bytes");
        results.Add("PASS all ten existing shared INIs remain byte-identical through real update and rollback; only canonical defaults update");
    }

    /// <summary>
    /// Writes a minimal 24-byte plugin file: the four ASCII tag bytes, two little-endian 32-bit
    /// zeros, then twelve zero bytes.
    /// </summary>
    private static void Plugin(string root, string relative)
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter bw = new BinaryWriter(ms))
        {
            bw.Write(Encoding.ASCII.GetBytes("TES4"));
            bw.Write(0);
            bw.Write(0);
            bw.Write(new byte[12]);
            Put(root, relative, ms.ToArray());
        }
    }

    /// <summary>
    /// For each case it sets up a profile with personal settings, builds a candidate release whose
    /// defaults pull the other way, and runs scan, capture, apply, rescan and rollback. It checks
    /// that only canonical seeds take Low values.
    /// </summary>
    private static void MigrationCases(string work, SettingsStore low, string payload, List<string> results)
    {
        string[] cases = { "legacy21", "legacy22", "healthy23" };
        foreach (string name in cases)
        {
            // The profile name depends on the case: a custom name, the first known legacy name, or
            // an official-style name for the healthy case.
            string profile = name == "legacy21" ? "My legacy 2.1" :
                name == "legacy22" ? DistributionMigration.Legacy[0] :
                "IxleZo - Official-policy-test";
            string root = name == "healthy23" ? AutomaticProfilePolicyTests.Fixture(work, name, false) :
                LegacyStandardProfileTests.Fixture(work, name, profile);
            string readonlyPrefix = "MO2/profiles/" + profile + "/";
            string modlist = Read(root, readonlyPrefix + "modlist.txt");
            // The personal modlist enables 1K-2K textures and disables 512 and frame generation.
            // The candidate modlist below does the opposite, so any leak of defaults into the profile is
            // visible.
            modlist = SettingsStore.Mod(SettingsStore.Mod(SettingsStore.Mod(
                modlist, "GRAPHICS_512", false), "GRAPHICS_1K-2K", true),
                "ENB Frame Generation", false);
            Text(root, readonlyPrefix + "modlist.txt", modlist);
            // The later checks expect this plan to detect as preset 3 and texture 2 at 3440x1440.
            string[] custom = low.PlanAdvanced("3440x1440", "60", 3, false, 2, -1, -1, null);
            SettingsStore existing = new SettingsStore(root, profile);
            // Index 0 (the modlist) is skipped because it was edited separately above; indexes 1
            // to 13 receive the personal plan.
            for (int i = 1; i <= 13; i++) Text(root, existing.Targets[i], custom[i]);
            string oldStandard = Read(root, "IxleZo/Defaults/Profile/modlist.txt");
            // The defaults profile copies of configs 2, 5 and 6 also get personal values, so the
            // update must replace them while leaving the profile's own copies alone.
            foreach (int i in new[] { 2, 5, 6 })
                Text(root, "IxleZo/Defaults/Profile/" +
                    Path.GetFileName(existing.Targets[i]), custom[i]);
            string candidate = Path.Combine(work, name + "-payload");
            Directory.CreateDirectory(candidate);
            foreach (string path in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                string relative = path.Substring(payload.Length + 1).Replace('\\', '/');
                Put(candidate, relative, File.ReadAllBytes(path));
            }
            // The candidate takes the plugin lists from the fixture root, so those two files do
            // not differ between the root and the release.
            foreach (string list in new[] { "plugins.txt", "loadorder.txt" })
                Put(candidate, "IxleZo/Defaults/Profile/" + list,
                    File.ReadAllBytes(At(root, "IxleZo/Defaults/Profile/" + list)));
            string candidateModlist = SettingsStore.Mod(SettingsStore.Mod(SettingsStore.Mod(
                oldStandard, "GRAPHICS_512", true), "GRAPHICS_1K-2K", false),
                "ENB Frame Generation", true);
            Text(candidate, "IxleZo/Defaults/Profile/modlist.txt", candidateModlist);
            // These snapshots are taken before scanning. They cover every file in the source
            // profile and each target outside the profiles tree, and the checks after apply and
            // after rollback compare against them.
            string[] before = Directory.GetFiles(At(root, readonlyPrefix.TrimEnd('/')), "*", SearchOption.AllDirectories);
            Dictionary<string, byte[]> beforeBytes = before.ToDictionary(p => p, File.ReadAllBytes);
            Dictionary<string, byte[]> customBytes = existing.Targets.Where(p => !p.StartsWith("MO2/profiles/"))
                .ToDictionary(p => p, p => File.ReadAllBytes(At(root, p)));
            DistributionRelease candidateRelease = Release(candidate);
            DistributionPlan plan = DistributionUpdate.Scan(root, candidateRelease, CancellationToken.None, null, false);
            Stage(plan, candidate);
            // Capture runs after staging and before apply, the order this test uses for
            // migrations.
            DistributionInstallation.CaptureProfile(plan);
            // Only the healthy case may have no standard profile; both legacy cases must report
            // one, and no case may count as a new game.
            Check(!plan.NewGame && ((name == "healthy23") == (plan.StandardProfile == null)),
                "Unexpected migration policy: " + name);
            DistributionInstallation.ApplyAndConfigure(plan, null, null, null,
                delegate() { }, null);
            string active = Playthroughs.Current(root);
            SettingsStore migrated = new SettingsStore(root, active);
            // The healthy case keeps its active profile, while the legacy cases must switch to a
            // different one. Every case must still detect preset 3 and texture 2.
            Check((name == "healthy23" ? active == profile : active != profile) &&
                migrated.DetectPreset() == 3 && migrated.DetectTexture() == 2,
                "Update reset personal preset or changed migration policy: " + name);
            Check(SettingsStore.Get(migrated.Read(1), "Resolution") == "3440x1440" &&
                SettingsStore.Get(migrated.Read(2), "iSize W") == "3440" &&
                !SettingsStore.Active(migrated.Read(0), "ENB Frame Generation"),
                "Update reset resolution/FG: " + name);
            Check(before.All(p => FileTransaction.Equal(beforeBytes[p], File.ReadAllBytes(p))) &&
                customBytes.All(p => FileTransaction.Equal(p.Value, File.ReadAllBytes(At(root, p.Key)))),
                "Migration changed source or personal shared graphics: " + name);
            Check(!File.Exists(At(root, ".velrelix-update/setup-pending.json")),
                "Migration left unfinished setup: " + name);
            // Scanning the same candidate release again must plan no changes, which shows the
            // migration is stable when repeated.
            DistributionPlan repeated = DistributionUpdate.Scan(root, candidateRelease, CancellationToken.None, null, false);
            Check(repeated.Changes.Count == 0, "Repeat low defaults update planned payload: " + name);

            // The setup journal is restored before the update rollback. The following check
            // requires the two together to bring back every original byte.
            DistributionSetupJournal.Restore(root);
            DistributionUpdate.Rollback(root, null);
            Check(before.All(p => FileTransaction.Equal(beforeBytes[p], File.ReadAllBytes(p))) &&
                customBytes.All(p => FileTransaction.Equal(p.Value, File.ReadAllBytes(At(root, p.Key)))),
                "Migration rollback changed original/custom graphics: " + name);
            results.Add("PASS real automatic " + name + " migration applies fresh Low defaults only to canonical seeds; retains personal Ultra/3440x1440/FG-off/textures and source saves, repeats without payload changes and rolls back");
        }
    }

    /// <summary>
    /// Builds an imported legacy profile whose catalog and personal files deliberately disagree,
    /// creates a new character from it, and checks which graphics settings carry over. It then
    /// checks the source-change guard and FullGrass inheritance.
    /// </summary>
    private static void InheritedCharacter(string work, SettingsStore low, List<string> results)
    {
        string profile = "Velrelix 2.2 - Personal 18+";
        string root = LegacyStandardProfileTests.Fixture(work, "inherited-character", profile);
        string prefix = "MO2/profiles/" + profile + "/";
        // Removing the options file makes character creation run without a global-sync opt-in; a check
        // below confirms that it is not recreated.
        File.Delete(At(root, "IxleZo/graphics-options.json"));
        string oldCatalog = Read(root, "IxleZo/Defaults/Profile/modlist.txt");
        string[] dependencies = { "Ordinator 9.35.0", "Apothecary - An Alchemy Overhaul", "Thaumaturgy - An Enchanting Overhaul", "Smithing Perk Overhaul", "Experience", "Experience - MCM" };
        foreach (string dependency in dependencies)
        {
            // Dependencies are appended as disabled entries, and a folder is created for each one
            // under mods.
            oldCatalog += "-" + dependency + "\r\n";
            Directory.CreateDirectory(At(root, "MO2/mods/" + dependency));
        }
        // The catalog is set to 512 textures with frame generation on. The personal modlist below
        // inverts all three, so an inherited value shows which source it came from.
        oldCatalog = SettingsStore.Mod(oldCatalog, "GRAPHICS_512", true);
        oldCatalog = SettingsStore.Mod(oldCatalog, "GRAPHICS_1K-2K", false);
        oldCatalog = SettingsStore.Mod(oldCatalog, "ENB Frame Generation", true);
        Text(root, "IxleZo/Defaults/Profile/modlist.txt", oldCatalog);
        string[] dependencyPlugins = { "Ordinator - Perks of Skyrim.esp", "Apothecary.esp", "Thaumaturgy.esp", "Smithing Perks Overhaul SE.esp", "Experience.esl" };
        // These are tiny valid probes, not the optional full dependency payload.
        for (int i = 0; i < dependencyPlugins.Length; i++)
            Plugin(root, "MO2/mods/" + dependencies[i] + "/" + dependencyPlugins[i]);
        Text(root, prefix + "ixlezo-profile.json",
            "{\"format\":1,\"importedFrom\":\"old 2.2\"}");
        Text(root, prefix + "modlist.txt", SettingsStore.Mod(SettingsStore.Mod(SettingsStore.Mod(
            oldCatalog, "GRAPHICS_512", false), "GRAPHICS_1K-2K", true), "ENB Frame Generation", false));
        SettingsStore old = new SettingsStore(root, profile);
        foreach (int i in new[] { 2, 5, 6 })
        {
            string personalIni = low.Read(i);
            foreach (Setting setting in SettingsStore.Quality.Where(q => q.File == i))
                personalIni = ModSettings.IniSet(personalIni, setting.Section + "/" + setting.Key, setting.Values[3]);
            if (i == 2)
                personalIni = ModSettings.IniSet(ModSettings.IniSet(personalIni, "Display/iSize W", "3440"), "Display/iSize H", "1440");
            // The extra section must not reach the new character; a check below looks for it.
            Text(root, old.Targets[i], personalIni + "\r\n[PersonalGameplay]\r\nDoNotImport=1\r\n");
            // The defaults profile keeps Low configs, so a character that takes Low values would
            // show it copied defaults instead of the personal settings.
            Text(root, "IxleZo/Defaults/Profile/" + Path.GetFileName(old.Targets[i]), low.Read(i));
        }
        LodPreferences lodOld = new LodPreferences();
        // A custom LOD choice with explicit distances is stored so that a later check can confirm the new
        // character copies the same file.
        lodOld.Choices[3] = -2;
        lodOld.Custom[3] = new[] { "17000", "33000", "77000" };
        Text(root, LodSettings.PathFor(profile), FileTransaction.Json.Serialize(lodOld));
        // Snapshots the source profile and the root INI so the checks can show creation left both
        // unchanged.
        string[] saved = Directory.GetFiles(At(root, prefix.TrimEnd('/')), "*", SearchOption.AllDirectories);
        Dictionary<string, byte[]> savedBytes = saved.ToDictionary(p => p, File.ReadAllBytes);
        string globalBefore = Read(root, "enblocal.ini");
        string created = Playthroughs.Create(root, profile, true, false, null, true);
        SettingsStore character = new SettingsStore(root, created);
        foreach (int i in new[] { 2, 5, 6 })
            foreach (Setting setting in SettingsStore.Quality.Where(q => q.File == i))
                Check(SettingsStore.SectionGet(character.Read(i), setting.Section, setting.Key) ==
                    setting.Values[3], "Imported hero reset quality: " + setting.Key);
        Check(character.DetectTexture() == 2 && !SettingsStore.Active(character.Read(0), "ENB Frame Generation") && !FullGrass.Enabled(character.Read(0)),
            "Imported hero reset texture/FG/FullGrass");
        Check(SettingsStore.Get(character.Read(2), "iSize W") == "3440" &&
            SettingsStore.Get(character.Read(2), "iSize H") == "1440",
            "Imported hero reset resolution");
        Check(new[] { 2, 5, 6 }.All(i => !character.Read(i).Contains("DoNotImport")),
            "Legacy gameplay INI leaked into canonical new hero");
        Check(Read(root, LodSettings.PathFor(created)) == Read(root, LodSettings.PathFor(profile)),
            "Custom LOD preferences lost");
        Check(savedBytes.All(p => FileTransaction.Equal(p.Value, File.ReadAllBytes(p.Key))) &&
            globalBefore == Read(root, "enblocal.ini"), "New hero changed original profile/saves or global graphics");
        Check(!File.Exists(At(root, "IxleZo/graphics-options.json")),
            "Creating hero silently opted existing user into global sync");
        results.Add("PASS real new-character creation from imported profile without graphics-options.json inherits Ultra/custom resolution/fixed texture tier/FG-off/LOD, preserves source saves and shared INIs, keeps canonical gameplay");

        // A capture records the source profile state; Verify must throw IOException once a source
        // config has changed after capture.
        CharacterGraphics start = FreshGraphicsDefaults.CaptureCharacter(root, profile);
        Text(root, prefix + "SkyrimPrefs.ini",
            Read(root, prefix + "SkyrimPrefs.ini") + "; changed while creating hero\r\n");
        bool guarded = false;
        try { start.Verify(); } catch (IOException) { guarded = true; }
        Check(guarded, "New-character source concurrency guard missing");
        // Turns on FullGrass in the source modlist, and a fresh capture must then report it
        // enabled when applied to the catalog modlist, which has it off.
        Text(root, prefix + "modlist.txt", FullGrass.Select(Read(root, prefix + "modlist.txt"), true));
        CharacterGraphics full = FreshGraphicsDefaults.CaptureCharacter(root, profile);
        Check(FullGrass.Enabled(full.Mods(oldCatalog)),
            "Existing FullGrass intent not inherited");
        results.Add("PASS new-character source concurrency guard and FullGrass selection inheritance; positive full bulk asset validation not exercised");
    }

    /// <summary>
    /// Paths come from the evidence folder: input-fixture is read, while planned-fixture and
    /// payload are written. The regression work folder gets a new GUID name on every run, so
    /// repeated runs never share state.
    /// </summary>
    public static void Run(string evidence)
    {
        string fixture = Path.Combine(evidence, "input-fixture");
        string planned = Path.Combine(evidence, "planned-fixture");
        string payload = Path.Combine(evidence, "payload");
        Directory.CreateDirectory(planned);
        Directory.CreateDirectory(payload);
        List<string> results = new List<string>();
        SettingsStore low = new SettingsStore(fixture, "FreshGraphicsSeedFixture");
        // The snapshot of the inputs before planning lets a later check prove that planning never
        // writes to the fixture.
        byte[][] before = low.Snapshot();
        string[] seeds = FreshGraphicsDefaults.Plan(low);
        for (int i = 0; i < seeds.Length; i++)
        {
            // If a seed decodes to the same text as the original, the original bytes are reused so
            // encoding details such as a BOM survive.
            byte[] bytes = seeds[i] == FileTransaction.Decode(before[i])
                ? before[i]
                : FileTransaction.Bytes(seeds[i]);
            Put(planned, low.Targets[i], bytes);
            Put(payload, PayloadPath(low.Targets[i]), bytes);
        }
        foreach (string name in new[] { "plugins.txt", "loadorder.txt" })
            Put(payload, "IxleZo/Defaults/Profile/" + name,
                File.ReadAllBytes(At(fixture, "MO2/profiles/FreshGraphicsSeedFixture/" + name)));
        // seeds[0] is the modlist seed, and its first entry line must be the snow repair mod.
        Check(seededListFirst(seeds[0]) == "+Velrelix - Pine Forest Snow Seam Fix",
            "Snow repair is not the highest-priority canonical mod");
        foreach (string name in new[] { "plugins.txt", "loadorder.txt" })
        {
            string[] lines = Read(payload, "IxleZo/Defaults/Profile/" + name)
                .Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            string snow = (name == "plugins.txt" ? "*" : "") + "Velrelix - Pine Forest Snow Seam Fix.esp";
            // The snow repair plugin must be the last non-comment line and appear exactly once,
            // case-insensitively. In plugins.txt it carries the '*' prefix, so "*Velrelix - Pine
            // Forest Snow Seam Fix.esp" is expected there and the bare name in loadorder.txt.
            Check(lines.Last() == snow && lines.Count(l =>
                l.TrimStart('*').Equals(
                    "Velrelix - Pine Forest Snow Seam Fix.esp",
                    StringComparison.OrdinalIgnoreCase)) == 1,
                "Snow repair canonical plugin order mismatch");
        }
        // Each master the snow repair needs must be present as an enabled entry with the '*'
        // prefix in the plugins list.
        string listDefaults = Read(payload, "IxleZo/Defaults/Profile/plugins.txt");
        foreach (string required in new[] {
            "MajesticMountains_Landscape.esm", "MajesticMountains_Moss.esp",
            "Landscape and Water Fixes - Patch - LFfGM.esp",
            "Northern Roads.esp", "Northern Roads - Landscape Fixes for Grass Mods patch.esp" })
        {
            Check(listDefaults.Split('\n').Any(l => l.Trim()
                .Equals("*" + required, StringComparison.OrdinalIgnoreCase)),
                "Snow repair master missing from fresh canonical lists: " + required);
        }
        // The planned tree is reopened with the same profile name, so VerifyLow reads the files
        // exactly as they would be deployed.
        SettingsStore deployed = new SettingsStore(planned, low.ProfileName);
        VerifyLow(deployed);
        Check(before.Zip(low.Snapshot(), FileTransaction.Equal).All(v => v),
            "Seed generation modified published inputs");
        // Planning from the deployed output must reproduce the same seeds, or a repeated update
        // would keep rewriting them.
        Check(FreshGraphicsDefaults.Plan(deployed).SequenceEqual(seeds),
            "Low seed planning is not idempotent");
        results.Add("PASS all 93 Low quality values; 1920x1080 in both configs; economical textures; FG enabled in modlist/INI; FullGrass off; matching Low LOD; prior display fix retained; no runtime graphics-options seed");

        string work = Path.Combine(evidence,
            "regressions-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The three scenarios run in order on the deployed Low store and the shared payload, and
        // each one adds its PASS line to results.
        SeedTransactions(work, payload, results);
        MigrationCases(work, deployed, payload, results);
        InheritedCharacter(work, deployed, results);
        // The work folder path is written last, after ALL PASS, so its files can be inspected.
        File.WriteAllLines(Path.Combine(evidence, "result.txt"), results.Concat(new[] { "ALL PASS", work }));
    }

    private static string seededListFirst(string text)
    {
        string normalized = text.TrimStart('\uFEFF').Replace("\r\n", "\n");
        string[] lines = normalized.Split('\n');
        return lines.First(l => l.StartsWith("+") || l.StartsWith("-"));
    }
}
