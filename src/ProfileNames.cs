/*
 * Works out the display label for a profile folder from three sources: an optional JSON metadata
 * file, the character name in the newest readable save header, and the folder name. Describe
 * combines them. Metadata failures fall back to empty metadata, and Latest returns null rather
 * than throwing, so a damaged profile still gets a label. TryDescribe turns the remaining failure
 * types into false for callers that only need success or failure.
 */
using System.IO;
using System.Text;
using System.Security;
using System.Collections.Generic;
using System;
using System.Linq;

static class ProfileNames
{
    /// <summary>
    /// Reads only the save header, in this order: the 13-byte ASCII magic, a uint32 header size,
    /// two uint32 fields, then a uint16 name length and the name bytes. Any mismatch, bound
    /// violation or read failure returns null.
    /// </summary>
    public static string ReadSave(string path)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream))
            {
                // A file shorter than 13 bytes yields a short string here and fails the
                // comparison; later reads past the end throw EndOfStreamException, which is an
                // IOException and is caught below.
                string header = Encoding.ASCII.GetString(reader.ReadBytes(13));
                if (header != "TESV_SAVEGAME") return null;
                uint size = reader.ReadUInt32();
                // end marks where the header block stops, and the name must fit inside it. The
                // header size must lie between 10 and 1 MiB, since 10 is the two uint32 fields
                // plus the uint16 length.
                long end = stream.Position + size;
                if (size < 10 || size > 1048576 || end > stream.Length) return null;
                reader.ReadUInt32(); // version
                reader.ReadUInt32(); // save number
                int nameSize = reader.ReadUInt16();
                if (nameSize == 0 || nameSize > 1024 || stream.Position + nameSize > end) return null;
                // The decoder throws on invalid bytes instead of substituting them, so corrupt
                // names end in the DecoderFallbackException handler. Names containing control
                // characters, such as a newline, are also rejected.
                string name = new UTF8Encoding(false, true).GetString(reader.ReadBytes(nameSize)).Trim();
                return name.Length == 0 || name.Any(char.IsControl) ? null : name;
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Returns the character name of the newest save that parses, so a newer damaged or locked save
    /// falls back to the next older one. It returns null when saves are disabled, absent, reached
    /// through a link, or unreadable.
    /// </summary>
    public static string Latest(string directory)
    {
        try {
            string ini = Path.Combine(directory, "settings.ini");
            if (File.Exists(ini)) {
                // A linked or oversized settings.ini rejects the whole profile rather than just
                // being ignored.
                if ((File.GetAttributes(ini) & FileAttributes.ReparsePoint) != 0
                    || new FileInfo(ini).Length > 1024 * 1024) return null;
            }
            // Only an explicit LocalSaves=false, in any letter case, disables save reading; a
            // missing file or key lets the scan go ahead.
            if (File.Exists(ini) && string.Equals(
                SettingsStore.SectionGet(File.ReadAllText(ini), "General", "LocalSaves"),
                "false", StringComparison.OrdinalIgnoreCase)) return null;
            string saves = Path.Combine(directory, "saves");
            if (!Directory.Exists(saves)) return null;
            if ((File.GetAttributes(saves) & FileAttributes.ReparsePoint) != 0) return null;
            // Newest first by UTC write time; saves with the same time are ordered by name,
            // ignoring case, so the result is deterministic.
            foreach (var file in new DirectoryInfo(saves).GetFiles("*.ess")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)) {
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string name = ReadSave(file.FullName);
                if (name != null) return name;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Returns an empty dictionary when the file is missing and throws InvalidDataException for a
    /// link, an oversized file, a JSON null or unparsable content. Describe and TryDescribe depend
    /// on that single exception type.
    /// </summary>
    public static Dictionary<string, object> Metadata(string path)
    {
        if (!File.Exists(path)) return new Dictionary<string, object>();
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Сведения о персонаже не читаются через ссылку.");
        var info = new FileInfo(path);
        // The size is checked in bytes before reading and again in characters after decoding, so
        // neither form can exceed 16384.
        if (info.Length > 16384)
            throw new InvalidDataException("Слишком большой файл сведений о персонаже. Исходный профиль сохранён.");
        string json = File.ReadAllText(path);
        if (json.Length > 16384)
            throw new InvalidDataException("Слишком большой файл сведений о персонаже. Исходный профиль сохранён.");
        try
        {
            var values = FileTransaction.Json.Deserialize<Dictionary<string, object>>(json);
            if (values == null)
                throw new InvalidDataException("Повреждены сведения о персонаже. Исходный профиль сохранён.");
            return values;
        }
        catch (ArgumentException) { throw new InvalidDataException("Повреждены сведения о персонаже. Исходный профиль сохранён."); }
        catch (InvalidOperationException) { throw new InvalidDataException("Повреждены сведения о персонаже. Исходный профиль сохранён."); }
    }

    internal static bool TryDescribe(string directory, out Playthrough profile)
    {
        profile = null;
        try { profile = Describe(directory); return true; }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (SecurityException) { return false; }
    }

    /// <summary>
    /// A missing key gives an empty string; present values are turned into text, so a JSON boolean
    /// true becomes "True", which Flag accepts.
    /// </summary>
    public static string Text(Dictionary<string, object> m, string key)
    {
        object value;
        return m.TryGetValue(key, out value) ? Convert.ToString(value) : "";
    }

    public static bool Flag(Dictionary<string, object> m, string key)
    {
        return Text(m, key).Equals("true", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Label priority: a non-empty trimmed customName, then, for visible names (the exact main
    /// profile name or the "IxleZo - " prefix), the save character name or a placeholder, otherwise
    /// the raw folder name.
    /// </summary>
    public static Playthrough Describe(string directory)
    {
        // Unusable metadata is ignored.
        Dictionary<string, object> meta;
        try { meta = Metadata(Path.Combine(directory, "ixlezo-profile.json")); }
        catch (InvalidDataException) { meta = new Dictionary<string, object>(); }
        catch (IOException) { meta = new Dictionary<string, object>(); }
        catch (UnauthorizedAccessException) { meta = new Dictionary<string, object>(); }
        catch (SecurityException) { meta = new Dictionary<string, object>(); }
        string character = Latest(directory);
        string custom = Text(meta, "customName").Trim();
        string internalName = Path.GetFileName(directory);
        bool visible = internalName == "Velrelix 2.2 - Personal 18+"
            || internalName.StartsWith("IxleZo - ", StringComparison.Ordinal);
        return new Playthrough {
            Name = internalName,
            Label = custom.Length > 0 ? custom : (visible ? (character ?? "Новый персонаж") : internalName),
            CharacterName = character,
            CustomName = custom,
            Diagnostic = Flag(meta, "diagnostic")
        };
    }
}
