using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// exchange.log of the peer exchange. Only fixed-shape lines are kept: an event name, then
/// key=number or key=word items, so tokens, addresses, paths and URIs never reach the file.
/// </summary>
internal static class PeerDiagnostics
{
    private const int Limit=256*1024, MaxSdp=12000, MaxLines=256;
    private static readonly object Gate=new object();
    private static readonly Regex Safe=new Regex(@"^[a-z][a-z_]{0,63}:?(?: (?:[a-z][a-z0-9_]{0,31}=)?(?:-?[0-9]{1,10}|[A-Za-z_]{1,64})[,:]?)*\z",RegexOptions.CultureInvariant);
    private static readonly Regex Kind=new Regex(@"^[a-z]{1,16}\z",RegexOptions.CultureInvariant);

    internal static void Record(string directory,string kind,string text)
    {
        try
        {
            if(directory==null||kind==null||text==null||text.Length>1024||!Kind.IsMatch(kind)||!Safe.IsMatch(text))return;
            string line=DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture)+" "+kind+" "+text+"\n";
            lock(Gate)
            {
                Directory.CreateDirectory(directory);
                string log=Path.Combine(directory,"exchange.log");
                // A full log becomes the previous one, cut to its last 256 KiB.
                if(File.Exists(log)&&new FileInfo(log).Length>=Limit)
                {
                    byte[] tail;
                    using(FileStream input=new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                    {
                        tail=new byte[Math.Min(input.Length,Limit)];
                        input.Seek(-tail.Length,SeekOrigin.End);
                        for(int read=0,n;read<tail.Length;read+=n)if((n=input.Read(tail,read,tail.Length-read))==0)throw new EndOfStreamException();
                    }
                    FileTransaction.Write(Path.Combine(directory,"exchange.previous.log"),tail);
                    File.Delete(log);
                }
                File.AppendAllText(log,line);
            }
        }
        catch{}
    }

    /// <summary>
    /// A short code for the log; the message text may carry paths or tokens and is never used.
    /// </summary>
    internal static string Failure(Exception e)
    {
        if(e is IOException)return "io_failure";
        if(e is InvalidDataException||e is FormatException)return "invalid_data";
        if(e is UnauthorizedAccessException)return "access_denied";
        if(e is OperationCanceledException)return "cancelled";
        return "unexpected_failure";
    }

    /// <summary>
    /// Counts the candidates of an SDP by type, address family and transport; no text of the SDP
    /// is copied into the result.
    /// </summary>
    internal static string SdpSummary(string sdp)
    {
        int candidates=0,host=0,srflx=0,prflx=0,relay=0,ipv4=0,ipv6=0,ipOther=0,udp=0,tcp=0,other=0,malformed=0,truncated=0;
        sdp=sdp??"";
        if(sdp.Length>MaxSdp){sdp=sdp.Substring(0,MaxSdp);truncated=1;}
        for(int position=0,lines=0;position<sdp.Length;lines++)
        {
            if(lines==MaxLines){truncated=1;break;}
            int end=sdp.IndexOf('\n',position);
            if(end<0)end=sdp.Length;
            string line=sdp.Substring(position,end-position).TrimEnd('\r');
            position=end+1;
            if(!line.StartsWith("a=candidate:",StringComparison.Ordinal))continue;
            // foundation component transport priority address port "typ" type [extensions]
            string[] f=line.Split(' ');
            int port;
            if(f.Length<8||f[6]!="typ"||f[5].Length>5||!int.TryParse(f[5],NumberStyles.None,CultureInfo.InvariantCulture,out port)||port>65535){malformed++;continue;}
            candidates++;
            string type=f[7].ToLowerInvariant(),transport=f[2].ToLowerInvariant();
            bool known=true;
            if(type=="host")host++;else if(type=="srflx")srflx++;else if(type=="prflx")prflx++;else if(type=="relay")relay++;else known=false;
            if(transport=="udp")udp++;else if(transport=="tcp")tcp++;else known=false;
            if(!known)other++;
            System.Net.IPAddress address;
            if(Ipv4(f[4]))ipv4++;
            else if(f[4].IndexOf(':')>=0&&System.Net.IPAddress.TryParse(f[4],out address)&&address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6)ipv6++;
            else ipOther++;
        }
        return string.Format(CultureInfo.InvariantCulture,"candidates={0}, host={1}, srflx={2}, prflx={3}, relay={4}, ipv4={5}, ipv6={6}, ip_other={7}, udp={8}, tcp={9}, other={10}, malformed={11}, truncated={12}",
            candidates,host,srflx,prflx,relay,ipv4,ipv6,ipOther,udp,tcp,other,malformed,truncated);
    }

    private static bool Ipv4(string value)
    {
        string[] parts=value.Split('.');
        int part;
        if(parts.Length!=4)return false;
        foreach(string p in parts)if(p.Length==0||p.Length>3||!int.TryParse(p,NumberStyles.None,CultureInfo.InvariantCulture,out part)||part>255)return false;
        return true;
    }

    /// <summary>
    /// Phase times in whole milliseconds; -1 marks a phase not reached (or NaN), and very large
    /// values stop at int.MaxValue.
    /// </summary>
    internal static string Timing(double age,double gathered,double attempted,double sent,double remote)
    {
        return string.Format(CultureInfo.InvariantCulture,"age_ms={0}, gathered_ms={1}, attempted_ms={2}, sent_ms={3}, remote_ms={4}",
            Milliseconds(age),Milliseconds(gathered),Milliseconds(attempted),Milliseconds(sent),Milliseconds(remote));
    }

    private static int Milliseconds(double seconds)
    {
        if(double.IsNaN(seconds)||seconds<0)return -1;
        double value=seconds*1000;
        return value>=int.MaxValue?int.MaxValue:(int)value;
    }

    /// <summary>
    /// Called from native callback threads: keeps a bit per state 0..5 seen and the first of the
    /// problem states (3 disconnected, 4 failed, 5 closed).
    /// </summary>
    internal static void ObserveNativeState(ref int seenMask,ref int firstProblem,int state)
    {
        if(state<0||state>5)return;
        int old;
        do old=Volatile.Read(ref seenMask);
        while(Interlocked.CompareExchange(ref seenMask,old|1<<state,old)!=old);
        if(state>=3)Interlocked.CompareExchange(ref firstProblem,state,-1);
    }
}
