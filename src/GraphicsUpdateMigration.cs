/*
 * Carries shared graphics files from the latest completed update journal into per-profile graphics
 * saves, but only where it can prove the profile's copy was not changed by the user. Updates reads
 * the latest journal and accepts an entry only when its before hash matches a hash from older
 * completed journals or the first style package. The after bytes come from a verified rollback
 * payload copy, which is captured on demand from a pending change, a staged file or the live file.
 * Pending writes then override or join the list. Plan rebases profiles with it and keeps warnings,
 * and Allowed checks a snapshot rewrite against the same rebase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
internal static class GraphicsUpdateMigration
{
    /// <summary>
    /// Static and shared across calls; Plan clears it first, then stores up to ten joined warnings,
    /// or null when there are none.
    /// </summary>
    internal static string LastWarning;
    static string At(string root,string path){ return DistributionProtocol.SafePath(root,path,true); }
    /// <summary>
    /// A null hash means no image and yields null; a bad digest, a missing file, a file over 64 MiB
    /// or a hash mismatch all throw, unlike Candidate, which returns null.
    /// </summary>
    static byte[] ReadBounded(string root,string path,string hash)
    {
        if(hash==null) return null; if(!DistributionProtocol.Digest(hash)) throw new IOException("Некорректный хеш обновления графики.");
        var full=At(root,path); if(!File.Exists(full) || new FileInfo(full).Length>64L*1024*1024) throw new IOException("Недоступен файл для переноса обновления графики: "+path);
        var data=File.ReadAllBytes(full); if(DistributionProtocol.Hash(data)!=hash) throw new IOException("Файл обновления графики изменился: "+path);
        return data;
    }
    // Reads a candidate file only if its contents match the expected hash; a mismatch is never saved.
    static byte[] Candidate(string root,string path,string hash)
    {
        // Sharing allows writers and deletes, so the code reads exactly Length bytes and then
        // requires end of stream, rejecting a file that changed size mid-read; Win32 codes 32 and
        // 33 (sharing and lock violations) count as unavailable, and other IO errors propagate.
        var full=At(root,path); try{using(var stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete)){ long length=stream.Length; if(length>64L*1024*1024) return null; var data=new byte[(int)length]; int offset=0,count; while(offset<data.Length && (count=stream.Read(data,offset,data.Length-offset))>0) offset+=count; return offset==data.Length && stream.ReadByte()==-1 && DistributionProtocol.Hash(data)==hash?data:null;}}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}catch(IOException ex){int code=ex.HResult&0xFFFF; if(code==32 || code==33) return null; throw;}
    }
    /// <summary>
    /// Uses the payload copy when it exists; otherwise, only when capture is set, it tries the
    /// pending change's Before bytes, then the staged file, then the live file. The first match is
    /// written into the payload and read back through ReadBounded, so the result is exactly what is
    /// stored on disk.
    /// </summary>
    static byte[] AfterImage(string root,string latest,DistributionJournalEntry entry,FileChange setup,bool capture)
    {
        var rollback=latest+"/graphics-payload/"+entry.After; if(File.Exists(At(root,rollback))) return ReadBounded(root,rollback,entry.After);
        if(!capture) return null;
        byte[] data = setup!=null && setup.Before!=null && setup.Before.Length<=64L*1024*1024 && DistributionProtocol.Hash(setup.Before)==entry.After ? setup.Before : null;
        if(data==null) data=Candidate(root,".velrelix-update/staged/"+entry.After,entry.After);
        if(data==null) data=Candidate(root,entry.Path,entry.After);
        if(data==null) return null;
        FileTransaction.Write(At(root,rollback),data); return ReadBounded(root,rollback,entry.After);
    }
    static Dictionary<string,string> PreviousHashes(string root,DistributionJournal payload)
    {
        // Several successive graphics saves contain an identical before snapshot. Search the
        // whole completed journal chain instead of assuming the source version is only N-1.
        var previous=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); string cursor=payload.Previous; var visited=new HashSet<string>(StringComparer.Ordinal); long bytes=0L;
        // Walks from the newest journal backward. The first hash recorded for a path wins, so
        // newer completed saves take priority.
        while(!string.IsNullOrEmpty(cursor))
        {
            // A cursor that does not match the rollback folder pattern, or that repeats, throws;
            // this also breaks cycles.
            if(!Regex.IsMatch(cursor,@"^\.velrelix-update/rollback/[0-9]{8}-[0-9]{6}-[0-9a-f]{32}$") || !visited.Add(cursor)) throw new IOException("Некорректный источник предыдущей графики.");
            if(visited.Count>128) break;
            var journalPath=At(root,cursor+"/journal.json"); if(!File.Exists(journalPath)) break;
            // Hitting a size cap ends the walk quietly and keeps the hashes found so far.
            long length=new FileInfo(journalPath).Length; bytes+=length; if(length>160L*1024*1024 || bytes>512L*1024*1024) break;
            // A journal newer than the payload ends the walk; InstalledHashes passes long.MaxValue
            // so that no journal is cut off.
            var older=DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(journalPath)); if(older==null||older.Files==null || older.Files.Length>600000 || older.Sequence>payload.Sequence) break;
            if(older.State=="complete")
            {
                var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var entry in older.Files.Where(e=>e!=null && GraphicsProfileSync.IsSharedPath(e.Path)))
                {
                    // Within one journal a path may appear only once.
                    if(!seen.Add(entry.Path)) throw new IOException("Повтор файла предыдущей графики.");
                    if(entry.After!=null && !DistributionProtocol.Digest(entry.After)) throw new IOException("Повреждён хеш предыдущей графики.");
                    // A null After is stored as well, so a path recorded as deleted still claims
                    // its slot.
                    if(!previous.ContainsKey(entry.Path)) previous.Add(entry.Path,entry.After);
                }
            }
            else if(older.State!="rolled-back") break;
            cursor=older.Previous;
        }
        return previous;
    }
    internal static Dictionary<string,string> InstalledHashes(string root)
    {
        // The synthetic journal's Previous is the latest journal itself, so its hashes are
        // included; Updates starts one step older, from the latest journal's Previous.
        return PreviousHashes(root,new DistributionJournal{Previous=DistributionUpdate.Latest(root),Sequence=long.MaxValue});
    }
    static FileChange[] Updates(string root,IEnumerable<FileChange> pending,bool capture=false,List<string> warnings=null)
    {
        var latest=DistributionUpdate.Latest(root); if(latest==null) return new FileChange[0];
        // Only a complete latest journal can be carried over; any other state throws.
        var payload=DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(At(root,latest+"/journal.json"))); if(payload==null||payload.State!="complete"||payload.Files==null) throw new IOException("Нет завершённого журнала для переноса настроек графики.");
        // The style package is loaded lazily, at most once, and only when a hash lookup in the
        // journals fails.
        var incoming=pending==null?new FileChange[0]:pending.ToArray(); var result=new List<FileChange>(); long total=0L; var previous=PreviousHashes(root,payload); Dictionary<string,byte[]> full=null; bool loaded=false;
        foreach(var entry in payload.Files.Where(e=>e!=null && GraphicsProfileSync.IsSharedPath(e.Path)))
        {
            // && binds tighter than ||, so either malformed hash throws.
            if(entry.Before!=null && !DistributionProtocol.Digest(entry.Before) || entry.After!=null && !DistributionProtocol.Digest(entry.After)) throw new IOException("Некорректный хеш обновления графики.");
            // Apply only the exact image for which the personal file was already customized. Never
            // fall through to the updated archive and silently reset a per-profile choice.
            if(entry.Before!=null){ string previousHash; bool customized=previous.TryGetValue(entry.Path,out previousHash) && previousHash==entry.Before; if(!customized)
            {
                // Treat only the exact known vanilla-like predecessor as the profile's pristine state.
                if(!loaded){ loaded=true; try{full=EnbStyles.Package(root,EnbStyles.All[0]);}catch(IOException) { } }
                // A package that fails to load leaves full null, so the entry is skipped with a
                // warning rather than throwing.
                byte[] baseline; customized=full!=null && full.TryGetValue(entry.Path,out baseline) && DistributionProtocol.Hash(baseline)==entry.Before;
            } if(!customized){ if(warnings!=null) warnings.Add("Сохранённые личные настройки оставлены без замены: нет подтверждённой прежней версии «"+entry.Path+"»."); continue; } }
            // Two pending changes for the same path make SingleOrDefault throw; entries with a
            // null After skip the lookup and carry a deletion.
            byte[] after=null; if(entry.After!=null){ var setup=incoming.SingleOrDefault(c=>c.Path.Equals(entry.Path,StringComparison.OrdinalIgnoreCase)); after=AfterImage(root,latest,entry,setup,capture); if(after==null){ if(warnings!=null) warnings.Add("Настройки графики сохранены без замены: нет проверенной копии обновления «"+entry.Path+"»."); continue; } }
            // The stored before image must still match entry.Before; all images together may total
            // 512 MiB before the migration throws.
            byte[] before=ReadBounded(root,latest+"/before/"+entry.Path,entry.Before); total+=(before==null?0:before.Length)+(after==null?0:after.Length); if(total>512L*1024*1024) throw new IOException("Слишком большой перенос сохранённых настроек графики.");
            result.Add(new FileChange(entry.Path,before,after));
        }
        foreach(var change in incoming.Where(c=>GraphicsProfileSync.IsSharedPath(c.Path)))
        {
            // A current per-profile write must win over an older restored stage journal.
            var overridden=result.SingleOrDefault(c=>c.Path.Equals(change.Path,StringComparison.OrdinalIgnoreCase));
            // The journal's Before is kept with the pending After, and the merged change moves to
            // the end of the list.
            if(overridden!=null){ result.Remove(overridden); result.Add(new FileChange(overridden.Path,overridden.Before,change.After)); } else result.Add(change);
        }
        return result.ToArray();
    }
    internal static FileChange[] Plan(string root,IEnumerable<FileChange> pending)
    {
        LastWarning=null;
        // Without a profile that holds the graphics archive, there is nothing to rebase.
        var profiles=At(root,"MO2/profiles"); if(!Directory.Exists(profiles) || !Directory.GetDirectories(profiles).Any(d=>File.Exists(Path.Combine(d,"IxleZo-graphics.zip")))) return new FileChange[0];
        // Capture is on here, so missing payload copies are created and skipped entries are
        // reported.
        var warnings=new List<string>(); var updates=Updates(root,pending,true,warnings); var result=GraphicsProfileSync.Rebase(root,updates,warnings);
        LastWarning=warnings.Count==0?null:string.Join("\n",warnings.Take(10)); return result;
    }
    internal static bool Allowed(string root,string path,byte[] before,byte[] after,IEnumerable<FileChange> pending)
    {
        // Only snapshot paths with real, differing before and after images can qualify.
        if(!GraphicsProfileSync.IsSnapshotPath(path) || before==null || after==null || FileTransaction.Equal(before,after)) return false;
        // Updates runs without capture, so this check never writes payload copies.
        return FileTransaction.Equal(after,GraphicsProfileSync.RebaseSnapshot(root,before,Updates(root,pending)));
    }
}
