/*
 * Self-test for the migration that replaces three retired asset aliases with canonical names, run
 * in a fresh scratch folder under root. Each scenario writes files, applies KreateMigration.Plan
 * through DistributionSetupJournal.CommitPost, checks the result, then calls Restore and checks
 * for exact rollback. Scenarios run in sequence on the same folder, so each depends on the state
 * the previous one leaves. The result is written to a marker file as PASS or FAIL, and a failure
 * sets the process exit code to 1.
 */
using System;
using System.IO;
using System.Linq;
using IxleZo.Updater;

internal static class KreateMigrationTests {
  /// <summary>
  /// A false condition throws, and the outer catch writes the message into the FAIL text.
  /// </summary>
  static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
  /// <summary>
  /// Paths go through SafePath before writing. The alias-only scenario passes null data to clear
  /// canonical files.
  /// </summary>
  static void Put(string root,string p,byte[] data){ FileTransaction.Write(DistributionProtocol.SafePath(root,p,true),data); }
  /// <summary>
  /// The Symbol line carries the i-th migration symbol and the label tells versions apart. For
  /// example, i=0 with "alias" gives "Symbol =
  /// &lt;Symbols[0]&gt;\r\n[DirAmbient]\r\nValue=alias\r\n".
  /// </summary>
  static byte[] Data(int i,string label){ return FileTransaction.Bytes("Symbol = "+KreateMigration.Symbols[i]+"\r\n[DirAmbient]\r\nValue="+label+"\r\n"); }
  /// <summary>
  /// An absent file reads as null, which the checks rely on.
  /// </summary>
  static byte[] Read(string root,string p){ return FileTransaction.Read(DistributionProtocol.SafePath(root,p,true)); }
  public static void Run(string root){
    string marker=Path.Combine(root,"_CodexNotes/kreate-migration-tests.txt");
    try{
      // A new GUID folder per run keeps runs separate. It is not deleted afterwards.
      string scratch=Path.Combine(root,"_CodexNotes/kreate-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(scratch);
      Check(KreateMigration.Plan(scratch).Length==0,"Empty installation was changed");
      // Both alias and canonical exist with different labels, so migration must drop the aliases
      // and keep the canonical content.
      for(int i=0;i<3;i++){ Put(scratch,EnbStyles.RetiredAssets[i],Data(i,"alias")); Put(scratch,EnbStyles.CanonicalAssets[i],Data(i,"effective")); }
      // The saved selection names retired files, so migration must rewrite it too.
      string selection=FileTransaction.Json.Serialize((object)new EnbSelection{Id="natural",Files=EnbStyles.RetiredAssets.ToArray()});
      Put(scratch,"IxleZo/enb-selection.json",FileTransaction.Bytes(selection));
      DistributionSetupJournal.CommitPost(scratch,KreateMigration.Plan(scratch));
      for(int i=0;i<3;i++){ Check(Read(scratch,EnbStyles.RetiredAssets[i])==null,"Alias remains"); Check(FileTransaction.Equal(Read(scratch,EnbStyles.CanonicalAssets[i]),Data(i,"effective")),"Effective canonical was replaced"); }
      Check(EnbStyles.Selection(scratch).Files.All(p=>!EnbStyles.RetiredAssets.Contains(p)),"Selection contains aliases");
      // A second plan right after the commit must be empty.
      Check(KreateMigration.Plan(scratch).Length==0,"Normalization not idempotent");
      DistributionSetupJournal.Restore(scratch);
      for(int i=0;i<3;i++) Check(FileTransaction.Equal(Read(scratch,EnbStyles.RetiredAssets[i]),Data(i,"alias")),"Rollback lost alias");
      Check(FileTransaction.Equal(Read(scratch,"IxleZo/enb-selection.json"),FileTransaction.Bytes(selection)),"Rollback lost selected style");

      // After the restore only aliases remain, so the commit must move alias content into the
      // canonical names.
      for(int i=0;i<3;i++) Put(scratch,EnbStyles.CanonicalAssets[i],null);
      DistributionSetupJournal.CommitPost(scratch,KreateMigration.Plan(scratch));
      for(int i=0;i<3;i++) Check(FileTransaction.Equal(Read(scratch,EnbStyles.CanonicalAssets[i]),Data(i,"alias")),"Alias-only author data lost");
      DistributionSetupJournal.Restore(scratch);
      for(int i=0;i<3;i++) Check(Read(scratch,EnbStyles.CanonicalAssets[i])==null,"Rollback failed to remove newly normalized file");

      // An older updater already wrote canonical files. Recovery must reverse that payload
      // before migration and then normalize the custom alias on a later commit.
      string transaction=".velrelix-update/rollback/"+"20261011-120000-"+Guid.NewGuid().ToString("N");
      // Each entry claims an earlier update created a canonical file (Before null) whose content
      // hashes to the seed data.
      var changes=Enumerable.Range(0,3).Select(i=>new DistributionJournalEntry{Path=EnbStyles.CanonicalAssets[i],Before=null,After=DistributionProtocol.Hash(Data(i,"seed"))}).ToArray();
      // latest.json points at the simulated transaction folder.
      Put(scratch,".velrelix-update/latest.json",FileTransaction.Bytes(FileTransaction.Json.Serialize((object)transaction)));
      Put(scratch,transaction+"/journal.json",FileTransaction.Bytes(FileTransaction.Json.Serialize((object)new DistributionJournal{Version="2.3.21",Sequence=2026101102L,State="complete",Files=changes})));
      // Seed content matches the journal hashes, so migration can treat it as updater payload
      // rather than a user edit.
      for(int i=0;i<3;i++) Put(scratch,EnbStyles.CanonicalAssets[i],Data(i,"seed"));
      var plan=KreateMigration.Plan(scratch);
      DistributionSetupJournal.CommitPost(scratch,plan);
      // The aliases restored by the previous scenario must replace the seed payload.
      for(int i=0;i<3;i++) Check(FileTransaction.Equal(Read(scratch,EnbStyles.CanonicalAssets[i]),Data(i,"alias")),"Old updater seed displaced author weather");
      DistributionSetupJournal.Restore(scratch);
      for(int i=0;i<3;i++) Check(FileTransaction.Equal(Read(scratch,EnbStyles.CanonicalAssets[i]),Data(i,"seed")),"Setup rollback not compatible with payload rollback");
      // This content no longer matches the journal hash, so the plan must leave this file out.
      Put(scratch,EnbStyles.CanonicalAssets[0],Data(0,"manual-after-update"));
      Check(!KreateMigration.Plan(scratch).Any(c=>c.Path==EnbStyles.CanonicalAssets[0]),"Later manual canonical edit was replaced");

      // An alias with a symbol outside Symbols must make Plan throw IOException instead of
      // deleting the file.
      Put(scratch,EnbStyles.RetiredAssets[0],FileTransaction.Bytes("Symbol = Another.esp|1234\n"));
      bool rejected=false;
      try{KreateMigration.Plan(scratch);}catch(IOException){rejected=true;}
      Check(rejected,"Unrelated custom identity was deleted");
      // The marker is written only after every check passes.
      Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker,"PASS: exact three aliases; canonical preservation; alias-only author data; selected-style normalization; idempotence; post-setup exact rollback; old-updater seed recovery; later user canonical edit; unknown identity rejection. No live game files modified.");
    }catch(Exception error){Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker,"FAIL: "+error); Environment.ExitCode=1;}
  }
}
