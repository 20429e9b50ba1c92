/*
 * Keeps one voice-package entry in a mod-list text and checks an installed voice package against
 * its manifest. Detect reads the current choice from the list, Plan rewrites the list for a
 * choice, and ReadPackage parses and bounds-checks the manifest JSON. Validate re-reads the
 * manifest, the Sda plugin hash, every voice file hash and overwrite conflicts. EnsureDefault
 * combines these: for a profile with Sda active and no entry, it commits a Plan(mods, 0) change
 * and passes Validate as the guard delegate. Choice 0 means an enabled ('+') entry; 1 means a
 * disabled or absent one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// Versioned original-voice package for the optional Serana Dialogue Add-On.
// The selected installed plugin name is the sole source of truth.
internal sealed class SeranaVoiceFile { public string Path; public string Hash; }
/// <summary>
/// Limits are enforced by ReadPackage, not here: Schema must be 1, there must be 1 to 10000 Files,
/// and SdaHash and each file Hash must be 64 lowercase hex characters.
/// </summary>
internal sealed class SeranaVoicePackage { public int Schema; public string Version; public string SdaHash; public SeranaVoiceFile[] Files; }
internal static class SeranaVoice
{
    public const string Id = "serana-voice";
    public const string Mod = "IxleZo - Serana Original Voice";
    public const string Sda = "Serana Dialogue Add-On SE";
    public const string OptionFile = "IxleZo/SeranaVoice";
    /// <summary>
    /// Relative to the root and ending in "/", so Package + f.Path gives each voice file's path and
    /// Manifest becomes "MO2/mods/&lt;Mod&gt;/serana-voice.json".
    /// </summary>
    public const string Package = "MO2/mods/" + Mod + "/";
    public const string Manifest = Package + Id + ".json";

    // Serana's optional mod remains a profile-local, validated change.
    public static ModOption Option()
    {
        // The two labels are choices 0 and 1, the same indexes Detect returns and Plan accepts;
        // both value maps are empty.
        return new ModOption(Id, "Диалоги", "Озвучка Сераны",
            "Для этого прохождения. По умолчанию: оригинальный русский голос в исходных репликах Skyrim. Новые и переписанные диалоги SDA сохраняют свою озвучку. Применяется после перезапуска игры.",
            OptionFile, Sda,
            new[] { "Оригинальный голос Skyrim", "Частичная русификация" },
            new[] { new Dictionary<string, string>(), new Dictionary<string, string>() });
    }
    /// <summary>
    /// The text after the marker must equal Mod exactly, ignoring case, so a leading '*', trailing
    /// spaces or a leftover '\r' means no match; callers convert CRLF to LF before testing lines.
    /// </summary>
    static bool IsEntry(string line) { return line.Length > 1 && (line[0] == '+' || line[0] == '-') && line.Substring(1).Equals(Mod, StringComparison.OrdinalIgnoreCase); }

    public static int Detect(string mods)
    {
        // Duplicates throw instead of picking one. Only a single '+' entry gives 0; "-Mod" or no
        // entry gives 1, so an empty list reads as 1.
        var entries = mods.Replace("\r\n", "\n").Split('\n').Where(IsEntry).ToArray();
        if (entries.Length > 1) throw new IOException("Озвучка Сераны повторяется в списке модов.");
        return entries.Length > 0 && entries[0][0] == '+' ? 0 : 1;
    }

    public static string Plan(string mods, int choice)
    {
        if (choice < 0 || choice > 1) throw new InvalidDataException("Неизвестный вариант озвучки Сераны.");
        // Called only for its duplicate check; its result is discarded.
        Detect(mods);
        var lines = mods.Replace("\r\n", "\n").Split('\n').ToList();
        int entry = lines.FindIndex(IsEntry);
        // Disabling an existing entry rewrites it in place, so its position in the list is kept.
        if (choice == 1 && entry >= 0) { lines[entry] = "-" + Mod; return String.Join(mods.Contains("\r\n") ? "\r\n" : "\n", lines); }
        if (entry >= 0) lines.RemoveAt(entry);
        // The new entry goes before the first '+' or '-' line, after any header comments. For
        // example, "# Personal order\r\n+Sda\r\n-User Disabled\r\n" with choice 0 gets "+Mod" at
        // index 1, between the comment and "+Sda".
        int first = lines.FindIndex(l => l.StartsWith("+") || l.StartsWith("-"));
        lines.Insert(first < 0 ? 0 : first, (choice == 0 ? "+" : "-") + Mod);
        // If the input had any CRLF, the lines are joined with CRLF. The empty element after the
        // final newline keeps the trailing line break.
        return String.Join(mods.Contains("\r\n") ? "\r\n" : "\n", lines);
    }

    public static SeranaVoicePackage ReadPackage(byte[] bytes)
    {
        // Null means the manifest file was not found, which is reported as an I/O problem, not as
        // corrupt data.
        if (bytes == null) throw new IOException("Пакет оригинальной озвучки Сераны ещё не установлен. Обнови сборку.");
        SeranaVoicePackage p;
        try { p = FileTransaction.Json.Deserialize<SeranaVoicePackage>(FileTransaction.Decode(bytes)); }
        catch (ArgumentException ex) { throw new InvalidDataException("Повреждено описание озвучки Сераны.", ex); }
        catch (InvalidOperationException ex) { throw new InvalidDataException("Повреждено описание озвучки Сераны.", ex); }
        // A null result, wrong schema, empty version, missing, empty or oversized file list, or
        // malformed SdaHash is rejected as corrupt.
        if (p == null || p.Schema != 1 || String.IsNullOrWhiteSpace(p.Version) || p.Files == null || p.Files.Length == 0 || p.Files.Length > 10000 || !Hash(p.SdaHash)) throw new InvalidDataException("Повреждено описание озвучки Сераны.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in p.Files)
        {
            // Paths must use forward slashes, contain no "..", sit in one of the two allowed voice
            // folders and use lowercase names ending in .fuz or .lip. \z rejects a trailing
            // newline that $ would accept, and seen rejects duplicates that differ only in case.
            if (f == null || f.Path == null || f.Path.Contains("..") || f.Path.Contains("\\") || !Regex.IsMatch(f.Path, @"^sound/voice/(dawnguard\.esm|seranadialogaddon\.esp)/dlc1seranavoice/[a-z0-9_]+\.(fuz|lip)\z") || !Hash(f.Hash) || !seen.Add(f.Path)) throw new InvalidDataException("Недопустимый файл в пакете озвучки Сераны.");
        }
        return p;
    }
    /// <summary>
    /// Only lowercase hex passes, so an uppercase digest fails the check.
    /// </summary>
    static bool Hash(string h) { return h != null && Regex.IsMatch(h, @"^[a-f0-9]{64}\z"); }

    public static void Validate(string root, string mods, int choice, byte[] expected)
    {
        if (choice < 0 || choice > 1) throw new InvalidDataException("Неизвестный вариант озвучки Сераны.");
        // The caller's manifest bytes must still match the file on disk; otherwise the package
        // changed after the settings were loaded.
        if (!FileTransaction.Equal(expected, FileTransaction.Read(FileTransaction.Within(root, Manifest)))) throw new IOException("Пакет озвучки изменился. Открой настройки заново.");
        var p = ReadPackage(expected);
        if (!SettingsStore.Active(mods, Sda)) throw new IOException("Serana Dialogue Add-On выключен в этом прохождении.");
        // The disabled choice needs no package files, so the checks below apply only to choice 0.
        if (choice == 1) return;
        string live = ModSettings.ResolveOptional(root, mods, "SeranaDialogAddon.esp");
        // The resolved Sda plugin must hash to the value the package was built for. If the plugin
        // cannot be resolved, this fails the same way.
        if (live == null || DistributionProtocol.FileHash(FileTransaction.Within(root, live)) != p.SdaHash) throw new IOException("Версия SDA изменилась. Для оригинальной озвучки нужен совместимый пакет.");
        foreach (var f in p.Files)
        {
            if (DistributionProtocol.FileHash(FileTransaction.Within(root, Package + f.Path)) != f.Hash) throw new IOException("Повреждён файл озвучки Сераны. Проверь файлы сборки: " + f.Path);
            // A file at the same relative path in the overwrite folder would conflict with the
            // packaged voice, so it blocks the change.
            if (File.Exists(FileTransaction.Within(root, "MO2/overwrite/" + f.Path))) throw new IOException("В MO2/overwrite есть другая озвучка Сераны. Убери конфликт перед выбором оригинального голоса.");
        }
    }

    // Existing personal choices are preserved verbatim. A profile with SDA
    // active and no voice entry becomes original.
    public static void EnsureDefault(string root, string profile, Action guard)
    {
        string rel = "MO2/profiles/" + profile + "/modlist.txt";
        byte[] raw = FileTransaction.Read(FileTransaction.Within(root, rel));
        // A profile with no mod list is left alone.
        if (raw == null) return; string mods = FileTransaction.Decode(raw);
        // Any existing '+' or '-' entry is a personal choice and is left as written; the default
        // is added only when Sda is active.
        if (!SettingsStore.Active(mods, Sda) || mods.Replace("\r\n", "\n").Split('\n').Any(IsEntry)) return;
        var package = FileTransaction.Read(FileTransaction.Within(root, Manifest)); if (package == null) return;
        var change = new FileChange(rel, raw, FileTransaction.Bytes(Plan(mods, 0)));
        // The guard runs the caller's check first, then Validate for choice 0 against the manifest
        // bytes read above.
        FileTransaction.Commit(root, new FileChange[] { change }, "profile", delegate { if (guard != null) guard(); Validate(root, mods, 0, package); }, profile);
    }
}

internal static class SeranaVoiceTests
{
    static int checks;
    static void Check(bool value, string message) { checks++; if (!value) throw new Exception(message); }

    public static int Run(string directory)
    {
        checks = 0; Directory.CreateDirectory(directory);
        // The selector must not be listed among the registered options, by Id or by file.
        Check(!ModSettings.Options.Any(o => o.Id == SeranaVoice.Id || o.File == SeranaVoice.OptionFile), "Retired voice selector exposed");
        string user = "# Personal order\r\n+Serana Dialogue Add-On SE\r\n-User Disabled\r\n";
        string officialMo = "*Skyrim.esm\r\n*SeranaDialogAddon.esp\r\n";
        string officialAscii = "Skyrim.esm\r\nSeranaDialogAddon.esp\r\n";
        string[] before = new[] { user, officialMo, officialAscii };
        // current holds the user list after choice 0 has already been applied, next to two plugin
        // lists that Plan never touches.
        string[] current = new[] { SeranaVoice.Plan(user, 0), officialMo, officialAscii };
        foreach (int choice in new[] { 0, 1 })
        {
            var after = new[] { SeranaVoice.Plan(user, choice), officialMo, officialAscii };
            // Both the untouched list and the choice-0 list must count as the same official
            // profile as the list for each choice.
            Check(LegacyStandardProfile.OfficialLists(before, after) && LegacyStandardProfile.OfficialLists(current, after), "Historical choice changed managed identity");
            var updated = LegacyStandardProfile.UpdateOfficialLists(current, after);
            // After the update, the first list must carry the loop's choice and the two plugin
            // lists must be unchanged.
            Check(SeranaVoice.Detect(updated[0]) == choice && updated[1] == officialMo && updated[2] == officialAscii, "Historical profile or plugins changed");
        }
        File.WriteAllText(Path.Combine(directory, "serana-voice-tests.txt"), "PASS " + checks + " checks; retired UI and historical profile identity compatibility.");
        return checks;
    }
}
