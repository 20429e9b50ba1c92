/*
 * Keeps a compatibility patch plugin in step with its two parent plugins inside a mod-manager
 * profile. Plan works only on the text of the modlist, plugins and load-order files. It switches
 * the patch's mod entry and plugin on only when both parents are active and can be found on disk,
 * and moves the patch to the end of both plugin lists. Provider resolves which folder supplies a
 * plugin. Synchronize reads the profile files, plans, validates and passes the resulting bytes to
 * FileTransaction.Commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class CombatCompatibility
{
    public const string Mod = "IxleZo - Ordinator Cult Combat Compatibility";
    public const string Patch = "IxleZo - Ordinator Cult Combat.esp";
    public const string Ordinator = "Ordinator - Perks of Skyrim.esp";
    public const string Cult = "CultCombat.esp";

    private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Normalises CRLF to LF and drops a leading BOM before splitting. A trailing newline leaves an
    /// empty last element, which the modlist join in Plan turns back into a final line break.
    /// </summary>
    private static List<string> Lines(string text) { return text.Replace("\r\n", "\n").TrimStart('\uFEFF').Split('\n').ToList(); }
    private static bool Enabled(string text, string plugin) { return Lines(text).Any(l => Same(l.Trim(), "*" + plugin)); }

    /// <summary>
    /// Searches Data, then each '+' mod from the bottom of the modlist up, then overwrite, and
    /// keeps the last hit. So overwrite beats every mod, and a mod listed higher beats one listed
    /// lower. Returns null when no searched folder has the plugin, and '-' mods are never searched.
    /// </summary>
    private static string Provider(string root, string modlist, string plugin)
    {
        string provider = null;
        IEnumerable<string> roots = new[] { FileTransaction.Within(root, "Data") }
            .Concat(Lines(modlist).Select(l => l.Trim()).Where(l => l.StartsWith("+")).Reverse().Select(l => FileTransaction.Within(root, "MO2/mods/" + l.Substring(1))))
            .Concat(new[] { FileTransaction.Within(root, "MO2/overwrite") });
        foreach (string candidateRoot in roots)
        {
            string path = Path.Combine(candidateRoot, plugin);
            if (File.Exists(path)) provider = path;
        }
        return provider;
    }

    /// <summary>
    /// Mutates the given list by dropping trailing blank lines, then appends value and returns
    /// CRLF-joined text ending in CRLF.
    /// </summary>
    private static string EndWith(List<string> lines, string value)
    {
        while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
        lines.Add(value);
        return String.Join("\r\n", lines) + "\r\n";
    }

    public static string[] Plan(string root, string modlist, string plugins, string order)
    {
        bool providers = Enabled(plugins, Ordinator) && Enabled(plugins, Cult) && Provider(root, modlist, Ordinator) != null && Provider(root, modlist, Cult) != null;
        string patch = FileTransaction.Within(root, "MO2/mods/" + Mod + "/" + Patch);
        bool hasPatch = File.Exists(patch);
        if (providers && !hasPatch) throw new IOException("Для Ordinator и Cult Combat нужен патч совместимости. Восстанови мод «" + Mod + "».");

        var ml = Lines(modlist);
        string[] installed = ml.Where(l => l.Length > 0 && (l[0] == '+' || l[0] == '-') && Same(l.Substring(1), Mod)).ToArray();
        // Two entries are refused rather than merged, even when one is '+' and the other '-'.
        if (installed.Length > 1) throw new IOException("Повтор мода совместимости в профиле.");
        if (hasPatch || installed.Length > 0)
        {
            ml.RemoveAll(l => l.Length > 0 && (l[0] == '+' || l[0] == '-') && Same(l.Substring(1), Mod));
            // Inserting after the leading comment and blank lines puts the patch mod at the top,
            // which Provider treats as the highest-priority mod. For example, "#
            // profile\r\n-Ord\r\n-Cult\r\n" gains the patch entry as its second line.
            int i = 0; while (i < ml.Count && (ml[i].StartsWith("#") || ml[i].Length == 0)) i++;
            ml.Insert(i, (providers ? "+" : "-") + Mod);
            modlist = String.Join("\r\n", ml);
        }

        var pl = Lines(plugins); var ord = Lines(order);
        bool known = pl.Any(l => Same(l.Trim().TrimStart('*'), Patch)) || ord.Any(l => Same(l.Trim(), Patch));
        if (hasPatch || installed.Length > 0 || known)
        {
            pl.RemoveAll(l => Same(l.Trim().TrimStart('*'), Patch)); ord.RemoveAll(l => Same(l.Trim(), Patch));
            // Appending last makes the patch load after both parents. It is starred only when
            // providers holds, so the patch is left inactive once a parent is switched off.
            plugins = EndWith(pl, (providers ? "*" : "") + Patch);
            order = EndWith(ord, Patch);
        }
        // Uses the updated modlist so the patch's own mod is searched. A copy in overwrite
        // resolves to a different path and is refused.
        if (providers && !Same(Provider(root, modlist, Patch), patch)) throw new IOException("Другой файл перекрывает патч Ordinator + Cult Combat. Проверь папку overwrite в Mod Organizer.");
        return new[] { modlist, plugins, order };
    }

    public static string Synchronize(string root, string profile, Action guard)
    {
        if (guard != null) guard();
        string[] names = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }.Select(n => "MO2/profiles/" + profile + "/" + n).ToArray();
        byte[][] before = names.Select(n => File.ReadAllBytes(FileTransaction.Within(root, n))).ToArray();
        string[] text = before.Select(FileTransaction.Decode).ToArray();
        string[] plan = Plan(root, text[0], text[1], text[2]);
        Playthroughs.Validate(root, plan[0], plan[1]);
        // Unchanged files keep their original bytes. The tests expect an empty result when nothing
        // changed and a backup folder path otherwise.
        var changes = names.Select((n, i) => new FileChange(n, before[i], text[i] == plan[i] ? before[i] : FileTransaction.Bytes(plan[i])));
        return FileTransaction.Commit(root, changes, "profile", guard, null);
    }
}
