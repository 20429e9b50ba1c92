/*
 * Decides whether the RFAD_PATCH mod folder can take a release without overwriting content changed
 * outside the launcher. InspectAt reads the recorded install receipts under .rfad-update and walks
 * the patch folder, hashing each file. It marks each file as changed or untracked against those
 * receipts and lists receipt paths missing on disk. RequireCompatible then checks that snapshot
 * against the release catalog and throws an IOException naming the first conflicting path. Inspect
 * supplies RfadCodec.HashFile, while InspectAt takes any hash function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// PreviousHash stays null when the path has no receipt, and Changed is set only for paths that do
/// have one.
/// </summary>
internal sealed class RfadUpstreamFile
{
    public string Path;
    public string Hash;
    public string PreviousHash;
    public long Size;
    public bool PreviouslyManaged;
    public bool Changed;
}

/// <summary>
/// InspectAt fills every field except ExternalContent, which RequireCompatible resets and sets.
/// </summary>
internal sealed class RfadUpstreamSnapshot
{
    public string Root;
    public string PatchVersionLabel;
    public long InstalledSequence;
    public long Bytes;
    public bool PatchPresent;
    public bool ExternalContent;
    public RfadUpstreamFile[] Files;
    public string[] RemovedManagedFiles;
    public int ChangedManagedFiles;
    public int UntrackedFiles;
}

internal static class RfadUpstream
{
    /// <summary>
    /// Matched case-insensitively against relative forward-slash paths; with the trailing slash
    /// trimmed it is also the folder that InspectAt walks.
    /// </summary>
    internal const string Prefix = "MO2/mods/RFAD_PATCH/";
    private const int MaxFiles = 20000;
    private const int MaxDirectories = 20000;
    private const int MaxIndexBytes = 128 * 1024 * 1024;
    /// <summary>
    /// The second argument makes invalid UTF-8 throw instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// A new serializer is built for each parse; the 16 KiB length limit matches the per-line limit
    /// enforced in Baseline.
    /// </summary>
    private static System.Web.Script.Serialization.JavaScriptSerializer Json()
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer
        {
            MaxJsonLength = 16 * 1024,
            RecursionLimit = 8
        };
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null is treated as empty and fails, and \z
    /// rejects a trailing newline.
    /// </summary>
    private static bool Digest(string value)
    {
        return Regex.IsMatch(value ?? "", @"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    }

    private static bool PatchPath(string path)
    {
        return path != null && path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// meta.ini is left out of the baseline, the folder walk and the release catalog alike.
    /// </summary>
    private static bool Metadata(string path)
    {
        return path.Equals(Prefix + "meta.ini", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for a missing file; the link check runs before the existence and byte-length
    /// checks.
    /// </summary>
    private static string ReadSmall(string path, int limit)
    {
        CollectionLocations.NoLinks(path);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > limit) throw new IOException("Слишком большой файл состояния патча RFAD.");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = new StreamReader(stream, Utf8, true)) return reader.ReadToEnd();
    }

    /// <summary>
    /// A missing installed.json yields 0, which RequireCompatible treats as "no recorded install"
    /// when managedConversion is set.
    /// </summary>
    private static long InstalledSequence(string root)
    {
        string text = ReadSmall(RfadInstall.Safe(root, ".rfad-update/installed.json"), 16 * 1024);
        if (text == null) return 0;
        RfadInstallState state;
        try { state = Json().Deserialize<RfadInstallState>(text); }
        catch (ArgumentException ex) { throw new IOException("Повреждено состояние установленной RFAD.", ex); }
        catch (InvalidOperationException ex) { throw new IOException("Повреждено состояние установленной RFAD.", ex); }
        if (state == null || state.Format != 1 || state.Product != "RFAD" || state.Sequence < 1) throw new IOException("Неизвестное состояние установленной RFAD.");
        return state.Sequence;
    }

    /// <summary>
    /// Maps each patch path to its receipt. When pending.json exists, completed.jsonl is read after
    /// index.jsonl, so its entries overwrite those for the same path.
    /// </summary>
    private static Dictionary<string, RfadInstallReceipt> Baseline(string root, CancellationToken stop)
    {
        var result = new Dictionary<string, RfadInstallReceipt>(StringComparer.OrdinalIgnoreCase);
        string[] sources = File.Exists(RfadInstall.Safe(root, ".rfad-update/pending.json")) ? new[] { "index.jsonl", "completed.jsonl" } : new[] { "index.jsonl" };
        foreach (string name in sources)
        {
            string indexPath = RfadInstall.Safe(root, ".rfad-update/" + name);
            if (!File.Exists(indexPath)) continue;
            if (new FileInfo(indexPath).Length > MaxIndexBytes) throw new IOException("Слишком большой индекс установленной RFAD.");
            using (var stream = new FileStream(indexPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream, Utf8, true))
            {
                string line; int lines = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    stop.ThrowIfCancellationRequested();
                    if (++lines > 600000 || line.Length > 16 * 1024) throw new IOException("Повреждён индекс установленной RFAD.");
                    // Lines that cannot mention the patch are skipped before any JSON parse.
                    if (line.IndexOf("RFAD_PATCH", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    RfadInstallReceipt receipt;
                    try { receipt = Json().Deserialize<RfadInstallReceipt>(line); }
                    catch (ArgumentException ex)
                    {
                        // An unparseable last line of completed.jsonl ends reading instead of
                        // failing; anywhere else it is corruption.
                        if (name == "completed.jsonl" && reader.EndOfStream) break;
                        throw new IOException("Повреждён индекс патча RFAD.", ex);
                    }
                    catch (InvalidOperationException ex)
                    {
                        if (name == "completed.jsonl" && reader.EndOfStream) break;
                        throw new IOException("Повреждён индекс патча RFAD.", ex);
                    }
                    if (receipt == null || !PatchPath(receipt.Path)) continue;
                    // Called only for its path check; the result is unused.
                    RfadInstall.Safe(root, receipt.Path);
                    // Duplicate paths are rejected only inside index.jsonl; in completed.jsonl a
                    // later entry simply replaces the earlier one.
                    if (!Digest(receipt.Hash) || receipt.Size < 0 || (name == "index.jsonl" && result.ContainsKey(receipt.Path))) throw new IOException("Повторяется или повреждён файл в индексе патча RFAD.");
                    if (!Metadata(receipt.Path)) result[receipt.Path] = receipt;
                }
            }
        }
        return result;
    }

    public static RfadUpstreamSnapshot Inspect(string root, CancellationToken stop)
    {
        return InspectAt(root, stop, delegate(string path, CancellationToken cancellation) { return RfadCodec.HashFile(path, cancellation); });
    }

    /// <summary>
    /// The baseline and installed sequence are read before the folder walk, so a corrupt index
    /// fails before any hashing.
    /// </summary>
    internal static RfadUpstreamSnapshot InspectAt(string root, CancellationToken stop, Func<string, CancellationToken, string> hash)
    {
        root = CollectionLocations.ValidateRoot(root);
        stop.ThrowIfCancellationRequested();
        if (hash == null) throw new ArgumentNullException("hash");
        var baseline = Baseline(root, stop);
        string patchRoot = RfadInstall.Safe(root, Prefix.TrimEnd('/'));
        var snapshot = new RfadUpstreamSnapshot { Root = root, InstalledSequence = InstalledSequence(root), PatchPresent = Directory.Exists(patchRoot) };
        var files = new List<RfadUpstreamFile>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (snapshot.PatchPresent)
        {
            // Iterative depth-first walk; the directory counter includes the patch root itself.
            var pending = new Stack<string>();
            pending.Push(patchRoot);
            int directories = 0;
            while (pending.Count > 0)
            {
                stop.ThrowIfCancellationRequested();
                string directory = pending.Pop();
                CollectionLocations.NoLinks(directory);
                if (++directories > MaxDirectories) throw new IOException("В патче RFAD слишком много папок.");
                foreach (string child in Directory.GetDirectories(directory)) { CollectionLocations.NoLinks(child); pending.Push(child); }
                foreach (string path in Directory.GetFiles(directory))
                {
                    stop.ThrowIfCancellationRequested();
                    CollectionLocations.NoLinks(path);
                    // Assumes each path begins with the validated root plus one separator; slashes
                    // are normalised to match Prefix and receipt paths.
                    string relative = path.Substring(root.Length + 1).Replace('\\', '/'); RfadInstall.Safe(root, relative);
                    if (Metadata(relative)) continue;
                    if (files.Count >= MaxFiles) throw new IOException("В патче RFAD слишком много файлов.");
                    // Size and write time are captured before hashing and compared again
                    // afterwards to detect a file that changed while it was read.
                    var info = new FileInfo(path); long size = info.Length, ticks = info.LastWriteTimeUtc.Ticks;
                    // checked makes an overflowing total throw; the 64 GiB cap is tested before
                    // the file is hashed.
                    snapshot.Bytes = checked(snapshot.Bytes + size);
                    if (snapshot.Bytes > 64L * 1024 * 1024 * 1024) throw new IOException("Патч RFAD превышает допустимый размер проверки.");
                    string digest = hash(path, stop);
                    var after = new FileInfo(path);
                    if (!Digest(digest) || !after.Exists || after.Length != size || after.LastWriteTimeUtc.Ticks != ticks) throw new IOException("Патч RFAD изменился во время проверки. Закрой штатный лаунчер и повтори.");
                    RfadInstallReceipt previous;
                    bool known = baseline.TryGetValue(relative, out previous);
                    // Example: receipt hash A size 10, disk hash B size 10 gives changed. A file
                    // with no receipt is never changed; it is counted as untracked.
                    bool changed = known && (previous.Hash != digest || previous.Size != size);
                    if (!found.Add(relative)) throw new IOException("В патче RFAD повторяются имена файлов.");
                    files.Add(new RfadUpstreamFile { Path = relative, Size = size, Hash = digest, PreviousHash = known ? previous.Hash : null, PreviouslyManaged = known, Changed = changed });
                    if (changed) snapshot.ChangedManagedFiles++;
                    if (!known) snapshot.UntrackedFiles++;
                }
            }
            // Read only after the walk, capped at 128 bytes; a missing file leaves the label null.
            string version = ReadSmall(RfadInstall.Safe(root, Prefix + "version.txt"), 128);
            if (version != null)
            {
                version = version.Trim('\uFEFF', ' ', '\t', '\r', '\n');
                // Needs two to four numeric groups, so "1.2" or "12_3-4" pass but "1" or "v1.2"
                // leave the label unset.
                if (Regex.IsMatch(version, @"\A[0-9]{1,4}(?:[._-][0-9]{1,4}){1,3}\z", RegexOptions.CultureInvariant)) snapshot.PatchVersionLabel = version;
            }
        }
        snapshot.Files = files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // If the patch folder is absent, nothing is found, so every baseline path is reported as
        // removed.
        snapshot.RemovedManagedFiles = baseline.Keys.Where(p => !found.Contains(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        return snapshot;
    }

    public static RfadUpstreamSnapshot RequireCompatible(string root, RfadRelease release, CancellationToken stop)
    {
        RfadUpstreamSnapshot snapshot = Inspect(root, stop);
        RequireCompatible(snapshot, release);
        return snapshot;
    }

    public static RfadUpstreamSnapshot RequireCompatible(string root, RfadRelease release, CancellationToken stop, bool managedConversion)
    {
        RfadUpstreamSnapshot snapshot = Inspect(root, stop); RequireCompatible(snapshot, release, managedConversion); return snapshot;
    }

    internal static void RequireCompatible(RfadUpstreamSnapshot snapshot, RfadRelease release)
    {
        RequireCompatible(snapshot, release, false);
    }

    /// <summary>
    /// The release's patch files, minus meta.ini, become the expected set; a bad digest, negative
    /// size or duplicate path rejects the whole catalog.
    /// </summary>
    internal static void RequireCompatible(RfadUpstreamSnapshot snapshot, RfadRelease release, bool managedConversion)
    {
        if (snapshot == null || snapshot.Files == null || snapshot.RemovedManagedFiles == null || release == null || release.Files == null) throw new ArgumentException("Не переданы сведения о патче RFAD.");
        var expected = new Dictionary<string, RfadFile>(StringComparer.OrdinalIgnoreCase);
        foreach (RfadFile file in release.Files)
        {
            if (file == null || file.Path == null) throw new IOException("Повреждён каталог RFAD.");
            if (!PatchPath(file.Path) || Metadata(file.Path)) continue;
            RfadInstall.Safe(snapshot.Root, file.Path);
            if (!Digest(file.Hash) || file.Size < 0 || expected.ContainsKey(file.Path)) throw new IOException("Повреждён каталог патча RFAD.");
            expected.Add(file.Path, file);
        }
        snapshot.ExternalContent = false;
        // With managedConversion and no installed.json, no conflicts are checked and
        // ExternalContent stays false.
        if (managedConversion && snapshot.InstalledSequence == 0) return;
        var blockers = new List<string>();
        foreach (RfadUpstreamFile file in snapshot.Files)
        {
            RfadFile exact;
            bool wanted = expected.TryGetValue(file.Path, out exact);
            bool bytesMatch = wanted && exact.Hash == file.Hash && exact.Size == file.Size;
            // Any changed or untracked file counts as external unless the release lists it with
            // policy "seed".
            if ((file.Changed || !file.PreviouslyManaged) && (!wanted || exact.Policy != "seed")) snapshot.ExternalContent = true;
            // Example: an untracked file X whose release entry has another hash and policy other
            // than "seed" blocks; if its bytes match, it is external but not a blocker.
            if (wanted && !bytesMatch && exact.Policy != "seed" && (file.Changed || !file.PreviouslyManaged)) blockers.Add(file.Path);
        }
        // Only when external content was seen do baseline files missing from disk that the release
        // still ships also block.
        if (snapshot.ExternalContent) foreach (string path in snapshot.RemovedManagedFiles) if (expected.ContainsKey(path)) blockers.Add(path);
        // The message names only the first blocker: sorted on-disk conflicts come before removed
        // paths.
        if (blockers.Count > 0) throw new IOException("RFAD обновлена или изменена вне нашего лаунчера. Этот каталог заменил бы новые файлы патча или вернул удалённые. Установленные файлы сохранены; дождись совместимого обновления Pelvarix pack. Первый конфликт: " + blockers[0]);
    }
}
