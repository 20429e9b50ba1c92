using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using FormsApplication = System.Windows.Forms.Application;
using FormsMessageBox = System.Windows.Forms.MessageBox;

internal sealed class DistributionLocationRecord { public string Root; }
internal static class DistributionLocation
{
    static string FileName
    { get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "WelbeLio", "installation.json"); } }
    public static string Read() { return ReadAt(FileName); }
    public static void Remember(string root) { RememberAt(FileName, root); }
    internal static string ReadAt(string file)
    {
        try
        {
            // Files over 16 KiB are ignored so an oversized record is never parsed.
            if (!File.Exists(file) || new FileInfo(file).Length > 16384) return null;
            DistributionLocationRecord record = DistributionProtocol.Json.Deserialize<DistributionLocationRecord>(
                File.ReadAllText(file));
            if (record == null || string.IsNullOrWhiteSpace(record.Root) ||
                !Path.IsPathRooted(record.Root)) return null;
            string root = Path.GetFullPath(record.Root);
            // A bare drive root is never accepted as an install folder.
            string drive = Path.GetPathRoot(root).TrimEnd('\\');
            if (root.TrimEnd('\\').Equals(drive, StringComparison.OrdinalIgnoreCase)) return null;
            // The folder counts only if it holds SkyrimSE.exe or an existing update folder;
            // otherwise null sends the user to pick again.
            return Directory.Exists(root) && (File.Exists(Path.Combine(root, "SkyrimSE.exe")) ||
                Directory.Exists(Path.Combine(root, ".velrelix-update"))) ? root : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (System.Security.SecurityException) { return null; }
    }
    /// <summary>
    /// Mirrors the checks in ReadAt, but throws instead of quietly forgetting, so the caller sees
    /// the failure.
    /// </summary>
    internal static void RememberAt(string file, string root)
    {
        root = Path.GetFullPath(root);
        if (Directory.Exists(root) && !root.TrimEnd('\\').Equals(
            Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            FileTransaction.Write(file, FileTransaction.Bytes(DistributionProtocol.Json.Serialize(
                new DistributionLocationRecord { Root = root })));
        else throw new IOException("Невозможно запомнить папку установки.");
    }
}

/// <summary>
/// Keeps one verified catalogue in memory, keyed by hash and size; the gate allows one download at
/// a time.
/// </summary>
internal sealed class DistributionManifestCache
{
    internal const int DefaultMaximumBytes = 64 * 1024 * 1024;
    readonly int maximumBytes;
    string cachedHash;
    long cachedSize;
    byte[] cached;
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    internal DistributionManifestCache(int maximum = DefaultMaximumBytes)
    { if (maximum < 1 || maximum > DefaultMaximumBytes) throw new ArgumentOutOfRangeException("maximum"); maximumBytes = maximum; }
    static byte[] Download(string hash, long size, CancellationToken stop, Func<byte[]> fetch)
    {
        stop.ThrowIfCancellationRequested();
        byte[] result = fetch();
        stop.ThrowIfCancellationRequested();
        // Size and hash are checked against the index, so a cached entry is always verified data.
        if (result == null || result.LongLength != size ||
            DistributionProtocol.Hash(result) != hash)
            throw new IOException("Каталог загружен с ошибкой.");
        return result;
    }
    internal byte[] Read(DistributionIndex index, CancellationToken stop, Func<byte[]> fetch)
    {
        // Catalogues above 192 MiB or with a malformed hash are refused before anything is
        // fetched.
        if (index == null || !DistributionProtocol.Digest(index.ManifestHash) ||
            index.CompressedBytes < 1 || index.CompressedBytes > 192L * 1024 * 1024)
            throw new IOException("Неверный каталог обновления.");
        if (fetch == null) throw new ArgumentNullException("fetch");
        string hash = index.ManifestHash;
        long size = index.CompressedBytes;
        // Catalogues larger than the cache limit are downloaded each time without taking the gate
        // or being stored.
        if (size > maximumBytes) return Download(hash, size, stop, fetch);
        gate.Wait(stop);
        try
        {
            stop.ThrowIfCancellationRequested();
            if (cached != null && cachedHash == hash && cachedSize == size)
            { byte[] hit = (byte[])cached.Clone(); stop.ThrowIfCancellationRequested(); return hit; }
            byte[] data = Download(hash, size, stop, fetch), store = (byte[])data.Clone();
            stop.ThrowIfCancellationRequested();
            // The cache is updated only after a successful, uncancelled download; a failure keeps
            // the previous entry.
            cached = store; cachedHash = hash; cachedSize = size;
            return data;
        }
        finally { gate.Release(); }
    }
}
