/*
 * Switches the FullGrass row in a mod-list text on or off and verifies the prepared grass package
 * before it may be used. Select and RestoreSelection edit only that one row and reject a list that
 * names it twice. Validate first checks the list through ValidateConfiguration. It then loads the
 * manifest through Read, whose bytes must hash to ManifestHash, and checks each plugin and asset
 * against its recorded size and hash through CheckFile. CheckFile keeps a process-wide cache of
 * verified files, so repeated validations skip rehashing files that have not changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// One manifest entry. The Base fields describe the base mod's copy of a terrain mesh; a null
/// BaseHash marks an entry that does not replace a base file, and a non-zero tick value lets
/// CheckFile skip hashing when the write time matches exactly.
/// </summary>
internal sealed class FullGrassFile
{
    public string Path;
    public string Hash;
    public string BaseHash;
    public long Size;
    public long BaseSize;
    public long WriteTicks;
    public long BaseWriteTicks;
    public int GrassShapes;
}

/// <summary>
/// Read accepts a manifest only with Format 1, the expected base and source mod names, 1 to 2000
/// Files and exactly three Plugins.
/// </summary>
internal sealed class FullGrassManifest
{
    public int Format;
    public int GrassShapes;
    public string BaseMod;
    public string SourceMod;
    public FullGrassFile[] Plugins;
    public FullGrassFile[] Files;
}

internal static class FullGrass
{
    public const string Mod = "IxleZo - FullGrass";
    public const string BaseMod = "DynDOLOD_NoDrass";
    private const string Prefix = "MO2/mods/" + Mod + "/";
    private const string ManifestPath = Prefix + "fullgrass-manifest.json";
    public const string ManifestHash =
        "5305d683bf5206b6ca4328a3805d764e5639770ae0f0f41e771472c655b3bd9c";

    /// <summary>
    /// Matches a whole +Mod or -Mod line. The lookahead stops before an optional \r at the line end
    /// without consuming it, so Replace keeps the original line ending. A new Regex is built on
    /// every access.
    /// </summary>
    private static Regex Row
    {
        get
        {
            return new Regex("(?m)^[+-]" + Regex.Escape(Mod) + @"(?=\r?$)");
        }
    }

    public static bool Enabled(string text)
    {
        return SettingsStore.Active(text, Mod);
    }

    /// <summary>
    /// Disabling keeps the row where it is. Enabling leaves it in place only if it is already the
    /// first +/- line. For example, with enabled set, "# x\n+A\n-Mod\n" loses its row and becomes
    /// "# x\n+Mod\n+A\n", because the new row goes before the first +/- line and after any other
    /// lines.
    /// </summary>
    public static string Select(string text, bool enabled)
    {
        MatchCollection rows = Row.Matches(text);
        if (rows.Count > 1)
        {
            throw new IOException("FullGrass повторяется в списке модов.");
        }
        if (!enabled)
        {
            // When FullGrass is disabled and has no row, no row is added.
            return rows.Count == 0 ? text : Row.Replace(text, "-" + Mod);
        }
        Match first = Regex.Match(text, "(?m)^[+-]");
        if (rows.Count == 1 && first.Index == rows[0].Index)
        {
            return Row.Replace(text, "+" + Mod);
        }
        // The row is removed and the first +/- line is searched again, because the old row may
        // itself have been that first line, and its removal shifts the indexes.
        text = Remove(text);
        first = Regex.Match(text, "(?m)^[+-]");
        // The inserted row uses CRLF if the text contains it anywhere, and LF otherwise. With no
        // +/- line at all, the row goes at the very start.
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        return text.Insert(first.Success ? first.Index : 0,
            "+" + Mod + newline);
    }

    /// <summary>
    /// Unlike Row, this pattern consumes the line break, so no blank line is left behind. A final
    /// row without a trailing newline is matched by $.
    /// </summary>
    private static string Remove(string text)
    {
        return Regex.Replace(text,
            "(?m)^[+-]" + Regex.Escape(Mod) + @"(?:\r?\n|$)", "");
    }

    /// <summary>
    /// A saved list that had the row restores that enabled state, with Select's placement. A saved
    /// list without the row removes it entirely, so restoring a backup taken before FullGrass was
    /// added leaves no row.
    /// </summary>
    public static string RestoreSelection(string current, string saved)
    {
        if (Row.Matches(current).Count > 1 || Row.Matches(saved).Count > 1)
        {
            throw new IOException("FullGrass повторяется в списке модов.");
        }
        return Row.IsMatch(saved) ? Select(current, Enabled(saved))
            : Remove(current);
    }

    /// <summary>
    /// Shared by all calls in the process. It maps a full path, ignoring case, to
    /// "length:ticks:hash" from the last successful hash check.
    /// </summary>
    private static readonly Dictionary<string, string> verified =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Length is compared first, so a wrong size fails without hashing. A non-zero trustedTicks
    /// equal to the file's write time accepts the file without hashing. Otherwise a cache entry
    /// with the same length, write time and expected hash is reused, and only then is the file
    /// hashed and the result cached.
    /// </summary>
    private static void CheckFile(string root, string relative,
        long length, string hash, long trustedTicks = 0)
    {
        string full = Maintenance.SafePath(root, relative);
        FileInfo info = new FileInfo(full);
        if (!info.Exists || info.Length != length)
        {
            throw new IOException("FullGrass: отсутствует или изменён файл " + relative);
        }
        string state = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
        if (trustedTicks != 0 && info.LastWriteTimeUtc.Ticks == trustedTicks)
        {
            return;
        }
        string cached;
        if (verified.TryGetValue(full, out cached) && cached == state + ":" + hash)
        {
            return;
        }
        if (Maintenance.HashFile(full) != hash)
        {
            throw new IOException("FullGrass требует обновления: изменён " + relative);
        }
        verified[full] = state + ":" + hash;
    }

    internal static FullGrassManifest Read(string root)
    {
        string path = Maintenance.SafePath(root, ManifestPath);
        // The manifest must exist and be at most 1,000,000 bytes. Its raw bytes must hash to
        // ManifestHash before they are deserialized, so the sizes and hashes it lists are taken
        // only from a manifest with that hash.
        if (!File.Exists(path) || new FileInfo(path).Length > 1000000)
        {
            throw new IOException("Нет подготовленного комплекта FullGrass. Восстанови его из сборки.");
        }
        byte[] bytes = File.ReadAllBytes(path);
        if (Maintenance.Hash(bytes) != ManifestHash)
        {
            throw new IOException("Описание комплекта FullGrass изменено. Нужен проверенный комплект сборки.");
        }
        FullGrassManifest r = FileTransaction.Json.Deserialize<FullGrassManifest>(FileTransaction.Decode(bytes));
        if (r == null || r.Format != 1 || r.BaseMod != BaseMod
            || r.SourceMod != "DynDOLOD_FullGrass" || r.Files == null
            || r.Files.Length == 0 || r.Files.Length > 2000
            || r.Plugins == null || r.Plugins.Length != 3)
        {
            throw new IOException("Некорректный комплект FullGrass.");
        }
        return r;
    }

    /// <summary>
    /// Only list rules are checked here, and nothing at all when FullGrass is off. The row must
    /// appear once and come before the +BaseMod line. The legacy package must be inactive, the base
    /// must be active, and the two named extended-grass mods must be inactive.
    /// </summary>
    public static void ValidateConfiguration(SettingsStore s, string mods)
    {
        if (!Enabled(mods))
        {
            return;
        }
        if (SettingsStore.Active(mods, "DynDOLOD_FullGrass")
            || !SettingsStore.Active(mods, BaseMod))
        {
            throw new IOException("FullGrass использует основной DynDOLOD_NoDrass. Старый мод DynDOLOD_FullGrass должен быть отключён.");
        }
        if (Row.Matches(mods).Count != 1
            || Row.Match(mods).Index > Regex.Match(mods,
                "(?m)^\\+" + Regex.Escape(BaseMod) + @"\r?$").Index)
        {
            throw new IOException("FullGrass перекрыт основным комплектом. Повторно примени настройки травы в лаунчере.");
        }
        foreach (string competitor in new[]
            { "NGIO - NG (1.6.3)", "Grass Cache Helper NG" })
        {
            if (SettingsStore.Active(mods, competitor))
            {
                throw new IOException("FullGrass: включён другой способ дальней травы — " + competitor + ". Сначала отключи его.");
            }
        }
    }

    /// <summary>
    /// Runs the list checks first, then the file checks in this order: plugins, DynDOLOD support
    /// data, competing terrain meshes, then every manifest asset. The first failure throws an
    /// IOException.
    /// </summary>
    public static void Validate(SettingsStore s, string mods)
    {
        if (!Enabled(mods))
        {
            return;
        }
        ValidateConfiguration(s, mods);
        FullGrassManifest manifest = Read(s.Root);
        string pluginsPath = s.At("MO2/profiles/" + s.ProfileName + "/plugins.txt");
        string[] plugins = File.ReadAllLines(pluginsPath);
        // Each plugin must be one of three fixed names and must be enabled in plugins.txt, where
        // an enabled line starts with '*'. It is resolved through the mod list and, with
        // trustedTicks 0, is hashed unless the cache already holds a match.
        foreach (FullGrassFile file in manifest.Plugins)
        {
            if (!new[] { "DynDOLOD.esm", "DynDOLOD.esp", "Occlusion.esp" }
                .Contains(file.Path) || !plugins.Any(p => p.Trim()
                .Equals("*" + file.Path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("FullGrass: включи плагины основного DynDOLOD.");
            }
            string full = ModSettings.ResolveOptional(s.Root, mods, file.Path);
            if (full == null)
            {
                throw new IOException("FullGrass: отсутствует " + file.Path);
            }
            CheckFile(s.Root, full, file.Size, file.Hash, 0);
        }
        if (Maintenance.DynDOLODSupportMissing(s.Root, mods, plugins).Length > 0
            || Maintenance.DynDOLODDataIssues(s.Root, mods, plugins).Length > 0)
        {
            throw new IOException("Служебные файлы DynDOLOD не согласованы. Запусти проверку сборки перед включением FullGrass.");
        }
        // Only entries with a BaseHash replace base terrain meshes. These are the paths that no
        // other scanned mod may also supply.
        HashSet<string> overrides = new HashSet<string>(manifest.Files
            .Where(f => f.BaseHash != null)
            .Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Scans the enabled mods listed before BaseMod, excluding FullGrass, plus the overwrite
        // folder; mods after the base line are not scanned. For example,
        // "+A\n+Mod\n+B\n+DynDOLOD_NoDrass\n+C" gives A, B and then overwrite.
        IEnumerable<string> order = Regex.Matches(mods, @"(?m)^\+([^\r\n]+)").Cast<Match>()
            .Select(x => x.Groups[1].Value).TakeWhile(n => n != BaseMod)
            .Where(n => n != Mod).Select(n => "MO2/mods/" + n)
            .Concat(new[] { "MO2/overwrite" });
        foreach (string root in order)
        {
            string terrain = Maintenance.SafePath(s.Root,
                root + "/meshes/terrain");
            if (!Directory.Exists(terrain))
            {
                continue;
            }
            foreach (string candidate in Directory.GetFiles(terrain, "*.bto",
                SearchOption.AllDirectories))
            {
                // Paths are rebuilt with forward slashes so they compare with manifest paths; the
                // set itself ignores case.
                string relative = "meshes/terrain/" + candidate.Substring(
                    terrain.Length + 1).Replace('\\', '/');
                if (overrides.Contains(relative))
                {
                    throw new IOException("FullGrass: другой мод меняет дальние объекты — " + root + ". Комплект травы нужно согласовать с ним.");
                }
            }
        }
        // Each asset must be either a terrain .bto or a .dds under the package's own texture
        // folder. Its copy in this mod is checked and, for terrain meshes, the base mod's original
        // is checked too. A copy of the same path in overwrite is refused even if it is identical.
        foreach (FullGrassFile file in manifest.Files)
        {
            bool terrainObject = file.Path.StartsWith("meshes/terrain/",
                StringComparison.OrdinalIgnoreCase)
                && file.Path.EndsWith(".bto", StringComparison.OrdinalIgnoreCase);
            bool texture = file.Path.StartsWith("textures/ixlezo/fullgrass/",
                StringComparison.OrdinalIgnoreCase)
                && file.Path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);
            if (!terrainObject && !texture)
            {
                throw new IOException("Недопустимый файл FullGrass.");
            }
            CheckFile(s.Root, Prefix + file.Path, file.Size, file.Hash, file.WriteTicks);
            if (terrainObject)
            {
                CheckFile(s.Root, "MO2/mods/" + BaseMod + "/" + file.Path,
                    file.BaseSize, file.BaseHash, file.BaseWriteTicks);
            }
            if (File.Exists(Maintenance.SafePath(s.Root, "MO2/overwrite/" + file.Path)))
            {
                throw new IOException("FullGrass перекрыт файлом в overwrite: " + file.Path);
            }
        }
    }
}
