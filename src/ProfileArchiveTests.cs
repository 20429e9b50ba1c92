/*
 * Exercises the profile deletion archive end to end against one fixture directory whose state
 * carries from step to step, so the order of the steps matters. It checks that planning refuses to
 * delete the last visible profile and that deleting the active profile moves the selection to the
 * survivor. It also checks that restore refuses to overwrite and returns files byte for byte, that
 * stale plans and busy guards block deletion, and that a failure after the selection switch rolls
 * both selector files back to their exact bytes. Path traversal and hidden diagnostic profiles are
 * also covered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class ProfileArchiveTests
{
    /// <summary>
    /// Throws on the first failed expectation, so Run stops at the first broken behaviour instead
    /// of collecting results.
    /// </summary>
    static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    static void Put(string path, string text)
    {
        // Creates parent folders first so nested targets such as saves/one.ess can be written into
        // a fresh fixture.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The profile holds one .ess save and its .skse companion, and the test later expects a save
    /// count of one, so only the .ess file is counted. The metadata carries an extra key that must
    /// survive the round trip.
    /// </summary>
    static void Profile(string root, string name)
    {
        string path = FileTransaction.Within(root, "MO2/profiles/" + name);
        foreach (string file in new[] { "modlist.txt", "plugins.txt", "loadorder.txt", "Skyrim.ini" })
            Put(Path.Combine(path, file), file + " content");
        Put(Path.Combine(path, "settings.ini"), "[General]\nLocalSaves=true\nLocalSettings=true\n");
        Put(Path.Combine(path, "ixlezo-profile.json"), "{\"customName\":\"Тестовый герой\",\"extra\":123}");
        Put(Path.Combine(path, "saves/one.ess"), "save data");
        Put(Path.Combine(path, "saves/one.skse"), "SKSE data");
    }

    /// <summary>
    /// Only IOException counts as a refusal; any other exception escapes and fails the run, and a
    /// normal return reports false.
    /// </summary>
    static bool Refused(Action action)
    {
        try { action(); return false; }
        catch (IOException) { return true; }
    }

    public static void Run(string fixture)
    {
        string root = Path.Combine(fixture, "deletion");
        string main = "Velrelix 2.2 - Personal 18+", other = "IxleZo - other";
        Profile(root, main);
        string mainPath = FileTransaction.Within(root, "MO2/profiles/" + main);
        string otherPath = FileTransaction.Within(root, "MO2/profiles/" + other);
        // Only the main profile exists yet, so deleting it would leave no visible profile.
        Check(Refused(delegate { ProfileArchive.Plan(root, main); }),
            "Last profile deletion accepted");
        Profile(root, other);
        // The extra custom_setting line makes the file's bytes distinctive for the exact-byte
        // rollback check later.
        Put(Path.Combine(root, "MO2/ModOrganizer.ini"),
            "[General]\nselected_profile=" + main + "\ncustom_setting=keep\n");
        // Main is made active so its deletion exercises the path that switches the selection to
        // the surviving profile.
        Playthroughs.Select(root, main, null);
        // Keys are paths relative to the profile; the + 1 strips the separator after mainPath.
        var before = Directory.GetFiles(mainPath, "*", SearchOption.AllDirectories)
            .ToDictionary(p => p.Substring(mainPath.Length + 1), p => File.ReadAllBytes(p));
        ProfileDeletePlan plan = ProfileArchive.Plan(root, main);
        Check(plan.Saves == 1 && ProfileArchive.Confirmation(plan).Contains("Сохранений в профиле: 1"),
            "Confirmation omitted save count");
        // The returned archive id is what List reports and what Restore takes.
        string id = ProfileArchive.Delete(root, plan, null);
        Check(!Directory.Exists(mainPath) && Playthroughs.Current(root) == other &&
            Playthroughs.List(root, false).Length == 1,
            "Active/base deletion failed to select surviving profile");
        DeletedProfile restored = ProfileArchive.List(root).Single();
        Check(restored.Id == id && restored.Name == main, "Deleted profile not listed");
        Check(File.ReadAllText(Path.Combine(otherPath, "saves/one.ess")) == "save data",
            "Other saves changed");
        // A directory now occupies the original location, so Restore must refuse and leave the
        // sentinel untouched.
        Directory.CreateDirectory(mainPath);
        Put(Path.Combine(mainPath, "sentinel.txt"), "keep");
        Check(Refused(delegate { ProfileArchive.Restore(root, id, null); }) &&
            File.ReadAllText(Path.Combine(mainPath, "sentinel.txt")) == "keep",
            "Restore overwrote existing profile");
        string collision = FileTransaction.Within(root, "collision-profile");
        // Moving the blocker aside clears the target path; the moved folder stays under root and
        // is not cleaned up.
        Directory.Move(mainPath, collision);
        ProfileArchive.Restore(root, id, null);
        // Restoring must consume the archive entry and must not reselect the restored profile.
        Check(ProfileArchive.List(root).Length == 0 && Playthroughs.Current(root) == other,
            "Restore lost current selection or kept deleted entry");
        Check(before.All(p => File.ReadAllBytes(Path.Combine(mainPath, p.Key)).SequenceEqual(p.Value)),
            "Restored files differ from original");
        // The id was consumed by the successful restore, so reusing it must be refused.
        Check(Refused(delegate { ProfileArchive.Restore(root, id, null); }),
            "Repeated restore accepted");

        // Main is inactive here, so deleting it must leave the selection on the other profile.
        plan = ProfileArchive.Plan(root, main);
        id = ProfileArchive.Delete(root, plan, null);
        Check(Playthroughs.Current(root) == other, "Inactive deletion switched profile");
        ProfileArchive.Restore(root, id, null);
        // This plan is taken before a new save appears, so it describes stale contents and Delete
        // must refuse it.
        plan = ProfileArchive.Plan(root, main);
        Put(Path.Combine(mainPath, "saves/new.ess"), "new save");
        Check(Refused(delegate { ProfileArchive.Delete(root, plan, null); }) &&
            Directory.Exists(mainPath), "Stale confirmation deleted changed saves");
        plan = ProfileArchive.Plan(root, main);
        // A guard that throws IOException, standing in for a running game, must stop deletion
        // before the directory is removed.
        Check(Refused(delegate { ProfileArchive.Delete(root, plan, delegate
        { throw new IOException("busy"); }); }) && Directory.Exists(mainPath),
            "Busy game did not block deletion");
        Playthroughs.Select(root, main, null);
        plan = ProfileArchive.Plan(root, main);
        int calls = 0;
        // The guard throws only on its first call after the selection has moved to the other
        // profile, so the failure lands after the selectors were rewritten and rollback must undo
        // them.
        Check(Refused(delegate { ProfileArchive.Delete(root, plan, delegate
        {
            if (Playthroughs.Current(root) == other && calls++ == 0)
                throw new IOException("transient failure after selection");
        }); }), "Post-selection failure not injected");
        Check(Directory.Exists(mainPath) && Playthroughs.Current(root) == main &&
            ProfileArchive.List(root).Length == 0,
            "Failed deletion did not restore original selection");
        // Rollback must write back the exact bytes captured in the plan for both the organizer ini
        // and the launcher pointer file, not just equivalent settings.
        Check(FileTransaction.Equal(File.ReadAllBytes(Path.Combine(root, "MO2/ModOrganizer.ini")),
            plan.Organizer) &&
            FileTransaction.Equal(File.ReadAllBytes(FileTransaction.Within(root,
                "_CodexNotes/launcher-profile.txt")), plan.Pointer),
            "Failed deletion did not restore both exact selectors");

        // Here the guard keeps failing once the other profile is selected, and the test expects
        // the selection to stay switched while the profile and the archive stay untouched.
        plan = ProfileArchive.Plan(root, main);
        Check(Refused(delegate { ProfileArchive.Delete(root, plan, delegate
        { if (Playthroughs.Current(root) == other) throw new IOException("still busy after selection"); }); }),
            "Persistent busy state not injected");
        Check(Directory.Exists(mainPath) && Playthroughs.Current(root) == other &&
            ProfileArchive.List(root).Length == 0,
            "Busy rollback wrote selectors or deleted the profile");
        Playthroughs.Select(root, main, null);
        Check(Refused(delegate { ProfileArchive.Plan(root, "../outside"); }),
            "Profile traversal accepted");
        Check(Refused(delegate { ProfileArchive.Restore(root, "../outside", null); }),
            "Archive traversal accepted");
        // Marking the other profile as diagnostic hides it, which leaves main as the only visible
        // profile again.
        Put(Path.Combine(otherPath, "ixlezo-profile.json"), "{\"diagnostic\":true}");
        Check(Refused(delegate { ProfileArchive.Plan(root, main); }),
            "Hidden diagnostic allowed last visible profile deletion");
    }
}
