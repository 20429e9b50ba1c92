/*
 * Plans, without writing, the move of retired KreatE settings files to their canonical paths.
 * RetiredAssets, CanonicalAssets and Symbols are matched by index, and each file's global Symbol
 * entry must match before the file is used. For each retired file the plan may add its canonical
 * copy and always adds its removal; an updated selection file follows. Changes whose Before and
 * After are equal are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxleZo.Updater {
 internal static class KreateMigration {
  internal static readonly string[] Symbols=new[]{"Skyrim.esm|d4886","Dawnguard.esm|14551","NAT-ENB.esp|593f"};

  static void Identity(byte[] data,int index){
   // Anything over 1048576 bytes is refused before decoding. Only the text before the first line
   // starting with "[" is searched, so "Symbol=X\r\n[S]\r\nSymbol=Y" yields one global match, X.
   // Zero or several matches, or a value that differs ignoring case and surrounding spaces, throw.
   if(data.Length>1048576) throw new IOException("Слишком большой файл настроек KreatE.");
   string text=FileTransaction.Decode(data);
   string global=Regex.Split(text,@"(?m)^\[")[0];
   var symbols=Regex.Matches(global,@"(?mi)^\s*Symbol\s*=\s*([^\r\n]+)");
   if(symbols.Count!=1 || !symbols[0].Groups[1].Value.Trim().Equals(Symbols[index],StringComparison.OrdinalIgnoreCase))
    throw new IOException("Изменённая запись KreatE требует отдельной проверки: "+EnbStyles.RetiredAssets[index]);
  }
  /// <summary>
  /// True only when the latest journal is complete and has exactly one entry for the path, and that
  /// entry created the file (Before null) with an After equal to the hash of the current bytes, so
  /// the file still holds what that update wrote.
  /// </summary>
  static bool SeededNow(string root,string path,byte[] current){
   string txid=DistributionUpdate.Latest(root);
   if(txid==null) return false;
   var journal=DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(DistributionProtocol.SafePath(root,txid+"/journal.json",true)));
   if(journal==null || journal.Files==null || journal.State!="complete") return false;
   var matches=journal.Files.Where(e=>e.Path.Equals(path,StringComparison.OrdinalIgnoreCase)).ToArray();
   if(matches.Length>1) throw new IOException("Повреждён журнал установки KreatE.");
   return matches.Length==1 && matches[0].Before==null && matches[0].After==DistributionProtocol.Hash(current);
  }
  public static FileChange[] Plan(string root){
   var changes=new List<FileChange>();
   byte[][] legacy=EnbStyles.RetiredAssets.Select(p=>FileTransaction.Read(Maintenance.SafePath(root,p))).ToArray();
   if(legacy.All(b=>b==null)) return changes.ToArray();
   var selection=EnbStyles.Selection(root);
   for(int i=0;i<legacy.Length;i++){
    byte[] old=legacy[i]; if(old==null) continue;
    Identity(old,i);
    string clean=EnbStyles.CanonicalAssets[i];
    byte[] now=FileTransaction.Read(Maintenance.SafePath(root,clean));
    if(now!=null) Identity(now,i);
    // The canonical file takes the legacy content only when it is absent or still as the last
    // update seeded it; otherwise the existing copy is kept, and the retired file is removed in
    // every case.
    if(now==null || SeededNow(root,clean,now)) changes.Add(new FileChange(clean,now,old));
    // The retired record is removed after its replacement is planned.
    changes.Add(new FileChange(EnbStyles.RetiredAssets[i],old,null));
   }
   if(selection!=null && selection.Files.Any(p=>EnbStyles.RetiredAssets.Contains(p,StringComparer.OrdinalIgnoreCase))){
    var clean=new EnbSelection{Id=selection.Id,Files=selection.Files.Select(p=>{
      int j=Array.FindIndex(EnbStyles.RetiredAssets,a=>a.Equals(p,StringComparison.OrdinalIgnoreCase));
      // Retired names are mapped to their canonical counterparts, duplicates are dropped
      // case-insensitively and the list is sorted, so a selection naming both a retired file and
      // its replacement ends with one entry.
      return j<0?p:EnbStyles.CanonicalAssets[j];}).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray()};
    string path="IxleZo/enb-selection.json";
    changes.Add(new FileChange(path,FileTransaction.Read(Maintenance.SafePath(root,path)),FileTransaction.Bytes(FileTransaction.Json.Serialize(clean))));
   }
   return changes.Where(c=>!FileTransaction.Equal(c.Before,c.After)).ToArray();
  }
 }
}
