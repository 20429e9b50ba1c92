/*
 * Converts a legacy mod-manager profile into a standard profile built from the shipped default
 * lists, keeping the user's graphics, texture, UI, grass and extra-mod choices. Capture and
 * Preview read the source profile's files into a plan and hash them into a fingerprint; Lists
 * merges the old choices into the default mod, plugin and load-order texts. Create writes
 * everything into a staging folder and moves it into the profiles directory, or resumes when a
 * matching folder already exists. Official and OfficialLists decide whether a profile already
 * matches the defaults apart from the allowed variable mods and plugins. UpdateOfficialLists
 * carries an existing profile's choices onto new defaults and rechecks the result with
 * OfficialLists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

internal static class LegacyStandardProfile {
    /// <summary>
    /// Written as standardSeries into each created profile's metadata and compared on resume, so
    /// changing it makes earlier staged profiles non-resumable.
    /// </summary>
    internal const string Series = "2.3";
    /// <summary>
    /// Files written into the staging folder by Create: the three list files come from Lists, and
    /// the rest are copied from the defaults only when present there.
    /// </summary>
    internal static readonly string[] ProfileFiles = new[] { "modlist.txt", "plugins.txt", "loadorder.txt", "archives.txt", "lockedorder.txt", "initweaks.ini", "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini", "settings.ini" };
    /// <summary>
    /// Everything captured from the source profile into the plan and covered by its fingerprint:
    /// the profile files plus the two JSON files.
    /// </summary>
    private static readonly string[] SourceFiles = ProfileFiles.Concat(new[] { "IxleZo-lod.json", "ixlezo-profile.json" }).Distinct().ToArray();
    /// <summary>
    /// Mods whose enabled state may differ from the defaults without making a profile unofficial;
    /// their names with ".esp" appended also count as variable plugins.
    /// </summary>
    private static readonly string[] TechnicalMods = new string[] {
        "Velrelix - Ivarstead Terrace Material Fix", "Velrelix - Whiterun Local Fixes", "Velrelix - Ivarstead Terrace Blend",
        "Velrelix - Bloodchill Entrance Fix", "Velrelix - Pine Forest Snow Seam Fix", "Velrelix - Whiterun Archery Collision QA",
        "Velrelix - Whiterun Honningbrew Boundary QA", "Velrelix - Stendarr Workshop Passage QA",
        "VELRELIX - Legacy 2.2 Character Presets", "IxleZo - Ordinator Cult Combat Compatibility" };
    /// <summary>
    /// User-selectable mods: when the defaults list one, the current profile must list it too, and
    /// UpdateOfficialLists copies their states onto new defaults.
    /// </summary>
    private static readonly string[] ChoiceMods = new string[] {
        "Ordinator 9.35.0", "Apothecary - An Alchemy Overhaul", "Thaumaturgy - An Enchanting Overhaul",
        "Smithing Perk Overhaul", "Experience", "Experience - MCM", "Cult Combat MCO_BFCO",
        "Pandora OutPut", "IxleZo - Content Filter" };
    /// <summary>
    /// Plugins whose active state follows a choice mod; they are left out of the required-plugin
    /// comparison in OfficialLists.
    /// </summary>
    private static readonly string[] ChoicePlugins = new string[] {
        "Ordinator - Perks of Skyrim.esp", "Apothecary.esp", "Thaumaturgy.esp", "Smithing Perks Overhaul SE.esp",
        "Experience.esl", "IxleZo - Ordinator Cult Combat.esp" };

    private static string[] Rows(string text) {
        string raw = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n");
        string[] lines = raw.Split(new[] { '\n' });
        return lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith(";")).ToArray();
    }

    /// <summary>
    /// Picks the profile to migrate, or "" when none applies. A selection in the organizer ini wins
    /// outright, even if the profile it names is invalid or missing. After that comes the launcher
    /// recovery file, then DistributionProfiles.Selected, and last the legacy default name.
    /// </summary>
    internal static string SourceProfile(string root) {
        string organizerPath = DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true);
        if (File.Exists(organizerPath) && OrganizerLaunchConfig.HasSelection(File.ReadAllText(organizerPath))) {
            string configured = DistributionProfiles.Selected(root);
            return DistributionProfiles.ValidName(configured) && Directory.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/" + configured, true)) ? configured : "";
        }
        string recoveryPath = DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true);
        string recovery = File.Exists(recoveryPath) ? File.ReadAllText(recoveryPath).Trim() : "";
        // An existing recovery file that names no usable profile ends the search with "" instead
        // of falling through to the later sources.
        if (DistributionProfiles.ValidName(recovery) && Directory.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/" + recovery, true))) return recovery;
        if (File.Exists(recoveryPath)) return "";
        recovery = DistributionProfiles.Selected(root);
        if (DistributionProfiles.ValidName(recovery) && Directory.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/" + recovery, true)))
            return recovery;
        if (File.Exists(organizerPath) && OrganizerLaunchConfig.HasSelection(File.ReadAllText(organizerPath))) return "";
        // The legacy default folder is used only when nothing is selected anywhere, no recovery
        // file exists, and that folder is present.
        return string.IsNullOrEmpty(recovery) && !File.Exists(recoveryPath) &&
               Directory.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/Velrelix 2.2 - Personal 18+", true)) ? "Velrelix 2.2 - Personal 18+" : "";
    }

    /// <summary>
    /// Lenient parser for an old modlist: malformed rows are skipped rather than rejected. A name
    /// that appears more than once, compared case-insensitively, is dropped entirely because its
    /// state is ambiguous; "+A", "-A", "+B" gives {B: true}.
    /// </summary>
    private static Dictionary<string, bool> RecoverMods(string text) {
        Dictionary<string, bool> mods = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in Rows(text)) {
            // Length <= 1 rejects a bare "+" or "-" before Substring is taken.
            if (raw.Length <= 1 || (raw[0] != '+' && raw[0] != '-') || !DistributionProfiles.ValidName(raw.Substring(1))) continue;
            string name = raw.Substring(1);
            if (mods.ContainsKey(name)) ambiguous.Add(name);
            else mods.Add(name, raw[0] == '+');
        }
        foreach (string duplicate in ambiguous)
            mods.Remove(duplicate);
        return mods;
    }
    /// <summary>
    /// Lenient plugin reader: it strips the '*' active marker, keeps only valid .esp/.esm/.esl
    /// names, and removes case-insensitive duplicates while keeping the first position. Active
    /// state is discarded.
    /// </summary>
    private static string[] RecoverPlugins(string text) {
        return Rows(text).Select(l => l.TrimStart('*')).Where(PluginName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Checks that the mod toggles agree with plugin activation in a plugins.txt text, where an
    /// active plugin is a row "*name". A check is skipped when its controlling mod is not in the
    /// dictionary.
    /// </summary>
    private static bool ChoiceConsistent(Dictionary<string, bool> mods, string plugins) {
        // Re-parses the plugin text on every call, so each lookup sees only exact "*name" rows,
        // compared case-insensitively.
        Func<string, bool> active = p => Rows(plugins).Any(r => r.Equals("*" + p, StringComparison.OrdinalIgnoreCase));
        bool value;
        if (mods.TryGetValue("Ordinator 9.35.0", out value)) {
            // The Ordinator plugin must be active exactly when the Ordinator mod is enabled.
            if (active("Ordinator - Perks of Skyrim.esp") != value) return false;
            foreach (string[] choice in new[] { new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" },
                    new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" },
                    new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" } }) {
                bool installed;
                // Each perk overhaul must be in the opposite state to Ordinator, with its plugin
                // active exactly when it is enabled. With Ordinator on and Apothecary on,
                // installed == value and the check fails.
                if (mods.TryGetValue(choice[0], out installed) && (installed == value || active(choice[1]) != installed)) return false;
            }
        }
        if (mods.TryGetValue("Experience", out value)) {
            bool mcmEnabled;
            // The Experience plugin, and the MCM mod when listed, must follow the Experience mod's
            // state.
            if (active("Experience.esl") != value || (mods.TryGetValue("Experience - MCM", out mcmEnabled) && mcmEnabled != value)) return false;
        }
        bool cult;
        if (mods.TryGetValue("Cult Combat MCO_BFCO", out cult)) {
            // Every combat plugin must be active exactly when the combat mod is enabled.
            if (CombatChoices.Plugins.Any(p => active(p) != cult)) return false;
            bool ordinator = mods.TryGetValue("Ordinator 9.35.0", out value) && value;
            // The compatibility plugin must be active only when both the combat mod and Ordinator
            // are enabled; Ordinator counts as off when unlisted.
            if (active("IxleZo - Ordinator Cult Combat.esp") != (cult && ordinator)) return false;
            bool pandora;
            // With combat off, a listed but disabled Pandora output mod makes the state
            // inconsistent.
            if (!cult && mods.TryGetValue("Pandora OutPut", out pandora) && !pandora) return false;
        }
        return true;
    }
    /// <summary>
    /// Decides whether a profile already matches the defaults. The profile must pass UsableProfile,
    /// and an unmanaged profile must be the legacy default or carry the "IxleZo - " prefix and a
    /// metadata file. Its three list files, each capped at 1 MiB by ReadSmall, are then compared
    /// with the defaults by OfficialLists.
    /// </summary>
    internal static bool Official(string root, string profile) {
        if (!DistributionSetup.UsableProfile(root, profile)) return false;
        bool managed = ProfilePolicy.IsManaged(root, profile);
        if (!managed && profile != "Velrelix 2.2 - Personal 18+" && !profile.StartsWith("IxleZo - ", StringComparison.Ordinal)) return false;
        string prefix = "MO2/profiles/" + profile + "/";
        string metadataPath = DistributionProtocol.SafePath(root, prefix + "ixlezo-profile.json", true);
        if (!managed && profile != "Velrelix 2.2 - Personal 18+" && !File.Exists(metadataPath)) return false;
        try {
            if (File.Exists(metadataPath)) {
                // Metadata over 16 KiB, empty metadata, or a diagnostic flag all disqualify the
                // profile.
                if (new FileInfo(metadataPath).Length > 16384) return false;
                var metadata = ProfileNames.Metadata(metadataPath);
                if (metadata.Count == 0 || ProfileNames.Flag(metadata, "diagnostic")) return false;
            }
            string defaults = "IxleZo/Defaults/Profile/";
            string[] expectedPaths = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" };
            string[] expected = expectedPaths.Select(f => FileTransaction.Decode(ReadSmall(root, defaults + f))).ToArray();
            string[] actual = expectedPaths.Select(f => FileTransaction.Decode(ReadSmall(root, prefix + f))).ToArray();
            return OfficialLists(expected, actual);
        } catch (ArgumentException) { return false; } catch (InvalidDataException) { return false; } catch (IOException) { return false; }
        catch (InvalidOperationException) { return false; } catch (UnauthorizedAccessException) { return false; }
        catch (SecurityException) { return false; }
    }

    /// <summary>
    /// Both arrays hold modlist, plugins.txt and loadorder.txt texts in that order, and any empty
    /// text fails. Malformed or duplicate rows make Mods or Plugins throw IOException, which is
    /// caught and returned as false.
    /// </summary>
    internal static bool OfficialLists(string[] expected, string[] actual) {
        try {
        if (expected == null || actual == null || expected.Length != 3 || actual.Length != 3 ||
            expected.Any(String.IsNullOrEmpty) || actual.Any(String.IsNullOrEmpty)) return false;
        Dictionary<string, bool> known = Mods(expected[0]), current = Mods(actual[0]);
        // These calls only validate the four plugin texts, throwing on bad or duplicate names;
        // their results are unused.
        Plugins(actual[1]); Plugins(actual[2]); Plugins(expected[1]); Plugins(expected[2]);
        // Every graphics or choice mod that the defaults list must still be listed in the current
        // profile, in either state.
        if (GraphicsProfileSync.Mods.Concat(ChoiceMods).Where(known.ContainsKey).Any(n => !current.ContainsKey(n))) return false;
        // Mods whose state may differ from the defaults; they are left out of the ordered
        // comparison below.
        var variable = new HashSet<string>(GraphicsProfileSync.Mods.Concat(new[] {
            "IxleZo - FullGrass", "IxleZo - Serana Original Voice" }).Concat(ChoiceMods)
            .Concat(TechnicalMods), StringComparer.OrdinalIgnoreCase);
        // An enabled mod that the defaults do not list is allowed only when it is variable or a
        // separator; unknown disabled extras are allowed.
        if (current.Any(p => p.Value && !known.ContainsKey(p.Key) && !variable.Contains(p.Key) &&
            !p.Key.EndsWith("_separator", StringComparison.OrdinalIgnoreCase))) return false;
        // Keeps known, non-variable, non-separator rows with their +/- prefix, so the comparison
        // checks both order and state. Example: expected "+A", "+G", "-B" and actual "+A", "-B",
        // with G variable, both give ["+A", "-B"].
        Func<string, string[]> usable = text => Rows(text).Where(r => r.Length > 1 && (r[0] == '+' || r[0] == '-') &&
            !r.EndsWith("_separator", StringComparison.OrdinalIgnoreCase) &&
            !variable.Contains(r.Substring(1)) && known.ContainsKey(r.Substring(1))).ToArray();
        if (!usable(expected[0]).SequenceEqual(usable(actual[0]), StringComparer.OrdinalIgnoreCase) ||
            !ChoiceConsistent(current, actual[1])) return false;
        // Within each exclusive group (texture mods, UI aspect variants), the number of enabled
        // options must equal the defaults' count. If the defaults enable one of 16x9 or 21x9, the
        // profile must enable exactly one, either of them.
        foreach (string[] choice in new[] { SettingsStore.TextureMods, new[] { "NordenUI 16x9", "NordenUI 21x9" } }) {
            if (choice.Count(n => current.ContainsKey(n) && current[n]) !=
                choice.Count(n => known.ContainsKey(n) && known[n])) return false;
        }
        var variablePlugins = new HashSet<string>(ChoicePlugins.Concat(CombatChoices.Plugins)
            .Concat(TechnicalMods.Select(m => m + ".esp")), StringComparer.OrdinalIgnoreCase);
        // Active non-variable plugins in plugins.txt order; the defaults and the profile must
        // agree exactly, case-insensitively.
        Func<string, string[]> requiredPlugins = text => Rows(text)
            .Where(r => r.StartsWith("*") && !variablePlugins.Contains(r.Substring(1))).ToArray();
        if (!requiredPlugins(expected[1]).SequenceEqual(requiredPlugins(actual[1]), StringComparer.OrdinalIgnoreCase)) return false;
        HashSet<string> activeActual = new HashSet<string>(Rows(actual[1])
            .Where(r => r.StartsWith("*")).Select(r => r.Substring(1)), StringComparer.OrdinalIgnoreCase);
        // The load order, filtered to active non-variable plugins, must list them in the same
        // relative order as plugins.txt.
        string[] activeRequired = Plugins(actual[2]).Where(activeActual.Contains)
            .Where(n => !variablePlugins.Contains(n)).ToArray();
        return activeRequired.SequenceEqual(requiredPlugins(actual[1]).Select(r => r.Substring(1)),
            StringComparer.OrdinalIgnoreCase);
        } catch (ArgumentException) { return false; } catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
    }
    /// <summary>
    /// Maps a plugin to the mod that controls it and reports that mod's state in enabled. Returns
    /// false when the plugin is not a choice plugin or its controlling mod is unlisted.
    /// </summary>
    private static bool ChoicePluginState(Dictionary<string, bool> mods, string plugin, out bool enabled) {
        enabled = false;
        foreach (string[] choice in new[] {
            new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" },
            new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" },
            new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" },
            new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" },
            new[] { "Experience", "Experience.esl" }
        }) {
            if (plugin.Equals(choice[1], StringComparison.OrdinalIgnoreCase))
                return mods.TryGetValue(choice[0], out enabled);
        }
        if (CombatChoices.Plugins.Contains(plugin, StringComparer.OrdinalIgnoreCase))
            return mods.TryGetValue("Cult Combat MCO_BFCO", out enabled);
        if (plugin.Equals("IxleZo - Ordinator Cult Combat.esp", StringComparison.OrdinalIgnoreCase)) {
            bool ordinator, cult;
            if (!mods.TryGetValue("Ordinator 9.35.0", out ordinator) ||
                !mods.TryGetValue("Cult Combat MCO_BFCO", out cult)) return false;
            // The compatibility plugin needs both mods listed; Ordinator on with combat off
            // returns true with enabled false.
            enabled = ordinator && cult;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Inserts name before the first plugin that followed it in previous and is present in text.
    /// Example: with previous [A, X, B, C], name X, and text holding A and C, B is not found, C is,
    /// and X goes before C.
    /// </summary>
    private static string InsertChoicePlugin(string text, string name, bool active, string[] previous) {
        List<string> lines = text.Replace("\r\n", "\n").Split(new char[] { '\n' }).ToList();
        int anchor = Array.FindIndex(previous, p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
        int insert = -1;
        // Walks successors of the name's position in previous until one is found in lines; a name
        // missing from previous gives anchor -1 and skips the loop.
        while (anchor >= 0 && anchor + 1 < previous.Length && insert < 0) {
            string previousName = previous[anchor + 1];
            insert = lines.FindIndex(l => l.Trim().TrimStart('*').Equals(previousName, StringComparison.OrdinalIgnoreCase));
            anchor++;
        }
        if (name.EndsWith(".esl", StringComparison.OrdinalIgnoreCase)) {
            // Light plugins must sit no later than the first .esp row; a line marked with '*'
            // still counts because only the ending is checked.
            int firstFull = lines.FindIndex(
                l => l.Trim().EndsWith(".esp", StringComparison.OrdinalIgnoreCase));
            if (firstFull >= 0 && (insert < 0 || firstFull < insert)) insert = firstFull;
        }
        // With no anchor found, the row is appended before trailing blank lines so the file's
        // final empty line stays last.
        if (insert < 0) {
            insert = lines.Count;
            while (insert > 0 && lines[insert - 1].Length == 0) insert--;
        }
        lines.Insert(insert, (active ? "*" : "") + name);
        // Rejoins with CRLF, so LF-only input comes back CRLF.
        return String.Join("\r\n", lines);
    }
    /// <summary>
    /// Rebuilds the three lists from new defaults while keeping the choices held in before, which
    /// has the same modlist, plugins and loadorder layout. Each step throws IOException rather than
    /// returning a list that contradicts those choices.
    /// </summary>
    internal static string[] UpdateOfficialLists(string[] defaults, string[] before) {
        Dictionary<string, bool> known = Mods(defaults[0]), current = Mods(before[0]);
        string modList = defaults[0], pluginList = defaults[1], loadOrder = defaults[2];
        if (!ChoiceConsistent(current, before[1]))
            throw new IOException("Сохранённые переключатели профиля противоречат списку плагинов. Исходные настройки сохранены.");
        // Copies the state of every graphics, choice and listed IxleZo mod that both lists
        // contain.
        foreach (string n in GraphicsProfileSync.Mods.Concat(ChoiceMods)
            .Concat(new[] { "IxleZo - FullGrass", "IxleZo - Ordinator Cult Combat Compatibility",
                "IxleZo - Serana Original Voice" }).Distinct(StringComparer.OrdinalIgnoreCase)) {
            bool enabled;
            if (known.ContainsKey(n) && current.TryGetValue(n, out enabled))
                modList = SettingsStore.Mod(modList, n, enabled);
        }
        bool fullGrass;
        if (current.TryGetValue("IxleZo - FullGrass", out fullGrass) &&
            !known.ContainsKey("IxleZo - FullGrass")) {
            // A FullGrass entry that the defaults lack is appended with its previous state.
            modList = modList.TrimEnd() + "\r\n" + (fullGrass ? "+" : "-") + "IxleZo - FullGrass\r\n";
        }
        // Other mods unknown to the defaults are appended disabled.
        foreach (string extra in current.Keys.Where(n => !known.ContainsKey(n) && n != "IxleZo - FullGrass"))
            modList = modList.TrimEnd() + "\r\n-" + extra + "\r\n";
        // Holds every plugin name listed in the default plugins.txt, active or not, because
        // Plugins strips the '*'.
        HashSet<string> knownActive = new HashSet<string>(Plugins(pluginList), StringComparer.OrdinalIgnoreCase);
        HashSet<string> previousActive = new HashSet<string>(Plugins(before[1]), StringComparer.OrdinalIgnoreCase);
        // Each choice plugin's state must agree with the set of plugins active before.
        HashSet<string> activeBefore = new HashSet<string>(Rows(before[1]).Where(s => s.StartsWith("*")).Select(s => s.Substring(1)),
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> variablePlugins = new HashSet<string>(ChoicePlugins.Concat(CombatChoices.Plugins)
            .Distinct(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // Each choice plugin whose controlling mod is listed must match its earlier activity. An
        // active plugin missing from the defaults is placed near its old neighbours; otherwise
        // Playthroughs.Plugin sets its state, with the last argument flagging .esl files.
        foreach (string plugin in variablePlugins) {
            bool active;
            if (!ChoicePluginState(current, plugin, out active)) continue;
            if (activeBefore.Contains(plugin) != active)
                throw new IOException("Сохранённый выбор не совпал с состоянием плагина: " + plugin + ". Исходные настройки сохранены.");
            if (active && !knownActive.Contains(plugin)) pluginList = InsertChoicePlugin(pluginList, plugin, true, Plugins(before[1]));
            else pluginList = Playthroughs.Plugin(pluginList, plugin, active, plugin.EndsWith(".esl", StringComparison.OrdinalIgnoreCase));
        }
        // Refreshed so that plugins inserted above are not appended again below.
        knownActive = new HashSet<string>(Plugins(pluginList), StringComparer.OrdinalIgnoreCase);
        HashSet<string> knownOrder = new HashSet<string>(Plugins(loadOrder), StringComparer.OrdinalIgnoreCase);
        foreach (string plugin in variablePlugins) {
            bool active;
            // Active choice plugins missing from the load order are added once, placed relative to
            // their neighbours in the new plugins.txt.
            if (!ChoicePluginState(current, plugin, out active) || !active || !knownOrder.Add(plugin)) continue;
            loadOrder = InsertChoicePlugin(loadOrder, plugin, false, Plugins(pluginList));
        }
        // Plugins from the old plugins.txt or load order that are still missing are appended
        // without '*', so they arrive inactive.
        foreach (string plugin in previousActive.Concat(Plugins(before[2])).Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (knownActive.Add(plugin)) pluginList = pluginList.TrimEnd() + "\r\n" + plugin + "\r\n";
            if (knownOrder.Add(plugin)) loadOrder = loadOrder.TrimEnd() + "\r\n" + plugin + "\r\n";
        }
        string[] result = { modList, pluginList, loadOrder };
        // The result must itself pass OfficialLists against the defaults, or the update is
        // refused.
        if (!OfficialLists(defaults, result))
            throw new IOException("Новые списки сборки несовместимы с сохранёнными переключателями профиля. Исходные настройки сохранены.");
        return result;
    }
    /// <summary>
    /// Example: "Foo.ESP" passes, because the extension is lower-cased before the check; "Foo.bsa"
    /// fails.
    /// </summary>
    private static bool PluginName(string name) {
        return DistributionProfiles.ValidName(name) && new[] { ".esp", ".esm", ".esl" }.Contains(Path.GetExtension(name).ToLowerInvariant());
    }
    /// <summary>
    /// Strict modlist parser: rows starting with '*' are skipped, and any other malformed row or
    /// any case-insensitive duplicate throws IOException. '+' means enabled.
    /// </summary>
    private static Dictionary<string, bool> Mods(string text) {
        Dictionary<string, bool> result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in Rows(text)) {
            if (raw.StartsWith("*")) continue;
            if (raw.Length < 2 || (raw[0] != '+' && raw[0] != '-') || !DistributionProfiles.ValidName(raw.Substring(1)))
                throw new IOException("Некорректная строка списка модов: " + raw);
            string name = raw.Substring(1);
            if (result.ContainsKey(name)) throw new IOException("Мод повторяется в профиле: " + name);
            result.Add(name, raw[0] == '+');
        }
        return result;
    }
    /// <summary>
    /// Strict plugin parser: it strips the '*' active marker, keeps file order, and throws
    /// IOException on any invalid or duplicate name.
    /// </summary>
    private static string[] Plugins(string text) {
        string[] result = Rows(text).Select(l => l.TrimStart('*')).ToArray();
        if (result.Any(n => !PluginName(n)) || result.Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Length)
            throw new IOException("В профиле есть некорректные или повторяющиеся имена плагинов.");
        return result;
    }
    private static byte[] ReadSmall(string root, string relative) {
        string path = DistributionProtocol.SafePath(root, relative, true);
        // Caps each profile file at 1 MiB (1048576 bytes) before reading; a missing file is left
        // to FileTransaction.Read.
        if (File.Exists(path) && new FileInfo(path).Length > 1048576) throw new IOException("Слишком большой файл профиля: " + relative);
        return FileTransaction.Read(path);
    }
    /// <summary>
    /// Builds a deterministic target name from the first twelve characters of a hash of the
    /// upper-cased source name, so sources that differ only in case map to the same name.
    /// </summary>
    internal static string NameFor(string source) { return "IxleZo - Standard23-" + DistributionProtocol.Hash(Encoding.UTF8.GetBytes(source.ToUpperInvariant())).Substring(0, 12); }
    internal static void MoveStage(string source, string destination) {
        // Adds the Windows extended-length prefix so Directory.Move can handle long paths:
        // "\\server\share" becomes "\\?\UNC\server\share", "C:\x" becomes "\\?\C:\x", and an
        // already prefixed path is kept.
        Func<string, string> prefixed = p => p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p : p.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
        Directory.Move(prefixed(source), prefixed(destination));
    }

    /// <summary>
    /// Snapshots the source profile's files, plus the launcher recovery file and the organizer ini,
    /// into the plan.
    /// </summary>
    internal static LegacyStandardProfilePlan Capture(string root, string source) {
        LegacyStandardProfilePlan plan = new LegacyStandardProfilePlan { Source = source, Name = NameFor(source), Selection = SourceProfile(root) };
        if (DistributionProfiles.ValidName(source))
            foreach (string file in SourceFiles) plan.Sources.Add("MO2/profiles/" + source + "/" + file, ReadSmall(root, "MO2/profiles/" + source + "/" + file));
        plan.Sources["_CodexNotes/launcher-profile.txt"] = ReadSmall(root, "_CodexNotes/launcher-profile.txt");
        plan.Sources["MO2/ModOrganizer.ini"] = ReadSmall(root, "MO2/ModOrganizer.ini");
        // The fingerprint hashes one "path:hash" line per captured file, sorted by path, with
        // "absent" for null content. Any change to a file, or to whether it exists, changes the
        // fingerprint.
        plan.Fingerprint = DistributionProtocol.Hash(Encoding.UTF8.GetBytes(String.Join("\n", plan.Sources.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Key + ":" + (p.Value == null ? "absent" : DistributionProtocol.Hash(p.Value))))));
        plan.Verify(root, false);
        return plan;
    }
    public static LegacyStandardProfilePlan Preview(string root) {
        return Preview(root, SourceProfile(root));
    }
    internal static LegacyStandardProfilePlan Preview(string root, string source) {
        return Preview(root, source, false);
    }
    internal static LegacyStandardProfilePlan Preview(string root, string source, bool explicitlyRequested) {
        // Without an explicit request, a source that is already usable needs no migration, so null
        // is returned.
        if (!explicitlyRequested && DistributionSetup.UsableProfile(root, source)) return null;
        if (!DistributionProfiles.ValidName(source) || !Directory.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/" + source, true)) || Official(root, source)) return null;
        // A legacy list entry is preferred, in its own casing; otherwise
        // DistributionProfiles.Baseline decides.
        string baseline = DistributionMigration.Legacy.FirstOrDefault(n => n.Equals(source, StringComparison.OrdinalIgnoreCase)) ?? DistributionProfiles.Baseline(root, source);
        LegacyStandardProfilePlan plan = Capture(root, source);
        plan.Baseline = baseline;
        string overwrite = DistributionProtocol.SafePath(root, "MO2/overwrite", true);
        if (Directory.Exists(overwrite) && Directory.EnumerateFileSystemEntries(overwrite).Any())
            plan.Warning = "В общей папке overwrite есть файлы: они сохранятся и могут влиять на новый профиль. Перенос создаёт стандартный список модов, но не очищает личные файлы.";
        string targetDir = DistributionProtocol.SafePath(root, "MO2/profiles/" + plan.Name, true);
        // An existing target folder is reused only when its metadata records this series, source
        // and fingerprint and the profile is already official. Otherwise the fingerprint prefix is
        // appended to make a different name, and metadata errors count as not resumable.
        if (Directory.Exists(targetDir)) {
            string targetMeta = Path.Combine(targetDir, "ixlezo-profile.json"); bool resumable = false;
            try { var meta = ProfileNames.Metadata(targetMeta);
                resumable = ProfileNames.Text(meta, "standardSeries") == Series && ProfileNames.Text(meta, "standardFrom") == source && ProfileNames.Text(meta, "sourceSnapshot") == plan.Fingerprint && Official(root, plan.Name);
            } catch (ArgumentException) { } catch (InvalidDataException) { } catch (IOException) {}
            if (!resumable) plan.Name = plan.Name + "-" + plan.Fingerprint.Substring(0, 12);
        }
        plan.Verify(root, false);
        return plan;
    }
    /// <summary>
    /// Returns the captured file decoded as text, or null when it was not captured or had no
    /// content.
    /// </summary>
    private static string SourceText(LegacyStandardProfilePlan plan, string file) {
        byte[] value;
        return plan.Sources.TryGetValue("MO2/profiles/" + plan.Source + "/" + file, out value) && value != null ? FileTransaction.Decode(value) : null;
    }
    /// <summary>
    /// Builds the new profile's three lists from the defaults plus the old profile's choices. Old
    /// data is read leniently, while the defaults are parsed strictly.
    /// </summary>
    internal static string[] Lists(string root, LegacyStandardProfilePlan plan) {
        plan.Verify(root, false);
        string defaults = "IxleZo/Defaults/Profile/";
        string modList = File.ReadAllText(DistributionProtocol.SafePath(root, defaults + "modlist.txt", true));
        string pluginList = File.ReadAllText(DistributionProtocol.SafePath(root, defaults + "plugins.txt", true));
        string loadOrder = File.ReadAllText(DistributionProtocol.SafePath(root, defaults + "loadorder.txt", true));
        Dictionary<string, bool> known = Mods(modList), old = RecoverMods(SourceText(plan, "modlist.txt"));
        foreach (string n in GraphicsProfileSync.Mods) {
            bool enabled;
            if (known.ContainsKey(n) && old.TryGetValue(n, out enabled)) modList = SettingsStore.Mod(modList, n, enabled);
        }
        // If exactly one option of a group was enabled before, only that option is enabled; with
        // none or several enabled, the defaults' states are kept. Both UI variants enabled gives
        // length 2, which falls back to the defaults.
        foreach (string[] choice in new[] { SettingsStore.TextureMods, new[] { "NordenUI 16x9", "NordenUI 21x9" } }) {
            string[] selected = choice.Where(n => old.ContainsKey(n) && old[n]).ToArray();
            if (selected.Length == 1) foreach (string n in choice.Where(known.ContainsKey)) modList = SettingsStore.Mod(modList, n, n == selected[0]);
            else foreach (string n in choice.Where(known.ContainsKey)) modList = SettingsStore.Mod(modList, n, known[n]);
        }
        if (old.ContainsKey("IxleZo - FullGrass")) {
            modList = FullGrass.Select(modList, old["IxleZo - FullGrass"]);
            if (!old["IxleZo - FullGrass"] && !known.ContainsKey("IxleZo - FullGrass"))
                modList = modList.TrimEnd() + "\r\n-IxleZo - FullGrass\r\n";
            // Marked as known so FullGrass is not appended again as an extra.
            known["IxleZo - FullGrass"] = old["IxleZo - FullGrass"];
        }
        // Extras are old mods that the defaults do not list, plus every folder under the mods
        // directory, in case-insensitive name order.
        List<string> extras = old.Keys.Where(n => !known.ContainsKey(n)).ToList();
        string modsRoot = DistributionProtocol.SafePath(root, "MO2/mods", true);
        if (Directory.Exists(modsRoot)) {
            foreach (string folder in Directory.GetDirectories(modsRoot).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                // SafePath is called only for its check on the folder name; its result is not
                // used.
                string name = Path.GetFileName(folder); DistributionProtocol.SafePath(root, "MO2/mods/" + name, true);
                if (!known.ContainsKey(name) && !extras.Contains(name, StringComparer.OrdinalIgnoreCase)) extras.Add(name);
            }
        }
        if (extras.Count > 10000) throw new IOException("Слишком много дополнительных модов.");
        // Extras are appended disabled, so the new profile lists personal mods without turning
        // them on.
        if (extras.Count > 0) modList = modList.TrimEnd() + "\r\n" + String.Join("\r\n", extras.Select(n => "-" + n)) + "\r\n";
        HashSet<string> active = new HashSet<string>(Plugins(pluginList), StringComparer.OrdinalIgnoreCase);
        HashSet<string> order = new HashSet<string>(Plugins(loadOrder), StringComparer.OrdinalIgnoreCase);
        // Plugin names come from the old plugins.txt with their active state dropped, plus plugin
        // files directly inside the extra mod folders, not in subfolders.
        var discovered = RecoverPlugins(SourceText(plan, "plugins.txt")).ToList();
        foreach (string mod in extras) {
            string folder = DistributionProtocol.SafePath(root, "MO2/mods/" + mod, true);
            if (!Directory.Exists(folder)) continue;
            foreach (string file in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileName(file);
                if (!PluginName(name)) continue;
                DistributionProtocol.SafePath(root, "MO2/mods/" + mod + "/" + name, true);
                discovered.Add(name);
            }
        }
        if (discovered.Count > 20000) throw new IOException("Слишком много дополнительных плагинов.");
        // Newly found plugins are appended inactive to both plugins.txt and the load order, each
        // only once.
        foreach (string plugin in discovered.Distinct(StringComparer.OrdinalIgnoreCase)) {
            if (active.Add(plugin)) pluginList = pluginList.TrimEnd() + "\r\n" + plugin + "\r\n";
            if (order.Add(plugin)) loadOrder = loadOrder.TrimEnd() + "\r\n" + plugin + "\r\n";
        }
        Playthroughs.Validate(root, modList, pluginList);
        return new[] { modList, pluginList, loadOrder };
    }
    /// <summary>
    /// Copies the Quality keys of the given ini file from the old text onto the defaults; file 2
    /// also keeps the display size and window mode. A null old text returns the defaults unchanged,
    /// and a key that is missing or ambiguous in the old text keeps its default.
    /// </summary>
    private static string PreserveGraphics(string defaults, string old, int index) {
        if (old == null) return defaults;
        var values = SettingsStore.Quality.Where(q => q.File == index).Select(q => Tuple.Create(q.Section, q.Key)).ToList();
        if (index == 2) foreach (string key in new[] { "iSize W", "iSize H", "bFull Screen", "bBorderless" }) values.Add(Tuple.Create("Display", key));
        foreach (var item in values.Distinct()) {
            string value = OptionalIni(old, item.Item1, item.Item2);
            if (value != null) defaults = ModSettings.IniSet(defaults, item.Item1 + "/" + item.Item2, value);
        }
        return defaults;
    }
    /// <summary>
    /// Returns the value of key in section, or null when it is missing or set more than once.
    /// Sections and keys match case-insensitively, and keys before the first header match only the
    /// section "". Example: two "iSize W" lines under [Display] give null.
    /// </summary>
    private static string OptionalIni(string text, string section, string key) {
        string current = "", value = null;
        bool found = false;
        foreach (string raw in text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n')) {
            string line = raw.Trim(); if (line.StartsWith(";") || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
            else { int at = line.IndexOf('=');
                if (at > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase) &&
                    line.Substring(0, at).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) {
                    if (found) return null; found = true; value = line.Substring(at + 1).Trim();
                }
            }
        }
        return value;
    }
    /// <summary>
    /// Creates the profile described by plan, or resumes one, and returns the name actually used.
    /// </summary>
    public static string Create(string root, LegacyStandardProfilePlan plan) {
        if (plan == null) throw new ArgumentNullException("plan");
        SettingsStore.EnsureIdle();
        plan.Verify(root, false);
        string newDir = DistributionProtocol.SafePath(root, "MO2/profiles/" + plan.Name, true);
        string metaPath = Path.Combine(newDir, "ixlezo-profile.json");
        if (Directory.Exists(newDir)) {
            // An existing folder without metadata of at most 16 KiB is not treated as a resumable
            // migration.
            if (!File.Exists(metaPath) || new FileInfo(metaPath).Length > 16384) throw new IOException("Папка нового профиля уже занята. Старый профиль сохранён.");
            var meta = ProfileNames.Metadata(metaPath);
            if (ProfileNames.Text(meta, "standardSeries") != Series || ProfileNames.Text(meta, "standardFrom") != plan.Source ||
                ProfileNames.Text(meta, "sourceSnapshot") != plan.Fingerprint)
                throw new IOException("Незавершённый перенос относится к другому состоянию профиля. Профили сохранены; нужна повторная проверка.");
            // A matching but unofficial folder is left in place, and a new name is derived from
            // the fingerprint and a hash of the current default list files.
            if (!Official(root, plan.Name)) {
                string content = DistributionProtocol.Hash(Encoding.UTF8.GetBytes(String.Join("\n",
                    new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }.Select(
                        f => DistributionProtocol.FileHash(DistributionProtocol.SafePath(root, "IxleZo/Defaults/Profile/" + f, true))))));
                string rebuilt = NameFor(plan.Source) + "-" + plan.Fingerprint.Substring(0, 12) + "-" + content.Substring(0, 12);
                // Tries the base name and then "-1" to "-99", stopping at the first free or
                // resumable name; the hundredth attempt throws. The recursive call then creates
                // the free folder or returns the resumable one.
                for (int attempt = 0; ; attempt++) {
                    plan.Name = rebuilt + (attempt == 0 ? "" : "-" + attempt);
                    if (attempt >= 100) throw new IOException("Слишком много незавершённых профилей; исходные данные сохранены.");
                    string candidate = DistributionProtocol.SafePath(root, "MO2/profiles/" + plan.Name, true);
                    if (!Directory.Exists(candidate)) break;
                    string candidateMeta = Path.Combine(candidate, "ixlezo-profile.json");
                    bool resumable = false;
                    if (File.Exists(candidateMeta) && new FileInfo(candidateMeta).Length <= 16384) {
                        try { var values = ProfileNames.Metadata(candidateMeta);
                            resumable = ProfileNames.Text(values, "standardSeries") == Series && ProfileNames.Text(values, "standardFrom") == plan.Source && ProfileNames.Text(values, "sourceSnapshot") == plan.Fingerprint && Official(root, plan.Name);
                        } catch (ArgumentException) { } catch (InvalidDataException) { } catch (IOException) { }
                    }
                    if (resumable) break;
                }
                return Create(root, plan);
            }
            // The folder already matches this plan and is official, so it is resumed as it is.
            FullGrass.Validate(new SettingsStore(root, plan.Name), File.ReadAllText(Path.Combine(newDir, "modlist.txt")));
            return plan.Name;
        }
        string[] lists = Lists(root, plan);
        // A unique staging folder keeps partial writes away from the profiles directory.
        string staging = ".velrelix-update/profile-stage/" + Guid.NewGuid().ToString("N");
        string stageFull = DistributionProtocol.SafePath(root, staging, true);
        Directory.CreateDirectory(stageFull);
        foreach (string file in ProfileFiles) {
            int index = Array.IndexOf(new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }, file);
            string content;
            if (index >= 0) content = lists[index];
            else {
                string source = DistributionProtocol.SafePath(root, "IxleZo/Defaults/Profile/" + file, true);
                if (!File.Exists(source)) continue;
                content = File.ReadAllText(source);
                // Maps each ini file to its index in SettingsStore.Quality; -1 means it is copied
                // without preserved graphics.
                int preserve = file == "SkyrimPrefs.ini" ? 2 : file == "Skyrim.ini" ? 5 : file == "SkyrimCustom.ini" ? 6 : -1;
                if (preserve >= 0) content = PreserveGraphics(content, SourceText(plan, file), preserve);
            }
            FileTransaction.Write(Path.Combine(stageFull, file), FileTransaction.Bytes(content));
        }
        string settings = Path.Combine(stageFull, "settings.ini");
        string ini = File.Exists(settings) ? File.ReadAllText(settings) : "[General]\r\n";
        // Forces profile-local saves and settings, adding a [General] header when settings.ini is
        // absent.
        ini = ModSettings.IniSet(ModSettings.IniSet(ini, "General/LocalSaves", "true"), "General/LocalSettings", "true");
        FileTransaction.Write(settings, FileTransaction.Bytes(ini));
        string lod = SourceText(plan, "IxleZo-lod.json");
        // The old LOD file is copied only when it deserializes and validates; otherwise it is
        // silently skipped.
        if (lod != null) try { LodSettings.Validate(FileTransaction.Json.Deserialize<LodPreferences>(lod));
                FileTransaction.Write(Path.Combine(stageFull, "IxleZo-lod.json"), FileTransaction.Bytes(lod));
            } catch (ArgumentException) { } catch (InvalidDataException) {}
        Directory.CreateDirectory(Path.Combine(stageFull, "saves"));
        // Written last into the stage; these fields are what later resume checks compare.
        FileTransaction.Write(Path.Combine(stageFull, "ixlezo-profile.json"), FileTransaction.Bytes(DistributionProtocol.Json.Serialize(new {
            schemaVersion = 1, standardSeries = Series, standardFrom = plan.Source, sourceSnapshot = plan.Fingerprint,
            createdFrom = plan.Label, legacyName = plan.Source, diagnostic = false
        })));
        // The plan and idle state are checked again just before the move, and the parent profiles
        // folder is created if needed.
        plan.Verify(root, false); SettingsStore.EnsureIdle(); Directory.CreateDirectory(Path.GetDirectoryName(newDir));
        // A single Directory.Move makes the profile folder appear with all its files already
        // written.
        MoveStage(stageFull, newDir);
        FullGrass.Validate(new SettingsStore(root, plan.Name), lists[0]);
        return plan.Name;
    }
}
