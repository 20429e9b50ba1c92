/*
 * Builds a repair plan for two Nemesis behavior XML files under an install root, without writing
 * anything. Inspect checks each XML for an exact byte size and hash; each file that matches
 * becomes a FileChange holding its current bytes. If at least one XML matches, the engine
 * executable must also match a fixed size and hash. Otherwise every change is dropped and only
 * warnings remain.
 */
using System;
using System.IO;
using System.Collections.Generic;
/// <summary>
/// EngineBytes is set only when the engine check passes; Changes and Warnings are filled by
/// InspectFile and Inspect.
/// </summary>
internal sealed class RfadNemesisInputRepairPlan {
 public byte[] EngineBytes; public readonly List<FileChange> Changes = new List<FileChange>(); public readonly List<string> Warnings = new List<string>();
}
internal static class RfadNemesisInputRepair {
 internal const string Prefix = "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/"; internal const string Attack = "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"; internal const string Unequip = "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml"; internal const string Engine = "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe";
 const string EngineHash = "2bf07d3c64ca38187288b1caf29ce0d313069678815057d3e4391b1a53a3531b"; const string AttackHash = "6039383e2f023a394c9d2d4b28784caf036ff2405b9fd3670d4bdb0a6024671d";
 const string UnequipHash = "aefac72f0ca7d86a173de521899d58a00d6ae5b8d3b8028c5bc1f4d14db48cea";
 /// <summary>
 /// True only for the two XML paths; the engine path and Prefix are rejected.
 /// </summary>
 internal static bool Allowed(string path) { return path == Attack || path == Unequip; }
 static string Warning(string path) { return "Nemesis: файл " + path + " отличается от известной старой версии или недоступен. Он сохранён без изменений. Перед генерацией анимаций проверь этот файл вручную."; }
 /// <summary>
 /// Missing files add nothing, while directories, size or hash mismatches and IO or access errors
 /// each add a warning.
 /// </summary>
 static void InspectFile(string root, string relative, long size, string hash, RfadNemesisInputRepairPlan plan) {
  try {
   string path = RfadInstall.Safe(root, relative); CollectionLocations.NoLinks(path);
   // File.Exists is false for a directory, so without this check a directory would be skipped
   // silently instead of warned about.
   if (System.IO.Directory.Exists(path)) { plan.Warnings.Add(Warning(relative)); return; }
   if (!System.IO.File.Exists(path)) return;
   if (new FileInfo(path).Length != size) { plan.Warnings.Add(Warning(relative)); return; }
   byte[] data; using (var s=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)) {
    if (s.Length != size) { plan.Warnings.Add(Warning(relative)); return; }
    data = new byte[(int)size];
    // Read may return fewer bytes than asked, so it loops; a zero read means the file shrank, and
    // the EndOfStreamException is caught below as an IOException.
    for (int off=0; off < data.Length; ) { int r = s.Read(data, off, data.Length - off); if (r == 0) throw new System.IO.EndOfStreamException(); off += r; }
    // A further byte means the file grew after the size checks.
    if (s.ReadByte() != -1) { plan.Warnings.Add(Warning(relative)); return; }
   }
   if (RfadPelvarix.Hash(data) != hash) { plan.Warnings.Add(Warning(relative)); return; }
   plan.Changes.Add(new FileChange(relative, data, null));
  } catch (System.IO.IOException) { plan.Warnings.Add(Warning(relative)); }
   catch (System.UnauthorizedAccessException) { plan.Warnings.Add(Warning(relative)); }
 }
 internal static RfadNemesisInputRepairPlan Inspect(string root) {
  root = CollectionLocations.ValidateRoot(root);
  var plan = new RfadNemesisInputRepairPlan();
  // Both files are checked independently, so a plan can hold zero, one or two changes.
  InspectFile(root, Attack, 2277945L, AttackHash, plan); InspectFile(root, Unequip, 356034L, UnequipHash, plan);
  if (plan.Changes.Count > 0) {
   bool good = false;
   // Every failed check throws IOException so that all failures reach the same catch.
   try { string path=RfadInstall.Safe(root,Engine); CollectionLocations.NoLinks(path); if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length != 4481536L) throw new System.IO.IOException(); using (var s=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)) { if (s.Length != 4481536L) throw new System.IO.IOException(); byte[] data=new byte[4481536]; for(int off=0;off<data.Length;){int r=s.Read(data,off,data.Length-off); if(r==0) throw new System.IO.EndOfStreamException(); off+=r;} if(s.ReadByte()!=-1||RfadPelvarix.Hash(data)!=EngineHash) throw new IOException(); plan.EngineBytes=data; good=true; } }
    catch (System.IO.IOException) { plan.EngineBytes = null; } catch (UnauthorizedAccessException) { plan.EngineBytes=null; }
   // Clearing Changes keeps an unconfirmed engine from pairing with matched XML files.
   if (!good) { plan.Changes.Clear(); plan.Warnings.Add("Nemesis: не подтверждён штатный движок 0.84. Старые XML сохранены без изменений. Перед генерацией проверь установленную версию Nemesis в папке RFAD."); }
  }
  return plan;
 }
}
