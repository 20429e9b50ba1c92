/*
 * Guards one mod-manager profile's three list files (modlist.txt, plugins.txt, loadorder.txt)
 * against resets and restores a saved working copy. Capture reads the files into a Snapshot of
 * Base64 data plus per-file hashes, and Parse turns a Snapshot into line lists that Problem uses
 * to spot a reset. CheckpointLocked saves a valid snapshot as last-good.json, and CheckLocked
 * refuses to continue when the current lists look reset. Restore goes through DescribeLocked and
 * then RestoreLocked, which writes a recovery-pending.json journal before touching the profile so
 * an interrupted restore can be resumed. All state files live under the State folder, and each
 * event is appended to a size-capped JSON-lines log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class RfadProfileGuard
{
    /// <summary>
    /// State-folder prefix under the root; every stored snapshot, journal and log path is built
    /// from it.
    /// </summary>
    private const string State = ".rfad-update/profile-guard/";
    private const string Profile = "MO2/profiles/RFAD - Pelvarix pack/";
    private const string ProfileTitle = "RFAD - Pelvarix pack";
    /// <summary>
    /// The order of these names is an index contract: 0 is the mod list, 1 the plugin list and 2
    /// the load order, matching Snapshot.Data and Snapshot.Hashes.
    /// </summary>
    private static readonly string[] Names = { "modlist.txt", "plugins.txt", "loadorder.txt" };
    private static readonly StringComparer Ignore = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// A new serializer is built on each access, with a length cap of 4,000,000 characters.
    /// </summary>
    private static JavaScriptSerializer Json
    {
        get { return new JavaScriptSerializer { MaxJsonLength = 4000000 }; }
    }

    private static string Bound(string root, string relative)
    {
        return RfadInstall.Safe(root, relative);
    }

    /// <summary>
    /// Normalises a root for comparison, so "C:\Games\Pack\" becomes "C:\GAMES\PACK" and a snapshot
    /// can be matched to its folder regardless of case or a trailing separator.
    /// </summary>
    private static string Identity(string root)
    {
        return Path.GetFullPath(root).TrimEnd('\\', '/').ToUpperInvariant();
    }

    /// <summary>
    /// Returns null for an absent file rather than throwing, so a missing list is a distinct,
    /// hashable state.
    /// </summary>
    private static byte[] Read(string root, string relative)
    {
        string path = Bound(root, relative);
        CollectionLocations.NoLinks(path);
        if (!File.Exists(path)) return null;
        // Files over 2,000,000 bytes are rejected before any bytes are loaded.
        if (new FileInfo(path).Length > 2000000) throw new IOException("Список профиля RFAD слишком велик. Сохрани отчёт для автора сборки.");
        return File.ReadAllBytes(path);
    }

    private static string Hash(byte[] bytes)
    {
        // The "missing" sentinel gives an absent file a stable hash, so a file that appears or
        // disappears still counts as a change.
        return bytes == null ? "missing" : RfadCodec.Hash(bytes);
    }

    private static byte[] Bytes(Snapshot s, int i)
    {
        return s.Data[i] == null ? null : Convert.FromBase64String(s.Data[i]);
    }

    private static string Proof(Snapshot s)
    {
        return string.Join(":", s.Hashes);
    }

    /// <summary>
    /// Writes atomically: the bytes go to a unique temp file, are flushed to disk, and only then
    /// replace or become the target, so a crash never leaves a half-written list.
    /// </summary>
    private static void Write(string root, string relative, byte[] bytes)
    {
        string path = Bound(root, relative);
        CollectionLocations.NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        CollectionLocations.NoLinks(path);
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // The link check runs again just before the swap because the directory was created
            // after the first check.
            CollectionLocations.NoLinks(path);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void Store(string root, string name, object value)
    {
        Write(root, State + name, FileTransaction.Bytes(Json.Serialize(value)));
    }

    /// <summary>
    /// Returns null when the state file is absent; any parse failure becomes an IOException.
    /// </summary>
    private static T Load<T>(string root, string name) where T : class
    {
        byte[] bytes = Read(root, State + name);
        if (bytes == null) return null;
        try { return Json.Deserialize<T>(FileTransaction.Decode(bytes)); }
        catch (Exception e) { throw new IOException("Не удалось прочитать сохранённый список RFAD. Исходный профиль не изменён.", e); }
    }

    /// <summary>
    /// Each file is read twice, and a hash mismatch on the second pass means another program
    /// changed the profile mid-capture, so the capture is refused.
    /// </summary>
    internal static Snapshot Capture(string root, string reason)
    {
        Snapshot s = new Snapshot { Root = Identity(root), ProfileName = ProfileTitle, CreatedUtc = DateTime.UtcNow.ToString("o"), Reason = reason, Data = new string[3], Hashes = new string[3] };
        for (int i = 0; i < 3; i++)
        {
            byte[] bytes = Read(root, Profile + Names[i]);
            s.Data[i] = bytes == null ? null : Convert.ToBase64String(bytes);
            s.Hashes[i] = Hash(bytes);
        }
        for (int i = 0; i < 3; i++) if (Hash(Read(root, Profile + Names[i])) != s.Hashes[i]) throw new IOException("Список плагинов изменился. Закрой MO2 и повтори действие.");
        return s;
    }

    /// <summary>
    /// Checks that the snapshot belongs to this root and profile and has three entries, then
    /// re-hashes the decoded data. A Base64 decode error or a hash mismatch both surface as the
    /// same IOException.
    /// </summary>
    private static void ValidateSnapshot(string root, Snapshot s)
    {
        if (s == null || s.Format != 1 || s.Root != Identity(root) || s.ProfileName != ProfileTitle ||
            s.Data == null || s.Data.Length != 3 || s.Hashes == null || s.Hashes.Length != 3)
            throw new IOException("Сохранённый список относится к другой папке RFAD или повреждён. Профиль не изменён.");
        try
        {
            for (int i = 0; i < 3; i++) if (Hash(Bytes(s, i)) != s.Hashes[i]) throw new FormatException();
        }
        catch (Exception e) { throw new IOException("Сохранённая копия списка RFAD повреждена. Профиль не изменён.", e); }
    }

    /// <summary>
    /// Data holds each file as Base64, or null when the file was absent; Hashes holds the matching
    /// hash or "missing".
    /// </summary>
    internal sealed class Snapshot
    {
        public string Root;
        public string ProfileName;
        public string CreatedUtc;
        public string Reason;
        public string[] Data;
        public string[] Hashes;
        public int Format = 1;
    }

    private sealed class Lists
    {
        internal string[] Mods;
        internal string[] Plugins;
        internal string[] Order;
        internal HashSet<string> Active;
        internal bool Valid;
    }

    /// <summary>
    /// Splits on CR and LF, trims each line, and drops blank lines and lines starting with "#".
    /// </summary>
    private static string[] Lines(byte[] b)
    {
        return b == null ? new string[0] : FileTransaction.Decode(b).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
    }

    private static Lists Parse(Snapshot s)
    {
        string[] mods = Lines(Bytes(s, 0));
        string[] plugins = Lines(Bytes(s, 1));
        string[] order = Lines(Bytes(s, 2));
        string[] names = plugins.Select(x => x.TrimStart('*')).ToArray();
        // In plugins.txt a leading "*" marks a plugin active, so Active holds those names without
        // the star and Plugins holds every name with stars stripped.
        HashSet<string> active = new HashSet<string>(plugins.Where(x => x.StartsWith("*")).Select(x => x.Substring(1)), Ignore);
        Func<string, bool> valid = x => !x.Contains("/") && !x.Contains("\\") && !x.Contains("*") && (x.EndsWith(".esp", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".esm", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".esl", StringComparison.OrdinalIgnoreCase));
        // A snapshot is Valid when the mod list is non-empty and every mod line starts with +, -
        // or * and has a name after it. Plugin names must be non-empty, have no path separators or
        // stars and end in .esp, .esm or .esl, and the load order follows the same name rule.
        // Neither list may contain a case-insensitive duplicate, and every active plugin must
        // appear in the load order.
        bool ok = mods.Length > 0 && mods.All(x => x.Length > 1 && (x.StartsWith("+") || x.StartsWith("-") || x.StartsWith("*"))) &&
            names.Length > 0 && names.All(valid) && order.All(valid) &&
            names.Distinct(Ignore).Count() == names.Length && order.Distinct(Ignore).Count() == order.Length &&
            active.All(x => order.Contains(x, Ignore));
        return new Lists { Mods = mods, Plugins = names, Order = order, Active = active, Valid = ok };
    }

    private static Snapshot Last(string root)
    {
        Snapshot s = Load<Snapshot>(root, "last-good.json");
        if (s != null) ValidateSnapshot(root, s);
        return s;
    }

    internal sealed class Recovery
    {
        public string Token;
        public string Date;
        public string Problem;
        public int Active;
        internal Snapshot Current;
        internal Snapshot Target;
        internal Journal Pending;
    }

    internal sealed class Journal
    {
        public Snapshot Before;
        public Snapshot After;
        public string Copy;
        public int Format = 1;
    }

    private static Journal Pending(string root)
    {
        Journal j = Load<Journal>(root, "recovery-pending.json");
        if (j == null) return null;
        if (j.Format != 1 || j.Copy == null || !Regex.IsMatch(j.Copy, "^preserved/[a-f0-9]{32}\\.json$")) throw new IOException("Повреждён журнал восстановления RFAD.");
        ValidateSnapshot(root, j.Before); ValidateSnapshot(root, j.After);
        return j;
    }

    /// <summary>
    /// Returns a message describing a likely reset, or null. The tests run in order and the first
    /// match wins.
    /// </summary>
    private static string Problem(Snapshot current, Snapshot last)
    {
        Lists parsed = Parse(current);
        if (parsed.Plugins.Length >= 20 && parsed.Active.Count == 0) return "Все плагины RFAD отключены. Похоже, список профиля был сброшен.";
        if (last != null)
        {
            Lists old = Parse(last);
            if (old.Active.Count >= 20 && (!parsed.Valid || parsed.Plugins.Length == 0 || parsed.Order.Length == 0)) return "Список плагинов RFAD пуст, неполон или повреждён.";
            // For example, 60 active before and 6 now passes 6 * 10 <= 60; this also requires an
            // unchanged mod list, the same plugin set, and plugins now sorted alphabetically.
            if (old.Active.Count >= 50 && parsed.Active.Count * 10 <= old.Active.Count && parsed.Mods.SequenceEqual(old.Mods, Ignore) && new HashSet<string>(parsed.Plugins, Ignore).SetEquals(old.Plugins) &&
                parsed.Plugins.SequenceEqual(parsed.Plugins.OrderBy(x => x, Ignore), Ignore)) return "Почти все плагины RFAD отключены, а список пересоздан по алфавиту. Похоже на сброс профиля.";
        }
        return null;
    }

    /// <summary>
    /// Appends one JSON event line per call, but a repeated "observed" event with the same hash
    /// proof as observed.txt is skipped, so unchanged profiles do not flood the log.
    /// </summary>
    private static void Audit(string root, Snapshot s, string action)
    {
        string proof = Proof(s);
        byte[] observed = Read(root, ".rfad-update/profile-guard/observed.txt");
        if (action == "observed" && observed != null && FileTransaction.Decode(observed) == proof) return;
        Lists parsed = Parse(s);
        var e = new { Time = DateTime.UtcNow.ToString("o"), Action = action, Profile = ProfileTitle, Active = parsed.Active.Count, Plugins = parsed.Plugins.Length, Hashes = s.Hashes, Sorted = parsed.Plugins.Length > 1 && parsed.Plugins.SequenceEqual(parsed.Plugins.OrderBy(x => x, Ignore), Ignore) };
        string path = Bound(root, ".rfad-update/profile-guard/events.jsonl");
        CollectionLocations.NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Past 512 KiB the log is copied to events.previous.jsonl and emptied, keeping at most two
        // generations.
        if (File.Exists(path) && new FileInfo(path).Length > 524288) { Write(root, ".rfad-update/profile-guard/events.previous.jsonl", Read(root, ".rfad-update/profile-guard/events.jsonl")); Write(root, ".rfad-update/profile-guard/events.jsonl", new byte[0]); }
        using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
        {
            byte[] bytes = FileTransaction.Bytes(Json.Serialize(e) + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        Write(root, ".rfad-update/profile-guard/observed.txt", FileTransaction.Bytes(proof));
    }

    /// <summary>
    /// The caller must already hold the idle lock. An unfinished restore blocks everything else
    /// until it is completed.
    /// </summary>
    internal static void CheckLocked(string root)
    {
        if (Pending(root) != null) throw new RfadProfileResetException("Восстановление списка плагинов было прервано. Нажми «Восстановить рабочий список плагинов», чтобы продолжить.");
        Snapshot current = Capture(root, "observed");
        Audit(root, current, "observed");
        Snapshot last = Last(root);
        string problem = Problem(current, last);
        if (problem != null) throw new RfadProfileResetException(problem + (last == null ? " Рабочая копия ещё не сохранена. Передай автору сборки modlist.txt, plugins.txt и loadorder.txt из основного профиля." : " Сохранён рабочий список. Его можно восстановить отдельной кнопкой; текущие файлы сохранятся отдельно."));
    }

    internal static void BeforeOperation(string root)
    {
        root = CollectionLocations.ValidateRoot(root);
        // Skipped when the profile folder is absent or another update's pending.json exists.
        if (!Directory.Exists(Bound(root, Profile.TrimEnd('/'))) || File.Exists(Bound(root, ".rfad-update/pending.json"))) return;
        RfadProfile.WithIdleLock(root, RfadLaunch.EnsureIdle, () => { CheckLocked(root); return true; });
    }

    internal static void CheckpointLocked(string root, string reason)
    {
        // Runs the reset check first, so a profile that looks reset throws here and is never saved
        // as last-good.
        CheckLocked(root);
        Snapshot current = Capture(root, reason);
        Lists parsed = Parse(current);
        // Invalid or fully inactive lists are quietly not checkpointed, and an identical hash
        // proof means nothing is rewritten.
        if (!parsed.Valid || parsed.Active.Count == 0) return;
        Snapshot old = Last(root);
        if (old != null && Proof(old) == Proof(current)) return;
        // The previous last-good is kept as previous-good.json before it is overwritten.
        if (old != null) Store(root, "previous-good.json", old);
        Store(root, "last-good.json", current);
        Audit(root, current, reason);
    }

    internal static Recovery DescribeLocked(string root)
    {
        Snapshot current = Capture(root, "before-recovery");
        Journal p = Pending(root);
        // An interrupted restore keeps its journal's After snapshot as the target, so resuming
        // aims at the same lists.
        Snapshot target = p == null ? Last(root) : p.After;
        if (target == null) throw new IOException("Для этого профиля пока нет сохранённого рабочего списка. Ничего не изменено. Передай автору modlist.txt, plugins.txt и loadorder.txt из MO2\\profiles\\RFAD - Pelvarix pack.");
        Lists saved = Parse(target);
        if (!saved.Valid || saved.Active.Count == 0) throw new IOException("Рабочая копия списка RFAD не прошла проверку.");
        // Only plugins.txt and loadorder.txt are restored, so the mod list must match the saved
        // one in content and order.
        if (!Parse(current).Mods.SequenceEqual(saved.Mods, Ignore)) throw new IOException("После сохранения списка изменён набор или порядок модов. Автоматическое восстановление плагинов небезопасно. Передай автору файлы профиля; твои изменения сохранены.");
        // While resuming, each file must still equal either its pre-restore or its restored
        // version; anything else means it was edited by hand.
        if (p != null) for (int i = 0; i < 3; i++) if (current.Hashes[i] != p.Before.Hashes[i] && current.Hashes[i] != p.After.Hashes[i]) throw new IOException("После прерванного восстановления профиль изменён вручную. Ничего не перезаписано; передай автору отчёт.");
        // The token joins the current and target hash proofs; RestoreLocked compares it to detect
        // changes since the description was shown.
        return new Recovery { Current = current, Target = target, Pending = p, Token = Proof(current) + "/" + Proof(target), Date = target.CreatedUtc, Active = saved.Active.Count, Problem = Problem(current, target) };
    }

    internal static Recovery Describe(string root)
    {
        return RfadProfile.WithIdleLock(root, RfadLaunch.EnsureIdle, () => DescribeLocked(root));
    }

    internal static string Restore(string root, Recovery expected)
    {
        return RfadProfile.WithIdleLock(root, RfadLaunch.EnsureIdle, () => RestoreLocked(root, expected, RfadLaunch.EnsureIdle, null));
    }

    /// <summary>
    /// The idle callback is invoked before each step, and the fault callback receives each file
    /// index right after that file is written.
    /// </summary>
    internal static string RestoreLocked(string root, Recovery expected, Action idle, Action<int> fault)
    {
        if (idle != null) idle();
        Recovery current = DescribeLocked(root);
        if (expected == null || current.Token != expected.Token) throw new IOException("Профиль изменился после открытия окна. Открой восстановление заново.");
        Journal j = current.Pending;
        if (j == null)
        {
            // The pre-restore snapshot and raw copies of each existing file are stored before the
            // journal, and the journal before any profile write, so an interruption always leaves
            // a copy to resume from.
            j = new Journal { Before = current.Current, After = current.Target, Copy = "preserved/" + Guid.NewGuid().ToString("N") + ".json" };
            Store(root, j.Copy, j.Before);
            for (int i = 0; i < 3; i++) if (Bytes(j.Before, i) != null) Write(root, State + j.Copy + "-" + Names[i], Bytes(j.Before, i));
            Store(root, "recovery-pending.json", j);
        }
        // Only indices 1 and 2 are written; the mod list at index 0 is never touched.
        for (int i = 1; i < 3; i++)
        {
            if (idle != null) idle();
            Snapshot now = Capture(root, "recovery");
            // Files already written in this pass must match the target, and the rest must match
            // the state seen at the start. At i = 2, plugins.txt must equal the After hash while
            // modlist.txt and loadorder.txt must still equal their starting hashes.
            for (int k = 0; k < 3; k++) { string expectedHash = k > 0 && k < i ? j.After.Hashes[k] : current.Current.Hashes[k]; if (now.Hashes[k] != expectedHash) throw new IOException("Профиль изменён другой программой. Восстановление остановлено, копия сохранена."); }
            Write(root, Profile + Names[i], Bytes(j.After, i));
            if (fault != null) fault(i);
        }
        Snapshot done = Capture(root, "restored");
        if (done.Hashes[1] != j.After.Hashes[1] || done.Hashes[2] != j.After.Hashes[2]) throw new IOException("Не удалось подтвердить восстановление списка RFAD.");
        Audit(root, done, "restored");
        // The journal is removed only after the restored hashes are verified and audited, and the
        // returned path points to the preserved pre-restore snapshot.
        File.Delete(Bound(root, ".rfad-update/profile-guard/recovery-pending.json"));
        return Bound(root, State + j.Copy);
    }

    /// <summary>
    /// Returns the newest 30 log lines in their original order, or a single error line if the log
    /// cannot be read.
    /// </summary>
    internal static string[] Report(string root)
    {
        try
        {
            byte[] b = Read(root, ".rfad-update/profile-guard/events.jsonl");
            return Lines(b).Reverse().Take(30).Reverse().ToArray();
        }
        catch (Exception e) { return new[] { "Журнал профиля недоступен: " + e.Message }; }
    }
}
