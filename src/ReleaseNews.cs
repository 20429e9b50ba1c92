/*
 * Fetches, checks, caches and reports release notes, and reads which release a local root last
 * installed. Fetch and LoadCache both pass the envelope through Accept, which decodes it with the
 * key. Given a previous snapshot, Accept also refuses an older sequence or a changed index at the
 * same sequence. Validate bounds the version and history fields, and Installed reads the header of
 * the latest update journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class ReleaseNote
{
    public string Version;
    public string Date;
    public string Title;
    public string SaveCompatibility;
    public long Sequence;
    public string[] Changes;
    /// <summary>
    /// Optional; when present, Validate requires one to three distinct values from a fixed set.
    /// </summary>
    public string[] Scopes;
}
internal sealed class ReleaseNewsSnapshot
{
    public DistributionIndex Index;
    public DateTime CheckedUtc;
}
internal sealed class ReleaseNewsCache
{
    public string Source;
    /// <summary>
    /// Base64 of the raw envelope, which is decoded and checked again on every load.
    /// </summary>
    public string Envelope;
    public string CheckedUtc;
}
// A new local root must be recognised before it has ever written release history.
internal sealed class InstalledRelease
{
    public string Version;
    public string State;
    public long Sequence;
}

internal static class ReleaseNews
{
    const string CachePath="IxleZo/Cache/release-news.json";

    internal static bool VersionValid(string value)
    {
        // A letter or digit followed by up to 63 letters, digits, '.', '_', '+' or '-', so at most
        // 64 characters.
        return value != null && Regex.IsMatch(value,"^[A-Za-z0-9][A-Za-z0-9._+-]{0,63}$");
    }
    static bool TextValid(string value,int maximum)
    {
        // Control characters, line breaks included, are refused, so each text stays on one line.
        return !string.IsNullOrWhiteSpace(value) && value.Length<=maximum &&
            !value.Any(char.IsControl);
    }
    /// <summary>
    /// Each note needs a unique version, a unique sequence from 1 to the index sequence, a
    /// yyyy-MM-dd date and bounded texts. The note at the index sequence must carry the index
    /// version, and the reverse also holds, so with index 1.4 at sequence 9, a note 1.4 at sequence
    /// 8 fails.
    /// </summary>
    internal static void Validate(DistributionIndex index)
    {
        if(!VersionValid(index.Version)) throw new IOException("Неверное обозначение версии.");
        if(index.History==null) return;
        if(index.History.Length>30) throw new IOException("Слишком длинная история обновлений.");
        var sequences=new HashSet<long>();
        var versions=new HashSet<string>(StringComparer.Ordinal);
        foreach(var note in index.History) {
            DateTime parsed;
            if(note==null || !VersionValid(note.Version) || note.Sequence<1 ||
                    note.Sequence>index.Sequence || !sequences.Add(note.Sequence) ||
                    !versions.Add(note.Version) || !DateTime.TryParseExact(note.Date,"yyyy-MM-dd",
                    CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed) ||
                    !TextValid(note.Title,100) || note.Changes==null || note.Changes.Length<1 ||
                    note.Changes.Length>12 || note.Changes.Any(c=>!TextValid(c,400)) ||
                    (note.SaveCompatibility!=null && !TextValid(note.SaveCompatibility,240)) ||
                    (note.Sequence==index.Sequence && note.Version!=index.Version) ||
                    (note.Version==index.Version && note.Sequence!=index.Sequence))
                throw new IOException("Повреждена история обновлений.");
            if(note.Scopes!=null && (note.Scopes.Length<1 || note.Scopes.Length>3 ||
                    note.Scopes.Distinct(StringComparer.Ordinal).Count()!=note.Scopes.Length ||
                    note.Scopes.Any(s=>s!="velrelix"&&s!="rfad"&&s!="launcher")))
                throw new IOException("Повреждены разделы истории обновлений.");
        }
    }
    internal static ReleaseNote[] Latest(DistributionIndex index)
    {
        // Returns at most three notes that VelrelixNote accepts, newest sequence first, or an
        // empty array when there is no index or history.
        return index==null || index.History==null ? new ReleaseNote[0] :
            index.History.Where(n=>CollectionRelease.VelrelixNote(index,n))
                .OrderByDescending(n=>n.Sequence).Take(3).ToArray();
    }
    /// <summary>
    /// With a previous snapshot at sequence 7 and version 1.2, a candidate at sequence 6, or at
    /// sequence 7 with version 1.3, throws. A candidate at 7 with 1.2 must serialize identically to
    /// the previous index, and only then does ValidateTransition run. Without a previous snapshot,
    /// decoding is the only check.
    /// </summary>
    internal static ReleaseNewsSnapshot Accept(byte[] envelope,string key,
            ReleaseNewsSnapshot previous,DateTime now)
    {
        var candidate=DistributionChannel.DecodeIndex(envelope,key);
        if(previous!=null && (candidate.Sequence<previous.Index.Sequence ||
                (candidate.Sequence==previous.Index.Sequence && candidate.Version!=previous.Index.Version)))
            throw new IOException("Сервер вернул устаревший указатель версии.");
        if(previous!=null && candidate.Sequence==previous.Index.Sequence &&
                DistributionProtocol.Json.Serialize(candidate)!=
                DistributionProtocol.Json.Serialize(previous.Index))
            throw new IOException("Сведения об уже проверенной версии изменились.");
        if(previous!=null) CollectionRelease.ValidateTransition(previous.Index,candidate);
        return new ReleaseNewsSnapshot{Index=candidate,CheckedUtc=now.ToUniversalTime()};
    }
    public static ReleaseNewsSnapshot Fetch(string root,ReleaseNewsSnapshot previous,
            CancellationToken stop)
    {
        var envelope=DistributionChannel.FetchNews(stop);
        var snapshot=Accept(envelope,DistributionChannel.PublicKey,previous,DateTime.UtcNow);
        // Cancellation is checked before saving, so a stopped fetch writes no cache.
        stop.ThrowIfCancellationRequested();
        // Notes remain authentic and useful if profile/cache permissions fail.
        try { SaveCache(root,envelope,snapshot.CheckedUtc,DistributionChannel.BaseAddress); }
        catch(IOException){ } catch(UnauthorizedAccessException){ }
        return snapshot;
    }
    internal static void SaveCache(string root,byte[] envelope,DateTime now,string source)
    {
        var path=DistributionProtocol.SafePath(root,CachePath,true);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var cache=new ReleaseNewsCache{Source=source,
            Envelope=Convert.ToBase64String(envelope),
            CheckedUtc=now.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture)};
        FileTransaction.Write(path,FileTransaction.Bytes(
            DistributionProtocol.Json.Serialize(cache)));
    }
    public static ReleaseNewsSnapshot LoadCache(string root)
    {
        return LoadCache(root,DistributionChannel.PublicKey,DistributionChannel.BaseAddress);
    }
    internal static ReleaseNewsSnapshot LoadCache(string root,string key,string source)
    {
        // Any failure here, including bad base64 or a failed decode, yields null rather than an
        // error.
        try {
            var path=DistributionProtocol.SafePath(root,CachePath,true);
            // Files over 128 KiB, and caches stored for another source address, are ignored.
            if(!File.Exists(path)||new FileInfo(path).Length>131072) return null;
            var cache=DistributionProtocol.Json.Deserialize<ReleaseNewsCache>(
                File.ReadAllText(path));
            DateTime checkedUtc;
            if(cache==null || cache.Source!=source || !DateTime.TryParseExact(cache.CheckedUtc,
                    "O",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out checkedUtc)
                    || checkedUtc.Kind!=DateTimeKind.Utc
                    || checkedUtc>DateTime.UtcNow.AddMinutes(5)) return null;
            // The cached envelope goes through the same Accept path as a fresh fetch, with no
            // previous snapshot and the stored check time.
            return Accept(Convert.FromBase64String(cache.Envelope),key,null,checkedUtc);
        } catch{ return null; }
    }
    /// <summary>
    /// Pending update or setup files give incomplete, and a missing latest.json gives local.
    /// Otherwise the journal of the update that DistributionUpdate.Latest names is read, and only a
    /// complete entry with a valid version and a positive sequence is returned as it is.
    /// </summary>
    public static InstalledRelease Installed(string root)
    {
        try {
            if(File.Exists(DistributionProtocol.SafePath(root,
                        ".velrelix-update/pending.json",true)) ||
                    File.Exists(DistributionProtocol.SafePath(root,
                        ".velrelix-update/setup-pending.json",true)))
                return new InstalledRelease{State="incomplete"};
            var latestPath=DistributionProtocol.SafePath(root,
                ".velrelix-update/latest.json",true);
            if(!File.Exists(latestPath)) return new InstalledRelease{State="local"};
            if(new FileInfo(latestPath).Length>4096)
                return new InstalledRelease{State="unknown"};
            var update=DistributionUpdate.Latest(root);
            if(update==null) return new InstalledRelease{State="unknown"};
            var journalPath=DistributionProtocol.SafePath(root,update+"/journal.json",true);
            string text;
            // Only the first 4096 characters are read, so the header before Files must fit within
            // them.
            using(var reader=new StreamReader(journalPath,Encoding.UTF8,true)) {
                var buffer=new char[4096];
                int count=reader.ReadBlock(buffer,0,buffer.Length);
                text=new string(buffer,0,count);
            }
            // Cutting at Files and closing the brace leaves a small object to parse:
            // '{"Version":"1.2","State":"complete","Sequence":5,"Files":[' becomes
            // '{"Version":"1.2","State":"complete","Sequence":5}'.
            var cut=Regex.Match(text,@",\s*""Files""\s*:");
            if(!cut.Success) return new InstalledRelease{State="unknown"};
            var item=DistributionProtocol.Json.Deserialize<InstalledRelease>(
                text.Substring(0,cut.Index)+"}");
            if(item==null || !VersionValid(item.Version) || item.Sequence<1)
                return new InstalledRelease{State="unknown"};
            // A rolled-back journal maps to "rollback", and every other non-complete state maps to
            // "incomplete", both without a version.
            return item.State=="complete" ? item : new InstalledRelease{
                State=item.State=="rolled-back" ? "rollback" : "incomplete"};
        } catch { return new InstalledRelease{State="unknown"}; }
    }
    internal static string Status(InstalledRelease installed,DistributionIndex available)
    {
        return CollectionRelease.Assess(installed,available).Status;
    }
    internal static string DisplayVersion(string version)
    {
        const string marker="-preview.";
        var point=version.IndexOf(marker,StringComparison.Ordinal);
        // Everything from "-preview." on is replaced by the preview label, so "2.1-preview.3"
        // shows as "2.1" followed by that label.
        return point<0 ? version : version.Substring(0,point)+" · тестовая";
    }
}
