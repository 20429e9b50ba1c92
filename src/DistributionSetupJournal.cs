/*
 * Records a set of settings-file changes in a JSON journal, applies them, and can roll them back.
 * Commit handles the main setup journal under the latest update folder, and CommitPost writes one
 * timestamped journal per batch of extra fixes. Both check every entry with Allowed and compare
 * the current file hash before writing. Each journal is saved with state "applying" before any
 * target is touched, then rewritten as "complete". RestoreFile uses a journal to put the old
 * content back and marks it "rolled-back". Graphics snapshot contents are moved out of the JSON
 * into content-addressed blobs stored next to the journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

static class DistributionSetupJournal
{
    /// <summary>
    /// Prefix that marks an entry value as a reference to a blob file instead of inline base64
    /// content.
    /// </summary>
    const string Blob = "@sha256:";
    static string At(string root)
    {
        // When no update is found, a fixed fallback folder is used, so the journal location is
        // always defined.
        string latest = DistributionUpdate.Latest(root);
        return DistributionProtocol.SafePath(root,
            (latest ?? ".velrelix-update") + "/setup.json", true);
    }
    // True when the latest update's setup journal exists and finished.
    internal static bool IsComplete(string root)
    {
        // A missing journal, a null deserialization result or any state other than "complete" all
        // count as not complete.
        string file = At(root);
        if (!File.Exists(file)) return false;
        DistributionSetupLog log = DistributionProtocol.Json.Deserialize<DistributionSetupLog>(File.ReadAllText(file));
        return log != null && log.State == "complete";
    }
    static FileChange[] Pending(DistributionSetupEntry[] entries,
            string journal = null)
    {
        // Snapshot paths are left out, so the peer set passed to the policy checks holds only
        // ordinary files. Values are decoded through Bytes, so blob references need the journal
        // path.
        return entries
            .Where(e => !GraphicsProfileSync.IsSnapshotPath(e.Path))
            .Select(e => new FileChange(e.Path, Bytes(e.Before, journal),
                Bytes(e.After, journal))).ToArray();
    }
    static bool Allowed(string root, DistributionSetupEntry entry,
            OfficialProfileUpdateEvidence officialUpdate = null,
            DistributionSetupEntry[] pending = null, bool restoring = false,
            string journal = null, FileChange[] decodedPending = null)
    {
        // The checks run in order. A snapshot path is decided only by the migration rule.
        // Separator, profile-policy and repair-path rules can accept a path early. Anything left
        // is rejected only if it is immutable, private or under MO2/profiles and is covered by
        // neither a collection fix nor the official update evidence.
        string path = entry.Path;
        // Callers that already decoded the pending set pass it in, so the entries are not decoded
        // again for every check.
        FileChange[] peers = decodedPending ??
            (pending == null ? null : Pending(pending, journal));
        if (GraphicsProfileSync.IsSnapshotPath(path))
            return GraphicsUpdateMigration.Allowed(root, path,
                Bytes(entry.Before, journal), Bytes(entry.After, journal), peers);
        if (ProfileSeparators.Allowed(path, Bytes(entry.Before, journal),
                Bytes(entry.After, journal))) return true;
        if (ProfilePolicy.AllowedSetupChange(root, path,
                Bytes(entry.Before, journal), Bytes(entry.After, journal), peers,
                restoring)) return true;
        if (ModexCompatibility.IsRepairPath(path))
            return ModexCompatibility.AllowedChange(root, path,
                Bytes(entry.Before, journal), Bytes(entry.After, journal), peers);
        if (path != "_CodexNotes/launcher-profile.txt" &&
            (!DistributionProtocol.Mutable(path) || DistributionProtocol.Private(path) ||
             path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase)) &&
            !CollectionFixes.AllowedProfileChange(root, path,
                Bytes(entry.Before, journal), Bytes(entry.After, journal)) &&
            !OfficialProfileUpdate.Covers(officialUpdate, path))
            return false;
        return true;
    }
    static byte[] Bytes(string s, string journal = null)
    {
        // A null value means the file is absent on that side of the change.
        if (s == null) return null;
        if (!s.StartsWith(Blob, StringComparison.Ordinal))
            return Convert.FromBase64String(s);
        // For a value such as Blob + "abc", the hash "abc" names the file setup-blobs/abc in the
        // journal's folder.
        string hash = s.Substring(Blob.Length);
        if (journal == null || !DistributionProtocol.Digest(hash))
            throw new IOException("Повреждена ссылка на резервную копию графики.");
        string file = FileTransaction.NativePath(Maintenance.SafePath(
            Path.GetDirectoryName(journal), "setup-blobs/" + hash));
        // Blob files larger than 512 MiB are refused before they are read into memory.
        if (!File.Exists(file) || new FileInfo(file).Length > 512L * 1024 * 1024)
            throw new IOException("Не найдена резервная копия графики.");
        byte[] data = File.ReadAllBytes(file);
        // The content must hash back to its own name, so a swapped or damaged blob fails here.
        if (DistributionProtocol.Hash(data) != hash)
            throw new IOException("Повреждена резервная копия графики.");
        return data;
    }
    static string Hash(string s, string journal = null)
    {
        // Null stays null, so an absent file on either side compares as a null hash.
        return s == null ? null : DistributionProtocol.Hash(Bytes(s, journal));
    }
    static string StoreBlob(string journal, string value)
    {
        if (value == null) return null;
        // An existing reference is only checked by loading it: Bytes throws if the blob is missing
        // or does not match its hash.
        if (value.StartsWith(Blob, StringComparison.Ordinal))
        {
            Bytes(value, journal);
            return value;
        }
        byte[] data = Bytes(value);
        string hash = DistributionProtocol.Hash(data);
        string file = FileTransaction.NativePath(Maintenance.SafePath(
            Path.GetDirectoryName(journal), "setup-blobs/" + hash));
        // Blobs are content-addressed, so the same snapshot is stored once. An existing file must
        // still match its name.
        if (File.Exists(file))
        {
            if (DistributionProtocol.FileHash(file) != hash)
                throw new IOException("Резервная копия графики изменилась.");
        }
        else FileTransaction.Write(file, data);
        // The file is hashed again after writing, so a write that did not take effect is caught.
        if (DistributionProtocol.FileHash(file) != hash)
            throw new IOException("Не удалось проверить резервную копию графики.");
        return Blob + hash;
    }
    static void Save(string file, DistributionSetupLog log)
    {
        // This changes the log entries in place: after the first Save, snapshot values are blob
        // references, and later reads of them must pass the journal path.
        foreach (DistributionSetupEntry entry in log.Files
            .Where(e => GraphicsProfileSync.IsSnapshotPath(e.Path)))
        {
            entry.Before = StoreBlob(file, entry.Before);
            entry.After = StoreBlob(file, entry.After);
        }
        byte[] bytes = FileTransaction.Bytes(
            DistributionProtocol.Json.Serialize(log));
        // An "applying" log must fit in 1000 bytes less than the 16,000,000-byte limit that
        // ReadLog enforces. This leaves room for the same log to be saved again with a longer
        // state string.
        if (bytes.Length > (log.State == "applying" ?
                15999000 : 16000000))
            throw new IOException("Слишком большой журнал настроек установки. " +
                "Исходные профили сохранены.");
        FileTransaction.Write(file, bytes);
    }
    public static void Commit(string root, IEnumerable<FileChange> changes,
            OfficialProfileUpdateEvidence officialUpdate = null)
    {
        string file = At(root);
        if (File.Exists(file))
        {
            DistributionSetupLog old = DistributionProtocol.Json.Deserialize<
                DistributionSetupLog>(File.ReadAllText(file));
            // A finished setup makes Commit do nothing. An interrupted one is rolled back first,
            // together with the post-setup journals, before a new log replaces it.
            if (old.State == "complete") return;
            if (old.State == "applying") Restore(root);
        }
        DistributionSetupLog log = new DistributionSetupLog();
        log.State = "applying";
        log.OfficialUpdate = officialUpdate;
        // Changes whose before and after content are equal are dropped, so only real writes are
        // journaled.
        log.Files = changes.Where(c => !FileTransaction.Equal(c.Before, c.After))
            .Select(c => new DistributionSetupEntry { Path = c.Path,
                Before = c.Before == null ? null : Convert.ToBase64String(c.Before),
                After = c.After == null ? null : Convert.ToBase64String(c.After) })
            .ToArray();
        // Paths are compared case-insensitively, so "A.ini" and "a.ini" count as the same file and
        // are rejected as a duplicate.
        if (log.Files.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != log.Files.Length)
            throw new IOException("Повтор файла в переносе настроек.");
        // Validation runs before the journal exists, and the entries are still inline base64 here,
        // so no journal path is needed.
        FileChange[] pending = Pending(log.Files);
        OfficialProfileUpdate.Validate(root, log.OfficialUpdate, pending, true, file);
        foreach (DistributionSetupEntry entry in log.Files)
        {
            if (!Allowed(root, entry, log.OfficialUpdate, log.Files, false,
                    null, pending))
                throw new IOException("Недопустимая настройка переноса: " + entry.Path);
            string target = DistributionProtocol.SafePath(root, entry.Path, true);
            // Each target must still hold its recorded before-content. When Before is null, this
            // only passes if FileHash reports no hash for the target.
            if (DistributionProtocol.FileHash(target) != Hash(entry.Before))
                throw new IOException("Настройка изменилась перед переносом: " +
                    entry.Path);
        }
        CollectionFixes.VerifyPending(root, pending, false);
        ModexCompatibility.VerifyPending(root, pending);
        // The journal is written before any target changes, so a crash mid-loop leaves an
        // "applying" log that Restore can undo.
        Save(file, log);
        foreach (DistributionSetupEntry entry in log.Files)
        {
            SettingsStore.EnsureIdle();
            string target = DistributionProtocol.SafePath(root, entry.Path, true);
            // The same before-check is repeated right before each write, with the journal path,
            // because Save may have turned snapshot values into blob references.
            if (DistributionProtocol.FileHash(target) != Hash(entry.Before, file))
                throw new IOException("Настройка изменилась во время переноса: " +
                    entry.Path);
            FileTransaction.Write(target, Bytes(entry.After, file));
            if (DistributionProtocol.FileHash(target) != Hash(entry.After, file))
                throw new IOException("Не удалось проверить перенесённую настройку: " +
                    entry.Path);
        }
        log.State = "complete";
        Save(file, log);
    }
    public static void Restore(string root)
    {
        // Post-setup journals are undone newest first, then the main setup journal.
        foreach (string file in PostFiles(root)) RestoreFile(root, file);
        RestoreFile(root, At(root));
    }
    static string PostRelative(string root)
    {
        string update = DistributionUpdate.Latest(root);
        return (update ?? ".velrelix-update") + "/post-setup";
    }
    static string PostDirectory(string root)
    {
        return DistributionProtocol.SafePath(root, PostRelative(root), true);
    }
    static string[] PostFiles(string root)
    {
        string directory = PostDirectory(root);
        if (!Directory.Exists(directory)) return new string[0];
        // Journal names start with a UTC timestamp in yyyyMMdd-HHmmss-fffffff form, so descending
        // ordinal order is newest first.
        string[] files = Directory.GetFiles(directory, "*.json")
            .OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal).ToArray();
        if (files.Length > 1000)
            throw new IOException("Слишком много журналов дополнительных исправлений.");
        // Each path is rebuilt from its file name through SafePath rather than using the
        // enumerated path directly.
        return files.Select(file => DistributionProtocol.SafePath(root,
            PostRelative(root) + "/" + Path.GetFileName(file), true)).ToArray();
    }
    internal static void RecoverPost(string root)
    {
        foreach (string file in PostFiles(root))
        {
            DistributionSetupLog log = ReadLog(file);
            // Only interrupted batches are rolled back. Completed and already rolled-back journals
            // are left alone.
            if (log.State == "applying") RestoreFile(root, file);
        }
    }
    internal static bool HasPendingPost(string root)
    {
        return PostFiles(root).Any(file => ReadLog(file).State == "applying");
    }
    static DistributionSetupLog ReadLog(string file)
    {
        // The size is checked before reading, so an oversized file is never loaded.
        FileInfo info = new FileInfo(file);
        if (info.Length > 16000000)
            throw new IOException("Слишком большой журнал настроек установки.");
        DistributionSetupLog log = DistributionProtocol.Json.Deserialize<
            DistributionSetupLog>(File.ReadAllText(file));
        // The checks reject a null log or file list, more than 10000 entries, null entries, paths
        // repeated ignoring case, and any state outside the three known ones.
        if (log == null || log.Files == null || log.Files.Length > 10000 ||
            log.Files.Any(e => e == null) ||
            log.Files.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != log.Files.Length ||
            !new[] { "applying", "complete", "rolled-back" }.Contains(log.State))
            throw new IOException("Повреждён журнал настроек установки.");
        return log;
    }
    internal static void CommitPost(string root, IEnumerable<FileChange> source)
    {
        FileChange[] changes = source.Where(c => !FileTransaction.Equal(
            c.Before, c.After)).ToArray();
        // An empty or all-unchanged batch writes no journal at all.
        if (changes.Length == 0) return;
        SettingsStore.EnsureIdle();
        // An earlier interrupted batch is rolled back first, so a new batch never starts on top of
        // half-applied fixes.
        RecoverPost(root);
        DistributionSetupLog log = new DistributionSetupLog();
        log.State = "applying";
        log.Files = changes.Select(c => new DistributionSetupEntry { Path = c.Path,
            Before = c.Before == null ? null : Convert.ToBase64String(c.Before),
            After = c.After == null ? null : Convert.ToBase64String(c.After) }).ToArray();
        if (log.Files.Length > 10000 || log.Files.Select(e => e.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != log.Files.Length)
            throw new IOException("Неверный список дополнительных исправлений.");
        FileChange[] pending = Pending(log.Files);
        foreach (DistributionSetupEntry entry in log.Files)
        {
            if (!Allowed(root, entry, null, log.Files, false, null, pending))
                throw new IOException("Недопустимое дополнительное исправление: " +
                    entry.Path);
            string target = DistributionProtocol.SafePath(root, entry.Path, true);
            if (DistributionProtocol.FileHash(target) != Hash(entry.Before))
                throw new IOException("Настройка изменилась перед исправлением: " +
                    entry.Path);
        }
        CollectionFixes.VerifyPending(root, changes, false);
        ModexCompatibility.VerifyPending(root, changes);
        string directory = PostDirectory(root);
        Directory.CreateDirectory(directory);
        // A timestamp plus a random GUID keeps each batch's journal name unique and keeps the
        // files in time order.
        string file = DistributionProtocol.SafePath(root, PostRelative(root) + "/" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" +
            Guid.NewGuid().ToString("N") + ".json", true);
        Save(file, log);
        try
        {
            // The verifications run again after the journal is saved, so a state change between
            // the first check and the save is still caught before writing.
            CollectionFixes.VerifyPending(root, changes, false);
            ModexCompatibility.VerifyPending(root, changes);
            foreach (DistributionSetupEntry entry in log.Files)
            {
                SettingsStore.EnsureIdle();
                string target = DistributionProtocol.SafePath(root, entry.Path, true);
                if (DistributionProtocol.FileHash(target) != Hash(entry.Before, file))
                    throw new IOException("Настройка изменилась во время исправления: " +
                        entry.Path);
                FileTransaction.Write(target, Bytes(entry.After, file));
                if (DistributionProtocol.FileHash(target) != Hash(entry.After, file))
                    throw new IOException("Не удалось проверить исправленную настройку: " +
                        entry.Path);
            }
            log.State = "complete";
            Save(file, log);
        }
        catch
        {
            // Дополнительное исправление имеет собственный открытый журнал.
            // Неполная запись относится только к уже открытому профилю,
            // поэтому нельзя отбирать установку и переносимые настройки.
            RestoreFile(root, file);
            // The batch's own journal is rolled back and the original exception is rethrown. If
            // the rollback itself throws, that error replaces the original one.
            throw;
        }
    }
    static void RestoreFile(string root, string file)
    {
        // A missing journal means there is nothing to undo, and a "rolled-back" one has already
        // been undone, so repeated calls are harmless.
        if (!File.Exists(file)) return;
        DistributionSetupLog log = ReadLog(file);
        if (log.State == "rolled-back") return;
        FileChange[] pending = Pending(log.Files, file);
        OfficialProfileUpdate.Validate(root, log.OfficialUpdate, pending, false, file);
        foreach (DistributionSetupEntry entry in log.Files)
        {
            // Blob references are accepted only for snapshot paths, so a journal cannot point an
            // ordinary file at blob content.
            if (!GraphicsProfileSync.IsSnapshotPath(entry.Path) &&
                ((entry.Before ?? "").StartsWith(Blob, StringComparison.Ordinal) ||
                (entry.After ?? "").StartsWith(Blob, StringComparison.Ordinal)))
                throw new IOException("Ссылка на графическую копию используется " +
                    "для постороннего файла.");
            // The policy checks run with restoring set to true, and the journal path is given so
            // blob references can be resolved.
            if (!Allowed(root, entry, log.OfficialUpdate, log.Files, true, file, pending))
                throw new IOException("Недопустимый путь восстановления настройки.");
            string target = DistributionProtocol.SafePath(root, entry.Path, true);
            string current = DistributionProtocol.FileHash(target);
            // All entries are checked before anything is written. One file that matches neither
            // side stops the whole rollback with every file untouched.
            if (current != Hash(entry.Before, file) && current != Hash(entry.After, file))
                throw new IOException("После установки настройка была изменена: " +
                    entry.Path + ". Автоматический откат остановлен, чтобы сохранить " +
                    "изменения.");
        }
        // Entries are undone in reverse. If A then B were written, B is reverted first.
        foreach (DistributionSetupEntry entry in log.Files.Reverse())
        {
            SettingsStore.EnsureIdle();
            string target = DistributionProtocol.SafePath(root, entry.Path, true);
            string current = DistributionProtocol.FileHash(target);
            // Entries that already hold their before-content are skipped, so a rollback that
            // stopped partway can be run again.
            if (current == Hash(entry.Before, file)) continue;
            if (current != Hash(entry.After, file))
                throw new IOException("Настройка изменилась перед восстановлением: " +
                    entry.Path + ". Автоматический откат остановлен, чтобы сохранить " +
                    "изменения.");
            // A null Before means the file did not exist, so undoing the change deletes it.
            if (entry.Before == null) File.Delete(target);
            else FileTransaction.Write(target, Bytes(entry.Before, file));
        }
        // The state is saved only after every entry is restored. If a failure happens first, the
        // log stays "applying" and can be retried.
        log.State = "rolled-back";
        Save(file, log);
    }
}
