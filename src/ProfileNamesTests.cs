/*
 * Builds a names fixture around one visible profile and checks how its label is derived as saves
 * and metadata change. It covers the placeholder with no saves, the newest valid save with damaged
 * or locked files skipped, and malformed name lengths. Rename is checked for persistence, metadata
 * preservation and its refusals: stale snapshots, multiline text, overlong labels and a busy
 * guard. The test also covers reset to the automatic name, duplicate-label numbering, hidden
 * diagnostic profiles and traversal.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

static class ProfileNamesTests
{
    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    static void Put(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Writes a minimal header that ReadSave accepts: the size field is 10 plus the name length,
    /// covering the two uint32 values and the uint16 length. The 64 padding bytes keep the name
    /// inside a file longer than the header.
    /// </summary>
    static void Save(string path, string name, DateTime modified)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        byte[] bytes = Encoding.UTF8.GetBytes(name);
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(Encoding.ASCII.GetBytes("TESV_SAVEGAME"));
            writer.Write((uint)(10 + bytes.Length));
            writer.Write(12u);
            writer.Write(1u);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
            writer.Write(new byte[64]);
        }
        // Nothing in the fixture should depend on player or host timezone.
        File.SetLastWriteTimeUtc(path, modified);
    }

    public static void Run(string fixture)
    {
        string root = Path.Combine(fixture, "names");
        string profiles = Path.Combine(root, "MO2/profiles");
        string profile = Path.Combine(profiles, "Velrelix 2.2 - Personal 18+");
        Directory.CreateDirectory(profile);
        DateTime now = DateTime.UtcNow;

        // An empty profile is visible, but it must not invent a hero.
        Check(Playthroughs.List(root, false).Single().Label == "Новый персонаж", "Empty profile name");

        string earlier = Path.Combine(profile, "saves/early.ess");
        string latest = Path.Combine(profile, "saves/latest.ess");
        string damaged = Path.Combine(profile, "saves/incomplete.ess");
        Save(earlier, "Эйла", now.AddMinutes(-2));
        Save(latest, "Влад", now.AddMinutes(-1));
        // This file holds only the magic bytes yet is the newest, so reading its size fails and
        // Latest must move on to latest.ess.
        Put(damaged, "TESV_SAVEGAME");
        File.SetLastWriteTimeUtc(damaged, now);
        byte[] latestBytes = File.ReadAllBytes(latest);
        Check(ProfileNames.ReadSave(latest) == "Влад" &&
            Playthroughs.List(root, false).Single().Label == "Влад",
            "UTF8/latest valid save not detected");

        // The exclusive lock makes opening latest.ess fail, so the label must fall back to the
        // earlier save.
        using (new FileStream(latest, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Check(Playthroughs.List(root, false).Single().Label == "Эйла",
                "Locked save blocked fallback");
        string oversized = Path.Combine(profile, "saves/oversized.ess");
        Save(oversized, "Влад", now);
        // Offset 25 is 13 magic bytes plus three 4-byte fields, so the two 0xff bytes set the name
        // length to 65535, above the 1024 limit.
        using (var binary = File.OpenWrite(oversized)) {
            binary.Position = 25;
            binary.WriteByte(0xff);
            binary.WriteByte(0xff);
        }
        Check(ProfileNames.ReadSave(oversized) == null, "Malformed name accepted");

        string marker = Path.Combine(profile, "ixlezo-profile.json");
        // These bytes are the expected current metadata passed to Rename; the later attempt that
        // reuses them after the file has changed must be refused.
        Put(marker, "{\"owner\":\"SampleOwner\",\"extra\":7}");
        byte[] metadata = File.ReadAllBytes(marker);
        // The surrounding spaces are expected to be trimmed in the stored label.
        Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", "  Северный маг  ", metadata, null);
        Check(Playthroughs.List(root, false).Single().Label == "Северный маг", "Rename not persisted");
        string newer = Path.Combine(profile, "saves/new.ess");
        // A newer save with a different name must not override the custom label.
        Save(newer, "Другой герой", now.AddMinutes(1));
        Check(Playthroughs.List(root, false).Single().Label == "Северный маг", "New save erased custom label");
        Check(Convert.ToInt32(ProfileNames.Metadata(marker)["extra"]) == 7, "Rename lost metadata");
        bool stale = false;
        // The metadata snapshot predates the first rename, so this call is expected to fail as
        // stale.
        try { Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", "stale", metadata, null); }
        catch (IOException) { stale = true; }
        Check(stale, "Stale rename accepted");
        bool multiline = false;
        try { Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", "line\nbreak", File.ReadAllBytes(marker), null); }
        catch (IOException) { multiline = true; }
        Check(multiline, "Multiline label accepted");
        bool tooLong = false;
        try { Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", new string('x', 65), File.ReadAllBytes(marker), null); }
        catch (IOException) { tooLong = true; }
        Check(tooLong, "Long label accepted");
        bool busyRename = false;
        try { Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", "blocked", File.ReadAllBytes(marker), delegate
        { throw new IOException("busy"); }); }
        catch (IOException) { busyRename = true; }
        Check(busyRename && Playthroughs.List(root, false).Single().Label == "Северный маг",
            "Busy guard changed label");
        // An empty name clears the custom label, so the newest save, new.ess, supplies the label
        // again.
        Playthroughs.Rename(root, "Velrelix 2.2 - Personal 18+", "", File.ReadAllBytes(marker), null);
        Check(Playthroughs.List(root, false).Single().Label == "Другой герой", "Automatic name reset failed");
        // Naming must never write to save files.
        Check(File.ReadAllBytes(latest).SequenceEqual(latestBytes), "Save changed during naming");

        string second = "IxleZo - second";
        string hidden = "IxleZo - test";
        // The second profile uses a "label" key that Describe never reads, so its label comes from
        // the save. The hidden profile is flagged diagnostic and must not be listed.
        Put(Path.Combine(profiles, second, "ixlezo-profile.json"), "{\"label\":\"legacy-label\"}");
        Save(Path.Combine(profiles, second, "saves/hero.ess"), "Другой герой", now);
        Put(Path.Combine(profiles, hidden, "ixlezo-profile.json"), "{\"diagnostic\":true}");
        Save(Path.Combine(profiles, hidden, "saves/hero.ess"), "Другой герой", now);
        Playthrough[] plays = Playthroughs.List(root, false);
        Check(plays.Length == 2 && plays.Select(p => p.Label).Distinct().Count() == 2,
            "Hidden profile or duplicate labels");
        // Both visible profiles resolve to the same character name, so the listing must number the
        // second one with a " · 2" suffix.
        Check(plays[0].Label == "Другой герой" && plays[1].Label == "Другой герой · 2",
            "Duplicate numbering unstable");
        // Pointing the launcher file at the hidden profile checks that Current still reports it
        // even though List omits it.
        Put(FileTransaction.Within(root, "_CodexNotes/launcher-profile.txt"), hidden);
        Check(Playthroughs.Current(root) == hidden, "Hiding active test broke startup");
        Playthroughs.Select(root, "Velrelix 2.2 - Personal 18+", null);
        Check(Playthroughs.Current(root) == "Velrelix 2.2 - Personal 18+", "Cannot exit hidden profile");
        Check(Directory.Exists(Path.Combine(profiles, hidden, "saves")), "Hidden saves deleted");
        bool refused = false;
        // A name that leaves the profiles folder must be refused with IOException, even with null
        // metadata and no guard.
        try { Playthroughs.Rename(root, "../outside", "wrong", null, null); }
        catch (IOException) { refused = true; }
        Check(refused, "Unknown profile renamed");
    }
}
