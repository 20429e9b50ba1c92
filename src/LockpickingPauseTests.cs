/*
 * Exercises the lockpicking-pause option end to end on a fixture tree under root. It writes a mod
 * list and a settings file, then asks ModSettings whether the option is available, validates the
 * sources and plans the changes. It checks the planned text before committing it and then
 * restoring it through FileTransaction. Later steps reuse the same detected map and create a fresh
 * ModSettings after each file edit, because an instance rejects sources that changed on disk after
 * it validated them. Returns the number of passed assertions, and any failed check throws with its
 * label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class LockpickingPauseTests {
    public static int Run(string root) {
        int count = 0;
        // Only successful checks increment count, so the returned value is the number of
        // assertions reached; the first failure throws and ends the run.
        Action<bool, string> Assert = (ok, label) => { if (!ok) throw new Exception(label); count++; };
        Action<string, string> Put = (relative, text) => {
            // Paths go through FileTransaction.Within so fixtures land under root, and missing
            // folders are created before writing.
            string path = FileTransaction.Within(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        };

        const string plugins = "MO2/profiles/Test/modlist.txt";
        const string personal = "MO2/mods/Personal Settings/SKSE/Plugins/SkyrimSoulsRE.ini";
        const string overwrite = "MO2/overwrite/SKSE/Plugins/SkyrimSoulsRE.ini";
        const string mod = "Skyrim Souls RE - Updated (Anniversary Edition)";
        // A leading plus marks an entry as enabled here; rewriting the mod's entry with a minus
        // later covers the disabled case.
        string active = "+Personal Settings\r\n+" + mod + "\r\n";
        // Lockpicking starts unpaused with slow motion on, next to unrelated keys and a comment
        // line that the plan must carry through.
        const string original = "; custom user settings\r\n[UNPAUSED_MENUS]\r\nbLockpickingMenu = true\r\nbContainerMenu = true\r\n[SLOWMOTION]\r\nbEnableSlowMotion_LockpickingMenu = true\r\nfSlowMotionMultiplier = 0.77\r\n[CONTROLS]\r\nbEnableMovementInMenus = true\r\n";
        Put(plugins, active); Put(personal, original);
        ModOption option = ModSettings.Options.Single(o => o.Id == "pause-lockpicking");
        // A detected value of 0 requests the paused state, which Detect later reports after
        // saving; setting it to 1 requests unpaused.
        var detected = new Dictionary<string, int> { { option.Id, 0 } };
        var settings = new ModSettings(root, "Test");
        Assert(settings.Available(option), "Active Skyrim Souls settings unavailable");
        settings.ValidateSources(detected);
        var changes = settings.Plan(detected);
        // With no overwrite copy yet, the personal mod file is the single destination.
        Assert(changes.Count == 1 && changes[0].Path == personal, "Unexpected destination or extra changes");
        string text = FileTransaction.Decode(changes[0].After);
        Assert(SettingsStore.SectionGet(text, "UNPAUSED_MENUS", "bLockpickingMenu") == "false", "Lockpicking not paused");
        Assert(SettingsStore.SectionGet(text, "SLOWMOTION", "bEnableSlowMotion_LockpickingMenu") == "false", "Conflicting slow motion retained");
        Assert(text.Contains("bContainerMenu = true") && text.Contains("fSlowMotionMultiplier = 0.77") &&
            text.Contains("bEnableMovementInMenus = true") && text.Contains("; custom user settings"), "Unrelated custom settings lost");
        // Commit followed by Restore under the same "mods" scope must give back the exact original
        // text.
        FileTransaction.Commit(root, changes, "mods");
        Assert(new ModSettings(root, "Test").Detect(option) == 0, "Paused setting not detected after save");
        FileTransaction.Restore(root, "mods");
        Assert(File.ReadAllText(FileTransaction.Within(root, personal)) == original, "Rollback failed");
        // Once an overwrite copy exists it wins over the mod folder copy, so a fresh instance must
        // target it.
        Put(overwrite, original); settings = new ModSettings(root, "Test"); settings.ValidateSources(detected);
        changes = settings.Plan(detected);
        Assert(changes.Count == 1 && changes[0].Path == overwrite, "Winning overwrite ignored");
        // Appending after ValidateSources recorded the file makes that same instance's next
        // validation throw IOException.
        File.AppendAllText(FileTransaction.Within(root, overwrite), "; concurrent edit\r\n");
        bool conflict = false;
        try { settings.ValidateSources(detected); } catch (IOException) { conflict = true; }
        Assert(conflict, "Concurrent change accepted");
        detected[option.Id] = 1;
        // A new instance reads the edited file, so its plan keeps the appended comment along with
        // the old values.
        settings = new ModSettings(root, "Test"); settings.ValidateSources(detected);
        changes = settings.Plan(detected); text = FileTransaction.Decode(changes[0].After);
        Assert(SettingsStore.SectionGet(text, "UNPAUSED_MENUS", "bLockpickingMenu") == "true", "Explicit unpaused preference not honored");
        Assert(text.Contains("concurrent edit") && text.Contains("0.77"), "Existing edits lost");
        Put(plugins, "+Personal Settings\r\n-" + mod + "\r\n");
        settings = new ModSettings(root, "Test"); Assert(!settings.Available(option), "Disabled Skyrim Souls settings remained active");
        // Planning alone must never have written to the personal file on disk.
        Assert(File.ReadAllText(FileTransaction.Within(root, personal)) == original, "Personal settings modified outside transaction");
        return count;
    }
}
