/*
 * Tests resuming Stage from a payload already on disk, in ordinary and prepared-tree modes across
 * eight scenarios, giving 16 runs, each in its own root. Each run plans a one-file release larger
 * than one block, plants the staged file and its pack, and stages against a local range server.
 * The callback injects faults at the first checking report. Every run must make no HTTP request,
 * move no network bytes and publish nothing before Apply. DistributionScanStamp records length and
 * UTC write and creation ticks so a file can be compared without rereading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal static class DistributionResumeCacheTests {
    /// <summary>
    /// Phase reported while the reused payload is checked; faults are injected only in it.
    /// </summary>
    const string Checking="Проверка сохранённой подготовки";
    static void Check(bool condition,string message){ if(!condition)throw new Exception(message);}    
    /// <summary>
    /// Resolves through SafePath with inspection, so fixture paths get the same checks and
    /// prefixing as the code under test.
    /// </summary>
    static string At(string root,string relative){return DistributionProtocol.SafePath(root,relative,true);}    
    static void Put(string root,string relative,byte[] bytes){FileTransaction.Write(At(root,relative),bytes);}    
    /// <summary>
    /// Tree mode expects the file at the tree's path; otherwise at the staged file named by its
    /// hash.
    /// </summary>
    static string Prepared(DistributionPlan plan){return plan.PreparedTree!=null?plan.PreparedTree.FilePath(plan.Release.Files[0]):At(plan.Root,".velrelix-update/staged/"+plan.Release.Files[0].Hash);}    
    /// <summary>
    /// Both the target file and a pending record must be absent, the state before Apply publishes.
    /// </summary>
    static void Unpublished(DistributionPlan plan){Check(!File.Exists(At(plan.Root,plan.Release.Files[0].Path)),"resume cache: payload published before successful Apply");Check(!File.Exists(At(plan.Root,".velrelix-update/pending.json")),"resume cache: unexpected pending transaction");}
    internal static void Run(string fixture,List<string>results){
        string tests=Path.Combine(fixture,"Resume cache"), log=Path.Combine(fixture,"resume-cache-tests.txt"); Directory.CreateDirectory(tests);
        // The log is started before any run, so a crash leaves the RUNNING marker in place.
        List<string>lines=new List<string>();File.WriteAllText(log,"RUNNING native Stage/Apply resume cache checks\r\n",new System.Text.UTF8Encoding(true));
        // One byte more than BlockSize, so the payload does not fit in one block.
        byte[] packed=new byte[DistributionProtocol.BlockSize+1];new Random(17832).NextBytes(packed);byte[] body;
        DistributionRelease release=DistributionTests.Release(packed,"Data/resume-cache.bin",out body);DistributionFile file=release.Files[0];
        try {
            foreach(bool prepared in new[]{false,true}) {
            foreach(string scenario in new[]{"valid","missing-file","missing-directory","same-length-corruption","cancellation","sharing","post-stage-drift","callback-missing-error"}) {
                string mode=(prepared?"tree/":"ordinary/")+scenario; string root=Path.Combine(tests,(prepared?"tree-":"ordinary-")+scenario);
                // An empty root must plan one change, no local reuse and one full pack.
                DistributionPlan plan=DistributionUpdate.Scan(root,release,CancellationToken.None,null,false);
                Check(plan.Changes.Count==1&&plan.Local.Count==0&&plan.FullPacks.Count==1,"resume cache: unexpected synthetic plan");
                // With the staged payload and the whole pack planted, Stage has every byte
                // locally.
                string staged=At(root,".velrelix-update/staged/"+file.Hash);Put(root,".velrelix-update/staged/"+file.Hash,packed);
                Put(root,".velrelix-update/packs/"+Path.GetFileNameWithoutExtension(release.Chunks[0].Pack),body);
                // A fixed write time lets the valid run prove the cache was not rewritten.
                DateTime stamp=new DateTime(2020,1,2,3,4,5,DateTimeKind.Utc);File.SetLastWriteTimeUtc(staged,stamp);
                // Flipping the first and last bits keeps the length but changes the hash, and the
                // time is restored, so only content checking can catch it.
                if(scenario=="same-length-corruption"){byte[]wrong=(byte[])packed.Clone();wrong[0]^=1;wrong[wrong.Length-1]^=1;File.WriteAllBytes(staged,wrong);File.SetLastWriteTimeUtc(staged,stamp);Check(new FileInfo(staged).Length==file.Size&&DistributionProtocol.FileHash(staged)!=file.Hash,"resume cache: corruption injection missing");}
                bool reachedSnapshot=false,cancelledDuringRead=false;FileStream held=null;Exception caught=null;List<DistributionProgress>progress=new List<DistributionProgress>();
                using(CancellationTokenSource cancel=new CancellationTokenSource()) { Action<DistributionProgress>callback=e=>{
                    progress.Add(e); if(e.Phase!=Checking)return;
                    // The first checking report with Done at 0 is the injection point, used once.
                    if(!reachedSnapshot&&e.Done==0){
                        reachedSnapshot=true;Check(File.Exists(staged),"resume cache: staged file absent before race injection");
                        if(scenario=="missing-file"||scenario=="missing-directory") {
                            // Deletion is limited to the isolated staged folder holding only this
                            // file.
                            string parent=Path.GetDirectoryName(staged);Check(Path.GetFullPath(parent)==Path.GetFullPath(Path.Combine(root,".velrelix-update","staged")),"resume cache: deletion outside isolated staged directory");
                            Check(Directory.GetFiles(parent).Length==1&&Directory.GetDirectories(parent).Length==0,"resume cache: unexpected staged directory contents");File.Delete(staged);if(scenario=="missing-directory")Directory.Delete(parent,false);Check(!File.Exists(staged),"resume cache: file deletion did not occur");
                        } else if(scenario=="sharing") held=new FileStream(staged,FileMode.Open,FileAccess.ReadWrite,FileShare.None);
                        else if(scenario=="callback-missing-error") throw new DirectoryNotFoundException("fixture progress callback must propagate");
                    }
                    // Cancels once, after bytes are reported, so the cancel lands mid-read.
                    if(scenario=="cancellation"&&e.Done>0&&!cancelledDuringRead){cancelledDuringRead=true;cancel.Cancel();}
                };
                using(DistributionTests.RangeServer server=new DistributionTests.RangeServer(body,false)) {
                    // Exceptions are kept for per-scenario checks; the held stream is closed
                    // before the hash checks reopen the file.
                    try {DistributionUpdate.Stage(plan,server.Url,cancel.Token,callback,true,null,prepared);}catch(Exception x){caught=x;}finally{if(held!=null)held.Dispose();}
                    Check(reachedSnapshot,"resume cache: intended post-snapshot callback not reached for "+mode);Check(server.Starts.Count==0,"resume cache: verified cached payload unexpectedly requested HTTP for "+mode);
                    Check(progress.All(e=>e.NetworkBytes<=0),"resume cache: nonzero network traffic for "+mode);Check((plan.PreparedTree!=null)==prepared,"resume cache: requested preparation mode not exercised for "+mode);Unpublished(plan);
                    if(scenario=="cancellation") {
                        Check(cancelledDuringRead&&caught is OperationCanceledException,"resume cache: cancellation swallowed or wrong exception for "+mode);Check(DistributionProtocol.FileHash(staged)==file.Hash,"resume cache: cancelled read changed staging");
                    } else if(scenario=="sharing") {
                        // Low 16 bits of HResult equal 32, the Windows sharing-violation code;
                        // missing-file types are excluded so a locked cache is not taken for a
                        // missing one.
                        Check(caught is IOException&&!(caught is FileNotFoundException)&&!(caught is DirectoryNotFoundException)&&(caught.HResult&0xffff)==32,"resume cache: sharing error swallowed or wrong exception for "+mode);Check(DistributionProtocol.FileHash(staged)==file.Hash,"resume cache: failed shared read changed staging");
                    } else if(scenario=="callback-missing-error") {
                        // A callback's exception must come out unchanged, not be handled as a
                        // missing cache.
                        Check(caught is DirectoryNotFoundException&&caught.Message=="fixture progress callback must propagate","resume cache: callback error swallowed by cache-read catch");Check(DistributionProtocol.FileHash(staged)==file.Hash,"resume cache: callback failure changed staging");
                    } else {
                        // The remaining five scenarios must succeed, rebuilding from the pack
                        // where the cache is gone or wrong.
                        if(caught!=null)throw new Exception("resume cache scenario failed: "+mode,caught);string preparedPath=Prepared(plan);
                        Check(DistributionProtocol.FileHash(preparedPath)==file.Hash&&new FileInfo(preparedPath).Length==file.Size,"resume cache: rebuilt/reused bytes differ for "+mode);
                        Check(progress.Last().PrepareDone==plan.StageBytes,"resume cache: preparation did not complete for "+mode);
                        if(scenario=="valid")Check(File.GetLastWriteTimeUtc(preparedPath)==stamp,"resume cache: valid cache unnecessarily rewritten");
                        if(scenario=="post-stage-drift") {
                            // The prepared bytes are changed after staging with a newer time;
                            // Apply must throw IOException and publish nothing.
                            byte[] different=(byte[])packed.Clone();different[0]^=1;File.WriteAllBytes(preparedPath,different);File.SetLastWriteTimeUtc(preparedPath,stamp.AddDays(1));bool rejected=false;
                            try{DistributionUpdate.Apply(plan,null,null,null,null,null,null);}catch(IOException){rejected=true;}Check(rejected,"resume cache: post-stage corruption accepted by Apply");Unpublished(plan);
                        } else {
                            DistributionUpdate.Apply(plan,null,null,null,null,null,null);Check(DistributionProtocol.FileHash(At(root,file.Path))==file.Hash,"resume cache: Apply published wrong bytes for "+mode);
                        }
                    }
                }
                }
                // Rewritten after each pass so a later failure keeps earlier PASS lines.
                string row="PASS resume cache: "+mode+"; exact hashes, no HTTP, normal transaction boundaries";lines.Add(row);results.Add(row);File.WriteAllLines(log,lines,new System.Text.UTF8Encoding(true));
            }
            }
            lines.Add("ALL PASS: 16 native resume cache scenarios");File.WriteAllLines(log,lines,new System.Text.UTF8Encoding(true));
        } catch(Exception x){File.WriteAllLines(log,lines.Concat(new[]{"FAIL: "+x}),new System.Text.UTF8Encoding(true));throw;}
    }
}
/// <summary>
/// Null for missing files and reparse points; Hash is filled only when the caller supplies one.
/// </summary>
internal sealed class DistributionScanStamp {
    public string Hash; public long Length,Ticks,Created;
    internal static DistributionScanStamp Read(string path,string hash=null) {
        FileInfo info=new FileInfo(path);if(!info.Exists||(info.Attributes&FileAttributes.ReparsePoint)!=0)return null;
        return new DistributionScanStamp{Hash=hash,Length=info.Length,Ticks=info.LastWriteTimeUtc.Ticks,Created=info.CreationTimeUtc.Ticks};
    }
    /// <summary>
    /// Compares length and both timestamps only, ignoring Hash.
    /// </summary>
    internal bool Same(DistributionScanStamp other){return other!=null&&Length==other.Length&&Ticks==other.Ticks&&Created==other.Created;}
}
