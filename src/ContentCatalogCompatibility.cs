/*
 * Detects a known-incompatible ContentCatalog.txt in the "Skyrim Special Edition" folder under
 * local application data and moves it aside as a backup in the same folder, but only when the
 * runtime check passes. PrepareAt first probes the path and opens handles on every ancestor
 * folder. It then reads and classifies the bytes through a read-only handle. Only the known
 * signature goes on: the guard runs, the file is reopened with delete access, and identity, size,
 * timestamps and bytes must still match before the same handle renames it. Reparse points,
 * read-only files, oversized files and unknown content stop the process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

internal static class ContentCatalogCompatibility
{
    /// <summary>
    /// Size limit for inspection: 4194304 bytes (4 × 1024 × 1024). Both the length check in
    /// PrepareAt and Classify use it, so the whole file fits in one array.
    /// </summary>
    internal const int MaxBytes = 4194304;
    /// <summary>
    /// CreateFileW inputs: generic read and delete access, attribute-read access, the OPEN_EXISTING
    /// disposition, and flags that open a reparse point itself instead of its target and allow
    /// handles to directories.
    /// </summary>
    private const uint Read = 0x80000000;
    private const uint Delete = 0x00010000;
    private const uint ReadAttributes = 0x00000080;
    private const uint OpenExisting = 3;
    private const uint OpenReparse = 0x00200000;
    private const uint BackupSemantics = 0x02000000;

    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION field for field, so sequential layout is required for
    /// GetFileInformationByHandle to fill it. Volume is the volume serial number, and IndexHigh
    /// with IndexLow identifies the file on that volume.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access,
        uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, IntPtr data, uint length);

    /// <summary>
    /// Must run right after the failing native call, because the Win32 error saved through
    /// SetLastError can be overwritten by later interop calls.
    /// </summary>
    private static IOException NativeError(string text)
    {
        return new IOException(text, new Win32Exception(Marshal.GetLastWin32Error()));
    }
    /// <summary>
    /// Reads handle metadata and refuses any handle whose attributes carry the reparse-point bit.
    /// Because every open here uses OpenReparse, a link or junction is opened as itself and then
    /// rejected rather than followed.
    /// </summary>
    private static Info Information(SafeFileHandle h)
    {
        Info result;
        if (!GetFileInformationByHandle(h, out result))
            throw NativeError("Не удалось проверить ContentCatalog.txt.");
        if ((result.Attributes & 0x400) != 0)
            throw new IOException("ContentCatalog.txt использует ссылку. Автоматическое исправление отменено.");
        return result;
    }
    /// <summary>
    /// Opens the catalog itself, sharing only reads, so other writers and deleters are refused
    /// while the handle lives. In rename mode it also requests the delete access the handle-based
    /// rename needs. On any failure the handle is disposed before the exception leaves.
    /// </summary>
    private static SafeFileHandle Open(string path, bool rename)
    {
        uint access = Read | (rename ? Delete : 0);
        var h = CreateFileW(FileTransaction.NativePath(path), access,
            (uint)FileShare.Read, IntPtr.Zero, OpenExisting,
            OpenReparse, IntPtr.Zero);
        if (h.IsInvalid)
        {
            // The exception is built before Dispose so the captured error code still belongs to
            // CreateFileW.
            var error = NativeError("Не удалось открыть ContentCatalog.txt. Закрой игру, Mod Organizer и другие программы, использующие этот файл, и повтори запуск.");
            h.Dispose();
            throw error;
        }
        try
        {
            var info = Information(h);
            // Checked only in rename mode, so a read-only catalog can still be inspected, but
            // renaming it is refused before any change.
            if (rename && (info.Attributes & 1) != 0) // FILE_ATTRIBUTE_READONLY
                throw new IOException("ContentCatalog.txt доступен только для чтения. Резервная копия не создана; проверь атрибуты файла и повтори запуск.");
            return h;
        }
        catch { h.Dispose(); throw; }
    }
    /// <summary>
    /// Joins the two 32-bit halves; for example, SizeHigh 1 and SizeLow 5 give 4294967301.
    /// </summary>
    private static long Length(Info i)
    {
        return ((long)i.SizeHigh << 32) | i.SizeLow;
    }
    /// <summary>
    /// The file counts as unchanged when volume, file index, size, creation time and last-write
    /// time all match. Last-access time is not compared, so merely reading the file between the two
    /// checks is not a change.
    /// </summary>
    private static bool Same(Info a, Info b)
    {
        return a.Volume == b.Volume && a.IndexHigh == b.IndexHigh &&
            a.IndexLow == b.IndexLow && a.SizeHigh == b.SizeHigh &&
            a.SizeLow == b.SizeLow &&
            a.Created.dwHighDateTime == b.Created.dwHighDateTime &&
            a.Created.dwLowDateTime == b.Created.dwLowDateTime &&
            a.Written.dwHighDateTime == b.Written.dwHighDateTime &&
            a.Written.dwLowDateTime == b.Written.dwLowDateTime;
    }
    private static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
    /// <summary>
    /// Reads exactly the length reported for the handle, from position 0. If the file ends early or
    /// has bytes beyond that length, it changed after the metadata query and the call throws. For
    /// example, a reported length of 10 with 12 bytes on disk fails at the final ReadByte.
    /// </summary>
    private static byte[] Bytes(FileStream f, Info i)
    {
        long length = Length(i);
        if (length < 0 || length > MaxBytes)
            throw new IOException("ContentCatalog.txt превышает предел безопасной проверки.");
        var b = new byte[(int)length];
        f.Position = 0;
        int off = 0, n;
        while (off < b.Length && (n = f.Read(b, off, b.Length - off)) > 0) off += n;
        if (off != b.Length || f.ReadByte() != -1)
            throw new IOException("ContentCatalog.txt изменился во время проверки. Повтори запуск.");
        return b;
    }
    /// <summary>
    /// Strict UTF-8 decoding turns any invalid sequence into unknown-encoding instead of
    /// replacement characters, and a leading byte order mark is dropped. Control characters other
    /// than CR, LF and tab give unknown-content before the signature is searched. So text holding
    /// the known token plus a NUL is still left alone.
    /// </summary>
    internal static string Classify(byte[] bytes)
    {
        if (bytes == null || bytes.Length > MaxBytes) return "unknown-size";
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return "unknown-encoding"; }
        foreach (char c in text)
            if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') return "unknown-content";
        return Uuid.IsMatch(text) ? "incompatible-csv2-uuid" : "unchanged-no-known-signature";
    }
    /// <summary>
    /// Opens every folder from the drive root down to parent and keeps the handles until the caller
    /// disposes them. Backup semantics allows a directory handle, and Information rejects any
    /// folder that is a link or junction. The share mode omits delete, so while these are held,
    /// other opens asking for delete access on them fail. Handles already taken are released if any
    /// step throws.
    /// </summary>
    private static System.Collections.Generic.List<SafeFileHandle> HoldParents(string parent)
    {
        var folders = new System.Collections.Generic.List<string>();
        for (var d = new DirectoryInfo(parent); d != null; d = d.Parent) folders.Add(d.FullName);
        folders.Reverse();
        var held = new System.Collections.Generic.List<SafeFileHandle>();
        try
        {
            foreach (var folder in folders)
            {
                var h = CreateFileW(FileTransaction.NativePath(folder), ReadAttributes,
                    (uint)FileShare.ReadWrite, IntPtr.Zero, OpenExisting,
                    BackupSemantics | OpenReparse, IntPtr.Zero);
                if (h.IsInvalid) { h.Dispose(); throw NativeError("Не удалось проверить папку каталога Creations. Повтори запуск после закрытия других программ."); }
                held.Add(h);
                Information(h);
            }
            return held;
        }
        catch { foreach (var h in held) h.Dispose(); throw; }
    }
    /// <summary>
    /// Renames through the handle that was verified, so the exact file compared is the one moved.
    /// The buffer follows FILE_RENAME_INFO for information class 3 (FileRenameInfo). Leading bytes
    /// are zeroed so ReplaceIfExists is false, and an existing target makes the call fail. The
    /// pointer-sized root field is null, so the name is a full path; the name length in bytes and
    /// the UTF-16 name follow.
    /// </summary>
    private static void Rename(SafeFileHandle handle, string target)
    {
        var name = Encoding.Unicode.GetBytes(FileTransaction.NativePath(target) + "\0");
        // Offsets follow pointer size: on 64-bit they are 8, 16 and 20, and on 32-bit 4, 8 and 12.
        int nextOffset = IntPtr.Size == 8 ? 8 : 4;
        int nameLengthOffset = nextOffset + IntPtr.Size;
        int nameOffset = nameLengthOffset + 4;
        IntPtr data = Marshal.AllocHGlobal(nameOffset + name.Length);
        try
        {
            for (int i = 0; i < nameOffset; i++) Marshal.WriteByte(data, i, 0);
            Marshal.WriteIntPtr(data, nextOffset, IntPtr.Zero);
            // The byte length excludes the two-byte terminator appended above.
            Marshal.WriteInt32(data, nameLengthOffset, name.Length - 2);
            Marshal.Copy(name, 0, IntPtr.Add(data, nameOffset), name.Length);
            if (!SetFileInformationByHandle(handle, 3, data, (uint)(nameOffset + name.Length)))
                throw NativeError("Не удалось сохранить резервную копию ContentCatalog.txt. Исходный файл оставлен на месте; проверь права доступа и повтори запуск.");
        }
        finally { Marshal.FreeHGlobal(data); }
    }
    /// <summary>
    /// True only when the executable's file version is exactly 1.6.1170.0. The path comes from
    /// DistributionProtocol.SafePath under root.
    /// </summary>
    internal static bool Runtime1170(string root)
    {
        var exe = DistributionProtocol.SafePath(root, "SkyrimSE.exe", true);
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
        return version.FileMajorPart == 1 && version.FileMinorPart == 6 &&
            version.FileBuildPart == 1170 && version.FilePrivatePart == 0;
    }
    /// <summary>
    /// Production wiring: local application data as the base, the real version check,
    /// SettingsStore.EnsureIdle as guard, no pre-commit hook and the default backup suffix.
    /// </summary>
    public static ContentCatalogCompatibilityResult Prepare(string root)
    {
        return PrepareAt(root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ContentCatalogCompatibility.Runtime1170, SettingsStore.EnsureIdle, null, null);
    }
    /// <summary>
    /// Injectable core used by Prepare and the tests. Outcomes that leave the catalog in place
    /// return a status with no backup path. Errors and any change detected between inspection and
    /// rename surface as IOException, and access denials are rewrapped below.
    /// </summary>
    internal static ContentCatalogCompatibilityResult PrepareAt(string root, string localData,
        Func<string, bool> runtime1170, Action guard, Action beforeCommit, Func<string> backupSuffix)
    {
        // The runtime test comes first, so on other versions neither the catalog nor the guard is
        // touched.
        if (!runtime1170(root)) return new ContentCatalogCompatibilityResult("not-applicable-runtime", null);
        if (string.IsNullOrWhiteSpace(localData) || !Path.IsPathRooted(localData))
            throw new IOException("Не удалось определить папку локальных данных Windows.");
        string folder = Path.GetFullPath(Path.Combine(localData, "Skyrim Special Edition"));
        string catalog = Path.Combine(folder, "ContentCatalog.txt");
        // A plain attribute probe separates a missing file or folder (absent), and a directory in
        // the catalog's place, before any handles are taken.
        try
        {
            var attributes = File.GetAttributes(FileTransaction.NativePath(catalog));
            if ((attributes & FileAttributes.Directory) != 0)
                throw new IOException("Вместо ContentCatalog.txt обнаружена папка. Проверь каталог Creations.");
        }
        catch (FileNotFoundException) { return new ContentCatalogCompatibilityResult("absent", null); }
        catch (DirectoryNotFoundException) { return new ContentCatalogCompatibilityResult("absent", null); }
        // Folder handles stay open through both reads and the rename, and are released in the
        // finally block.
        var parents = HoldParents(folder);
        try
        {
            Info before;
            byte[] bytes;
            string status;
            using (var first = Open(catalog, false))
            using (var stream = new FileStream(first, FileAccess.Read))
            {
                before = Information(first);
                // An oversized file is reported here rather than read; Bytes would throw for it
                // instead.
                if (Length(before) > MaxBytes) return new ContentCatalogCompatibilityResult("unknown-size", null);
                bytes = Bytes(stream, before);
                status = Classify(bytes);
            }
            if (status != "incompatible-csv2-uuid")
                return new ContentCatalogCompatibilityResult(status, null);
            // The modifying path requires a guard. It runs once here and again after the second
            // verification.
            if (guard == null) throw new IOException("Отсутствует проверка закрытой игры.");
            guard();
            // Hook point between the first read and the reopen; a change made here must be caught
            // by the comparison below.
            if (beforeCommit != null) beforeCommit();
            // The reopen requests delete access and refuses read-only files. Same and Equal then
            // compare against the first reading, so any change to identity, size, timestamps or
            // bytes stops the process with the file as it is.
            using (var bad = Open(catalog, true))
            using (var stream = new FileStream(bad, FileAccess.Read))
            {
                var again = Information(bad);
                if (!Same(before, again) || !Equal(bytes, Bytes(stream, again)))
                    throw new IOException("ContentCatalog.txt изменился после проверки. Файл не изменён; повтори запуск.");
                // Guard and runtime check repeat just before the rename, so a game start or
                // version change during verification still stops it.
                guard();
                if (!runtime1170(root)) throw new IOException("Версия игры изменилась после проверки. Повтори запуск.");
                // The default is UTC time as yyyyMMdd-HHmmss, a hyphen and a 32-digit GUID: 48
                // characters in all.
                string suffix = backupSuffix == null
                    ? DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")
                    : backupSuffix();
                // Only letters, digits and hyphens, 1 to 80 of them, are accepted, so a suffix
                // such as ../elsewhere cannot place the backup outside folder.
                if (suffix == null || !Regex.IsMatch(suffix, @"^[A-Za-z0-9-]{1,80}$", RegexOptions.CultureInvariant))
                    throw new IOException("Неверное имя резервной копии ContentCatalog.txt.");
                string backup = Path.Combine(folder, "ContentCatalog.before-velrelix-" + suffix + ".txt.bak");
                // Nothing has been written before this call, so a failed rename leaves the source
                // in place.
                Rename(bad, backup);
                return new ContentCatalogCompatibilityResult("backed-up-incompatible", backup);
            }
        }
        catch (UnauthorizedAccessException error)
        {
            throw new IOException("Нет доступа к ContentCatalog.txt. Исходный каталог не заменён; проверь права доступа и повтори запуск.", error);
        }
        finally { foreach (var h in parents) h.Dispose(); }
    }

    /// <summary>
    /// Matches CSV2_ followed by a GUID in 8-4-4-4-12 hex form. No letter, digit or underscore may
    /// come right before it, and no letter, digit, underscore or hyphen right after. So the token
    /// embedded in a longer identifier does not count.
    /// </summary>
    private static readonly Regex Uuid = new Regex(
        @"(?<![A-Za-z0-9_])CSV2_[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}(?![A-Za-z0-9_-])",
        RegexOptions.CultureInvariant);
}
