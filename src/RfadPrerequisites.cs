/*
 * Checks before launch that two legacy DirectX libraries can be found, and throws an IOException
 * with Russian installation steps if any cannot be found. Search directories are the game root,
 * the system directory, the Windows directory with its System subfolder, and each PATH entry.
 */
using System;
using System.IO;
using System.Linq;

static class RfadPrerequisites
{
    internal static void EnsureAt(string root, string systemDirectory, string windows, string searchPath)
    {
        System.Collections.Generic.List<string> directories=new System.Collections.Generic.List<string>{root, systemDirectory};
        if(!String.IsNullOrWhiteSpace(windows))
        { directories.Add(Path.Combine(windows,"System")); directories.Add(windows); }
        // Quotes and spaces are removed and variables expanded; relative PATH entries are resolved
        // against the root, and entries that raise path errors are skipped.
        foreach(string entry in (searchPath ?? "").Split(';'))
        {
            try
            {
                string expanded=Environment.ExpandEnvironmentVariables(entry.Trim().Trim('"'));
                if(expanded.Length>0) directories.Add(Path.IsPathRooted(expanded)?expanded:Path.Combine(root,expanded));
            }
            catch(ArgumentException) { }
            catch(NotSupportedException) { }
        }
        // A library counts as missing only when none of the directories contains it.
        string[] missing=LegacyDirectX.Where(name=>!directories.Any(value=>Exists(value,name))).ToArray();
        if(missing.Length==0) return;
        throw new IOException("Для запуска RFAD не найдены библиотеки DirectX: "+
            String.Join(", ",missing)+".\n\nУстанови официальный пакет Microsoft DirectX End-User Runtimes (June 2010):\n"+
            "https://www.microsoft.com/ru-ru/download/details.aspx?id=8109\n\n"+
            "1. Скачай пакет и распакуй его в отдельную папку.\n2. В этой папке запусти DXSETUP.exe и заверши установку.\n3. Повтори запуск RFAD.");
    }
    /// <summary>
    /// Blank or malformed directories count as not containing the file, so they cannot stop the
    /// search.
    /// </summary>
    private static bool Exists(string directory,string name)
    {
        if(String.IsNullOrWhiteSpace(directory)) return false;
        try { return File.Exists(Path.Combine(directory,name)); }
        catch(ArgumentException) { return false; }
        catch(NotSupportedException) { return false; }
    }
    /// <summary>
    /// Passes the live system directory, Windows folder and PATH to EnsureAt.
    /// </summary>
    public static void Ensure(string root) { EnsureAt(root, Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetEnvironmentVariable("PATH")); }
    private static readonly string[] LegacyDirectX = new[] { "X3DAudio1_7.dll", "XINPUT1_3.dll" };
}
