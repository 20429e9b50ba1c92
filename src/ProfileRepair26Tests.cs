/*
 * Runs regression scenarios for profile selection, install readiness, repair planning and
 * organizer launch settings, each on its own fixture game folder under one fresh root. Run calls
 * the five scenario methods in a fixed order, and each appends a PASS line to a shared log. The
 * first failing Check or Reject throws, which skips the remaining scenarios; Run records it as
 * FAIL and sets exit code 1. Put, Read and At route every relative path through
 * DistributionProtocol.SafePath. Snapshot and Unchanged compare per-file hashes to show that an
 * inspection or planning call left the tree byte-identical.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Targeted regressions for profile ownership and organizer identity.
internal static class ProfileRepair26Tests
{
    /// <summary>
    /// Hero is written as the launcher pointer by Fixture and is the selection that healthy
    /// scenarios expect Playthroughs.Current to return.
    /// </summary>
    private static readonly string Hero = "IxleZo - Official-policy-test";
    /// <summary>
    /// The trailing slash lets callers append a file name such as "modlist.txt" directly to get a
    /// path inside Hero's profile folder.
    /// </summary>
    private static readonly string Profile = "MO2/profiles/" + Hero + "/";

    /// <summary>
    /// Throws a plain Exception carrying the message; Run's catch turns it into the FAIL line, so
    /// no later scenario runs.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Passes only when the action throws IOException. A normal return fails with an "Accepted:"
    /// message, and any other exception type is not caught here, so it also ends the run.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted: " + message);
    }

    /// <summary>
    /// Every helper path goes through SafePath with the same flag, so the tests reach the fixture
    /// only by the paths the product itself resolves.
    /// </summary>
    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    private static void Put(string root, string path, string text) { FileTransaction.Write(At(root, path), FileTransaction.Bytes(text)); }
    private static string Read(string root, string path) { return File.ReadAllText(At(root, path)); }

    /// <summary>
    /// Keys are paths relative to root: the +1 drops the separator after root. Values are content
    /// hashes. Keys compare case-insensitively, so two files whose paths differ only in case would
    /// make ToDictionary throw. Empty directories are not recorded.
    /// </summary>
    private static Dictionary<string, string> Snapshot(string root)
    {
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(
            p => p.Substring(root.Length + 1), DistributionProtocol.FileHash, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equal counts, together with every earlier key being present with the same hash, rule out
    /// additions, removals and edits of files. A newly created empty directory would still pass.
    /// </summary>
    private static void Unchanged(string root, Dictionary<string, string> before)
    {
        var after = Snapshot(root); Check(before.Count == after.Count, "Read-only inspection added or removed files");
        foreach (var item in before) Check(after.ContainsKey(item.Key) && after[item.Key] == item.Value, "Read-only inspection changed " + item.Key);
    }

    /// <summary>
    /// Extends the shared policy fixture into a complete official install. It adds the game
    /// executable, points the launcher at Hero and passes ModOrganizer.ini through Ensure so it
    /// gains a valid SKSE shortcut. The two closing checks make sure that a later failure comes
    /// from the scenario's own change and not from the baseline.
    /// </summary>
    private static string Fixture(string directory, string name)
    {
        var root = AutomaticProfilePolicyTests.Fixture(directory, name, false);
        Put(root, "SkyrimSE.exe", "fixture executable");
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        Put(root, "MO2/ModOrganizer.ini", OrganizerLaunchConfig.Ensure(Read(root, "MO2/ModOrganizer.ini"), root));
        Check(LegacyStandardProfile.Official(root, Hero), "Test fixture is not an official profile");
        Check(DistributionSetup.Installed(root), "Complete official fixture was not recognized");
        return root;
    }

    /// <summary>
    /// Seven marker payloads the scenarios treat as unusable: truncated JSON, JSON that is not an
    /// object, empty text, and an object whose single string is 17000 characters long. The valid
    /// but empty "{}" is tested separately because it must stay readable.
    /// </summary>
    private static string[] BrokenMetadata()
    {
        return new[] { "unfinished JSON", "[]", "[{}]", "\"not an object\"", "null", "", "{\"customName\":\"" + new string('x', 17000) + "\"}" };
    }

    /// <summary>
    /// Adds inactive profiles with broken markers next to the healthy selected Hero, then checks
    /// that selection, listing, readiness and capture ignore them and only read files. A second
    /// part holds one inactive marker open exclusively while the same checks run.
    /// </summary>
    private static void InactiveMetadata(string directory, List<string> results)
    {
        string root = Fixture(directory, "inactive-metadata"); int counter = 0;
        foreach (var broken in BrokenMetadata())
        {
            // The post-increment numbers the profiles 0 to 6, one for each payload. The "000-"
            // prefix places these names ahead of Hero's by name order.
            string inactive = "IxleZo - 000-broken-" + counter++;
            // Copying Hero's three lists gives each broken profile otherwise complete lists, so
            // the marker alone is what differs.
            foreach (string source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) Put(root, "MO2/profiles/" + inactive + "/" + source, Read(root, Profile + source));
            Put(root, "MO2/profiles/" + inactive + "/ixlezo-profile.json", broken); Put(root, "MO2/profiles/" + inactive + "/saves/Keep.ess", "unselected ESS sentinel");
        }
        // The snapshot is taken after setup, so Unchanged measures only the inspection and capture
        // calls below.
        var before = Snapshot(root);
        Check(Playthroughs.Current(root) == Hero, "Bad inactive metadata prevented selection of a healthy hero");
        Check(Playthroughs.List(root, true).Select(p => p.Name).SequenceEqual(new[] { Hero }), "Bad inactive metadata remained selectable");
        Check(DistributionSetup.Installed(root), "Bad inactive metadata reopened installer for healthy hero");
        var captured = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(captured);
        // With a healthy selected Hero, capture must not plan a new game or a standard profile
        // migration, and it must record Hero as the profile seen at check time.
        Check(!captured.NewGame && captured.StandardProfile == null && captured.ProfileAtCheck == Hero, "Bad inactive metadata forced healthy hero migration");
        DistributionInstallation.VerifyProfile(captured); Unchanged(root, before);
        // Deleting the launcher pointer changes the tree, so a new snapshot is needed before
        // checking that selection still reaches Hero by another route.
        File.Delete(At(root, "_CodexNotes/launcher-profile.txt")); before = Snapshot(root);
        Check(Playthroughs.Current(root) == Hero, "Missing pointer selected a malformed inactive profile");
        Check(DistributionSetup.Installed(root), "Missing pointer failed despite healthy selectable profile");
        Unchanged(root, before);
        results.Add("PASS malformed, non-object, empty and oversized inactive metadata do not block Current, List, Installed or Capture; inspections preserve every file");

        string locked = "IxleZo - 000-locked";
        foreach (string source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) Put(root, "MO2/profiles/" + locked + "/" + source, Read(root, Profile + source));
        // "{\"format\":1}" is the minimal marker this file treats as valid, so this profile is
        // readable except when locked.
        Put(root, "MO2/profiles/" + locked + "/ixlezo-profile.json", "{\"format\":1}");
        // Restores the pointer deleted above, so this part starts with Hero selected explicitly
        // again.
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        before = Snapshot(root);
        // FileShare.None keeps any other open of this marker failing until the using block ends.
        // Unchanged runs after disposal, so the lock itself is never mistaken for a change.
        using (var handle = new FileStream(At(root, "MO2/profiles/" + locked + "/ixlezo-profile.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Check(Playthroughs.Current(root) == Hero && DistributionSetup.Installed(root), "Locked inactive marker blocked healthy selected profile");
            var lockedPlan = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(lockedPlan);
            Check(!lockedPlan.NewGame && lockedPlan.StandardProfile == null, "Locked inactive marker changed repair policy");
        }
        Unchanged(root, before);
        results.Add("PASS exclusively locked inactive metadata is skipped without changing current selection or source files");
    }

    /// <summary>
    /// For each broken payload this builds a fresh fixture, because LegacyStandardProfile.Create
    /// adds a profile to the tree. Hero's own marker is corrupted next to a healthy "Other"
    /// profile. Selection must throw instead of switching heroes, and capture must still name Hero
    /// as the repair source.
    /// </summary>
    private static void SelectedMetadata(string directory, List<string> results)
    {
        int counter = 0;
        foreach (var broken in BrokenMetadata())
        {
            string root = Fixture(directory, "selected-metadata-" + counter++); string other = "IxleZo - Other healthy hero";
            foreach (string source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) Put(root, "MO2/profiles/" + other + "/" + source, Read(root, Profile + source));
            Put(root, "MO2/profiles/" + other + "/ixlezo-profile.json", "{\"format\":1}"); Put(root, Profile + "ixlezo-profile.json", broken);
            var before = Snapshot(root);
            // An IOException here means the corrupt selected marker is reported instead of being
            // silently replaced by the healthy profile.
            Reject(() => Playthroughs.Current(root), "corrupt selected marker adopted another hero");
            Check(!DistributionSetup.Installed(root), "Corrupt selected metadata marked ready using another profile");
            var captured = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(captured);
            Check(!captured.NewGame && captured.ProfileAtCheck == Hero && captured.StandardProfile != null && captured.StandardProfile.Source == Hero, "Corrupt selected metadata lost its source or adopted another hero");
            DistributionInstallation.VerifyProfile(captured); Unchanged(root, before);
            // With the pointer gone, selection falls to the organizer's own selected_profile,
            // which still names Hero, so the same refusal is expected on that route.
            File.Delete(At(root, "_CodexNotes/launcher-profile.txt")); var missingLauncher = Snapshot(root);
            Reject(() => Playthroughs.Current(root), "Corrupt MO2-selected marker without launcher pointer adopted another hero");
            Check(!DistributionSetup.Installed(root), "Corrupt MO2-selected marker without launcher pointer marked ready");
            var ambiguous = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(ambiguous);
            Check(!ambiguous.NewGame && ambiguous.ProfileAtCheck == Hero && ambiguous.StandardProfile != null && ambiguous.StandardProfile.Source == Hero, "Missing launcher pointer lost the corrupt MO2-selected source");
            DistributionInstallation.VerifyProfile(ambiguous); Unchanged(root, missingLauncher);
            // The pointer is restored before Create so that the check at the end of the loop can
            // show Create did not switch the selection.
            Put(root, "_CodexNotes/launcher-profile.txt", Hero);
            // Create uses the plan captured while the pointer existed. The new name must differ
            // from both existing profiles and must itself pass the official check.
            string prepared = LegacyStandardProfile.Create(root, captured.StandardProfile);
            Check(prepared != Hero && prepared != other && LegacyStandardProfile.Official(root, prepared), "Corrupt metadata repair failed to create an isolated official profile");
            // The source profile must keep its corrupt marker and its save pair from the base
            // fixture byte for byte; repair works only on a copy.
            Check(Read(root, Profile + "ixlezo-profile.json") == broken && Read(root, Profile + "saves/Hero.ess") == "original ESS" && Read(root, Profile + "saves/Hero.skse") == "original SKSE", "Corrupt metadata repair changed the original profile or save pair");
            // The new profile's saves folder must exist yet be empty, so no progress moves into
            // the new gameplay profile.
            Check(Directory.GetFiles(At(root, "MO2/profiles/" + prepared + "/saves")).Length == 0, "Corrupt metadata repair copied old progress into a new gameplay profile");
            Check(Read(root, "_CodexNotes/launcher-profile.txt") == Hero, "Profile preparation switched selection before transactional setup");
        }
        results.Add("PASS corrupt selected metadata fails readiness with or without launcher pointer, never adopting another hero; repair preserves the source and save pair and prepares an isolated official profile");

        // "{}" parses as an object, so selection must accept it. However, it lacks whatever
        // Official needs, so readiness fails and capture plans a repair from Hero.
        string emptyObject = Fixture(directory, "empty-object-metadata"); Put(emptyObject, Profile + "ixlezo-profile.json", "{}");
        Check(Playthroughs.Current(emptyObject) == Hero, "A valid empty metadata object became unreadable");
        Check(!LegacyStandardProfile.Official(emptyObject, Hero) && !DistributionSetup.Installed(emptyObject), "An empty ownership marker proved official readiness");
        var emptyPlan = new DistributionPlan { Root = emptyObject }; DistributionInstallation.CaptureProfile(emptyPlan);
        Check(!emptyPlan.NewGame && emptyPlan.StandardProfile != null && emptyPlan.StandardProfile.Source == Hero, "Empty ownership metadata lost its repairable source");
        results.Add("PASS a valid empty metadata object remains selectable but does not prove official readiness or erase its source identity");

        string root2 = Fixture(directory, "retained-broken-destination");
        // NameFor gives the deterministic repair name. Occupying it with a "[{}]" marker and a
        // save pair checks that planning picks another name instead of reusing or blocking on it.
        Put(root2, Profile + "ixlezo-profile.json", "broken source metadata"); string destination = LegacyStandardProfile.NameFor(Hero);
        string destRoot = "MO2/profiles/" + destination + "/";
        foreach (string source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) Put(root2, destRoot + source, Read(root2, Profile + source));
        Put(root2, destRoot + "ixlezo-profile.json", "[{}]"); Put(root2, destRoot + "saves/Retained.ess", "retained ESS sentinel"); Put(root2, destRoot + "saves/Retained.skse", "retained SKSE sentinel");
        var preserved = Snapshot(root2);
        var damagedPlan = new DistributionPlan { Root = root2 }; DistributionInstallation.CaptureProfile(damagedPlan);
        Check(damagedPlan.StandardProfile != null && damagedPlan.StandardProfile.Name != destination, "Corrupt deterministic destination was reused or blocked profile planning");
        Unchanged(root2, preserved);
        string separate = LegacyStandardProfile.Create(root2, damagedPlan.StandardProfile);
        Check(separate != destination && separate != Hero && LegacyStandardProfile.Official(root2, separate), "Corrupt retained destination prevented a separate official profile");
        // Here Create is meant to add files, so Unchanged cannot be used. Instead, every file
        // present beforehand must keep its hash.
        foreach (var item in preserved) Check(DistributionProtocol.FileHash(Path.Combine(root2, item.Key)) == item.Value, "Retained source or candidate was overwritten: " + item.Key);
        results.Add("PASS malformed metadata in a retained deterministic repair destination produces a distinct official profile without overwriting either existing profile or its save pair");

        // Without the launcher pointer, the organizer's selected_profile is the only explicit
        // choice. A second healthy profile with its own save is available to be wrongly adopted.
        string malformed = Fixture(directory, "invalid-mo2-selection"); File.Delete(At(malformed, "_CodexNotes/launcher-profile.txt"));
        string other2 = "Velrelix 2.2 - Personal 18+";
        foreach (string source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) Put(malformed, "MO2/profiles/" + other2 + "/" + source, Read(malformed, Profile + source));
        Put(malformed, "MO2/profiles/" + other2 + "/saves/Other.ess", "other default hero ESS sentinel");
        string validIni = Read(malformed, "MO2/ModOrganizer.ini");
        // The values cover a path outside the profiles folder, unparseable Variant and ByteArray
        // encodings, and a name with no profile. Each case starts again from validIni, so the
        // replacements never build on each other.
        foreach (var selected in new[] { "../outside", "@Variant(unreadable selection)", "@ByteArray(\\xZZ)", "@ByteArray(\\xff)", "Missing selected hero" })
        {
            // With (?m), ^ matches at each line start and the class stops before CR or LF, so only
            // the value of the selected_profile line is replaced.
            Put(malformed, "MO2/ModOrganizer.ini", Regex.Replace(validIni, "(?m)^selected_profile=[^\\r\\n]*", m => "selected_profile=" + selected));
            var before = Snapshot(malformed);
            Reject(() => Playthroughs.Current(malformed), "Malformed or absent MO2 selection fell back to another healthy hero: " + selected);
            Check(!DistributionSetup.Installed(malformed), "Malformed or absent MO2 selection marked ready: " + selected);
            var ambiguous = new DistributionPlan { Root = malformed }; DistributionInstallation.CaptureProfile(ambiguous);
            // For an unusable explicit selection, capture must fall back to a new game with no
            // source profile and no recorded profile, not to the other hero.
            Check(ambiguous.NewGame && ambiguous.StandardProfile == null && string.IsNullOrEmpty(ambiguous.ProfileAtCheck), "Malformed or absent MO2 selection adopted the default profile during repair: " + selected);
            Unchanged(malformed, before);
        }
        // Empty text, an empty ByteArray and a quoted empty string all count as no selection, so
        // the default choice must be allowed and must yield the other profile.
        foreach (var blank in new[] { "", "@ByteArray()", "\"\"" })
        {
            Put(malformed, "MO2/ModOrganizer.ini", Regex.Replace(validIni, "(?m)^selected_profile=[^\\r\\n]*", m => "selected_profile=" + blank));
            Check(Playthroughs.Current(malformed) == "Velrelix 2.2 - Personal 18+" && DistributionSetup.Installed(malformed), "Genuinely empty MO2 selection blocked healthy default choice");
        }
        results.Add("PASS absent pointer never turns malformed, unsafe or missing explicit MO2 selection into another hero; truly empty selections retain first-profile fallback");
    }

    /// <summary>
    /// Breaks each required list of Hero in turn, in four ways, and checks that readiness and
    /// official identity fail while capture keeps Hero as a repairable source. Each variant
    /// restores the original list and rechecks readiness, so the variants stay independent.
    /// </summary>
    private static void ProfileLists(string directory, List<string> results)
    {
        string root = Fixture(directory, "required-lists");
        foreach (var source in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
        {
            string path = Profile + source; string original = Read(root, path);
            // null stands for deleting the file. The last variant is a modlist row without a sign
            // prefix, or a plugin row naming a path with "../".
            foreach (string contents in new[] { null, "", "# comments only\r\n; no usable rows\r\n", source == "modlist.txt" ? "malformed unsigned mod\r\n" : "*../invalid.esp\r\n" })
            {
                if (contents == null) File.Delete(At(root, path)); else Put(root, path, contents);
                var before = Snapshot(root);
                Check(!DistributionSetup.Installed(root), "Missing/empty/malformed " + source + " marked ready");
                Check(!LegacyStandardProfile.Official(root, Hero), "Missing/empty/malformed " + source + " retained official identity");
                var captured = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(captured);
                Check(!captured.NewGame && captured.StandardProfile != null && captured.StandardProfile.Source == Hero, "Broken " + source + " lost repairable selected source");
                // Unchanged runs before the restore, because the restore itself rewrites the file.
                Unchanged(root, before); Put(root, path, original);
                Check(DistributionSetup.Installed(root), "Restored " + source + " did not restore readiness");
            }
        }
        string loadOrder = Read(root, Profile + "loadorder.txt");
        // Replace depends on the fixture's load order holding exactly "NewGameplay.esp" followed
        // by CRLF. If it did not, nothing would change and this readiness check would fail.
        Put(root, Profile + "loadorder.txt", loadOrder.Replace("NewGameplay.esp\r\n", "")); Check(!DistributionSetup.Installed(root), "Load order missing a mandatory active plugin marked ready"); Put(root, Profile + "loadorder.txt", loadOrder);
        // Changing the "+" prefix to "-" marks the mandatory official mod as inactive in the
        // modlist.
        string modlist = Read(root, Profile + "modlist.txt"); string disabled = modlist.Replace("+New gameplay", "-New gameplay");
        Put(root, Profile + "modlist.txt", disabled); Check(!DistributionSetup.Installed(root), "Disabled mandatory official mod marked ready"); Put(root, Profile + "modlist.txt", modlist); Check(DistributionSetup.Installed(root), "Restored required lists failed readiness");
        results.Add("PASS readiness rejects missing, empty, comments-only and malformed required lists plus missing mandatory order entries and disabled official gameplay; source remains available for isolated repair");
    }

    /// <summary>
    /// Returns the numeric key prefix of the single entry titled exactly "SKSE". For example,
    /// "3\title=SKSE" gives "3", while "1\title=My custom SKSE" does not match. Zero or several
    /// matches throw through Check.
    /// </summary>
    private static string SkseIndex(string ini)
    {
        var matches = Regex.Matches(ini, @"(?m)^([0-9]+)\\title=SKSE\r?$"); Check(matches.Count == 1, "Repaired organizer must have exactly one SKSE shortcut"); return matches[0].Groups[1].Value;
    }

    /// <summary>
    /// Checks that Ensure adds or fixes the SKSE shortcut for this game root, while keeping
    /// personal executables, the selection and unknown settings, and that running Ensure again
    /// changes nothing. The game folder name contains spaces to test path handling.
    /// </summary>
    private static void Organizer(string directory, List<string> results)
    {
        string root = Path.Combine(directory, "Organizer game with spaces"); Directory.CreateDirectory(root);
        foreach (var input in new[] { "", "[General]\r\nselected_profile=@ByteArray(My preserved hero)\r\n[Plugin]\r\nopaque=keep-this\r\n" })
        {
            // Validate must refuse both inputs before repair. After Ensure, Validate must accept,
            // exactly one SKSE entry must exist, and a second Ensure must return identical text.
            Reject(() => OrganizerLaunchConfig.Validate(input, root), "organizer without SKSE"); string ini = OrganizerLaunchConfig.Ensure(input, root);
            OrganizerLaunchConfig.Validate(ini, root); SkseIndex(ini); Check(OrganizerLaunchConfig.Ensure(ini, root) == ini, "Organizer repair is not idempotent");
            if (input.Length > 0) Check(ini.Contains("selected_profile=@ByteArray(My preserved hero)") && ini.Contains("opaque=keep-this"), "Organizer repair lost unrelated settings");
        }
        // Indices 1 and 2 are already used by personal tools with size=2, so the SKSE entry must
        // take a free index instead of overwriting either one.
        string personal = "[General]\r\nselected_profile=@ByteArray(My preserved hero)\r\ngamePath=@ByteArray(C:/Old Skyrim)\r\n[customExecutables]\r\n1\\title=BodySlide\r\n1\\binary=D:/Personal Tools/BodySlide.exe\r\n1\\arguments=--keep-personal-arguments\r\n1\\workingDirectory=D:/Personal Tools\r\n2\\title=Personal editor\r\n2\\binary=D:/Personal Tools/Editor.exe\r\n2\\custom-field=keep-me\r\nsize=2\r\n[Plugin]\r\nopaque=keep-this\r\n";
        string withSkse = OrganizerLaunchConfig.Ensure(personal, root); OrganizerLaunchConfig.Validate(withSkse, root);
        Check(SkseIndex(withSkse) != "1" && SkseIndex(withSkse) != "2", "Adding SKSE overwrote a personal executable index");
        // Each selected personal line must survive verbatim, either followed by CRLF or as the
        // final line of the text.
        foreach (string line in personal.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("1\\") || l.StartsWith("2\\") || l == "opaque=keep-this" || l.StartsWith("selected_profile=")))
            Check(withSkse.Contains(line + "\r\n") || withSkse.EndsWith(line), "Adding SKSE changed personal setting: " + line);
        Check(OrganizerLaunchConfig.Ensure(withSkse, root) == withSkse, "Organizer with personal executables changes on repeated repair");
        string index = SkseIndex(withSkse);
        // Replacement text in .NET treats backslash literally, so this writes "N\binary=" pointing
        // at another game's loader. Ensure must then fix the path in place at the same index.
        string badBinary = Regex.Replace(withSkse, @"(?m)^" + index + @"\\binary=[^\r\n]*", index + @"\binary=C:/Wrong game/skse64_loader.exe");
        Reject(() => OrganizerLaunchConfig.Validate(badBinary, root), "SKSE shortcut points to another game");
        string repairedPath = OrganizerLaunchConfig.Ensure(badBinary, root); OrganizerLaunchConfig.Validate(repairedPath, root); Check(SkseIndex(repairedPath) == index, "Fixing stale SKSE path allocated another executable entry");
        string badWork = Regex.Replace(repairedPath, @"(?m)^" + index + @"\\workingDirectory=[^\r\n]*", index + @"\workingDirectory=C:/Wrong game");
        Reject(() => OrganizerLaunchConfig.Validate(badWork, root), "SKSE working directory points to another game"); OrganizerLaunchConfig.Validate(OrganizerLaunchConfig.Ensure(badWork, root), root);
        results.Add("PASS missing and stale SKSE shortcut is repaired, validated and idempotent; personal executable entries, selection and opaque settings are preserved");

        // An entry whose title differs from the canonical "SKSE" but launches the loader must keep
        // its title, binary and arguments at index 1; repair adds a separate canonical entry.
        string namedSkse = "[General]\r\ngamePath=@ByteArray(C:/Old Skyrim)\r\n[customExecutables]\r\n1\\title=My custom SKSE\r\n1\\binary=C:/Old Skyrim/skse64_loader.exe\r\n1\\arguments=--personal-argument\r\n1\\workingDirectory=C:/Old Skyrim\r\nsize=1\r\n";
        string repairedNamed = OrganizerLaunchConfig.Ensure(namedSkse, root);
        OrganizerLaunchConfig.Validate(repairedNamed, root);
        Check(SkseIndex(repairedNamed) != "1" && repairedNamed.Contains("1\\title=My custom SKSE\r\n") && repairedNamed.Contains("1\\binary=C:/Old Skyrim/skse64_loader.exe\r\n") && repairedNamed.Contains("1\\arguments=--personal-argument\r\n"), "Repair repurposed a personally named SKSE executable");
        // Three ambiguous forms: a second customExecutables section, a duplicated title key, and a
        // second canonical "SKSE" entry pointing elsewhere. Both Ensure and Validate must throw
        // IOException rather than choose one.
        foreach (string ambiguous in new[] { withSkse + "\r\n[customExecutables]\r\nsize=0\r\n", withSkse.Replace(index + "\\title=SKSE", index + "\\title=SKSE\r\n" + index + "\\title=SKSE"), withSkse.Replace("[customExecutables]", "[customExecutables]\r\n99\\title=SKSE\r\n99\\binary=C:/Other/skse64_loader.exe") })
        {
            Reject(() => OrganizerLaunchConfig.Ensure(ambiguous, root), "ambiguous executable configuration repaired by guessing");
            Reject(() => OrganizerLaunchConfig.Validate(ambiguous, root), "ambiguous executable configuration marked ready");
        }
        results.Add("PASS personally named SKSE entries are preserved; duplicate executable sections, keys and canonical shortcut titles fail closed");
    }

    /// <summary>
    /// For two legacy profile labels, runs Scan, Stage and ApplyAndConfigure in the chosen root
    /// against a two-file release that shares one content hash. It checks local reuse without
    /// network bytes, migration into a distinct official profile, and that the legacy profile,
    /// personal files and graphics choices are preserved.
    /// </summary>
    private static void UnknownProfileReuse(string directory, List<string> results)
    {
        int counter = 0;
        foreach (string label in new[] { "Velrelix 2.1", "Vasyanka 2.2" })
        {
            string root = LegacyStandardProfileTests.Fixture(directory, "unknown-label-" + counter++, label); string profile = At(root, "MO2/profiles/" + label);
            // The snapshot's root is the legacy profile folder, so its keys are relative to that
            // folder and Unchanged later checks only that profile.
            var before = Snapshot(profile); Put(root, "PersonalTool.dll", "personal root-file sentinel");
            string[] personalPaths = new[] { "enblocal.ini", "IxleZo/graphics-options.json", "MO2/mods/My race/private sentinel.ini", "PersonalTool.dll" };
            var personal = personalPaths.ToDictionary(p => p, p => DistributionProtocol.FileHash(At(root, p)));
            // Writing the resource already in place makes the first release file match exactly, so
            // Scan can count it unchanged and use it as the local source for the second path.
            byte[] resource = FileTransaction.Bytes("release-approved synthetic resource reused for " + label); string hash = DistributionProtocol.Hash(resource); FileTransaction.Write(At(root, "Data/already-approved.bin"), resource);
            var release = new DistributionRelease { Format = 1, Product = "WELBELIO", Channel = "preview", Version = "unknown-profile-reuse-test", Sequence = 1, Files = new[]
            {
                new DistributionFile { Path = "Data/already-approved.bin", Hash = hash, Size = resource.Length, Policy = "replace", Chunks = new[] { hash } },
                new DistributionFile { Path = "Data/required-reused-copy.bin", Hash = hash, Size = resource.Length, Policy = "replace", Chunks = new[] { hash } }
            }, Chunks = new[] { new DistributionChunk { Hash = hash, StoredHash = hash, Size = resource.Length, StoredSize = resource.Length, Offset = 0, Pack = "packs/" + hash + ".pack" } } };
            DistributionSetup.ValidateTarget(root, true); var plan = DistributionUpdate.Scan(root, release, System.Threading.CancellationToken.None, null, false); DistributionInstallation.CaptureProfile(plan);
            Check(plan.Root == root && !plan.NewGame && plan.StandardProfile != null && plan.StandardProfile.Source == label, "An unknown selected profile label blocked the chosen installation root or lost its source");
            // One unchanged file, one change for the copy, the hash held in Local, and zero
            // download bytes together show that the copy is planned from local bytes.
            Check(plan.Unchanged == 1 && plan.Changes.Count == 1 && plan.Changes[0].File.Path == "Data/required-reused-copy.bin" && plan.Local.ContainsKey(hash) && plan.DownloadBytes == 0, "Exact release-listed content was not reused locally");
            // The progress callback keeps the largest NetworkBytes it sees. Staging passes only if
            // that stays 0 and the staged file for the hash matches its content.
            long networkBytes = 0; DistributionUpdate.Stage(plan, new Uri("http://127.0.0.1:1/"), System.Threading.CancellationToken.None, p => { if (p.NetworkBytes > networkBytes) networkBytes = p.NetworkBytes; }, true, null, false, null);
            Check(networkBytes == 0 && DistributionProtocol.FileHash(At(root, ".velrelix-update/staged/" + hash)) == hash, "Local reuse downloaded bytes or prepared the wrong content");
            DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () =>
            {
                // The lambda passed to ApplyAndConfigure asserts that the selection is official,
                // that its lists validate and that the organizer config validates for this root.
                string selected = Playthroughs.Current(root), profileRoot = "MO2/profiles/" + selected + "/";
                Check(LegacyStandardProfile.Official(root, selected), "Synthetic migration did not select an official profile"); Playthroughs.Validate(root, Read(root, profileRoot + "modlist.txt"), Read(root, profileRoot + "plugins.txt"));
                OrganizerLaunchConfig.Validate(Read(root, "MO2/ModOrganizer.ini"), root);
            }, null);
            Check(DistributionProtocol.FileHash(At(root, "Data/already-approved.bin")) == hash && DistributionProtocol.FileHash(At(root, "Data/required-reused-copy.bin")) == hash, "Same-folder installation failed to retain and apply verified reused bytes");
            Unchanged(profile, before); foreach (var item in personal) Check(DistributionProtocol.FileHash(At(root, item.Key)) == item.Value, "Same-folder migration modified personal file " + item.Key);
            string selectedProfile = Playthroughs.Current(root), r = "MO2/profiles/" + selectedProfile + "/";
            // The migrated selection must differ from the legacy label, and the launcher's view
            // and DistributionProfiles must agree on it.
            Check(selectedProfile != label && DistributionProfiles.Selected(root) == selectedProfile, "Synthetic migration did not select its distinct standard profile");
            string modlist = Read(root, r + "modlist.txt"), ini = Read(root, r + "SkyrimPrefs.ini");
            Check(SettingsStore.Active(modlist, "New gameplay") && !SettingsStore.Active(modlist, "My race") && SettingsStore.Active(modlist, "GRAPHICS_512"), "Official gameplay or preserved graphics choice incorrect");
            // These display values are expected to carry over from the legacy profile's graphics
            // preferences into the new profile's SkyrimPrefs.ini.
            Check(SettingsStore.SectionGet(ini, "Display", "iSize W") == "3440" && SettingsStore.SectionGet(ini, "Display", "fShadowDistance") == "4321", "Synthetic migration lost graphics preferences");
            // An empty saves folder and the absence of both pending files show that no progress
            // was copied and that the transaction was completed.
            Check(Directory.GetFiles(At(root, r + "saves")).Length == 0 && !File.Exists(At(root, ".velrelix-update/pending.json")) && !File.Exists(At(root, ".velrelix-update/setup-pending.json")), "Synthetic migration copied progress or left a pending transaction");
        }
        results.Add("PASS synthetic profiles named Velrelix 2.1 and Vasyanka 2.2 use the chosen folder through Scan/Stage/migration; exact release-listed bytes are reused without network, original profile/save pairs and graphics stay intact (not a full historical-build compatibility test)");
    }

    public static void Run(string directory)
    {
        // GetFullPath fixes the directory once. The root name adds the first 8 hex characters of a
        // new Guid, so repeated runs do not share fixtures.
        directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory); var log = new List<string>();
        string root = Path.Combine(directory, "profile-repair-26-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(root);
        try
        {
            // The scenarios run in sequence on separate fixture folders; the first exception skips
            // the rest, and "ALL PASS" is reached only when none throws.
            InactiveMetadata(root, log); SelectedMetadata(root, log); ProfileLists(root, log); Organizer(root, log); UnknownProfileReuse(root, log);
            log.Add("ALL PASS");
        }
        catch (Exception exception) { log.Add("FAIL: " + exception); Environment.ExitCode = 1; }
        // The fixture root is not deleted, and its path is logged last. UTF8Encoding(true) writes
        // a byte order mark at the start of the results file.
        log.Add(root); File.WriteAllLines(Path.Combine(directory, "profile-repair-26-results.txt"), log, new UTF8Encoding(true));
    }
}
