/*
 * Loads a native codec library that is embedded as a resource, checks its SHA-256 against a fixed
 * digest, and makes its BLAKE3 hashing and zstd block decoding available to managed code. Load
 * copies the resource into a per-user folder named after that digest. It then re-verifies the copy
 * under a named mutex while holding the file open read-only, binds six exports, and never frees
 * the module once binding succeeds. Hash, HashFile and Decode each call Load first, so loading
 * happens lazily and only once. The hashing methods run a create, update, final, destroy sequence
 * on a native context, and destroy always runs in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class RfadCodec {
    private const string ResourceName = "rfad-codec.dll";
	/// <summary>
	/// Lowercase hex of the expected SHA-256. Hex produces lowercase and the string comparisons
	/// against this value are case-sensitive, so it must stay lowercase. It also names the install
	/// folder and the mutex, so a library with a different digest is installed in a separate
	/// folder.
	/// </summary>
	internal const string LibraryHash = "3131f0478fb7d48f918416ab83ee7ed86738a7ac7598f2efb3e41fe4884baf7c";
    internal const int MaximumChunk = 4 * 1024 * 1024;
    /// <summary>
    /// Compressed input may exceed the decoded limit by 64 KiB: 4,194,304 + 65,536 = 4,259,840
    /// bytes.
    /// </summary>
    internal const int MaximumStored = MaximumChunk + (64 * 1024);
    private static readonly object Gate = new object();
    /// <summary>
    /// This becomes non-zero only after every delegate below has been bound, because Load assigns
    /// it last. It therefore acts as the "fully loaded" flag that Load checks under Gate.
    /// </summary>
    private static IntPtr library = IntPtr.Zero;
    private static CreateDelegate create;
    private static UpdateDelegate update;
    private static FinalDelegate final;
    private static DestroyDelegate destroy;
    private static DecodeDelegate decode;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint VersionDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CreateDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UpdateDelegate(IntPtr context, [In] byte[] input, uint length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FinalDelegate(IntPtr context, [Out] byte[] output, uint length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyDelegate(IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecodeDelegate([In] byte[] input, uint inputLength, [Out] byte[] output, uint expectedLength);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// Writes two lowercase digits per byte, so a 32-byte digest becomes 64 characters; for
    /// example, byte 0x0A becomes "0a".
    /// </summary>
    private static string Hex(byte[] digest) {
        StringBuilder result = new StringBuilder(digest.Length * 2);
        foreach (byte value in digest) result.Append(value.ToString("x2"));
        return result.ToString();
    }
    private static string Sha256(byte[] bytes) {
        using (SHA256 sha256 = SHA256.Create()) return Hex(sha256.ComputeHash(bytes));
    }
    /// <summary>
    /// A missing export throws IOException instead of returning null, which lets the catch in Load
    /// free the module.
    /// </summary>
    private static T Export<T>(IntPtr module, string name) where T : class {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new IOException("В модуле RFAD отсутствует функция " + name + ".");
        return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }
    /// <summary>
    /// Only paths that already exist are checked, and a missing path passes. This lets Load check
    /// folders before creating them, while a reparse point on any existing path aborts the install.
    /// </summary>
    private static void EnsureOrdinary(string path) {
        if (Directory.Exists(path) || File.Exists(path)) if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка модуля RFAD содержит перенаправление: " + path);
    }
    /// <summary>
    /// A missing file or a wrong length returns false before any hashing is done, so an obviously
    /// different file is never hashed.
    /// </summary>
    private static bool ValidFile(string path, int size) {
        if (!File.Exists(path)) return false;
        EnsureOrdinary(path);
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (stream.Length != size) return false;
            SHA256 hash = SHA256.Create();
            try { return Hex(hash.ComputeHash(stream)) == LibraryHash; }
            finally { if (hash != null) hash.Dispose(); }
        }
    }
    internal static void Load() {
        lock (Gate) {
            if (library != IntPtr.Zero) return;
            // The native library is 64-bit only, so a 32-bit process is rejected before any file
            // work starts.
            if (IntPtr.Size != 8) throw new PlatformNotSupportedException("Модуль RFAD требует 64-разрядный лаунчер.");
            byte[] bytes;
            using (Stream resource = Assets.Open(ResourceName))
            using (MemoryStream memory = new MemoryStream()) {
                byte[] buffer = new byte[64 * 1024];
                int count;
                while ((count = resource.Read(buffer, 0, buffer.Length)) != 0) {
                    // Caps the embedded resource at MaximumChunk bytes while reading, so an
                    // oversized resource fails before it is fully buffered.
                    if (memory.Length + count > MaximumChunk) throw new IOException("Неверный размер встроенного модуля RFAD.");
                    memory.Write(buffer, 0, count);
                }
                bytes = memory.ToArray();
            }
            if (Sha256(bytes) != LibraryHash) throw new IOException("Встроенный модуль RFAD не прошёл проверку целостности.");
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local) || !Path.IsPathRooted(local)) throw new IOException("Не найдена личная папка для модуля RFAD.");
            string root = Path.Combine(local, "WelbeLio");
            string codecs = Path.Combine(root, "Codecs");
            string folder = Path.Combine(codecs, LibraryHash);
            string path = Path.Combine(folder, ResourceName);
            // These checks run before CreateDirectory so that no folder is created through a
            // redirected parent. They run again once the mutex is held, because another process
            // may change the tree while this one waits.
            EnsureOrdinary(root); EnsureOrdinary(codecs); EnsureOrdinary(folder); EnsureOrdinary(path);
            Directory.CreateDirectory(folder);
            // Именованный mutex сериализует установку файла RFAD между окнами лаунчера,
            // а флаги LOAD_LIBRARY_SEARCH_* ниже отключают поиск зависимостей по CWD.
            const string mutexName = "Local\\VelrelixRfadCodec-" + LibraryHash;
            using (Mutex install = new Mutex(false, mutexName)) {
                bool owned = false;
                try {
                    // An abandoned mutex still grants ownership, so a window that crashed does not
                    // block later installs. The wait is capped at 15 seconds.
                    try { owned = install.WaitOne(15000); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Модуль RFAD занят другим окном лаунчера. Повтори через несколько секунд.");
                    EnsureOrdinary(root); EnsureOrdinary(codecs); EnsureOrdinary(folder); EnsureOrdinary(path);
                    if (!ValidFile(path, bytes.Length)) {
                        // A unique temp name in the same folder keeps the later Replace or Move on
                        // one volume and cannot collide with another writer's temp file.
                        string temp = Path.Combine(folder, "codec-" + Guid.NewGuid().ToString("N") + ".tmp");
                        try {
                            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                                output.Write(bytes, 0, bytes.Length);
                                // Flush(true) forces the bytes to disk before the copy is re-read
                                // and verified.
                                output.Flush(true);
                            }
                            if (!ValidFile(temp, bytes.Length)) throw new IOException("Не удалось проверить записанный модуль RFAD.");
                            // Replace overwrites an existing file that failed validation, and Move
                            // is used when no file exists. After either succeeds the temp file is
                            // gone, so the finally block deletes only a leftover from a failure.
                            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                        } finally { if (File.Exists(temp)) File.Delete(temp); }
                    }
                    using (FileStream executable = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        using (SHA256 verified = SHA256.Create()) {
                            // Файл остаётся открытым только для чтения до загрузки,
                            // поэтому его нельзя перезаписать между проверкой и LoadLibraryEx.
                            if (executable.Length != bytes.Length || Hex(verified.ComputeHash(executable)) != LibraryHash)
                                throw new IOException("Модуль RFAD изменился перед загрузкой.");
                        }
                        const uint flags = 0x00000100 | 0x00000800;
                        // Passing the full path means the loader opens this exact file rather than
                        // searching for the name.
                        IntPtr module = LoadLibraryEx(Path.GetFullPath(path), IntPtr.Zero, flags);
                        if (module == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Windows не смогла загрузить модуль скачивания RFAD.");
                        try {
                            var version = Export<VersionDelegate>(module, "rfad_codec_version");
                            // Only interface version 1 is accepted. Any other value throws, and
                            // the catch below frees the module.
                            if (version() != 1) throw new IOException("Неподдерживаемая версия модуля RFAD.");
                            create = Export<CreateDelegate>(module, "rfad_blake3_create");
                            update = Export<UpdateDelegate>(module, "rfad_blake3_update");
                            final = Export<FinalDelegate>(module, "rfad_blake3_final");
                            destroy = Export<DestroyDelegate>(module, "rfad_blake3_destroy");
                            decode = Export<DecodeDelegate>(module, "rfad_zstd_decode");
                            // Assigned last so that a failure on any earlier export leaves library
                            // at zero, and the next call retries Load.
                            library = module;
                        } catch {
                            FreeLibrary(module);
                            throw;
                        }
                    }
                } finally { if (owned) install.ReleaseMutex(); }
            }
        }
    }
    public static string Hash(byte[] bytes) {
        if (bytes == null) throw new ArgumentNullException("bytes");
        Load();
        IntPtr context = create();
        if (context == IntPtr.Zero) throw new OutOfMemoryException("Не удалось создать проверку RFAD.");
        try {
            // Empty input skips update and goes straight to final, which yields the digest of zero
            // bytes. Any non-zero native status counts as a failure.
            if (bytes.Length > 0 && update(context, bytes, (uint)bytes.Length) != 0) throw new IOException("Ошибка проверки данных RFAD.");
            byte[] digest = new byte[32];
            if (final(context, digest, 32) != 0) throw new IOException("Ошибка завершения проверки RFAD.");
            return Hex(digest);
        } finally { destroy(context); }
    }
    /// <summary>
    /// Потоковая проверка BLAKE3 для файла без отмены.
    /// </summary>
    public static string HashFile(string path) {
        return HashFile(path, CancellationToken.None);
    }

    /// <summary>
    /// Потоковая проверка BLAKE3: файл читается блоками по 1 МБ, токен отмены
    /// проверяется после чтения каждого блока и перед завершением.
    /// </summary>
    public static string HashFile(string path, CancellationToken cancellation) {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Не указан файл RFAD.", "path");
        cancellation.ThrowIfCancellationRequested();
        Load();
        IntPtr context = create();
        if (context == IntPtr.Zero) throw new OutOfMemoryException("Не удалось создать проверку RFAD.");
        try {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan)) {
                byte[] buffer = new byte[1024 * 1024];
                int count;
                // Each read of up to 1 MiB passes update the count actually read, so a short last
                // block hashes only its valid bytes.
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
                    cancellation.ThrowIfCancellationRequested();
                    if (update(context, buffer, (uint)count) != 0) throw new IOException("Ошибка проверки файла RFAD.");
                }
            }
            // A cancellation that arrives after the last block still stops the method before final
            // runs.
            cancellation.ThrowIfCancellationRequested();
            byte[] digest = new byte[32];
            if (final(context, digest, 32) != 0) throw new IOException("Ошибка завершения проверки RFAD.");
            return Hex(digest);
        } finally { destroy(context); }
    }

    /// <summary>
    /// Распаковывает один сжатый zstd-блок RFAD в буфер ожидаемого размера.
    /// </summary>
    public static byte[] Decode(byte[] stored, int expectedSize) {
        if (stored == null) throw new ArgumentNullException("stored");
        // Zero is allowed. Larger sizes are rejected before any native call or allocation.
        if (expectedSize < 0 || expectedSize > MaximumChunk) throw new IOException("Недопустимый размер блока RFAD.");
        if (stored.Length < 4 || stored.Length > MaximumStored) throw new IOException("Недопустимый размер сжатого блока RFAD.");
        Load();
        // At least one byte is allocated, so a zero expected size still passes a real array to the
        // native decoder. The caller then receives a fresh empty array instead.
        byte[] output = new byte[Math.Max(1, expectedSize)];
        // The decoder is given the expected size, not the buffer length. For a size of 0 it is
        // told 0 even though the array holds one byte.
        int status = decode(stored, (uint)stored.Length, output, (uint)expectedSize);
        if (status != 0) throw new IOException("Сжатый блок RFAD повреждён или имеет неверный размер (код " + status + ").");
        return expectedSize == 0 ? new byte[0] : output;
    }
}

/// <summary>
/// Plain mutable holder whose defaults are Format 1, Product "RFAD" and an empty, non-null Owned
/// array. Root stays null until it is assigned.
/// </summary>
internal sealed class RfadStringsState {
    public int Format = 1;
    public string Root;
    public string Product = "RFAD";
    public string[] Owned = new string[0];
    public bool Retired;
}
