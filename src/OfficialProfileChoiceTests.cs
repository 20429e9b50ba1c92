/*
 * Exercises LegacyStandardProfile.UpdateOfficialLists on three-part profiles (a mod list of +/-
 * rows, a plugin list where * marks active rows, and a load order) built from a four-bit mask.
 * Each old profile is paired with defaults whose bits are all inverted, and SameChoices checks
 * that the user's choices survive the merge. Fixture builds the lists and OmitDisabled and Future
 * reshape them. Header and ValidateHeaders write stub plugin files with master records for
 * Playthroughs.Validate. Run drives every case, expects IOException for contradictory or duplicate
 * input, and writes a results file in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class OfficialProfileChoiceTests
{
    /// <summary>
    /// Each entry maps a mod-list name to the plugin it provides; index 0 and index 4 follow their
    /// own mask bits, while the other three follow the inverse of bit 1, so they are chosen against
    /// Ordinator.
    /// </summary>
    static readonly string[][] Pairs =
    {
        new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" },
        new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" },
        new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" },
        new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" },
        new[] { "Experience", "Experience.esl" }
    };
    static string[] Rows(string text)
    {
        // Normalizes CRLF to LF, trims rows and drops blank rows and rows starting with '#', so
        // every comparison here ignores spacing and comment rows.
        return text.Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("#")).ToArray();
    }
    /// <summary>
    /// The result always ends with CRLF, which lets Future and the broken-input cases append rows
    /// by plain concatenation.
    /// </summary>
    static string Join(IEnumerable<string> rows) { return string.Join("\r\n", rows) + "\r\n"; }
    static string[] Names(string text) { return Rows(text).Select(s => s.TrimStart('*')).ToArray(); }
    /// <summary>
    /// Case-insensitive match on the exact '*name' row; a row without the star counts as inactive.
    /// </summary>
    static bool Active(string text, string name) { return Rows(text).Contains("*" + name, StringComparer.OrdinalIgnoreCase); }
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }

    /// <summary>
    /// Passes only when the action throws IOException; any other exception propagates, and a normal
    /// return is reported as wrongly accepted.
    /// </summary>
    static void Reject(Action action, string message)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted: " + message);
    }

    static string[] Fixture(int mask)
    {
        // Bit 1 picks Ordinator over the three standalone overhauls, bit 2 the combat mod and its
        // plugins, bit 4 Experience and its MCM, and bit 8 the content filter; for example, mask 5
        // enables Ordinator and Experience and leaves the overhauls, combat and filter off.
        bool a = (mask & 1) != 0, b = (mask & 2) != 0, c = (mask & 4) != 0, d = (mask & 8) != 0;
        var list = new List<string> { "+Core", "+Tail", "-Personal extra", "-GRAPHICS_512", "+GRAPHICS_1K-2K", "-GRAPHICS_4K", "+NordenUI 16x9", "-NordenUI 21x9", "-IxleZo - FullGrass" };
        var flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < Pairs.Length; ++i)
        {
            bool state = i == 0 ? a : i == 4 ? c : !a;
            list.Add((state ? "+" : "-") + Pairs[i][0]);
            flags.Add(Pairs[i][1], state);
        }
        list.Add((c ? "+" : "-") + "Experience - MCM");
        list.Add((b ? "+" : "-") + "Cult Combat MCO_BFCO");
        // Pandora OutPut is enabled exactly when the combat mod is disabled.
        list.Add((b ? "-" : "+") + "Pandora OutPut");
        list.Add((d ? "+" : "-") + "IxleZo - Content Filter");
        // The compatibility patch needs both Ordinator and combat, so it is on only for masks with
        // bits 1 and 2 set, such as 3, 7, 11 and 15.
        list.Add((a && b ? "+" : "-") + "IxleZo - Ordinator Cult Combat Compatibility");
        foreach (string p in CombatChoices.Plugins) flags.Add(p, b);
        flags.Add("IxleZo - Ordinator Cult Combat.esp", a && b);
        var order = new[] { "Experience.esl", "Core.esp", "Apothecary.esp", "Thaumaturgy.esp", "Smithing Perks Overhaul SE.esp" }
            .Concat(CombatChoices.Plugins).ToArray();
        order = order.Concat(new[] { "Ordinator - Perks of Skyrim.esp", "IxleZo - Ordinator Cult Combat.esp", "Tail.esp", "Personal.esp" }).ToArray();
        // Core.esp and Tail.esp are always active; Personal.esp has no flag and so is never
        // active, and every other row takes its flag.
        string plugins = Join(order.Select(n => (n == "Core.esp" || n == "Tail.esp" || (flags.ContainsKey(n) && flags[n]) ? "*" : "") + n));
        // Returns the mod list, plugin list and load order in that order, and every other helper
        // indexes them as 0, 1 and 2.
        return new[] { Join(list), plugins, Join(order) };
    }

    /// <summary>
    /// Drops inactive plugin rows and, when order is true, also drops load-order rows not active in
    /// the plugin list; the array is cloned first, so the caller's array keeps its elements.
    /// </summary>
    static string[] OmitDisabled(string[] lists, bool order)
    {
        string[] result = (string[])lists.Clone();
        var active = new HashSet<string>(Rows(result[1]).Where(IsActiveRow).Select(RowName), StringComparer.OrdinalIgnoreCase);
        result[1] = Join(Rows(result[1]).Where(IsActivePluginRow));
        if (order) result[2] = Join(Rows(result[2]).Where(active.Contains));
        return result;
    }

    static string[] Future(string[] lists)
    {
        string[] expanded = (string[])lists.Clone();
        // Appends an enabled mod, an active plugin and a load-order row for a core addition that
        // old profiles lack; the merge must carry it into the result.
        expanded[0] += "+New official core\r\n"; expanded[1] += "*NewCore.esp\r\n"; expanded[2] += "NewCore.esp\r\n"; return expanded;
    }

    /// <summary>
    /// Writes a minimal header: a tag, the payload size, a flag word that is 0x200 for .esl paths
    /// and 0 otherwise, twelve zero bytes, then per master a MAST subrecord with the NUL-terminated
    /// name and an eight-byte zero DATA subrecord.
    /// </summary>
    static void Header(string path, string[] masters)
    {
        // Subrecords are built in memory first because the header needs their total length before
        // it is written.
        using (var data = new MemoryStream())
        using (var writer = new BinaryWriter(data, Encoding.UTF8, true))
        {
            foreach (string m in masters)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(m + "\0");
                writer.Write(Encoding.ASCII.GetBytes("MAST")); writer.Write((ushort)bytes.Length); writer.Write(bytes);
                writer.Write(Encoding.ASCII.GetBytes("DATA")); writer.Write((ushort)8); writer.Write(0L);
            }
            using (var output = new BinaryWriter(File.Create(path)))
            {
                output.Write(Encoding.ASCII.GetBytes("TES4")); output.Write((int)data.Length);
                output.Write(path.EndsWith(".esl", StringComparison.OrdinalIgnoreCase) ? 0x200 : 0);
                output.Write(new byte[12]); output.Write(data.ToArray());
            }
        }
    }

    /// <summary>
    /// Builds a fake install under root with a folder for each enabled mod and a stub for each of
    /// the five base masters and each listed plugin; the compatibility patch depends on Ordinator
    /// and CultCombat.esp, and Tail.esp depends on Core.esp.
    /// </summary>
    static void ValidateHeaders(string root, string[] lists)
    {
        Directory.CreateDirectory(Path.Combine(root, "Data")); Directory.CreateDirectory(Path.Combine(root, "MO2/overwrite"));
        foreach (string m in Rows(lists[0]).Where(IsEnabledModRow)) Directory.CreateDirectory(Path.Combine(root, "MO2/mods/" + m.Substring(1)));
        var all = new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" }.Concat(Names(lists[1]));
        foreach (string n in all)
        {
            string[] masters = n.Equals("IxleZo - Ordinator Cult Combat.esp", StringComparison.OrdinalIgnoreCase) ? new[] { "Ordinator - Perks of Skyrim.esp", "CultCombat.esp" } : n.Equals("Tail.esp", StringComparison.OrdinalIgnoreCase) ? new[] { "Core.esp" } : new string[0];
            Header(Path.Combine(root, "Data/" + n), masters);
        }
        Playthroughs.Validate(root, lists[0], lists[1]);
        var active = new HashSet<string>(Rows(lists[1]).Where(IsEnabledPluginRow).Select(PluginName), StringComparer.OrdinalIgnoreCase);
        // Active plugins must keep the same relative order in the plugin list and the load order;
        // filtering both through the active set ignores inactive names.
        Check(Names(lists[1]).Where(active.Contains).SequenceEqual(Names(lists[2]).Where(active.Contains), StringComparer.OrdinalIgnoreCase), "Active plugins/loadorder differ");
    }

    /// <summary>
    /// Each choice plugin must keep its active state, and each old mod row other than Core and Tail
    /// must reappear with the same +/- sign, compared case-insensitively.
    /// </summary>
    static void SameChoices(string[] before, string[] after)
    {
        var choices = Pairs.Select(a => a[1]).Concat(CombatChoices.Plugins).Concat(new[] { "IxleZo - Ordinator Cult Combat.esp" });
        foreach (string name in choices) Check(Active(before[1], name) == Active(after[1], name), "Choice changed: " + name);
        foreach (string mod in Rows(before[0]).Where(s => s.Length > 1 && s.Substring(1) != "Core" && s.Substring(1) != "Tail"))
            Check(Rows(after[0]).Contains(mod, StringComparer.OrdinalIgnoreCase), "Mod choice changed: " + mod);
    }

    public static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var results = new List<string>();
        try
        {
            // 16 masks times 2 trimming modes give the 32 combinations named in the PASS line.
            for (int mask = 0; mask < 16; ++mask) for (int trimOrder = 0; trimOrder < 2; ++trimOrder)
            {
                string[] before = OmitDisabled(Fixture(mask), trimOrder != 0);
                // Flips the graphics, UI and grass rows so the old profile also differs from the
                // defaults in choices that are not plugin pairs.
                before[0] = before[0].Replace("-GRAPHICS_512", "+GRAPHICS_512").Replace("+GRAPHICS_1K-2K", "-GRAPHICS_1K-2K")
                    .Replace("+NordenUI 16x9", "-NordenUI 16x9").Replace("-NordenUI 21x9", "+NordenUI 21x9").Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass");
                // 15 - mask inverts all four bits, so the defaults disagree with the old profile
                // on every choice; for example, mask 5 is paired with defaults from mask 10.
                string[] opposite = Future(OmitDisabled(Fixture(15 - mask), true));
                // These copies are compared after the merge to show that neither input array was
                // changed.
                string[] beforeCopy = (string[])before.Clone(), defaultsCopy = (string[])opposite.Clone();
                string[] after = LegacyStandardProfile.UpdateOfficialLists(opposite, before);
                SameChoices(before, after);
                Check(Active(after[1], "NewCore.esp") && !Active(after[1], "Personal.esp"), "Core addition or personal extra changed");
                Check(LegacyStandardProfile.OfficialLists(opposite, after), "Official identity lost");
                // Feeding the result back in must return it unchanged, element by element.
                Check(after.SequenceEqual(LegacyStandardProfile.UpdateOfficialLists(opposite, after)), "Repeat not byte-identical");
                Check(before.SequenceEqual(beforeCopy) && opposite.SequenceEqual(defaultsCopy), "Input mutated");
                ValidateHeaders(Path.Combine(directory, "matrix-" + mask + "-" + trimOrder), after);
            }
            results.Add("PASS 32 opposite-default combinations: omitted disabled plugin/order rows, missing enabled choice rows in defaults, graphics/content preservation, core addition, personal extras disabled, real MAST dependencies, active order, exact repeat and immutable inputs");

            // Defaults from mask 0 have Ordinator, combat and Experience off, while mask 7 turns
            // all three on, so each targeted plugin is ON in before0.
            string[] defaults = Future(OmitDisabled(Fixture(0), true));
            string[] before0 = OmitDisabled(Fixture(7), true);
            string[] targetedPlugins = { "Ordinator - Perks of Skyrim.esp", "Experience.esl", "IxleZo - Ordinator Cult Combat.esp", CombatChoices.Plugins[0] };
            foreach (string plugin in targetedPlugins)
            {
                string[] broken = (string[])before0.Clone();
                // Removing the active row of an enabled choice's plugin must be rejected, not
                // filled in.
                broken[1] = Join(Rows(broken[1]).Where(s => !s.Equals("*" + plugin, StringComparison.OrdinalIgnoreCase)));
                Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, broken), "missing ON plugin " + plugin);
            }
            foreach (string plugin in new[] { "Apothecary.esp", "Thaumaturgy.esp", "Smithing Perks Overhaul SE.esp" })
            {
                string[] broken = (string[])before0.Clone();
                // With bit 1 set these overhaul mods are disabled, so activating their plugins
                // contradicts the mod list.
                broken[1] += "*" + plugin + "\r\n";
                Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, broken), "explicit ON plugin for OFF mod " + plugin);
            }
            string[] standalone = (string[])before0.Clone();
            // Dropping the Ordinator mod row while activating Apothecary.esp leaves the alchemy
            // choice inconsistent on its own.
            standalone[0] = Join(Rows(standalone[0]).Where(s => s.Substring(1) != "Ordinator 9.35.0"));
            standalone[1] += "*Apothecary.esp\r\n";
            Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, standalone), "standalone contradictory alchemy choice");

            string[] mcm = (string[])before0.Clone();
            // Experience is on in mask 7, so disabling its MCM creates a mismatch.
            mcm[0] = mcm[0].Replace("+Experience - MCM", "-Experience - MCM");
            Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, mcm), "conflicting Experience MCM");

            string[] duplicate = (string[])before0.Clone();
            // This row differs from an existing one only by case, so it must count as a duplicate.
            duplicate[1] += "*experience.esl\r\n";
            Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, duplicate), "duplicate plugin with different case");
            duplicate = (string[])before0.Clone(); duplicate[0] += "+experience\r\n";
            Reject(() => LegacyStandardProfile.UpdateOfficialLists(defaults, duplicate), "duplicate mod with different case");
            results.Add("PASS fail-closed missing ON members, explicit ON with OFF mod, partial choice contradiction, MCM mismatch and case-insensitive duplicates");

            string[] o = OmitDisabled(Fixture(0), true);
            // Removes every trace of Experience from the old profile so the merge meets a choice
            // with no old state; the mask 4 defaults enable it, and the result must keep that.
            o[0] = Join(Rows(o[0]).Where(s => s.Substring(1) != "Experience" && s.Substring(1) != "Experience - MCM"));
            o[1] = Join(Rows(o[1]).Where(s => !s.TrimStart('*').Equals("Experience.esl", StringComparison.OrdinalIgnoreCase)));
            o[2] = Join(Rows(o[2]).Where(s => !s.Equals("Experience.esl", StringComparison.OrdinalIgnoreCase)));
            string[] j = Future(OmitDisabled(Fixture(4), true));
            string[] q = LegacyStandardProfile.UpdateOfficialLists(j, o);
            Check(Active(q[1], "Experience.esl") && Active(q[1], "NewCore.esp"), "Unknown new choice lost defaults");

            string[] r = OmitDisabled(Fixture(7), true);
            // Lowercasing every row checks that names are matched case-insensitively.
            r[0] = r[0].ToLowerInvariant(); r[1] = r[1].ToLowerInvariant(); r[2] = r[2].ToLowerInvariant();
            string[] l = LegacyStandardProfile.UpdateOfficialLists(defaults, r);
            SameChoices(r, l); ValidateHeaders(Path.Combine(directory, "case-insensitive"), l);
            results.Add("PASS unknown new Experience choice retains defaults and known choices survive case-insensitive old rows");
            results.Add("ALL PASS");
        }
        catch (Exception e) { results.Add("FAIL " + e); throw; }
        finally { File.WriteAllLines(Path.Combine(directory, "official-profile-choice-results.txt"), results, new UTF8Encoding(true)); }
    }

    /// <summary>
    /// Star-prefixed rows are active plugins and plus-prefixed rows are enabled mods; the name
    /// helpers strip that one-character prefix.
    /// </summary>
    static bool IsActiveRow(string s) { return s.StartsWith("*"); }
    static string RowName(string s) { return s.Substring(1); }
    static bool IsActivePluginRow(string s) { return s.StartsWith("*"); }
    static bool IsEnabledModRow(string s) { return s.StartsWith("+"); }
    static bool IsEnabledPluginRow(string s) { return s.StartsWith("*"); }
    static string PluginName(string s) { return s.Substring(1); }
}
