/*
 * Reads and rewrites an INI text so it names the expected game, points its game path at a given
 * root folder and holds exactly one launch entry for the loader in that root. A second class
 * writes that root's data and output folders into another tool's JSON settings file. The INI
 * helpers Part, Get and Set work on the raw text with regular expressions, so untouched lines,
 * ordering and line-ending style survive. Any repeated section or key, or an out-of-range count or
 * index, aborts with an IOException instead of a guess. Ensure builds its result through
 * successive Set calls and then runs Validate on it, so any string it returns has passed the same
 * checks Validate applies alone.
 */
using System.Linq;

internal static class OrganizerLaunchConfig
{
    /// <summary>
    /// Entries in this section are keys such as "3\title", where the number before the backslash is
    /// the entry index.
    /// </summary>
    private const string Section = "customExecutables";

    /// <summary>
    /// Shared error for input that cannot be read one way only: null or oversized text, repeated
    /// sections or keys, bad size or index values, or more than one loader entry.
    /// </summary>
    private static System.IO.IOException Ambiguous()
    {
        return new System.IO.IOException(
            "В ModOrganizer.ini повторяются или повреждены настройки запуска. "
            + "Сохрани сведения для автора. Исходный файл не изменён; можно выбрать новую папку и "
            + "использовать старую только как источник файлов.");
    }

    /// <summary>
    /// Returns the match running from a section header up to the next line that starts with "[" or
    /// to the end of text, or null when the header is absent. Singleline mode lets the lazy ".*?"
    /// cross lines, and the lookahead stops it at the next header. IgnoreCase makes [general] and
    /// [General] the same section, so having both counts as a duplicate. Text over 4 MiB is refused
    /// before any regex runs.
    /// </summary>
    private static System.Text.RegularExpressions.Match Part(string text, string section)
    {
        if (text == null || text.Length > 4 * 1024 * 1024)
        {
            throw Ambiguous();
        }
        var matches = System.Text.RegularExpressions.Regex.Matches(text,
            @"(?ims)^[ \t]*\[" + System.Text.RegularExpressions.Regex.Escape(section)
                + @"\][^\r\n]*(?:\r?\n|\z).*?(?=^[ \t]*\[|\z)");
        if (matches.Count > 1)
        {
            throw Ambiguous();
        }
        return matches.Count == 0 ? null : matches[0];
    }

    /// <summary>
    /// Returns the trimmed text after "=" for a key at line start inside the section, or null when
    /// the section or key is missing. Only spaces or tabs may sit between key and "=", so key
    /// "size" does not match a line "sizeX=1".
    /// </summary>
    private static string Get(string text, string section, string key)
    {
        var part = Part(text, section);
        if (part == null)
        {
            return null;
        }
        var matches = System.Text.RegularExpressions.Regex.Matches(part.Value,
            @"(?im)^[ \t]*" + System.Text.RegularExpressions.Regex.Escape(key)
                + @"[ \t]*=[ \t]*([^\r\n]*)");
        if (matches.Count > 1)
        {
            throw Ambiguous();
        }
        return matches.Count == 0 ? null : matches[0].Groups[1].Value.Trim();
    }

    /// <summary>
    /// Returns the same string when the trimmed current value already equals value; otherwise one
    /// of three edits follows. A missing section is appended at the end. A missing key is added as
    /// the last line of the section body. An existing key keeps its indentation and spacing around
    /// "=" and only the text after it changes. Line endings follow CRLF if the text contains any,
    /// else LF.
    /// </summary>
    private static string Set(string text, string section, string key, string value)
    {
        var old = Get(text, section, key);
        if (old == value)
        {
            return text;
        }
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var part = Part(text, section);
        if (part == null)
        {
            // Example: "a=1" with no trailing newline becomes "a=1\n[General]\ngamePath=X\n".
            return text + (text.Length == 0 || text.EndsWith("\n") ? "" : nl)
                + "[" + section + "]" + nl + key + "=" + value + nl;
        }
        var replacement = part.Value;
        if (old == null)
        {
            // The section body ends just before the next header, so the new line lands directly
            // above that header, after any blank lines.
            replacement += (replacement.EndsWith("\n") ? "" : nl) + key + "=" + value + nl;
        }
        else
        {
            // A lambda is used instead of a replacement pattern so "$" and backslashes in value
            // are inserted literally, which matters for paths with doubled backslashes.
            replacement = System.Text.RegularExpressions.Regex.Replace(
                replacement,
                @"(?im)^([ \t]*" + System.Text.RegularExpressions.Regex.Escape(key) + @"[ \t]*=[ \t]*)[^\r\n]*",
                m => m.Groups[1].Value + value);
        }
        return text.Substring(0, part.Index) + replacement
            + text.Substring(part.Index + part.Length);
    }

    private static string Value(string value)
    {
        value = (value ?? "").Trim();
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
        {
            value = value.Substring(1, value.Length - 2);
        }
        if (value.StartsWith("@ByteArray(") && value.EndsWith(")"))
        {
            value = value.Substring(11, value.Length - 12);
        }
        return value;
    }

    private static string PathValue(string value)
    {
        return PortableTools.Normal(Value(value));
    }

    private static string QtPath(string value)
    {
        // Qt's INI format splits an unquoted string at commas and semicolons,
        // changing the launch path silently. Quote only filesystem paths that
        // cannot otherwise survive this format; readers unquote before use.
        return value.IndexOfAny(new[] { ',', ';' }) < 0 ? value : "\"" + value + "\"";
    }

    /// <summary>
    /// Throws when gamePath or the General section is repeated.
    /// </summary>
    internal static string GamePath(string ini)
    {
        return PathValue(Get(ini, "General", "gamePath"));
    }

    internal static bool HasSelection(string ini)
    {
        // Repeated keys throw rather than count as no selection.
        return !string.IsNullOrEmpty(Value(Get(ini, "General", "selected_profile")));
    }

    internal static string SelectProfile(string ini, string name)
    {
        if (!DistributionProfiles.ValidName(name))
        {
            throw new System.IO.IOException("Неверное имя профиля.");
        }
        // Each UTF-8 byte becomes a lowercase two-digit hex escape, so "Ab" gives
        // "@ByteArray(\x41\x62)".
        var encoded = string.Concat(System.Text.Encoding.UTF8.GetBytes(name)
            .Select(b => "\\x" + b.ToString("x2")));
        return Set(ini, "General", "selected_profile", "@ByteArray(" + encoded + ")");
    }

    /// <summary>
    /// Groups numbered "N\field=value" lines of the section by N, with field names ignoring case
    /// and values trimmed but not unwrapped. The declared size comes back through the out parameter
    /// and is 0 when absent. It must parse to 0 through 1024, even when the section is missing.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int,
        System.Collections.Generic.Dictionary<string, string>> Entries(string text, out int size)
    {
        var entries = new System.Collections.Generic.Dictionary<int,
            System.Collections.Generic.Dictionary<string, string>>();
        var part = Part(text, Section);
        size = 0;
        var sizeText = Get(text, Section, "size");
        if (sizeText != null && (!int.TryParse(Value(sizeText), out size) || size < 0
            || size > 1024))
        {
            throw Ambiguous();
        }
        if (part == null)
        {
            return entries;
        }
        // The unnumbered "size" key does not match this pattern. The field name is taken lazily up
        // to the first "=".
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(part.Value,
            @"(?m)^[ \t]*(\d+)\\([^=\r\n]+?)[ \t]*=[ \t]*([^\r\n]*)"))
        {
            int id;
            // Ids outside 1 through 1024, or digit runs too long for an int, throw.
            if (!int.TryParse(match.Groups[1].Value, out id) || id < 1 || id > 1024)
            {
                throw Ambiguous();
            }
            System.Collections.Generic.Dictionary<string, string> fields;
            if (!entries.TryGetValue(id, out fields))
            {
                fields = new System.Collections.Generic.Dictionary<string, string>(
                    System.StringComparer.OrdinalIgnoreCase);
                entries.Add(id, fields);
            }
            var field = match.Groups[2].Value.Trim();
            // The same field twice in one entry, for example "2\title" and "2\TITLE", is
            // ambiguous.
            if (fields.ContainsKey(field))
            {
                throw Ambiguous();
            }
            fields.Add(field, match.Groups[3].Value.Trim());
        }
        return entries;
    }

    private static string Field(System.Collections.Generic.Dictionary<string, string> entry, string field)
    {
        string value;
        return entry.TryGetValue(field, out value) ? value : null;
    }

    /// <summary>
    /// Title matching ignores case. Dictionary order is not relied on, because callers use only the
    /// count and the sole element.
    /// </summary>
    private static int[] Skse(System.Collections.Generic.Dictionary<int,
        System.Collections.Generic.Dictionary<string, string>> entries)
    {
        return entries.Where(e => Value(Field(e.Value, "title")).Equals("SKSE",
            System.StringComparison.OrdinalIgnoreCase)).Select(e => e.Key).ToArray();
    }

    internal static string Ensure(string ini, string root)
    {
        // Trailing separators are removed so the root matches the written paths and the binary
        // path built below.
        root = System.IO.Path.GetFullPath(root).TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var game = Get(ini, "General", "gameName");
        // Called only for its checks, so a repeated gamePath throws before anything is changed.
        GamePath(ini);
        int declaredSize;
        var entries = Entries(ini, out declaredSize);
        var skse = Skse(entries);
        if (skse.Length > 1)
        {
            throw Ambiguous();
        }
        // Another game name refuses the whole edit; a missing name is filled in below.
        if (game != null && !Value(game).Equals("Skyrim Special Edition",
            System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.IO.IOException(
                "В ModOrganizer.ini выбрана другая игра. Выбери новую папку для VELRELIX, "
                + "а старую укажи как источник файлов; её настройки сохранятся.");
        }
        var result = ini;
        if (game == null)
        {
            result = Set(result, "General", "gameName", "Skyrim Special Edition");
        }
        if (!GamePath(result).Equals(PortableTools.Normal(root),
            System.StringComparison.OrdinalIgnoreCase))
        {
            // Backslashes are doubled inside the wrapper, so C:\G\R is written as
            // @ByteArray(C:\\G\\R).
            result = Set(result, "General", "gamePath",
                "@ByteArray(" + root.Replace("\\", "\\\\") + ")");
        }
        // An existing loader entry is reused; otherwise the next free index goes past both the
        // size and the highest id. Example: ids 1, 2 and 5 with size=3 give max(3,5)+1 = 6.
        var index = skse.Length == 1 ? skse[0]
            : System.Math.Max(declaredSize, entries.Count == 0 ? 0 : entries.Keys.Max()) + 1;
        // Reached when the size or an id is already 1024.
        if (index > 1024)
        {
            throw Ambiguous();
        }
        var p = index + @"\";
        // Only a new entry gets defaults, so other fields of an existing entry stay as the user
        // left them.
        if (skse.Length == 0)
        {
            // Use MO2's normalized defaults for a newly created entry, not
            // null or placeholder values. The required fields below remain
            // authoritative for their exact target values.
            foreach (var field in new[]
                { new[] { "arguments", "" }, new[] { "hide", "false" },
                  new[] { "ownicon", "true" }, new[] { "steamAppID", "" },
                  new[] { "toolbar", "false" } })
            {
                result = Set(result, Section, p + field[0], field[1]);
            }
        }
        var binary = PortableTools.Normal(System.IO.Path.Combine(root, "skse64_loader.exe"));
        var workingDirectory = PortableTools.Normal(root);
        // Compared with exact case, while Skse matched ignoring case, so a title "skse" is
        // rewritten to the exact form.
        if (Value(Get(result, Section, p + "title")) != "SKSE")
        {
            result = Set(result, Section, p + "title", "SKSE");
        }
        if (!PathValue(Get(result, Section, p + "binary"))
            .Equals(binary, System.StringComparison.OrdinalIgnoreCase))
        {
            result = Set(result, Section, p + "binary", QtPath(binary));
        }
        if (!PathValue(Get(result, Section, p + "workingDirectory"))
            .Equals(workingDirectory, System.StringComparison.OrdinalIgnoreCase))
        {
            result = Set(result, Section, p + "workingDirectory", QtPath(workingDirectory));
        }
        // The size is never lowered. It is written when too small or absent; in the example above
        // it becomes 6.
        var expectedSize = System.Math.Max(index, entries.Count == 0 ? 0 : entries.Keys.Max());
        if (declaredSize < expectedSize || Get(result, Section, "size") == null)
        {
            result = Set(result, Section, "size",
                System.Math.Max(declaredSize, expectedSize).ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }
        // Re-parses the edited text, so a result that still fails any check throws instead of
        // being returned.
        Validate(result, root);
        return result;
    }

    internal static void Validate(string ini, string root)
    {
        int declaredSize;
        var entries = Entries(ini, out declaredSize);
        var skse = Skse(entries);
        var normalRoot = PortableTools.Normal(System.IO.Path.GetFullPath(root));
        // A missing gameName unwraps to "" and fails here instead of throwing. The size must cover
        // the loader's index.
        var valid = skse.Length == 1 && declaredSize >= skse[0]
            && Value(Get(ini, "General", "gameName")).Equals("Skyrim Special Edition",
                System.StringComparison.OrdinalIgnoreCase)
            && GamePath(ini).Equals(normalRoot, System.StringComparison.OrdinalIgnoreCase);
        if (valid)
        {
            var entry = entries[skse[0]];
            // The binary must be the loader file directly in the root and the working directory
            // the root itself, with paths compared ignoring case.
            valid = Value(Field(entry, "title")) == "SKSE"
                && PathValue(Field(entry, "binary")).Equals(
                    normalRoot + "/skse64_loader.exe", System.StringComparison.OrdinalIgnoreCase)
                && PathValue(Field(entry, "workingDirectory")).Equals(normalRoot,
                    System.StringComparison.OrdinalIgnoreCase);
        }
        if (!valid)
        {
            throw new System.IO.IOException(
                "В Mod Organizer не настроен запуск SKSE для этой папки. Повтори проверку сборки: "
                + "запись запуска будет восстановлена, остальные инструменты и личные настройки сохранятся.");
        }
    }
}

internal static class PandoraPaths
{
    /// <summary>
    /// Its presence under the root decides whether Prepare does anything.
    /// </summary>
    internal const string OutputRelative = "MO2/mods/Pandora OutPut";

    /// <summary>
    /// Returns the child object under key. A missing or null value is replaced by a new empty
    /// object stored in parent, and a value of another type throws.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> Object(
        System.Collections.Generic.Dictionary<string, object> parent, string key)
    {
        object value;
        if (!parent.TryGetValue(key, out value) || value == null)
        {
            var created = new System.Collections.Generic.Dictionary<string, object>();
            parent[key] = created;
            return created;
        }
        var result = value as System.Collections.Generic.Dictionary<string, object>;
        if (result == null)
        {
            throw new System.IO.InvalidDataException("Некорректные настройки Pandora: " + key);
        }
        return result;
    }

    internal static byte[] Configuration(byte[] before, string root)
    {
        // Null input means no file yet, so an empty object is used. Content that is not a JSON
        // object throws.
        var settings = before == null ? new System.Collections.Generic.Dictionary<string, object>()
            : FileTransaction.Json.DeserializeObject(FileTransaction.Decode(before))
                as System.Collections.Generic.Dictionary<string, object>;
        if (settings == null)
        {
            throw new System.IO.InvalidDataException("Не удалось прочитать настройки Pandora.");
        }
        var games = Object(settings, "games");
        var skyrim = Object(games, "SkyrimSE");
        var data = FileTransaction.Within(root, "Data");
        var output = FileTransaction.Within(root, OutputRelative);
        object oldData;
        object oldOutput;
        if (skyrim.TryGetValue("gameDataPath", out oldData)
            && skyrim.TryGetValue("outputPath", out oldOutput)
            && oldData as string == data && oldOutput as string == output)
        {
            // Returns the same array so Save sees no change and writes nothing.
            return before;
        }
        skyrim["gameDataPath"] = data;
        skyrim["outputPath"] = output;
        // The whole object is reserialized, so other games and settings are kept.
        return FileTransaction.Bytes(FileTransaction.Json.Serialize(settings));
    }

    /// <summary>
    /// Returns false when nothing would change and true after writing. The guard runs before
    /// reading and again before writing. original.json is written only once, keeping the earliest
    /// recorded state, while previous.json is replaced each time.
    /// </summary>
    internal static bool Save(string root, string configPath, System.Action guard)
    {
        guard();
        var before = FileTransaction.Read(configPath);
        var after = Configuration(before, root);
        if (FileTransaction.Equal(before, after))
        {
            return false;
        }

        var backup = FileTransaction.Within(root, "_CodexNotes/tool-path-backups/Pandora");
        var ownership = FileTransaction.Bytes(FileTransaction.Json.Serialize(new
        {
            path = configPath,
            existed = before != null,
            hash = before == null ? null : Maintenance.Hash(before),
            sha256 = before == null ? null : System.Convert.ToBase64String(before)
        }));
        var original = System.IO.Path.Combine(backup, "original.json");
        if (!System.IO.File.Exists(original))
        {
            FileTransaction.Write(original, ownership);
        }
        FileTransaction.Write(System.IO.Path.Combine(backup, "previous.json"), ownership);
        guard();
        // If the file changed since it was read, this throws without touching it; the backup
        // records are already written by then.
        if (!FileTransaction.Equal(FileTransaction.Read(configPath), before))
        {
            throw new System.IO.IOException(
                "Настройки Pandora изменились. Закрой инструменты и повтори действие.");
        }
        FileTransaction.Write(configPath, after);
        return true;
    }

    public static void Prepare(string root)
    {
        // Without the output folder nothing is touched, and the settings file in the local
        // application data folder is left as it is.
        if (!System.IO.Directory.Exists(FileTransaction.Within(root, OutputRelative)))
        {
            return;
        }
        var config = System.IO.Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
            "Pandora Behaviour Engine", "Settings.json");
        Save(root, config, SettingsStore.EnsureIdle);
    }
}
