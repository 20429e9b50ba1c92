/*
 * Runs the graphics backup system end to end against throwaway settings stores under the given
 * root, and writes PASS or FAIL plus the exception to a marker file, setting a nonzero exit code
 * on failure. A first fixture goes through seven commits to check that three automatic snapshots
 * and a fixed baseline are kept. It then checks that rejected operations leave live files and
 * history unchanged, and that restores and profile isolation behave. A second fixture seeds legacy
 * loose backup folders and checks that Migrate imports and prunes them. Steps run in order and
 * depend on snapshots made by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

static class GraphicsBackupTests {
 /// <summary>
 /// Throws a plain Exception, which the catch in Run turns into the FAIL marker.
 /// </summary>
 static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
 /// <summary>
 /// Passes only when the action throws IOException. Any other exception type escapes and fails the
 /// whole run, and no exception at all fails through Check.
 /// </summary>
 static void Reject(Action action, string message) { var threw=false; try { action(); } catch (IOException) { threw=true; } Check(threw, message); }
 static void Put(SettingsStore s, string p, string value) { FileTransaction.Write(s.At(p), FileTransaction.Bytes(value)); }
 /// <summary>
 /// Records the bytes currently on disk as the expected source, so a commit can compare them with
 /// the file later. A null value passes null as the new bytes.
 /// </summary>
 static FileChange Change(SettingsStore s, string p, string value) { return new FileChange(p, FileTransaction.Read(s.At(p)), value==null ? null : FileTransaction.Bytes(value)); }
 /// <summary>
 /// Compares over the union of both key sets, treating a key missing on one side as null.
 /// </summary>
 static bool Same(Dictionary<string,byte[]> a, Dictionary<string,byte[]> b) { return a.Keys.Union(b.Keys).All(p => FileTransaction.Equal(a.ContainsKey(p)?a[p]:null, b.ContainsKey(p)?b[p]:null)); }
 /// <summary>
 /// Each fixture lives in a fresh GUID-named folder, so runs and fixtures never share files. Every
 /// target first gets distinct content, then the first target is overwritten with a CRLF mod list:
 /// a header, "+User mod", and every texture mod plus four named entries disabled with "-".
 /// </summary>
 static SettingsStore Fixture(string root, string name) {
  var s = new SettingsStore(Path.Combine(root, "_CodexNotes/graphics-backup-test-fixtures/" + Guid.NewGuid().ToString("N") + "-" + name), null);
  foreach (var t in s.Targets) Put(s, t, "fixture " + t);
  Put(s, s.Targets[0], "# managed by MO2\r\n+User mod\r\n" + string.Join("\r\n", SettingsStore.TextureMods.Concat(new[] { "Personal Settings", "Auto Resolution", "ENB Frame Generation", "ENB Anti-Aliasing" }).Select(p => "-" + p)) + "\r\n");
  // The .dllplugin file is checked after restore to show it is left alone.
  Put(s, "enbseries/example.fx", "initial shader"); Put(s, "enbseries/user.dllplugin", "protected library"); return s;
 }
 /// <summary>
 /// Replaces the first entry under "files/" with a same-named entry holding "corrupt", so the ZIP
 /// still opens but one stored file's content is altered.
 /// </summary>
 static void Damage(SettingsStore s, string p) { using (var z = ZipFile.Open(s.At(p), ZipArchiveMode.Update)) { var e = z.Entries.First(x => x.FullName.StartsWith("files/")); var n = e.FullName; e.Delete(); using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("corrupt"); } }

 public static void Run(string root) {
  var marker = Path.Combine(root, "_CodexNotes/graphics-backup-tests.txt");
  try {
   var s = Fixture(root, "history");
   var baseline = GraphicsBackups.Capture(s);
   // The manual ZIP's hash is compared again near the end to show backup work never touches it.
   Put(s, "IxleZo/Backups/manual.zip", "manual backup sentinel"); var manualHash = Maintenance.HashFile(s.At("IxleZo/Backups/manual.zip"));
   var states = new Dictionary<string,Dictionary<string,byte[]>>(); string firstHash = null;
   // After iteration i the automatic count must be Math.Min(i+1,3): 1, 2, 3, then 3 for the
   // remaining four. Each returned hash maps to the state captured just before its commit, so
   // every listed snapshot must read back exactly that earlier state.
   for (var i=0;i<7;i++) {
    var before = GraphicsBackups.Capture(s);
    var hash = GraphicsBackups.Commit(s, new[] { Change(s, "enbseries.ini", "setting " + i), Change(s, "enbseries/example.fx", "shader " + i) }, () => {});
    states.Add(hash, before); Check(GraphicsBackups.Automatic(s).Length == Math.Min(i + 1, 3), "Retention does not keep three");
    // The baseline hash is taken after the first commit and must stay identical for every later
    // commit.
    if (firstHash==null) firstHash=Maintenance.HashFile(s.At(GraphicsBackups.Baseline(s)));
    Check(firstHash==Maintenance.HashFile(s.At(GraphicsBackups.Baseline(s))), "Baseline was rotated or overwritten");
    foreach (var h in GraphicsBackups.Automatic(s)) { GraphicsBackupManifest manifest; Check(Same(states[h], GraphicsBackups.Read(s,h,out manifest)), "Independent snapshot contents incorrect"); }
   }
   // Four entries means the three automatic snapshots plus the baseline.
   Check(GraphicsBackups.List(s).Length==4, "Three automatic plus baseline unavailable");
   var kept = GraphicsBackups.Automatic(s); var lastBefore = File.ReadAllBytes(s.At("_CodexNotes/graphics-last-backup.txt"));
   // "setting 6" is what the last loop iteration wrote, so this commit changes nothing and must
   // return an empty string without adding a snapshot.
   Check(GraphicsBackups.Commit(s, new[]{Change(s,"enbseries.ini","setting 6")},()=>{})=="" && kept.SequenceEqual(GraphicsBackups.Automatic(s)), "No-op created a backup");
   // Locked second-file apply fails and restores both changed files and the exact history.
   var before2 = GraphicsBackups.Capture(s); FileStream locked=null; int calls=0;
   // On its second call, the callback opens example.fx with read-only sharing, which blocks writes
   // to it. The commit must then throw IOException.
   try { Reject(()=>GraphicsBackups.Commit(s, new[]{Change(s,"enbseries.ini","new"),Change(s,"enbseries/example.fx","new")}, () => { if (++calls==2) locked=new FileStream(s.At("enbseries/example.fx"),FileMode.Open,FileAccess.Read,FileShare.Read); }), "Locked write succeeded"); }
   finally { if (locked!=null) locked.Dispose(); }
   // After the failure, the live files, the automatic list and the last-backup record must all
   // match their earlier bytes exactly.
   Check(Same(before2,GraphicsBackups.Capture(s)) && kept.SequenceEqual(GraphicsBackups.Automatic(s)) && lastBefore.SequenceEqual(File.ReadAllBytes(s.At("_CodexNotes/graphics-last-backup.txt"))), "Failed apply changed files or history");
   // The expected source "stale" differs from the bytes on disk, so the commit must refuse to run.
   Reject(()=>GraphicsBackups.Commit(s,new[]{new FileChange("enbseries.ini",FileTransaction.Bytes("stale"),FileTransaction.Bytes("bad"))},()=>{}),"Stale source accepted"); Check(kept.SequenceEqual(GraphicsBackups.Automatic(s)),"Stale source rotated history");
   // The same path listed twice, and a path that climbs out of the root, must both be rejected.
   Reject(()=>GraphicsBackups.Commit(s,new[]{Change(s,"enbseries.ini","a"),Change(s,"enbseries.ini","b")},()=>{}),"Duplicate paths accepted"); Reject(()=>GraphicsBackups.Commit(s,new[]{Change(s,"../outside.ini","bad")},()=>{}),"Outside path accepted");
   // Undo removes an added graphics mod/asset while preserving unrelated user mods and non-graphics entries.
   Put(s,"enbseries/new.fx","new shader"); var lanternTemplate="+IxleZo - Whiterun Lantern Fix\r\n"+File.ReadAllText(s.At(s.Targets[0])).Replace("+User mod","-User mod").Replace("-GRAPHICS_512","+GRAPHICS_512"); Put(s,s.Targets[0],lanternTemplate); var older=kept[2]; GraphicsBackupManifest old; var oldFiles=GraphicsBackups.Read(s,older,out old);
   Check(GraphicsBackups.Restore(s,older), "Older restore unavailable");
   Check(!File.Exists(s.At("enbseries/new.fx")) && File.ReadAllText(s.At("enbseries/user.dllplugin"))=="protected library", "Restore asset scope incorrect");
   var restored=File.ReadAllText(s.At(s.Targets[0]));
   // The restore must switch GRAPHICS_512 back off while keeping the lantern line and the user's
   // "-User mod".
   Check(restored.Contains("+IxleZo - Whiterun Lantern Fix") && restored.Contains("-User mod") && !SettingsStore.Active(restored,"GRAPHICS_512"), "Graphics undo changed unrelated mods");
   Check(FileTransaction.Equal(File.ReadAllBytes(s.At("enbseries.ini")), oldFiles["enbseries.ini"]), "Older point did not restore independently");
   Check(GraphicsBackups.Restore(s, GraphicsBackups.Baseline(s)), "Baseline restore failed");
   Check(FileTransaction.Equal(File.ReadAllBytes(s.At("enbseries.ini")), baseline["enbseries.ini"]) && firstHash==Maintenance.HashFile(s.At(GraphicsBackups.Baseline(s))), "Baseline changed");
   Check(manualHash==Maintenance.HashFile(s.At("IxleZo/Backups/manual.zip")), "Manual snapshot touched");
   // A store on the same root with another profile name must neither see nor restore this
   // profile's history.
   var other=new SettingsStore(s.Root,"Another hero"); Check(!GraphicsBackups.CanRestore(other),"Other profile sees history"); Reject(()=>GraphicsBackups.Restore(other,GraphicsBackups.Baseline(s)),"Cross-profile restore accepted");
   // Restoring the damaged snapshot must throw and leave the live files and the automatic list
   // exactly as they were.
   var corrupt=GraphicsBackups.Automatic(s)[0]; Damage(s,corrupt); var beforeCorrupt=GraphicsBackups.Capture(s); var listedBeforeCorrupt=GraphicsBackups.Automatic(s); Reject(()=>GraphicsBackups.Restore(s,corrupt),"Corrupt archive accepted"); Check(Same(beforeCorrupt,GraphicsBackups.Capture(s)) && listedBeforeCorrupt.SequenceEqual(GraphicsBackups.Automatic(s)),"Corrupt restore changed state");
   // After a durable successful write, cleanup failure must not roll back settings or delete history.
   GraphicsBackups.Commit(s, new[] { Change(s, "enbseries.ini", "successful with cleanup warning") }, () => { }); Check(GraphicsBackups.Automatic(s).Length==4 && GraphicsBackups.Warning.Length>0 && File.ReadAllText(s.At("enbseries.ini"))=="successful with cleanup warning", "Cleanup failure rolled back settings or deleted history");

   // Legacy migration: verify an unversioned graphics set, import it, remove only its loose copies, then use it for undo.
   var m = Fixture(root, "migration"); var current = GraphicsBackups.Capture(m);
   // Calls FileTransaction.Commit directly with kind "graphics" to produce a legacy backup. The
   // returned hash is later checked as a directory under the root.
   var legacyHash = FileTransaction.Commit(m.Root, new[] { Change(m, "enbseries.ini", "legacy current"), Change(m, "enbseries/added.fx", "new") }, "graphics", () => { }, m.ProfileName);
   // This control backup holds the current bytes of the first five targets.
   var controlBackup = "_CodexNotes/control-backups/20000101-000000-000-aaaaaa"; foreach (var t in m.Targets.Take(5)) FileTransaction.Write(m.At(controlBackup+"/"+t), current[t]);
   // A folder with an invalid manifest and an unrelated user-data folder must both survive
   // migration.
   var unsafeBackup = "_CodexNotes/graphics-backups/20000101-000001-000-bbbbbb"; Put(m,unsafeBackup+"/profile.txt",m.ProfileName); Put(m,unsafeBackup+"/manifest.json","invalid"); Put(m, "_CodexNotes/graphics-backups/user-data/note.txt", "must keep");
   var beforeMigration=GraphicsBackups.Capture(m); GraphicsBackups.Migrate(m, () => { }); Check(Same(beforeMigration,GraphicsBackups.Capture(m)),"Migration changed live settings");
   // Migration must remove the two loose folders, keep the invalid one, import two automatic
   // snapshots and set a warning.
   Check(!Directory.Exists(m.At(legacyHash)) && !Directory.Exists(m.At(controlBackup)) && Directory.Exists(m.At(unsafeBackup)), "Migration removed unsafe data or kept verified loose copies"); Check(File.ReadAllText(m.At("_CodexNotes/graphics-backups/user-data/note.txt"))=="must keep", "Unknown directory removed"); Check(GraphicsBackups.Automatic(m).Length==2 && GraphicsBackups.Warning.Length>0,"Legacy migration count/warning incorrect");
   // A second Migrate must add nothing and must leave the baseline's hash unchanged.
   var bHash=Maintenance.HashFile(m.At(GraphicsBackups.Baseline(m))); GraphicsBackups.Migrate(m, () => { });
   // Restore with null must bring the files back to current, the state captured before the legacy
   // commit.
   Check(GraphicsBackups.Automatic(m).Length==2 && bHash==Maintenance.HashFile(m.At(GraphicsBackups.Baseline(m))), "Migration not idempotent"); GraphicsBackups.Restore(m,null); Check(Same(current,GraphicsBackups.Capture(m)),"Imported delta restore failed");
   // Four more commits push the count back to the cap of three, while the invalid legacy folder
   // stays.
   for (var n=0;n<4;n++) GraphicsBackups.Commit(m,new[]{Change(m,"enbseries.ini","post migration "+n)},()=>{});
   Check(GraphicsBackups.Automatic(m).Length==3 && Directory.Exists(m.At(unsafeBackup)),"Legacy rotation incorrect");
   File.WriteAllText(marker,"PASS: 7 applies; exactly 3 independent ZIP snapshots + immutable baseline; no-op; locked-file rollback; stale/duplicate/path rejection; exact history preservation on failure; restore older snapshot and baseline; orphan shader removal; unrelated mods including lantern preserved; manual snapshots untouched; cross-profile isolation; corrupt archive rejection; cleanup failure preserves settings/history; legacy graphics/control migration, hash verification, idempotence, imported undo and safe retention. All writes isolated; no game launched.");
  } catch (Exception e) { File.WriteAllText(marker,"FAIL: "+e); Environment.ExitCode=1; }
 }
}
