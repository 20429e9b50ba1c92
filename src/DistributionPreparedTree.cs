/*
 * Builds a fresh installation inside a staging folder under the install root and then moves it
 * into place. Create accepts only plans in which every release file is new and the root holds
 * nothing but the update folder. RestoreLegacyCache and Resume recover earlier verified work, and
 * Place fills each file from a verified source. ReleaseConsumed and Cleanup delete cache files
 * once nothing needs them. The verified map of path to stamp, shared by all steps, records which
 * hashes were checked, and VerifyReady must pass before Publish moves the tree out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

sealed class DistributionPreparedTree
{
    private readonly DistributionPlan plan;
    /// <summary>
    /// Per pack, how many chunk references from changed files still need it; a file listing the
    /// same chunk twice counts twice.
    /// </summary>
    private readonly Dictionary<string, int> uses;
    /// <summary>
    /// Per content hash, how many release paths still have to receive that content; it drops as
    /// files are placed or resumed.
    /// </summary>
    private readonly Dictionary<string, int> pendingCopies;
    private readonly Dictionary<string, DistributionChunk> chunks;
    private readonly Dictionary<string, DistributionChunk[]> packChunks;
    /// <summary>
    /// Path to the stamp taken when that file's hash was last confirmed; a matching stamp later
    /// lets the code skip rehashing.
    /// </summary>
    private readonly Dictionary<string, Stamp> verified = new Dictionary<string, Stamp>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Release paths of files already placed in the staging tree, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal readonly string Relative;
    internal readonly string Root;
    internal long PreparedBytes;
    internal int RehashedAtCommit;

    internal string FilePath(DistributionFile file)
    {
        return DistributionProtocol.SafePath(plan.Root, Relative + "/" + file.Path, true);
    }

    internal bool IsReady(DistributionFile file)
    {
        return ready.Contains(file.Path);
    }

    /// <summary>
    /// Length, last write time and creation time in UTC ticks, used as a cheap sign that a hashed
    /// file has not been touched since.
    /// </summary>
    private sealed class Stamp
    {
        public long Length;
        public long Ticks;
        public long Created;
    }

    private static Stamp ReadStamp(string path)
    {
        var info = new FileInfo(path);
        return new Stamp { Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Created = info.CreationTimeUtc.Ticks };
    }

    /// <summary>
    /// Accepts a stamp produced elsewhere only if its hash equals the release hash, the current
    /// file length equals both the release size and the proof, and both times still match;
    /// otherwise it throws.
    /// </summary>
    internal void Remember(string path, DistributionFile file, DistributionScanStamp proof)
    {
        var now = ReadStamp(path);
        if (proof == null || proof.Hash != file.Hash || now.Length != file.Size || now.Length != proof.Length || now.Ticks != proof.Ticks || now.Created != proof.Created)
        {
            throw new IOException("Подготовленный файл изменился после проверки: " + file.Path);
        }
        verified[path] = new Stamp { Length = proof.Length, Ticks = proof.Ticks, Created = proof.Created };
    }

    /// <summary>
    /// True when the root does not exist or its only entries are named .velrelix-update (any case),
    /// so an earlier interrupted update does not block a fresh build.
    /// </summary>
    private static bool EmptyTarget(string root)
    {
        DistributionProtocol.SafePath(root, ".velrelix-update", true);
        return !Directory.Exists(root) || Directory.EnumerateFileSystemEntries(root).All(p => Path.GetFileName(p).Equals(".velrelix-update", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null unless the plan is a pure fresh install: at least one change, no unchanged or
    /// personal files, one change per release file, no previous version, every file hashed, and an
    /// empty target.
    /// </summary>
    internal static DistributionPreparedTree Create(DistributionPlan plan)
    {
        return plan.Changes.Count == 0 || plan.Unchanged != 0 || plan.Personal != 0 ||
            plan.Changes.Count != plan.Release.Files.Length || plan.Changes.Any(c => c.Before != null || c.File.Hash == null) ||
            !EmptyTarget(plan.Root) ? null : new DistributionPreparedTree(plan);
    }

    private static string CacheRelative(DistributionPlan plan)
    {
        return CacheRelative(plan.Release);
    }

    /// <summary>
    /// Names the staging folder after a SHA-256 over each file's path, hash, size and policy in
    /// release order, so any change to the file list or its order gives a different folder and
    /// leftovers from another release are never reused.
    /// </summary>
    internal static string CacheRelative(DistributionRelease release)
    {
        string hash;
        using (SHA256 digest = SHA256.Create())
        {
            foreach (DistributionFile file in release.Files)
            {
                byte[] row = Encoding.UTF8.GetBytes(file.Path + "\n" + file.Hash + "\n" + file.Size + "\n" + file.Policy + "\n");
                digest.TransformBlock(row, 0, row.Length, null, 0);
            }
            digest.TransformFinalBlock(new byte[0], 0, 0);
            hash = DistributionProtocol.Hex(digest.Hash);
        }
        return ".velrelix-update/prepared-tree/" + hash;
    }

    private DistributionPreparedTree(DistributionPlan value)
    {
        plan = value;
        Relative = CacheRelative(plan);
        Root = DistributionProtocol.SafePath(plan.Root, Relative, true);
        // ToDictionary throws if two chunks share a hash, so chunk hashes must be unique in the
        // release.
        chunks = plan.Release.Chunks.ToDictionary(c => c.Hash);
        packChunks = plan.Release.Chunks.GroupBy(c => c.Pack).ToDictionary(g => g.Key, g => g.ToArray());
        uses = plan.Changes.SelectMany(c => c.File.Chunks).GroupBy(id => chunks[id].Pack).ToDictionary(g => g.Key, g => g.Count());

        pendingCopies = plan.Changes.GroupBy(c => c.File.Hash).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Opens with FileShare.Read so no other writer can change the file while it is hashed, then
    /// checks that the stamps before and after hashing agree; returns the stamp after hashing.
    /// </summary>
    private static Stamp Verify(string path, DistributionFile file, CancellationToken stop)
    {
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        using (SHA256 digest = SHA256.Create())
        {
            Stamp before = ReadStamp(path);
            // A size mismatch fails before any reading, which avoids hashing a file that cannot
            // match.
            if (input.Length != file.Size)
            {
                throw new IOException("Неверный размер подготовленного файла: " + file.Path);
            }
            var buffer = new byte[1 << 20];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                stop.ThrowIfCancellationRequested();
                digest.TransformBlock(buffer, 0, count, null, 0);
            }
            digest.TransformFinalBlock(new byte[0], 0, 0);
            // The comparison is ordinal, so Hex must produce the same letter case as the release
            // hashes.
            if (DistributionProtocol.Hex(digest.Hash) != file.Hash)
            {
                throw new IOException("Подготовленный файл изменился: " + file.Path);
            }
            Stamp after = ReadStamp(path);
            if (before.Length != after.Length || before.Ticks != after.Ticks || before.Created != after.Created)
            {
                throw new IOException("Подготовленный файл изменился во время проверки: " + file.Path);
            }
            return after;
        }
    }

    /// <summary>
    /// Moves files that pass verification from the prepared-tree folder into staged/&lt;hash&gt;
    /// and registers them as sources. Files that fail are skipped and left where they are; a file
    /// whose hash is already known is deleted as a duplicate.
    /// </summary>
    internal static void RestoreLegacyCache(DistributionPlan plan, HashSet<string> hashes, Dictionary<string, string> sources, CancellationToken stop, Action<DistributionProgress> report)
    {
        string legacy = CacheRelative(plan);
        string legacyRoot = DistributionProtocol.SafePath(plan.Root, legacy, true);
        if (!Directory.Exists(legacyRoot))
        {
            return;
        }
        foreach (DistributionChange change in plan.Changes)
        {
            stop.ThrowIfCancellationRequested();
            DistributionFile file = change.File;
            if (file.Hash == null)
            {
                continue;
            }
            string source = DistributionProtocol.SafePath(plan.Root, legacy + "/" + file.Path, true);
            if (!File.Exists(source))
            {
                continue;
            }
            if (report != null)
            {
                report(new DistributionProgress("Проверка сохранённой подготовки", file.Path, 0, 0));
            }
            try { Verify(source, file, stop); }
            catch (IOException) { continue; }
            if (hashes.Contains(file.Hash))
            {
                File.Delete(source);
                continue;
            }
            string staged = DistributionProtocol.SafePath(plan.Root, ".velrelix-update/staged/" + file.Hash, true);
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            // An existing staged file of that hash is replaced, because only the file just
            // verified is known to be good.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
            File.Move(source, staged);
            hashes.Add(file.Hash);
            sources[file.Hash] = staged;
        }
    }

    /// <summary>
    /// Adopts files left in the staging tree by an earlier run. Each one that passes Verify counts
    /// as placed, exactly as Place would count it; one that fails is deleted so Place can write it
    /// again.
    /// </summary>
    internal void Resume(HashSet<string> hashes, Dictionary<string, string> sources, CancellationToken stop, Action<DistributionProgress> report)
    {
        if (!Directory.Exists(Root))
        {
            return;
        }
        long scanned = 0;
        long total = plan.StageBytes;
        foreach (DistributionChange change in plan.Changes)
        {
            stop.ThrowIfCancellationRequested();
            DistributionFile file = change.File;
            string path = FilePath(file);
            if (File.Exists(path))
            {
                if (report != null)
                {
                    report(new DistributionProgress("Проверка сохранённой подготовки", file.Path, scanned, total));
                }
                Stamp stamp = null;
                try { stamp = Verify(path, file, stop); }
                catch (IOException) { }
                if (stamp != null)
                {
                    verified[path] = stamp;
                    ready.Add(file.Path);
                    pendingCopies[file.Hash] = pendingCopies[file.Hash] - 1;
                    PreparedBytes += file.Size;
                    hashes.Add(file.Hash);
                    // The first verified path for a hash stays the source; later copies of the
                    // same content do not replace it.
                    if (!sources.ContainsKey(file.Hash))
                    {
                        sources.Add(file.Hash, path);
                    }
                }
                else
                {
                    File.Delete(path);
                }
            }
            // Progress counts every file's size whether it existed or not, so scanned runs up to
            // plan.StageBytes.
            scanned += file.Size;
        }
    }

    /// <summary>
    /// Rejects a source outside the install root, then rehashes it unless its current stamp matches
    /// the one stored in verified.
    /// </summary>
    private void CheckSource(string source, DistributionFile file, CancellationToken stop)
    {
        string rootPath = FileTransaction.NativePath(plan.Root).TrimEnd('\\') + "\\";
        string sourcePath = FileTransaction.NativePath(source);
        // Gives the root the same long-path prefix as the source so the prefix test compares like
        // with like; for example \\server\share\ becomes \\?\UNC\server\share\, and C:\dir\
        // becomes \\?\C:\dir\.
        if (sourcePath.StartsWith("\\\\?\\") && !rootPath.StartsWith("\\\\?\\"))
        {
            rootPath = rootPath.StartsWith("\\\\") ? "\\\\?\\UNC\\" + rootPath.Substring(2) : "\\\\?\\" + rootPath;
        }
        if (!sourcePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Источник вне папки подготовки.");
        }
        // The part after the root goes through SafePath again, so paths that leave the root by
        // other means are still checked there.
        DistributionProtocol.SafePath(plan.Root, sourcePath.Substring(rootPath.Length).Replace('\\', '/'), true);
        Stamp proof;
        var now = ReadStamp(source);
        if (!verified.TryGetValue(source, out proof) || now.Length != proof.Length || now.Ticks != proof.Ticks || now.Created != proof.Created)
        {
            verified[source] = Verify(source, file, stop);
        }
    }

    /// <summary>
    /// Puts one release file at its staging path and returns that path. A source equal to the
    /// target, as after Resume, is only checked. Otherwise the target must not already exist, and a
    /// copy is first written to staged/&lt;hash&gt;.copying, flushed to disk and verified before it
    /// is renamed.
    /// </summary>
    internal string Place(DistributionFile file, string source, bool move, CancellationToken stop)
    {
        string target = FilePath(file);
        CheckSource(source, file, stop);
        // CheckSource has just ensured this entry exists and matches the file as it is now.
        Stamp stamp = verified[source];
        if (!source.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new IOException("Папка подготовки изменилась: " + file.Path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (move)
            {
                File.Move(source, target);
            }
            else
            {
                string temp = DistributionProtocol.SafePath(plan.Root, ".velrelix-update/staged/" + file.Hash + ".copying", true);
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                using (var input = File.OpenRead(source))
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[1 << 20];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stop.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, count);
                    }
                    output.Flush(true);
                }
                stamp = Verify(temp, file, stop);
                File.Move(temp, target);
            }
        }
        // For a move the source stamp is reused, so Remember throws if the move changed the file's
        // length or times.
        Remember(target, file, new DistributionScanStamp { Hash = file.Hash, Length = stamp.Length, Ticks = stamp.Ticks, Created = stamp.Created });
        // Counting only on the first add keeps PreparedBytes and pendingCopies right when the same
        // path is placed again.
        if (ready.Add(file.Path))
        {
            PreparedBytes += file.Size;
            pendingCopies[file.Hash] = pendingCopies[file.Hash] - 1;
        }
        return target;
    }

    /// <summary>
    /// True only while some path still needs this hash and staged/&lt;hash&gt; exists with a stamp
    /// equal to the one recorded when it was verified.
    /// </summary>
    internal bool WillMoveLegacy(DistributionFile file)
    {
        if (pendingCopies[file.Hash] <= 0)
        {
            return false;
        }
        var source = DistributionProtocol.SafePath(plan.Root, ".velrelix-update/staged/" + file.Hash, true);
        Stamp knownSource;
        return verified.TryGetValue(source, out knownSource) && File.Exists(source) &&
            ReadStamp(source) is var current && current.Length == knownSource.Length && current.Ticks == knownSource.Ticks && current.Created == knownSource.Created;
    }

    /// <summary>
    /// Drops one use of each chunk the file consumed. When a pack's count reaches zero, its
    /// snapshot and the cache and .peer files of all its chunks are deleted. For example, a pack
    /// used by three chunk references is cleaned on the third call.
    /// </summary>
    internal void ReleaseConsumed(DistributionFile file)
    {
        foreach (var id in file.Chunks)
        {
            string pack = chunks[id].Pack;
            if ((uses[pack] = uses[pack] - 1) == 0)
            {
                // Каждый шаг независим: конфликт удаления «готово-снимка» не
                // должен мешать освободить рабочие chunk/peer-файлы.
                RemoveCache(".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(pack));
                foreach (DistributionChunk chunk in packChunks[pack])
                {
                    string cache = ".velrelix-update/cache/" + chunk.StoredHash;
                    RemoveCache(cache);
                    RemoveCache(cache + ".peer");
                }
            }
        }
    }

    /// <summary>
    /// Missing files and IO or access failures are ignored, so a cache file that cannot be deleted
    /// is simply left behind.
    /// </summary>
    private void RemoveCache(string relative)
    {
        try
        {
            string path = DistributionProtocol.SafePath(plan.Root, relative, true);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Deletes only top-level files this release owns: staged files named by a release file hash,
    /// cache files named by a chunk's stored hash (with or without .peer), and pack files named
    /// after a full pack key without its extension. Names are compared case-sensitively, so other
    /// files in those folders stay.
    /// </summary>
    internal void Cleanup()
    {
        var files = new HashSet<string>(plan.Release.Files.Select(f => f.Hash), StringComparer.Ordinal);
        var cachedChunks = new HashSet<string>(plan.Release.Chunks.Select(c => c.StoredHash), StringComparer.Ordinal);
        var packs = new HashSet<string>(plan.FullPacks.Keys.Select(Path.GetFileNameWithoutExtension), StringComparer.Ordinal);
        string[] kinds = new[] { "staged", "cache", "packs" };
        for (int i = 0; i < kinds.Length; i++)
        {
            string relative = ".velrelix-update/" + kinds[i];
            string path = DistributionProtocol.SafePath(plan.Root, relative, true);
            if (!Directory.Exists(path))
            {
                continue;
            }
            foreach (var entry in Directory.EnumerateFiles(path))
            {
                string name = Path.GetFileName(entry);
                string logical = name.EndsWith(".peer", StringComparison.Ordinal) ? name.Substring(0, name.Length - 5) : name;
                bool owned = kinds[i] == "staged" ? files.Contains(name) : kinds[i] == "cache" ? cachedChunks.Contains(logical) : packs.Contains(name);
                if (owned)
                {
                    File.Delete(DistributionProtocol.SafePath(plan.Root, relative + "/" + name, true));
                }
            }
        }
    }

    /// <summary>
    /// Last check before Publish: the root must still hold only the update folder, every change
    /// must be placed, and the staging tree must contain exactly the expected files.
    /// </summary>
    internal void VerifyReady(Action<DistributionProgress> report)
    {
        if (!EmptyTarget(plan.Root))
        {
            throw new IOException("В папке новой установки появились другие файлы. Повтори проверку папки.");
        }
        if (ready.Count != plan.Changes.Count)
        {
            throw new IOException("Подготовка новой установки ещё не завершена.");
        }
        var expected = plan.Changes.ToDictionary(c => c.File.Path, c => c.File, StringComparer.OrdinalIgnoreCase);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Allows every ancestor folder of each expected path; for example a/b/c.txt adds a/b and
        // a. The loop stops at slash 0, so a leading slash adds no empty name.
        foreach (string path in expected.Keys)
        {
            int slash = path.LastIndexOf('/');
            while (slash > 0)
            {
                allowed.Add(path.Substring(0, slash));
                slash = path.LastIndexOf('/', slash - 1);
            }
        }
        int verifiedFiles = 0;
        var stack = new Stack<KeyValuePair<string, string>>();
        stack.Push(new KeyValuePair<string, string>(Root, ""));
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            string nativeItem = FileTransaction.NativePath(item.Key);
            // Reparse points are refused at every level, so the walk cannot follow a link out of
            // the staging tree.
            if ((File.GetAttributes(nativeItem) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Ссылка вместо папки подготовки.");
            }
            var dir = new DirectoryInfo(nativeItem);
            foreach (var info in dir.EnumerateFileSystemInfos())
            {
                string rel = item.Value + info.Name;
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Ссылка в папке подготовки: " + rel);
                }
                if ((info.Attributes & FileAttributes.Directory) != 0)
                {
                    if (!allowed.Contains(rel))
                    {
                        throw new IOException("Лишняя папка в подготовке: " + rel);
                    }
                    stack.Push(new KeyValuePair<string, string>(info.FullName, rel + "/"));
                    continue;
                }
                var file = (FileInfo)info;
                DistributionFile release;
                Stamp known;
                // A file counts only if it is expected and has a verified stamp under its native
                // path; anything else is extra, even with correct content.
                if (!expected.TryGetValue(rel, out release) || !verified.TryGetValue(FileTransaction.NativePath(file.FullName), out known))
                {
                    throw new IOException("Лишний файл в подготовке: " + rel);
                }
                // A changed stamp leads to a full rehash rather than a failure; RehashedAtCommit
                // counts how often this happens.
                if (file.Length != known.Length || file.LastWriteTimeUtc.Ticks != known.Ticks || file.CreationTimeUtc.Ticks != known.Created)
                {
                    known = Verify(FileTransaction.NativePath(file.FullName), release, CancellationToken.None);
                    verified[FileTransaction.NativePath(file.FullName)] = known;
                    RehashedAtCommit++;
                }
                if (plan.ScanIndex != null)
                {
                    plan.ScanIndex.Remember(release, new DistributionScanStamp { Hash = release.Hash, Length = known.Length, Ticks = known.Ticks, Created = known.Created });
                }
                verifiedFiles++;
                if (report != null && verifiedFiles % 1000 == 0)
                {
                    report(new DistributionProgress("Завершение установки", rel, verifiedFiles, expected.Count) { Unit = "files" });
                }
            }
        }
        // Every file found is expected and paths are unique, so a lower count means some prepared
        // files are gone.
        if (verifiedFiles != expected.Count)
        {
            throw new IOException("Часть подготовленных файлов отсутствует.");
        }
    }

    /// <summary>
    /// Moves each top-level entry of the staging tree into the install root, calling guard before
    /// each move so a caller can abort. progress adds the number of files under that entry; for
    /// example bin/a.dll, bin/b.dll and readme.txt report 2 after bin and 3 after readme.txt.
    /// </summary>
    internal void Publish(Action guard, Action<int> afterWrite, Action<DistributionProgress> report)
    {
        int published = 0;
        var folders = plan.Changes.GroupBy(c => c.File.Path.Split('/')[0]).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (string item in Directory.GetFileSystemEntries(Root))
        {
            if (guard != null) guard();
            string name = Path.GetFileName(item);
            string target = DistributionProtocol.SafePath(plan.Root, name, true);
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new IOException("В папке установки появился файл или каталог: " + name);
            }
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Ссылка в папке подготовки: " + name);
            }
            if (Directory.Exists(item))
            {
                Directory.Move(ExtendedPath(item), ExtendedPath(target));
            }
            else
            {
                File.Move(item, target);
            }
            // An entry that is not the first segment of some change path makes this lookup throw;
            // VerifyReady's scan rules that out when it runs first.
            published += folders[name];
            if (afterWrite != null) afterWrite(published);
            if (report != null) report(new DistributionProgress("Завершение установки", name, published, plan.Changes.Count) { Unit = "files" });
        }
        // The non-recursive delete fails if anything is left in the staging root.
        Directory.Delete(Root, false);
    }

    /// <summary>
    /// Adds the \\?\ prefix, or \\?\UNC\ for \\server paths, so directory moves are not limited by
    /// the normal path length; a path that already has the prefix is returned unchanged.
    /// </summary>
    private static string ExtendedPath(string path)
    {
        if (path.StartsWith("\\\\?\\", StringComparison.Ordinal))
        {
            return path;
        }
        return path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + path.Substring(2) : "\\\\?\\" + path;
    }
}
