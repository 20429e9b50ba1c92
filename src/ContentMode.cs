/*
 * Switches a mod profile between adult and filtered content by adding, enabling or disabling one
 * filter mod entry in its modlist text. It also checks that the filter's files are intact and win
 * over other mods before that state is used. Plan rewrites the list text, ReadPackage loads and
 * checks the filter's manifest of files and hashes, and Validate uses both against the resolved
 * files. Apply snapshots modlist.txt and plugins.txt, refuses stale input, and hands one change to
 * FileTransaction.Commit with a recheck that repeats the guard and the validation. FreshInstall
 * yields the same change for an untouched first install, and ContentModeTests exercises all of it
 * in a scratch folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ContentMode {
    public const string Mod = "IxleZo - Content Filter";
    public const string Package = "MO2/mods/IxleZo - Content Filter/";
    /// <summary>
    /// Adult content counts as on whenever SettingsStore.Active does not report the filter mod as
    /// active; the test expects a list with no filter line at all to read as on.
    /// </summary>
    public static bool Enabled(string modlist) { return !SettingsStore.Active(modlist, Mod); }
    /// <summary>
    /// Returns new list text: adult=true turns an existing entry into its '-' form, and adult=false
    /// puts a single '+' entry before the first mod line. Example: '#
    /// priority\r\n+Existing\r\n-Other\r\n' with adult=false splits into four lines (the last one
    /// empty), inserts at index 1 and rejoins with CRLF, so the filter line lands between the
    /// comment and +Existing.
    /// </summary>
    public static string Plan(string modlist, bool adult) {
        // CRLF is folded to LF so splitting sees one line per entry; the trailing empty element
        // keeps a final newline when the lines are joined back.
        var lines = modlist.Replace("\r\n", "\n").Split('\n').ToList();
        // Matches only lines whose first character is '+' or '-' and whose remainder equals the
        // filter name ignoring case, so comments and other mods never count.
        var found = lines.Select((v, i) => new { v, i }).Where(x => x.v.Length > 1 && (x.v[0] == '+' || x.v[0] == '-') && x.v.Substring(1).Equals(Mod, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Two or more entries make the wanted state ambiguous, so the list is refused rather than
        // guessed at.
        if (found.Length > 1) throw new IOException("Переключатель 18+ повторяется в списке модов. Обнови список.");
        // With no entry there is nothing to disable, and the original text is returned untouched,
        // line endings included.
        if (adult && found.Length == 0) return modlist;
        if (adult) lines[found[0].i] = "-" + Mod;
        else {
            // Removing the old entry first keeps exactly one filter line, whether it was
            // previously '+' or '-'.
            if (found.Length == 1) lines.RemoveAt(found[0].i);
            // The first '+' or '-' line marks where mod entries start; inserting there puts the
            // filter ahead of every other mod, and an all-comment or empty list gets it at index
            // 0.
            var index = lines.FindIndex(l => l.StartsWith("+") || l.StartsWith("-"));
            lines.Insert(index < 0 ? 0 : index, "+" + Mod);
        }
        // Any CRLF in the input makes every output line CRLF; otherwise LF is used.
        return string.Join(modlist.Contains("\r\n") ? "\r\n" : "\n", lines);
    }
    /// <summary>
    /// Reads the filter's content-filter.json and throws IOException when the file is missing or
    /// the manifest breaks its rules, so callers get a package whose Files array is non-empty and
    /// fully checked.
    /// </summary>
    public static ContentFilterPackage ReadPackage(string root) {
        var info = FileTransaction.Within(root, Package + "content-filter.json");
        if (!File.Exists(info)) throw new IOException("Не хватает файлов режима без 18+. Выполни проверку файлов сборки.");
        var package = FileTransaction.Json.Deserialize<ContentFilterPackage>(File.ReadAllText(info));
        // Only schema 1 is accepted, and the file list must exist, be non-empty and hold no null
        // entries.
        if (package == null || package.Schema != 1 || package.Files == null || package.Files.Length == 0 || package.Files.Any(f => f == null)) throw new IOException("Повреждено описание режима без 18+.");
        // Paths must be unique ignoring case, because each one is resolved and hashed as its own
        // file.
        if (package.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != package.Files.Length) throw new IOException("В режиме без 18+ повторяются файлы.");
        // Each path must be relative, non-blank and free of '.' and '..' segments, and each hash
        // must be exactly 64 characters long.
        foreach (var file in package.Files) if (string.IsNullOrWhiteSpace(file.Path) || Path.IsPathRooted(file.Path) || file.Path.Split('/', '\\').Any(s => s == ".." || s == ".") || file.Hash == null || file.Hash.Length != 64) throw new IOException("Неверный файл режима без 18+.");
        return package;
    }
    /// <summary>
    /// Throws IOException unless the filter is usable for the given list, and returns at once when
    /// that list has adult content on. plugins is optional plugins.txt text; when it is null, every
    /// .esp is checked.
    /// </summary>
    public static void Validate(string root, string modlist, string plugins = null) {
        if (Enabled(modlist)) return;
        var package = ReadPackage(root);
        // The same list with the filter disabled, used to find which mod supplies each .esp when
        // the filter is out of the way.
        var adultList = Plan(modlist, true);
        foreach (var file in package.Files) {
            var real = FileTransaction.Within(root, Package + file.Path);
            // Every listed file, meta.ini included, must hash to its manifest value; a damaged
            // file stops validation here.
            if (DistributionProtocol.FileHash(real) != file.Hash) throw new IOException("Не прошёл проверку файл режима без 18+: " + file.Path);
            // meta.ini is only hash-checked and skips the override and source checks.
            if (file.Path == "meta.ini") continue;
            var active = ModSettings.ResolveOptional(root, modlist, file.Path);
            // The path must resolve to the filter's own copy under the given list; the test shows
            // that a same-named file in the overwrite folder is refused here.
            if (!string.Equals(active, Package + file.Path, StringComparison.OrdinalIgnoreCase)) throw new IOException("Другой мод перекрывает режим без 18+: " + file.Path + ". Нужна проверка порядка файлов.");
            if (file.Path.EndsWith(".esp", StringComparison.OrdinalIgnoreCase)) {
                // When a plugin list is given, an .esp with no line reading '*' plus its path is
                // skipped, so only plugins listed that way need a matching source.
                if (plugins != null && !plugins.Split('\n').Any(l => l.Trim().Equals("*" + file.Path, StringComparison.OrdinalIgnoreCase))) continue;
                // A missing source, or one whose hash differs from SourceHash, means the patch no
                // longer matches the mod it was built from.
                var source = ModSettings.ResolveOptional(root, adultList, file.Path);
                if (source == null || DistributionProtocol.FileHash(FileTransaction.Within(root, source)) != file.SourceHash) throw new IOException("Изменилась версия мода " + file.Path + ". Для режима без 18+ нужен обновлённый патч."); 
            }
        }
    }
    /// <summary>
    /// Sets the profile's filter state from expected, the modlist.txt bytes the caller last read.
    /// guard runs before any read and again in the recheck; any exception it throws aborts the
    /// switch, and the test shows modlist.txt is then left unchanged.
    /// </summary>
    public static void Apply(string root, string profile, byte[] expected, bool adult, Action guard) {
        var rel = "MO2/profiles/" + profile + "/modlist.txt"; if (expected == null) throw new IOException("Профиль не найден."); if (guard != null) guard();
        // If the file on disk no longer equals expected, the caller's view is stale and nothing is
        // written; the test repeats a switch with old bytes to prove this.
        if (!FileTransaction.Equal(expected, FileTransaction.Read(FileTransaction.Within(root, rel)))) throw new IOException("Профиль изменился. Обнови настройки перед переключением 18+.");
        // The new text is derived from expected rather than from a fresh read, so it matches
        // exactly what was compared above.
        var next = Plan(FileTransaction.Decode(expected), adult);
        // Snapshot of plugins.txt taken before the commit, so the recheck can detect an edit made
        // in between.
        var expectedPlugins = FileTransaction.Read(FileTransaction.Within(root, "MO2/profiles/" + profile + "/plugins.txt"));
        // Passed to Commit: repeats the guard, refuses a changed plugins.txt, then validates the
        // new list against the snapshotted plugins, where a missing plugins file means every .esp
        // is checked.
        Action recheck = delegate() {
            if (guard != null) guard();
            if (!FileTransaction.Equal(expectedPlugins, FileTransaction.Read(FileTransaction.Within(root, "MO2/profiles/" + profile + "/plugins.txt")))) throw new IOException("Список плагинов изменился. Обнови настройки.");
            Validate(root, next, expectedPlugins == null ? null : FileTransaction.Decode(expectedPlugins));
        };
        // The single change replaces modlist.txt, going from expected to next; plugins.txt and
        // saves are never part of it.
        FileTransaction.Commit(root, new[] { new FileChange(rel, expected, FileTransaction.Bytes(next)) }, "profile", recheck, profile);
    }
    /// <summary>
    /// Lazily yields the default filter-on change for a first install. Nothing runs until
    /// enumeration, and Validate can throw at that point. It yields nothing unless the profile is
    /// the one named profile, the launcher-profile marker is absent and the filter manifest exists.
    /// </summary>
    internal static IEnumerable<FileChange> FreshInstall(string root, string profile, string documents) {
        if (profile != "Velrelix 2.2 - Personal 18+" || File.Exists(FileTransaction.Within(root, "_CodexNotes/launcher-profile.txt")) || !File.Exists(FileTransaction.Within(root, Package + "content-filter.json"))) yield break;
        var profileDir = FileTransaction.Within(root, "MO2/profiles/" + profile);
        // Any other folder beside this profile means the install is not fresh.
        if (Directory.GetDirectories(Path.GetDirectoryName(profileDir)).Any(p => Path.GetFileName(p) != profile)) yield break;
        var settings = Path.Combine(profileDir, "settings.ini");
        // Only a profile with LocalSaves set to true and no save files in either the profile's
        // saves folder or the documents saves folder counts as new, so existing characters keep
        // their setting.
        if (!File.Exists(settings) || !SettingsStore.SectionGet(File.ReadAllText(settings), "General", "LocalSaves").Equals("true", StringComparison.OrdinalIgnoreCase) || DistributionMigration.SaveFiles(Path.Combine(profileDir, "saves")).Length > 0 || DistributionMigration.SaveFiles(Path.Combine(documents, "My Games/Skyrim Special Edition/Saves")).Length > 0) yield break;
        var rel = "MO2/profiles/" + profile + "/modlist.txt";
        var before = File.ReadAllBytes(FileTransaction.Within(root, rel));
        var next = Plan(FileTransaction.Decode(before), false);
        Validate(root, next, File.ReadAllText(Path.Combine(profileDir, "plugins.txt")));
        // Both changes are yielded together: the modlist rewrite and a new marker file (before is
        // null) holding the profile name. The marker's presence makes later calls yield nothing,
        // as the test's update case checks.
        yield return new FileChange(rel, before, FileTransaction.Bytes(next));
        yield return new FileChange("_CodexNotes/launcher-profile.txt", null, FileTransaction.Bytes(profile));
    }
}
/// <summary>
/// Self-checks run against a throwaway copy inside root; Run writes PASS or FAIL to a marker file
/// and sets exit code 1 on failure.
/// </summary>
internal static class ContentModeTests {
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Passes only when the action throws IOException; any other exception type escapes to Run's
    /// catch and fails the run.
    /// </summary>
    static void Reject(Action a, string message) { var refused = false; try { a(); } catch (IOException) { refused = true; } Check(refused, message); }
    /// <summary>
    /// Writes one resource file and a schema 1 manifest listing its hash, giving Validate a minimal
    /// valid filter package; calling it again repairs a damaged resource.
    /// </summary>
    internal static void Fixture(string root) {
        var resource = FileTransaction.Bytes("fixture resource");
        FileTransaction.Write(FileTransaction.Within(root, "MO2/mods/IxleZo - Content Filter/fixture.txt"), resource);
        var package = new ContentFilterPackage { Schema = 1, Version = "test", Files = new[] { new ContentFilterFile { Path = "fixture.txt", Hash = DistributionProtocol.Hash(resource) } } };
        FileTransaction.Write(FileTransaction.Within(root, "MO2/mods/IxleZo - Content Filter/content-filter.json"), FileTransaction.Bytes(FileTransaction.Json.Serialize(package)));
    }
    public static void Run(string root) {
        var markerPath = FileTransaction.Within(root, "_CodexNotes/content-mode-tests.txt");
        try {
            // A fresh random folder for each run keeps the scenario away from live profiles.
            var fixture = FileTransaction.Within(root, "_CodexNotes/content-mode-20261009/tests/" + System.Guid.NewGuid().ToString("N"));
            Fixture(fixture); const string profile = "Velrelix 2.2 - Personal 18+"; var path = "MO2/profiles/" + profile + "/modlist.txt";
            var original = FileTransaction.Bytes("# priority\r\n+Existing\r\n-Other\r\n");
            FileTransaction.Write(FileTransaction.Within(fixture, path), original); FileTransaction.Write(FileTransaction.Within(fixture, "MO2/profiles/" + profile + "/saves/hero.ess"), FileTransaction.Bytes("save sentinel"));
            FileTransaction.Write(FileTransaction.Within(fixture, "MO2/profiles/" + profile + "/plugins.txt"), FileTransaction.Bytes("*Existing.esp\r\n"));
            Check(ContentMode.Enabled(FileTransaction.Decode(original)), "Existing profile default changed");
            Check(ContentMode.Plan(FileTransaction.Decode(original), true) == FileTransaction.Decode(original), "Legacy enabled plan rewrites list");
            // Turns the filter on through Apply, with a guard that does nothing.
            ContentMode.Apply(fixture, profile, original, false, delegate() {});
            var b = FileTransaction.Read(FileTransaction.Within(fixture, path)); var offText = FileTransaction.Decode(b);
            Check(!ContentMode.Enabled(offText) && offText.IndexOf("+IxleZo - Content Filter") < offText.IndexOf("+Existing"), "Filter priority/default");
            // Reusing the original bytes after the file has changed must be refused as stale.
            Reject(delegate() { ContentMode.Apply(fixture, profile, original, true, delegate() {}); }, "Stale settings accepted");
            Check(FileTransaction.Equal(b, FileTransaction.Read(FileTransaction.Within(fixture, path))), "Stale write changed profile");
            // A file with the same path in the overwrite folder must fail the override check; it
            // is removed afterward.
            FileTransaction.Write(FileTransaction.Within(fixture, "MO2/overwrite/fixture.txt"), FileTransaction.Bytes("override")); Reject(delegate() { ContentMode.Validate(fixture, offText); }, "Overwrite bypass accepted"); File.Delete(FileTransaction.Within(fixture, "MO2/overwrite/fixture.txt"));
            // A corrupted resource must fail the hash check; Fixture then rewrites the good copy.
            FileTransaction.Write(FileTransaction.Within(fixture, "MO2/mods/IxleZo - Content Filter/fixture.txt"), FileTransaction.Bytes("damaged")); Reject(delegate() { ContentMode.Validate(fixture, offText); }, "Corrupt filter accepted"); Fixture(fixture);
            ContentMode.Apply(fixture, profile, b, true, delegate() {});
            var restored = File.ReadAllText(FileTransaction.Within(fixture, path));
            Check(ContentMode.Enabled(restored), "Cannot restore adult mode");
            // Switching back must only add the '-' filter line, so removing that line gives the
            // original text.
            Check(restored.Replace("-IxleZo - Content Filter\r\n", "") == FileTransaction.Decode(original), "Unrelated mods changed");
            Check(File.ReadAllText(FileTransaction.Within(fixture, "MO2/profiles/" + profile + "/plugins.txt")) == "*Existing.esp\r\n", "Plugin list changed");
            Check(File.ReadAllText(FileTransaction.Within(fixture, "MO2/profiles/" + profile + "/saves/hero.ess")) == "save sentinel", "Save edited");
            Reject(delegate() { ContentMode.Plan("+IxleZo - Content Filter\n-IxleZo - Content Filter", false); }, "Duplicate accepted");
            FileTransaction.Write(FileTransaction.Within(fixture, path), original);
            bool guarded = false;
            // A throwing guard must stop Apply before any write.
            Reject(delegate() { ContentMode.Apply(fixture, profile, original, false, delegate() { guarded = true; throw new IOException("busy"); }); }, "Game guard ignored");
            Check(guarded && FileTransaction.Equal(original, FileTransaction.Read(FileTransaction.Within(fixture, path))), "Busy check changed files");
            // FreshInstall on an empty scratch install must yield two changes with the filter on,
            // and must yield nothing once a save file exists or the marker has been written.
            var fresh = fixture + "/fresh"; Fixture(fresh); FileTransaction.Write(FileTransaction.Within(fresh, path), original); FileTransaction.Write(FileTransaction.Within(fresh, "MO2/profiles/" + profile + "/plugins.txt"), FileTransaction.Bytes("")); FileTransaction.Write(FileTransaction.Within(fresh, "MO2/profiles/" + profile + "/settings.ini"), FileTransaction.Bytes("[General]\nLocalSaves=true\n")); var empty = fixture + "/empty-documents"; var first = ContentMode.FreshInstall(fresh, profile, empty).ToArray(); Check(first.Length == 2 && !ContentMode.Enabled(FileTransaction.Decode(first.Single(c => c.Path == path).After)), "Empty install must default off"); FileTransaction.Write(FileTransaction.Within(fresh, "MO2/profiles/" + profile + "/saves/old.ess"), FileTransaction.Bytes("existing")); Check(!ContentMode.FreshInstall(fresh, profile, empty).Any(), "Existing character default changed"); File.Delete(FileTransaction.Within(fresh, "MO2/profiles/" + profile + "/saves/old.ess")); FileTransaction.Write(FileTransaction.Within(fresh, "_CodexNotes/launcher-profile.txt"), FileTransaction.Bytes(profile)); Check(!ContentMode.FreshInstall(fresh, profile, empty).Any(), "Explicit choice reset during update");
            // When the real filter manifest exists, live profiles and legacy plans are validated
            // with the filter forced on, in memory only; Plan returns text and nothing is written
            // back.
            if (File.Exists(FileTransaction.Within(root, "MO2/mods/IxleZo - Content Filter/content-filter.json"))) {
                foreach (var name in new[] { Playthroughs.Current(root), profile }.Distinct()) {
                    var profilePath = FileTransaction.Within(root, "MO2/profiles/" + name);
                    if (!File.Exists(Path.Combine(profilePath, "modlist.txt"))) continue;
                    var active = ContentMode.Plan(File.ReadAllText(Path.Combine(profilePath, "modlist.txt")), false);
                    var plugins = File.ReadAllText(Path.Combine(profilePath, "plugins.txt"));
                    ContentMode.Validate(root, active, plugins);
                    Playthroughs.Validate(root, active, plugins);
                }
                foreach (var legacy in DistributionMigration.Legacy) {
                    var plan = DistributionMigration.ProfilePlan(root, legacy);
                    // plan[0] is the modlist text and plan[1] the plugins text, as their use in
                    // Validate shows.
                    plan[0] = ContentMode.Plan(plan[0], false);
                    ContentMode.Validate(root, plan[0], plan[1]);
                    Playthroughs.Validate(root, plan[0], plan[1]);
                }
            }
            File.WriteAllText(markerPath, "PASS: legacy default retained; isolated profile mode; resource priority; reversible toggle; plugins and saves untouched; stale/duplicate/corrupt/overridden/busy refusal. Live profiles untouched.");
        } catch (Exception e) { File.WriteAllText(markerPath, "FAIL: " + e); Environment.ExitCode = 1; }
    }
}
