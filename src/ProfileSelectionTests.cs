/*
 * Builds a throwaway profile tree with two personal profiles, one with a Cyrillic name and one
 * carrying an ownership marker, then drives Playthroughs, DistributionProfiles and ProfilePolicy
 * against it. Before any switch, the bytes of every personal list, settings file and save are
 * pinned, and Same compares them again after each step, so any selector call that rewrites
 * personal data fails the run. The valid ModOrganizer.ini is captured before the
 * malformed-selection loop overwrites it, and it is restored afterward so that later steps start
 * from a good selection. A failed Check throws and stops the run; only a complete pass writes the
 * summary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Personal profiles remain selectable and are never promoted into official profile ownership.
internal static class ProfileSelectionTests {
    /// <summary>
    /// A plain Exception stops Run at the first failed expectation, so the PASS file at the end is
    /// never written for a partial run.
    /// </summary>
    static void Check(bool value, string message) {
        if (!value) throw new Exception(message);
    }
    static void Put(string root, string path, string value) {
        FileTransaction.Write(DistributionProtocol.SafePath(root, path, true), FileTransaction.Bytes(value));
    }
    /// <summary>
    /// Keys are root-relative paths that include the profile name, so Same can reread exactly these
    /// files and pins from two profiles never collide.
    /// </summary>
    static Dictionary<string, byte[]> Pins(string root, string profile) {
        return new[] { "modlist.txt", "plugins.txt", "loadorder.txt", "settings.ini", "saves/personal.ess" }
            .ToDictionary(f => "MO2/profiles/" + profile + "/" + f, f => FileTransaction.Read(
                DistributionProtocol.SafePath(root, "MO2/profiles/" + profile + "/" + f, true)));
    }
    /// <summary>
    /// Byte-for-byte comparison, so even a line-ending or encoding change in a personal file counts
    /// as modification.
    /// </summary>
    static void Same(string root, Dictionary<string, byte[]> pins) {
        foreach (KeyValuePair<string, byte[]> pin in pins)
            Check(FileTransaction.Equal(pin.Value, FileTransaction.Read(DistributionProtocol.SafePath(root, pin.Key, true))),
                "Personal data modified: " + pin.Key);
    }
    public static void Run(string fixture) {
        string personal = "Моя сборка (лучник)", copied = "VELRELIX copy + my mods";
        // A GUID-suffixed folder gives each run a fresh tree, so leftovers from earlier runs
        // cannot change the profile counts checked below.
        string root = Path.Combine(fixture, "profile-selection-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Both profiles get identical lists and settings; only the save content differs by name,
        // so a write that crosses profiles still changes pinned bytes.
        foreach (string name in new[] { personal, copied }) {
            Put(root, "MO2/profiles/" + name + "/modlist.txt", "+Personal mod\r\n-Original mod\r\n");
            Put(root, "MO2/profiles/" + name + "/plugins.txt", "*Personal.esp\r\n");
            Put(root, "MO2/profiles/" + name + "/loadorder.txt", "Personal.esp\r\n");
            Put(root, "MO2/profiles/" + name + "/settings.ini",
                "[General]\r\nLocalSaves=true\r\nLocalSettings=true\r\n");
            Put(root, "MO2/profiles/" + name + "/saves/personal.ess", "save bytes of " + name);
        }
        // Only the copied profile gets the marker claiming a curator owner and collection
        // management; the ProfilePolicy check further down requires that this alone does not make
        // it managed.
        Put(root, "MO2/profiles/" + copied + "/ixlezo-profile.json",
            "{\"owner\":\"SampleCurator\",\"collectionManaged\":true}");

        // MO2 selects the personal profile while the launcher pointer below names the copied one,
        // so Current must prefer the MO2 selection over the stale pointer.
        Put(root, "MO2/ModOrganizer.ini",
            OrganizerLaunchConfig.SelectProfile("[General]\r\ncustom=preserved\r\n", personal));
        Put(root, "_CodexNotes/launcher-profile.txt", copied);
        Check(Playthroughs.List(root, false).Length == 2, "Plain copied profiles not listed");
        Check(Playthroughs.Current(root) == personal, "MO2 selection lost to stale launcher pointer");
        // Valid ini bytes are kept so the file can be restored after the loop plants malformed
        // selections.
        byte[] valid = FileTransaction.Read(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true));
        // Each malformed value must make Current throw IOException instead of falling back to the
        // launcher pointer, and the pointer file must still name the copied profile afterward.
        foreach (string bad in new[] {
            "@Variant(unreadable)", "../escape", "@ByteArray(\\xGG)", "@ByteArray(\\xff)" }) {
            Put(root, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=" + bad + "\r\n");
            bool malformedRejected = false;
            try { Playthroughs.Current(root); }
            catch (IOException) { malformedRejected = true; }
            Check(malformedRejected, "Malformed explicit MO2 selection silently used old launcher pointer: " + bad);
            Check(File.ReadAllText(DistributionProtocol.SafePath(root,
                "_CodexNotes/launcher-profile.txt", true)) == copied, "Malformed MO2 selection rewrote old pointer");
        }
        FileTransaction.Write(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true), valid);
        Check(!ProfilePolicy.IsManaged(root, copied), "Copied marker granted official ownership");
        // Pins for both profiles are merged so every later Same call covers both trees at once.
        var pins = Pins(root, personal).Concat(Pins(root, copied)).ToDictionary(p => p.Key, p => p.Value);

        // No callback is passed here; the busy test below passes one that throws.
        Playthroughs.Select(root, copied, null);
        Check(Playthroughs.Current(root) == copied && DistributionProfiles.Selected(root) == copied,
            "Selectors disagree after switch");
        Check(File.ReadAllText(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true))
            .Contains("custom=preserved"), "Unrelated MO2 setting changed");
        Same(root, pins);
        // Exactly two folders after the switch shows that selecting reused the existing profile
        // instead of creating one.
        Check(Directory.GetDirectories(DistributionProtocol.SafePath(root, "MO2/profiles", true)).Length == 2,
            "Switch created another profile");
        Playthroughs.Select(root, personal, null);
        Check(DistributionProfiles.Selected(root) == personal, "Cyrillic profile round trip failed");
        Same(root, pins);

        // Launcher pointer and ini bytes are captured so the throwing callback can be shown to
        // leave both selectors exactly as they were.
        byte[] launcher = FileTransaction.Read(DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true));
        byte[] ini = FileTransaction.Read(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true));
        bool busy = false;
        try { Playthroughs.Select(root, copied, delegate { throw new IOException("fixture busy"); }); }
        catch (IOException) { busy = true; }
        Check(busy && FileTransaction.Equal(launcher, FileTransaction.Read(DistributionProtocol.SafePath(root,
            "_CodexNotes/launcher-profile.txt", true))) && FileTransaction.Equal(ini,
            FileTransaction.Read(DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true))),
            "Busy switch changed selection");
        Same(root, pins);

        // A corrupt marker on the personal profile must neither change the current selection nor
        // remove the profile from the list.
        Put(root, "MO2/profiles/" + personal + "/ixlezo-profile.json", "{invalid");
        Check(Playthroughs.Current(root) == personal && Playthroughs.List(root, false).Any(p => p.Name == personal),
            "Optional damaged marker hid usable personal profile");
        // A dot-prefixed staging folder is added; the list must still hold two entries.
        Directory.CreateDirectory(DistributionProtocol.SafePath(root, "MO2/profiles/.nr-incomplete", true));
        Check(Playthroughs.List(root, false).Length == 2, "Staging directory listed");
        bool unsafeRejected = false;
        // A traversal name must be refused with IOException rather than selected.
        try { Playthroughs.Select(root, "../escape", null); }
        catch (IOException) { unsafeRejected = true; }
        Check(unsafeRejected, "Unsafe profile name accepted");

        // Reached only when every Check above passed; the root path is recorded so the fixture can
        // be inspected.
        string path = Path.Combine(fixture, "profile-selection-tests.txt");
        File.WriteAllText(path, "PASS plain/copy discovery, external MO2 selection, malformed explicit selection rejects stale pointer fallback, copied-marker ownership isolation, Cyrillic selector round-trip, custom lists/settings/save byte preservation, no new profiles on switch, busy guard, damaged optional metadata, staging/path exclusion\r\nFixture: " + root);
    }
}
