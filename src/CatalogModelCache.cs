/*
 * Decides which model audit results from the previous catalog generation can be kept instead of
 * re-auditing. Reuse first requires a manifest with the current audit version, no snapshot warning
 * and a matching runtime fingerprint; otherwise it returns nothing. It loads the stored
 * model-results.json only if its hash matches the manifest. Each requested model that appears in
 * the snapshot parts is then kept. With identical resources, the cached result is kept, or one is
 * rebuilt from the snapshot health. Otherwise a cached result is kept only if every recorded
 * dependency still has the same fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelbeLio;

internal sealed class CatalogDocument{public int schema=1;public WardrobeItem[] items;public Dictionary<string,string> plugins=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}
internal sealed class CatalogBuild{public CatalogDocument document=new CatalogDocument();public Dictionary<string,PreviewPart[]> parts=new Dictionary<string,PreviewPart[]>(StringComparer.OrdinalIgnoreCase);public Dictionary<string,string> races=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);public Dictionary<string,string> issues=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}
internal static class CatalogModelCache {
 /// <summary>
 /// Reuse returns nothing for any manifest whose auditVersion differs from this value.
 /// </summary>
 public const int Version=2;
 internal static bool Compatible(CatalogManifest manifest){return manifest!=null && manifest.auditVersion==Version;}
 /// <summary>
 /// An empty or null fingerprint never counts as compatible, even if the manifest stores the same
 /// empty value.
 /// </summary>
 internal static bool RuntimeCompatible(CatalogManifest manifest,string fingerprint){return Compatible(manifest) && !string.IsNullOrEmpty(fingerprint) && manifest.runtimeFingerprint==fingerprint;}
 /// <summary>
 /// For example, "Armor\A.nif" becomes "armor/a.nif"; null becomes "".
 /// </summary>
 static string Normal(string p){return (p??"").Replace('\\','/').ToLowerInvariant();}
 /// <summary>
 /// Roots and names must match in order, so reversing the roots or adding one name makes sources
 /// differ; an empty resources string never matches.
 /// </summary>
 internal static bool SameResources(CatalogSource a,CatalogSource b){return a!=null&&b!=null&&!string.IsNullOrEmpty(a.resources)&&a.resources==b.resources&&a.roots!=null&&b.roots!=null&&a.names!=null&&b.names!=null&&a.roots.SequenceEqual(b.roots,StringComparer.OrdinalIgnoreCase)&&a.names.SequenceEqual(b.names,StringComparer.OrdinalIgnoreCase);}
 public static Dictionary<string,CatalogModelResult> Reuse(string root,string profile,CatalogSource source,CatalogSnapshot snapshot,string[] models,Action cancel,Action<string> progress){
  var result=new Dictionary<string,CatalogModelResult>(StringComparer.OrdinalIgnoreCase);
  var manifest=snapshot.manifest;
  // The caller signals cancellation by having this delegate throw; it is also invoked before each
  // model and each dependency check.
  if(cancel!=null)cancel();
  if(!Compatible(manifest)||snapshot.warning!=null||!RuntimeCompatible(manifest,PreviewRuntime.Fingerprint(root)))return result;
  var groups=CatalogStore.Json().Deserialize<Dictionary<string,PreviewPart[]>>(snapshot.parts);
  var active=new HashSet<string>(groups.Values.SelectMany(p=>p).SelectMany(p=>new[]{p.male,p.female}).Where(p=>!string.IsNullOrWhiteSpace(p)).Select(Normal),StringComparer.OrdinalIgnoreCase);
  var health=CatalogStore.Json().Deserialize<PreviewHealth>(snapshot.health);
  var cached=new Dictionary<string,CatalogModelResult>(StringComparer.OrdinalIgnoreCase);
  string expected;
  // The file must exist, be at most 128,000,000 bytes and match the recorded hash; entries with no
  // model or an unknown status are dropped, and a later duplicate replaces an earlier one.
  if(manifest.auditVersion==Version && manifest.hashes.TryGetValue("model-results.json",out expected)){
   var path=Path.Combine(CatalogStore.Generation(CatalogStore.Folder(root,profile),manifest.generation),"model-results.json");
   try{
    if(File.Exists(path)&&new FileInfo(path).Length<=128000000&&Maintenance.HashFile(path)==expected)
     foreach(var r in CatalogStore.Json().Deserialize<CatalogModelResult[]>(File.ReadAllText(path)))
      if(r!=null&&!string.IsNullOrEmpty(r.model)&&new[]{"ok","invisible","error"}.Contains(r.status))
       cached[Normal(r.model)]=r;
   }catch(ArgumentException){}
   catch(IOException){}
   catch(InvalidOperationException){}
  }
  bool oneSource=SameResources(source,manifest.source);
  PreviewAssets assets=null;
  int done=0;
  foreach(var raw in models){
   if(cancel!=null)cancel();
   var model=Normal(raw);
   if(!active.Contains(model))continue;
   CatalogModelResult prior;
   cached.TryGetValue(model,out prior);
   if(oneSource){
    if(prior==null)
     prior=new CatalogModelResult{model=model,status=health.models.TryGetValue(model,out var error)?"error":health.invisible.ContainsKey(model)?"invisible":"ok",error=error,textures=health.textures.ContainsKey(model)?new[]{health.textures[model]}:new string[0]};
    result[model]=prior;
   }else if(prior!=null&&prior.dependencies!=null&&prior.dependencies.Count>0){
    // The mesh must itself be a dependency: "armor/a.nif" is looked up as "meshes/armor/a.nif",
    // while a path already starting with "meshes/" is used as is.
    var required=prior.dependencies.ContainsKey(model.StartsWith("meshes/")?model:"meshes/"+model);
    if(required){
     // Assets are created once, and only when some model actually needs fingerprinting.
     if(assets==null)assets=new PreviewAssets(root,profile,false);
     var same=true;
     foreach(var pair in prior.dependencies){
      if(cancel!=null)cancel();
      // The first changed fingerprint, or a read or argument error, rejects the model and stops
      // checking its remaining dependencies.
      try{if(assets.Fingerprint(pair.Key)!=pair.Value){same=false;break;}}
      catch(IOException){same=false;break;}
      catch(ArgumentException){same=false;break;}
     }
     if(same)result[model]=prior;
    }
   }
   // Only models in the active set reach this count, while the total shown is the full requested
   // length.
   if(++done%100==0&&progress!=null)progress("Сверяем прежнюю проверку моделей: "+done+" / "+models.Length);
  }
  return result;
 }
}
