/*
 * Loads the embedded ENB preset package and enforces the rules for switching presets and lifting
 * night exposure. The package is read and checked once, lazily, and Files, Owned and Writable
 * answer from it. Selected and Nights read the two state files under .rfad-graphics. Overlay adds
 * to a RfadGraphicsPlan the writes needed to change preset or toggle bright nights, using Walk to
 * detect unexpected files on disk. RequireSettled stops work while any profile has an unfinished
 * save.
 */
using System.Linq;

#region RFAD ENB styles
internal static class RfadEnbStyles {
    internal const string Resource = "RfadEnbPresets.zip";
    internal const string PackageHash = "623d0613cf0410c7430b894eac45311912acc52179efcd09d82fe53d11a22efb";
    internal const string ChoicePath = ".rfad-graphics/enb-choice.json";
    internal const string NightPath = ".rfad-graphics/enb-nights.json";
    internal const string Effect = "enbseries/enbeffect.fx.ini";
    internal const string Section = "ENBEFFECT.FX";
    internal const string NightKey = "CG.HDR.|- Night - Exposure (in EVs)";
    /// <summary>
    /// Index-aligned with Labels and Descriptions. "current" means no stored choice; the manifest
    /// must have exactly the other ids as styles.
    /// </summary>
    internal static readonly string[] Ids = {"current", "rfad", "kauz", "natural", "dark", "cabbage"};
    internal static readonly string[] Labels = {
        "Текущий ENB · без замены",
        "RFAD · исходный",
        "Kauz · классический",
        "Kauz · натуральные цвета",
        "Kauz · тёмное фэнтези",
        "Cabbage · мягкие насыщенные цвета"};
    internal static readonly string[] Descriptions = {
        "Сохраняет установленный ENB и личную настройку цвета.",
        "Исходный ENB из RFAD 1.0.10. Возвращает полный комплект пресета.",
        "Классический Kauz из набора пресетов. Цвет и освещение автора.",
        "Kauz с более натуральной палитрой.",
        "Более мрачная палитра Kauz. Авторская глубина резкости включена.",
        "Мягкая насыщенная палитра Cabbage. Меняет комплект ENB, сохраняя игровые моды."};
    /// <summary>
    /// Added to a night exposure value to make bright nights. Example: original 0.5 becomes applied
    /// 1.25, and Nights requires exactly this difference.
    /// </summary>
    internal const decimal NightLift = 0.75m;
    /// <summary>
    /// Lazy with the default mode loads the package once, even across threads. An exception from
    /// Load is cached and rethrown on every later access.
    /// </summary>
    static readonly System.Lazy<RfadEnbPackage> Package = new System.Lazy<RfadEnbPackage>(Load);
    /// <summary>
    /// Writes no byte-order mark, and throws on invalid UTF-8 when reading, which Decode turns into
    /// a package error.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    static System.Web.Script.Serialization.JavaScriptSerializer Json() {
        // A new serializer per call, with input capped at 4 << 20 characters and nesting at 16
        // levels.
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 << 20, RecursionLimit = 16 };
    }
    static System.IO.IOException Invalid(string text) {
        return new System.IO.IOException("ENB RFAD: " + text);
    }
    internal static byte[] Encode(object value) { return Utf8.GetBytes(Json().Serialize(value)); }
    /// <summary>
    /// Strips a leading BOM and reports parse and encoding failures as IOException; any other
    /// exception propagates unchanged.
    /// </summary>
    static T Decode<T>(byte[] bytes) {
        try { return Json().Deserialize<T>(Utf8.GetString(bytes).TrimStart('\uFEFF')); }
        catch (System.Exception e) {
            if (e is System.ArgumentException || e is System.InvalidOperationException || e is System.Text.DecoderFallbackException)
                throw Invalid("повреждены сведения о пресете.");
            throw;
        }
    }
    static bool Digest(string s) {
        // True only for exactly 64 lowercase hex characters; null is tested as empty and fails.
        return System.Text.RegularExpressions.Regex.IsMatch(s ?? "", @"\A[0-9a-f]{64}\z");
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the exclusion list and the extension list apply
    /// only to paths under enbseries/. The top-level enbseries.ini is matched exactly, including
    /// case. Example: "enbseries/x.dll" fails the extension check.
    /// </summary>
    internal static bool Asset(string p) {
        return p != null && (p == "enbseries.ini" || p.StartsWith("enbseries/", System.StringComparison.OrdinalIgnoreCase)
            && !new string[] { "enbseries/enbantialiasing.ini", "enbseries/enbframegeneration.ini", "enbseries/enbfxcompiler.ini",
                "enbseries/KiLoaderSatelliteENB.dllplugin" }.Contains(p, System.StringComparer.OrdinalIgnoreCase)
            && new string[] { ".ini", ".fx", ".fxh", ".fxt", ".dds", ".png", ".txt", ".md" }
                .Contains(System.IO.Path.GetExtension(p).ToLowerInvariant()));
    }
    /// <summary>
    /// Requires the package, so the first call may trigger Load.
    /// </summary>
    internal static bool Owned(string p) { return Asset(p) && Package.Value.Paths.Contains(p); }
    /// <summary>
    /// The two state paths are compared exactly, including case.
    /// </summary>
    internal static bool Writable(string p) { return p == ChoicePath || p == NightPath || Owned(p); }
    internal static bool Ini(string p) { return Asset(p) && p.EndsWith(".ini", System.StringComparison.OrdinalIgnoreCase); }
    internal static RfadEnbPackage Data { get { return Package.Value; } }
    static RfadEnbPackage Load() {
        byte[] container;
        using (var stream = Assets.Open(Resource)) using (var copy = new System.IO.MemoryStream()) {
            stream.CopyTo(copy); container = copy.ToArray();
        }
        // Checks the whole container's size and fixed hash before any entry is parsed.
        if (container.Length > 64 * 1048576 || RfadGraphics.Hash(container) != PackageHash)
            throw Invalid("встроенный набор пресетов повреждён. Обнови лаунчер.");
        var blobs = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.Ordinal);
        RfadEnbManifest manifest = null;
        long total = 0;
        byte[] bytes;
        using (var source = new System.IO.MemoryStream(container))
        using (var zip = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read)) {
            if (zip.Entries.Count > 6000) throw Invalid("слишком много файлов пресетов.");
            foreach (var item in zip.Entries) {
                // Sizes come from the entry headers: each must be 1 byte to 64 MiB and the running
                // total at most 256 MiB. The bytes read are then checked against that length.
                if (item.Length < 1 || item.Length > 64 * 1048576 || (total += item.Length) > 256 * 1048576)
                    throw Invalid("неверный размер пресета.");
                using (var stream = item.Open()) using (var copy = new System.IO.MemoryStream()) { stream.CopyTo(copy); bytes = copy.ToArray(); }
                if (bytes.Length != item.Length) throw Invalid("неполный файл пресета.");
                if (item.FullName == "manifest.json") {
                    if (manifest != null) throw Invalid("повтор описания пресетов.");
                    manifest = Decode<RfadEnbManifest>(bytes);
                    continue;
                }
                // Any other entry must be named blobs/<digest> with the digest of its own bytes;
                // other names produce an empty string and fail Digest.
                string digest = item.FullName.StartsWith("blobs/", System.StringComparison.Ordinal) ? item.FullName.Substring(6) : "";
                if (!Digest(digest) || RfadGraphics.Hash(bytes) != digest || blobs.ContainsKey(digest))
                    throw Invalid("файл пресета не прошёл проверку.");
                blobs.Add(digest, bytes);
            }
        }
        // Style keys, once sorted, must equal the ids other than "current".
        if (manifest == null || manifest.Format != 1 || manifest.Product != "RFAD-ENB"
            || manifest.Factory == null || manifest.Styles == null
            || !manifest.Styles.Keys.OrderBy((x) => x).SequenceEqual(Ids.Skip(1).OrderBy((x) => x)))
            throw Invalid("неизвестный набор пресетов.");
        // Rebuilds the factory and style maps with case-insensitive keys so path lookups ignore
        // case. Two keys differing only in case make the Dictionary constructor throw
        // ArgumentException.
        manifest.Factory = new System.Collections.Generic.Dictionary<string, RfadEnbFactoryFile>(manifest.Factory,
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var key in manifest.Styles.Keys.ToArray())
            manifest.Styles[key] = new System.Collections.Generic.Dictionary<string, string>(manifest.Styles[key],
                System.StringComparer.OrdinalIgnoreCase);
        var paths = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var style in manifest.Styles) {
            if (style.Value == null || style.Value.Count < 1 || style.Value.Count > 6000)
                throw Invalid("неполный пресет.");
            var folded = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var file in style.Value) {
                // Each style path must be an asset with no empty, "." or ".." segment and no
                // invalid file-name character. It must be unique ignoring case within the style
                // and name an existing blob.
                if (!Asset(file.Key) || System.Linq.Enumerable.Any(file.Key.Split('/'),
                    (x) => x.Length == 0 || x == "." || x == ".." || x.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                    || !folded.Add(file.Key) || !blobs.ContainsKey(file.Value))
                    throw Invalid("небезопасный файл пресета.");
                paths.Add(file.Key);
            }
            // Every style must carry enbseries.ini, the effect ini and an enbeffect.fx equal to
            // ShaderHash, so all presets share one shader.
            if (!style.Value.ContainsKey("enbseries.ini") || !style.Value.ContainsKey(Effect)
                || !style.Value.ContainsKey("enbseries/enbeffect.fx") || style.Value["enbseries/enbeffect.fx"] != manifest.ShaderHash)
                throw Invalid("несовместимый шейдер пресета.");
        }
        foreach (var item in manifest.Factory) {
            // Every factory file must be in the rfad style, with a Sha256 equal to that style's
            // digest and a matching blob size. Blake3 is only checked for form here; Prepare
            // compares it with the release.
            string style; if (item.Value == null || !manifest.Styles["rfad"].TryGetValue(item.Key, out style)
                || item.Value.Sha256 != style || item.Value.Size != blobs[style].Length || !Digest(item.Value.Blake3))
                throw Invalid("повреждён исходный комплект RFAD.");
        }
        return new RfadEnbPackage { Manifest = manifest, Blobs = blobs, Paths = paths };
    }
    /// <summary>
    /// Returns a new path-to-bytes map, but the arrays are the package's own blobs, so callers
    /// share them.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, byte[]> Files(string id) {
        System.Collections.Generic.Dictionary<string, string> known;
        if (!Package.Value.Manifest.Styles.TryGetValue(id ?? "", out known))
            throw Invalid("выбери пресет из списка.");
        return known.ToDictionary((f) => f.Key, (f) => Package.Value.Blobs[f.Value], System.StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the file is missing; a folder at the path or a file over 64 MiB throws.
    /// </summary>
    internal static byte[] Read(string root, string path) {
        var safe = RfadInstall.Safe(root, path);
        if (System.IO.Directory.Exists(safe)) throw Invalid("вместо файла найдена папка: " + path);
        if (!System.IO.File.Exists(safe)) return null;
        var fi = new System.IO.FileInfo(safe);
        if (fi.Length > 64 * 1048576) throw Invalid("слишком большой файл: " + path);
        return System.IO.File.ReadAllBytes(safe);
    }
    internal static string Selected(string root) {
        byte[] bytes = Read(root, ChoicePath);
        // No choice file means "current"; a stored choice must be a named preset, never "current".
        if (bytes == null) return "current";
        if (bytes.Length > 4096) throw Invalid("повреждён выбор пресета.");
        var choice = Decode<RfadEnbChoice>(bytes);
        if (choice == null || choice.Format != 1 || !Ids.Skip(1).Contains(choice.Id)) throw Invalid("неизвестный выбранный пресет.");
        return choice.Id;
    }
    static decimal Number(string value) {
        decimal result;
        // Parsed with the invariant culture and float style; text over 48 characters or values
        // outside -16..16 are rejected.
        if (value == null || value.Length > 48 || !decimal.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out result) || result < -16 || result > 16)
            throw Invalid("неверная ночная экспозиция.");
        return result;
    }
    internal static RfadEnbNight Nights(string root) {
        byte[] bytes = Read(root, NightPath);
        if (bytes == null) return null;
        if (bytes.Length > 1 << 20) throw Invalid("повреждены настройки ночей.");
        var night = Decode<RfadEnbNight>(bytes);
        // The record needs 1 to 2000 entries, each an owned ini file listed once. Each entry's
        // applied value must exceed its original by exactly NightLift, and the effect ini must be
        // present.
        if (night == null || night.Format != 1 || night.Values == null || night.Values.Length < 1 || night.Values.Length > 2000)
            throw Invalid("повреждены настройки ночей.");
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var value in night.Values) {
            if (value == null || !Ini(value.Path) || !Owned(value.Path) || !seen.Add(value.Path) ||
                Number(value.Applied) - Number(value.Original) != NightLift) throw Invalid("неверная запись ночной экспозиции.");
        }
        if (!seen.Contains(Effect)) throw Invalid("отсутствует основная настройка ночи.");
        return night;
    }
    internal static byte[] Exposure(byte[] bytes, string value) {
        // Validates the value before it is written into the section.
        Number(value);
        return RfadGraphics.Patch(bytes, (set) => set(Section, NightKey, value));
    }
    /// <summary>
    /// Breadth-first walk from enbseries that yields asset files as "/"-joined relative paths; it
    /// never yields the top-level enbseries.ini. It is lazy, so its limit of 10000 entries and its
    /// path checks throw only while the result is enumerated.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> Walk(string root) {
        var queue = new System.Collections.Generic.Queue<string>(new[] { "enbseries" });
        int entries = 0;
        while (queue.Count > 0) {
            var rel = queue.Dequeue();
            var folder = RfadInstall.Safe(root, rel);
            if (!System.IO.Directory.Exists(folder)) continue;
            foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(folder)) {
                if (++entries > 10000) throw Invalid("слишком много файлов ENB.");
                var item = rel + "/" + System.IO.Path.GetFileName(child);
                RfadInstall.Safe(root, item);
                if (System.IO.Directory.Exists(child)) queue.Enqueue(item);
                else if (Asset(item)) yield return item;
            }
        }
    }
    /// <summary>
    /// A null requested keeps the stored preset and a null bright keeps the current night state.
    /// Example: stored "kauz", requested "current", bright null with nights on → nothing changes
    /// and the method returns.
    /// </summary>
    internal static void Overlay(RfadGraphics service, RfadGraphicsPlan plan, string requested, bool? bright) {
        string root = service.Root;
        string current = Selected(root), id = requested ?? current;
        if (!Ids.Contains(id)) throw Invalid("выбери пресет из списка.");
        if (id == "current") id = current;
        var oldNight = Nights(root);
        bool light = bright ?? oldNight != null, replace = id != current;
        if (!replace && light == (oldNight != null)) return;
        service.Observe(plan, ChoicePath);
        service.Observe(plan, NightPath);
        if (replace || light) service.RequireEnbDependencies(plan);
        if (replace) {
            // With no stored choice, the stock RFAD files are taken as what is installed now.
            var old = Files(current == "current" ? "rfad" : current); var chosen = Files(id);
            var inventory = Walk(root).OrderBy((p) => p, System.StringComparer.OrdinalIgnoreCase).ToArray();
            // Any ENB asset on disk that no preset contains blocks the switch.
            foreach (var path in inventory) if (!Package.Value.Paths.Contains(path))
                throw Invalid("найден дополнительный файл " + path + ". Сохрани свой ENB отдельно перед сменой пресета.");
            // Chains onto any existing check so the commit walks the folder again and stops if its
            // file list changed after this inventory.
            var prior = plan.ValidateEnvironment;
            plan.ValidateEnvironment = delegate {
                if (prior != null) prior();
                if (!Walk(root).OrderBy((p) => p, System.StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(inventory, System.StringComparer.OrdinalIgnoreCase))
                    throw Invalid("состав файлов ENB изменился. Открой настройки заново.");
            };
            foreach (var path in Package.Value.Paths.OrderBy((p) => p, System.StringComparer.OrdinalIgnoreCase)) {
                byte[] next; chosen.TryGetValue(path, out next);
                // A path absent from both presets may be this user's own effect.
                if (next == null && !old.ContainsKey(path)) {
                    var local = service.Observe(plan, path);
                    if (local != null && !Package.Value.Manifest.Styles.Values.Any((s) => s.ContainsKey(path) && s[path] == RfadGraphics.Hash(local)))
                        throw Invalid("найдена личная правка другого пресета: " + path + ". Сохрани её отдельно перед сменой ENB.");
                }
                if (path == "enbseries.ini" && next != null) {
                    // UseEffect is the currently activated effect name; keep the local value.
                    string use = RfadGraphics.Get(RfadGraphics.Text(service.Current(plan, path)), "GLOBAL", "UseEffect");
                    if (use != null) next = RfadGraphics.Patch(next, (set) => set("GLOBAL", "UseEffect", use));
                }
                // Passes null for paths the chosen preset lacks, as Prepare does for stale files.
                service.Put(plan, path, next);
            }
            service.Put(plan, ChoicePath, Encode(new RfadEnbChoice { Id = id }));
        }
        // Undoes the old lift in files the preset switch did not rewrite. Example: applied 1.25
        // still on disk → restored to 0.5; a value since changed to 2.0 is left.
        if (oldNight != null) foreach (var value in oldNight.Values) {
            if (replace && plan.Files.Any((f) => f.Path.Equals(value.Path, System.StringComparison.OrdinalIgnoreCase))) continue;
            var bytes = service.Current(plan, value.Path);
            if (bytes == null) continue;
            string now = RfadGraphics.Get(RfadGraphics.Text(bytes), Section, NightKey);
            if (now != null && Number(now) == Number(value.Applied))
                service.Put(plan, value.Path, Exposure(bytes, value.Original));
        }
        byte[] nightRecord = null;
        if (light) {
            // The lift is applied only on the package's shared shader, checked on the planned
            // content.
            if (RfadGraphics.Hash(service.Current(plan, "enbseries/enbeffect.fx")) != Package.Value.Manifest.ShaderHash)
                throw Invalid("светлые ночи требуют совместимого шейдера. Выбери один из встроенных пресетов.");
            var values = new System.Collections.Generic.List<NightValue>();
            // Ini files on disk plus every planned file, deduplicated and sorted. Current returns
            // planned bytes where the plan already changed a file.
            var candidates = Walk(root).Concat(plan.Files.Select((f) => f.Path)).Where(Ini)
                .Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy((f) => f, System.StringComparer.OrdinalIgnoreCase);
            foreach (var rel in candidates) {
                var bytes = service.Current(plan, rel);
                if (bytes == null) continue;
                var text = RfadGraphics.Text(bytes);
                string old = null;
                // Any file mentioning the key must belong to the package. If the key has no value
                // in Section, Number(null) throws. Example: "-1.5" becomes "-0.75".
                if (text.Contains(NightKey)) {
                    if (!Owned(rel)) throw Invalid("неподдерживаемая ночная настройка в " + rel);
                    old = RfadGraphics.Get(text, Section, NightKey);
                    string value = (Number(old) + NightLift).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
                    Number(value); values.Add(new NightValue { Path = rel, Original = old, Applied = value });
                    service.Put(plan, rel, Exposure(bytes, value));
                }
            }
            // Same limits Nights later enforces; the effect path comparison here is
            // case-sensitive.
            if (values.Count > 2000 || !values.Any((v) => v.Path == Effect)) throw Invalid("не найдена настройка ночной экспозиции.");
            nightRecord = Encode(new RfadEnbNight { Values = values.ToArray() });
        }
        // A null record marks bright nights as off.
        service.Put(plan, NightPath, nightRecord);
    }
    /// <summary>
    /// Each profile folder under .rfad-graphics goes through NoLinks, and an existing pending.txt
    /// blocks unless it is the path given in except.
    /// </summary>
    internal static void RequireSettled(string root, string except = null) {
        string store = RfadInstall.Safe(root, ".rfad-graphics");
        if (!System.IO.Directory.Exists(store)) return;
        var profiles = System.IO.Directory.GetDirectories(store);
        if (profiles.Length > 1000) throw Invalid("слишком много профилей настроек.");
        foreach (var profile in profiles) {
            CollectionLocations.NoLinks(profile);
            var rel = ".rfad-graphics/" + System.IO.Path.GetFileName(profile) + "/pending.txt";
            if (rel != except && Read(root, rel) != null) throw Invalid("не завершено сохранение графики. Открой настройки и нажми «Вернуть предыдущие».");
        }
    }
}
#endregion
