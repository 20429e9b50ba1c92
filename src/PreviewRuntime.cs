/*
 * Checks, loads and smoke-tests the native preview components (two DLLs and texconv.exe), and
 * tints portrait textures with an on-disk PNG cache. Ensure is the main entry: it runs
 * ValidateFiles on the PE headers, loads both libraries from the tools folder, calls
 * NifNative.Init, then runs texconv.exe once. It caches the tools folder in static state after a
 * full success. Failures become IOException or InvalidDataException messages that name the
 * component. PreviewRuntimeTests builds throwaway game folders with damaged copies of the tools
 * and checks both direct validation and a child audit process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

/// <summary>
/// Pixel helpers for preview materials. All work on BGRA32 buffers, so every fourth byte is alpha.
/// </summary>
internal static class PreviewMaterials
{
    /// <summary>
    /// Converts any source format to BGRA32 and copies it into a tightly packed buffer. The stride
    /// is width*4, so a 3x2 image gives 24 bytes.
    /// </summary>
    internal static byte[] Pixels(System.Windows.Media.Imaging.BitmapSource source)
    {
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        return pixels;
    }
    /// <summary>
    /// Returns true as soon as any pixel's alpha is below 250. Nearly opaque pixels (250–255) count
    /// as solid. An empty image returns false.
    /// </summary>
    internal static bool Transparent(System.Windows.Media.Imaging.BitmapSource source)
    {
        var p = Pixels(source);
        for (var i = 3; i < p.Length; i += 4)
            if (p[i] < 250) return true;
        return false;
    }
    /// <summary>
    /// Writes a darkened copy of the image into the cache folder and returns its path. The key uses
    /// only the file name plus a fixed prefix. Any cached file with that name is returned without
    /// reading the source again.
    /// </summary>
    internal static string PortraitHair(string file, string cache)
    {
        var key = Path.Combine(cache, "portrait-chestnut-v1-" + Path.GetFileName(file));
        if (File.Exists(key)) return key;
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the pixels are ready before Pixels
        // reads them.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(file);
        source.EndInit();
        var p = Pixels(source);
        // Scales blue, green and red by different factors and leaves alpha as is. White
        // (255,255,255) becomes B 58, G 81, R 109, because casting to byte truncates.
        for (var i = 0; i < p.Length; i += 4)
        {
            p[i] = (byte)(p[i] * .23);
            p[i + 1] = (byte)(p[i + 1] * .32);
            p[i + 2] = (byte)(p[i + 2] * .43);
        }
        // Rebuilds the bitmap at 96 DPI from the changed buffer, using the same stride as Pixels.
        var pixels = System.Windows.Media.Imaging.BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, p, source.PixelWidth * 4);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(pixels));
        using (var stream = File.Create(key)) png.Save(stream);
        return key;
    }
}

internal static class PreviewRuntime
{
    /// <summary>
    /// The components that ValidateFiles and Fingerprint check, in this order. Only the two DLLs
    /// are loaded in-process by Ensure.
    /// </summary>
    static readonly string[] Names = new[]
    {
        "liblz4.dll",
        "niflycpp.dll",
        "texconv.exe"
    };
    /// <summary>
    /// Tools folder that last passed every step of Ensure. It is null until the first success.
    /// </summary>
    static string ready;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetErrorMode")] static extern uint SetErrorMode(uint mode);
    /// <summary>
    /// Builds a user message for a native failure. It can take a Win32 error, a process exit code
    /// or an NTSTATUS value. 126 and 0xC0000135 (module or DLL not found) point to the Visual C++
    /// runtime. 193 and 0xC000007B (bad image format) ask for a working 64-bit build. Any other
    /// code uses the system text from Win32Exception.
    /// </summary>
    internal static string NativeFailure(string name, int code)
    {
        var detail = code == 126 || code == unchecked((int)0xc0000135) ? "Не найдена одна из её зависимостей. Проверь Microsoft Visual C++ 2015–2022 Redistributable x64."
            : code == 193 || code == unchecked((int)0xc000007b) ? "Нужна исправная 64-разрядная версия библиотеки и её зависимостей."
            : new System.ComponentModel.Win32Exception(code).Message;
        // The code is shown as unsigned hex. -1073741515 therefore prints as 0xC0000135.
        return "Не удалось запустить компонент примерочной «" + name + "»: " + detail + " Код: 0x" + unchecked((uint)code).ToString("X8") + ". Прежний каталог сохранён.";
    }

    /// <summary>
    /// Resolves the preview tools folder under root and checks that each component exists and is a
    /// 64-bit PE32+ image. The tests expect the result to be the full path of
    /// root/IxleZo/Tools/Preview. A missing file throws FileNotFoundException and a bad header
    /// throws InvalidDataException. Both messages name the file.
    /// </summary>
    public static string ValidateFiles(string root)
    {
        var folder = FileTransaction.Within(root, "IxleZo/Tools/Preview");
        foreach (var name in Names)
        {
            var file = Path.Combine(folder, name);
            if (!File.Exists(file)) throw new FileNotFoundException("Не найден компонент примерочной «" + name + "». Выполни проверку файлов сборки, затем повтори обновление каталога. Прежний каталог сохранён.", file);
            try
            {
                using (var stream = File.OpenRead(file))
                using (var reader = new BinaryReader(stream))
                {
                    // The file needs at least 64 bytes because the PE header offset is stored at
                    // 0x3C–0x3F. It must start with the "MZ" signature (0x5A4D).
                    if (stream.Length < 64 || reader.ReadUInt16() != 0x5a4d) throw new InvalidDataException();
                    stream.Position = 0x3c;
                    var offset = reader.ReadUInt32();
                    // The PE signature (4 bytes), file header (20 bytes) and optional-header magic
                    // (2 bytes) need 26 bytes from the offset. Any larger offset would read past
                    // the end of the file.
                    if (offset > stream.Length - 26) throw new InvalidDataException();
                    stream.Position = offset;
                    // Requires the "PE\0\0" signature and machine type 0x8664 (x64). The tests set
                    // this field to 0x014C to simulate a 32-bit build.
                    if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new InvalidDataException();
                    stream.Position = offset + 24;
                    // The optional-header magic sits 24 bytes after the signature. It must be
                    // 0x020B (PE32+), not 0x010B (PE32).
                    if (reader.ReadUInt16() != 0x020b) throw new InvalidDataException();
                }
            }
            catch (InvalidDataException) { throw new InvalidDataException("Компонент примерочной «" + name + "» повреждён или имеет неверную разрядность. Выполни проверку файлов сборки. Прежний каталог сохранён."); }
        }
        return folder;
    }

    /// <summary>
    /// Hashes one "name:filehash" line per component, in Names order. Replacing any of the three
    /// files changes the result. Validation runs first, so a missing or wrong-architecture file
    /// throws before any hashing.
    /// </summary>
    public static string Fingerprint(string root)
    {
        var folder = ValidateFiles(root);
        var builder = new StringBuilder();
        foreach (var name in Names) builder.Append(name).Append(':').Append(Maintenance.HashFile(Path.Combine(folder, name))).Append('\n');
        return Maintenance.Hash(Encoding.UTF8.GetBytes(builder.ToString()));
    }

    /// <summary>
    /// Reads the first non-blank line of the job's .error file, trimmed and cut to 600 characters.
    /// This keeps a UI message to one line, without following stack lines. The file is only read,
    /// never changed. A missing file, an empty file or an IO or access error returns fallback.
    /// </summary>
    internal static string JobError(string job, string fallback)
    {
        var error = job + ".error";
        if (!File.Exists(error)) return fallback;
        try
        {
            using (var reader = File.OpenText(error))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length > 0) return line.Length > 600 ? line.Substring(0, 600) : line;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return fallback;
    }

    /// <summary>
    /// Makes sure the native preview runtime can be used from this process. The steps run in order:
    /// validate files, load lz4 then niflycpp, check the niflycpp entry points, then run texconv.
    /// Validation runs on every call. The rest is skipped when the same folder, compared
    /// case-insensitively, already passed.
    /// </summary>
    public static string Ensure(string root)
    {
        var folder = ValidateFiles(root);
        if (string.Equals(ready, folder, StringComparison.OrdinalIgnoreCase)) return folder;
        // 0x8003 turns off the critical-error, GP-fault and open-file error dialogs. A missing
        // dependency then comes back as an error code instead of blocking on a system message box.
        SetErrorMode(0x8003);
        // Flags 0x1100 search the DLL's own folder and the default folders, so niflycpp's own
        // imports resolve from the tools folder. liblz4 is loaded first so it is already in memory
        // when niflycpp needs it.
        foreach (var name in new[] { "liblz4.dll", "niflycpp.dll" })
            if (LoadLibraryEx(Path.Combine(folder, name), IntPtr.Zero, 0x1100) == IntPtr.Zero)
                throw new IOException(NativeFailure(name, System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
        // A DLL that loads but lacks the expected exports fails here. The tests cause this by
        // copying liblz4.dll over niflycpp.dll.
        try { NifNative.Init(); }
        catch (EntryPointNotFoundException ex) { throw new InvalidDataException("Версия niflycpp.dll не подходит для примерочной. Выполни проверку файлов сборки. Прежний каталог сохранён.", ex); }
        // Runs texconv.exe with --help as a smoke test. This catches a converter that cannot
        // start, or that exits with a loader status such as 0xC0000135.
        var startup = new ProcessStartInfo(Path.Combine(folder, "texconv.exe"), "--help")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        try
        {
            using (var process = Process.Start(startup))
            {
                // Both pipes are drained asynchronously so the child cannot block on a full output
                // buffer before the wait times out.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Allows 15 seconds, then kills the process and waits up to 3 more seconds.
                // InvalidOperationException is ignored because the process may exit between the
                // wait and the kill.
                if (!process.WaitForExit(15 * 1000))
                {
                    try { process.Kill(); process.WaitForExit(3000); } catch (InvalidOperationException) { }
                    throw new IOException("Компонент примерочной texconv.exe не отвечает. Обновление не начато; прежний каталог сохранён.");
                }
                if (process.ExitCode != 0) throw new IOException(NativeFailure("texconv.exe", process.ExitCode));
            }
        }
        catch (System.ComponentModel.Win32Exception ex) { throw new IOException(NativeFailure("texconv.exe", ex.NativeErrorCode), ex); }
        // Set only after every check has passed, so a failed attempt is retried in full on the
        // next call.
        ready = folder;
        return folder;
    }
}

/// <summary>
/// Self-test harness. It writes preview-runtime-tests.json under root, with PASS and the list of
/// checks, or FAIL with the exception.
/// </summary>
internal static class PreviewRuntimeTests
{
    /// <summary>
    /// The same three names as PreviewRuntime.Names. Every fixture gets a copy of each one.
    /// </summary>
    static readonly string[] Tools = new[] { "liblz4.dll", "niflycpp.dll", "texconv.exe" };

    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Creates a new game folder with the tools, preview cache and an empty MO2 profile, and copies
    /// in the real tools. It refuses an existing folder so no fixture reuses leftovers.
    /// </summary>
    static string Fixture(string root, string name, string tools)
    {
        var game = Path.Combine(root, name);
        if (Directory.Exists(game)) throw new IOException("Fixture already exists: " + game);
        Directory.CreateDirectory(Path.Combine(game, "IxleZo/Tools/Preview"));
        Directory.CreateDirectory(Path.Combine(game, "IxleZo/Cache/Preview"));
        Directory.CreateDirectory(Path.Combine(game, "MO2/profiles/Runtime QA"));
        File.WriteAllText(Path.Combine(game, "MO2/profiles/Runtime QA/modlist.txt"), "");
        File.WriteAllText(Path.Combine(game, "MO2/profiles/Runtime QA/plugins.txt"), "");
        foreach (var tool in Tools) File.Copy(Path.Combine(tools, tool), Path.Combine(game, "IxleZo/Tools/Preview/" + tool));
        return game;
    }

    /// <summary>
    /// Expects ValidateFiles to fail with a message that names the broken tool and contains the
    /// "previous catalog kept" phrase, then records the diagnostic.
    /// </summary>
    static void Reject(string root, string tool, List<object> checks, string scenario)
    {
        string error = null;
        try { PreviewRuntime.ValidateFiles(root); }
        catch (Exception ex) { error = ex.Message; }
        Check(error != null && error.Contains(tool) && error.Contains("Прежний каталог сохранён"), scenario + ": missing precise diagnostic");
        checks.Add(new { scenario, result = "PASS", diagnostic = error });
    }

    static string Tool(string root, string name)
    {
        return Path.Combine(root, "IxleZo/Tools/Preview/" + name);
    }

    static void Corrupt(string path, Action<byte[]> change)
    {
        var bytes = File.ReadAllBytes(path);
        change(bytes);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Writes an audit request, runs this executable with --preview-audit in a child process, and
    /// checks the files it leaves next to the job. Those are .error, .jsonl records, .done and
    /// .current. With success set, every model must load with its texture. Otherwise the failure
    /// must name expected and must not be blamed on a model.
    /// </summary>
    static object Worker(string root, string[] models, bool success, string expected)
    {
        var job = Path.Combine(root, "IxleZo/Cache/Preview/audit.json");
        File.WriteAllText(job, CatalogStore.Json().Serialize(new PreviewRequest { root = root, profile = "Runtime QA", models = models }));
        var timer = Stopwatch.StartNew();
        var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--preview-audit \"" + job + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(job),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        int exit;
        using (var process = Process.Start(info))
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(30 * 1000))
            {
                try { process.Kill(); process.WaitForExit(3000); } catch (InvalidOperationException) { }
                throw new IOException("Preview runtime fixture timed out");
            }
            exit = process.ExitCode;
        }
        var error = File.Exists(job + ".error") ? File.ReadAllText(job + ".error") : null;
        var records = File.Exists(job + ".jsonl")
            ? File.ReadAllLines(job + ".jsonl").Where(s => s.Trim().Length > 0).Select(s => CatalogStore.Json().Deserialize<CatalogModelResult>(s)).ToArray()
            : new CatalogModelResult[0];
        if (success)
        {
            Check(exit == 0 && File.Exists(job + ".done") && error == null, "Good preview runtime rejected: " + error);
            // The .done file must contain exactly the number of models requested. For the empty
            // fixtures that is "0".
            Check(File.ReadAllText(job + ".done") == models.Length.ToString(), "Audit completion count differs");
            Check(records.Length == models.Length, "Audit record count differs");
            foreach (var record in records)
            {
                Check(record.status == "ok" && record.error == null, "Textured model did not load");
                Check(record.textures == null || record.textures.Length == 0, "Textured model silently lost a texture");
                // Each record's output file starts with a fixed integer marker and a positive
                // count, then a texture path string that must exist on disk.
                using (var reader = new BinaryReader(File.OpenRead(record.file)))
                {
                    Check(reader.ReadInt32() == 0x3150524E && reader.ReadInt32() > 0, "Missing rendered geometry");
                    var texture = reader.ReadString();
                    Check(texture.Length > 0 && File.Exists(texture), "Model fell back to gray material");
                }
            }
        }
        else
        {
            Check(exit != 0 && !File.Exists(job + ".done") && error != null && error.Contains(expected), "Failed runtime reported success or lost component name: " + error);
            // A runtime failure must happen before any model starts. There is no .current file and
            // no record lines.
            Check(!File.Exists(job + ".current") && records.Length == 0, "Dependency failure was misclassified as a bad model");
            var visible = PreviewRuntime.JobError(job, "Unexpected fallback");
            // The shortened UI text must still hold the cause, stay within 600 characters and span
            // one line.
            Check(visible.Contains(expected) && visible.Length <= 600 && !visible.Contains("\n"), "UI-facing child diagnostic lost its cause or leaked stack lines");
            Check(File.ReadAllText(job + ".error") == error, "Reading UI diagnostic destroyed the detailed worker error");
        }
        return new { fixture = Path.GetFileName(root), result = "PASS", exit, diagnostic = error, records = records.Length, milliseconds = timer.ElapsedMilliseconds };
    }

    /// <summary>
    /// Mirrors the prepared data tree into root/Data, keeping relative paths. File.Copy does not
    /// overwrite, so an existing target stops the run.
    /// </summary>
    static void CopyData(string source, string root)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(root, "Data", file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Needs two rooted environment paths: a source of working tools, and a data folder containing
    /// meshes/fixture.nif. Any failed check throws and the file is written with FAIL and exit code
    /// 1.
    /// </summary>
    public static void Run(string root)
    {
        Directory.CreateDirectory(root);
        var result = Path.Combine(root, "preview-runtime-tests.json");
        var checks = new List<object>();
        try
        {
            var tools = Environment.GetEnvironmentVariable("NR_PREVIEW_TEST_TOOLS");
            var data = Environment.GetEnvironmentVariable("NR_PREVIEW_TEST_DATA");
            Check(!string.IsNullOrWhiteSpace(tools) && Path.IsPathRooted(tools), "NR_PREVIEW_TEST_TOOLS must name an explicit test dependency source");
            Check(!string.IsNullOrWhiteSpace(data) && Path.IsPathRooted(data) && File.Exists(Path.Combine(data, "meshes/fixture.nif")), "NR_PREVIEW_TEST_DATA must name the prepared isolated textured fixture");
            tools = Path.GetFullPath(tools);
            data = Path.GetFullPath(data);
            // A new GUID-named folder per run, so Fixture's "already exists" guard never trips on
            // an earlier run.
            var fixtures = Path.Combine(root, "fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixtures);
            var complete = Fixture(fixtures, "complete-empty", tools);
            Check(PreviewRuntime.ValidateFiles(complete) == Path.GetFullPath(Path.Combine(complete, "IxleZo/Tools/Preview")), "Resolved wrong tools directory");
            checks.Add(Worker(complete, new string[0], true, null));
            // For each tool, four broken fixtures are checked: missing file, zeroed MZ byte, i386
            // machine type and PE32 magic. Only the missing case also runs the child worker.
            foreach (var tool in Tools)
            {
                var safe = tool.Replace('.', '-');
                var missing = Fixture(fixtures, "missing-" + safe, tools);
                File.Delete(Tool(missing, tool));
                Reject(missing, tool, checks, "missing " + tool);
                checks.Add(Worker(missing, new string[0], false, tool));
                var mz = Fixture(fixtures, "bad-mz-" + safe, tools);
                Corrupt(Tool(mz, tool), bytes => bytes[0] = 0);
                Reject(mz, tool, checks, "bad header " + tool);
                var wrong = Fixture(fixtures, "x86-" + safe, tools);
                // Reads the PE header offset from 0x3C, then writes machine 0x014C little-endian
                // at signature+4.
                Corrupt(Tool(wrong, tool), bytes => { var offset = BitConverter.ToInt32(bytes, 60); bytes[offset + 4] = 0x4c; bytes[offset + 5] = 0x01; });
                Reject(wrong, tool, checks, "wrong architecture " + tool);
                var optional = Fixture(fixtures, "bad-optional-" + safe, tools);
                Corrupt(Tool(optional, tool), bytes => { var offset = BitConverter.ToInt32(bytes, 60); bytes[offset + 24] = 0x0b; bytes[offset + 25] = 0x01; });
                Reject(optional, tool, checks, "PE32 optional header " + tool);
            }
            var truncated = Fixture(fixtures, "truncated", tools);
            // Two bytes of valid "MZ" but shorter than 64 bytes. This exercises the length check
            // rather than the signature check.
            File.WriteAllBytes(Tool(truncated, "niflycpp.dll"), new byte[] { 0x4d, 0x5a });
            Reject(truncated, "niflycpp.dll", checks, "truncated native library");
            Check(PreviewRuntime.NativeFailure("niflycpp.dll", 126).Contains("Visual C++"), "Missing CRT remedy absent");
            Check(PreviewRuntime.NativeFailure("texconv.exe", unchecked((int)0xc0000135)).Contains("Visual C++"), "Child missing-CRT status not decoded");
            Check(PreviewRuntime.NativeFailure("niflycpp.dll", 193).Contains("64-разрядная"), "Wrong-architecture remedy absent");
            checks.Add(new { scenario = "native error translation", result = "PASS" });
            var wrongNiflyAbi = Fixture(fixtures, "wrong-nifly-abi", tools);
            File.Copy(Tool(wrongNiflyAbi, "liblz4.dll"), Tool(wrongNiflyAbi, "niflycpp.dll"), true);
            checks.Add(Worker(wrongNiflyAbi, new string[0], false, "niflycpp.dll"));
            var missingTransitiveImport = Fixture(fixtures, "missing-transitive-crt", tools);
            // Renames every copy of the runtime import inside niflycpp.dll to a name of the same
            // length. File offsets stay intact, but loading must then fail with code 126 and the
            // Visual C++ hint.
            Corrupt(Tool(missingTransitiveImport, "niflycpp.dll"), delegate (byte[] bytes)
            {
                var needle = Encoding.ASCII.GetBytes("MSVCP140.dll");
                var replacement = Encoding.ASCII.GetBytes("NRCRT140.dll");
                var changed = false;
                for (var i = 0; i <= bytes.Length - needle.Length; i++)
                {
                    var match = true;
                    for (var j = 0; j < needle.Length; j++)
                        if (bytes[i + j] != needle[j]) { match = false; break; }
                    if (match) { Array.Copy(replacement, 0, bytes, i, replacement.Length); changed = true; }
                }
                Check(changed, "Missing CRT fixture import was not found");
            });
            checks.Add(Worker(missingTransitiveImport, new string[0], false, "Visual C++"));
            // A valid x64 DLL passes header validation as texconv.exe, but it cannot start as a
            // process.
            var badConverter = Fixture(fixtures, "converter-is-dll", tools);
            File.Copy(Tool(badConverter, "liblz4.dll"), Tool(badConverter, "texconv.exe"), true);
            checks.Add(Worker(badConverter, new string[0], false, "texconv.exe"));
            var textured = Fixture(fixtures, "textured-complete", tools);
            CopyData(data, textured);
            checks.Add(Worker(textured, new[] { "fixture.nif" }, true, null));
            // The textured model cannot be converted without texconv.exe. The run must fail naming
            // the converter rather than fall back to a gray material.
            var missingConverter = Fixture(fixtures, "textured-missing-converter", tools);
            CopyData(data, missingConverter);
            File.Delete(Tool(missingConverter, "texconv.exe"));
            checks.Add(Worker(missingConverter, new[] { "fixture.nif" }, false, "texconv.exe"));
            File.WriteAllText(result, CatalogStore.Json().Serialize(new { result = "PASS", checks = checks.ToArray(), scope = "Isolated fixture workers only; no game/profile/cache mutation" }));
        }
        catch (Exception ex)
        {
            File.WriteAllText(result, CatalogStore.Json().Serialize(new { result = "FAIL", error = ex.ToString(), checks = checks.ToArray() }));
            Environment.ExitCode = 1;
        }
    }
}
