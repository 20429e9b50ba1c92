/*
 * Tests the incremental reuse of per-model audit results by building a throwaway fixture of two
 * meshes and textures. It writes a catalog generation whose manifest and snapshot describe them,
 * then calls CatalogModelCache.Reuse under changed textures, overriding files, reordered roots,
 * added names, corrupted results, version changes and cancellation. It also checks which paths
 * Launcher treats as catalog-relevant. A benchmark then captures and reuses the real catalog under
 * root. The outcome is written as PASS or FAIL to a note file, and a failure also sets a non-zero
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class CatalogIncrementalTests {
 static void Check(bool value, string message){ if(!value) throw new Exception(message); }
 static void Put(string root,string path,string value){ var file=Path.Combine(root,path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file,value); }
 static CatalogSource Source(string resources){ return new CatalogSource{stamp="plugins",resources=resources,roots=new[]{"Data","MO2/mods/Gear","MO2/overwrite"},names=new[]{"Skyrim.esm"}}; }
 public static void Run(string root) {
  var note=Path.Combine(root,"_CodexNotes/catalog-incremental-tests.txt");
  try{
   // Each run gets its own fixture folder from a GUID in "N" format (32 hex digits, no hyphens),
   // so repeated runs never share files.
   var fixture=Path.Combine(root,"_CodexNotes/catalog-incremental-"+Guid.NewGuid().ToString("N"));
   const string profile="Test";
   // The three runtime files are copied from the folder ValidateFiles returns, so calls rooted at
   // the fixture, such as Fingerprint(fixture), find their own copies.
   var source=PreviewRuntime.ValidateFiles(root);
   var tools=Path.Combine(fixture,"IxleZo/Tools/Preview");
   Directory.CreateDirectory(tools);
   foreach(var f in new[]{"liblz4.dll","niflycpp.dll","texconv.exe"}) File.Copy(Path.Combine(source,f),Path.Combine(tools,f));
   Put(fixture,"MO2/profiles/Test/modlist.txt","+Gear\n"); Put(fixture,"MO2/profiles/Test/plugins.txt","");
   // Each mesh and texture gets distinct text, so a fingerprint of a's files can never equal one
   // of b's.
   foreach(var name in new[]{"a","b"}){Put(fixture,"Data/meshes/armor/"+name+".nif","mesh "+name);Put(fixture,"Data/textures/armor/"+name+".dds","texture "+name);}
   var models=new[]{"armor/a.nif","armor/b.nif"};
   var audits=new PreviewAssets(fixture,profile,false);
   var results=new List<CatalogModelResult>();
   foreach(var name in new[]{"a","b"}){
    // Tracking restarts for each model, so the recorded dependencies hold only that model's mesh
    // and texture; Reuse later requires the mesh path "meshes/armor/x.nif" to be among them.
    audits.BeginTracking();
    audits.Read("meshes/armor/"+name+".nif");audits.Track("textures/armor/"+name+".dds");
    results.Add(new CatalogModelResult{model="armor/"+name+".nif",status="ok",textures=new string[0],dependencies=audits.Dependencies()});
   }
   var generation=Guid.NewGuid().ToString("N");
   var folder=CatalogStore.Folder(fixture,profile);
   var gen=CatalogStore.Generation(folder,generation); Directory.CreateDirectory(gen);
   // The manifest carries the current Version and the fixture's fingerprint so that Reuse's
   // compatibility gate passes; the "before" source is the baseline that later sources are
   // compared against.
   var manifest=new CatalogManifest{profile=profile,generation=generation,auditVersion=CatalogModelCache.Version,source=Source("before"),runtimeFingerprint=PreviewRuntime.Fingerprint(fixture)};
   // Part group "x" names both models as male and female, which puts both into Reuse's active set;
   // the health is empty, so nothing is pre-marked as an error or invisible.
   var snapshot=new CatalogSnapshot{manifest=manifest,parts=CatalogStore.Json().Serialize(new Dictionary<string,PreviewPart[]>{{"x",new[]{new PreviewPart{male=models[0],female=models[1]}}}}),health=CatalogStore.Json().Serialize(new PreviewHealth())};
   var modelFile=Path.Combine(gen,"model-results.json");
   CatalogStore.Atomic(modelFile,CatalogStore.Json().Serialize(results));
   // The manifest object is shared with the snapshot, so this hash, and the later auditVersion
   // changes, take effect in every later reuse call.
   manifest.hashes["model-results.json"]=Maintenance.HashFile(modelFile);
   Func<CatalogSource,string[],Dictionary<string,CatalogModelResult>> reuse=(source2,list)=>CatalogModelCache.Reuse(fixture,profile,source2,snapshot,list,null,null);

   // The same source takes the same-resources path, so both cached results come back without any
   // file fingerprinting.
   Check(reuse(Source("before"),models).Count==2,"Unchanged models were not reused");
   Put(fixture,"Data/textures/armor/a.dds","texture changed");
   // A different source forces dependency checks; only a's texture changed, so only armor/b.nif
   // survives.
   var changed=reuse(Source("after texture"),models);
   Check(changed.Keys.SequenceEqual(new[]{models[1]}),"Texture change did not invalidate only its model");
   Put(fixture,"MO2/mods/Gear/meshes/armor/b.nif","winning replacement");
   // The new file under the Gear mod is expected to change the winning fingerprint of b's mesh, so
   // b fails too, while a still fails from the texture change.
   Check(reuse(Source("after override"),models).Count==0,"Changed winning provider was reused");
   var priority=Source("before"); priority.roots=priority.roots.Reverse().ToArray();
   Check(!CatalogModelCache.SameResources(priority,manifest.source),"Mod priority ignored");
   var archive=Source("before"); archive.names=new[]{"Skyrim.esm","Added.esp"};
   Check(!CatalogModelCache.SameResources(archive,manifest.source),"Archive activation ignored");
   // armor/new.nif is absent from the snapshot parts, so Reuse skips it before any lookup.
   Check(!reuse(Source("before"),new[]{"armor/new.nif"}).Any(),"New model marked prechecked");
   File.AppendAllText(modelFile,"broken");
   // The appended text breaks the stored hash, so the cache file is ignored; with a different
   // source there is no health fallback, leaving zero results.
   Check(reuse(Source("different"),models).Count==0,"Corrupt per-model cache trusted");
   manifest.auditVersion=0;manifest.hashes.Clear();Check(reuse(Source("before"),models).Count==0,"Legacy catalog without verified decoder reused");
   Check(reuse(Source("changed"),models).Count==0,"Legacy cache reused after resource change");
   // The cancel delegate throws on its first call at the top of Reuse, and the exception must
   // reach this catch rather than be swallowed.
   var cancelled=false;try{CatalogModelCache.Reuse(fixture,profile,Source("before"),snapshot,models,()=>{throw new OperationCanceledException();},null);}catch(OperationCanceledException){cancelled=true;}
   Check(cancelled,"Cache validation ignores cancellation");
   manifest.auditVersion=999;Check(reuse(Source("before"),models).Count==0,"Unknown decoder version reused");
   foreach(var rel in new[]{"MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/hero.json","MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/hero.json.abcd.tmp","MO2/mods/Bridge/Scripts/NRCharacterBridge.pex"})Check(!Launcher.CatalogChangeRelevant(Path.Combine(fixture,rel)),"Unrelated file schedules resource scan");
   foreach(var rel in new[]{"MO2/profiles/Test/modlist.txt","MO2/mods/Gear/meshes/a.nif","MO2/mods/Gear/textures","MO2/mods/Gear"})Check(Launcher.CatalogChangeRelevant(Path.Combine(fixture,rel)),"Resource change ignored");
   // The benchmark runs against the real root and current profile, not the fixture.
   var benchProfile=Playthroughs.Current(root);
   var captureClock=System.Diagnostics.Stopwatch.StartNew();
   var benchSource=CatalogStore.Capture(root,benchProfile,true,null,null);
   var benchSnapshot=CatalogStore.Read(root,benchProfile);
   var captureMs=captureClock.ElapsedMilliseconds;
   var benchParts=CatalogStore.Json().Deserialize<Dictionary<string,PreviewPart[]>>(benchSnapshot.parts);
   // The model list is normalized the same way as Reuse's active set, so that every listed model
   // can be matched.
   var benchModels=benchParts.Values.SelectMany(p=>p).SelectMany(p=>new[]{p.male,p.female}).Where(p=>!string.IsNullOrWhiteSpace(p)).Select(p=>p.Replace('\\','/').ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   captureClock.Restart();
   var benchReused=CatalogModelCache.Reuse(root,benchProfile,benchSource,benchSnapshot,benchModels,null,null);
   var reuseMs=captureClock.ElapsedMilliseconds;
   var benchCompatible=CatalogModelCache.RuntimeCompatible(benchSnapshot.manifest,PreviewRuntime.Fingerprint(root));
   // An incompatible runtime must reuse nothing; with a compatible runtime and identical resources
   // every model must be reused; other cases are recorded but not asserted.
   if(!benchCompatible)Check(benchReused.Count==0,"Unverified real decoder cache reused");
   else if(CatalogModelCache.SameResources(benchSource,benchSnapshot.manifest.source))Check(benchReused.Count==benchModels.Length,"Current real resources cannot reuse prior audit");
   var report=Path.Combine(root,"_CodexNotes/wardrobe-reset-cache-20261006/cache-benchmark.json");
   Directory.CreateDirectory(Path.GetDirectoryName(report));File.WriteAllText(report,CatalogStore.Json().Serialize(new{models=benchModels.Length,reused=benchReused.Count,captureMs,cacheReuseMs=reuseMs,sameSource=benchSnapshot.manifest!=null&&benchSnapshot.manifest.source.stamp==benchSource.stamp,decoderCompatible=benchCompatible}));
   File.WriteAllText(note,"PASS: same resources reused; texture-only and winning-provider changes invalidate affected model; priority and archive activation guarded; new model, corrupted cache, incompatible decoder, cancellation; legacy migration requires a fresh decoder audit; character JSON excluded from watcher; actual cache benchmark without publishing. Models="+benchModels.Length+", reused="+benchReused.Count+", capture ms="+captureMs+", reuse ms="+reuseMs);
  }catch(Exception ex){File.WriteAllText(note,"FAIL: "+ex);Environment.ExitCode=1;}
 }
}
