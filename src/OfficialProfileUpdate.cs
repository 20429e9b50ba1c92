/*
 * Keeps the three list files of managed profiles in step when the default profile lists change, in
 * three stages that share a LegacyStandardProfilePlan snapshot. Capture records the bytes of the
 * defaults and of every managed profile, and refuses to go on unless each profile still matches
 * those defaults. Plan later re-reads the defaults, rebuilds the lists of each captured profile
 * that no longer matches them, and returns the differing files as FileChange entries plus
 * evidence. Validate checks that evidence against the installed package journal and the disk, and
 * requires every journaled profile change to equal the recomputed update or an allowed change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

internal static class OfficialProfileUpdate
{
    /// <summary>
    /// Order matters: indices 0, 1 and 2 mean the same file in every byte array, Base64 array and
    /// text array, and Playthroughs.Validate takes entries 0 and 1.
    /// </summary>
    private static readonly string[] Files = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" };
    private const string Defaults = "IxleZo/Defaults/Profile/";
    private static string Prefix(string profile)
    {
        return "MO2/profiles/" + profile + "/";
    }
    private static string At(string root, string relative)
    {
        return DistributionProtocol.SafePath(root, relative, true);
    }
    /// <summary>
    /// Base64-encodes each file's bytes and keeps the order of Files, so Unpack can restore the
    /// arrays.
    /// </summary>
    private static string[] Pack(byte[][] bytes) { return bytes.Select(Convert.ToBase64String).ToArray(); }
    private static byte[][] Unpack(string[] encoded)
    {
        // The 1,400,000-character cap is checked before decoding and allows the largest accepted
        // file: 1,048,576 bytes encode to 1,398,104 Base64 characters.
        if (encoded == null || encoded.Length != 3 || encoded.Any(s => s == null || s.Length > 1400000))
            throw new IOException("Повреждено описание обновления официального профиля.");
        try
        {
            var values = encoded.Select(Convert.FromBase64String).ToArray();
            // Empty lists count as damage, so every decoded file has 1 to 1,048,576 bytes.
            if (values.Any(b => b.Length == 0 || b.Length > 1048576))
                throw new IOException("Некорректный размер списка профиля.");
            return values;
        }
        catch (FormatException exception)
        {
            throw new IOException("Повреждены данные списков профиля.", exception);
        }
    }
    private static string[] Text(byte[][] bytes)
    {
        try
        {
            // The second argument makes invalid UTF-8 throw, which becomes an IOException, instead
            // of being silently replaced.
            var encoding = new UTF8Encoding(false, true);
            return bytes.Select(encoding.GetString).ToArray();
        }
        catch (DecoderFallbackException exception)
        {
            throw new IOException("Некорректная кодировка списка профиля.", exception);
        }
    }
    /// <summary>
    /// Fills the snapshot's sources and OfficialProfiles evidence. A missing profiles folder, or no
    /// managed profiles, leaves OfficialProfiles unset, so Plan later returns no changes.
    /// </summary>
    internal static void Capture(string root, LegacyStandardProfilePlan snapshot)
    {
        string profiles = At(root, "MO2/profiles");
        if (!Directory.Exists(profiles)) return;
        // Recorded before the managed-profile check, so it is kept even when no profile qualifies.
        snapshot.Sources["_CodexNotes/managed-profile.json"] = FileTransaction.Read(At(root, "_CodexNotes/managed-profile.json"));
        var names = Directory.GetDirectories(profiles).Select(Path.GetFileName)
            .Where(n => ProfilePolicy.IsManagedConfiguration(root, n)).ToArray();
        if (names.Length == 0) return;
        if (names.Length > 2500) throw new IOException("Слишком много официальных профилей для обновления.");
        var defaults = Files.Select(f => FileTransaction.Read(At(root, Defaults + f))).ToArray();
        var targets = new List<OfficialProfileUpdateTarget>();
        foreach (string name in names)
        {
            string prefix = Prefix(name);
            var current = Files.Select(f => FileTransaction.Read(At(root, prefix + f))).ToArray();
            // One managed profile that differs from the defaults aborts the whole capture rather
            // than skipping that profile.
            if (!LegacyStandardProfile.OfficialLists(Text(defaults), Text(current)))
                throw new IOException("Профиль изменился при проверке: " + name);
            for (int i = 0; i < Files.Length; i++)
                snapshot.Sources[prefix + Files[i]] = current[i];
            targets.Add(new OfficialProfileUpdateTarget { Name = name, Before = Pack(current) });
        }
        // The defaults enter the sources only after every profile passed, so a failed capture
        // never stores them.
        for (int i = 0; i < Files.Length; i++) snapshot.Sources[Defaults + Files[i]] = defaults[i];
        snapshot.OfficialProfiles = new OfficialProfileUpdateEvidence { PreviousDefaults = Pack(defaults), Profiles = targets.ToArray() };
        snapshot.Verify(root, false);
    }
    /// <summary>
    /// Returns the file changes and sets evidence only when at least one captured profile needs an
    /// update. Otherwise evidence stays null and the list is empty.
    /// </summary>
    internal static List<FileChange> Plan(string root, LegacyStandardProfilePlan snapshot,
        out OfficialProfileUpdateEvidence evidence, bool newProfileAfterPayload = false)
    {
        evidence = null;
        var changes = new List<FileChange>();
        if (snapshot == null || snapshot.OfficialProfiles == null) return changes;
        // Checks the snapshot against the disk before anything is computed; the flag is passed
        // through to that check.
        snapshot.Verify(root, newProfileAfterPayload);
        var defaults = Files.Select(f => FileTransaction.Read(At(root, Defaults + f))).ToArray();
        string[] defaultText = Text(defaults);
        var changed = new List<OfficialProfileUpdateTarget>();
        foreach (var target in snapshot.OfficialProfiles.Profiles)
        {
            var before = Unpack(target.Before);
            string[] beforeText = Text(before);
            // A profile that still matches the current defaults needs no update and is left out of
            // the evidence.
            if (!LegacyStandardProfile.OfficialLists(defaultText, beforeText))
            {
                string[] updated = LegacyStandardProfile.UpdateOfficialLists(defaultText, beforeText);
                Playthroughs.Validate(root, updated[0], updated[1]);
                for (int i = 0; i < Files.Length; i++)
                {
                    byte[] after = FileTransaction.Bytes(updated[i]);
                    // Only files whose bytes really differ become changes, yet the target is still
                    // added to the evidence, so Validate can expect its unchanged files.
                    if (!FileTransaction.Equal(before[i], after))
                        changes.Add(new FileChange(Prefix(target.Name) + Files[i], before[i], after));
                }
                changed.Add(target);
            }
        }
        // Pairs the defaults seen at capture with the current ones; Validate needs both to
        // recompute every update.
        if (changed.Count > 0)
            evidence = new OfficialProfileUpdateEvidence { PreviousDefaults = snapshot.OfficialProfiles.PreviousDefaults,
                CurrentDefaults = Pack(defaults), Profiles = changed.ToArray() };
        return changes;
    }
    /// <summary>
    /// Matches by exact ordinal comparison against the relative path built by Prefix, so a path
    /// with different separators or case is not covered.
    /// </summary>
    internal static bool Covers(OfficialProfileUpdateEvidence evidence, string path)
    {
        return evidence != null && evidence.Profiles != null && evidence.Profiles.Any(p => p != null &&
            Files.Any(f => path == Prefix(p.Name) + f));
    }
    /// <summary>
    /// With null evidence nothing is checked. With applying true, the live disk state and the
    /// managed status of each profile are also required to match.
    /// </summary>
    internal static void Validate(string root, OfficialProfileUpdateEvidence evidence, IEnumerable<FileChange> source,
        bool applying, string setupJournal)
    {
        if (evidence == null) return;
        string[] oldDefaults = Text(Unpack(evidence.PreviousDefaults));
        var currentDefaults = Unpack(evidence.CurrentDefaults);
        string[] expectedDefaults = Text(currentDefaults);
        var changes = source.ToArray();
        // The package journal is looked up beside the setup journal, not at the setup journal path
        // itself.
        var journalFile = Path.Combine(Path.GetDirectoryName(setupJournal), "journal.json");
        if (!File.Exists(journalFile))
            throw new IOException("Для обновления списков нет журнала установленного пакета.");
        var journal = DistributionProtocol.Json.Deserialize<DistributionJournal>(
            File.ReadAllText(journalFile));
        if (journal == null || journal.Files == null)
            throw new IOException("Повреждён журнал установленного пакета.");
        var before = Unpack(evidence.PreviousDefaults);
        for (int i = 0; i < Files.Length; i++)
        {
            string previousHash = DistributionProtocol.Hash(before[i]);
            string currentHash = DistributionProtocol.Hash(currentDefaults[i]);
            var entries = journal.Files.Where(f => f != null && f.Path == Defaults + Files[i]).ToArray();
            // Each defaults file may have at most one journal entry. With none, the defaults must
            // not have changed; with one, its before and after hashes must equal the captured and
            // current defaults.
            if (entries.Length > 1 || (entries.Length == 0 && previousHash != currentHash) ||
                (entries.Length == 1 && (entries[0].Before != previousHash || entries[0].After != currentHash)))
                throw new IOException("Списки профиля не соответствуют проверенному пакету обновления.");
            // A defaults file the package does not touch must still hash to its captured value on
            // disk.
            if (entries.Length == 0 && DistributionProtocol.FileHash(At(root, Defaults + Files[i])) != previousHash)
                throw new IOException("Неизменяемые официальные списки не совпадают с журналом обновления.");
            // A journaled defaults file passes if either the live file or its copy under the
            // journal's "before" folder still has the captured hash. This covers checks both
            // before and after the package has been applied.
            if (entries.Length == 1 && DistributionProtocol.FileHash(At(root, Defaults + Files[i])) != previousHash &&
                DistributionProtocol.FileHash(Path.Combine(Path.GetDirectoryName(journalFile), "before",
                    Defaults.Replace('/', Path.DirectorySeparatorChar) + Files[i])) != previousHash)
                throw new IOException("Резервная копия официальных списков не подтверждает журнал обновления.");
        }
        // Requires 1 to 2,500 profiles, each with a valid name in one of the accepted name forms,
        // and no names that differ only in case.
        if (evidence.Profiles == null || evidence.Profiles.Length == 0 || evidence.Profiles.Length > 2500 ||
            evidence.Profiles.Any(p => p == null || !DistributionProfiles.ValidName(p.Name) ||
                (p.Name != "Velrelix 2.2 - Personal 18+" && !p.Name.StartsWith("IxleZo - ", StringComparison.Ordinal) &&
                 p.Name != "WELBELIO" && !p.Name.StartsWith("WELBELIO (", StringComparison.Ordinal))) ||
            evidence.Profiles.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != evidence.Profiles.Length)
            throw new IOException("Недопустимые профили в журнале обновления.");
        if (applying && evidence.Profiles.Any(p => !ProfilePolicy.IsManaged(root, p.Name)))
            throw new IOException("Официальный профиль изменился перед обновлением. Пользовательские профили сохранены.");
        // Before applying, the live defaults must equal the captured current defaults byte for
        // byte.
        if (applying)
            for (int i = 0; i < Files.Length; i++)
                if (!FileTransaction.Equal(currentDefaults[i], FileTransaction.Read(At(root, Defaults + Files[i]))))
                    throw new IOException("Официальные списки изменились перед переносом.");
        foreach (var target in evidence.Profiles)
        {
            var old = Unpack(target.Before);
            string[] oldText = Text(old);
            // Every profile in the evidence must have matched the old defaults when captured.
            if (!LegacyStandardProfile.OfficialLists(oldDefaults, oldText))
                throw new IOException("Журнал не подтверждает исходный официальный профиль.");
            string[] newText = LegacyStandardProfile.UpdateOfficialLists(expectedDefaults, oldText);
            var after = new string[3];
            for (int i = 0; i < Files.Length; i++)
            {
                string path = Prefix(target.Name) + Files[i];
                // At most one change per file; a file with no change is expected to keep its old
                // bytes.
                var matches = changes.Where(c => c.Path == path).ToArray();
                if (matches.Length > 1) throw new IOException("Повтор списка профиля в журнале.");
                var change = matches.SingleOrDefault();
                if (change != null && !FileTransaction.Equal(change.Before, old[i]))
                    throw new IOException("Исходный список не совпадает с журналом профиля.");
                byte[] journaled = change == null ? old[i] : change.After;
                byte[] expected = FileTransaction.Bytes(newText[i]);
                // A journaled result that differs from the recomputed update is still accepted
                // when CollectionFixes allows that profile change.
                if (!FileTransaction.Equal(expected, journaled) &&
                    !CollectionFixes.AllowedProfileChange(root, path, expected, journaled))
                    throw new IOException("Журнал содержит постороннее изменение списка профиля.");
                after[i] = Text(new[] { journaled })[0];
            }
            // Whatever content was accepted file by file must still satisfy the official lists
            // check against the new defaults as a whole.
            if (!LegacyStandardProfile.OfficialLists(expectedDefaults, after))
                throw new IOException("Журнал нарушает официальный порядок или переключатели профиля.");
            if (applying)
            {
                Playthroughs.Validate(root, after[0], after[1]);
                CollectionFixes.PlanProfile(root, target.Name, changes);
            }
        }
    }
}
