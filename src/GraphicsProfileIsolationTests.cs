/*
 * Runs GraphicsProfileSync through a full lifecycle in a throwaway root: first activation,
 * switches in both directions, stale-plan detection, a locked-file failure, damaged and unsafe
 * snapshots, inheritance by a copied profile, sparse snapshots and update rebasing. Switch builds
 * a plan with Plan and commits its changes through FileTransaction.Commit, passing plan.Verify so
 * the plan's evidence is rechecked during the commit. All steps share one root and run in order,
 * each relying on the files the previous step left. The personal dictionary keeps each profile
 * file's original bytes, so later checks can show that graphics switches never alter them. Run
 * wraps Exercise and writes PASS or FAIL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class GraphicsProfileIsolationTests
{
    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// IOException, InvalidDataException and ArgumentException count as a rejection; any other
    /// exception type escapes and fails the run.
    /// </summary>
    static void Reject(Action action, string message)
    {
        bool rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        catch (InvalidDataException) { rejected = true; }
        catch (ArgumentException) { rejected = true; }
        Check(rejected, message);
    }

    /// <summary>
    /// Every path the test touches goes through Maintenance.SafePath against root.
    /// </summary>
    static string At(string root, string path) { return Maintenance.SafePath(root, path); }
    static void Put(string root, string path, string text) { FileTransaction.Write(At(root, path), FileTransaction.Bytes(text)); }
    static byte[] Read(string root, string path) { return FileTransaction.Read(At(root, path)); }

    static void Switch(string root, string from, string to)
    {
        GraphicsProfilePlan plan = GraphicsProfileSync.Plan(root, from, to);
        // Commit receives plan.Verify as a callback, so the plan's recorded sources and shared
        // state are checked again when the commit runs.
        FileTransaction.Commit(root, plan.Changes, "profile", () => plan.Verify(root), null);
    }

    internal static void Exercise(string root)
    {
        Directory.CreateDirectory(root);
        // The profile names include spaces and non-ASCII letters.
        const string baseline = "Standard Profile";
        const string portable = "Моя сборка с модами";
        const string duplicate = "Копия с другим ENB";
        var personal = new Dictionary<string, byte[]>();
        foreach (string profile in new[] { baseline, portable })
        {
            // Each profile gets list, INI and save files with unique sentinel text, and their
            // bytes are stored in personal.
            foreach (string file in new[] { "modlist.txt", "plugins.txt", "loadorder.txt", "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini", "saves/hero.ess" })
            {
                string path = "MO2/profiles/" + profile + "/" + file;
                Put(root, path, profile + " - " + file + " sentinel\r\n");
                personal[path] = Read(root, path);
            }
        }

        // The baseline profile represents a complete, different nondefault ENB
        // installation. Even its files are kept outside MO2 profile directories.
        Put(root, "enbseries.ini", "ENB A");
        Put(root, "enblocal.ini", "local A");
        Put(root, "enbseries/a.fx", "A-only shader");
        Put(root, "enbseries/common.ini", "A brightness");
        Put(root, "MO2/mods/Personal Settings/SKSE/Plugins/SSEDisplayTweaks.ini", "resolution A");
        // Activating the baseline profile records it, and stateA is the shared state to compare
        // against later. A plan from baseline to itself must contain no changes.
        GraphicsProfileSync.Activate(new SettingsStore(root, baseline), () => { });
        var stateA = GraphicsProfileSync.Capture(root);
        Check(GraphicsProfileSync.Plan(root, baseline, baseline).Changes.Length == 0, "Repeated activation writes settings");

        // The portable profile has no snapshot yet, so the first switch must keep shared files
        // equal to stateA and must not add a profile directory.
        Switch(root, baseline, portable);
        Check(GraphicsProfileSync.Same(stateA, GraphicsProfileSync.Capture(root)), "First selection reset shared graphics");
        Check(Directory.GetDirectories(At(root, "MO2/profiles")).Length == 2, "Selection created an extra profile");
        Check(personal.All(p => FileTransaction.Equal(p.Value, Read(root, p.Key))), "Selection propagated profile settings");

        // Now the portable profile owns a distinct ENB shader configuration.
        Put(root, "enbseries.ini", "ENB B");
        Put(root, "enblocal.ini", "local B");
        Put(root, "enbseries/common.ini", "B brightness");
        Put(root, "enbseries/b.fx", "B-only shader");
        // Writing null removes the A-only shader, so stateB includes that absence as well as the
        // new B files.
        FileTransaction.Write(At(root, "enbseries/a.fx"), null);
        Put(root, "MO2/mods/Personal Settings/SKSE/Plugins/SSEDisplayTweaks.ini", "resolution B");
        var stateB = GraphicsProfileSync.Capture(root);

        // A round trip must restore each profile's captured shared state exactly.
        Switch(root, portable, baseline);
        Check(GraphicsProfileSync.Same(stateA, GraphicsProfileSync.Capture(root)), "Profile A ENB did not restore exactly");
        Switch(root, baseline, portable);
        Check(GraphicsProfileSync.Same(stateB, GraphicsProfileSync.Capture(root)), "Profile B ENB did not restore exactly");
        Check(personal.All(p => FileTransaction.Equal(p.Value, Read(root, p.Key))), "Switch changed lists, profile INIs or saves");

        // A plan becomes stale when shared files or the active profile change.
        GraphicsProfilePlan interrupted = GraphicsProfileSync.Plan(root, portable, baseline);
        Put(root, "enbseries/new.fx", "external shader");
        Reject(() => interrupted.Verify(root), "Added shared file escaped the concurrency guard");
        FileTransaction.Write(At(root, "enbseries/new.fx"), null);
        interrupted = GraphicsProfileSync.Plan(root, portable, baseline);
        // Changing the active-profile pointer after planning must also make Verify throw; the
        // pointer is then set back to portable for the later steps.
        Put(root, "IxleZo/graphics-active-profile.txt", baseline);
        Reject(() => interrupted.Verify(root), "Changed active profile escaped the concurrency guard");
        Put(root, "IxleZo/graphics-active-profile.txt", portable);

        // A locked target discovered while promoting the transaction is rejected.
        byte[] pointerBefore = Read(root, "IxleZo/graphics-active-profile.txt");
        byte[] snapshotA = Read(root, GraphicsProfileSync.PathFor(baseline));
        byte[] snapshotB = Read(root, GraphicsProfileSync.PathFor(portable));
        // The stream is opened with FileShare.Read, so writes to the file are blocked while it is
        // open. The switch must throw and leave shared files, pointer and both snapshots
        // byte-identical.
        using (FileStream locked = new FileStream(At(root, "enbseries.ini"), FileMode.Open, FileAccess.Read, FileShare.Read))
            Reject(() => Switch(root, portable, baseline), "Locked ENB target accepted");
        Check(GraphicsProfileSync.Same(stateB, GraphicsProfileSync.Capture(root)) && FileTransaction.Equal(pointerBefore, Read(root, "IxleZo/graphics-active-profile.txt")), "Failed switch partially applied shared files or pointer");
        Check(FileTransaction.Equal(snapshotA, Read(root, GraphicsProfileSync.PathFor(baseline))) && FileTransaction.Equal(snapshotB, Read(root, GraphicsProfileSync.PathFor(portable))), "Failed switch altered snapshots");

        // Corrupt destination state is rejected before Shared changes.
        Put(root, GraphicsProfileSync.PathFor(baseline), "damaged zip");
        Reject(() => Switch(root, portable, baseline), "Damaged destination snapshot accepted");
        FileTransaction.Write(At(root, GraphicsProfileSync.PathFor(baseline)), snapshotA);
        Check(GraphicsProfileSync.Same(stateB, GraphicsProfileSync.Capture(root)), "Invalid snapshot modified shared files");

        // Archive validation still rejects unsafe paths explicitly.
        Dictionary<string, byte[]> unsafeState = GraphicsProfileSync.Capture(root);
        unsafeState["MO2/profiles/" + portable + "/saves/hero.ess"] = FileTransaction.Bytes("forbidden");
        Reject(() => GraphicsProfileSync.Decode(root, GraphicsProfileSync.Encode(unsafeState)), "Snapshot accepted a save path");
        unsafeState = GraphicsProfileSync.Capture(root);
        unsafeState["enbseries/../SkyrimSE.exe"] = FileTransaction.Bytes("forbidden");
        Reject(() => GraphicsProfileSync.Decode(root, GraphicsProfileSync.Encode(unsafeState)), "Snapshot accepted an executable path");
        unsafeState = GraphicsProfileSync.Capture(root);
        unsafeState["enbseries/../Skyrim.ini"] = FileTransaction.Bytes("forbidden");
        Reject(() => GraphicsProfileSync.Decode(root, GraphicsProfileSync.Encode(unsafeState)), "Snapshot accepted traversal");

        // A MO2-copied profile carrying the baseline snapshot gets the
        // baseline graphics exactly.
        Put(root, "MO2/profiles/" + duplicate + "/modlist.txt", "copy sentinel");
        FileTransaction.Write(At(root, GraphicsProfileSync.PathFor(duplicate)), snapshotA);
        Switch(root, portable, duplicate);
        Check(GraphicsProfileSync.Same(stateA, GraphicsProfileSync.Capture(root)), "Copied profile lost inherited graphics");
        Check(Directory.GetDirectories(At(root, "MO2/profiles")).Length == 3, "Graphics switch created a fourth profile");
        Check(personal.All(p => FileTransaction.Equal(p.Value, Read(root, p.Key))), "Original profiles changed after copied profile activation");
        // Activating through a store for portable must restore stateB.
        GraphicsProfileSync.Activate(new SettingsStore(root, portable), () => { });
        Check(GraphicsProfileSync.Same(stateB, GraphicsProfileSync.Capture(root)), "External selection did not restore profile B");

        // Unchanged state is not rewritten or resaved.
        byte[] unchangedBefore = Read(root, GraphicsProfileSync.PathFor(portable));
        Switch(root, portable, baseline);
        Switch(root, baseline, portable);
        Check(FileTransaction.Equal(unchangedBefore, Read(root, GraphicsProfileSync.PathFor(portable))), "Unchanged snapshot was needlessly rewritten");

        // An explicit personal deletion survives an immediate switch.
        Dictionary<string, byte[]> sparseState = GraphicsProfileSync.Decode(root, unchangedBefore);
        sparseState["enbseries/intentional-absence.fx"] = null;
        FileTransaction.Write(At(root, GraphicsProfileSync.PathFor(portable)), GraphicsProfileSync.Encode(sparseState));
        // A future update may also change another file. The unchanged personal
        // absence must remain an explicit shared-state intent.
        GraphicsProfilePlan changedSetting = GraphicsProfileSync.Remember(new SettingsStore(root, portable), new[] { new FileChange("enbseries/personal-setting.ini", null, FileTransaction.Bytes("personal setting changed")) });
        FileTransaction.Commit(root, changedSetting.Changes, "profile", () => changedSetting.Verify(root), null);
        Check(GraphicsProfileSync.Decode(root, Read(root, GraphicsProfileSync.PathFor(portable))).ContainsKey("enbseries/intentional-absence.fx"), "Changing another graphics setting discarded intentional absence");
        // Switch adopts unknown files created by MO2/another program; this must
        // also retain the personal absence while publishing the new setting.
        Put(root, "enbseries/external-setting.ini", "external ENB edit");
        Switch(root, portable, baseline);
        Switch(root, baseline, portable);
        Check(GraphicsProfileSync.Decode(root, Read(root, GraphicsProfileSync.PathFor(portable))).ContainsKey("enbseries/intentional-absence.fx"), "Switch after external graphics edit discarded intentional absence");

        // An update changes one existing and one missing official file while the
        // selected personal setting remains different. The new file is absent in
        // a custom snapshot but present in the profile that had no custom value.
        FileChange[] released = new[]
        {
            new FileChange("enbseries/common.ini", FileTransaction.Bytes("A brightness"), FileTransaction.Bytes("patched A brightness")),
            new FileChange("enbseries/new-official.fx", null, FileTransaction.Bytes("new shader fix")),
            // A personal removal of an existing optional official asset is not
            // another installation's baseline and must survive an update.
            new FileChange("enbseries/intentional-absence.fx", null, FileTransaction.Bytes("official optional shader")),
            // An old personal file deleted by the update must become a removal,
            // not reappear from the profile's historical snapshot later.
            new FileChange("enbseries/a.fx", FileTransaction.Bytes("A-only shader"), null),
            // Runtime DLLs are launcher mechanism and must never enter a
            // profile shader snapshot even if handled while a profile is open.
            new FileChange("enbseries/unsafe.dll", null, FileTransaction.Bytes("must never enter snapshot")),
        };
        // Only the new official file is placed on disk; the other released changes are applied to
        // snapshots alone.
        Put(root, "enbseries/new-official.fx", "new shader fix");
        // Rebase returns one change per existing snapshot, three here (baseline, portable, copy).
        // Each must be reproducible from its Before bytes and the released shared-path changes.
        // Only portable keeps the null for the optional shader, and only portable keeps B
        // brightness, because the others held the old A value.
        FileChange[] graphicsRebase = GraphicsProfileSync.Rebase(root, released, null);
        Check(graphicsRebase.Length == 3, "Update did not cover all existing graphics snapshots");
        Check(graphicsRebase.All(c => GraphicsProfileSync.IsSnapshotPath(c.Path)), "Update rebase wrote outside private graphics snapshots");
        foreach (FileChange change in graphicsRebase)
        {
            Check(FileTransaction.Equal(change.After, GraphicsProfileSync.RebaseSnapshot(root, change.Before, released.Where(c => GraphicsProfileSync.IsSharedPath(c.Path)))), "Rebase cannot be reproduced from journal evidence");
            var current = GraphicsProfileSync.Decode(root, change.After);
            Check(current.ContainsKey("enbseries/new-official.fx") && !current.ContainsKey("enbseries/unsafe.dll"), "Shader addition or runtime DLL scope incorrect");
            Check((current["enbseries/intentional-absence.fx"] == null) == (change.Path == GraphicsProfileSync.PathFor(portable)), "Official addition resurrected an explicitly absent personal shader or suppressed an unknown new shader");
            string expected = change.Path == GraphicsProfileSync.PathFor(portable) ? "B brightness" : "patched A brightness";
            Check(FileTransaction.Decode(current["enbseries/common.ini"]) == expected, "Official update overwrote a custom graphics value");
        }
        // After the rebased snapshots are committed, a second Rebase over the same released
        // changes must find nothing left to change.
        FileTransaction.Commit(root, graphicsRebase, "profile", () => { }, null);
        Check(GraphicsProfileSync.Rebase(root, released, null).Length == 0, "Repeated update rebased graphics twice");

        // Switching to baseline must show the patched value and no A-only shader. Switching back
        // must keep B brightness, the new shader and the explicit absence.
        Switch(root, portable, baseline);
        Check(FileTransaction.Decode(Read(root, "enbseries/common.ini")) == "patched A brightness" && Read(root, "enbseries/a.fx") == null, "Old snapshot undid the released graphics fix");
        Switch(root, baseline, portable);
        Check(FileTransaction.Decode(Read(root, "enbseries/common.ini")) == "B brightness" && File.Exists(At(root, "enbseries/new-official.fx")) && !File.Exists(At(root, "enbseries/intentional-absence.fx")), "Updated custom snapshot lost its preference, absent asset or new shader");
        Check(personal.All(p => FileTransaction.Equal(p.Value, Read(root, p.Key))), "Graphics rebase changed profile lists or saves");
    }

    public static void Run(string root)
    {
        string result = Path.Combine(root, "_CodexNotes/profile-graphics-tests.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(result));
        try
        {
            // Exercise runs in a new GUID-named subdirectory so it never shares files with earlier
            // runs.
            Exercise(Path.Combine(root, "_CodexNotes/profile-graphics-" + Guid.NewGuid().ToString("N")));
            File.WriteAllText(result, "PASS: independent ENB/shared graphics per profile; first-use inheritance; no extra profiles; untouched profile INIs, lists and saves; exact return/copy behavior; external MO2 selection; locked-file rollback; shared/pointer drift; invalid ZIP/scope/traversal rejection; unchanged snapshot reuse; update rebase preserves custom values, additions and retirements, excludes runtime DLLs and reproduces exact bytes from journal evidence.");
        }
        catch (Exception ex) { File.WriteAllText(result, "FAIL: " + ex); Environment.ExitCode = 1; }
    }
}
