/*
 * Installs or updates an RFAD release into a root folder, building each catalog file from
 * content-addressed chunks. RunAt validates the catalog, takes a lock file under .rfad-update and
 * scans the catalog files to pick those needing work, using stored receipts for fast checks. It
 * checks free space and writes pending.json, then runs InstallFile on up to twelve workers. Each
 * worker builds a staged .part file from chunks taken from the old file, the local cache, peers or
 * HTTPS ranges, then commits it after a verified backup and journals a receipt. Workers share one
 * Context whose counters, receipts and cache totals sit behind separate locks; index.jsonl and
 * installed.json are written only after every phase succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class RfadInstall
{
    /// <summary>
    /// Thrown when the target's size or hash no longer matches what was recorded for it.
    /// CommitRetryable treats it as retryable, so CommitPrepared hashes the target again and starts
    /// over.
    /// </summary>
    private sealed class SourceChangedException : IOException
    {
        public SourceChangedException(string path)
            : base("Файл RFAD изменился во время записи: " + path)
        {
        }
    }

    /// <summary>
    /// One catalog file that must be written. Before is the hash of the file on disk and is null
    /// when the file is missing. BeforeSize is its length, or 0 when missing. CommitPrepared
    /// overwrites both with fresh values before it backs up the file.
    /// </summary>
    private sealed class Work
    {
        public RfadFile File;
        public string Before;
        public long BeforeSize;
    }

    /// <summary>
    /// Per-run state shared by all parallel InstallFile calls and later by ReadTemplates. Counters
    /// change through Interlocked or under ProgressGate. Receipts and Journal change only under
    /// ReceiptGate.
    /// </summary>
    private sealed class Context
    {
        public string Root;
        public RfadRelease Release;
        public CancellationToken Stop;
        public Action<DistributionProgress> Report;
        public Action Guard;
        public Func<RfadChunk, CancellationToken, byte[]> Fetch;
        public Dictionary<string, RfadChunk> Chunks;
        public Func<RfadChunk, CancellationToken, Action<long>, byte[]> PeerFetch;
        public Dictionary<string, RfadInstallReceipt> Receipts;
        /// <summary>
        /// Sum of StoredSize over the distinct chunks needed, so the download bar counts compressed
        /// bytes.
        /// </summary>
        public long DownloadTotal;
        public long DownloadDone;
        /// <summary>
        /// PrepareTotal and PrepareDone count plain bytes written into .part files across all work
        /// items.
        /// </summary>
        public long PrepareTotal;
        public long PrepareDone;
        public long NetworkBytes;
        public StreamWriter Journal;
        public DateTime LastReport;
        public DateTime LastGuard;
        /// <summary>
        /// Approximate size and count of .zst and .peer cache files. They are seeded from disk
        /// before the workers start and replaced with measured values whenever TrimCache runs.
        /// </summary>
        public long CacheBytes;
        public int CacheFiles;
        public int CacheWritesBlocked;
        public readonly object ProgressGate = new object();
        public readonly object ReceiptGate = new object();
        public readonly object TrimGate = new object();
        public readonly object GuardGate = new object();
        /// <summary>
        /// Ensures a chunk hash adds to DownloadDone only once, even when several files or resumed
        /// parts use the same chunk.
        /// </summary>
        public readonly HashSet<string> SeenChunks = new HashSet<string>();
        /// <summary>
        /// One lock object per chunk hash, so two workers needing the same chunk do not both fetch
        /// it. The second waits and then finds the chunk in the cache. Entries are never removed,
        /// so a lookup by hash always yields the same object.
        /// </summary>
        public readonly ConcurrentDictionary<string, object> ChunkGates = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Reports at most once every 120 ms unless forced. Holding the lock makes the timestamp
        /// check and update atomic across workers. The report carries prepared bytes as its done
        /// and total values, plus download and network counters.
        /// </summary>
        public void Progress(string phase, string path, bool force)
        {
            if (Report == null) return;
            lock (ProgressGate)
            {
                if (!force && DateTime.UtcNow - LastReport < TimeSpan.FromMilliseconds(120)) return;
                LastReport = DateTime.UtcNow;
                Report(new DistributionProgress(phase, path, Interlocked.Read(ref PrepareDone), PrepareTotal)
                {
                    DownloadDone = Interlocked.Read(ref DownloadDone),
                    DownloadTotal = DownloadTotal,
                    PrepareDone = Interlocked.Read(ref PrepareDone),
                    PrepareTotal = PrepareTotal,
                    NetworkBytes = Interlocked.Read(ref NetworkBytes)
                });
            }
        }

        public void ChunkDone(RfadChunk chunk)
        {
            lock (ProgressGate)
            {
                if (SeenChunks.Add(chunk.Hash)) DownloadDone += chunk.StoredSize;
            }
        }

        /// <summary>
        /// Runs Guard at most once per second unless forced, with GuardGate serializing callers.
        /// LastGuard is set only after Guard returns, so if Guard throws, the next call runs it
        /// again.
        /// </summary>
        public void CheckIdle(bool force)
        {
            if (Guard == null) return;
            lock (GuardGate)
            {
                if (force || DateTime.UtcNow - LastGuard > TimeSpan.FromSeconds(1))
                {
                    Guard();
                    LastGuard = DateTime.UtcNow;
                }
            }
        }
    }

    /// <summary>
    /// Trimming starts above 512 MiB or 4096 files and stops at 384 MiB and 3072 files.
    /// </summary>
    private const long CacheLimit = 512L << 20;
    /// <summary>
    /// Largest completed.jsonl or index.jsonl that will be read; anything bigger throws.
    /// </summary>
    private const long StateLimit = 128L << 20;
    /// <summary>
    /// Existing files larger than 64 GiB cannot be backed up, so a replace of such a file is
    /// refused.
    /// </summary>
    private const long MaximumBackupFile = 64L << 30;
    /// <summary>
    /// Degree of parallelism for InstallFile. The serializer's recursion limit also reuses this
    /// value.
    /// </summary>
    internal const int WorkerCount = 12;
    private const int CommitAttempts = 3;

    /// <summary>
    /// Builds a new serializer on every call, allowing JSON text up to 128 MiB.
    /// </summary>
    private static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 128 * 1024 * 1024, RecursionLimit = WorkerCount };
    }

    /// <summary>
    /// Adds the \\?\ prefix to paths of 240 characters or more so Win32 accepts long paths. A
    /// 250-character path gains the prefix; an already prefixed path or a 100-character one comes
    /// back unchanged.
    /// </summary>
    private static string Native(string path)
    {
        if (!path.StartsWith(@"\\?\", StringComparison.Ordinal) && path.Length >= 240) return @"\\?\" + path;
        return path;
    }

    /// <summary>
    /// Returns everything before the last backslash, so "C:\a\b.txt" gives "C:\a". A path with no
    /// backslash makes Substring throw.
    /// </summary>
    private static string Parent(string path)
    {
        return path.Substring(0, path.LastIndexOf('\\'));
    }

    /// <summary>
    /// Turns a catalog path written with forward slashes into a full path under root. It rejects
    /// empty or rooted paths, backslashes and paths over 1800 characters. Every segment is also
    /// checked: empty, "." or "..", a trailing dot or space, invalid file-name characters and
    /// reserved device names all throw. So "a//b" fails on an empty segment and "mods/con.txt"
    /// fails on CON. The joined result is passed through NoLinks before it is returned.
    /// </summary>
    internal static string Safe(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative.Length > 1800 || Path.IsPathRooted(relative) || relative.IndexOf('\\') >= 0)
            throw new IOException("Недопустимый путь RFAD.");
        foreach (string part in relative.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase))
            {
                throw new IOException("Недопустимый путь RFAD: " + relative);
            }
        }
        string full = root + @"\" + relative.Replace('/', '\\');
        CollectionLocations.NoLinks(full);
        return full;
    }

    /// <summary>
    /// Writes bytes to a uniquely named temp file beside the target, flushes it to disk, and then
    /// swaps it in with File.Replace when the target exists or File.Move when it does not. Readers
    /// therefore see either the old or the complete new content. The finally block removes the temp
    /// file if the swap never happened.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        CollectionLocations.NoLinks(path);
        // The parent folder is created first and then checked with NoLinks, because the check
        // needs the folder to exist.
        Directory.CreateDirectory(Native(Parent(path)));
        CollectionLocations.NoLinks(Parent(path));
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream file = new FileStream(Native(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
            // NoLinks runs again right before the swap, since the path may have changed while the
            // data was being written.
            CollectionLocations.NoLinks(path);
            if (File.Exists(Native(path))) File.Replace(Native(temp), Native(path), null, true);
            else File.Move(Native(temp), Native(path));
        }
        finally
        {
            if (File.Exists(Native(temp))) File.Delete(Native(temp));
        }
    }

    /// <summary>
    /// Serializes to UTF-8 without a byte-order mark and stores it with Atomic.
    /// </summary>
    private static void WriteJson(string path, object value)
    {
        Atomic(path, new UTF8Encoding(false).GetBytes(Json().Serialize(value)));
    }

    private static RfadInstallState State(string root, string name)
    {
        string path = Safe(root, ".rfad-update/" + name);
        if (!File.Exists(Native(path))) return null;
        if (new FileInfo(Native(path)).Length > 16 * 1024)
            throw new IOException("Повреждены сведения об установке RFAD.");
        RfadInstallState value;
        try
        {
            value = Json().Deserialize<RfadInstallState>(File.ReadAllText(Native(path), new UTF8Encoding(false, true)));
        }
        catch (Exception error)
        {
            // Only serializer and UTF-8 decoding failures get the friendlier message. Other
            // failures, such as access errors, propagate unchanged.
            if (!(error is ArgumentException || error is InvalidOperationException || error is DecoderFallbackException)) throw;
            throw new IOException("Не удалось прочитать сведения об установке RFAD. Файл сохранён.", error);
        }
        if (value == null || value.Format != 1 || value.Product != "RFAD" || value.Sequence < 1 ||
            !Regex.IsMatch(value.Version ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?$") || value.Version.Length > 48)
        {
            throw new IOException("Неизвестный формат сведений об установке RFAD.");
        }
        return value;
    }

    /// <summary>
    /// Highest sequence among installed.json and pending.json, or 0 when neither exists. With
    /// installed 5 and pending 7 this returns 7, and RunAt then refuses any release below 7.
    /// </summary>
    public static long LatestSequence(string root)
    {
        root = CollectionLocations.ValidateRoot(root);
        RfadInstallState installed = State(root, "installed.json");
        RfadInstallState pending = State(root, "pending.json");
        return Math.Max(installed == null ? 0 : installed.Sequence, pending == null ? 0 : pending.Sequence);
    }

    /// <summary>
    /// A blank root returns null without validation; otherwise the version comes from
    /// installed.json, or null when that file is missing.
    /// </summary>
    public static string InstalledVersion(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        root = CollectionLocations.ValidateRoot(root);
        RfadInstallState state = State(root, "installed.json");
        return state == null ? null : state.Version;
    }

    /// <summary>
    /// Returns a fingerprint only when the root looks like an interrupted first install of this
    /// exact release. That means no installed.json or index.jsonl, and a pending.json with the same
    /// version and sequence. The MO2 ini seed must be on disk with the catalog size and hash, and
    /// completed.jsonl must hold exactly one matching receipt for it. The result is the hash of
    /// pending.json and the hash of the journal joined by ':'. Any mismatch returns null; only an
    /// oversized journal throws.
    /// </summary>
    internal static string FreshResumeProof(string root, RfadRelease release)
    {
        root = CollectionLocations.ValidateRoot(root);
        foreach (string metadata in new[] { "installed.json", "index.jsonl" })
        {
            string metadataPath = Safe(root, ".rfad-update/" + metadata);
            // A directory with one of these names counts as present, so it also rules out the
            // proof.
            if (File.Exists(Native(metadataPath)) || Directory.Exists(Native(metadataPath))) return null;
        }

        RfadInstallState pending = State(root, "pending.json");
        if (pending == null || release == null || pending.Version != release.Version || pending.Sequence != release.Sequence) return null;
        RfadFile seed = release.Files.SingleOrDefault(f => f.Path.Equals("MO2/ModOrganizer.ini", StringComparison.OrdinalIgnoreCase));
        // The seed must be marked "seed" in the catalog and be 1 byte to 4 MiB long.
        if (seed == null || seed.Policy != "seed" || seed.Size < 1L || seed.Size > (4L << 20)) return null;
        string seedPath = Safe(root, seed.Path);
        string journalPath = Safe(root, ".rfad-update/completed.jsonl");
        if (!File.Exists(Native(seedPath)) || new FileInfo(Native(seedPath)).Length != seed.Size ||
            HashFile(seedPath, CancellationToken.None) != seed.Hash || !File.Exists(Native(journalPath))) return null;

        if (new FileInfo(Native(journalPath)).Length > StateLimit)
            throw new IOException("Список проверенных файлов RFAD слишком большой.");
        RfadInstallReceipt receipt = null;
        using (StreamReader reader = new StreamReader(Native(journalPath), new UTF8Encoding(false, true)))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                // Unlike LoadIndex, which skips bad lines, an oversized or unparsable line rejects
                // the whole proof.
                if (line.Length > 8192) return null;
                RfadInstallReceipt value;
                try { value = Json().Deserialize<RfadInstallReceipt>(line); }
                catch (ArgumentException) { return null; }
                catch (InvalidOperationException) { return null; }
                if (value == null || value.Path == null) return null;
                if (value.Path.Equals(seed.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // A second receipt for the seed, or one whose hash, size or write time
                    // disagrees, also rejects the proof.
                    if (receipt != null || value.Hash != seed.Hash || value.Size != seed.Size || value.WriteUtc < 0)
                        return null;
                    receipt = value;
                }
            }
        }
        if (receipt == null) return null;

        return HashFile(Safe(root, ".rfad-update/pending.json"), CancellationToken.None) + ':' +
               HashFile(journalPath, CancellationToken.None);
    }

    /// <summary>
    /// True only when installed.json is valid, no pending.json exists and RfadLaunch.Inspect
    /// returns normally. IO, argument and access errors turn into false; any other exception
    /// propagates.
    /// </summary>
    public static bool IsReady(string root)
    {
        try
        {
            root = CollectionLocations.ValidateRoot(root);
            if (State(root, "installed.json") == null || File.Exists(Native(Safe(root, ".rfad-update/pending.json"))))
                return false;
            RfadLaunch.Inspect(root);
            return true;
        }
        catch (IOException) { return false; }
        catch (ArgumentException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Marks files the user may own: anything with the "seed" policy, fixed config paths, MO2
    /// profiles and overwrite, any "/saves/" folder, and .ess or .skse files. RunAt writes these
    /// only when they are missing or their content is tracked or listed as replaceable.
    /// CommitPrepared also keeps a seed that changed after the scan.
    /// </summary>
    private static bool Seed(RfadFile file)
    {
        string path = file.Path;
        return file.Policy == "seed" ||
            path.Equals("MO2/ModOrganizer.ini", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("enblocal.ini", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("enbseries.ini", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("enbseries/enbframegeneration.ini", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("MO2/overwrite/", StringComparison.OrdinalIgnoreCase) ||
            path.IndexOf("/saves/", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.EndsWith(".ess", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".skse", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the file's current length and last-write ticks. The hash is actualHash when given,
    /// otherwise the catalog hash, so callers must already have verified the content.
    /// </summary>
    private static RfadInstallReceipt Receipt(RfadFile file, string path, string actualHash = null)
    {
        FileInfo info = new FileInfo(Native(path));
        return new RfadInstallReceipt
        {
            Path = file.Path,
            Hash = actualHash ?? file.Hash,
            Size = info.Length,
            WriteUtc = info.LastWriteTimeUtc.Ticks
        };
    }

    /// <summary>
    /// Builds a path-to-receipt map, ignoring case. completed.jsonl is read only while pending.json
    /// exists, that is, after an interrupted install. It is read after index.jsonl, so its entries
    /// replace older ones for the same path. Malformed lines are skipped, but a receipt whose path
    /// fails Safe throws an IOException, which is not caught here and aborts the load.
    /// </summary>
    private static Dictionary<string, RfadInstallReceipt> LoadIndex(string root)
    {
        Dictionary<string, RfadInstallReceipt> result = new Dictionary<string, RfadInstallReceipt>(StringComparer.OrdinalIgnoreCase);
        bool haveJournal = File.Exists(Native(Safe(root, ".rfad-update/pending.json")));
        string[] names = haveJournal ? new[] { "index.jsonl", "completed.jsonl" } : new[] { "index.jsonl" };
        foreach (string name in names)
        {
            string path = Safe(root, ".rfad-update/" + name);
            if (!File.Exists(Native(path))) continue;
            if (new FileInfo(Native(path)).Length > StateLimit)
                throw new IOException("Список проверенных файлов RFAD слишком большой.");
            using (StreamReader reader = new StreamReader(Native(path), new UTF8Encoding(false, true)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines and lines over 8192 characters are skipped silently.
                    if (line.Length == 0 || line.Length > 8192) continue;
                    try
                    {
                        RfadInstallReceipt receipt = Json().Deserialize<RfadInstallReceipt>(line);
                        // The hash must be exactly 64 lowercase hex digits, and size and write
                        // time must not be negative.
                        if (receipt == null || receipt.Path == null || receipt.Path.Length > 1800 ||
                            receipt.Hash == null || !Regex.IsMatch(receipt.Hash, "^[0-9a-f]{64}$") ||
                            receipt.Size < 0 || receipt.WriteUtc < 0) continue;
                        Safe(root, receipt.Path);
                        result[receipt.Path] = receipt;
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the stored hash without reading the file, or null to force a full hash. It requires
    /// a receipt whose hash equals the catalog hash or is Equivalent to it, and whose size equals
    /// the catalog size. The file's current length and last-write ticks must also match the receipt
    /// exactly, so any touch of the file forces rehashing.
    /// </summary>
    private static string FastHash(RfadFile file, string path, Dictionary<string, RfadInstallReceipt> previous)
    {
        RfadInstallReceipt receipt;
        if (!previous.TryGetValue(file.Path, out receipt) ||
            (receipt.Hash != file.Hash && !RfadLaunchMode.Equivalent(file, receipt.Hash)) ||
            receipt.Size != file.Size) return null;
        FileInfo info = new FileInfo(Native(path));
        if (!info.Exists || info.Length != receipt.Size || info.LastWriteTimeUtc.Ticks != receipt.WriteUtc) return null;
        return receipt.Hash;
    }

    private static string HashFile(string path, CancellationToken stop)
    {
        return RfadCodec.HashFile(Native(path), stop);
    }

    /// <summary>
    /// Hashes the lowercased UTF-8 path, so "MO2/ModOrganizer.ini" and "mo2/modorganizer.ini" share
    /// one stage and backup name.
    /// </summary>
    private static string PathKey(string path)
    {
        return RfadCodec.Hash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
    }

    /// <summary>
    /// Backups live at backups/&lt;path key&gt;/&lt;content hash&gt;.bak, so identical content of
    /// one file is stored only once.
    /// </summary>
    private static string BackupPath(string root, string path, string hash)
    {
        return Safe(root, ".rfad-update/backups/" + PathKey(path) + "/" + hash + ".bak");
    }

    /// <summary>
    /// When the metadata file exists, it must match the expected format, hash, size and path (path
    /// compared ignoring case), or this throws. A file over 16 KiB or one that cannot be parsed
    /// counts as a mismatch. Otherwise it is written through a temp file and File.Move, which fails
    /// rather than overwrites if another writer created it in the meantime.
    /// </summary>
    private static void BackupMetadata(string path, RfadInstallBackup expected)
    {
        CollectionLocations.NoLinks(path);
        if (File.Exists(Native(path)))
        {
            RfadInstallBackup actual = null;
            if (new FileInfo(Native(path)).Length <= 16L << 10)
            {
                try { actual = Json().Deserialize<RfadInstallBackup>(File.ReadAllText(Native(path), new UTF8Encoding(false, true))); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            if (actual == null || actual.Format != expected.Format || actual.Hash != expected.Hash ||
                actual.Size != expected.Size || !string.Equals(actual.Path, expected.Path, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Сведения о резервной копии RFAD изменены. Исходные файлы сохранены.");
            }
            return;
        }
        byte[] bytes = new UTF8Encoding(false).GetBytes(Json().Serialize(expected));
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream file = new FileStream(Native(temporary), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
            CollectionLocations.NoLinks(path);
            File.Move(Native(temporary), Native(path));
        }
        finally
        {
            if (File.Exists(Native(temporary))) File.Delete(Native(temporary));
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. A read of 0 before the end
    /// throws EndOfStreamException, and a length of 0 returns an empty array.
    /// </summary>
    private static byte[] ReadExact(Stream input, int length)
    {
        byte[] data = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            int read = input.Read(data, offset, length - offset);
            if (read == 0) throw new EndOfStreamException("Неполный блок RFAD.");
            offset += read;
        }
        return data;
    }

    /// <summary>
    /// Requires status 206 and a Content-Length equal to length. Content-Range must be exactly
    /// "bytes first-last/total", with first equal to offset, last equal to offset+length-1 and
    /// total greater than last. For offset 1000 and length 500, "bytes 1000-1499/N" passes only
    /// when N exceeds 1499. The checked arithmetic throws OverflowException when the end would
    /// overflow.
    /// </summary>
    internal static void ValidateRange(HttpStatusCode status, long contentLength, string range, long offset, int length)
    {
        if (status != HttpStatusCode.PartialContent || contentLength != length)
            throw new IOException("Сервер RFAD вернул неверный размер блока.");

        Match match = Regex.Match(range ?? "", @"^bytes ([0-9]+)-([0-9]+)/([0-9]+)$");
        long first, last, total;
        if (!match.Success || !long.TryParse(match.Groups[1].Value, out first) ||
            !long.TryParse(match.Groups[2].Value, out last) ||
            !long.TryParse(match.Groups[3].Value, out total) ||
            first != offset || last != checked(offset + length - 1L) || total <= last)
        {
            throw new IOException("Сервер RFAD вернул другой диапазон данных.");
        }
    }

    /// <summary>
    /// Fetches the compressed bytes of one chunk with an HTTP range request. StoredSize must be 4
    /// bytes to 4 MiB plus 64 KiB, and Pack must match one of two fixed relative layouts. The
    /// resolved URI must stay https on the same host and under the base path. There are at most two
    /// attempts: the second happens only when the first fails with a WebException that
    /// AccessClient.Expired reports for this URI.
    /// </summary>
    private static byte[] FetchOnce(RfadChunk chunk, CancellationToken stop)
    {
        if (chunk.StoredSize < 4 || chunk.StoredSize > ((4 << 20) + 65536) || chunk.Offset < 0)
            throw new IOException("Недопустимый блок RFAD.");
        if (!Regex.IsMatch(chunk.Pack ?? "", @"^(packs/[0-9a-f]{2}/[0-9a-f]{32}\.pack|objects/[0-9a-f]{2}/[0-9a-f]{2}/[0-9a-f]{64}\.zst)$"))
            throw new IOException("Недопустимый адрес блока RFAD.");
        Uri uri = new Uri(new Uri("https://downloads.example/velrelix-release/rfad/"), chunk.Pack);
        Uri allowed = new Uri("https://downloads.example/velrelix-release/rfad/");
        if (uri.Scheme != "https" || uri.Authority != allowed.Authority || !uri.AbsolutePath.StartsWith(allowed.AbsolutePath, StringComparison.Ordinal))
            throw new IOException("Адрес скачивания RFAD выходит за сервер сборки.");
        for (int attempt = 0; attempt < 2; attempt++)
        {
            stop.ThrowIfCancellationRequested();
            // This setting is process-wide, so every later ServicePointManager connection is
            // limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            request.UserAgent = "WelbeLio/RFAD";
            // Raises this host's connection limit to at least 16, so the twelve workers are not
            // held to a lower per-host default.
            request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, 16);
            request.AddRange(chunk.Offset, checked(chunk.Offset + chunk.StoredSize - 1L));
            AccessClient.Attach(request, stop);
            // Cancelling the token aborts the request. The registration is disposed in finally on
            // every path.
            CancellationTokenRegistration registration = stop.Register(request.Abort);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ValidateRange(response.StatusCode, response.ContentLength,
                        response.Headers[HttpResponseHeader.ContentRange], chunk.Offset, chunk.StoredSize);
                    if (!string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")
                        throw new IOException("Сервер изменил кодировку блока RFAD.");
                    using (Stream input = response.GetResponseStream())
                    {
                        byte[] live = ReadExact(input, chunk.StoredSize);
                        // One more byte must read as end of stream; a longer body than the range
                        // is rejected.
                        if (input.ReadByte() != -1) throw new IOException("Сервер прислал лишние данные RFAD.");
                        return live;
                    }
                }
            }
            catch (WebException error)
            {
                // If the failure came from the abort on cancellation, an
                // OperationCanceledException surfaces instead.
                stop.ThrowIfCancellationRequested();
                if (attempt == 0 && AccessClient.Expired(error, uri)) continue;
                throw;
            }
            catch (EndOfStreamException error)
            {
                stop.ThrowIfCancellationRequested();
                // A short body is rethrown as a WebException with ConnectionClosed, the same kind
                // of error other network failures produce.
                throw new WebException("Загрузка блока RFAD прервалась.", error, WebExceptionStatus.ConnectionClosed, null);
            }
            finally
            {
                registration.Dispose();
            }
        }
        // Reached only when both attempts took the expired-access path.
        throw new IOException("Не удалось подтвердить доступ к RFAD.");
    }

    /// <summary>
    /// Wraps FetchOnce in LauncherNetwork.Retry under the label "rfad/chunk".
    /// </summary>
    private static byte[] Download(RfadChunk chunk, CancellationToken stop)
    {
        return LauncherNetwork.Retry("rfad/chunk", stop, () => FetchOnce(chunk, stop));
    }

    internal static byte[] DownloadVerified(RfadChunk chunk, CancellationToken stop)
    {
        return ValidateChunk(Download(chunk, stop), chunk);
    }

    /// <summary>
    /// Checks the stored length, decodes to chunk.Size bytes and compares the hash. It returns the
    /// plain bytes, or throws IOException, or whatever RfadCodec.Decode throws on bad data.
    /// </summary>
    private static byte[] ValidateChunk(byte[] stored, RfadChunk chunk)
    {
        if (stored == null || stored.Length != chunk.StoredSize) throw new IOException("Неполный сжатый блок RFAD.");
        byte[] plain = RfadCodec.Decode(stored, chunk.Size);
        if (RfadCodec.Hash(plain) != chunk.Hash) throw new IOException("Блок RFAD не прошёл проверку целостности.");
        return plain;
    }

    /// <summary>
    /// Adds the new entry to the running totals and returns at once while they stay within 512 MiB
    /// and 4096 files. Past that, it lists the cache under TrimGate, oldest write first, and
    /// deletes until both 384 MiB and 3072 files hold. For 520 MiB in 1000 files, the oldest files
    /// go until at most 384 MiB remain. Failed deletions are skipped, and the counters are then set
    /// to the measured leftovers.
    /// </summary>
    private static void TrimCache(Context context, int addedBytes)
    {
        Interlocked.Add(ref context.CacheBytes, addedBytes);
        Interlocked.Increment(ref context.CacheFiles);
        if (Interlocked.Read(ref context.CacheBytes) <= CacheLimit && context.CacheFiles <= 4096) return;
        bool lockHeld = false;
        try
        {
            Monitor.Enter(context.TrimGate, ref lockHeld);
            string cache = Safe(context.Root, ".rfad-update/cache");
            FileInfo[] files = CacheEntries(cache).OrderBy(f => f.LastWriteTimeUtc).ToArray();
            long total = files.Sum(f => f.Length);
            int count = files.Length;
            foreach (FileInfo file in files)
            {
                if (total <= 384L << 20 && count <= 3072) break;
                // NoLinks is given the path without the \\?\ prefix that FileInfo reports for long
                // paths.
                string oldPath = file.FullName.StartsWith(@"\\?\", StringComparison.Ordinal) ? file.FullName.Substring(4) : file.FullName;
                CollectionLocations.NoLinks(oldPath);
                try { long length = file.Length; file.Delete(); total -= length; count--; }
                catch (FileNotFoundException) { }
                catch (IOException) { }
            }
            Interlocked.Exchange(ref context.CacheBytes, total);
            Interlocked.Exchange(ref context.CacheFiles, count);
        }
        finally
        {
            if (lockHeld) Monitor.Exit(context.TrimGate);
        }
    }

    /// <summary>
    /// Only .zst and .peer entries count, so temp files from unfinished writes are never trimmed or
    /// totalled.
    /// </summary>
    private static FileInfo[] CacheEntries(string directory)
    {
        return new DirectoryInfo(Native(directory)).GetFiles().Where(f => f.Extension == ".zst" || f.Extension == ".peer").ToArray();
    }

    /// <summary>
    /// Finds the plain bytes of one chunk in this order: the same position in the old target, the
    /// .zst cache, the .peer cache, a peer fetch, then HTTPS. Every source is checked against
    /// chunk.Hash before use, and a failed cache or peer source just falls through to the next.
    /// Everything after the old-file check runs under the chunk's own lock, so a second worker
    /// reuses what the first one cached.
    /// </summary>
    private static byte[] Chunk(Context context, RfadChunk chunk, FileStream oldFile, long offset)
    {
        context.Stop.ThrowIfCancellationRequested();
        // Old bytes are reused only at the same offset. A 1 MiB chunk at offset 4 MiB needs an old
        // file of at least 5 MiB.
        if (oldFile != null && oldFile.Length >= offset + chunk.Size)
        {
            oldFile.Position = offset;
            byte[] existing = ReadExact(oldFile, chunk.Size);
            if (RfadCodec.Hash(existing) == chunk.Hash)
            {
                context.ChunkDone(chunk);
                return existing;
            }
        }
        bool lockHeld = false;
        try
        {
            object gate = context.ChunkGates.GetOrAdd(chunk.Hash, k => new object());
            Monitor.Enter(gate, ref lockHeld);
            // Checked again because waiting for the lock may have taken a while.
            context.Stop.ThrowIfCancellationRequested();
            string cachePath = Safe(context.Root, ".rfad-update/cache/" + chunk.Hash + ".zst");
            Action wait = () => context.Progress("Ожидаем освобождения кэша RFAD", "", true);
            byte[] cached = RfadChunkCache.Read(cachePath, chunk.StoredSize, context.Stop, wait);
            if (cached != null)
            {
                byte[] plain = null;
                try { plain = ValidateChunk(cached, chunk); }
                catch (IOException) { }
                catch (InvalidDataException) { }
                if (plain != null)
                {
                    context.ChunkDone(chunk);
                    return plain;
                }
            }
            string peerCachePath = Safe(context.Root, ".rfad-update/cache/" + chunk.Hash + ".peer");
            // Peer cache files use their own compression, so their size is capped only by the
            // largest allowed stored size, not by the catalog StoredSize.
            cached = RfadChunkCache.Read(peerCachePath, (4 << 20) + 65536, context.Stop, wait);
            if (cached != null)
            {
                byte[] plain = null;
                try { plain = RfadPeerChunks.Decode(cached, chunk); }
                catch (IOException) { }
                catch (InvalidDataException) { }
                if (plain != null)
                {
                    context.ChunkDone(chunk);
                    return plain;
                }
            }
            if (context.PeerFetch != null)
            {
                byte[] peer = null;
                // The callback adds the byte counts the peer transport reports to NetworkBytes.
                try { peer = context.PeerFetch(chunk, context.Stop, n => Interlocked.Add(ref context.NetworkBytes, n)); }
                catch (OperationCanceledException) { context.Stop.ThrowIfCancellationRequested(); }
                catch (ObjectDisposedException) { context.Stop.ThrowIfCancellationRequested(); }
                catch (IOException) { context.Stop.ThrowIfCancellationRequested(); }
                if (peer != null && peer.Length == chunk.Size && RfadCodec.Hash(peer) == chunk.Hash)
                {
                    // Peer data is recompressed for the .peer cache. If the result exceeds the
                    // size cap, the peer bytes are dropped and the chunk is downloaded instead.
                    byte[] compressed = PeerChunks.Compress(peer);
                    if (compressed.Length <= (4 << 20) + 65536)
                    {
                        StoreChunkCache(context, peerCachePath, compressed);
                        context.ChunkDone(chunk);
                        return peer;
                    }
                }
            }
            // Fetch failures and validation failures propagate and fail this file's worker.
            byte[] stored = context.Fetch(chunk, context.Stop);
            Interlocked.Add(ref context.NetworkBytes, stored.Length);
            byte[] verified = ValidateChunk(stored, chunk);
            // Compressed bytes are cached only after validation succeeds.
            StoreChunkCache(context, cachePath, stored);
            context.ChunkDone(chunk);
            return verified;
        }
        finally
        {
            if (lockHeld) Monitor.Exit(context.ChunkGates[chunk.Hash]);
        }
    }

    /// <summary>
    /// Stores compressed chunk bytes. A successful write adds its size through TrimCache; a refused
    /// write blocks the cache for the rest of the run.
    /// </summary>
    private static void StoreChunkCache(Context context, string path, byte[] stored)
    {
        context.Stop.ThrowIfCancellationRequested();
        // After the first refused cache write, all further cache writes are skipped, and the
        // "continue without cache" notice is shown only once thanks to the Exchange.
        if (Volatile.Read(ref context.CacheWritesBlocked) != 0) return;
        bool cachedChunk = RfadChunkCache.Store(path, stored, context.Stop, () =>
        {
            context.Progress("Ожидаем освобождения кэша RFAD", "", true);
        });
        if (cachedChunk)
        {
            TrimCache(context, stored.Length);
        }
        else if (Interlocked.Exchange(ref context.CacheWritesBlocked, 1) == 0)
        {
            context.Progress("Продолжаем установку RFAD без записи в занятый кэш", "", true);
        }
    }

    /// <summary>
    /// Copies the current target to its content-named backup unless that backup already exists. The
    /// copy goes to a temp file, is checked against BeforeSize and Before, and only then is moved
    /// into place. When the check fails, rehashing the target tells a changed source, which is
    /// retryable, from a bad copy. The finished backup is then verified, its metadata is written, a
    /// forced idle check runs and the target is hashed once more.
    /// </summary>
    private static void PreserveBackup(Context context, Work work, string target, string backup)
    {
        if (work.BeforeSize < 0 || work.BeforeSize > MaximumBackupFile)
            throw new IOException("Файл слишком велик для резервной копии RFAD: " + work.File.Path);
        context.Progress("Сохраняем резервную копию RFAD", work.File.Path, false);
        if (!File.Exists(Native(backup)))
        {
            string temporary = backup + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream source = new FileStream(Native(target), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                using (FileStream copy = new FileStream(Native(temporary), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                {
                    // The size is checked right after opening, so a file that grew or shrank since
                    // the scan is caught before copying.
                    if (source.Length != work.BeforeSize) throw new SourceChangedException(work.File.Path);
                    byte[] buffer = new byte[1 << 20];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        context.Stop.ThrowIfCancellationRequested();
                        copy.Write(buffer, 0, read);
                        context.Progress("Сохраняем резервную копию RFAD", work.File.Path, false);
                    }
                    copy.Flush(true);
                }
                if (new FileInfo(Native(temporary)).Length != work.BeforeSize || HashFile(temporary, context.Stop) != work.Before)
                {
                    // Rehashing the target decides which side changed.
                    if (!File.Exists(Native(target)) || HashFile(target, context.Stop) != work.Before)
                        throw new SourceChangedException(work.File.Path);
                    throw new IOException("Не удалось проверить резервную копию RFAD: " + work.File.Path);
                }
                CollectionLocations.NoLinks(backup);
                // Move refuses to overwrite, so a backup created in the meantime makes this
                // attempt fail.
                File.Move(Native(temporary), Native(backup));
            }
            finally
            {
                if (File.Exists(Native(temporary))) File.Delete(Native(temporary));
            }
        }
        // Covers backups left by earlier runs too, since those skipped the copy above.
        if (new FileInfo(Native(backup)).Length != work.BeforeSize || HashFile(backup, context.Stop) != work.Before)
            throw new IOException("Повреждена резервная копия RFAD. Исходный файл сохранён.");
        BackupMetadata(backup + ".json", new RfadInstallBackup
        {
            Format = 1,
            Path = work.File.Path,
            Hash = work.Before,
            Size = work.BeforeSize
        });
        context.Stop.ThrowIfCancellationRequested();
        // The guard runs before the target is replaced, so an active game or MO2 blocks the
        // replace.
        context.CheckIdle(true);
        context.Stop.ThrowIfCancellationRequested();
        // The target must still hold the backed-up content; otherwise the replace would discard
        // data that has no backup.
        if (!File.Exists(Native(target)) ||
            new FileInfo(Native(target)).Length != work.BeforeSize ||
            HashFile(target, context.Stop) != work.Before)
            throw new SourceChangedException(work.File.Path);
    }

    /// <summary>
    /// Retryable errors are SourceChangedException, FileNotFoundException, and IO errors whose
    /// HRESULT low 16 bits equal one of four fixed Win32 error codes.
    /// </summary>
    private static bool CommitRetryable(IOException error)
    {
        int code = Marshal.GetHRForException(error) & 0xffff;
        return error is SourceChangedException || error is FileNotFoundException || code == 32 ||
            code == 33 || code == 80 || code == 183;
    }

    /// <summary>
    /// Makes up to three attempts to move the staged part into place, hashing the target fresh on
    /// each. It returns false, deleting the part, when the target is runtime state or a seed whose
    /// content is neither the scanned hash nor the catalog hash. It returns true without writing
    /// when the target already matches. Otherwise it backs up the existing content and replaces it,
    /// or moves the part in when the target is missing. backup is left non-null only when a backup
    /// was made, so InstallFile can restore from it.
    /// </summary>
    private static bool CommitPrepared(Context context, Work work, string target, string part, out string backup)
    {
        backup = null;
        // Keeps the hash seen at scan time, because Work.Before is overwritten below on every
        // attempt.
        string prepared = work.Before;
        for (int attempt = 0; attempt < CommitAttempts; attempt++)
        {
            context.Stop.ThrowIfCancellationRequested();
            context.CheckIdle(false);
            context.Stop.ThrowIfCancellationRequested();
            CollectionLocations.ValidateRoot(context.Root);
            CollectionLocations.NoLinks(target);
            backup = null;
            try
            {
                // null means the target is missing.
                string current = File.Exists(Native(target)) ? HashFile(target, context.Stop) : null;
                if (current != null && (RfadOriginalGuard.RuntimeStatePath(work.File.Path) ||
                    (Seed(work.File) && current != prepared && current != work.File.Hash)))
                {
                    File.Delete(Native(part));
                    return false;
                }
                if (current == work.File.Hash && new FileInfo(Native(target)).Length == work.File.Size)
                {
                    File.Delete(Native(part));
                    return true;
                }

                backup = null;
                if (current != null)
                {
                    work.Before = current;
                    work.BeforeSize = new FileInfo(Native(target)).Length;
                    if (work.BeforeSize < 0 || work.BeforeSize > MaximumBackupFile)
                        throw new IOException("Файл слишком велик для резервной копии RFAD: " + work.File.Path);
                    backup = BackupPath(context.Root, work.File.Path, current);
                    // Space is needed only when the backup does not exist yet: the file's size
                    // plus a 2 GiB margin. A 3 GiB file therefore needs 5 GiB free.
                    if (!File.Exists(Native(backup)) && new DriveInfo(Path.GetPathRoot(context.Root)).AvailableFreeSpace < work.BeforeSize + (2L << 30))
                        throw new IOException("Недостаточно свободного места для сохранения исходного файла RFAD: " + work.File.Path);
                    Directory.CreateDirectory(Native(Parent(backup)));
                    CollectionLocations.NoLinks(backup);
                    PreserveBackup(context, work, target, backup);
                    File.Replace(Native(part), Native(target), null, true);
                }
                else
                {
                    File.Move(Native(part), Native(target));
                }
                return true;
            }
            catch (IOException error)
            {
                context.Stop.ThrowIfCancellationRequested();
                // The original error is rethrown when it is not retryable or the part has gone,
                // since a retry would have nothing to commit.
                if (!CommitRetryable(error) || !File.Exists(Native(part))) throw;
                if (attempt + 1 == CommitAttempts)
                    throw new IOException("Не удалось записать файл RFAD после трёх попыток: " + work.File.Path + ". Файл продолжает меняться или занят. Закрой игру, MO2 и программы, работающие с папкой сборки.", error);
                context.Progress("Повторяем запись файла RFAD", work.File.Path, true);
                // WaitOne returns true when cancellation fires during the 150 ms pause, which then
                // throws.
                if (context.Stop.WaitHandle.WaitOne(150)) context.Stop.ThrowIfCancellationRequested();
            }
        }
        throw new IOException("Не удалось записать файл RFAD: " + work.File.Path);
    }

    /// <summary>
    /// A null list yields no templates. Otherwise there may be at most three paths, all different
    /// ignoring case, each a profile modlist, plugins or loadorder file. Each must be a "seed"
    /// catalog file of at most 8 MiB, and their sizes summed in order must stay within 16 MiB.
    /// Files of 5, 5 and 7 MiB fail at the third one, when the total reaches 17 MiB.
    /// </summary>
    private static RfadFile[] TemplateFiles(RfadRelease release, string[] paths)
    {
        if (paths == null) return new RfadFile[0];
        if (paths.Length > 3 || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
            throw new IOException("Неверный список файлов профиля RFAD.");
        List<RfadFile> result = new List<RfadFile>();
        long total = 0;
        foreach (string path in paths)
        {
            if (path == null || !Regex.IsMatch(path, @"\AMO2/profiles/[^/]+/(?:modlist|plugins|loadorder)\.txt\z", RegexOptions.CultureInvariant))
                throw new IOException("Недопустимый шаблон профиля RFAD.");
            RfadFile file = release.Files.SingleOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (file == null || file.Policy != "seed" || file.Size > (8L << 20) || (total += file.Size) > (16L << 20))
                throw new IOException("В каталоге нет подходящего шаблона профиля RFAD: " + path);
            result.Add(file);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Builds each template in memory through Chunk, reusing bytes of the existing file where they
    /// line up, and checks the full size and hash. It runs after the parallel phase, so any
    /// download uses the caller's token.
    /// </summary>
    private static IDictionary<string, byte[]> ReadTemplates(Context context, RfadFile[] templates)
    {
        Dictionary<string, byte[]> result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (RfadFile file in templates)
        {
            context.Stop.ThrowIfCancellationRequested();
            string path = Safe(context.Root, file.Path);
            using (MemoryStream data = new MemoryStream())
            using (FileStream old = File.Exists(Native(path)) ? new FileStream(Native(path), FileMode.Open, FileAccess.Read, FileShare.Read) : null)
            {
                long offset = 0;
                foreach (string hash in file.Chunks)
                {
                    byte[] plain = Chunk(context, context.Chunks[hash], old, offset);
                    data.Write(plain, 0, plain.Length);
                    offset += plain.Length;
                }
                byte[] bytes = data.ToArray();
                if (bytes.LongLength != file.Size || RfadCodec.Hash(bytes) != file.Hash)
                    throw new IOException("Шаблон профиля RFAD не прошёл проверку: " + file.Path);
                result.Add(file.Path, bytes);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the file into stage/&lt;path key&gt;.part and resumes from whatever verified prefix
    /// the part already holds. Missing chunks are appended through Chunk, the whole part is hashed,
    /// and CommitPrepared moves it in. The written target is verified again; on failure it is
    /// restored from the backup. Last, the receipt is stored and appended to the journal.
    /// </summary>
    private static void InstallFile(Context context, Work work)
    {
        context.Stop.ThrowIfCancellationRequested();
        context.CheckIdle(false);
        RfadFile file = work.File;
        string target = Safe(context.Root, file.Path);
        string part = Safe(context.Root, ".rfad-update/stage/" + PathKey(file.Path) + ".part");
        Directory.CreateDirectory(Native(Parent(part)));
        CollectionLocations.NoLinks(Parent(part));
        long completed = 0;
        int start = 0;
        using (FileStream output = new FileStream(Native(part), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.SequentialScan))
        {
            foreach (string hash in file.Chunks)
            {
                context.Stop.ThrowIfCancellationRequested();
                RfadChunk c = context.Chunks[hash];
                // Resume stops at the first chunk that is short or fails its hash. A part holding
                // two and a half valid chunks keeps the first two.
                if (output.Length - completed < c.Size) break;
                output.Position = completed;
                byte[] plain = ReadExact(output, c.Size);
                if (RfadCodec.Hash(plain) != c.Hash) break;
                completed += c.Size;
                start++;
                // Reused chunks count toward both download and prepare progress, so the bars pick
                // up where they stopped.
                context.ChunkDone(c);
                Interlocked.Add(ref context.PrepareDone, c.Size);
            }
            // Cuts off the unverified tail before appending.
            output.SetLength(completed);
            output.Position = completed;
            // The old target is shared for reading only, so nothing can write it while chunks are
            // being reused from it.
            using (FileStream old = File.Exists(Native(target)) ? new FileStream(Native(target), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.RandomAccess) : null)
            {
                for (int i = start; i < file.Chunks.Length; i++)
                {
                    context.Stop.ThrowIfCancellationRequested();
                    RfadChunk c = context.Chunks[file.Chunks[i]];
                    // The output position doubles as the old-file offset, so old bytes are reused
                    // only at unchanged positions.
                    byte[] plain = Chunk(context, c, old, completed);
                    output.Write(plain, 0, plain.Length);
                    completed += plain.Length;
                    Interlocked.Add(ref context.PrepareDone, plain.Length);
                    context.Progress("Скачиваем и устанавливаем RFAD", file.Path, false);
                }
            }
            output.Flush(true);
        }
        if (completed != file.Size || HashFile(part, context.Stop) != file.Hash)
            throw new IOException("Подготовленный файл RFAD повреждён: " + file.Path);
        context.Stop.ThrowIfCancellationRequested();
        context.CheckIdle(false);
        CollectionLocations.ValidateRoot(context.Root);
        // The target path is rebuilt after the root is validated again, because the folder layout
        // may have changed while the file was downloading.
        target = Safe(context.Root, file.Path);
        Directory.CreateDirectory(Native(Parent(target)));
        CollectionLocations.NoLinks(Parent(target));
        string backup;
        // false means a user-owned file was kept; the part is already deleted and no receipt is
        // written.
        if (!CommitPrepared(context, work, target, part, out backup))
        {
            context.Progress("Сохраняем личные настройки RFAD", file.Path, false);
            return;
        }
        try
        {
            // CancellationToken.None keeps cancellation from interrupting the check that decides
            // whether to restore.
            if (new FileInfo(Native(target)).Length != file.Size || HashFile(target, CancellationToken.None) != file.Hash)
                throw new IOException("Записанный файл RFAD не прошёл проверку: " + file.Path);
        }
        catch
        {
            // Copying to .restore first keeps the backup intact. The copy must hash to the
            // original content before it replaces the bad target. The original error is rethrown
            // either way.
            if (backup != null && File.Exists(Native(backup)))
            {
                string restore = Safe(context.Root, ".rfad-update/stage/" + PathKey(file.Path) + ".restore");
                File.Copy(Native(backup), Native(restore), true);
                if (HashFile(restore, CancellationToken.None) != work.Before)
                    throw new IOException("Не удалось проверить восстановление файла RFAD.");
                File.Replace(Native(restore), Native(target), null, true);
            }
            throw;
        }
        RfadInstallReceipt receipt = Receipt(file, target);
        bool lockHeld = false;
        try
        {
            Monitor.Enter(context.ReceiptGate, ref lockHeld);
            context.Receipts[file.Path] = receipt;
            // One JSON line per finished file, flushed at once, so a later run can reuse it from
            // completed.jsonl through LoadIndex.
            context.Journal.WriteLine(Json().Serialize(receipt));
            context.Journal.Flush();
        }
        finally
        {
            if (lockHeld) Monitor.Exit(context.ReceiptGate);
        }
        context.Progress("Скачиваем и устанавливаем RFAD", file.Path, false);
    }

    /// <summary>
    /// Public entry point. It wires in HTTPS Download, RfadLaunch.EnsureIdle as the guard,
    /// RfadLaunch.Prepare as the final check, and a peer fetch that returns null without a peer
    /// session, so Chunk falls back to HTTPS. The root is remembered only when RunAt returns
    /// without throwing.
    /// </summary>
    public static void Run(string root, RfadRelease release, bool fullCheck, CancellationToken stop, Action<DistributionProgress> report,
        bool managedConversion = false, string[] requiredTemplatePaths = null, Action<IDictionary<string, byte[]>> finalize = null,
        bool reuseVerifiedFiles = false, Action beforeInstall = null)
    {
        CollectionLocations.EnsureSeparate("rfad", root);
        PeerRuntime.ConfigureRfad(root, true);
        RunAt(root, release, fullCheck, stop, report, Download, RfadLaunch.EnsureIdle, readyRoot => RfadLaunch.Prepare(readyRoot), managedConversion,
            requiredTemplatePaths, finalize, reuseVerifiedFiles, (chunk, cancellation, network) =>
            {
                PeerSession peers = PeerRuntime.ForRfad(root);
                return peers == null ? null : peers.Fetch(chunk, cancellation, network);
            }, beforeInstall);
        CollectionLocations.Remember("rfad", root);
    }

    /// <summary>
    /// Runs a full install. It validates, locks, scans, checks space and marks pending, then writes
    /// files in parallel. After that it builds templates, runs finalize and verify, records launch
    /// files, and finally writes the index and installed state.
    /// </summary>
    internal static void RunAt(string root, RfadRelease release, bool fullCheck, CancellationToken stop, Action<DistributionProgress> report,
        Func<RfadChunk, CancellationToken, byte[]> fetch, Action idle, Action<string> verify = null, bool managedConversion = false,
        string[] requiredTemplatePaths = null, Action<IDictionary<string, byte[]>> finalize = null, bool reuseVerifiedFiles = false,
        Func<RfadChunk, CancellationToken, Action<long>, byte[]> peerFetch = null, Action beforeInstall = null)
    {
        root = CollectionLocations.ValidateRoot(root);
        RfadCatalog.Validate(release, root);
        RfadFile[] requiredTemplates = TemplateFiles(release, requiredTemplatePaths);
        // Checked again under the lock, because another process may start a newer install between
        // this check and acquiring it.
        if (release.Sequence < LatestSequence(root))
            throw new IOException("Эта версия RFAD старее уже установленной или начатой. Обнови сведения о сборке.");
        stop.ThrowIfCancellationRequested();
        if (idle != null) idle();
        Directory.CreateDirectory(root);
        CollectionLocations.NoLinks(root);
        string updateRoot = Safe(root, ".rfad-update");
        Directory.CreateDirectory(Native(updateRoot));
        CollectionLocations.NoLinks(updateRoot);
        string lockPath = Safe(root, ".rfad-update/install.lock");
        // FileShare.None means a second concurrent run fails to open the lock; it is held for the
        // whole install.
        using (FileStream updateLock = new FileStream(Native(lockPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (release.Sequence < LatestSequence(root)) throw new IOException("В другом окне уже начата более новая установка RFAD.");
            if (beforeInstall != null) beforeInstall();
            RfadEnbInstall enb = RfadEnbInstall.Prepare(root, release, stop, idle);
            Dictionary<string, RfadInstallReceipt> previous = LoadIndex(root);
            Dictionary<string, RfadInstallReceipt> updated = new Dictionary<string, RfadInstallReceipt>(StringComparer.OrdinalIgnoreCase);
            // Receipts may stand in for hashing unless fullCheck is set. In a managed conversion
            // this is allowed only when reuseVerifiedFiles is set and installed.json exists.
            bool hashTrust = !fullCheck && (!managedConversion || (reuseVerifiedFiles && State(root, "installed.json") != null));
            List<Work> work = new List<Work>();
            long checkedFiles = 0;
            string scanPhase = fullCheck ? "Полная проверка RFAD" : hashTrust ? "Быстрая проверка RFAD" : "Проверяем файлы RFAD";
            foreach (RfadFile file in release.Files)
            {
                stop.ThrowIfCancellationRequested();
                string path = Safe(root, file.Path);
                if (report != null) report(new DistributionProgress(scanPhase, file.Path, checkedFiles, release.Files.Length) { Unit = "files" });
                if (Directory.Exists(Native(path)))
                    throw new IOException("Вместо файла RFAD найдена папка: " + file.Path);
                bool exists = File.Exists(Native(path));
                // Files covered by the ENB install and existing runtime-state files are counted
                // but never written here.
                if (enb != null && enb.Covers(file.Path))
                {
                    checkedFiles++;
                }
                else if (exists && RfadOriginalGuard.RuntimeStatePath(file.Path))
                {
                    checkedFiles++;
                }
                else if (Seed(file) && exists)
                {
                    // During managed conversion, existing MO2 profiles and the MO2 ini are kept,
                    // with their previous receipt carried over when there is one.
                    if (managedConversion && (file.Path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase) ||
                        file.Path.Equals("MO2/ModOrganizer.ini", StringComparison.OrdinalIgnoreCase)))
                    {
                        RfadInstallReceipt savedSeed;
                        if (previous.TryGetValue(file.Path, out savedSeed)) updated[file.Path] = savedSeed;
                        checkedFiles++;
                        continue;
                    }
                    RfadInstallReceipt old;
                    bool tracked = previous.TryGetValue(file.Path, out old);
                    // An untracked seed with no replace list belongs to the user and is left
                    // alone.
                    if (!tracked && file.ReplaceHashes == null)
                    {
                        checkedFiles++;
                        continue;
                    }
                    string current = HashFile(path, stop);
                    if (current == file.Hash)
                    {
                        updated[file.Path] = Receipt(file, path);
                        checkedFiles++;
                        continue;
                    }
                    // A seed is replaced when its hash is on the replace list, or when it is
                    // tracked and unchanged since its receipt. Tracked at H1, still H1, catalog
                    // H2: replaced. Edited to H3 and not listed: kept, and the old receipt is
                    // carried over.
                    bool replaceable = file.ReplaceHashes != null && file.ReplaceHashes.Contains(current, StringComparer.Ordinal);
                    if (!replaceable && (!tracked || current != old.Hash))
                    {
                        if (tracked) updated[file.Path] = old;
                        checkedFiles++;
                        continue;
                    }
                    work.Add(new Work { File = file, Before = current, BeforeSize = new FileInfo(Native(path)).Length });
                    checkedFiles++;
                    continue;
                }
                string before = null;
                if (exists)
                {
                    // Files under MO2/mods/RFAD_PATCH/ are always hashed in full, even when
                    // receipts are trusted.
                    if (hashTrust && !file.Path.StartsWith("MO2/mods/RFAD_PATCH/", StringComparison.OrdinalIgnoreCase))
                        before = FastHash(file, path, previous);
                    if (before == null) before = HashFile(path, stop);
                }
                // An Equivalent hash counts as installed, and its receipt stores the actual hash
                // rather than the catalog hash.
                if (before == file.Hash || RfadLaunchMode.Equivalent(file, before))
                {
                    updated[file.Path] = Receipt(file, path, before);
                }
                else work.Add(new Work { File = file, Before = before, BeforeSize = exists ? new FileInfo(Native(path)).Length : 0 });
                checkedFiles++;
            }
            if (report != null) report(new DistributionProgress(scanPhase, "", checkedFiles, release.Files.Length) { Unit = "files" });
            foreach (Work item in work)
            {
                // Every size is checked before anything on disk changes.
                if (item.BeforeSize < 0 || item.BeforeSize > MaximumBackupFile)
                    throw new IOException("Файл слишком велик для резервной копии RFAD: " + item.File.Path);
            }
            // ToDictionary throws ArgumentException if two catalog chunks share a hash.
            Dictionary<string, RfadChunk> chunks = release.Chunks.ToDictionary(c => c.Hash);
            HashSet<string> requiredChunks = new HashSet<string>(work.SelectMany(w => w.File.Chunks).Concat(requiredTemplates.SelectMany(f => f.Chunks)));
            long prepareTotal = work.Sum(w => w.File.Size);
            long partialDone = 0;
            foreach (Work item in work)
            {
                string partPath = Safe(root, ".rfad-update/stage/" + PathKey(item.File.Path) + ".part");
                // Existing parts count as already prepared, capped at the file size.
                if (File.Exists(Native(partPath))) partialDone += Math.Min(item.File.Size, new FileInfo(Native(partPath)).Length);
            }
            // Bytes of existing files that still need a new backup.
            long swapBytes = work.Where(w => w.Before != null && !File.Exists(Native(BackupPath(root, w.File.Path, w.Before)))).Sum(w => w.BeforeSize);
            // Need is the remaining bytes plus new backups, plus a 2.5 GiB margin when there is
            // any work. With 10 GiB to write, 2 GiB already staged and 1 GiB of backups, it is 9
            // GiB plus the margin, 11.5 GiB, shown as 12 GB.
            long workingSpaceNeed = checked(prepareTotal - partialDone + swapBytes +
                (work.Count == 0 && requiredTemplates.Length == 0 ? 0L : (2560L << 20)));
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
            if (drive.AvailableFreeSpace < workingSpaceNeed)
                throw new IOException("Для установки RFAD нужно ещё " + Math.Ceiling(workingSpaceNeed / 1073741824.0) + " ГБ свободного места. Выбери другой диск или освободи место.");
            RfadInstallState pending = new RfadInstallState { Format = 1, Product = "RFAD", Version = release.Version, Sequence = release.Sequence };
            // pending.json is written before any file changes, so later runs see an install in
            // progress and also read completed.jsonl.
            WriteJson(Safe(root, ".rfad-update/pending.json"), pending);
            string journalPath = Safe(root, ".rfad-update/completed.jsonl");
            Context context = new Context
            {
                Root = root,
                Release = release,
                Stop = stop,
                Report = report,
                Guard = idle,
                Fetch = fetch,
                PeerFetch = peerFetch,
                Chunks = chunks,
                Receipts = updated,
                DownloadTotal = requiredChunks.Sum(h => (long)chunks[h].StoredSize),
                PrepareTotal = prepareTotal
            };
            string cacheRoot = Safe(root, ".rfad-update/cache");
            // Cache counters start from what is already on disk, so trimming accounts for earlier
            // runs.
            if (Directory.Exists(Native(cacheRoot)))
            {
                FileInfo[] cacheEntries = CacheEntries(cacheRoot);
                context.CacheBytes = cacheEntries.Sum(f => f.Length);
                context.CacheFiles = cacheEntries.Length;
            }
            // A linked source lets one failing worker cancel the others without cancelling the
            // caller's token.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(stop))
            using (FileStream journalStream = new FileStream(Native(journalPath), FileMode.Append, FileAccess.Write, FileShare.Read))
            using (StreamWriter journal = new StreamWriter(journalStream, new UTF8Encoding(false)))
            {
                context.Journal = journal;
                context.Stop = linked.Token;
                context.Progress("Скачиваем и устанавливаем RFAD", "", true);
                try
                {
                    Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = WorkerCount, CancellationToken = linked.Token }, item =>
                    {
                        try { InstallFile(context, item); }
                        catch { linked.Cancel(); throw; }
                    });
                }
                catch (AggregateException error)
                {
                    // A cancellation by the caller surfaces as such rather than as a wrapped
                    // install error.
                    stop.ThrowIfCancellationRequested();
                    // The first error that is not a cancellation is reported, since the others are
                    // mostly caused by the linked cancel; the aggregate is used when none exists.
                    Exception failure = error.Flatten().InnerExceptions.FirstOrDefault(e => !(e is OperationCanceledException)) ?? error;
                    throw new IOException("Установка RFAD остановлена: " + failure.Message + " Скачанные данные сохранены; нажми «Продолжить».", failure);
                }
                journal.Flush();
                journalStream.Flush(true);
            }
            // The linked source is disposed, so the later phases use the caller's token again.
            context.Stop = stop;
            stop.ThrowIfCancellationRequested();
            context.CheckIdle(true);
            IDictionary<string, byte[]> templates = ReadTemplates(context, requiredTemplates);
            stop.ThrowIfCancellationRequested();
            context.CheckIdle(true);
            if (finalize != null) finalize(templates);
            stop.ThrowIfCancellationRequested();
            context.CheckIdle(true);
            if (verify != null) verify(root);
            if (enb != null) enb.Verify(stop);
            // Launch files the catalog marks as runtime are checked after finalize and verify, and
            // their receipts store the live hash.
            foreach (RfadFile launch in release.Files.Where(RfadLaunchMode.CatalogRuntime))
            {
                string livePath = Safe(root, launch.Path);
                string liveHash = HashFile(livePath, stop);
                if (!RfadLaunchMode.Equivalent(launch, liveHash) || new FileInfo(Native(livePath)).Length != launch.Size)
                    throw new IOException("Файл запуска RFAD изменился во время завершения установки.");
                updated[launch.Path] = Receipt(launch, livePath, liveHash);
            }
            // One receipt per line, sorted by path ignoring case, with a trailing newline.
            string index = string.Join("\n", updated.Values.OrderBy(v => v.Path, StringComparer.OrdinalIgnoreCase).Select(v => Json().Serialize(v))) + "\n";
            Atomic(Safe(root, ".rfad-update/index.jsonl"), new UTF8Encoding(false).GetBytes(index));
            // installed.json takes the pending state only after the index is written. pending.json
            // and the journal are removed last, so an interruption before that point still looks
            // like an unfinished install.
            WriteJson(Safe(root, ".rfad-update/installed.json"), pending);
            File.Delete(Native(Safe(root, ".rfad-update/pending.json")));
            File.Delete(Native(journalPath));
            context.Progress("RFAD установлена", "", true);
        }
    }
}
