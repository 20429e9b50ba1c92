using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// One item of the EnbStyle combo. Archive is an install-relative zip whose entries are
/// install-relative paths (enbseries.ini, enbseries/...); Sha256 pins its exact bytes.
/// </summary>
internal sealed class EnbStyle
{
    public string Id, Name, Description, Archive, Sha256;
    public override string ToString() { return Name; }
}

/// <summary>
/// IxleZo/enb-selection.json: the chosen style and the assets it installed.
/// </summary>
internal sealed class EnbSelection
{
    public int Format = 1;
    public string Id;
    public string[] Files;
}

/// <summary>
/// The five ENB styles of the pack and the full graphics plan: style, quality, textures, LOD,
/// FullGrass, depth of field, bright nights and DLSS 5 in one set of changes with a restore point.
/// </summary>
internal static class EnbStyles
{
    public const string SelectionPath = "IxleZo/enb-selection.json";
    /// <summary>
    /// Style 0 is the pack's own look and the baseline the others are compared with. Each archive
    /// is pinned by SHA-256; an archive that does not match its pin is refused.
    /// </summary>
    public static readonly EnbStyle[] All = new[]
    {
        new EnbStyle { Id = "welbelio", Name = "WELBELIO", Archive = "IxleZo/ENB/welbelio.zip", Sha256 = "",
            Description = "Стиль сборки: цвет, освещение и погода, с которыми она выходит." },
        new EnbStyle { Id = "kauz", Name = "Kauz · классический", Archive = "IxleZo/ENB/kauz.zip", Sha256 = "",
            Description = "Классический Kauz. Цвет и освещение автора." },
        new EnbStyle { Id = "cabbage", Name = "Cabbage · мягкие насыщенные цвета", Archive = "IxleZo/ENB/cabbage.zip", Sha256 = "",
            Description = "Мягкая насыщенная палитра Cabbage." },
        new EnbStyle { Id = "natural", Name = "Kauz · натуральные цвета", Archive = "IxleZo/ENB/natural.zip", Sha256 = "",
            Description = "Kauz с более натуральной палитрой." },
        new EnbStyle { Id = "dark", Name = "Kauz · тёмное фэнтези", Archive = "IxleZo/ENB/dark.zip", Sha256 = "",
            Description = "Более мрачная палитра Kauz. Авторская глубина резкости включена." }
    };
    /// <summary>
    /// KreatE weather records that older packages shipped under a second name; the order matches
    /// KreateMigration.Symbols.
    /// </summary>
    public static readonly string[] RetiredAssets = new[]
    {
        "enbseries/KreatE/Kauz ENB/Weathers/Skyrim.esm_d4886.ini",
        "enbseries/KreatE/Kauz ENB/Weathers/Dawnguard.esm_14551.ini",
        "enbseries/KreatE/Kauz ENB/Weathers/NAT-ENB.esp_593f.ini"
    };
    public static readonly string[] CanonicalAssets = new[]
    {
        "enbseries/KreatE/Kauz ENB/Weathers/FXMagicStormRain.ini",
        "enbseries/KreatE/Kauz ENB/Weathers/DLC1Weather14551.ini",
        "enbseries/KreatE/Kauz ENB/Weathers/NATWeather593f.ini"
    };
    const long MaxFile = 64L * 1024 * 1024, MaxPackage = 512L * 1024 * 1024;

    /// <summary>
    /// enbseries.ini and every file under enbseries/ at any depth, except the shader compiler
    /// settings, runtime libraries and logs.
    /// </summary>
    public static bool Asset(string path)
    {
        if (path == null) return false;
        if (path.Equals("enbseries.ini", StringComparison.OrdinalIgnoreCase)) return true;
        if (!path.StartsWith("enbseries/", StringComparison.OrdinalIgnoreCase) || path.Length == 10 || path.EndsWith("/", StringComparison.Ordinal)) return false;
        int dot = path.LastIndexOf('.');
        string ext = dot > path.LastIndexOf('/') ? path.Substring(dot).ToLowerInvariant() : "";
        return !path.Equals("enbseries/enbfxcompiler.ini", StringComparison.OrdinalIgnoreCase) && ext != ".dll" && ext != ".dllplugin" && ext != ".log";
    }

    /// <summary>
    /// The files a graphics change may write for this profile. The profile's own snapshot zip is
    /// included because GraphicsProfileSync.Remember adds it to every commit.
    /// </summary>
    public static bool AllowedChange(string root, string profile, string path)
    {
        if (Asset(path)) return true;
        return new SettingsStore(root, profile).Targets
            .Concat(new[] { SelectionPath, NightLighting.StatePath, GraphicsOptions.Path, LodSettings.PathFor(profile), GraphicsProfileSync.PathFor(profile) })
            .Concat(NeuralRendering.SharedPaths).Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strict UTF-8 first; ENB authors also ship cp1252 files, which are read as such. The BOM is
    /// dropped.
    /// </summary>
    public static string Ini(byte[] bytes)
    {
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(bytes); }
        return text.TrimStart('\uFEFF');
    }

    /// <summary>
    /// Null when no style was ever chosen, which means style 0.
    /// </summary>
    public static EnbSelection Selection(string root)
    {
        string path = Maintenance.SafePath(root, SelectionPath);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 4000000) throw new IOException("Слишком большое описание выбранного ENB.");
        EnbSelection selection;
        try { selection = FileTransaction.Json.Deserialize<EnbSelection>(FileTransaction.Decode(File.ReadAllBytes(path))); }
        catch (ArgumentException e) { throw new IOException("Повреждено описание выбранного ENB.", e); }
        catch (InvalidOperationException e) { throw new IOException("Повреждено описание выбранного ENB.", e); }
        if (selection == null || selection.Format != 1 || !All.Any(s => s.Id == selection.Id) || selection.Files == null || selection.Files.Length > 7000 || selection.Files.Any(f => !Asset(f)))
            throw new IOException("Повреждено описание выбранного ENB.");
        return selection;
    }

    public static int Selected(string root)
    {
        EnbSelection selection = Selection(root);
        return selection == null ? 0 : Array.FindIndex(All, s => s.Id == selection.Id);
    }

    static byte[] Entry(ZipArchiveEntry entry)
    {
        using (Stream input = entry.Open()) using (var output = new MemoryStream())
        {
            byte[] buffer = new byte[65536]; int read;
            // The declared length is not trusted: more bytes than declared, or fewer, are refused.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + read > entry.Length) throw new IOException("Повреждён архив стиля ENB."); output.Write(buffer, 0, read); }
            if (output.Length != entry.Length) throw new IOException("Неполный архив стиля ENB.");
            return output.ToArray();
        }
    }

    /// <summary>
    /// Entry names become install-relative paths (case-insensitive). Rooted names, empty, "." or
    /// ".." segments and duplicates are refused before anything is read.
    /// </summary>
    public static Dictionary<string, byte[]> ReadPackage(byte[] zip)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); long total = 0;
        try
        {
            using (var memory = new MemoryStream(zip))
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > 7000) throw new IOException("Слишком много файлов в архиве стиля ENB.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/", StringComparison.Ordinal) && entry.Length == 0) continue;
                    if (name.Contains(':') || name.Split('/').Any(p => p.Length == 0 || p == "." || p == "..") || files.ContainsKey(name))
                        throw new IOException("Недопустимый файл в архиве стиля ENB: " + name);
                    if (entry.Length < 0 || entry.Length > MaxFile || (total += entry.Length) > MaxPackage) throw new IOException("Слишком большой архив стиля ENB.");
                    files.Add(name, Entry(entry));
                }
            }
        }
        catch (InvalidDataException e) { throw new IOException("Повреждён архив стиля ENB.", e); }
        return files;
    }

    /// <summary>
    /// The style's files after the pinned archive is checked. Retired KreatE names are folded into
    /// the canonical ones; when an archive holds both, the canonical file wins.
    /// </summary>
    public static Dictionary<string, byte[]> Package(string root, EnbStyle style)
    {
        string path = Maintenance.SafePath(root, style.Archive);
        if (!File.Exists(path)) throw new IOException("Не найден архив стиля ENB «" + style.Name + "». Выполни проверку файлов сборки.");
        if (new FileInfo(path).Length > MaxPackage) throw new IOException("Слишком большой архив стиля ENB «" + style.Name + "».");
        byte[] zip = File.ReadAllBytes(path);
        if (Maintenance.Hash(zip) != style.Sha256) throw new IOException("Архив стиля ENB «" + style.Name + "» изменён или повреждён. Выполни проверку файлов сборки.");
        var files = ReadPackage(zip);
        for (int i = 0; i < RetiredAssets.Length; i++)
        {
            byte[] alias;
            if (!files.TryGetValue(RetiredAssets[i], out alias)) continue;
            files.Remove(RetiredAssets[i]);
            if (!files.ContainsKey(CanonicalAssets[i])) files[CanonicalAssets[i]] = alias;
        }
        return files;
    }

    static string Canonical(string path)
    {
        int i = Array.FindIndex(RetiredAssets, p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? path : CanonicalAssets[i];
    }

    static byte[] Json(EnbSelection selection) { return FileTransaction.Bytes(FileTransaction.Json.Serialize(selection)); }

    /// <summary>
    /// Plans the whole graphics state. A new style lays its package over enbseries/ and removes what
    /// the previous style installed and the new one lacks; the same style keeps the installed files
    /// (and any night lift) and only folds retired KreatE names. The quality policy, LOD, FullGrass
    /// and depth of field go on top, then bright nights and DLSS 5. Texture -1 follows the preset;
    /// depth of field null keeps the saved choice, -1 follows the style author, 0/1 force it; lod
    /// null uses the profile's saved LOD choices. Unchanged files are left out, so planning the
    /// applied state again gives nothing.
    /// </summary>
    public static FileChange[] Plan(SettingsStore s, int style, string resolution, string limit, int quality, bool generation, int texture, int sharpness, int cinema, LodPreferences lod, bool? bright = null, int? depthOfField = null, bool? neural = null, int? neuralLevel = null)
    {
        if (style < 0 || style >= All.Length) throw new InvalidDataException("Выбери стиль ENB из списка.");
        if (depthOfField < -1 || depthOfField > 1) throw new InvalidDataException("Выбери глубину резкости.");
        var changes = new Dictionary<string, FileChange>(StringComparer.OrdinalIgnoreCase);
        Func<string, byte[]> disk = p => FileTransaction.Read(Maintenance.SafePath(s.Root, p));
        Func<string, byte[]> current = p => changes.ContainsKey(p) ? changes[p].After : disk(p);
        Action<string, byte[]> put = (p, bytes) => { FileChange c; if (changes.TryGetValue(p, out c)) c.After = bytes; else changes[p] = new FileChange(p, disk(p), bytes); };

        EnbSelection selection = Selection(s.Root);
        bool styleChanged = style != (selection == null ? 0 : Array.FindIndex(All, x => x.Id == selection.Id));
        Dictionary<string, byte[]> package = null;
        if (styleChanged)
        {
            package = Package(s.Root, All[style]);
            // Without a selection the installed files are style 0's. Targets are never removed:
            // the settings of every style live in them.
            IEnumerable<string> installed = selection != null ? selection.Files : Package(s.Root, All[0]).Keys.Where(Asset);
            foreach (string p in installed.Select(Canonical).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
                if (!package.ContainsKey(p) && !s.Targets.Contains(p, StringComparer.OrdinalIgnoreCase)) put(p, null);
            // Every package file is recorded, even an unchanged one, so NightLighting knows which
            // files now hold the new style's own values.
            foreach (var file in package.Where(f => Asset(f.Key))) put(file.Key, file.Value);
            put(SelectionPath, Json(new EnbSelection { Id = All[style].Id, Files = package.Keys.Where(Asset).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray() }));
        }
        else if (selection != null && selection.Files.Any(p => Canonical(p) != p))
            put(SelectionPath, Json(new EnbSelection { Id = selection.Id, Files = selection.Files.Select(Canonical).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray() }));
        for (int i = 0; i < RetiredAssets.Length; i++)
        {
            byte[] alias = current(RetiredAssets[i]);
            if (alias == null) continue;
            // For the same style an alias may be the only copy of the author's weather.
            if (!styleChanged && current(CanonicalAssets[i]) == null) put(CanonicalAssets[i], alias);
            put(RetiredAssets[i], null);
        }

        byte[][] input = new byte[s.Targets.Length][];
        for (int i = 0; i < input.Length; i++) { input[i] = current(s.Targets[i]); if (input[i] == null) throw new IOException("Не найден файл настроек: " + s.Targets[i]); }
        string[] text = s.PlanAdvanced(resolution, limit, quality, generation, texture, sharpness, cinema, input);
        LodPreferences prefs = lod ?? LodSettings.Read(s);
        text[2] = LodSettings.Apply(text[2], prefs, quality);
        text[0] = FullGrass.Select(text[0], prefs.Grass[quality]);
        int dofChoice = depthOfField ?? GraphicsOptions.Read(s).DepthOfFieldChoice;
        string dof = dofChoice >= 0 ? (dofChoice == 1 ? "true" : "false")
            : SettingsStore.SectionGet(Ini((package ?? Package(s.Root, All[style]))["enbseries.ini"]), "EFFECT", "EnableDepthOfField");
        if (!SettingsStore.SameValue(SettingsStore.SectionGet(text[4], "EFFECT", "EnableDepthOfField"), dof)) text[4] = SettingsStore.SectionSet(text[4], "EFFECT", "EnableDepthOfField", dof);
        bool actualDof;
        if (!bool.TryParse(SettingsStore.SectionGet(text[4], "EFFECT", "EnableDepthOfField"), out actualDof)) throw new InvalidDataException("Не удалось прочитать глубину резкости ENB.");
        for (int i = 0; i < input.Length; i++)
        {
            // Text that did not change keeps its exact bytes, encoding and BOM included.
            byte[] after = text[i] == FileTransaction.Decode(input[i]) ? input[i] : FileTransaction.Bytes(text[i]);
            if (changes.ContainsKey(s.Targets[i]) || !FileTransaction.Equal(after, input[i])) put(s.Targets[i], after);
        }
        foreach (FileChange remembered in new[] { LodSettings.Remember(s, prefs), GraphicsOptions.Remember(s, texture, GraphicsOptions.ResolveTexture(texture, quality), dofChoice, actualDof) })
            put(remembered.Path, remembered.After);

        NightLighting.Overlay(s, style, styleChanged, bright, changes);
        NeuralRendering.Overlay(s, neural, changes, delegate { NeuralRendering.RequireCompatible(s); }, neuralLevel);
        return changes.Values.Where(c => !FileTransaction.Equal(c.Before, c.After)).ToArray();
    }

    /// <summary>
    /// The Settings page's Apply: "" when everything was already in place.
    /// </summary>
    public static string Apply(SettingsStore s, int style, string resolution, string limit, int preset, bool generation, int texture, int sharpness, int cinema, LodPreferences lod, bool bright, int depthOfField, bool neural, int neuralLevel)
    {
        SettingsStore.EnsureIdle();
        // The profile is activated first, so the plan sees this profile's shared files.
        GraphicsProfileSync.Activate(s, SettingsStore.EnsureIdle);
        return Commit(s, Plan(s, style, resolution, limit, preset, generation, texture, sharpness, cinema, lod, bright, depthOfField, neural, neuralLevel), SettingsStore.EnsureIdle);
    }

    public static string Commit(SettingsStore s, FileChange[] changes, Action guard) { return GraphicsBackups.Commit(s, changes, guard); }
    /// <summary>
    /// Undo of the last change; the undo itself is a restore point, so a second call is redo.
    /// </summary>
    public static bool Restore(SettingsStore s) { return GraphicsBackups.Restore(s, null); }
    public static bool CanRestore(SettingsStore s) { return GraphicsBackups.CanRestore(s); }
}
