/*
 * Records in a small JSON descriptor which profile under MO2/profiles the setup owns, and plans or
 * checks the writes that create that profile. Every descriptor read goes through Decode, which
 * rejects oversized or malformed data and any name outside the WELBELIO family. PlanSetup either
 * keeps the recorded profile, when its three list files (pending changes taking precedence over
 * disk) still match the defaults, or picks a free name and plans creation of every profile file
 * plus a descriptor update. AllowedSetupChange approves a single write only if it agrees with the
 * descriptor change in the same pending set. Seed supplies the default content, built from
 * IxleZo/Defaults/Profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

/// <summary>Признанный установкой профиль MO2.</summary>
internal static class ProfilePolicy {
    internal const string RegistryPath = "_CodexNotes/managed-profile.json";
    internal const string CanonicalName = "WELBELIO";
    /// <summary>
    /// These three lists decide whether a profile still holds the default configuration, and
    /// PlanSetup requires a default for each of them.
    /// </summary>
    private static readonly string[] Lists = { "modlist.txt", "plugins.txt", "loadorder.txt" };

    private static string At(string root, string path) {
        return DistributionProtocol.SafePath(root, path, true);
    }

    private static Registry Decode(byte[] bytes) {
        if (bytes == null) return null;
        // A missing descriptor yields null, which callers read as no managed profile. Data over
        // 16384 bytes is rejected before any parsing.
        if (bytes.Length > 16384) throw new IOException("Слишком большое описание официального профиля.");
        try {
            // A parser failure raised as ArgumentException is rewrapped below, so a bad descriptor
            // reaches callers as IOException.
            Registry registry = DistributionProtocol.Json.Deserialize<Registry>(FileTransaction.Decode(bytes));
            // Only format 1 with an "WELBELIO" or "WELBELIO (…)" name is accepted, so the descriptor
            // can never point at a user's own profile.
            if (registry == null || registry.Format != 1 || !DistributionProfiles.ValidName(registry.Name) || !OwnedName(registry.Name))
                throw new IOException("Повреждено описание официального профиля. Пользовательские профили сохранены.");
            return registry;
        } catch (ArgumentException caught) { throw new IOException("Не удалось прочитать описание официального профиля.", caught); }
    }

    private static bool OwnedName(string name) {
        // "WELBELIO (2)" passes and "WELBELIO 2" fails. Both comparisons are case-sensitive, and a
        // numbered name is capped at 80 characters.
        return name == CanonicalName ||
            (name.StartsWith("WELBELIO (", StringComparison.Ordinal) && name.EndsWith(")", StringComparison.Ordinal) && name.Length <= 80);
    }

    /// <summary>Текущий признанный профиль или пустое значение.</summary>
    internal static string ManagedName(string root) {
        // Returns "" when the descriptor file is absent. A corrupt descriptor throws instead of
        // reporting no profile.
        Registry registry = Decode(FileTransaction.Read(At(root, RegistryPath)));
        return registry == null ? "" : registry.Name;
    }

    internal static bool IsManaged(string root, string name) {
        // The invalid-name check runs before the descriptor is read. The match ignores case, so
        // "welbelio" counts when the descriptor says WELBELIO.
        return DistributionProfiles.ValidName(name) && name.Equals(ManagedName(root), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsManagedConfiguration(string root, string name) {
        if (!IsManaged(root, name)) return false;
        // Only the list reads and comparison are guarded, so read or path failures give false. A
        // corrupt descriptor still throws from IsManaged above.
        try {
            Func<string, string> read = delegate(string p) {
                string path = At(root, p);
                // A missing file, or one over 1 MiB, is passed on as null, and OfficialLists
                // decides how an absent list compares.
                return File.Exists(path) && new FileInfo(path).Length <= 1048576L ? File.ReadAllText(path) : null;
            };
            return LegacyStandardProfile.OfficialLists(
                Lists.Select(delegate(string f) { return read("IxleZo/Defaults/Profile/" + f); }).ToArray(),
                Lists.Select(delegate(string f) { return read("MO2/profiles/" + name + "/" + f); }).ToArray());
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Returns null when no default exists. ixlezo-profile.json is generated, settings.ini is
    /// patched, and any other file is copied as is.
    /// </summary>
    private static byte[] Seed(string root, string file) {
        if (file == "ixlezo-profile.json") {
            return FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new { Format = 1, Name = CanonicalName, Official = true, Recovery = false }));
        }
        byte[] bytes = FileTransaction.Read(At(root, "IxleZo/Defaults/Profile/" + file));
        if (bytes == null) return null;
        if (bytes.Length > 1048576) throw new IOException("Слишком большой файл официального профиля: " + file);
        // Whatever values the default ini holds for these two keys are overwritten with true.
        if (file == "settings.ini") return FileTransaction.Bytes(ModSettings.IniSet(ModSettings.IniSet(FileTransaction.Decode(bytes), "General/LocalSaves", "true"), "General/LocalSettings", "true"));
        return bytes;
    }

    /// <summary>Комплект первоначальных записей с учетом текущего черновика установки.</summary>
    internal static FileChange[] PlanSetup(string root, IEnumerable<FileChange> pending, out string name) {
        FileChange[] overlay = (pending ?? new FileChange[0]).ToArray();
        name = ManagedName(root);
        if (name.Length > 0) {
            string prefix = "MO2/profiles/" + name + "/";
            string[] current = Lists.Select(delegate(string f) {
                // A deletion in the draft (After null) counts as a missing list. Two pending
                // entries for one list path make SingleOrDefault throw.
                FileChange change = overlay.SingleOrDefault(delegate(FileChange v) { return v.Path.Equals(prefix + f, StringComparison.OrdinalIgnoreCase); });
                byte[] bytes = change == null ? FileTransaction.Read(At(root, prefix + f)) : change.After;
                return bytes == null ? null : FileTransaction.Decode(bytes);
            }).ToArray();
            string[] standard = Lists.Select(delegate(string f) {
                byte[] bytes = Seed(root, f);
                return bytes == null ? null : FileTransaction.Decode(bytes);
            }).ToArray();
            // If the recorded profile still matches the defaults, nothing is written and name
            // stays the recorded one. Otherwise a fresh profile is planned alongside it.
            if (LegacyStandardProfile.OfficialLists(standard, current)) return new FileChange[0];
        }

        name = CanonicalName;
        int n = 1;
        // Both a folder and a plain file block a name; numbering starts at "WELBELIO (2)" and gives
        // up after "WELBELIO (1000)".
        while (Directory.Exists(At(root, "MO2/profiles/" + name)) || File.Exists(At(root, "MO2/profiles/" + name))) {
            n = n + 1;
            if (n > 1000) throw new IOException("Нет свободного имени официального профиля.");
            name = "WELBELIO (" + n + ")";
        }
        List<FileChange> changes = new List<FileChange>();
        // Each file is planned as a creation (before null). A missing default is skipped unless it
        // is one of the lists or settings.ini.
        foreach (string file in LegacyStandardProfile.ProfileFiles.Concat(new[] { "ixlezo-profile.json" }).Distinct()) {
            byte[] bytes = Seed(root, file);
            if (bytes == null) {
                if (new List<string>(Lists).Contains(file) || file == "settings.ini") throw new IOException("Нет стандартного файла профиля: " + file);
                continue;
            }
            changes.Add(new FileChange("MO2/profiles/" + name + "/" + file, null, bytes));
        }
        string modlist = FileTransaction.Decode(changes.Single(delegate(FileChange c) { return c.Path.EndsWith("/modlist.txt", StringComparison.Ordinal); }).After);
        string plugins = FileTransaction.Decode(changes.Single(delegate(FileChange c) { return c.Path.EndsWith("/plugins.txt", StringComparison.Ordinal); }).After);
        // The seeded modlist and plugins are validated together before the descriptor change is
        // added.
        Playthroughs.Validate(root, modlist, plugins);
        // The before value holds the current descriptor bytes, and AllowedSetupChange later
        // compares the approved write against them.
        changes.Add(new FileChange(RegistryPath, FileTransaction.Read(At(root, RegistryPath)), FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new Registry { Format = 1, Name = name }))));
        return changes.ToArray();
    }

    internal static bool AllowedSetupChange(string root, string path, byte[] before, byte[] after, IEnumerable<FileChange> pending, bool restoring) {
        FileChange[] changes = (pending ?? new FileChange[0]).ToArray();
        FileChange registryChange = changes.SingleOrDefault(delegate(FileChange c) { return c.Path == RegistryPath; });
        if (registryChange == null || registryChange.After == null) return false;
        Registry registry = Decode(registryChange.After);
        // Decoded only for validation: a corrupt previous descriptor throws here and blocks every
        // setup write.
        Decode(registryChange.Before);
        // The descriptor write must reproduce the pending change exactly and must actually alter
        // the bytes.
        if (path == RegistryPath) return FileTransaction.Equal(before, registryChange.Before) && FileTransaction.Equal(after, registryChange.After) && !FileTransaction.Equal(before, after);
        string prefix = "MO2/profiles/" + registry.Name + "/";
        // Profile files may only be created, never overwritten or deleted, and only under the
        // newly recorded name. The prefix match is case-sensitive.
        if (!path.StartsWith(prefix, StringComparison.Ordinal) || before != null || after == null || after.Length > 1048576) return false;
        string file = path.Substring(prefix.Length);
        if (!LegacyStandardProfile.ProfileFiles.Concat(new[] { "ixlezo-profile.json" }).Contains(file)) return false;
        // Outside a restore, the content must equal the current Seed output, e.g. settings.ini
        // with both flags set to true.
        return restoring || FileTransaction.Equal(after, Seed(root, file));
    }

    /// <summary>
    /// Shape of the descriptor JSON. Decode accepts it only with Format 1 and an owned name.
    /// </summary>
    private sealed class Registry {
        public int Format;
        public string Name;
    }
}
