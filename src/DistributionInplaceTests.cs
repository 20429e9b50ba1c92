/*
 * Exercises in-place distribution updates against a fabricated older installation in a fixture
 * folder, and appends a PASS line to results for each scenario that holds. Helpers build text
 * files and minimal plugin files through the same safe-path and transactional writer the product
 * uses. The scenarios run in order and share state: the old layout is first probed with many
 * ModOrganizer.ini variants, then migrated, completed twice and rolled back. Diagnostics are then
 * exported from it, delta scanning and space estimates run on a second folder, and missing-profile
 * repair runs on a third. Any broken expectation throws and stops the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Text.RegularExpressions;

internal static class DistributionInplaceTests {
    /// <summary>
    /// Throws a plain Exception so a failed expectation aborts the whole run with the given
    /// message.
    /// </summary>
    private static void Check(bool value, string message) {
        if (!value) throw new Exception(message);
    }
    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception escapes unchanged, and normal
    /// completion is reported as wrongly accepted.
    /// </summary>
    private static void Reject(Action action, string message) {
        try { action(); } catch (IOException) { return; }
        throw new Exception("Accepted: " + message);
    }
    /// <summary>
    /// Routes the relative path through SafePath with the flag set to true before the transactional
    /// write, so fixtures are laid out the same way product writes are.
    /// </summary>
    private static void Write(string root, string path, string value) { FileTransaction.Write(DistributionProtocol.SafePath(root, path, true), FileTransaction.Bytes(value)); }
    /// <summary>
    /// Writes the smallest plugin the checks need: a TES4 record whose body is empty or holds one
    /// master reference.
    /// </summary>
    private static void Plugin(string root, string path, string master = null) {
        using (MemoryStream body = new MemoryStream()) {
            // MAST subrecord: tag, ushort length including the terminating zero, then the name.
            // For "Skyrim.esm" the length is 11 and the body is 4 + 2 + 11 = 17 bytes.
            if (master != null) using (BinaryWriter masters = new BinaryWriter(body, Encoding.ASCII, true)) { masters.Write(Encoding.ASCII.GetBytes("MAST")); masters.Write((ushort)(master.Length + 1)); masters.Write(Encoding.ASCII.GetBytes(master + "\0")); }
            // Record header: tag, body size, a zero int and 12 zero bytes (24 bytes in all), then
            // the body. The size field is taken from the finished body stream.
            using (MemoryStream record = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(record)) { writer.Write(Encoding.ASCII.GetBytes("TES4")); writer.Write((int)body.Length); writer.Write(0); writer.Write(new byte[12]); writer.Write(body.ToArray()); FileTransaction.Write(DistributionProtocol.SafePath(root, path, true), record.ToArray()); }
        }
    }
    public static void Run(string root, string fixture, List<string> results) {
        // The profile name mixes Cyrillic and spaces so that quoting and non-ASCII decoding of
        // selected_profile are both exercised.
        string oldFolder = Path.Combine(fixture, "Old 2.1 layout"), profile = "Мой профиль 2.1", orders = "MO2/profiles/" + profile + "/", defaults = Path.Combine(root, "IxleZo/Defaults/Profile");
        Directory.CreateDirectory(oldFolder); Directory.CreateDirectory(Path.Combine(oldFolder, "MO2/overwrite"));
        // Copies only the .txt and .ini release defaults into the old layout, so validation sees
        // default profile files beside the personal ones.
        foreach (string defaultFile in Directory.GetFiles(defaults)) if (new[] {".txt", ".ini"}.Contains(Path.GetExtension(defaultFile))) Write(oldFolder, "IxleZo/Defaults/Profile/" + Path.GetFileName(defaultFile), File.ReadAllText(defaultFile));
        // Personal lists used later to prove nothing is reordered: the patch sits above the core
        // mod in modlist, and plugins lists the core master first.
        string modlist = "+Former patch\r\n+Former core\r\n-My disabled mod\r\n+ENB Input Disabler\r\n", plugins = "*FormerCore.esm\r\n*FormerPatch.esp\r\n";
        Write(oldFolder, orders + "modlist.txt", modlist); Write(oldFolder, orders + "plugins.txt", plugins); Write(oldFolder, orders + "loadorder.txt", plugins.Replace("*", ""));
        Write(oldFolder, orders + "settings.ini", "[General]\r\nLocalSaves=false\r\n");
        Write(oldFolder, orders + "SkyrimPrefs.ini", "[Display]\r\niSize W=2560\r\niSize H=1440\r\n");
        // Every Settings path points inside the old game folder (directly or through %BASE_DIR%
        // and a relative overwrite), which validation accepts. Only rewriting one of them to
        // another drive is rejected below.
        string ini = "[General]\r\nselected_profile=\"" + profile + "\"\r\ngamePath=@ByteArray(C:/Old computer/Skyrim)\r\n[Settings]\r\nbase_directory=C:/Old computer/Skyrim/MO2\r\nmod_directory=C:/Old computer/Skyrim/MO2/mods\r\nprofiles_directory=%BASE_DIR%/profiles\r\noverwrite_directory=overwrite\r\n";
        Write(oldFolder, "MO2/ModOrganizer.ini", ini);
        // Base masters with no masters of their own, so FormerCore.esm's Skyrim.esm dependency
        // resolves.
        foreach (string master in new[] {"Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm"}) Plugin(oldFolder, "Data/" + master);
        Plugin(oldFolder, "MO2/mods/Former core/FormerCore.esm", "Skyrim.esm"); Plugin(oldFolder, "MO2/mods/Former patch/FormerPatch.esp", "FormerCore.esm");
        foreach (string old in new[] {"DynDOLOD DLL NG and Scripts", "DynDOLOD Resources SE", "Auto Resolution", "ENB Input Disabler", "Smaller HUD with Dot Aim", "SMP-NPC crash fix"}) Directory.CreateDirectory(Path.Combine(oldFolder, "MO2/mods", old));

        Check(DistributionProfiles.Selected(oldFolder) == profile, "Quoted Unicode MO profile");
        DistributionSetup.ValidateTarget(oldFolder, false);
        // Replaces the quoted name with Qt's @ByteArray form, escaping each UTF-8 byte as \xNN.
        // For example "М" becomes \xd0\x9c. Selected must decode this back to the same string.
        Write(oldFolder, "MO2/ModOrganizer.ini", ini.Replace("selected_profile=\"" + profile + "\"", "selected_profile=@ByteArray(" + string.Concat(Encoding.UTF8.GetBytes(profile).Select(b => "\\x" + b.ToString("x2"))) + ")"));
        Check(DistributionProfiles.Selected(oldFolder) == profile, "Qt escaped UTF8 profile");
        DistributionSetup.ValidateTarget(oldFolder, false);
        Write(oldFolder, "MO2/ModOrganizer.ini", ini.Replace("mod_directory=C:/Old computer/Skyrim/MO2/mods", "mod_directory=D:/External mods"));
        Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "external mods");
        Write(oldFolder, "MO2/ModOrganizer.ini", ini);
        // For each path key: dropping it must validate without rewriting the file, while repeating
        // it must be rejected.
        foreach (string key in new[] {"base_directory", "mod_directory", "profiles_directory", "overwrite_directory"}) {
            // Multiline anchor removes the whole key line including its line break, so no blank
            // line is left behind.
            string omitted = Regex.Replace(ini, "(?m)^" + key + "=[^\\r\\n]*\\r?\\n", "");
            Write(oldFolder, "MO2/ModOrganizer.ini", omitted);
            DistributionSetup.ValidateTarget(oldFolder, false);
            Check(File.ReadAllText(Path.Combine(oldFolder, "MO2/ModOrganizer.ini")) == omitted, "Validation rewrites optional MO2 paths");
            // The ini ends inside [Settings], so the appended line lands in that section as a
            // second value for the same key.
            Write(oldFolder, "MO2/ModOrganizer.ini", ini + key + "=D:/External\r\n");
            Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "duplicate " + key);
        }
        // The next three cases append a second [Settings] header: with a newline, at end of file
        // without one, and followed by an inline comment. Each must be rejected.
        Write(oldFolder, "MO2/ModOrganizer.ini", ini + "[Settings]\r\n"); Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "duplicate Settings section");
        Write(oldFolder, "MO2/ModOrganizer.ini", ini + "[Settings]"); Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "duplicate Settings section at EOF");
        Write(oldFolder, "MO2/ModOrganizer.ini", ini + "[Settings] ; old paths\r\n"); Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "duplicate commented Settings section");
        // Everything before [Settings], i.e. only the [General] section, used as a base with no
        // path settings at all.
        string topLevel = ini.Substring(0, ini.IndexOf("[Settings]", StringComparison.Ordinal));
        // Each variant has no usable path override: no section, a bare header with or without
        // newline, a blank base_directory mixed with the default profiles path, or only a comment.
        // All must pass.
        foreach (string omitted in new[] {"", "[Settings]", "[Settings]\r\n", "[Settings]\r\nbase_directory=\r\nprofiles_directory=%BASE_DIR%/profiles\r\n", "[Settings]\r\n; base_directory is optional\r\n"}) {
            Write(oldFolder, "MO2/ModOrganizer.ini", topLevel + omitted);
            DistributionSetup.ValidateTarget(oldFolder, false);
        }
        // With only one key present, an external drive must still be rejected, including when the
        // section header carries a comment.
        foreach (string key in new[] {"base_directory", "mod_directory", "profiles_directory", "overwrite_directory"}) {
            Write(oldFolder, "MO2/ModOrganizer.ini", topLevel + "[Settings]\r\n" + key + "=D:/External\r\n");
            Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "external " + key + " with default paths");
            Write(oldFolder, "MO2/ModOrganizer.ini", topLevel + "[Settings] ; paths\r\n" + key + "=D:/External\r\n");
            Reject(() => DistributionSetup.ValidateTarget(oldFolder, false), "external " + key + " under commented section");
        }
        // From here on the expected ini is the [General]-only text. The rollback check further
        // down compares against this value.
        ini = topLevel;
        Write(oldFolder, "MO2/ModOrganizer.ini", ini);
        results.Add("PASS optional MO2 paths: absent keys/section, blank and mixed defaults accepted without writes; duplicate keys/sections and explicit external paths rejected");
        // Without a recognised baseline the old profile must not be treated as matching current
        // defaults.
        Check(DistributionProfiles.Baseline(oldFolder, profile) == null, "Unknown 2.1 must not be assumed equal to 2.2");
        // The plan's entries are checked below as modlist (0), plugins (1) and loadorder (2)
        // content.
        string[] planned = DistributionMigration.ProfilePlan(oldFolder, profile);
        string loadorderPath = Path.Combine(oldFolder, orders + "loadorder.txt"), originalLoadorder = File.ReadAllText(loadorderPath);
        // loadorder.txt is optional: validation passes without it, and the plan must rebuild it
        // from plugins.txt before the file is restored.
        File.Delete(loadorderPath); DistributionSetup.ValidateTarget(oldFolder, false);
        Check(DistributionMigration.ProfilePlan(oldFolder, profile)[2].Contains("FormerCore.esm"), "Missing optional loadorder not rebuilt from plugins"); Write(oldFolder, orders + "loadorder.txt", originalLoadorder);
        Check(planned[0].IndexOf("+Former patch") < planned[0].IndexOf("+Former core"), "Original priority lost");
        Check(planned[1].Contains(plugins), "Old plugins lost or reordered");
        // None of these names may be active in the planned modlist, including ENB Input Disabler
        // even though the old modlist enables it.
        foreach (string old in new[] { "Ordinator 9.35.0", "Experience", "Sacrosanct 6.0.0", "OStim Standalone", "ENB Input Disabler" }) Check(!SettingsStore.Active(planned[0], old), "Unexpected active mod: " + old);
        // An enabled plugin that is not on disk must make planning throw an IOException.
        Write(oldFolder, orders + "plugins.txt", plugins + "*Missing.esp\r\n"); Reject(() => DistributionMigration.ProfilePlan(oldFolder, profile), "missing old plugin");
        // FormerPatch.esp names FormerCore.esm as master, so listing it alone must be rejected.
        Write(oldFolder, orders + "plugins.txt", "*FormerPatch.esp\r\n"); Reject(() => DistributionMigration.ProfilePlan(oldFolder, profile), "missing master");
        Write(oldFolder, orders + "plugins.txt", plugins);
        // A separate documents tree with sentinel save contents; it detects any copying into or
        // rewriting of global saves.
        string documents = Path.Combine(fixture, "Isolated documents"); Write(documents, "My Games/Skyrim Special Edition/Saves/Hero.ess", "ESS sentinel"); Write(documents, "My Games/Skyrim Special Edition/Saves/Hero.skse", "SKSE sentinel");
        Write(oldFolder, "_CodexNotes/launcher-profile.txt", profile);
        // A legacy-named profile whose modlist refers to a mod that does not exist.
        Write(oldFolder, "MO2/profiles/" + DistributionMigration.Legacy[0] + "/modlist.txt", "+Missing old mod");
        // New release defaults for the managed profile, distinct from the personal mods, plus the
        // plugin they enable.
        Write(oldFolder, "IxleZo/Defaults/Profile/modlist.txt", "+Official gameplay\r\n"); Write(oldFolder, "IxleZo/Defaults/Profile/plugins.txt", "*OfficialGameplay.esp\r\n"); Write(oldFolder, "IxleZo/Defaults/Profile/loadorder.txt", "OfficialGameplay.esp\r\n"); Plugin(oldFolder, "MO2/mods/Official gameplay/OfficialGameplay.esp", "Skyrim.esm");
        Write(oldFolder, orders + "saves/Local.ess", "personal local ESS"); Write(oldFolder, orders + "saves/Local.skse", "personal local SKSE");
        string profiles = Path.Combine(oldFolder, "MO2/profiles");
        // Byte snapshot of every file under profiles, taken before the update, for exact
        // comparison after update and after rollback.
        Dictionary<string, byte[]> oldFiles = Directory.GetFiles(profiles, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
        int oldProfiles = Directory.GetDirectories(profiles).Length;
        // Empty file and chunk lists, so applying the plan moves no game files and only profile
        // configuration is exercised.
        DistributionPlan plan = new DistributionPlan { Root = oldFolder, Release = new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "in-place-profile-test", Channel = "preview", Sequence = 1, Files = new DistributionFile[0], Chunks = new DistributionChunk[0] } };
        DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => {}, null);
        string selected = Playthroughs.Current(oldFolder), managed = ProfilePolicy.ManagedName(oldFolder), managedOrders = "MO2/profiles/" + managed + "/";
        Check(selected == profile, "Update switched the selected personal hero");
        Check(managed == "WELBELIO" && ProfilePolicy.IsManagedConfiguration(oldFolder, managed), "Separate owned official profile missing or inconsistent with release defaults");
        // Exactly one profile folder, the managed one, may be added.
        Check(Directory.GetDirectories(profiles).Length == oldProfiles + 1, "Update created unexpected additional profiles");
        Check(oldFiles.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value)), "Update modified a personal profile list, setting or save");
        string personalOfficial = Path.Combine(oldFolder, managedOrders + "saves");
        // The managed profile's saves folder must be absent or empty, and the documents sentinels
        // unchanged.
        Check((!Directory.Exists(personalOfficial) || Directory.GetFiles(personalOfficial).Length == 0)
            && File.ReadAllText(Path.Combine(documents, "My Games/Skyrim Special Edition/Saves/Hero.ess")) == "ESS sentinel"
            && File.ReadAllText(Path.Combine(documents, "My Games/Skyrim Special Edition/Saves/Hero.skse")) == "SKSE sentinel", "Original save pair changed or copied to official profile automatically");
        Check(File.ReadAllText(Path.Combine(oldFolder, managedOrders + "plugins.txt")).Contains("*OfficialGameplay.esp") && !File.ReadAllText(Path.Combine(oldFolder, managedOrders + "plugins.txt")).Contains("*Former"), "Official profile did not use release gameplay independently of personal mods");
        Check(SettingsStore.SectionGet(File.ReadAllText(Path.Combine(oldFolder, managedOrders + "settings.ini")), "General", "LocalSaves") == "true", "Official profile lacks local-save setting");
        Check(SettingsStore.SectionGet(File.ReadAllText(Path.Combine(oldFolder, orders + "SkyrimPrefs.ini")), "Display", "iSize W") == "2560", "Personal resolution lost");
        // The managed profile's display ini must equal the release default byte for byte, not the
        // personal 2560-wide one.
        Check(File.ReadAllBytes(Path.Combine(oldFolder, managedOrders + "SkyrimPrefs.ini")).SequenceEqual(File.ReadAllBytes(Path.Combine(oldFolder, "IxleZo/Defaults/Profile/SkyrimPrefs.ini"))), "Personal display settings leaked into official defaults");
        Check(Playthroughs.NewCharacterSource(oldFolder, selected) == Path.GetFullPath(Path.Combine(oldFolder, "MO2/profiles", profile)), "Explicit personal clone source changed to another profile");
        // Progress written after the update. Completion and rollback must both keep it.
        Write(oldFolder, orders + "saves/Hero.ess", "New progress");
        Dictionary<string, byte[]> before = Directory.GetFiles(profiles, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
        // Running completion again must be a no-op for profiles: same selection, folder count,
        // file count and bytes.
        DistributionMigration.CompleteWithDocuments(oldFolder, documents);
        Check(Playthroughs.Current(oldFolder) == profile && Directory.GetDirectories(profiles).Length == oldProfiles + 1
            && before.Count == Directory.GetFiles(profiles, "*", SearchOption.AllDirectories).Length
            && before.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value)), "Repeated completion changed profiles, selection or save progress");
        // Restores the setup journal first, then rolls back the update. Afterwards the ini must
        // equal the [General]-only text and the launcher note must name the personal profile.
        DistributionSetupJournal.Restore(oldFolder); DistributionUpdate.Rollback(oldFolder, null);
        Check(File.ReadAllText(Path.Combine(oldFolder, "MO2/ModOrganizer.ini")) == ini && File.ReadAllText(Path.Combine(oldFolder, "_CodexNotes/launcher-profile.txt")) == profile, "Setup rollback lost original selection");
        Check(oldFiles.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value)) && File.ReadAllText(Path.Combine(oldFolder, orders + "saves/Hero.ess")) == "New progress", "Rollback modified personal files or later save progress");
        results.Add("PASS portable old 2.1 / arbitrary Unicode profile: update creates a separate owned official profile while retaining selected personal hero and exact old lists/settings/ESS/SKSE; global saves are not copied; repeat is profile-byte-identical; rollback preserves old selection and later personal progress");

        string diagnostic = Path.Combine(fixture, "profile-diagnostic.zip");
        DistributionDiagnostics.Export(oldFolder, (DistributionPlan)null, "profile validation", diagnostic);
        // Exactly five entries are allowed: report.json, README.txt and the three order lists
        // under profile/. Any other file, such as a save or full ini, fails.
        using (ZipArchive archive = ZipFile.OpenRead(diagnostic)) Check(archive.Entries.Count == 5 && archive.Entries.All(e => e.FullName == "report.json" || e.FullName == "README.txt" || new[] {"modlist.txt", "plugins.txt", "loadorder.txt"}.Any(n => e.FullName == "profile/" + n)), "Diagnostic includes non-whitelisted files");
        results.Add("PASS diagnostics whitelist: no save files, credentials or full MO2 settings");

        string inplaceFolder = Path.Combine(fixture, "In-place delta"), separate = Path.Combine(fixture, "Separate target");
        Directory.CreateDirectory(inplaceFolder); Directory.CreateDirectory(separate);
        byte[] same = Encoding.UTF8.GetBytes("unchanged"), changed = Encoding.UTF8.GetBytes("new version");
        // Each fixture file is one chunk whose hash equals the whole-file hash.
        Func<byte[], string, DistributionFile> file = (bytes, path) => new DistributionFile { Path = path, Hash = DistributionProtocol.Hash(bytes), Size = bytes.Length, Policy = "replace", Chunks = new[] { DistributionProtocol.Hash(bytes) } };
        DistributionFile[] files = new[] { file(same, "Data/same.bin"), file(changed, "Data/change.bin") };
        // Chunks are stored uncompressed at offset 0 in their own pack, so stored size and hash
        // equal the plain ones.
        DistributionChunk[] chunks = new byte[][] { same, changed }.Select((bytes, i) => new DistributionChunk { Hash = DistributionProtocol.Hash(bytes), Size = bytes.Length, StoredSize = bytes.Length, StoredHash = DistributionProtocol.Hash(bytes), Pack = "packs/" + DistributionProtocol.Hash(bytes) + ".pack", Offset = 0 }).ToArray();
        DistributionRelease allFiles = new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "fixture", Channel = "preview", Sequence = 1, Files = files, Chunks = chunks };
        // same.bin already matches the release and change.bin does not. A save and a user mod that
        // the release does not know are added to prove the scan leaves them alone.
        FileTransaction.Write(Path.Combine(inplaceFolder, "Data/same.bin"), same); Write(inplaceFolder, "Data/change.bin", "old version"); Write(inplaceFolder, "MO2/profiles/Personal/saves/Hero.ess", "progress"); Write(inplaceFolder, "MO2/mods/My addon/custom.bin", "user mod");
        // Source and target are the same folder (a trailing separator is appended to the source).
        // Only change.bin counts: 1 unchanged, and 11 bytes ("new version") to stage and download.
        DistributionPlan inplace = DistributionUpdate.ScanWithSource(inplaceFolder, allFiles, inplaceFolder + "\\", CancellationToken.None, null, false);
        Check(inplace.Unchanged == 1 && inplace.Changes.Count == 1 && inplace.StageBytes == changed.Length && inplace.DownloadBytes == changed.Length, "In-place update requires full package");
        // A separate target must stage both files: 9 + 11 = 20 bytes.
        DistributionPlan copies = DistributionUpdate.ScanWithSource(separate, allFiles, inplaceFolder, CancellationToken.None, null, false); Check(copies.StageBytes == same.Length + changed.Length, "Separate copy space ignored");
        Check(File.ReadAllText(Path.Combine(inplaceFolder, "MO2/profiles/Personal/saves/Hero.ess")) == "progress" && File.ReadAllText(Path.Combine(inplaceFolder, "MO2/mods/My addon/custom.bin")) == "user mod", "Scan modified personal files");
        // Places an already built staged copy of change.bin, named by its hash.
        string stage = ".velrelix-update/staged/" + files[1].Hash; FileTransaction.Write(DistributionProtocol.SafePath(inplaceFolder, stage, true), changed);
        // 536,870,912 + 11 = 536,870,923 bytes available.
        long availableAfterDelta = 512L * 1024 * 1024 + changed.Length;
        // With the staged hash passed as verified, nothing needs preparing, downloading or extra
        // space.
        DistributionSpaceEstimate ready = DistributionSpace.Estimate(inplace, new DistributionTransfer[0], new HashSet<string> { files[1].Hash }, availableAfterDelta);
        Check(ready.PreparationBytes == 0 && ready.DownloadBytes == 0 && ready.MissingBytes == 0, "Ready files need space again");
        // Without the verified set the staged file is not credited, so the 11 bytes must be
        // prepared again.
        DistributionSpaceEstimate unverified = DistributionSpace.Estimate(inplace, new DistributionTransfer[0], null, availableAfterDelta); Check(unverified.PreparationBytes == changed.Length, "Unverified staging credited");
        // A 3-byte .part range cache for the changed chunk.
        DistributionTransfer partial = new DistributionTransfer { Cache = Path.Combine(inplaceFolder, "range-cache"), Chunk = chunks[1] }; File.WriteAllBytes(partial.Cache + ".part", new byte[3]);
        // Download shrinks to 11 - 3 = 8 bytes. With only 1 byte available, the shortfall is the
        // requirement minus that byte.
        DistributionSpaceEstimate small = DistributionSpace.Estimate(inplace, new[] { partial }, null, 1); Check(small.DownloadBytes == changed.Length - 3 && small.MissingBytes == small.RequiredBytes - 1, "Range cache or actual shortfall incorrect");
        // A 4-byte .building scratch file for the same stage path.
        Write(inplaceFolder, stage + ".building", "1234");
        // The scratch file will be replaced, so its 4 bytes are credited: preparation is 11 - 4 =
        // 7.
        DistributionSpaceEstimate reclaimed = DistributionSpace.Estimate(inplace, new DistributionTransfer[0], null, long.MaxValue); Check(reclaimed.PreparationBytes == changed.Length - 4, "Replaced scratch space counted twice");
        results.Add("PASS in-place scan needs only delta; separate copy needs full output; range resume, verified staging, scratch reclaim, actual shortfall; unknown files and saves untouched");

        // The migration callback journals a launcher-profile change, then throws an IOException.
        // The failure must surface as that IOException for Reject to pass.
        Reject(() => DistributionInstallation.ApplyAndConfigure(inplace, null, null, () => {
            DistributionSetupJournal.Commit(inplaceFolder, new[] { new FileChange("_CodexNotes/launcher-profile.txt", null, FileTransaction.Bytes("fixture")) }, null);
            throw new IOException("injected migration failure");
        }, () => {}, null), "post-apply migration failure");
        // After the failure change.bin must hold its old text, the journaled file must be gone and
        // no setup-pending.json may remain.
        Check(File.ReadAllText(Path.Combine(inplaceFolder, "Data/change.bin")) == "old version" && !File.Exists(Path.Combine(inplaceFolder, "_CodexNotes/launcher-profile.txt")) && !File.Exists(Path.Combine(inplaceFolder, ".velrelix-update/setup-pending.json")), "Migration failure not rolled back");
        results.Add("PASS post-apply migration failure automatically restores old assets and selection; original saves untouched");

        string incomplete = Path.Combine(fixture, "Missing profiles as reported by owner");
        // The selected profile has no folder under profiles.
        Write(incomplete, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=@ByteArray(IxleZo - 20261006-161853-c563)\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n");
        Write(incomplete, "_CodexNotes/launcher-profile.txt", "IxleZo - 20261006-161853-c563");
        // Validation must still pass, and the installation must be reported as needing a new
        // profile.
        DistributionSetup.ValidateTarget(incomplete, false); Check(DistributionSetup.NeedsNewProfile(incomplete), "Missing profile blocks repair");
        // A folder holding only a save and the marker JSON, without order lists, still does not
        // count as a usable profile.
        Write(incomplete, "MO2/profiles/Damaged/saves/Hero.ess", "keep orphaned save"); Write(incomplete, "MO2/profiles/Damaged/ixlezo-profile.json", "{}"); Check(DistributionSetup.NeedsNewProfile(incomplete), "Marker without profile lists treated as usable");
        // A folder with modlist.txt and plugins.txt does count as an existing profile.
        foreach (string list in new[] { "modlist.txt", "plugins.txt" }) Write(incomplete, "MO2/profiles/Other/" + list, "# user profile\r\n");
        Check(!DistributionSetup.NeedsNewProfile(incomplete), "Existing unselected profile not detected");
        DistributionSetup.ValidateTarget(incomplete, false);
        DistributionPlan missing = new DistributionPlan { Root = incomplete };
        // Capturing must mark a new game rather than switching the missing selection to Other.
        DistributionInstallation.CaptureProfile(missing);
        Check(missing.NewGame, "Missing explicit selection silently adopted another character");
        // Validation is then repeated with the flag set to true.
        DistributionSetup.ValidateTarget(incomplete, true);
        // An external profiles_directory must be rejected even in this mode.
        Write(incomplete, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=Missing\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n[Settings]\r\nprofiles_directory=D:/External profiles\r\n");
        Reject(() => DistributionSetup.ValidateTarget(incomplete, true), "new-game must still protect external paths");
        Check(File.ReadAllText(Path.Combine(incomplete, "MO2/profiles/Damaged/saves/Hero.ess")) == "keep orphaned save", "Preflight changed orphaned saves");
        results.Add("PASS reported missing-profile layout automatically creates a fresh profile; marker alone is insufficient and other characters are not adopted; external-path validation and orphaned saves retained");
    }
}
