/*
 * Lets a user switch a modded game profile between two appearance modes: "pelvarix" enables the
 * visual pack line in modlist.txt, "rfad" keeps it disabled, and both modes disable every donor
 * mod. The mode is saved to choice.json. A manifest is read from assets and checked strictly by
 * Manifest. Scan and Verify match the installed pack and donor folders against that manifest, and
 * Verify keeps a protected cache of file stamps so later runs can skip hashing. SetCore plans the
 * new modlist with PlanFor, writes backups and a protected journal (pending.bin), then Complete
 * writes plugins, modlist and choice in that order and deletes the journal last. Because of that
 * order, Recover can finish an interrupted switch on the next run. All shared state lives in files
 * under the root, so almost every step re-reads them to notice changes made meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class RfadAppearance {
    /// <summary>
    /// Mod and SupportMod are the exact names matched on modlist lines. Prefix and SupportPrefix
    /// are root-relative folders with forward slashes and a trailing slash, so Prefix plus a
    /// manifest path gives the key used by Payload, Scan and Verify.
    /// </summary>
    internal const string Mod = "Pelvarix - RFAD Visual Pack";
    internal const string Product = "RFAD-Pelvarix-Appearance";
    internal const string SupportMod = "Pelvarix - RFAD Visual Support";
    internal const string SupportPrefix = "MO2/mods/Pelvarix - RFAD Visual Support/";
    internal const string LegacyResource = "RfadAppearance.r1.json";
    /// <summary>
    /// The three digests of earlier manifests that are accepted for migration; PriorResource maps
    /// each one to the embedded resource that must hash to it.
    /// </summary>
    internal const string LegacyHash = "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f";
    internal const string R3Hash = "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a";
    internal const string R2Hash = "bf5e9bb2bba7f8ac94913ba10f1b02256e6dfcdb96bd7a28776e6403e18e2587";
    internal const string Prefix = "MO2/mods/Pelvarix - RFAD Visual Pack/";
    internal const string Description = "MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json";
    internal const string MenuFogPath = "meshes/interface/intmenufogparticles.nif";
    internal const string MenuFogResource = "RfadMenuFog.nif";
    /// <summary>
    /// RepairMenuFog acts only when the manifest entry for MenuFogPath carries exactly this digest
    /// and a size of 7847 bytes.
    /// </summary>
    private const string MenuFogHash = "39d486b9418f066dc097ea6a4883c2f2be76da64202ff83e6dd111a436057985";
    internal const string ModlistPath = "MO2/profiles/RFAD - Pelvarix pack/modlist.txt";
    /// <summary>
    /// State folder: choice.json is plain JSON, while pending.bin (the switch journal) and
    /// verified.bin (the stamp cache) are encrypted with Protect under different kinds.
    /// </summary>
    internal const string State = ".rfad-appearance/";
    internal const string ChoicePath = ".rfad-appearance/choice.json";
    internal const string PendingPath = ".rfad-appearance/pending.bin";
    internal const string CachePath = ".rfad-appearance/verified.bin";
    /// <summary>
    /// Throws for as long as a journal exists; only the end of Complete deletes it.
    /// </summary>
    internal static void RequireSettled(string root) { if (File.Exists(RfadInstall.Safe(root, PendingPath))) throw new IOException("Изменение оформления не завершено. Открой настройки окружения или проверку файлов."); }
    /// <summary>
    /// A fresh serializer on each call, with a 32 MiB input limit and a nesting depth of 16.
    /// </summary>
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 16 }; }
    /// <summary>
    /// Adds the prefix only once, so wrapping an already wrapped message keeps it unchanged; null
    /// text becomes the bare prefix.
    /// </summary>
    private static IOException Invalid(string text) { return new IOException((text ?? "").StartsWith("Окружение RFAD: ", StringComparison.Ordinal) ? text : "Окружение RFAD: " + text); }
    /// <summary>
    /// Paths of 240 or more characters get the extended-length prefix so Win32 calls accept them;
    /// shorter or already prefixed paths pass through.
    /// </summary>
    private static string Native(string path) { return !path.StartsWith(@"\\?\", StringComparison.Ordinal) && path.Length >= 240 ? @"\\?\" + path : path; }
    private static string Safe(string root, string path) { return RfadInstall.Safe(root, path); }
    /// <summary>
    /// Treats two nulls as equal and null against non-null as different, so "file absent" compares
    /// like a value when Read results are checked.
    /// </summary>
    private static bool Equal(byte[] a, byte[] b) { return a == null ? b == null : b != null && a.SequenceEqual(b); }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, which is the same shape Digest accepts for manifest
    /// entries.
    /// </summary>
    internal static string Hash(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    private static string HashFile(string path) { using (SHA256 h = SHA256.Create()) using (Stream s = File.OpenRead(Native(path))) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    private static byte[] Encode(object data) { return Utf8.GetBytes(Json().Serialize(data)); }
    /// <summary>
    /// Utf8 is built to throw on invalid bytes, so a corrupt file fails here rather than decoding
    /// to replacement characters; a leading BOM character is dropped.
    /// </summary>
    private static string Text(byte[] data) { try { return Utf8.GetString(data).TrimStart('\uFEFF'); } catch (DecoderFallbackException) { throw Invalid("неверная кодировка настроек."); } }
    private static bool Mode(string mode) { return mode == "pelvarix" || mode == "rfad"; }
    /// <summary>
    /// Any unknown mode string, including null, gets the "not chosen" label.
    /// </summary>
    public static string Label(string mode) { return mode == "pelvarix" ? "Графика Pelvarix" : mode == "rfad" ? "Без дополнительного пака" : "Не выбрано"; }
    private static byte[] Embedded(string name) { using (Stream value = Assets.Open(name)) using (MemoryStream copy = new MemoryStream()) { value.CopyTo(copy); return copy.ToArray(); } }
    /// <summary>
    /// Returns null when the file is missing and throws when a folder is there instead or the size
    /// is over the limit (4 MiB by default). Callers use null to mean "absent", for example a
    /// missing choice.json.
    /// </summary>
    internal static byte[] Read(string root, string path, int limit = 4 * 1024 * 1024) {
        string full = Safe(root, path);
        if (Directory.Exists(Native(full))) throw Invalid("вместо служебного файла найдена папка.");
        if (!File.Exists(Native(full))) return null;
        if (new FileInfo(Native(full)).Length > limit) throw Invalid("слишком большой служебный файл.");
        return File.ReadAllBytes(Native(full));
    }
    /// <summary>
    /// Serializer and decoding errors are turned into IOException, so callers only need to catch
    /// one exception type.
    /// </summary>
    private static T Decode<T>(byte[] data, string message) {
        try { return Json().Deserialize<T>(Text(data)); }
        catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is DecoderFallbackException) { throw Invalid(message); }
    }
    /// <summary>
    /// Requires exactly 64 lowercase hex digits; \z, unlike $, does not allow a trailing newline.
    /// </summary>
    private static bool Digest(string value) { return Regex.IsMatch(value ?? "", @"\A[0-9a-f]{64}\z"); }
    /// <summary>
    /// Accepts only relative forward-slash paths of up to 900 characters. Empty segments (leading,
    /// trailing or doubled slashes), "." and "..", segments ending in a dot or space, invalid
    /// file-name characters and device names such as "con" or "con.txt" are all rejected.
    /// </summary>
    private static void PathCheck(string path) {
        if (string.IsNullOrEmpty(path) || path.Length > 900 || path.IndexOf('\\') >= 0 || Path.IsPathRooted(path)) throw Invalid("недопустимый путь в пакете.");
        foreach (string segment in path.Split('/')) if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(segment, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw Invalid("недопустимый путь в пакете.");
    }
    /// <summary>
    /// Only top-level files count: "readme.txt" is inert but "docs/readme.txt" is not. Scan and
    /// Verify skip inert donor files, so they may be added or changed freely.
    /// </summary>
    private static bool Inert(string path) { return path.IndexOf('/') < 0 && (path.Equals("meta.ini", StringComparison.OrdinalIgnoreCase) || new[] { ".txt", ".md", ".pdf" }.Contains(Path.GetExtension(path).ToLowerInvariant())); }
    /// <summary>
    /// A manifest has the support mod when its revision is r2 or when world plugins are enabled.
    /// </summary>
    private static bool HasSupport(RfadAppearanceManifest m) { return m.Revision == "20261022-r2" || RfadWorldPlugins.Enabled(m); }
    private static bool PriorHash(string h) { return h == LegacyHash || h == R2Hash || h == R3Hash; }
    private static string PriorResource(string h) { if (h == LegacyHash) return LegacyResource; if (h == R2Hash) return "RfadAppearance.r2.json"; if (h == R3Hash) return "RfadAppearance.r3.json"; throw Invalid("неизвестное предыдущее описание пакета."); }
    /// <summary>
    /// The modlist names this code manages: every donor, plus the pack and, when present, the
    /// support mod.
    /// </summary>
    private static IEnumerable<string> Owned(RfadAppearanceManifest m) { return m.Donors.Concat(HasSupport(m) ? new[] { Mod, SupportMod } : new[] { Mod }); }
    /// <summary>
    /// Null file entries still produce a key (prefix plus an empty path), so Manifest can reach
    /// them and reject them with its own message.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, RfadAppearanceFile>> Payload(RfadAppearanceManifest m) { return m.Files.Select(f => new KeyValuePair<string, RfadAppearanceFile>(Prefix + (f == null ? "" : f.Path), f)).Concat(HasSupport(m) ? m.SupportFiles.Select(f => new KeyValuePair<string, RfadAppearanceFile>(SupportPrefix + (f == null ? "" : f.Path), f)) : Enumerable.Empty<KeyValuePair<string, RfadAppearanceFile>>()); }
    /// <summary>
    /// Parses the manifest and rejects it unless every structural rule holds, then hands the
    /// world-plugin parts to RfadWorldPlugins.Validate. Allowed revisions are r1, r2 or any
    /// revision with world plugins. MinimumSequence must be 9 for r4, 8 for other world-plugin
    /// manifests and 6 otherwise.
    /// </summary>
    private static RfadAppearanceManifest Manifest(byte[] bytes) {
        RfadAppearanceManifest m = Decode<RfadAppearanceManifest>(bytes, "повреждено описание пакета.");
        if (m == null || m.Format != 1 || m.Product != Product || m.Mod != Mod || (m.Revision != "20261022-r1" && m.Revision != "20261022-r2" && !RfadWorldPlugins.Enabled(m)) || (m.MinimumSequence != (m.Revision == "20261104-r4" ? 9 : RfadWorldPlugins.Enabled(m) ? 8 : 6)) || m.Files == null || m.Files.Length < 1 || m.Files.Length > 80000 || m.Donors == null || m.Donors.Length < 1 || m.Donors.Length > 100 || m.DonorFiles == null || m.DonorFiles.Length > 50000 || m.Donors.Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Donors.Length || m.PriorityAnchors == null || m.PriorityAnchors.Length < 1 || m.PriorityAnchors.Any(s => !m.Donors.Contains(s, StringComparer.Ordinal))) throw Invalid("неизвестный состав графического пакета.");
        // Donor names become single folder names under the mods folder, so a slash is refused, and
        // they may not clash with the two pack names.
        foreach (string mod in m.Donors) { PathCheck(mod); if (mod.Contains("/") || mod == Mod || mod == SupportMod) throw Invalid("недопустимое имя исходного мода."); }
        // A manifest without support must list exactly the built-in DonorNames (order ignored) and
        // carry no support fields.
        if (!HasSupport(m) && (!m.Donors.OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(DonorNames.OrderBy(s => s, StringComparer.Ordinal), StringComparer.Ordinal) || m.SupportMod != null || (m.SupportFiles != null && m.SupportFiles.Length > 0))) throw Invalid("изменено описание прежнего пакета.");
        if (HasSupport(m) && (m.SupportMod != SupportMod || m.SupportFiles == null || m.SupportFiles.Length < 1 || m.SupportFiles.Length > 80000 || m.SupportPriorityAnchors == null || m.SupportPriorityAnchors.Length < 1 || m.SupportPriorityAnchors.Any(s => !m.Donors.Contains(s, StringComparer.Ordinal)))) throw Invalid("неполный пакет необходимых ресурсов.");
        // The protected list must be non-empty and may not name, in any letter case, any mod this
        // switch edits.
        if (m.Protected == null || m.Protected.Length == 0 || m.Protected.Any(s => Owned(m).Contains(s, StringComparer.OrdinalIgnoreCase))) throw Invalid("пакет затрагивает защищённый мод.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each payload file must be 1 byte to 512 MiB, carry both digests, have a unique key, and
        // be meta.ini, a meshes .nif or a textures .dds. With world plugins enabled, resources
        // that RfadWorldPlugins allows are accepted too.
        foreach (var file in Payload(m)) { var f = file.Value; if (f == null) throw Invalid("неверная запись файла."); PathCheck(f.Path); if (f.Size < 1 || f.Size > 512L * 1024 * 1024 || !Digest(f.Sha256) || !Digest(f.Blake3) || !seen.Add(file.Key) || (f.Path != "meta.ini" && !Regex.IsMatch(f.Path, @"\A(?:meshes/.+\.nif|textures/.+\.dds)\z", RegexOptions.IgnoreCase) && (!RfadWorldPlugins.Enabled(m) || !RfadWorldPlugins.Resource(f.Path)))) throw Invalid("неверный ресурс в пакете."); }
        if (HasSupport(m)) {
            string[] neutral = m.BaseFallbackPaths ?? new string[0];
            foreach (string path in neutral) PathCheck(path);
            // BaseFallbackPaths must be exactly the non-meta paths found in both file lists. For
            // example, with pack files a.nif and b.dds and support files b.dds and c.nif, the list
            // must be just b.dds.
            var expected = m.Files.Where(f => f.Path != "meta.ini").Select(f => f.Path).Intersect(m.SupportFiles.Where(f => f.Path != "meta.ini").Select(f => f.Path), StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            if (neutral.Length > 20000 || neutral.Distinct(StringComparer.OrdinalIgnoreCase).Count() != neutral.Length || !expected.SequenceEqual(neutral.OrderBy(s => s, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)) throw Invalid("не подтверждён приоритет общих ресурсов графики.");
        }
        // The same set is reused for donor keys of the form "mod/path".
        seen.Clear();
        // Unlike payload files, donor files may be empty (size 0).
        foreach (var f in m.DonorFiles) { if (f == null || !m.Donors.Contains(f.Mod, StringComparer.Ordinal)) throw Invalid("неизвестный исходный мод."); PathCheck(f.Path); if (f.Size < 0 || f.Size > 512L * 1024 * 1024 || !Digest(f.Sha256) || !seen.Add(f.Mod + "/" + f.Path)) throw Invalid("неверная запись исходного файла."); }
        // Every donor needs at least one file entry so that Scan has something to check.
        if (m.Donors.Any(n => !m.DonorFiles.Any(f => f.Mod == n))) throw Invalid("неполное описание исходных модов.");
        RfadWorldPlugins.Validate(m);
        return m;
    }
    /// <summary>
    /// Missing bytes mean no saved choice and give null; present bytes must decode to a known mode,
    /// a well-formed manifest digest and the fixed profile name.
    /// </summary>
    private static RfadAppearanceChoice Choice(byte[] bytes) { if (bytes == null) return null; RfadAppearanceChoice c = Decode<RfadAppearanceChoice>(bytes, "сохранённый выбор повреждён; файл оставлен без изменений."); if (c == null || c.Format != 1 || c.Product != Product || !Mode(c.Mode) || !Digest(c.ManifestHash) || c.Profile != "RFAD - Pelvarix pack") throw Invalid("неизвестный сохранённый выбор."); return c; }
    /// <summary>
    /// Walks a folder tree with an explicit stack and passes every folder and file to
    /// CollectionLocations.NoLinks. It stops at 16000 folders or 80000 files and returns relative
    /// forward-slash paths sorted without regard to case. The extended-length prefix is stripped
    /// from each result so that cutting start.Length + 1 characters lines up with start, which has
    /// no prefix.
    /// </summary>
    private static string[] Inventory(string root, string prefix) {
        string start = Safe(root, prefix.TrimEnd('/')); if (!Directory.Exists(Native(start))) throw Invalid("не найден мод «" + prefix.Split('/').Where(s => s.Length > 0).Last() + "». Обнови сборку.");
        var files = new List<string>(); var stack = new Stack<string>(); stack.Push(start); int count = 0;
        while (stack.Count > 0) { string current = stack.Pop(); CollectionLocations.NoLinks(current); if (++count > 16000) throw Invalid("слишком много папок в моде."); foreach (string dir in Directory.GetDirectories(Native(current))) { string value = dir.StartsWith(@"\\?\") ? dir.Substring(4) : dir; CollectionLocations.NoLinks(value); stack.Push(value); } foreach (string file in Directory.GetFiles(Native(current))) { string value = file.StartsWith(@"\\?\") ? file.Substring(4) : file; CollectionLocations.NoLinks(value); files.Add(value.Substring(start.Length + 1).Replace('\\', '/')); if (files.Count > 80000) throw Invalid("слишком много файлов в моде."); } }
        return files.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// A stamp is size, last-write ticks and creation ticks; a missing file throws instead of
    /// returning a stamp.
    /// </summary>
    private static long[] Stamp(string root, string path) { FileInfo f = new FileInfo(Native(Safe(root, path))); if (!f.Exists) throw Invalid("не найден " + path + ". Проверь файлы сборки."); return new[] { f.Length, f.LastWriteTimeUtc.Ticks, f.CreationTimeUtc.Ticks }; }
    /// <summary>
    /// Checks that the pack folder holds exactly the manifest files plus appearance.json and that
    /// the support folder matches SupportFiles. It also checks sizes, that the installed
    /// description equals the bytes in use, and that each donor folder holds only known or inert
    /// files, with every non-optional file present. Returns stamps keyed by root-relative path.
    /// </summary>
    private static Dictionary<string, long[]> Scan(string root, RfadAppearanceManifest m, byte[] description) {
        var stamps = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        string[] found = Inventory(root, Prefix), wanted = m.Files.Select(f => f.Path).Concat(new[] { "appearance.json" }).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
        if (!found.SequenceEqual(wanted, StringComparer.OrdinalIgnoreCase)) throw Invalid("в новом пакете есть отсутствующие или посторонние файлы. Проверь файлы сборки.");
        if (HasSupport(m) && !Inventory(root, SupportPrefix).SequenceEqual(m.SupportFiles.Select(f => f.Path).OrderBy(s => s, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)) throw Invalid("в пакете необходимых ресурсов есть отсутствующие или посторонние файлы.");
        foreach (var file in Payload(m)) { long[] stamp = Stamp(root, file.Key); if (stamp[0] != file.Value.Size) throw Invalid("изменён размер " + file.Value.Path + ". Проверь файлы сборки."); stamps.Add(file.Key, stamp); }
        // Installed description bytes must be identical to the manifest in use, which ties the
        // installed pack to that manifest.
        if (!Equal(description, Read(root, Description, 16 * 1024 * 1024))) throw Invalid("описание установленного пакета отличается от проверенного.");
        stamps.Add(Description, Stamp(root, Description));
        foreach (string mod in m.Donors) {
            string folder = "MO2/mods/" + mod + "/"; string[] present = Inventory(root, folder);
            Dictionary<string, RfadAppearanceFile> known = m.DonorFiles.Where(f => f.Mod == mod && !Inert(f.Path)).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            // Any extra non-inert file in a donor folder aborts the switch, so files the user
            // added are never silently disabled.
            foreach (string path in present) { if (Inert(path)) continue; RfadAppearanceFile entry; if (!known.TryGetValue(path, out entry)) throw Invalid("в «" + mod + "» есть свои дополнительные файлы. Они сохранены; переключение отменено."); long[] stamp = Stamp(root, folder + path); if (stamp[0] != entry.Size) throw Invalid("исходный мод «" + mod + "» изменён. Переключение отменено."); stamps.Add(folder + path, stamp); }
            // Entries marked Optional may be missing; every other known donor file must be
            // present.
            foreach (RfadAppearanceFile item in known.Values) if (!item.Optional && !present.Contains(item.Path, StringComparer.OrdinalIgnoreCase)) throw Invalid("не найден исходный ресурс «" + mod + "». Проверь файлы сборки.");
        }
        return stamps;
    }
    /// <summary>
    /// The entropy mixes the upper-cased root and the kind, so a blob protected for "cache" will
    /// not unprotect as a "journal", and a blob from another root will not unprotect here.
    /// </summary>
    private static byte[] Entropy(string root, string kind) { return Utf8.GetBytes("RFAD-Pelvarix-Appearance|" + root.ToUpperInvariant() + "|" + kind); }
    internal static byte[] Protect(string root, string kind, byte[] bytes) { return ProtectedData.Protect(bytes, Entropy(root, kind), DataProtectionScope.CurrentUser); }
    /// <summary>
    /// A blob from another user, another root or another kind, or a damaged one, becomes
    /// IOException.
    /// </summary>
    internal static byte[] Unprotect(string root, string kind, byte[] bytes) { try { return ProtectedData.Unprotect(bytes, Entropy(root, kind), DataProtectionScope.CurrentUser); } catch (CryptographicException) { throw Invalid("служебная запись повреждена или относится к другой установке."); } }
    /// <summary>
    /// True only when both maps have the same keys and identical three-value stamps; null on either
    /// side is false.
    /// </summary>
    private static bool SameStamps(Dictionary<string, long[]> a, Dictionary<string, long[]> b) { return a != null && b != null && a.Count == b.Count && a.All(p => b.ContainsKey(p.Key) && p.Value != null && p.Value.SequenceEqual(b[p.Key])); }
    /// <summary>
    /// Writes to a uniquely named temp file with CreateNew and flushes it to disk, then replaces or
    /// moves it into place, so readers see either the old file or the new one. With replace false,
    /// the move fails if the target exists, which Backup and journal creation use to avoid
    /// overwriting. The finally block removes a leftover temp file. The parent folder is taken up
    /// to the last backslash of the path that Safe returns.
    /// </summary>
    internal static void Atomic(string root, string path, byte[] bytes, bool replace = true) { string full = Safe(root, path), parent = full.Substring(0, full.LastIndexOf('\\')); Directory.CreateDirectory(Native(parent)); CollectionLocations.NoLinks(parent); string temp = full + ".tmp-" + Guid.NewGuid().ToString("N"); try { using (FileStream stream = new FileStream(Native(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } CollectionLocations.NoLinks(full); if (replace && File.Exists(Native(full))) File.Replace(Native(temp), Native(full), null, true); else File.Move(Native(temp), Native(full)); } finally { if (File.Exists(Native(temp))) File.Delete(Native(temp)); } }
    /// <summary>
    /// Restores the menu fog mesh from the embedded copy when the installed one is wrong. Before
    /// doing anything it needs the manifest entry to match the known size and digest and the
    /// installed description to equal desc; otherwise it returns without changes. It re-reads the
    /// description right before writing and re-hashes the file afterwards.
    /// </summary>
    private static void RepairMenuFog(string root, RfadAppearanceManifest spec, byte[] desc, Action idle, Func<string, byte[]> assets) {
        RfadAppearanceFile wanted = spec.Files.SingleOrDefault(f => f.Path == MenuFogPath);
        if (wanted == null || wanted.Size != 7847 || wanted.Sha256 != MenuFogHash || !Equal(Read(root, Description, 32 * 1024 * 1024), desc)) return;
        if (idle != null) idle();
        string relative = Prefix + "meshes/interface/intmenufogparticles.nif", full = Safe(root, relative);
        FileInfo current = new FileInfo(Native(full));
        if (current.Exists && current.Length == wanted.Size && HashFile(full) == wanted.Sha256) return;
        byte[] bytes = assets(MenuFogResource);
        // The embedded copy must match the size, the SHA-256 and the Blake3 field (via
        // RfadCodec.Hash) before it may overwrite anything.
        if (bytes == null || bytes.LongLength != wanted.Size || Hash(bytes) != wanted.Sha256 || RfadCodec.Hash(bytes) != wanted.Blake3) throw Invalid("не удалось подтвердить встроенный файл эффекта меню. Проверь файлы сборки.");
        if (idle != null) idle();
        if (!Equal(Read(root, Description, 32 * 1024 * 1024), desc)) throw Invalid("описание пакета изменилось во время восстановления.");
        Atomic(root, relative, bytes, true);
        if (HashFile(full) != wanted.Sha256) throw Invalid("не удалось восстановить файл эффекта меню. Проверь файлы сборки.");
    }
    /// <summary>
    /// Runs Scan, then accepts a cache entry only for the same root, manifest hash and identical
    /// stamps; otherwise it hashes every file. Unless force is set, a valid cache skips hashing
    /// entirely. A cache that cannot be unprotected or decoded counts as a miss, because its
    /// IOException is swallowed.
    /// </summary>
    private static Dictionary<string, long[]> Verify(string root, RfadAppearanceManifest m, byte[] desc, bool force = false) {
        Dictionary<string, long[]> stamps = Scan(root, m, desc); string manifestHash = Hash(desc); byte[] cache = Read(root, CachePath, 16 * 1024 * 1024);
        if (!force && cache != null) { try { RfadAppearanceCache data = Decode<RfadAppearanceCache>(Unprotect(root, "cache", cache), "неверная проверка файлов."); if (data != null && data.Format == 1 && data.Root == root && data.ManifestHash == manifestHash && SameStamps(data.Stamps, stamps)) return stamps; } catch (IOException) { } }
        // Manifest rules keep payload and donor keys apart, since donors may not be named after
        // either pack.
        var expected = Payload(m).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase); foreach (var f in m.DonorFiles) if (!Inert(f.Path)) expected.Add("MO2/mods/" + f.Mod + "/" + f.Path, f);
        // The description is skipped because Scan already compared it byte for byte. After each
        // hash the stamp is read again, so a file rewritten during hashing with the same size is
        // still caught.
        foreach (var entry in stamps) { if (entry.Key == Description) continue; var f = expected[entry.Key]; if (HashFile(Safe(root, entry.Key)) != f.Sha256 || !entry.Value.SequenceEqual(Stamp(root, entry.Key))) throw Invalid("файл «" + entry.Key + "» изменён. Сохрани свои правки отдельно и проверь сборку."); }
        // A second full scan must give identical stamps before the result is cached.
        if (!SameStamps(stamps, Scan(root, m, desc))) throw Invalid("файлы менялись во время проверки.");
        Atomic(root, CachePath, Protect(root, "cache", Encode(new RfadAppearanceCache { Root = root, ManifestHash = manifestHash, Stamps = stamps })), true);
        return stamps;
    }
    /// <summary>
    /// Always plans against the embedded current manifest, not against a prior one chosen by
    /// ForInstallation.
    /// </summary>
    internal static byte[] Plan(byte[] before, string mode) { return PlanFor(before, mode, Manifest(Embedded("RfadAppearance.json"))); }
    /// <summary>
    /// Turns modlist bytes into the target modlist. It disables every donor, removes any old pack
    /// lines and reinserts them before the first anchor line. For example, "+D1\n+D2\n" with donors
    /// D1 and D2, anchor D2, no support and mode "rfad" becomes "-D1\n-Mod\n-D2\n". Newline style
    /// and a UTF-8 BOM are kept as they were.
    /// </summary>
    private static byte[] PlanFor(byte[] before, string mode, RfadAppearanceManifest spec) {
        if (!Mode(mode) || before == null) throw Invalid("неизвестный режим или отсутствует профиль.");
        // A single CRLF anywhere makes every inserted line use CRLF.
        string text = Text(before), newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // Trimming each line removes the CR as well, so a bare owned name with no +/- marker is
        // caught whatever the line endings.
        foreach (string s in text.Split('\n').Select(s => s.Trim())) if (Owned(spec).Contains(s, StringComparer.OrdinalIgnoreCase)) throw Invalid("у графического мода отсутствует отметка включения.");
        // A line matches only with a leading + or - and the exact name, followed by optional
        // spaces and tabs. Duplicates are refused for every owned mod, but only donors have to be
        // present.
        foreach (string mod in Owned(spec)) { MatchCollection found = Regex.Matches(text, @"(?im)^[ \t]*[+-]" + Regex.Escape(mod) + @"[ \t]*\r?(?:\n|\z)"); if (found.Count > 1) throw Invalid("дублируется «" + mod + "» в профиле."); if (found.Count == 0 && spec.Donors.Contains(mod, StringComparer.Ordinal)) throw Invalid("не найден исходный мод «" + mod + "» в профиле. Обнови сборку."); }
        // Only the marker changes to "-"; the indent and anything after the name, including a
        // trailing CR, are kept.
        foreach (string donor in spec.Donors) { text = Regex.Replace(text, @"(?im)^([ \t]*)[+-](" + Regex.Escape(donor) + @"[ \t]*\r?$)", m => m.Groups[1].Value + "-" + m.Groups[2].Value); }
        // Earlier checks ensure at most one line per pack, so this removes it if present and the
        // insert below writes a fresh line.
        foreach (string pack in HasSupport(spec) ? new[] { Mod, SupportMod } : new[] { Mod }) { MatchCollection old = Regex.Matches(text, @"(?im)^[ \t]*[+-]" + Regex.Escape(pack) + @"[ \t]*\r?(?:\n|\z)"); if (old.Count == 1) text = text.Remove(old[0].Index, old[0].Length); }
        IEnumerable<string> names = HasSupport(spec) ? spec.PriorityAnchors.Concat(spec.SupportPriorityAnchors) : spec.PriorityAnchors;
        // Any line starting with "-" counts as a separator, and its trimmed name is matched
        // against the anchors regardless of case. Since anchors are donors and donors were just
        // disabled, their lines qualify, and the first one in file order is used.
        Match[] separators = Regex.Matches(text, @"(?m)^[ \t]*-([^\r\n]+)\r?(?:\n|\z)").Cast<Match>().Where(m => names.Contains(m.Groups[1].Value.Trim(), StringComparer.OrdinalIgnoreCase)).ToArray();
        if (separators.Length == 0) throw Invalid("не найдена позиция графики в профиле.");
        // With world plugins, the support line goes before the first anchor, and then the pack
        // line goes before the first +/- line of the whole file, which puts it above everything.
        // Otherwise both go before the anchor, pack first. The support line is always enabled; the
        // pack line is "+" for "pelvarix" and "-" for "rfad".
        if (RfadWorldPlugins.Enabled(spec)) { text = text.Insert(separators[0].Index, "+Pelvarix - RFAD Visual Support" + newline); Match visualPack = Regex.Match(text, @"(?m)^[ \t]*[+-]"); if (!visualPack.Success) throw Invalid("не найдена позиция графического пака."); text = text.Insert(visualPack.Index, (mode == "pelvarix" ? "+" : "-") + Mod + newline); } else text = text.Insert(separators[0].Index, (mode == "pelvarix" ? "+" : "-") + Mod + newline + (HasSupport(spec) ? "+Pelvarix - RFAD Visual Support" + newline : ""));
        // Text stripped any BOM, so it is put back only when the original bytes began with one.
        return (before.Length >= 3 && before[0] == 0xef && before[1] == 0xbb && before[2] == 0xbf ? new byte[] { 0xef, 0xbb, 0xbf } : new byte[0]).Concat(Utf8.GetBytes(text)).ToArray();
    }
    /// <summary>
    /// Builds a snapshot from raw reads of choice, modlist, journal, plugins and load order. Only
    /// IOException thrown inside the try sets Ready to false with the message as Status. Errors
    /// from Choice or the version check happen earlier and propagate to the caller.
    /// </summary>
    private static RfadAppearanceSnapshot InspectCore(string root, byte[] desc, RfadAppearanceManifest spec, bool verifyFiles = true) {
        byte[] pref = Read(root, ChoicePath, 4 * 1024 * 1024), list = Read(root, ModlistPath, 4 * 1024 * 1024), pending = Read(root, PendingPath, 16 * 1024 * 1024);
        RfadAppearanceChoice choice = Choice(pref);
        // Under a support manifest, a saved choice must point at the current manifest or one of
        // the three known earlier ones.
        if (HasSupport(spec) && choice != null && choice.ManifestHash != Hash(desc) && !PriorHash(choice.ManifestHash)) throw Invalid("сохранённый выбор относится к неизвестной версии пакета.");
        // With no stored choice, the mode defaults to "pelvarix".
        var result = new RfadAppearanceSnapshot { Root = root, Mode = choice == null ? "pelvarix" : choice.Mode, HasChoice = choice != null, Pending = pending != null, Modlist = list, Preference = pref, PendingBytes = pending, WorldPlugins = Read(root, "MO2/profiles/RFAD - Pelvarix pack/plugins.txt", 4 * 1024 * 1024), WorldOrder = Read(root, "MO2/profiles/RFAD - Pelvarix pack/loadorder.txt", 4 * 1024 * 1024), ManifestHash = Hash(desc) };
        // PlanFor also runs when no choice is saved, so a malformed modlist makes the snapshot not
        // Ready. Reconciling is needed when a saved choice exists and the modlist, the manifest
        // hash or the world plugins differ from what that choice implies.
        try { if (list == null) throw Invalid("сначала установи RFAD."); if (verifyFiles) Scan(root, spec, desc); byte[] planned = PlanFor(list, result.Mode, spec); result.Ready = true; result.NeedsReconcile = choice != null && (!Equal(list, planned) || choice.ManifestHash != result.ManifestHash || !RfadWorldPlugins.Matches(root, spec, result.Mode)); result.Status = choice == null ? "Выбери оформление окружения." : result.NeedsReconcile ? "Сохранённый выбор будет восстановлен." : "Выбор сохранён."; }
        catch (IOException error) { result.Ready = false; result.Status = error.Message; }
        return result;
    }
    /// <summary>
    /// Returns the asset source to use. When the embedded manifest uses world plugins, the release
    /// does not reach its minimum sequence, and the recorded install state does not either, an
    /// installed description equal to a known earlier manifest is served in place of
    /// "RfadAppearance.json". This keeps the checks running against what is actually on disk. In
    /// every other case the assets are returned unchanged.
    /// </summary>
    internal static Func<string, byte[]> ForInstallation(string root, RfadRelease release, Func<string, byte[]> assets) {
        byte[] desired = assets("RfadAppearance.json"); var spec = Manifest(desired);
        if (!RfadWorldPlugins.Enabled(spec) || (release != null && release.Sequence >= spec.MinimumSequence) || Installed(root, spec.MinimumSequence)) return assets;
        byte[] current = Read(root, Description, 32 * 1024 * 1024); if (current == null || Equal(desired, current)) return assets;
        string wantedHash = Hash(current); if (!PriorHash(wantedHash)) return assets;
        // The prior resource must hash to the installed digest and equal the installed bytes
        // exactly.
        string resource = PriorResource(wantedHash); byte[] prior = assets(resource); if (Hash(prior) != wantedHash || !Equal(prior, current)) throw Invalid("не подтверждено описание установленного прежнего пакета.");
        // The prior manifest is parsed only to validate it; the returned function serves those
        // bytes for the manifest name and passes every other name through.
        Manifest(prior); return name => name == "RfadAppearance.json" ? prior : assets(name);
    }
    /// <summary>
    /// InspectAt runs the full Scan; Inspect below skips it and passes only Embedded assets, which
    /// makes it quicker.
    /// </summary>
    internal static RfadAppearanceSnapshot InspectAt(string root, Func<string, byte[]> assets) { root = CollectionLocations.ValidateRoot(root); assets = ForInstallation(root, null, assets); byte[] desc = assets("RfadAppearance.json"); return InspectCore(root, desc, Manifest(desc), true); }
    public static RfadAppearanceSnapshot Inspect(string root) { root = CollectionLocations.ValidateRoot(root); Func<string, byte[]> assets = ForInstallation(root, null, Embedded); byte[] desc = assets("RfadAppearance.json"); return InspectCore(root, desc, Manifest(desc), false); }
    /// <summary>
    /// Compares a caller's snapshot with a fresh one: root ignoring case, the manifest hash, and
    /// the raw bytes of modlist, choice, journal, plugins and load order. Any difference throws, so
    /// changes are never made on top of a state the user did not see.
    /// </summary>
    private static void Same(RfadAppearanceSnapshot expected, RfadAppearanceSnapshot current) { if (expected == null || !string.Equals(expected.Root, current.Root, StringComparison.OrdinalIgnoreCase) || expected.ManifestHash != current.ManifestHash || !Equal(expected.Modlist, current.Modlist) || !Equal(expected.Preference, current.Preference) || !Equal(expected.PendingBytes, current.PendingBytes) || !Equal(expected.WorldPlugins, current.WorldPlugins) || !Equal(expected.WorldOrder, current.WorldOrder)) throw Invalid("настройки изменились. Открой раздел заново."); }
    /// <summary>
    /// Accepts a release only for the expected product and build, at or above the manifest's
    /// minimum sequence. Its catalog entries under the pack folders must be exactly the payload
    /// plus the description, each "managed", with matching size and Blake3 field.
    /// </summary>
    private static void ValidateRelease(RfadRelease release, RfadAppearanceManifest m, byte[] desc) {
        if (release == null || release.Product != "RFAD" || release.BuildId != "rfad-se-by-immersive-chicken-n-2" || release.Sequence < m.MinimumSequence || release.Files == null) throw Invalid("не подтверждено обновление графики.");
        var catalog = release.Files.Where(f => f.Path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || (HasSupport(m) && f.Path.StartsWith(SupportPrefix, StringComparison.OrdinalIgnoreCase))).ToArray();
        // The +1 is appearance.json; paths must also be distinct ignoring case.
        if (catalog.Length != Payload(m).Count() + 1 || catalog.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Length) throw Invalid("неполный пакет в каталоге обновления.");
        // Lookup here is by exact, case-sensitive path, while the distinctness check above ignores
        // case.
        foreach (var expected in Payload(m)) { var f = expected.Value; var r = catalog.SingleOrDefault(p => p.Path == expected.Key); if (r == null || r.Policy != "managed" || r.Size != f.Size || r.Hash != f.Blake3) throw Invalid("каталог содержит другой графический пакет."); }
        var meta = catalog.SingleOrDefault(p => p.Path == Description); if (meta == null || meta.Policy != "managed" || meta.Size != desc.Length || meta.Hash != RfadCodec.Hash(desc)) throw Invalid("не подтверждено описание графики в каталоге.");
    }
    /// <summary>
    /// False when installed.json is missing; a corrupt record throws instead of returning false.
    /// </summary>
    private static bool Installed(string root, long sequence) { byte[] raw = Read(root, ".rfad-update/installed.json", 16 * 1024); if (raw == null) return false; var state = Decode<RfadInstallState>(raw, "повреждена запись установленной версии."); return state != null && state.Format == 1 && state.Product == "RFAD" && state.Sequence >= sequence; }
    /// <summary>
    /// Checks that a journal is consistent with itself: it belongs to this root and manifest,
    /// AfterModlist equals PlanFor(BeforeModlist), both modlists are within 4 MiB, and the after
    /// choice parses with the same mode and manifest hash.
    /// </summary>
    private static void ValidateJournal(string root, RfadAppearanceJournal j, string manifestHash, RfadAppearanceManifest spec) {
        if (j == null || j.Format != 1 || j.Root != root || j.ManifestHash != manifestHash || !Mode(j.Mode) || j.BeforeModlist == null || j.AfterModlist == null || j.AfterChoice == null || j.BeforeModlist.Length > 4 * 1024 * 1024 || j.AfterModlist.Length > 4 * 1024 * 1024 || !Equal(PlanFor(j.BeforeModlist, j.Mode, spec), j.AfterModlist)) throw Invalid("неверная запись незавершённого переключения.");
        RfadWorldPlugins.ValidateJournal(spec, j);
        Choice(j.BeforeChoice); RfadAppearanceChoice after = Choice(j.AfterChoice); if (after == null || after.Mode != j.Mode || after.ManifestHash != manifestHash) throw Invalid("выбор не совпадает с записью восстановления.");
    }
    /// <summary>
    /// Stores content-addressed copies at backups/&lt;sha256&gt;.&lt;name&gt;, written once with
    /// replace false. A copy already there must be byte-identical, and null input writes nothing.
    /// </summary>
    private static void Backup(string root, string name, byte[] bytes) { if (bytes == null) return; string path = ".rfad-appearance/backups/" + Hash(bytes) + "." + name; byte[] old = Read(root, path, 8 * 1024 * 1024); if (old == null) Atomic(root, path, bytes, false); else if (!Equal(old, bytes)) throw Invalid("резервная копия изменена."); }
    /// <summary>
    /// The original modlist backup must exist unchanged, and so must the choice backup when a prior
    /// choice existed.
    /// </summary>
    private static void OriginalBackups(string root, RfadAppearanceJournal j) { if (!Equal(Read(root, ".rfad-appearance/backups/" + Hash(j.BeforeModlist) + ".modlist", 4 * 1024 * 1024), j.BeforeModlist) || (j.BeforeChoice != null && !Equal(Read(root, ".rfad-appearance/backups/" + Hash(j.BeforeChoice) + ".choice", 4 * 1024 * 1024), j.BeforeChoice))) throw Invalid("неверная резервная копия переключения."); }
    /// <summary>
    /// The live modlist and live choice may each be in their before or after state, because an
    /// interrupted switch can stop between writes. The pending bytes must still be this journal's
    /// Source, and backups are checked afterwards. Plugin backups are checked only when the journal
    /// recorded prior plugins.
    /// </summary>
    private static void JournalInputs(string root, RfadAppearanceJournal j, byte[] list, byte[] choice) { if ((!Equal(list, j.BeforeModlist) && !Equal(list, j.AfterModlist)) || ((!Equal(choice, j.BeforeChoice) && !Equal(choice, j.AfterChoice)) || !Equal(Read(root, PendingPath, 16 * 1024 * 1024), j.Source))) throw Invalid("профиль изменён во время переключения. Свои правки и резервная копия сохранены."); OriginalBackups(root, j); if (j.BeforePlugins != null && (!Equal(Read(root, ".rfad-appearance/backups/" + Hash(j.BeforePlugins) + ".world-plugins", 4 * 1024 * 1024), j.BeforePlugins) || !Equal(Read(root, ".rfad-appearance/backups/" + Hash(j.BeforeOrder) + ".world-order", 4 * 1024 * 1024), j.BeforeOrder))) throw Invalid("неверная резервная копия плагинов."); }
    /// <summary>
    /// Returns false when no journal exists. A journal for the current manifest is validated and
    /// completed. A journal for a known earlier manifest is checked against that manifest and the
    /// live state, then rebuilt for the current manifest from the live modlist and choice. The
    /// rebuilt journal overwrites pending.bin and is completed. Returns true after completion.
    /// </summary>
    private static bool Recover(string root, RfadAppearanceManifest spec, byte[] desc, Func<string, byte[]> assets, Action idle, Action<string> checkpoint) {
        // Source keeps the exact on-disk bytes so later reads of pending.bin can tell whether the
        // journal was replaced.
        byte[] raw = Read(root, PendingPath, 16 * 1024 * 1024); if (raw == null) return false; var journal = Decode<RfadAppearanceJournal>(Unprotect(root, "journal", raw), "повреждена запись незавершённого переключения."); if (journal == null) throw Invalid("пустая запись восстановления."); journal.Source = raw;
        string manifestHash = Hash(desc);
        if (journal.ManifestHash == manifestHash) { ValidateJournal(root, journal, manifestHash, spec); RepairMenuFog(root, spec, desc, idle, assets); }
        else {
            if (!HasSupport(spec) || !PriorHash(journal.ManifestHash)) throw Invalid("неизвестная предыдущая версия незавершённого переключения.");
            byte[] priorDescription = assets(PriorResource(journal.ManifestHash)); if (Hash(priorDescription) != journal.ManifestHash) throw Invalid("не подтверждено описание прежнего пакета.");
            RfadAppearanceManifest prior = Manifest(priorDescription); ValidateJournal(root, journal, journal.ManifestHash, prior); RfadWorldPlugins.Guard(root, prior, journal, false);
            byte[] currentList = Read(root, ModlistPath, 4 * 1024 * 1024), currentChoice = Read(root, ChoicePath, 4 * 1024 * 1024); JournalInputs(root, journal, currentList, currentChoice);
            if (idle != null) idle();
            RepairMenuFog(root, spec, desc, idle, assets);
            Dictionary<string, long[]> observed = Verify(root, spec, desc, false);
            // The live modlist, which may already be the old journal's after state, becomes the
            // new before state and is re-planned under the current manifest.
            var current = new RfadAppearanceJournal { Root = root, ManifestHash = manifestHash, Mode = journal.Mode, BeforeModlist = currentList, AfterModlist = PlanFor(currentList, journal.Mode, spec), BeforeChoice = currentChoice, AfterChoice = Encode(new RfadAppearanceChoice { Product = Product, Mode = journal.Mode, ManifestHash = manifestHash, Profile = "RFAD - Pelvarix pack" }) };
            // The old encrypted journal is also kept as a backup before pending.bin is
            // overwritten.
            RfadWorldPlugins.Prepare(root, spec, current); Backup(root, "world-plugins", current.BeforePlugins); Backup(root, "world-order", current.BeforeOrder); Backup(root, "r1-journal", raw); Backup(root, "modlist", currentList); Backup(root, "choice", currentChoice);
            if (idle != null) idle();
            JournalInputs(root, journal, Read(root, ModlistPath, 4 * 1024 * 1024), Read(root, ChoicePath, 4 * 1024 * 1024));
            RfadWorldPlugins.Guard(root, prior, journal, false);
            // Any change to modlist, choice or stamps since they were first read aborts the
            // migration before the journal is replaced.
            if (!Equal(currentList, Read(root, ModlistPath, 4 * 1024 * 1024)) || !Equal(currentChoice, Read(root, ChoicePath, 4 * 1024 * 1024)) || !SameStamps(observed, Scan(root, spec, desc))) throw Invalid("файлы изменились перед переносом выбора.");
            current.Source = Protect(root, "journal", Encode(current)); Atomic(root, PendingPath, current.Source, true); journal = current; if (checkpoint != null) checkpoint("migration-journal");
        }
        Complete(root, spec, desc, journal, idle, checkpoint); return true;
    }
    /// <summary>
    /// Applies a journal in a fixed order: verify files, world plugins, modlist, choice, final
    /// checks, then delete the journal. Each file write is skipped when the file already holds its
    /// target bytes, so running it again after an interruption at any checkpoint reaches the same
    /// end state.
    /// </summary>
    private static void Complete(string root, RfadAppearanceManifest spec, byte[] desc, RfadAppearanceJournal j, Action idle, Action<string> checkpoint) {
        if (idle != null) idle(); var observed = Verify(root, spec, desc, false); if (!Equal(Read(root, PendingPath, 16 * 1024 * 1024), j.Source)) throw Invalid("запись переключения изменилась."); byte[] liveList = Read(root, ModlistPath, 4 * 1024 * 1024), liveChoice = Read(root, ChoicePath, 4 * 1024 * 1024); JournalInputs(root, j, liveList, liveChoice);
        RfadWorldPlugins.Guard(root, spec, j, false);
        // The callback re-checks the live profile and the plugin guard; RfadWorldPlugins.Write
        // decides when to call it.
        RfadWorldPlugins.Write(root, spec, j, delegate {
            if (idle != null) idle();
            JournalInputs(root, j, Read(root, ModlistPath, 4 * 1024 * 1024), Read(root, ChoicePath, 4 * 1024 * 1024));
            RfadWorldPlugins.Guard(root, spec, j, false);
        }, checkpoint);
        if (idle != null) idle();
        // Stamps, modlist and choice must still equal what was read at the start of this method.
        if (!SameStamps(observed, Scan(root, spec, desc)) || !Equal(liveList, Read(root, ModlistPath, 4 * 1024 * 1024)) || !Equal(liveChoice, Read(root, ChoicePath, 4 * 1024 * 1024))) throw Invalid("файлы изменились перед переключением.");
        if (!Equal(liveList, j.AfterModlist)) Atomic(root, ModlistPath, j.AfterModlist, true);
        if (checkpoint != null) checkpoint("modlist");
        if (idle != null) idle();
        // After the modlist write, the choice must still hold its pre-write value and the journal
        // must be unchanged.
        if (!Equal(Read(root, ModlistPath, 4 * 1024 * 1024), j.AfterModlist) || !Equal(Read(root, ChoicePath, 4 * 1024 * 1024), liveChoice) || !Equal(Read(root, PendingPath, 16 * 1024 * 1024), j.Source)) throw Invalid("профиль изменился во время переключения.");
        if (!Equal(liveChoice, j.AfterChoice)) Atomic(root, ChoicePath, j.AfterChoice, true);
        if (checkpoint != null) checkpoint("choice");
        if (idle != null) idle();
        // If this last check fails the journal stays, so the next run will recover and finish the
        // switch.
        if (!Equal(Read(root, ModlistPath, 4 * 1024 * 1024), j.AfterModlist) || !Equal(Read(root, ChoicePath, 4 * 1024 * 1024), j.AfterChoice) || !Equal(Read(root, PendingPath, 16 * 1024 * 1024), j.Source) || !SameStamps(observed, Scan(root, spec, desc))) throw Invalid("не удалось подтвердить переключение.");
        RfadWorldPlugins.Guard(root, spec, j, true);
        // Deleting the journal marks the switch as done and lets RequireSettled pass.
        File.Delete(Native(Safe(root, PendingPath)));
    }
    /// <summary>
    /// Performs one switch. It compares the caller's snapshot, repairs the menu mesh, recovers any
    /// interrupted switch, verifies files and plans the target. If nothing would change it returns
    /// at once. Otherwise it backs up, writes the journal and completes it. A null expected (from
    /// EnsureDuringInstallAt) skips the snapshot comparisons.
    /// </summary>
    private static RfadAppearanceSnapshot SetCore(string root, string mode, RfadAppearanceSnapshot expected, Action idle, Func<string, byte[]> assets, Action<string> checkpoint) {
        if (!Mode(mode)) throw Invalid("неизвестный режим.");
        if (idle != null) idle(); byte[] desc = assets("RfadAppearance.json"); var spec = Manifest(desc); string manifestHash = Hash(desc);
        if (expected != null) Same(expected, InspectCore(root, desc, spec, true));
        RepairMenuFog(root, spec, desc, idle, assets);
        // Even when recovery finished a switch, a caller with a snapshot is stopped, because the
        // snapshot no longer describes the disk.
        if (Recover(root, spec, desc, assets, idle, checkpoint) && expected != null) throw Invalid("прерванное переключение завершено. Открой настройки заново.");
        RfadAppearanceSnapshot current = InspectCore(root, desc, spec, true);
        if (expected != null) Same(expected, current);
        if (!current.Ready) throw Invalid(current.Status);
        Verify(root, spec, desc, false);
        byte[] after = PlanFor(current.Modlist, mode, spec), choice = Encode(new RfadAppearanceChoice { Product = Product, Mode = mode, ManifestHash = manifestHash, Profile = "RFAD - Pelvarix pack" });
        // Already in the target state: no backups and no journal are written.
        if (Equal(current.Modlist, after) && Equal(current.Preference, choice) && RfadWorldPlugins.Matches(root, spec, mode)) return current;
        Backup(root, "modlist", current.Modlist); Backup(root, "choice", current.Preference); if (idle != null) idle(); Same(current, InspectCore(root, desc, spec, true));
        var journal = new RfadAppearanceJournal { Root = root, ManifestHash = manifestHash, Mode = mode, BeforeModlist = current.Modlist, AfterModlist = after, BeforeChoice = current.Preference, AfterChoice = choice };
        RfadWorldPlugins.Prepare(root, spec, journal); Backup(root, "world-plugins", journal.BeforePlugins); Backup(root, "world-order", journal.BeforeOrder);
        if (idle != null) idle(); Same(current, InspectCore(root, desc, spec, true));
        // replace false makes creating the journal fail if another journal appeared meanwhile,
        // rather than overwriting it.
        journal.Source = Protect(root, "journal", Encode(journal)); Atomic(root, PendingPath, journal.Source, false); if (checkpoint != null) checkpoint("journal");
        // Returns a fresh snapshot so the caller can compare against it next time.
        Complete(root, spec, desc, journal, idle, checkpoint); return InspectCore(root, desc, spec, true);
    }
    /// <summary>
    /// A snapshot is required here, and the whole switch runs inside RfadProfile.WithIdleLock.
    /// </summary>
    internal static RfadAppearanceSnapshot ApplyAt(string root, string mode, RfadAppearanceSnapshot expected, Action idle, Func<string, byte[]> assets, Action<string> checkpoint = null) { if (expected == null) throw new ArgumentNullException("expected"); return RfadProfile.WithIdleLock(root, idle, () => SetCore(CollectionLocations.ValidateRoot(root), mode, expected, idle, ForInstallation(root, null, assets), checkpoint)); }
    /// <summary>
    /// The public path uses the embedded assets and RfadLaunch.EnsureIdle as the idle check.
    /// </summary>
    public static RfadAppearanceSnapshot Apply(string root, string mode, RfadAppearanceSnapshot expected) { CollectionLocations.EnsureSeparate("rfad", root); return ApplyAt(root, mode, expected, RfadLaunch.EnsureIdle, Embedded); }
    public static RfadAppearanceSnapshot Ensure(string root) { CollectionLocations.EnsureSeparate("rfad", root); return RfadProfile.WithIdleLock(root, RfadLaunch.EnsureIdle, () => EnsureDuringInstall(root, RfadLaunch.EnsureIdle)); }
    public static RfadAppearanceSnapshot EnsureDuringInstall(string root, Action idle, RfadRelease release = null) { return EnsureDuringInstallAt(root, idle, release, Embedded); }
    /// <summary>
    /// Validates a qualifying release and recovers any journal. It returns a plain inspection when
    /// there is no saved choice and neither the release nor the recorded install reaches the
    /// minimum sequence. Otherwise it applies the saved mode, or "pelvarix", without a snapshot
    /// check. For example, with no release, no choice, a recorded sequence of 7 and a minimum of 8,
    /// nothing is written.
    /// </summary>
    internal static RfadAppearanceSnapshot EnsureDuringInstallAt(string root, Action idle, RfadRelease release, Func<string, byte[]> assets, Action<string> checkpoint = null) {
        root = CollectionLocations.ValidateRoot(root);
        if (idle != null) idle();
        assets = ForInstallation(root, release, assets);
        byte[] desc = assets("RfadAppearance.json"); var spec = Manifest(desc);
        if (release != null && release.Sequence >= spec.MinimumSequence) ValidateRelease(release, spec, desc);
        Recover(root, spec, desc, assets, idle, checkpoint);
        RfadAppearanceChoice choice = Choice(Read(root, ChoicePath, 4 * 1024 * 1024));
        if (choice == null && (release == null || release.Sequence < spec.MinimumSequence) && !Installed(root, spec.MinimumSequence)) return InspectCore(root, desc, spec, true);
        return SetCore(root, choice == null ? "pelvarix" : choice.Mode, null, idle, assets, checkpoint);
    }
    /// <summary>
    /// The fixed donor set that a manifest without the support mod must list exactly, in any order.
    /// </summary>
    internal static readonly string[] DonorNames = { "FYX - Riften Canal and Round Posts - Parallax", "Riften in High Definition", "Ancient AF Windhelm 4K", "Vanilla Wet Rocks Fix", "Tomato's Blended Roads Retexture -2K", "Nordic Ruin Parallax Meshes", "Venerable Nordic Temples - Standard", "Rudy HQ - Nordic Ruins SE - Patch for Smoking Torches and Candles", "Rudy HQ - Nordic Ruins SE version", "ERM - Enhanced Rocks and Mountains", "VELRELIX Visuals - RFAD" };
    /// <summary>
    /// No BOM when encoding, and invalid bytes throw when decoding, which Text relies on.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
}
