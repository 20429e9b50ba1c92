/*
 * Checks whether a game and mod-manager folder is set up correctly, and checks a release manifest
 * against a bundled list of required game files before installing. It also runs the full
 * pre-launch verification and then starts the installed launcher. OpenLauncher prepares the
 * folder, then calls VerifyInstalled, which runs ValidateTarget (the organizer ini), the organizer
 * launch checks, VerifyGame and the profile checks in that order. Installed runs a lighter subset
 * of these and turns the expected failure types into false. The other checks throw IOException
 * with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class DistributionSetupEntry { public string Path; public string Before; public string After; }
internal sealed class DistributionSetupLog { public string State; public DistributionSetupEntry[] Files; public OfficialProfileUpdateEvidence OfficialUpdate; }
internal static class DistributionSetup
{
    /// <summary>
    /// The embedded asset is parsed again on every call, so each caller gets a fresh array.
    /// </summary>
    public static DistributionGameFile[] GameFiles()
    {
        return DistributionProtocol.Json.Deserialize<DistributionGameFile[]>(Assets.Text("InstallGameFiles.json"));
    }
    public static bool Installed(string root)
    {
        // Two cheap existence checks run first, so a folder that is plainly not installed never
        // reaches ini parsing.
        if (!File.Exists(Path.Combine(root, "SkyrimSE.exe")) || !File.Exists(Path.Combine(root, "MO2/ModOrganizer.ini"))) { return false; }
        // Only the listed exception types mean "not installed" here; any other exception type
        // still propagates to the caller.
        try { ValidateTarget(root); return ReadyProfile(root, Playthroughs.Current(root)); }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }
    public static void ValidateRelease(DistributionRelease release)
    {
        if (!release.IncludesGame) { throw new IOException("На сервере ещё неполный установочный пакет. Дождись выпуска с файлами игры; отдельно устанавливать Skyrim не нужно."); }
        // The comparer ignores case, so two manifest entries whose paths differ only in case make
        // ToDictionary throw ArgumentException.
        Dictionary<string, DistributionFile> files = release.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (DistributionGameFile required in GameFiles())
        {
            DistributionFile file;
            // A required file counts only if its size and hash match exactly and its policy is
            // "replace"; any other policy rejects the release even when the bytes match.
            if (!files.TryGetValue(required.Path, out file) || file.Size != required.Size || file.Hash != required.Hash || file.Policy != "replace") { throw new IOException("В установочном пакете отсутствует или повреждён файл игры: " + required.Path); }
        }
        // Launch variants are checked by file name only, with no size or hash comparison.
        foreach (SetupPackage package in LaunchSetup.Variants) { if (!files.ContainsKey(package.File)) { throw new IOException("В пакете отсутствует вариант запуска: " + package.Label); } }
    }
    public static void VerifyGame(string root)
    {
        foreach (DistributionGameFile file in GameFiles())
        {
            string path = DistributionProtocol.SafePath(root, file.Path, true);
            if (file.Path.Equals("SkyrimSE.exe", StringComparison.OrdinalIgnoreCase))
            {
                // The executable is judged by its content, and a negative result from Identify
                // fails the check. Every other game file is checked by length alone, not by hash.
                if (!File.Exists(path) || LaunchSetup.Identify(File.ReadAllBytes(path)) < 0) { throw new IOException("Файл запуска Skyrim не прошёл проверку. Открой проверку файлов сборки."); }
            }
            else if (!File.Exists(path) || new FileInfo(path).Length != file.Size) { throw new IOException("Не хватает файла игры или его размер неверен: " + file.Path + ". Открой проверку файлов сборки."); }
        }
    }
    private static string OptionalOrganizerPath(string ini, string key)
    {
        // The match runs from the [Settings] header up to the next line starting with "[" or the
        // end of the text. It is case-sensitive, unlike the [General] match in ValidateTarget.
        MatchCollection sections = Regex.Matches(ini, @"(?ms)^[ \t]*\[Settings\][^\r\n]*(?:\r?\n|\z).*?(?=^[ \t]*\[|\z)");
        // A duplicated section throws rather than picking one, because the two copies could give
        // different paths.
        if (sections.Count > 1) { throw new IOException("В ModOrganizer.ini повторяется раздел [Settings]. Открой настройки путей Mod Organizer и сохрани их, затем повтори проверку. Файлы сборки ещё не менялись."); }
        if (sections.Count == 0) { return ""; }
        // The key must start a line and the value runs to the end of that line. Example:
        // `mod_directory = "D:/x" ` yields D:/x once it is trimmed and the quotes are removed.
        MatchCollection values = Regex.Matches(sections[0].Value, @"(?m)^[ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*([^\r\n]*)");
        if (values.Count > 1) { throw new IOException("В ModOrganizer.ini повторяется настройка «" + key + "». Открой настройки путей Mod Organizer и сохрани их, затем повтори проверку. Файлы сборки ещё не менялись."); }
        return values.Count == 0 ? "" : values[0].Groups[1].Value.Trim().Trim('"');
    }
    internal static bool UsableProfile(string root, string name)
    {
        // The name is validated before any path is built, so an invalid or empty name returns
        // false without touching the disk.
        return DistributionProfiles.ValidName(name) && new[] { "modlist.txt", "plugins.txt" }.All(f => File.Exists(DistributionProtocol.SafePath(root, "MO2/profiles/" + name + "/" + f, true)));
    }
    internal static bool ReadyProfile(string root, string name)
    {
        if (!UsableProfile(root, name)) { return false; }
        foreach (string file in new[] { "modlist.txt", "plugins.txt" })
        {
            string path = DistributionProtocol.SafePath(root, "MO2/profiles/" + name + "/" + file, true);
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing. A list larger than 1 MiB makes the profile count as not ready instead of
            // throwing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { if (stream.Length > 1048576) { return false; } }
        }
        return true;
    }
    internal static string ExistingProfile(string root)
    {
        // The order of preference is the note file, then the selected profile, then the built-in
        // default name.
        string noteProfile = DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true);
        string noteName = File.Exists(noteProfile) ? File.ReadAllText(noteProfile).Trim() : "";
        if (UsableProfile(root, noteName)) { return noteName; }
        noteName = DistributionProfiles.Selected(root);
        if (UsableProfile(root, noteName)) { return noteName; }
        // The default is used only when Selected returned an empty name. A non-empty but unusable
        // selection gives "" even if the default profile exists.
        return noteName.Length == 0 && UsableProfile(root, "Velrelix 2.2 - Personal 18+") ? "Velrelix 2.2 - Personal 18+" : "";
    }
    internal static bool NeedsNewProfile(string root)
    {
        string profiles = DistributionProtocol.SafePath(root, "MO2/profiles", true);
        // Returns true when the profiles folder is missing or none of its subfolders has both list
        // files.
        return !Directory.Exists(profiles) || !Directory.GetDirectories(profiles).Any(p => UsableProfile(root, Path.GetFileName(p)));
    }

    public static void ValidateTarget(string root, bool newGame = false)
    {
        CollectionLocations.EnsureSeparate("velrelix", root);
        string ini = DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true);
        // With no ini there is nothing to compare, so the check passes silently.
        if (!File.Exists(ini)) { return; }
        if (new FileInfo(ini).Length > 4194304) { throw new IOException("Слишком большой файл настроек Mod Organizer."); }
        string text = File.ReadAllText(ini);
        // This game path is the root the ini was last saved under. It is used below to rebase
        // stored paths onto the current root.
        string oldRoot = OrganizerLaunchConfig.GamePath(text);
        // If there is no [General] section, Value is empty, no gameName is found and the game
        // check is skipped.
        Match general = Regex.Match(text, @"(?ims)^[ \t]*\[General\][^\r\n]*(?:\r?\n|\z).*?(?=^[ \t]*\[|\z)");
        MatchCollection games = Regex.Matches(general.Value, @"(?im)^[ \t]*gameName[ \t]*=[ \t]*([^\r\n]*)");
        if (games.Count > 1) { throw new IOException("В ModOrganizer.ini повторяется название игры. Исправь настройки Mod Organizer."); }
        if (games.Count == 1)
        {
            string game = games[0].Groups[1].Value.Trim().Trim('"');
            // This strips an 11-character "@ByteArray(" prefix and the closing parenthesis. For
            // example, "@ByteArray(X)" becomes "X".
            if (game.StartsWith("@ByteArray(") && game.EndsWith(")")) { game = game.Substring(11, game.Length - 12); }
            if (!game.Equals("Skyrim Special Edition", StringComparison.OrdinalIgnoreCase)) { throw new IOException("В ModOrganizer.ini выбрана другая игра. Укажи папку сборки Skyrim."); }
        }
        Func<string, string> option = key => PortableTools.Rebase(OptionalOrganizerPath(text, key), oldRoot, root);
        string baseDir = option("base_directory");
        // The base directory is accepted when it is empty, equals root/MO2 after normalization, or
        // is the literal %BASE_DIR% token.
        if (baseDir.Length > 0 && !PortableTools.Normal(baseDir).Equals(PortableTools.Normal(Path.Combine(root, "MO2")), StringComparison.OrdinalIgnoreCase) && baseDir != "%BASE_DIR%") { throw new IOException("В Mod Organizer задана внешняя базовая папка. Сохрани сведения для автора: нужен перенос путей до установки."); }
        foreach (string key in new[] { "mod_directory", "profiles_directory", "overwrite_directory" })
        {
            string value = option(key);
            if (value.Length == 0) { continue; }
            string part = key == "mod_directory" ? "mods" : key == "profiles_directory" ? "profiles" : "overwrite";
            string expected = PortableTools.Normal(Path.Combine(root, "MO2", part));
            // Three forms are accepted: the absolute root/MO2/part path, "%BASE_DIR%/part", or the
            // bare folder name. For example, profiles_directory=%BASE_DIR%/profiles passes.
            if (!PortableTools.Normal(value).Equals(expected, StringComparison.OrdinalIgnoreCase) && !PortableTools.Normal(value).Equals("%BASE_DIR%/" + part, StringComparison.OrdinalIgnoreCase) && !PortableTools.Normal(value).Equals(part, StringComparison.OrdinalIgnoreCase)) { throw new IOException("В Mod Organizer задана нестандартная папка «" + key + "». Сначала нужно перенести её пути; файлы ещё не менялись. Сохрани сведения для автора."); }
        }
    }
    public static void VerifyInstalled(string root)
    {
        ValidateTarget(root);
        OrganizerLaunchConfig.Validate(File.ReadAllText(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true)), root);
        VerifyGame(root);
        string profile = ProfilePolicy.ManagedName(root);
        // When no managed profile exists, the current playthrough is used. If that profile is not
        // the official one, verification stops here and the list, settings and collision checks
        // are skipped.
        if (string.IsNullOrEmpty(profile)) { profile = Playthroughs.Current(root); if (!LegacyStandardProfile.Official(root, profile)) { return; } }
        string dir = DistributionProtocol.SafePath(root, "MO2/profiles/" + profile, true);
        string[] required = { "modlist.txt", "plugins.txt", "loadorder.txt" };
        // The official profile must match the shipped defaults in IxleZo/Defaults/Profile
        // for all three list files.
        if (!ReadyProfile(root, profile)
            || !LegacyStandardProfile.OfficialLists(required.Select(f => File.ReadAllText(DistributionProtocol.SafePath(root, "IxleZo/Defaults/Profile/" + f, true))).ToArray(),
                required.Select(f => File.ReadAllText(DistributionProtocol.SafePath(root, "MO2/profiles/" + profile + "/" + f, true))).ToArray()))
        { throw new IOException("Официальный профиль сборки не прошёл проверку обновления. Личные профили и сохранения не изменены."); }
        // The list files are read from disk again here, separately from the comparison above.
        Playthroughs.Validate(root, File.ReadAllText(Path.Combine(dir, "modlist.txt")), File.ReadAllText(Path.Combine(dir, "plugins.txt")));
        SettingsStore settings = new SettingsStore(root, profile); settings.Snapshot();
        ModSettings mods = new ModSettings(root, profile);
        // All load errors are reported together in one message instead of stopping at the first
        // failure.
        if (mods.LoadErrors.Count > 0) { throw new IOException("Не все настройки модов доступны: " + string.Join("; ", mods.LoadErrors.Values)); }
        Maintenance.ValidateFollowerCollision(root, File.ReadAllText(Path.Combine(dir, "modlist.txt")));
    }
    public static void OpenLauncher(string root)
    {
        // Preparation runs before verification, so VerifyInstalled sees the folder in its prepared
        // state.
        DistributionUpdate.EnsureReady(root);
        VerifyInstalled(root);
        string executable = LauncherHost.GetInstalledExecutable(root);
        // Disposing the Process object only releases the handle and leaves the launcher running. A
        // null result is treated as a failed start.
        using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable, LauncherHost.RootArguments(root)) { WorkingDirectory = root, UseShellExecute = false }))
        { if (process == null) { throw new IOException("Не удалось открыть установленный лаунчер."); } }
    }
}
