/*
 * Prepares and launches the tools with ids mo2, bethini, nemesis and bodyslide for an RFAD folder,
 * always through the "RFAD - Pelvarix pack" profile. Inspect resolves every path inside the root
 * and computes the needed config edits as before/after byte pairs in a plan, without writing
 * anything. PrepareConfig backs up and applies those edits, and rolls them back on failure. OpenAt
 * runs these steps in order under a lock: inspect, prepare, then inspect again, which must find
 * nothing left to change before the start callback gets the plan. Open supplies a callback that
 * starts the planned process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

internal static class RfadTools {
    /// <summary>
    /// Upper size, in bytes, for any tool settings file read here (4 MiB).
    /// </summary>
    private const int TextLimit = 4 * 1024 * 1024;

    private static IOException Invalid(string message) { return new IOException(message); }

    /// <summary>
    /// Joins a slash-separated relative path onto root and rejects results that do not lie strictly
    /// below root. The comparison adds a backslash to root, so root must be a full path without a
    /// trailing separator. Example: root "E:\RFAD" with "../x" gives "E:\x", which throws.
    /// </summary>
    private static string Bound(string root, string relative) {
        var value = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!value.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw Invalid("Путь инструмента выходит за папку RFAD.");
        CollectionLocations.NoLinks(value);
        return value;
    }

    private static string Quote(string value) {
        // Rejects quotes, line breaks and NUL, so the wrapped value stays one argument on a
        // command line.
        if (value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw Invalid("Недопустимые символы в пути инструмента.");
        return "\"" + value + "\"";
    }

    private static byte[] Read(string path) {
        CollectionLocations.NoLinks(path);
        if (!File.Exists(path)) throw Invalid("Не найден файл инструмента RFAD: " + path);
        if (new FileInfo(path).Length > TextLimit) throw Invalid("Настройки инструмента RFAD слишком большие.");
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Strict UTF-8: invalid bytes throw instead of becoming replacement characters. A leading BOM
    /// character is stripped, and Change adds it back when writing.
    /// </summary>
    private static string Text(byte[] data) {
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw Invalid("Не удалось прочитать кодировку настроек инструмента RFAD."); }
    }

    /// <summary>
    /// Reads the profile's modlist and keeps only lines starting with '+' (enabled) or '-'
    /// (disabled). Duplicate names are checked across both kinds, case-insensitively. Only enabled
    /// names are returned, in file order.
    /// </summary>
    private static string[] Mods(RfadLaunchPlan launch) {
        var lines = Text(Read(Bound(launch.Root, "MO2/profiles/RFAD - Pelvarix pack/modlist.txt"))).Split('\n')
            .Select(x => x.TrimEnd('\r')).Where(x => x.StartsWith("+") || x.StartsWith("-")).ToArray();
        if (lines.Select(x => x.Substring(1)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != lines.Length) throw Invalid("В профиле RFAD повторяются моды.");
        foreach (var line in lines) {
            var mod = line.Substring(1);
            // Names become folder names under MO2/mods, so empty, dot-only, trailing-dot or
            // trailing-space names and invalid file name characters are refused.
            if (mod.Length == 0 || mod == "." || mod == ".." || mod.EndsWith(".") || mod.EndsWith(" ") || mod.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw Invalid("Некорректное имя мода в профиле RFAD.");
        }
        return lines.Where(x => x[0] == '+').Select(x => x.Substring(1)).ToArray();
    }

    /// <summary>
    /// Finds which copy of a relative file is in effect by checking MO2/overwrite first, then each
    /// enabled mod in modlist order, then Data. The first existing file wins, and every candidate
    /// goes through Bound.
    /// </summary>
    private static string Effective(RfadLaunchPlan launch, string[] mods, string relative) {
        var layers = new List<string> { "MO2/overwrite/" + relative };
        layers.AddRange(mods.Select(x => "MO2/mods/" + x + "/" + relative));
        layers.Add("Data/" + relative);
        foreach (var layer in layers) {
            var path = Bound(launch.Root, layer);
            if (File.Exists(path)) return path;
        }
        throw Invalid("В активном профиле RFAD не найден " + relative + ". Открой MO2 и включи соответствующий инструмент.");
    }

    private static string IniGet(string text, string section, string key) {
        // Captures one section: from its header line up to the next line starting with '[' or the
        // end of text. Example: "[A]\nx=1\n[B]" yields "[A]\nx=1\n" for section A.
        var matches = Regex.Matches(text, @"(?ims)^[ \t]*\[" + Regex.Escape(section) + @"\][^\r\n]*\r?\n.*?(?=^[ \t]*\[|\z)");
        if (matches.Count > 1) throw Invalid("Повторяется раздел настроек инструмента RFAD.");
        if (matches.Count == 0) return null;
        // Matches the key at line start, case-insensitively, inside that section only. The value
        // is the rest of the line, trimmed.
        var values = Regex.Matches(matches[0].Value, @"(?im)^[ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*([^\r\n]*)");
        if (values.Count > 1) throw Invalid("Повторяется параметр настроек инструмента RFAD.");
        return values.Count == 0 ? null : values[0].Groups[1].Value.Trim();
    }

    /// <summary>
    /// Returns text unchanged when the key already holds the value. A missing section is appended
    /// at the end. A missing key is appended to the end of its section. An existing value is
    /// replaced while keeping whatever is left of it up to '='. The newline style follows the
    /// existing text.
    /// </summary>
    private static string IniSet(string text, string section, string key, string value) {
        var current = IniGet(text, section, key);
        if (current == value) return text;
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var match = Regex.Match(text, @"(?ims)^[ \t]*\[" + Regex.Escape(section) + @"\][^\r\n]*\r?\n.*?(?=^[ \t]*\[|\z)");
        if (!match.Success) return text + (text.EndsWith("\n") ? "" : newline) + "[" + section + "]" + newline + key + "=" + value + newline;
        var block = match.Value;
        block = current == null
            ? block + (block.EndsWith("\n") ? "" : newline) + key + "=" + value + newline
            : Regex.Replace(block, @"(?im)^([ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*)[^\r\n]*", m => m.Groups[1].Value + value);
        return text.Substring(0, match.Index) + block + text.Substring(match.Index + match.Length);
    }

    private static void Change(RfadToolPlan plan, string path, byte[] before, string after) {
        // Keeps a UTF-8 BOM only when the original bytes began with one. A change is recorded only
        // when the bytes really differ, which is what lets the second Inspect in OpenAt come back
        // empty.
        var afterBytes = new UTF8Encoding(before.Length >= 3 && before[0] == 0xEF && before[1] == 0xBB && before[2] == 0xBF).GetPreamble().Concat(Encoding.UTF8.GetBytes(after)).ToArray();
        // The stored path is relative to plan.Root with forward slashes, so PrepareConfig can pass
        // it back through Bound.
        if (!before.SequenceEqual(afterBytes)) plan.ConfigChanges.Add(new FileChange(path.Substring(plan.Root.Length + 1).Replace('\\', '/'), before, afterBytes));
    }

    private static void BethIni(RfadToolPlan plan, RfadLaunchPlan launch) {
        var profile = Text(Read(Bound(plan.Root, "MO2/profiles/RFAD - Pelvarix pack/settings.ini")));
        // The profile must use its own ini files. The next loop only checks that Skyrim.ini and
        // SkyrimPrefs.ini exist and are readable.
        if (!string.Equals(IniGet(profile, "General", "LocalSettings"), "true", StringComparison.OrdinalIgnoreCase)) throw Invalid("Включи собственные настройки профиля RFAD - Pelvarix pack в MO2 перед открытием BethINI.");
        foreach (var name in new[] { "Skyrim.ini", "SkyrimPrefs.ini" }) Read(Bound(plan.Root, "MO2/profiles/RFAD - Pelvarix pack/" + name));
        var path = Bound(plan.Root, "BethINI Standalone/BethINI.ini");
        var before = Read(path);
        var text = Text(before);
        text = IniSet(text, "General", "sGameName", "Skyrim Special Edition");
        // Directory values are written with a trailing backslash.
        text = IniSet(text, "Directories", "sGamePath", plan.Root + "\\");
        text = IniSet(text, "Directories", "sSkyrim Special EditionGameSettingsPath", launch.ProfileDirectory + "\\");
        text = IniSet(text, "Directories", "sSkyrim Special EditionModOrganizerPath", Path.Combine(plan.Root, "MO2") + "\\");
        Change(plan, path, before, text);
    }

    private static XmlNode One(XmlDocument doc, string path, bool required) {
        var nodes = doc.SelectNodes(path);
        // Zero or one match is allowed when not required. Exactly one is needed when required, and
        // several always throw.
        if (nodes.Count > 1 || (required && nodes.Count != 1)) throw Invalid("Не удалось однозначно определить настройки BodySlide: " + path);
        return nodes.Count == 0 ? null : nodes[0];
    }

    /// <summary>
    /// Moves a BodySlide path into root and returns it with a trailing backslash; blank values pass
    /// through. A relative value goes under root\Data. An absolute value under oldRoot is rebased:
    /// "D:\Old\Data\Out" with oldRoot "D:\Old" and root "E:\RFAD" becomes "E:\RFAD\Data\Out\". The
    /// result must end up inside root.
    /// </summary>
    private static string RebaseBodyPath(string value, string oldRoot, string root) {
        if (string.IsNullOrWhiteSpace(value)) return value;
        var current = value.Replace('/', '\\').TrimEnd('\\');
        if (!Path.IsPathRooted(current)) return Bound(root, "Data/" + current) + "\\";
        if (!string.IsNullOrEmpty(oldRoot)) {
            if (current.Equals(oldRoot, StringComparison.OrdinalIgnoreCase) || current.StartsWith(oldRoot + "\\", StringComparison.OrdinalIgnoreCase)) current = root + current.Substring(oldRoot.Length);
        }
        var full = Path.GetFullPath(current);
        if (!full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw Invalid("BodySlide настроен на другую папку. Открой его настройки через MO2 RFAD и выбери пути внутри RFAD.");
        CollectionLocations.NoLinks(full);
        return full + "\\";
    }

    private static void BodyConfig(RfadToolPlan plan, RfadLaunchPlan launch, string[] mods) {
        var path = Effective(launch, mods, "CalienteTools/BodySlide/Config.xml");
        var before = Read(path);
        // DTDs are prohibited and there is no resolver, so loading never fetches external content.
        // Whitespace is kept so unchanged parts serialize the same.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try {
            using (var reader = XmlReader.Create(new StringReader(Text(before)), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc.Load(reader);
        } catch (XmlException) { throw Invalid("Повреждены настройки BodySlide RFAD."); }
        var target = One(doc, "/Config/TargetGame", true); target.InnerText = "4";
        var data = One(doc, "/Config/GameDataPath", true);
        var oldRoot = data.InnerText.Replace('/', '\\').TrimEnd('\\');
        // The old install root is known only when GameDataPath ends in \Data, e.g.
        // "C:\G\RFAD\Data\" gives "C:\G\RFAD"; otherwise it is null and absolute paths are not
        // rebased.
        oldRoot = oldRoot.EndsWith("\\Data", StringComparison.OrdinalIgnoreCase) ? oldRoot.Substring(0, oldRoot.Length - 5) : null;
        data.InnerText = Bound(plan.Root, "Data") + "\\";
        var specialEditionNode = One(doc, "/Config/GameDataPaths/SkyrimSpecialEdition", true); specialEditionNode.InnerText = data.InnerText;
        foreach (var name in new[] { "OutputDataPath", "ProjectPath" }) {
            var node = One(doc, "/Config/" + name, false);
            if (node == null) continue;
            node.InnerText = RebaseBodyPath(node.InnerText, oldRoot, plan.Root);
            var value = node.InnerText.TrimEnd('\\');
            var modRoot = Path.Combine(plan.Root, "MO2", "mods") + "\\";
            // An output path inside MO2\mods must name an enabled mod; the first folder after
            // mods\ is taken as the mod name.
            if (value.StartsWith(modRoot, StringComparison.OrdinalIgnoreCase)) {
                var mod = value.Substring(modRoot.Length).Split('\\')[0];
                if (!mods.Contains(mod, StringComparer.OrdinalIgnoreCase)) throw Invalid("Папка вывода BodySlide относится к выключенному моду RFAD. Включи его в MO2.");
            }
        }
        Change(plan, path, before, doc.OuterXml);
    }

    private static void NemesisConfig(RfadToolPlan plan, RfadLaunchPlan launch, string[] mods) {
        var path = Effective(launch, mods, "Nemesis_Engine/nemesis.ini");
        var before = Read(path);
        var text = Text(before);
        var matches = Regex.Matches(text, @"(?im)^[ \t]*SkyrimDataDirectory[ \t]*=[^\r\n]*");
        if (matches.Count > 1) throw Invalid("В Nemesis повторяется путь SkyrimDataDirectory. Исправь настройки Nemesis в папке RFAD.");
        var line = "SkyrimDataDirectory=" + Bound(plan.Root, "Data") + "\\";
        // Replaces the single existing line in place, otherwise adds the line at the top using the
        // file's newline style.
        if (matches.Count == 1) text = text.Substring(0, matches[0].Index) + line + text.Substring(matches[0].Index + matches[0].Length);
        else text = line + (text.Contains("\r\n") ? "\r\n" : "\n") + text;
        Change(plan, path, before, text);
    }

    internal static RfadToolPlan Inspect(string root, string id) {
        // The id is case-insensitive, and null is treated as an unknown id.
        id = (id ?? "").ToLowerInvariant();
        if (id != "mo2" && id != "nemesis" && id != "bodyslide" && id != "bethini") throw new ArgumentException("Неизвестный инструмент RFAD.");
        var launch = RfadLaunch.Inspect(root); RfadProfile.RequireStandardLayout(launch);
        if (launch.Profile != "RFAD - Pelvarix pack") throw Invalid("Сначала подготовь профиль RFAD - Pelvarix pack запуском сборки через лаунчер.");
        // Starts as the mo2 plan: run the organizer with the profile selected. The other ids
        // overwrite or extend these fields.
        var plan = new RfadToolPlan { Id = id, Root = launch.Root, Profile = "RFAD - Pelvarix pack", FileName = launch.OrganizerPath, WorkingDirectory = Path.Combine(launch.Root, "MO2"), Arguments = "-p " + Quote("RFAD - Pelvarix pack"), Title = "Mod Organizer 2", ToolPath = launch.OrganizerPath };
        if (id == "mo2") return plan;
        if (id == "bethini") {
            plan.Title = "BethINI"; plan.ToolPath = Bound(plan.Root, "BethINI Standalone/BethINI.exe"); plan.FileName = plan.ToolPath; plan.Arguments = ""; plan.WorkingDirectory = Path.GetDirectoryName(plan.ToolPath);
            BethIni(plan, launch);
        } else {
            var mods = Mods(launch);
            plan.Title = id == "nemesis" ? "Nemesis" : "BodySlide";
            plan.ToolPath = Effective(launch, mods, id == "nemesis" ? "Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe" : "CalienteTools/BodySlide/BodySlide x64.exe");
            // Nemesis and BodySlide are started through the organizer's run command, with the
            // tool's folder as working directory, e.g. -p "RFAD - Pelvarix pack" run --cwd "dir"
            // "exe".
            plan.Arguments += " run --cwd " + Quote(Path.GetDirectoryName(plan.ToolPath)) + " " + Quote(plan.ToolPath);
            if (id == "bodyslide") BodyConfig(plan, launch, mods); else NemesisConfig(plan, launch, mods);
        }
        CollectionLocations.NoLinks(plan.ToolPath);
        // A zero-length executable counts as missing.
        if (!File.Exists(plan.ToolPath) || new FileInfo(plan.ToolPath).Length == 0) throw Invalid("Не найден инструмент RFAD: " + plan.Title);
        return plan;
    }

    private static void Write(string path, byte[] bytes) {
        CollectionLocations.NoLinks(path);
        // The new content goes to a unique sibling temp file, flushed to disk, then swapped in
        // with File.Replace. The finally block removes the temp file if the swap did not consume
        // it.
        var temp = path + ".rfad-tool-" + Guid.NewGuid().ToString("N");
        try {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            CollectionLocations.NoLinks(path); File.Replace(temp, path, null, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static void PrepareConfig(RfadToolPlan plan, Action idle) {
        // The idle callback runs before any change, and again before writing.
        if (idle != null) idle();
        if (plan.ConfigChanges.Count == 0) return;
        // Each call gets its own backup folder under .rfad-tools, named by UTC time plus a GUID so
        // names cannot collide.
        var backup = Bound(plan.Root, ".rfad-tools/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup); CollectionLocations.NoLinks(backup);
        foreach (var change in plan.ConfigChanges) {
            var source = Bound(plan.Root, change.Path);
            // Every file must still match the bytes Inspect saw. Each backup is read back and
            // verified before any target is touched.
            if (!Read(source).SequenceEqual(change.Before)) throw Invalid("Настройки инструмента изменились. Повтори открытие.");
            var copy = Bound(backup, change.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.WriteAllBytes(copy, change.Before);
            if (!File.ReadAllBytes(copy).SequenceEqual(change.Before)) throw Invalid("Не удалось сохранить резервную копию настроек инструмента.");
        }
        var applied = new List<FileChange>();
        try {
            if (idle != null) idle();
            foreach (var change in plan.ConfigChanges) {
                var destination = Bound(plan.Root, change.Path);
                // Checked again right before each write, since time has passed since the backup.
                if (!Read(destination).SequenceEqual(change.Before)) throw Invalid("Настройки инструмента изменились во время открытия.");
                Write(destination, change.After); applied.Add(change);
                if (!Read(destination).SequenceEqual(change.After)) throw Invalid("Не удалось проверить настройки инструмента RFAD.");
            }
        } catch {
            // Only files already written are restored, newest first. A file is reverted only if it
            // still holds exactly what was written, so later outside edits are kept.
            foreach (var change in applied.AsEnumerable().Reverse()) { var destination = Bound(plan.Root, change.Path); if (Read(destination).SequenceEqual(change.After)) Write(destination, change.Before); }
            throw;
        }
    }

    internal static void OpenAt(string root, string id, Action idle, Action<RfadToolPlan> start) {
        RfadProfile.EnsureAt(root, idle);
        RfadProfile.WithIdleLock(root, idle, () => {
            // The first Inspect computes the edits. The Nemesis input repair and launch
            // preparation run before those edits are applied.
            var first = Inspect(root, id);
            if (first.Id == "nemesis") RfadPelvarix.RepairNemesisInputsLocked(root, idle, null);
            RfadLaunch.PrepareAt(root, idle); PrepareConfig(first, idle);
            var plan = Inspect(root, id);
            // After applying, a fresh Inspect must find nothing left to change; otherwise the tool
            // is not started.
            if (plan.ConfigChanges.Count != 0) throw Invalid("Не удалось подготовить настройки инструмента RFAD.");
            if (idle != null) idle();
            // The start callback runs while the lock is still held.
            start(plan);
            return true;
        });
    }

    public static void Open(string root, string id) {
        CollectionLocations.EnsureSeparate("rfad", root);
        OpenAt(root, id, RfadLaunch.EnsureIdle, plan => {
            // Starts the process without the shell and disposes the handle at once, without
            // waiting. A null process is treated as a failed start.
            using (var process = Process.Start(new ProcessStartInfo(plan.FileName, plan.Arguments) { WorkingDirectory = plan.WorkingDirectory, UseShellExecute = false })) {
                if (process == null) throw Invalid("Не удалось открыть " + plan.Title + " RFAD.");
            }
        });
    }
}
