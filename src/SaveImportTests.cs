// Release regression tests for save import.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Runs save import end to end against throwaway directory trees and throws on the first failed
/// assertion, so Run stops at that point. Each Fixture builds a game root with a selected target
/// profile, a sibling profile whose saves folder is the import source, a launcher pointer file and
/// a Documents folder. The tests call SaveImport.Scan, then Import or ImportCore, and inspect
/// counts, file contents and hash-plus-timestamp snapshots. Between Scan and Import, many cases
/// change the disk to prove that a scan goes stale. Recovery cases build a journal by hand and call
/// Recover and HasPendingRecovery.
/// </summary>
static class SaveImportTests {
  private sealed class Fixture {
    /// <summary>
    /// Root is the game root and Target is the selected profile's saves folder. Source is another
    /// profile's saves folder. Documents uses a non-ASCII folder name, so discovery is exercised on
    /// Unicode paths.
    /// </summary>
    public string Root, Documents, Target, Source;

    /// <summary>
    /// Passing null makes the three-argument constructor pick the default profile name that the
    /// discovery checks in Run expect.
    /// </summary>
    public Fixture(string parent, string name) : this(parent, name, null) { }

    public Fixture(string parent, string name, string targetName) {
      string root = Path.Combine(parent, name);
      Root = Path.Combine(root, "game");
      Documents = Path.Combine(root, "OneDrive", "Документы");
      // The default name is the profile that Run's discovery checks compare TargetProfile against.
      if (targetName == null) targetName = "Velrelix 2.2 - Personal 18+";
      // Profile creates a complete profile with local saves enabled, so the fixture's target
      // passes the usability checks that Scan applies.
      Target = SaveImportTests.Profile(Root, targetName);
      // Only the saves folder of this sibling profile is created, with no settings or list files
      // beside it.
      Source = Path.Combine(Root, "MO2", "profiles",
        "Vasyanka 2.2 Ostim 18+", "saves");
      Directory.CreateDirectory(FileTransaction.NativePath(Source));
      Directory.CreateDirectory(FileTransaction.NativePath(Documents));
      // Every fixture starts with a launcher pointer that names its target. Tests that need no
      // pointer delete this file.
      SaveImportTests.Put(Path.Combine(Root, "_CodexNotes/launcher-profile.txt"),
        targetName);
    }

    /// <summary>
    /// Scan reads the disk as it is at call time; tests that check staleness change files after
    /// this call and before Import.
    /// </summary>
    public SaveImportScan Scan() {
      return SaveImport.Scan(Root, Documents);
    }
  }

  static void Check(bool value, string message) {
    // A plain Exception is not caught by Refused, so a failed check is never mistaken for an
    // expected refusal.
    if (!value) throw new Exception(message);
  }

  static void Put(string path, string text) {
    // Parent folders are created first, so a single call can write into nested fixture paths; an
    // existing file is overwritten.
    Directory.CreateDirectory(FileTransaction.NativePath(Path.GetDirectoryName(path)));
    File.WriteAllText(FileTransaction.NativePath(path), text);
  }

  /// <summary>
  /// Only IOException and InvalidDataException, including derived types such as
  /// FileNotFoundException, count as a refusal. Any other exception escapes and fails the run. A
  /// call that returns normally yields false.
  /// </summary>
  static bool Refused(Action action) {
    try { action(); return false; }
    catch (IOException) { return true; }
    catch (InvalidDataException) { return true; }
  }

  /// <summary>
  /// Produces lowercase hex SHA-256 with no separators; BitConverter's "AB-CD" form becomes "abcd".
  /// The recovery journal items below are built with this same format.
  /// </summary>
  static string Hash(string path) {
    using (FileStream input = File.OpenRead(FileTransaction.NativePath(path)))
    using (SHA256 sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "")
        .ToLowerInvariant();
  }

  /// <summary>
  /// Maps each file under the folder, searched recursively, to "hash|ticks". Rewriting a file's
  /// content while keeping its length and timestamp still changes the value. Keys compare
  /// case-insensitively.
  /// </summary>
  static Dictionary<string, string> Snapshot(string directory) {
    return Directory.GetFiles(FileTransaction.NativePath(directory), "*",
      SearchOption.AllDirectories)
      .ToDictionary(p => p, p => Hash(p) + "|" +
        File.GetLastWriteTimeUtc(FileTransaction.NativePath(p)).Ticks,
        StringComparer.OrdinalIgnoreCase);
  }

  static bool Unchanged(string directory, Dictionary<string, string> before) {
    Dictionary<string, string> after = Snapshot(directory);
    // Equal counts plus a match for each key means no file was added, removed, rewritten or
    // re-dated between the two snapshots.
    return before.Count == after.Count && before.All(p =>
      after.ContainsKey(p.Key) && after[p.Key] == p.Value);
  }

  static string Profile(string root, string name) {
    // Calling this again for an existing profile rewrites its four files with the same text.
    string p = Path.Combine(root, "MO2", "profiles", name);
    Directory.CreateDirectory(FileTransaction.NativePath(Path.Combine(p, "saves")));
    // Tests make a profile unusable by deleting one of these files or by turning LocalSaves off;
    // Scan then refuses.
    foreach (string file in new[] { "settings.ini", "modlist.txt", "plugins.txt",
      "loadorder.txt" })
      Put(Path.Combine(p, file), file == "settings.ini"
        ? "[General]\nLocalSaves=true\n" : "unchanged");
    return Path.Combine(p, "saves");
  }

  static void SelectMo2(string root, string name) {
    // Replaces any previous organizer ini with a minimal [General] section carrying only the
    // selection.
    Put(Path.Combine(root, "MO2", "ModOrganizer.ini"),
      OrganizerLaunchConfig.SelectProfile("[General]\n", name));
  }

  static void Pair(string directory, string name, string ess, string skse) {
    Put(Path.Combine(directory, name + ".ess"), ess);
    // A null cosave makes a standalone save with no .skse beside it.
    if (skse != null) Put(Path.Combine(directory, name + ".skse"), skse);
  }

  static SaveImportEntry[] Entries(SaveImportScan scan) {
    // Flattens every source's saves into one array, meaning "import everything the scan found".
    return scan.Sources.SelectMany(s => s.Saves).ToArray();
  }

  // Profile detection and import targeting are deliberately headerless:
  // no metadata is needed for save transfer.
  static void ProfileSelectionTests(string area) {
    // A single counter is shared by all loops below, so fixture folder names never repeat inside
    // the area.
    int i = 0;
    // The selected names cover a single plain word, a name with spaces, and a name with non-ASCII
    // letters, parentheses, a comma and a number sign.
    foreach (string selected in new[] { "WELBELIO", "Plain MO2 copy",
      "Переименованный герой (маг), №1" }) {
      // Passing the name as targetName makes the launcher pointer agree with the organizer
      // selection in this loop.
      Fixture f = new Fixture(area, "named-profile-" + (i++), selected);
      SelectMo2(f.Root, selected);
      // The contents are not real save data, which checks that discovery and copying treat both
      // files as opaque bytes.
      Pair(f.Source, "Opaque", "not an ESS header", "opaque SKSE");
      // Both snapshots are taken before Scan, so the later Unchanged calls prove that discovery
      // and import wrote nothing outside the target.
      Dictionary<string, string> beforeRoot = Snapshot(f.Root);
      Dictionary<string, string> beforeSaves = Snapshot(f.Source);
      SaveImportScan scan = f.Scan();
      Check(scan.TargetProfile == selected && scan.TargetLabel == selected,
        "Official, plain-copy and Unicode profiles must work without a launcher marker");
      // TargetState is keyed by a root-relative path with forward slashes. Pinning the ini here is
      // what lets Import detect a later ini change, as the mo2-changed cases check.
      Check(scan.TargetState.ContainsKey("MO2/ModOrganizer.ini") &&
        !File.Exists(FileTransaction.NativePath(Path.Combine(
          Path.GetDirectoryName(f.Target), "ixlezo-profile.json"))),
        "MO2 selection must be pinned without creating profile metadata");
      Check(Unchanged(f.Root, beforeRoot),
        "Profile discovery must not rewrite selectors, lists or opaque save files");
      // The empty action is the pre-write check; the busy case in Run shows that an exception from
      // it blocks every write.
      SaveImportResult imported = SaveImport.Import(f.Root, scan, Entries(scan),
        () => {});
      // Copied counts pairs, so one .ess plus its .skse gives 1.
      Check(imported.Copied == 1 && File.ReadAllText(FileTransaction.NativePath(
        Path.Combine(f.Target, "Opaque.ess"))) == "not an ESS header" &&
        File.ReadAllText(FileTransaction.NativePath(
        Path.Combine(f.Target, "Opaque.skse"))) == "opaque SKSE",
        "Import into ordinary selected profile failed");
      // The source snapshot includes timestamps, so the copy must leave both source bytes and
      // dates untouched.
      Check(Unchanged(f.Source, beforeSaves),
        "Import changed source ESS/SKSE bytes or dates");
    }

    // A legacy pointer is ignored in favor of the explicit MO2 selection.
    // When MO2 has no selector, the pointer serves the same role.
    foreach (string staleSelection in new[] { "Velrelix 2.2 - Personal 18+",
      "Missing old profile" }) {
      // Across the two passes, the stale pointer names either a real, older profile or a profile
      // that does not exist; the organizer selection must win in both.
      Fixture f = new Fixture(area, "mo2-precedence-" + (i++), "WELBELIO");
      // This older profile holds a save and is snapshotted, to prove that import neither reads
      // from nor writes to it as a target.
      string oldSaves = Profile(f.Root, "Velrelix 2.2 - Personal 18+");
      Pair(oldSaves, "Existing", "keep old hero", null);
      Put(Path.Combine(f.Root, "_CodexNotes/launcher-profile.txt"), staleSelection);
      SelectMo2(f.Root, "WELBELIO");
      Pair(f.Source, "Incoming", "ess", "co");
      Dictionary<string, string> before = Snapshot(oldSaves);
      Dictionary<string, string> beforeSelectors = Snapshot(f.Root);
      SaveImportScan scan = f.Scan();
      Check(scan.TargetProfile == "WELBELIO" &&
        Unchanged(f.Root, beforeSelectors), "Explicit MO2 selection must override an existing or stale launcher pointer without rewriting it");
      // Only the source whose folder is f.Source is imported. Single also asserts that exactly one
      // scanned source has that folder.
      SaveImportResult imported = SaveImport.Import(f.Root, scan, scan.Sources.Single(
        s => s.Directory == f.Source).Saves, () => {});
      // The pointer file must still hold the stale text, so a successful import does not rewrite
      // it.
      Check(imported.Copied == 1 && Unchanged(oldSaves, before) &&
        File.ReadAllText(FileTransaction.NativePath(Path.Combine(f.Root,
        "_CodexNotes/launcher-profile.txt"))) == staleSelection, "Import touched the previous profile or synchronized the pointer");
    }
    {
      // The pointer is deleted and SelectMo2 is never called, so neither selector exists and
      // discovery must find the profile by itself.
      Fixture f = new Fixture(area, "no-selectors", "WELBELIO");
      File.Delete(FileTransaction.NativePath(Path.Combine(f.Root,
        "_CodexNotes/launcher-profile.txt")));
      Pair(f.Source, "Incoming", "ess", "co");
      Dictionary<string, string> before = Snapshot(f.Root);
      SaveImportScan scan = f.Scan();
      Check(scan.TargetProfile == "WELBELIO" && Unchanged(f.Root, before),
        "Headerless fallback must discover an ordinary usable profile when both selectors are absent");
      // The result is not checked here; only the absence of both selector files afterwards
      // matters.
      SaveImport.Import(f.Root, scan, Entries(scan), () => {});
      Check(!File.Exists(FileTransaction.NativePath(Path.Combine(f.Root,
        "_CodexNotes/launcher-profile.txt"))) && !File.Exists(
        FileTransaction.NativePath(Path.Combine(f.Root, "MO2",
        "ModOrganizer.ini"))), "Import must not create absent selectors");
    }
    // An explicit selector is a contract, not a hint. Malformed, missing, unsafe
    // or smuggled selectors abort before directory creation and leave the disk byte-for-byte
    // unchanged. No selector is not an error: the profile discovery above
    // covers that situation.
    foreach (string ini in new[] { "[General]\nselected_profile=@ByteArray(Missing profile)\n",
      "[General]\nselected_profile=@Variant(broken)\n",
      "[General]\nselected_profile=@ByteArray(broken\n",
      "[General]\nselected_profile=@ByteArray(\\xff)\n",
      "[General]\nselected_profile=@ByteArray(../outside)\n",
      "[General]\nselected_profile=@ByteArray(WELBELIO.)\n",
      "[General]\nselected_profile=@ByteArray(WELBELIO)\nselected_profile=@ByteArray(WELBELIO)\n",
      "[General]\nselected_profile=@ByteArray(WELBELIO)\n[General]\nselected_profile=@ByteArray(WELBELIO)\n" }) {
      // The eight inis cover a missing profile, a wrong value form, an unterminated value, a
      // backslash escape, parent traversal, a trailing dot, a duplicated key and a duplicated
      // section. On Windows a trailing dot is stripped from names, so "WELBELIO." could otherwise
      // reach the real folder.
      Fixture f = new Fixture(area, "invalid-mo2-" + i++, "WELBELIO");
      Pair(f.Source, "Incoming", "ess", "co");
      Put(Path.Combine(f.Root, "MO2", "ModOrganizer.ini"), ini);
      // The snapshot is taken after the bad ini is written, so Unchanged shows that the failed
      // scan wrote nothing at all.
      Dictionary<string, string> before = Snapshot(f.Root);
      Check(Refused(() => f.Scan()) && Unchanged(f.Root, before), "An explicit missing, malformed, duplicate or traversing MO2 selector must fail without fallback or writes");
    }
    foreach (string pointer in new[] { "Missing profile", "../outside", "" }) {
      // No organizer ini is written here, so the pointer file is the only explicit selector Scan
      // can see.
      Fixture f = new Fixture(area, "invalid-pointer-" + i++, "WELBELIO");
      Put(Path.Combine(f.Root, "_CodexNotes/launcher-profile.txt"), pointer);
      Dictionary<string, string> before = Snapshot(f.Root);
      Check(Refused(() => f.Scan()) && Unchanged(f.Root, before),
        "An explicit invalid launcher pointer must fail when MO2 has no selection");
    }
    {
      // An unrelated ordinary selected profile must not be replaced by a
      // heuristic just because a different profile has usable saves.
      Fixture f = new Fixture(area, "unusable-selected", "Plain MO2 copy");
      // A complete, usable second profile exists, which gives Scan a tempting fallback that it
      // must not take.
      Profile(f.Root, "Velrelix 2.2 - Personal 18+");
      // Deleting plugins.txt from the selected profile makes it unusable while it stays selected.
      File.Delete(FileTransaction.NativePath(Path.Combine(
        Path.GetDirectoryName(f.Target), "plugins.txt")));
      SelectMo2(f.Root, "Plain MO2 copy");
      Dictionary<string, string> before = Snapshot(f.Root);
      Check(Refused(() => f.Scan()) && Unchanged(f.Root, before),
        "An unusable ordinary selected profile must not fall back to a different hero");
    }
    // Precision matters: unrelated ini churn must not invalidate the pinned
    // selection, while changing it must discard the scan before any write.
    foreach (bool switchSelection in new[] { true, false }) {
      Fixture f = new Fixture(area, "mo2-changed-" + i++, "WELBELIO");
      // "Another hero" exists and is usable, so a refusal cannot come from a missing target.
      string current = Profile(f.Root, "Another hero");
      SelectMo2(f.Root, "WELBELIO");
      Pair(f.Source, "Incoming", "ess", "co");
      Dictionary<string, string> source = Snapshot(f.Source);
      SaveImportScan scan = f.Scan();
      if (switchSelection) SelectMo2(f.Root, "Another hero");
      else File.AppendAllText(FileTransaction.NativePath(Path.Combine(
        f.Root, "MO2", "ModOrganizer.ini")), "unrelatedSetting=changed\n");
      Dictionary<string, string> beforeChanged = Snapshot(f.Root);
      Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan), () => {}))
        && Unchanged(f.Root, beforeChanged), "A changed MO2 selection or changed selector snapshot must abort before any import writes");
      // Neither the pinned target nor the newly selected profile may receive files, and the source
      // must keep its bytes and dates.
      Check(Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0
        && Directory.GetFiles(FileTransaction.NativePath(current)).Length == 0
        && Unchanged(f.Source, source), "MO2 change altered destination or source saves");
    }
    {
      // The scan runs with only the pointer present; an organizer ini that appears afterwards,
      // even one naming the same profile, must make Import refuse.
      Fixture f = new Fixture(area, "mo2-created-after-scan", "WELBELIO");
      Pair(f.Source, "Incoming", "ess", "co");
      SaveImportScan scan = f.Scan();
      SelectMo2(f.Root, "WELBELIO");
      Dictionary<string, string> before = Snapshot(f.Root);
      Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan), () => {}))
        && Unchanged(f.Root, before), "A newly created MO2 selector must invalidate the scan even when its target is unchanged");
    }
  }

  // A deep area plus a long opaque save pair pushes the journal beyond the
  // classic Windows path limit.
  static void LongPaths(string fixture) {
    // One 120-character path segment, a 70-character profile name and a 145-character save name
    // ("Save_" plus 140) push the renamed pair's journal path past 260 characters.
    string area = Path.Combine(fixture, "long-path-regression", new string('d', 120));
    string profile = new string('p', 70);
    Fixture f = new Fixture(area, "opaque-pair", profile);
    SelectMo2(f.Root, profile);
    string name = "Save_" + new string('n', 140);
    Pair(f.Source, name, "long opaque ESS", "long opaque SKSE");
    // The target already holds a same-named pair with different bytes, so the import must rename
    // it and the name grows further with the "_import_" marker.
    Pair(f.Target, name, "existing ESS", "existing SKSE");
    Dictionary<string, string> source = Snapshot(f.Source);
    SaveImportScan scan = f.Scan();
    // No warnings means that the long source was listed, not skipped with a warning.
    Check(Entries(scan).Length == 1 && scan.Warnings.Length == 0,
      "Long source must be discovered without silently dropping saves");
    SaveImportResult result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    // JournalPath is combined with Root here, so it is treated as relative to the game root.
    Check(Path.Combine(f.Root, result.JournalPath).Length > 260,
      "Long-path regression did not cross the Windows journal boundary");
    Check(result.Copied == 1 && result.Renamed == 1 && Unchanged(f.Source, source),
      "Long ESS/SKSE collision import changed source or failed");
    string[] files = Directory.GetFiles(FileTransaction.NativePath(f.Target));
    // Four files means the original pair plus the renamed pair, and both renamed members carry
    // "_import_".
    Check(files.Length == 4 && files.Count(x =>
      Path.GetFileName(x).Contains("_import_")) == 2, "Long renamed pair is incomplete");
    // A fresh scan must recognise the renamed copy as already imported, so it is skipped and no
    // journal is left pending.
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 0 && result.Skipped == 1 && !SaveImport.HasPendingRecovery(f.Root),
      "Long repeated import is not idempotent");

    f = new Fixture(area, "interrupt", profile);
    SelectMo2(f.Root, profile);
    Pair(f.Source, name, "long ESS", "long SKSE");
    scan = f.Scan();
    // The last ImportCore argument is a hook called with a counter. Throwing at 1 here interrupts
    // the single pair after some writes, so rollback has to undo a partial pair.
    Check(Refused(() => SaveImport.ImportCore(f.Root, scan, Entries(scan), () => {}, c => {
      if (c == 1) throw new IOException("long partial pair"); })),
      "Long partial failure did not fire");
    Check(Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0
      && !SaveImport.HasPendingRecovery(f.Root), "Long partial pair did not roll back");
    // Reusing the old scan only works if rollback left the target and source exactly as the scan
    // recorded them.
    Check(SaveImport.Import(f.Root, scan, Entries(scan), () => {}).Copied == 1,
      "Long retry after exact rollback failed");
  }

  public static void Run(string fixture) {
    LongPaths(fixture);
    // A fresh GUID-named area keeps each run apart from folders left by earlier runs.
    string area = Path.Combine(fixture,
      "save-import-tests-" + Guid.NewGuid().ToString("N"));
    ProfileSelectionTests(area);
    Fixture f = new Fixture(area, "discovery");
    Pair(f.Source, "Save1", "ess-one", "skse-one");
    Pair(f.Source, "Save2", "ess-two", null);
    // A .skse with no matching .ess is not a save and must not become an entry.
    Put(Path.Combine(f.Source, "orphan.skse"), "not a save");
    // The target profile's own saves are not a source; "Current" must not appear in the scan.
    Pair(f.Target, "Current", "already here", null);
    string docs = Path.Combine(f.Documents, "My Games",
      "Skyrim Special Edition", "Saves");
    Pair(docs, "DocumentsSave", "redirected docs save", "redirected cosave");
    // A nested folder under a saves folder and another game's folder under Documents must both be
    // ignored.
    Pair(Path.Combine(f.Source, "backup"), "Nested", "must not scan", null);
    Pair(Path.Combine(f.Documents, "Other Game", "Saves"), "Other", "must not scan", null);

    SaveImportScan scan = f.Scan();
    // Two sources (the sibling profile and Documents) and three entries: Save1, Save2 and
    // DocumentsSave.
    Check(scan.Sources.Length == 2 && Entries(scan).Length == 3,
      "Discovery must use only other immediate profile saves and redirected Documents");
    // Save1 and DocumentsSave have cosaves; Save2 is standalone, so the count is 2.
    Check(Entries(scan).Count(e => e.HasCosave) == 2,
      "ESS/SKSE pairing or standalone ESS discovery failed");
    Check(scan.Sources.Any(s => s.Directory == docs) &&
      scan.TargetProfile == "Velrelix 2.2 - Personal 18+", "Redirected Documents/current profile incorrect");
    // Timestamps are recorded by file name before import, so each copy can be checked for its
    // original write time.
    Dictionary<string, DateTime> dates = Entries(scan)
      .ToDictionary(e => e.FileName, e => e.LastWriteUtc);
    SaveImportResult result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    // Three pairs are copied; no name collides, so nothing is skipped or renamed.
    Check(result.Copied == 3 && result.Skipped == 0 && result.Renamed == 0,
      "Basic copy count must use save pairs");
    Check(File.ReadAllText(FileTransaction.NativePath(Path.Combine(f.Target, "Save1.ess"))) == "ess-one"
      && File.ReadAllText(FileTransaction.NativePath(Path.Combine(f.Target, "Save1.skse"))) == "skse-one",
      "Pair was not copied coherently");
    Check(!File.Exists(FileTransaction.NativePath(Path.Combine(f.Target, "Save2.skse"))), "Standalone save acquired spurious SKSE data");
    // Both source .ess files and the cosave are still there, so import copies and does not move.
    Check(Directory.GetFiles(FileTransaction.NativePath(f.Source), "*.ess").Length == 2 && File.ReadAllText(
      FileTransaction.NativePath(Path.Combine(f.Source, "Save1.skse"))) == "skse-one", "Source saves changed");
      Check(dates.All(p => File.GetLastWriteTimeUtc(FileTransaction.NativePath(Path.Combine(f.Target, p.Key))) == p.Value),
      "Save dates were not retained");

    // Every target file now matches its source, so a repeated import skips all three.
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 0 && result.Skipped == 3, "Repeated import was not idempotent");

    // Different complete pairs share a basename; both are present together.
    f = new Fixture(area, "collision");
    Pair(f.Source, "Save1", "incoming", "incoming co");
    // The target has a pair with the same base name but different bytes, so the incoming pair must
    // land under a new name.
    Pair(f.Target, "Save1", "existing", "existing co");
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 1 && result.Renamed == 1 && File.ReadAllText(FileTransaction.NativePath(
      Path.Combine(f.Target, "Save1.ess"))) == "existing", "Collision overwrote existing save");
    // Single asserts that exactly one renamed .ess exists.
    string renamedEssPath = Directory.GetFiles(FileTransaction.NativePath(f.Target), "*_import_*.ess").Single();
    // The renamed .skse must share the renamed .ess base name, so the pair stays linked.
    Check(File.ReadAllText(FileTransaction.NativePath(Path.ChangeExtension(renamedEssPath, ".skse")))
      == "incoming co", "Renamed pair names diverged");
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    // Re-importing must detect the renamed copy and skip it, leaving exactly two .ess files.
    Check(result.Skipped == 1 &&
      Directory.GetFiles(FileTransaction.NativePath(f.Target), "*.ess").Length == 2,
      "Renamed import was not idempotent");

    // ESS bytes were identical, but every SKSE value above had a different
    // provenance. None of those cases is a trusted duplicate.
    f = new Fixture(area, "divergent-cosave");
    Pair(f.Source, "Save1", "same ess", "incoming co");
    // Identical .ess bytes with a different cosave still count as a different save, so the pair is
    // renamed rather than skipped.
    Pair(f.Target, "Save1", "same ess", "different co");
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 1 && result.Renamed == 1 && result.Skipped == 0,
      "Same ESS with different SKSE must never silently deduplicate");
    f = new Fixture(area, "absent-cosave");
    Pair(f.Source, "Save1", "same ess", null);
    // An incoming save without a cosave differs from an existing one that has a cosave; the
    // renamed copy must not gain a .skse.
    Pair(f.Target, "Save1", "same ess", "existing co");
    scan = f.Scan();
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 1 && result.Renamed == 1
      && !File.Exists(FileTransaction.NativePath(Path.ChangeExtension(
      Directory.GetFiles(FileTransaction.NativePath(f.Target), "*_import_*.ess").Single(), ".skse"))),
      "Absent vs existing SKSE must remain distinct");

    // Old pair member, new member, modified source, added pair member,
    // profile change and two modified members each independently abort before
    // a single byte lands in the live folder.
    f = new Fixture(area, "source-changed");
    // Save1 is rewritten with bytes of the same length and its old timestamp is restored, so only
    // the content hash can reveal the change. Save2 is unchanged but must not be written either.
    Pair(f.Source, "Save1", "AAAA", "co"); Pair(f.Source, "Save2", "stable", "stable co"); scan = f.Scan();
    DateTime oldDate = File.GetLastWriteTimeUtc(FileTransaction.NativePath(Path.Combine(
      f.Source, "Save1.ess")));
    Put(Path.Combine(f.Source, "Save1.ess"), "BBBB");
    File.SetLastWriteTimeUtc(FileTransaction.NativePath(Path.Combine(
      f.Source, "Save1.ess")), oldDate);
    Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan), () => {}))
      && Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0, "Changed source with same timestamp/length must abort entire batch");
    f = new Fixture(area, "cosave-appeared");
    // A cosave that appears after the scan changes the pair, so the whole batch must be refused.
    Pair(f.Source, "Save1", "ess", null); scan = f.Scan(); Put(Path.Combine(f.Source, "Save1.skse"), "new co");
    Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan), () => {}))
      && Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0, "New cosave after scan must require rescan");
    f = new Fixture(area, "profile-changed");
    Pair(f.Source, "Save1", "ess", "co"); scan = f.Scan();
    // Rewriting one of the target profile's list files after the scan must abort the copy.
    Put(Path.Combine(Path.GetDirectoryName(f.Target), "plugins.txt"), "changed");
    Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan), () => {}))
      && Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0, "Profile change must abort copy");
    f = new Fixture(area, "busy");
    Pair(f.Source, "Save1", "ess", "co"); scan = f.Scan();
    // The pre-write hook throws, which stands for the game running; nothing may land in the
    // target.
    Check(Refused(() => SaveImport.Import(f.Root, scan, Entries(scan),
      () => { throw new IOException("busy"); }))
      && Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0, "Busy game must block writes");
    // An entry that Scan never produced, carrying only a file name, must not be accepted.
    Check(Refused(() => SaveImport.Import(f.Root, scan, new[] {
      new SaveImportEntry { FileName = "outside.ess" } }, () => {})),
      "Foreign selection must not permit arbitrary file import");
    // The scan's own entry is given a traversing file name; Import must refuse rather than write
    // outside the target saves folder.
    SaveImportEntry edited = Entries(scan).Single(); edited.FileName = "../outside.ess";
    Check(Refused(() => SaveImport.Import(f.Root, scan, new[] { edited }, () => {}))
      && Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0,
      "Edited display filename must not escape destination saves");
    // Turning local saves off for the target makes the next Scan refuse instead of enabling the
    // setting.
    Put(Path.Combine(Path.GetDirectoryName(f.Target), "settings.ini"),
      "[General]\nLocalSaves=false\n");
    Check(Refused(() => f.Scan()), "Non-local save target must not be silently enabled");

    // Interrupt the second pair after the first member landed. The complete
    // journal must roll back both members and remain ready for retry.
    f = new Fixture(area, "interrupted-pair");
    // Two pairs give the interruption hook a second pair to interrupt.
    Pair(f.Source, "Save1", "ess", "co"); Pair(f.Source, "Save2", "other ess", "other co");
    scan = f.Scan();
    Check(Refused(() => SaveImport.ImportCore(f.Root, scan, Entries(scan), () => {}, c => {
      if (c == 1) throw new IOException("injected interruption"); })),
      "Interruption injection failed");
    // After rollback the target is empty and both source saves remain.
    Check(Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0
      && Directory.GetFiles(FileTransaction.NativePath(f.Source), "*.ess").Length == 2,
      "Interrupted batch must roll back the half pair and retain sources");
    // The same scan is reused for the retry, and both pairs copy.
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 2, "Retry after interruption must succeed");
    f = new Fixture(area, "late-collision");
    Pair(f.Source, "Save1", "ess", "co"); scan = f.Scan();
    Check(Refused(() => SaveImport.ImportCore(f.Root, scan, Entries(scan), () => {}, c => {
      // The hook writes an external Save1.skse mid-import. Rollback must remove only the .ess it
      // wrote and keep the foreign file.
      if (c == 1) Put(Path.Combine(f.Target, "Save1.skse"), "external");
    })), "Late pair collision must abort");
    Check(!File.Exists(FileTransaction.NativePath(Path.Combine(f.Target,
      "Save1.ess"))) && File.ReadAllText(FileTransaction.NativePath(
      Path.Combine(f.Target, "Save1.skse"))) == "external", "Rollback must preserve externally created collision file");

    // Fixture uses an absolute journal path; isolate its recovery case in a new
    // profile so it cannot share any ready markers with the previous journal.
    f = new Fixture(area, "recovery");
    // The journal built below models a power loss: Save1.ess has landed in the target, while
    // Save1.skse has a ready copy but has not yet been placed.
    Pair(f.Source, "Save1", "original ess", "original co");
    Guid journalId = Guid.NewGuid();
    string id = journalId.ToString("N");
    string jdir = Path.Combine(f.Root, "_CodexNotes", "save-import", id);
    Directory.CreateDirectory(FileTransaction.NativePath(jdir));
    // The backups hold the expected bytes of each member; only item 1 has a ready marker, and the
    // target holds the landed .ess.
    Put(Path.Combine(jdir, "0.backup"), "original ess");
    Put(Path.Combine(jdir, "1.backup"), "original co");
    Put(Path.Combine(jdir, "1.ready"), "original co");
    Put(Path.Combine(f.Target, "Save1.ess"), "original ess");
    // Items use root-relative targets with forward slashes, plus the backup's hash (in this file's
    // Hash format) and byte length.
    SaveImportJournal journal = new SaveImportJournal {
      State = "Prepared", Profile = "Velrelix 2.2 - Personal 18+", Items = new[] {
      new SaveImportJournalItem { Target = "MO2/profiles/Velrelix 2.2 - Personal 18+/saves/Save1.ess",
        Backup = "0.backup", Ready = "0.ready",
        Hash = Hash(Path.Combine(jdir, "0.backup")), Bytes = new FileInfo(
          FileTransaction.NativePath(Path.Combine(jdir, "0.backup"))).Length },
      new SaveImportJournalItem { Target = "MO2/profiles/Velrelix 2.2 - Personal 18+/saves/Save1.skse",
        Backup = "1.backup", Ready = "1.ready", Hash = Hash(Path.Combine(jdir, "1.backup")), Bytes = new FileInfo(
          FileTransaction.NativePath(Path.Combine(jdir, "1.backup"))).Length }
    }};
    Put(Path.Combine(jdir, "journal.json"), FileTransaction.Json.Serialize(journal));
    // A journal still in the Prepared state must be reported as pending work.
    Check(SaveImport.HasPendingRecovery(f.Root),
      "Interrupted transaction must be discoverable before game launch");
    // Recover must remove the landed .ess, leave the target empty and keep the source untouched.
    SaveImport.Recover(f.Root, () => {});
    Check(Directory.GetFiles(FileTransaction.NativePath(f.Target)).Length == 0
      && File.ReadAllText(FileTransaction.NativePath(
      Path.Combine(f.Source, "Save1.ess"))) == "original ess", "Power-loss half-pair recovery failed");
    Check(File.ReadAllText(FileTransaction.NativePath(
      Path.Combine(jdir, "journal.json"))).Contains("RolledBack"),
      "Recovery must persist completion state");
    Check(!SaveImport.HasPendingRecovery(f.Root),
      "Completed recovery still reports pending work");
    // Running Recover again on a rolled-back journal is expected to finish without throwing.
    SaveImport.Recover(f.Root, () => {});
    scan = f.Scan();
    // With the journal resolved, a fresh scan imports the pair normally.
    result = SaveImport.Import(f.Root, scan, Entries(scan), () => {});
    Check(result.Copied == 1, "Recovery retry failed");

    // Journal-first commit: a missing or mismatched ready marker cannot
    // proceed and a changed backup is rejected before rollback moves a file.
    journal.State = "Prepared";
    Put(Path.Combine(jdir, "journal.json"), FileTransaction.Json.Serialize(journal));
    // Removing the ready marker and changing the landed .ess makes both members disagree with the
    // journal.
    File.Delete(FileTransaction.NativePath(Path.Combine(jdir, "1.ready")));
    Put(Path.Combine(f.Target, "Save1.ess"), "external change");
    // Recover must refuse without touching the externally changed .ess.
    Check(Refused(() => SaveImport.Recover(f.Root, () => {}))
      && File.ReadAllText(FileTransaction.NativePath(Path.Combine(
        f.Target, "Save1.ess"))) == "external change", "Recovery deleted externally modified save");
    // The .skse from the retry import must survive too, so the check runs before any member is
    // removed.
    Check(File.Exists(FileTransaction.NativePath(Path.Combine(f.Target,
      "Save1.skse"))) && File.ReadAllText(FileTransaction.NativePath(Path.Combine(
      f.Target, "Save1.skse"))) == "original co",
      "Recovery deleted a pair member before discovering a later conflict");
  }
}
