using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps the 2.2 character presets available: the package row is added once to every managed hero
/// whose mod list has no row for it. An explicit "+" or "-" row is the player's choice and is never
/// changed.
/// </summary>
internal static class LegacyPresetCompatibility {
    internal const string Mod = "VELRELIX - Legacy 2.2 Character Presets";
    internal const string Anchor = "VELRELIX - Anita and Misti Presets";
    const string Folder = "MO2/mods/" + Mod;
    /// <summary>
    /// The 13 shipped files as { path below Folder, size, SHA-256 }. Available is true only when all
    /// 13 are listed and the folder holds exactly them; otherwise nothing is activated.
    /// </summary>
    static readonly string[][] Pins = new string[0][];
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    static Regex Row { get { return new Regex("(?im)^[+-]" + Regex.Escape(Mod) + @"(?=\r?$)"); } }
    static string Body(string text) { return text.StartsWith("\uFEFF", StringComparison.Ordinal) ? text.Substring(1) : text; }

    /// <summary>
    /// True only when the folder holds exactly the pinned files with their sizes and hashes.
    /// </summary>
    internal static bool Available(string root) {
        string dir = At(root, Folder);
        if (Pins.Length != 13 || !Directory.Exists(dir)) return false;
        string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        if (files.Length != Pins.Length) return false;
        foreach (string[] pin in Pins) {
            string path = At(root, Folder + "/" + pin[0]);
            if (!File.Exists(path) || new FileInfo(path).Length.ToString() != pin[1] || DistributionProtocol.FileHash(path) != pin[2]) return false;
        }
        return true;
    }

    /// <summary>
    /// Removes every row of the package, with its line break; a leading BOM stays in place.
    /// </summary>
    internal static string Strip(string text) {
        string body = Body(text);
        return text.Substring(0, text.Length - body.Length) + Regex.Replace(body, "(?im)^[+-]" + Regex.Escape(Mod) + @"(?:\r?\n|\r?\z)", "");
    }

    /// <summary>
    /// The row goes directly above the Anita and Misti presets, or above the first mod when that
    /// anchor is missing (the top of modlist.txt is the highest priority). The file's own line
    /// ending is used.
    /// </summary>
    static string Insert(string text) {
        string bom = text.Substring(0, text.Length - Body(text).Length), body = Body(text);
        string nl = body.Contains("\r\n") ? "\r\n" : "\n";
        Match at = Regex.Match(body, "(?im)^[+-]" + Regex.Escape(Anchor) + @"(?=\r?$)");
        if (!at.Success) at = Regex.Match(body, "(?m)^[+-]");
        if (at.Success) return bom + body.Insert(at.Index, "+" + Mod + nl);
        return bom + body + (body.Length > 0 && !body.EndsWith("\n", StringComparison.Ordinal) ? nl : "") + "+" + Mod + nl;
    }

    static bool Eligible(string root, string profile) {
        try { return CollectionFixes.Managed(root, profile); } catch (IOException) { return false; }
    }

    /// <summary>
    /// One call covers every managed, non-diagnostic hero, not only the given profile. Pending
    /// changes are built on: their Before stays the on-disk original.
    /// </summary>
    internal static FileChange[] PlanProfile(string root, string profile, IEnumerable<FileChange> pending) {
        var result = new List<FileChange>();
        string profiles = At(root, "MO2/profiles");
        if (!Available(root) || !Directory.Exists(profiles)) return result.ToArray();
        Dictionary<string, FileChange> planned = (pending ?? new FileChange[0]).ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
        foreach (string name in Directory.GetDirectories(profiles).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) {
            if (!Eligible(root, name)) continue;
            string path = "MO2/profiles/" + name + "/modlist.txt";
            FileChange previous;
            byte[] before = planned.TryGetValue(path, out previous) ? previous.Before : FileTransaction.Read(At(root, path));
            byte[] input = previous != null ? previous.After : before;
            if (input == null || input.Length > 1048576) continue;
            string text;
            try { text = Utf8.GetString(input); } catch (DecoderFallbackException e) { throw new IOException("Не удалось прочитать UTF-8 список модов героя: " + name, e); }
            if (Row.IsMatch(Body(text))) continue;
            result.Add(new FileChange(path, before, Utf8.GetBytes(Insert(text))));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Accepts only the addition of one enabled row to a managed hero's mod list that had no row for
    /// the package. Turning an explicit "-" into "+" is refused.
    /// </summary>
    internal static bool AllowedProfileChange(string root, string path, byte[] before, byte[] after) {
        string[] parts = path.Split('/');
        if (parts.Length != 4 || parts[0] != "MO2" || parts[1] != "profiles" || parts[3] != "modlist.txt" || before == null || after == null || !Eligible(root, parts[2])) return false;
        string b, a;
        try { b = Utf8.GetString(before); a = Utf8.GetString(after); } catch (DecoderFallbackException) { return false; }
        MatchCollection rows = Row.Matches(Body(a));
        return !Row.IsMatch(Body(b)) && rows.Count == 1 && rows[0].Value.StartsWith("+", StringComparison.Ordinal)
            && Strip(a).TrimEnd('\r', '\n') == b.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// At commit time: true when the profile's changes add the package row and the payload and the
    /// hero are still eligible, false when they do not add it. A changed payload or hero throws.
    /// </summary>
    internal static bool VerifyPending(string root, string profile, FileChange[] changes) {
        FileChange modlist = changes.SingleOrDefault(c => c.Path.Equals("MO2/profiles/" + profile + "/modlist.txt", StringComparison.OrdinalIgnoreCase));
        if (modlist == null || modlist.After == null) return false;
        string b, a;
        try { b = modlist.Before == null ? "" : Utf8.GetString(modlist.Before); a = Utf8.GetString(modlist.After); }
        catch (DecoderFallbackException e) { throw new IOException("Не удалось прочитать UTF-8 список модов героя: " + profile, e); }
        if (Row.IsMatch(Body(b)) || !Row.Matches(Body(a)).Cast<Match>().Any(m => m.Value.StartsWith("+", StringComparison.Ordinal))) return false;
        if (!Eligible(root, profile)) throw new IOException("Изменилось описание героя. Повтори действие.");
        if (!Available(root)) throw new IOException("Файлы пресетов 2.2 изменились перед записью. Выполни проверку файлов сборки.");
        return true;
    }
}
