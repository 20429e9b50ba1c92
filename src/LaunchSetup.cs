using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Switches SkyrimSE.exe between the launch variants shipped in the root and checks the four
/// installer components kept under SOFTWARE (loose or in SOFTWARE.zip).
/// </summary>
internal static class LaunchSetup
{
    // Each shipped file is pinned by size and SHA-256: a file that does not match fails Verify and
    // is not recognised by Identify.
    public static readonly SetupPackage[] Variants = new[]
    {
        new SetupPackage("Steam", "SkyrimSE.Steam.zip", 0, ""),
        new SetupPackage("Без Steam", "SkyrimSE.NoSteam.zip", 0, "")
    };
    public static readonly SetupPackage[] Components = new[]
    {
        new SetupPackage("Microsoft Visual C++ 2015–2022 (x64)", "VC_redist.x64.exe", 0, ""),
        new SetupPackage("Microsoft Visual C++ 2015–2022 (x86)", "VC_redist.x86.exe", 0, ""),
        new SetupPackage("Microsoft .NET 6 Desktop Runtime (x64)", "windowsdesktop-runtime-6-win-x64.exe", 0, ""),
        new SetupPackage("DirectX End-User Runtimes (June 2010)", "directx_Jun2010_redist.exe", 0, "")
    };

    public static string Digest(byte[] bytes) { return Maintenance.Hash(bytes); }
    public static int Identify(byte[] bytes)
    {
        if (bytes == null) { return -1; }
        return Array.FindIndex(Variants, v => v.Size == bytes.Length && v.Hash == Digest(bytes));
    }
    public static void Verify(byte[] bytes, SetupPackage package)
    {
        if (bytes == null || bytes.Length != package.Size || Digest(bytes) != package.Hash) { throw new IOException("Файл не прошёл проверку: " + package.Label + ". Открой проверку файлов сборки."); }
    }
    /// <summary>
    /// Reads one entry by its exact name. A ".." or rooted name anywhere refuses the whole archive,
    /// and <paramref name="alone"/> demands that the entry is the archive's only one.
    /// </summary>
    public static byte[] ReadEntry(string zip, string entry, SetupPackage package, bool alone)
    {
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            if (archive.Entries.Any(e => Path.IsPathRooted(e.FullName) || e.FullName.Split('/', '\\').Contains(".."))) { throw new IOException("Недопустимый путь в архиве: " + Path.GetFileName(zip)); }
            if (alone && archive.Entries.Count != 1) { throw new IOException("В архиве лишние файлы: " + Path.GetFileName(zip)); }
            ZipArchiveEntry found = archive.Entries.FirstOrDefault(e => e.FullName == entry);
            // The declared size is checked before unpacking, so a damaged entry is never read in full.
            if (found == null || found.Length != package.Size) { throw new IOException("В архиве нет файла или его размер неверен: " + package.Label); }
            byte[] bytes = new byte[package.Size];
            int done = 0, count;
            using (Stream input = found.Open()) { while (done < bytes.Length && (count = input.Read(bytes, done, bytes.Length - done)) > 0) { done += count; } }
            Verify(bytes, package);
            return bytes;
        }
    }
    public static byte[] ReadVariant(string root, int index)
    {
        return ReadEntry(FileTransaction.Within(root, Variants[index].File), "SkyrimSE.exe", Variants[index], true);
    }
    public static byte[] InstallerBytes(string root, int index)
    {
        SetupPackage package = Components[index];
        string loose = FileTransaction.Within(root, "SOFTWARE/" + package.File);
        if (!File.Exists(loose)) { return ReadEntry(FileTransaction.Within(root, "SOFTWARE.zip"), "SOFTWARE/" + package.File, package, false); }
        byte[] bytes = File.ReadAllBytes(loose);
        Verify(bytes, package);
        return bytes;
    }
    /// <summary>
    /// Copies the checked installer into a fresh folder of its own under IxleZo/Installers, so
    /// nothing else from SOFTWARE sits beside it when it runs.
    /// </summary>
    public static string PrepareInstaller(string root, int index)
    {
        string path = FileTransaction.Within(root, "IxleZo/Installers/" + Guid.NewGuid().ToString("N") + "/" + Components[index].File);
        FileTransaction.Write(path, InstallerBytes(root, index));
        Verify(File.ReadAllBytes(path), Components[index]);
        return path;
    }
    /// <summary>
    /// Preview builds carry a suffix that Version.TryParse refuses, and other majors are skipped.
    /// </summary>
    public static Version LatestDesktop6(IEnumerable<string> versions)
    {
        return versions.Select(text => { Version v; return Version.TryParse(text, out v) ? v : null; }).Where(v => v != null && v.Major == 6).Max();
    }
    public static string ComponentStatus(int index)
    {
        try
        {
            string found = null;
            if (index < 2)
            {
                // The VC++ runtimes register both x64 and x86 in the 32-bit registry view.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), key = hive.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + (index == 0 ? "x64" : "x86")))
                { if (key != null && Convert.ToString(key.GetValue("Installed", "")) == "1") { found = Convert.ToString(key.GetValue("Version", "")); } }
            }
            else if (index == 2)
            {
                string dir = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
                Version latest = Directory.Exists(dir) ? LatestDesktop6(Directory.GetDirectories(dir).Select(Path.GetFileName)) : null;
                if (latest != null) { found = latest.ToString(); }
            }
            else if (new[] { "X3DAudio1_7.dll", "XINPUT1_3.dll" }.All(name => File.Exists(Path.Combine(Environment.SystemDirectory, name)))) { found = ""; }
            return found == null ? "Не установлен" : ("Установлен " + found).Trim();
        }
        catch (IOException ex) { return "Не удалось проверить: " + ex.Message; }
        catch (UnauthorizedAccessException ex) { return "Не удалось проверить: " + ex.Message; }
        catch (System.Security.SecurityException ex) { return "Не удалось проверить: " + ex.Message; }
    }
    /// <summary>
    /// Replaces SkyrimSE.exe with the chosen variant. Commit returns "" without touching the backup
    /// pointer when the variant is already installed, refuses a snapshot that no longer matches the
    /// disk, and runs the guard before the checks and again before the write.
    /// </summary>
    public static string Apply(string root, int variant, byte[] current, Action guard)
    {
        if (Identify(current) < 0) { throw new IOException("Текущий файл запуска Skyrim не распознан. Открой проверку файлов сборки."); }
        return FileTransaction.Commit(root, new[] { new FileChange("SkyrimSE.exe", current, ReadVariant(root, variant)) }, "launch", guard);
    }
    public static byte[] ReadBackup(string root)
    {
        string relative = File.ReadAllText(FileTransaction.NativePath(FileTransaction.Within(root, "_CodexNotes/launch-last-backup.txt"))).Trim();
        if (!relative.StartsWith("_CodexNotes/launch-backups/", StringComparison.Ordinal) || relative.Contains("..")) { throw new IOException("Неверная резервная копия."); }
        return File.ReadAllBytes(FileTransaction.NativePath(FileTransaction.Within(FileTransaction.Within(root, relative), "SkyrimSE.exe")));
    }
    /// <summary>
    /// FileTransaction.Restore takes only MO2/ paths, so the backup is put back as a new commit:
    /// it gets a backup of its own, and restoring again undoes it.
    /// </summary>
    public static void Restore(string root, byte[] snapshot, Action guard)
    {
        byte[] backup = ReadBackup(root);
        if (Identify(backup) < 0) { throw new IOException("Резервная копия файла запуска не распознана."); }
        FileTransaction.Commit(root, new[] { new FileChange("SkyrimSE.exe", snapshot, backup) }, "launch", guard);
    }
}
