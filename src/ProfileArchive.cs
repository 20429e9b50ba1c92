/*
 * Deletes a launcher profile by moving its folder to IxleZo/DeletedProfiles/<id>/profile beside a
 * profile.json record, and lists and restores those archives. Deletion is two-phase: Plan checks
 * the block rules, picks a fallback and snapshots a file fingerprint, the save count and the bytes
 * of the pointer file and ModOrganizer.ini; Delete rebuilds the plan and aborts if any snapshot
 * changed. At refuses reparse points between a target and root, and Walk refuses links inside a
 * profile. The optional guard action is called between stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

sealed class ProfileDeletePlan {
    public string Name, Label, Fallback, Fingerprint;
    public int Saves;
    /// <summary>
    /// Raw bytes of launcher-profile.txt and ModOrganizer.ini; Delete compares them and writes them
    /// back when it rolls back.
    /// </summary>
    public byte[] Pointer, Organizer;
}

/// <summary>
/// Record stored as profile.json in each archive folder; List only returns records whose Id matches
/// the folder name.
/// </summary>
sealed class DeletedProfile {
    public string Id, Name, Label, Deleted;
    public int Saves;
    /// <summary>
    /// Deleted holds a round-trip "o" timestamp shown as dd.MM.yyyy HH:mm, or as raw text when it
    /// does not parse.
    /// </summary>
    public override string ToString() {
        DateTime date;
        return Label + " · " + (DateTime.TryParse(Deleted, out date) ? date.ToString("dd.MM.yyyy HH:mm") : Deleted) + " · сохранений: " + Saves;
    }
}

/// <summary>Moves deleted player profiles into a restorable archive instead of erasing them.</summary>
static class ProfileArchive {
    public const string DirectoryName = "IxleZo/DeletedProfiles";

    static bool SafeName(string name) {
        return DistributionProfiles.ValidName(name) && !name.StartsWith(".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves relative inside root, then checks the path and each parent down to root itself for
    /// existing reparse points: with root C:\Game\, target C:\Game\MO2\x checks x, MO2 and C:\Game,
    /// then stops at the shorter C:\.
    /// </summary>
    static string At(string root, string relative) {
        string full = FileTransaction.Within(root, relative);
        string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        for (string current = full; current != null && current.Length >= top.Length; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папки-ссылки нельзя удалять или восстанавливать через лаунчер.");
        return full;
    }

    static string ProfilePath(string root, string name) {
        if (!SafeName(name)) throw new IOException("Неверное имя профиля.");
        return At(root, "MO2/profiles/" + name);
    }

    static string ArchivePath(string root, string id) {
        Guid parsed;
        if (!Guid.TryParseExact(id, "N", out parsed)) throw new IOException("Неверная резервная копия профиля.");
        return At(root, DirectoryName + "/" + id);
    }

    /// <summary>
    /// Lazily yields files, top-level files before subfolders, and throws as soon as a linked
    /// folder or file is reached; callers must enumerate it fully for the check to cover the whole
    /// tree.
    /// </summary>
    static IEnumerable<string> Walk(string path) {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("В профиле найдена папка-ссылка. Удаление отменено.");
        foreach (string file in Directory.GetFiles(path)) {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("В профиле найдена ссылка. Удаление отменено.");
            yield return file;
        }
        foreach (string folder in Directory.GetDirectories(path))
            foreach (string file in Walk(folder)) yield return file;
    }

    /// <summary>
    /// One line per file, relativePath|length|lastWriteTicks, sorted case-insensitively; only the
    /// top-level IxleZo-graphics.zip is left out, so changes to it alone do not count as a changed
    /// profile.
    /// </summary>
    static string Fingerprint(string path) {
        string graphics = Path.Combine(path, "IxleZo-graphics.zip");
        return string.Join("\n", Walk(path).Where(p => !p.Equals(graphics, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => { FileInfo info = new FileInfo(p); return p.Substring(path.Length) + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks; }));
    }

    static int SaveCount(string path) {
        string saves = Path.Combine(path, "saves");
        return Directory.Exists(saves) ? Directory.GetFiles(saves, "*.ess").Length : 0;
    }

    /// <summary>
    /// Returns null when deletion is allowed, otherwise the first message in order: managed
    /// profile, name not listed, no other non-diagnostic profile left.
    /// </summary>
    public static string DeleteBlockReason(string root, string name) {
        if (ProfilePolicy.IsManaged(root, name)) return "Основной профиль сборки используется для обновлений. Его нельзя удалить через лаунчер.";
        if (!Playthroughs.List(root, false).Any(p => p.Name == name)) return "Выбери персонажа из списка.";
        if (!Playthroughs.List(root, false).Any(p => p.Name != name && !p.Diagnostic)) return "Это последний профиль. Сначала создай нового героя, затем удали ненужный профиль.";
        return null;
    }

    public static ProfileDeletePlan Plan(string root, string name) {
        string reason = DeleteBlockReason(root, name);
        if (reason != null) throw new IOException(reason);
        Playthrough[] all = Playthroughs.List(root, false);
        Playthrough target = all.Single(p => p.Name == name);
        string path = ProfilePath(root, name);
        string current = Playthroughs.Current(root);
        // Fallback is the current profile unless that is the one being deleted, then the first
        // other listed profile.
        string fallback = current != name ? current : all.First(p => p.Name != name).Name;
        string fallbackPath = ProfilePath(root, fallback);
        foreach (string file in new string[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
            if (!File.Exists(Path.Combine(fallbackPath, file))) throw new IOException("У оставшегося профиля отсутствует файл " + file + ". Удаление отменено.");
        return new ProfileDeletePlan {
            Name = name, Label = target.Label, Fallback = fallback, Saves = SaveCount(path), Fingerprint = Fingerprint(path),
            Pointer = FileTransaction.Read(FileTransaction.Within(root, "_CodexNotes/launcher-profile.txt")), Organizer = FileTransaction.Read(At(root, "MO2/ModOrganizer.ini"))
        };
    }

    public static string Confirmation(ProfileDeletePlan plan) {
        return "Удалить профиль «" + plan.Label + "»?\n\nСохранений в профиле: " + plan.Saves + ". Будут убраны все сохранения и настройки этого профиля.\n\nИх можно вернуть через «Удалённые профили». Файлы игры и установленные моды останутся на месте.";
    }

    /// <summary>
    /// Returns the new archive id. The plan is rebuilt here, and the fingerprint checked again just
    /// before the move, so changes since the confirmation abort the deletion.
    /// </summary>
    public static string Delete(string root, ProfileDeletePlan plan, Action guard) {
        if (guard != null) guard();
        ProfileDeletePlan fresh = Plan(root, plan.Name);
        if (fresh.Fingerprint != plan.Fingerprint || fresh.Fallback != plan.Fallback || !FileTransaction.Equal(fresh.Pointer, plan.Pointer) || !FileTransaction.Equal(fresh.Organizer, plan.Organizer))
            throw new IOException("Профиль изменился. Открой подтверждение удаления ещё раз.");
        string id = Guid.NewGuid().ToString("N");
        string archive = ArchivePath(root, id);
        string path = ProfilePath(root, plan.Name);
        // The folder and record are written before the move; if the move fails, List skips the
        // folder because it has no profile subfolder.
        Directory.CreateDirectory(archive);
        DeletedProfile record = new DeletedProfile { Id = id, Name = plan.Name, Label = plan.Label, Saves = plan.Saves, Deleted = DateTime.Now.ToString("o") };
        File.WriteAllText(Path.Combine(archive, "profile.json"), FileTransaction.Json.Serialize(record));
        if (guard != null) guard();
        bool wasCurrent = Playthroughs.Current(root) == plan.Name;
        if (wasCurrent) Playthroughs.Select(root, plan.Fallback, guard);
        try {
            if (guard != null) guard();
            if (Fingerprint(path) != plan.Fingerprint) throw new IOException("Содержимое профиля изменилось. Удаление отменено.");
            Directory.Move(path, At(root, DirectoryName + "/" + id + "/profile"));
        } catch {
            // Rollback runs only when the switch to the fallback happened and the profile is still
            // in place: reselect it, then commit the saved pointer and ini bytes over whatever is
            // there now.
            if (wasCurrent && Directory.Exists(path)) {
                Playthroughs.Select(root, plan.Name, guard);
                FileTransaction.Commit(root, new FileChange[] {
                    new FileChange("_CodexNotes/launcher-profile.txt", FileTransaction.Read(FileTransaction.Within(root, "_CodexNotes/launcher-profile.txt")), plan.Pointer),
                    new FileChange("MO2/ModOrganizer.ini", FileTransaction.Read(At(root, "MO2/ModOrganizer.ini")), plan.Organizer)
                }, "profile", guard, null);
            }
            throw;
        }
        return id;
    }

    /// <summary>
    /// Entries that fail any of the caught exception types, lack a profile subfolder, or carry a
    /// mismatched id or unsafe name are silently skipped.
    /// </summary>
    public static DeletedProfile[] List(string root) {
        string folder = At(root, DirectoryName);
        if (!Directory.Exists(folder)) return new DeletedProfile[0];
        List<DeletedProfile> found = new List<DeletedProfile>();
        foreach (string entry in Directory.GetDirectories(folder)) {
            try {
                string id = Path.GetFileName(entry);
                string archive = ArchivePath(root, id);
                string profile = At(root, DirectoryName + "/" + id + "/profile");
                if (!Directory.Exists(profile)) continue;
                DeletedProfile record = FileTransaction.Json.Deserialize<DeletedProfile>(File.ReadAllText(Path.Combine(archive, "profile.json")));
                if (record != null && record.Id == id && SafeName(record.Name)) found.Add(record);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
        }
        // Ordinal order on the "o" text is newest first for records written with the same UTC
        // offset.
        return found.OrderByDescending(p => p.Deleted, StringComparer.Ordinal).ToArray();
    }

    public static void Restore(string root, string id, Action guard) {
        if (guard != null) guard();
        // Looking up through List means only archives that pass its checks can be restored.
        DeletedProfile record = List(root).SingleOrDefault(p => p.Id == id);
        if (record == null) throw new IOException("Резервная копия удалённого профиля не найдена.");
        string archived = At(root, DirectoryName + "/" + id + "/profile");
        string target = ProfilePath(root, record.Name);
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("Профиль с таким внутренним именем уже существует. Восстановление не будет его перезаписывать.");
        // Called only for Walk's link checks; the fingerprint text is discarded.
        Fingerprint(archived);
        if (guard != null) guard();
        // The emptied archive folder keeps its profile.json, and List then skips it since profile
        // is gone.
        Directory.Move(archived, target);
    }
}
