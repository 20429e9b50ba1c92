/*
 * Remembers which large asset files under one installation root were already verified, so a later
 * non-full scan can skip rehashing them. Load fills previous from an encrypted, gzip-compressed
 * binary index. TryUse and Remember record confirmed entries in verified. Commit rechecks each
 * verified entry against disk and writes only those that still match, protected with current-user
 * DPAPI and entropy tied to the root. Any failure in Commit deletes the index instead of leaving
 * stale data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

internal sealed class DistributionScanIndex
{
    internal const string Relative = ".velrelix-update/scan-index.bin";
    /// <summary>
    /// The decompressed payload is capped at 192 MiB, and the protected file at 64 MiB for both
    /// reading and writing.
    /// </summary>
    private const int MaxBytes = 192 * 1048576;
    private const int MaxEncrypted = 64 * 1048576;
    private readonly string root;
    internal bool Loaded;

    /// <summary>
    /// Only files with these extensions can be cached, matched ignoring case.
    /// </summary>
    private static readonly HashSet<string> bulk = new HashSet<string>(new[]
        { ".dds", ".nif", ".bsa", ".ba2", ".hkx", ".wav", ".xwm", ".fuz", ".lip", ".png", ".jpg", ".jpeg", ".webp", ".tga", ".bmp", ".ogg", ".mp3", ".mp4", ".bik", ".bk2", ".tri", ".bto", ".btr" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// previous holds what was loaded. verified holds only entries confirmed in this run, so
    /// entries not touched now are dropped at Commit.
    /// </summary>
    private readonly Dictionary<string, DistributionScanStamp> previous = new Dictionary<string, DistributionScanStamp>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DistributionScanStamp> verified = new Dictionary<string, DistributionScanStamp>(StringComparer.OrdinalIgnoreCase);

    private static bool Eligible(DistributionFile file)
    {
        // A file qualifies only if its policy is "replace", its path is not Mutable, and its
        // extension is in bulk.
        return file.Policy == "replace" && !DistributionProtocol.Mutable(file.Path) && bulk.Contains(Path.GetExtension(file.Path));
    }

    private static string Identity(string value)
    {
        // Normalizes the root to a full native path without trailing separators, upper-cased, so
        // different spellings of the same root compare equal.
        return FileTransaction.NativePath(Path.GetFullPath(value)).TrimEnd('\\', '/').ToUpperInvariant();
    }

    private byte[] Entropy()
    {
        // Binds the protected bytes to this root: an index copied to another root fails to
        // unprotect or fails the identity check.
        return Encoding.UTF8.GetBytes("VELRELIX scan index v1\n" + Identity(root));
    }

    internal DistributionScanIndex(string value, bool full)
    {
        root = value;
        // With full set, previous stays empty, so TryUse returns false for every file and
        // everything gets rehashed.
        if (!full) Load();
    }

    private void Load()
    {
        // Each caught failure clears previous, so a half-parsed index is never used and Loaded
        // stays false.
        try
        {
            // While a pending update or setup marker exists, the index is ignored.
            if (File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/pending.json", true)) || File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true))) return;
            string path = DistributionProtocol.SafePath(root, Relative, true);
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxEncrypted) return;
            byte[] decoded = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(), DataProtectionScope.CurrentUser);
            using (MemoryStream raw = new MemoryStream(decoded))
            using (GZipStream zip = new GZipStream(raw, CompressionMode.Decompress))
            using (MemoryStream plain = new MemoryStream())
            {
                byte[] block = new byte[65536]; int count;
                while ((count = zip.Read(block, 0, block.Length)) > 0)
                {
                    // The limit is checked per 64 KiB block, so a highly compressed payload stops
                    // near the cap rather than after full expansion.
                    if (plain.Length + count > MaxBytes) throw new InvalidDataException("Scan index is too large.");
                    plain.Write(block, 0, count);
                }
                plain.Position = 0;
                using (BinaryReader reader = new BinaryReader(plain, Encoding.UTF8))
                {
                    // The layout is version 1, root identity, entry count, then entries of name,
                    // hash, length, ticks and created.
                    if (reader.ReadInt32() != 1 || reader.ReadString() != Identity(root)) throw new InvalidDataException("Scan index does not match installation.");
                    int entryCount = reader.ReadInt32(); if (entryCount < 0 || entryCount > 600000) throw new InvalidDataException("Invalid scan index count.");
                    for (int i = 0; i < entryCount; i++)
                    {
                        string name = reader.ReadString(); string hash = reader.ReadString(); long length = reader.ReadInt64(); long ticks = reader.ReadInt64(); long created = reader.ReadInt64();
                        // A single bad or duplicate entry rejects the whole index rather than just
                        // that entry.
                        if (name.Length > 220 || !DistributionProtocol.Digest(hash) || length < 0 || ticks < 0 || created < 0 || previous.ContainsKey(name)) throw new InvalidDataException("Invalid scan index entry.");
                        previous.Add(name, new DistributionScanStamp { Hash = hash, Length = length, Ticks = ticks, Created = created });
                    }
                    // Trailing bytes after the last entry also invalidate the index.
                    if (plain.Position != plain.Length) throw new InvalidDataException("Unexpected scan index data.");
                    Loaded = true;
                }
            }
        }
        catch (IOException) { previous.Clear(); }
        catch (InvalidDataException) { previous.Clear(); }
        catch (UnauthorizedAccessException) { previous.Clear(); }
        catch (CryptographicException) { previous.Clear(); }
        catch (ArgumentException) { previous.Clear(); }
    }

    internal bool TryUse(DistributionFile file, string path)
    {
        DistributionScanStamp stamp;
        // A file is reused only if the loaded hash and length equal the expected ones and a fresh
        // stamp read from disk is Same as the stored one.
        if (!Eligible(file) || !previous.TryGetValue(file.Path, out stamp) || stamp.Hash != file.Hash || stamp.Length != file.Size || !stamp.Same(DistributionScanStamp.Read(path, null))) return false;
        // The entry is carried into verified so Commit keeps it for the next run.
        verified[file.Path] = stamp;
        return true;
    }

    internal void Remember(DistributionFile file, DistributionScanStamp stamp)
    {
        // A stamp is stored only when it matches the expected hash and size.
        if (Eligible(file) && stamp != null && stamp.Hash == file.Hash && stamp.Length == file.Size) verified[file.Path] = stamp;
    }

    internal static void Invalidate(string root)
    {
        string path = DistributionProtocol.SafePath(root, Relative, true);
        if (File.Exists(path)) File.Delete(path);
    }

    internal bool Commit()
    {
        try
        {
            List<KeyValuePair<string, DistributionScanStamp>> rows = new List<KeyValuePair<string, DistributionScanStamp>>();
            foreach (KeyValuePair<string, DistributionScanStamp> row in verified)
            {
                string path = DistributionProtocol.SafePath(root, row.Key, true);
                // Each entry's stamp is reread so files changed since verification are left out.
                if (row.Value.Same(DistributionScanStamp.Read(path, null))) rows.Add(row);
            }
            byte[] plain;
            using (MemoryStream raw = new MemoryStream())
            {
                // leaveOpen keeps raw usable after the gzip stream is disposed, and ToArray runs
                // only after disposal has flushed the compressed data.
                using (GZipStream zip = new GZipStream(raw, CompressionMode.Compress, true))
                using (BinaryWriter writer = new BinaryWriter(zip, Encoding.UTF8))
                {
                    writer.Write(1); writer.Write(Identity(root)); writer.Write(rows.Count);
                    foreach (KeyValuePair<string, DistributionScanStamp> row in rows)
                    {
                        writer.Write(row.Key); writer.Write(row.Value.Hash); writer.Write(row.Value.Length); writer.Write(row.Value.Ticks); writer.Write(row.Value.Created);
                    }
                }
                plain = raw.ToArray();
            }
            byte[] encrypted = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
            // Keeps the file within the size that Load accepts.
            if (encrypted.Length > MaxEncrypted) throw new IOException("Scan index is too large.");
            FileTransaction.Write(DistributionProtocol.SafePath(root, Relative, true), encrypted);
            return true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (CryptographicException) { }
        catch (ArgumentException) { }
        // On failure, the old index is deleted so outdated stamps are not trusted later. Errors
        // from the delete are ignored.
        try { Invalidate(root); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return false;
    }
}
