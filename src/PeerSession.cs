/*
 * Runs a background peer-exchange session: it joins a coordinator service, polls it for sharing
 * peers and SDP signals, builds PeerWire links through an offer/answer exchange, and serves chunk
 * fetches over ready links. A worker thread started in the constructor owns the join, poll and
 * signal loop. Fetch runs on caller threads and reads the shared link table under the same gate
 * lock. A 25-second session lease and a 25-second lease per link gate every action: expired links
 * are dropped, and an expired session is reset and rejoined. A failed direct link this side opened
 * can be retried through a relay URI from the coordinator's grant, and all uploads are paced by
 * one PeerUploadLimit.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Collections.Specialized;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Net;using System.Net.Sockets;using System.Reflection;using System.Runtime.InteropServices;using System.Security.AccessControl;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;using System.Security.Principal;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Windows;using System.Windows.Controls;using System.Windows.Media;
/// <summary>
/// Join reply: session id, STUN URI, lease in seconds and an opaque relay grant that is handed to
/// PeerIce.Parse.
/// </summary>
sealed class PeerJoin {public string session;public string stun;public int lease;public object turn;}
sealed class PeerMember {public string id;public bool share;}sealed class PeerSignal{public string sender;public string kind;public string sdp;}
/// <summary>
/// Poll reply: sharing peers, SDP signals addressed to this session, peers the coordinator reports
/// as connected, the renewed lease and a relay grant.
/// </summary>
sealed class PeerPoll{public PeerMember[] peers;public PeerSignal[] signals;public string[] connected;public int lease;public object turn;}
/// <summary>
/// Sends each coordinator operation through AccessClient.PeerRequest as an anonymous payload named
/// by the operation; Signal and Leave discard the reply.
/// </summary>
sealed class PeerCoordinator : IPeerCoordinator
{
    public PeerJoin Join(string catalog,bool share,CancellationToken stop)
    {
        return AccessClient.PeerRequest<PeerJoin>("join",new{catalog=catalog,share=share,protocol=1},stop);
    }
    public PeerPoll Poll(string session,bool share,string[] connected,CancellationToken stop)
    {
        return AccessClient.PeerRequest<PeerPoll>("poll",new{session=session,share=share,connected=connected},stop);
    }
    public void Signal(string session,string target,string kind,string sdp,CancellationToken stop)
    {
        AccessClient.PeerRequest<object>("signal",new{session=session,target=target,kind=kind,sdp=sdp},stop);
    }
    public void Leave(string session,CancellationToken stop)
    {
        AccessClient.PeerRequest<object>("leave",new{session=session},stop);
    }
}
/// <summary>
/// Paces uploads with a virtual clock shared by every link: each Wait reserves transfer time for
/// its bytes at the current rate, then sleeps until that reserved slot ends.
/// </summary>
sealed class PeerUploadLimit
{
    readonly Func<int> limit;
    readonly object sync=new object();
    double next;
    internal PeerUploadLimit(Func<int> limit){this.limit=limit;}
    internal void Wait(int count,CancellationToken stop)
    {
        double deadline;
        lock(sync)
        {
            double now=PeerSession.Now;
            // The limit callback is in KiB/s and is clamped to 256..16384, so a zero or negative
            // preference still allows 256 KiB/s.
            int kibibytes=Math.Max(256,Math.Min(16384,limit()));
            // Example: at 1024 KiB/s a 65536-byte write adds 0.0625 s. If next is already ahead,
            // the write queues behind it; otherwise the slot starts now, so idle time is not
            // banked as credit.
            next=Math.Max(next,now)+count/(double)(kibibytes*1024);
            deadline=next;
        }
        // Sleeps in steps of 1 to 25 ms and wakes early on cancellation, which then throws
        // OperationCanceledException.
        while(deadline>PeerSession.Now)
        {
            if(stop.WaitHandle.WaitOne(Math.Min(25,Math.Max(1,(int)((deadline-PeerSession.Now)*1000)))))
            {
                stop.ThrowIfCancellationRequested();
            }
        }
    }
}
sealed class PeerSession:IDisposable
{
    /// <summary>
    /// Until is the link's lease deadline, NextSignal delays a retried send, RemoteSdp skips a
    /// repeated remote description, and SignalNode is the link's place in the round-robin send
    /// queue.
    /// </summary>
    sealed class Link{internal PeerWire Wire;internal double Until;internal double NextSignal;internal bool ReportedReady;internal string RemoteSdp;internal LinkedListNode<Link> SignalNode;}
    internal readonly string Root;readonly Thread worker;readonly IPeerCoordinator coordinator;readonly Func<string,byte[]> read;readonly Func<string,int,byte[],byte[]> decode;readonly Func<PeerPreferences> preferences;readonly PeerUploadLimit throttle;readonly string catalog;readonly object gate=new object();readonly Dictionary<string,Link> links=new Dictionary<string,Link>();readonly Dictionary<string,double> retry=new Dictionary<string,double>();readonly LinkedList<Link> signals=new LinkedList<Link>();readonly PeerRelayPolicy relayRetry=new PeerRelayPolicy();readonly PeerRelayPending relayPending=new PeerRelayPending();readonly CancellationTokenSource stop=new CancellationTokenSource();readonly Action<string> trace;
    string session,stun;PeerIce ice;double leaseUntil,nextJoin;volatile bool disposed;long received,sent;int discovered;
    string status="Ищем игроков…";
    /// <summary>
    /// Monotonic seconds taken from Stopwatch; every deadline in this file uses this clock rather
    /// than wall time.
    /// </summary>
    internal static double Now{get{return Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency;}}
    internal long Received{get{return Interlocked.Read(ref received);}}internal long Sent{get{return Interlocked.Read(ref sent);}}
    /// <summary>
    /// Counts only ready links whose own lease and the session lease are both still valid.
    /// </summary>
    internal int Connected{get{lock(gate){return links.Values.Count(l=>l.Wire.Ready&&l.Until>Now&&leaseUntil>Now);}}}
    internal int Discovered{get{lock(gate){return discovered;}}}
    internal int Pending{get{lock(gate){return links.Values.Count(l=>!l.Wire.Ready&&!l.Wire.Failed&&l.Until>Now&&leaseUntil>Now);}}}
    internal bool Available{get{return !disposed&&leaseUntil>Now;}}
    internal string Status{get{lock(gate){return status;}}}
    /// <summary>
    /// Each public constructor binds the chunk reader and decoder for one release format; the
    /// decoder rebuilds a chunk descriptor so decoding receives the expected hash and size.
    /// </summary>
    internal PeerSession(string root,DistributionRelease release,string catalog,Func<PeerPreferences> preferences,IPeerCoordinator coordinator,Action<string> trace=null,PeerUploadLimit uploadLimit=null):this(root,catalog,new PeerChunks(root,release).Read,(hash,size,body)=>PeerChunks.Decode(body,new DistributionChunk{Hash=hash,Size=size}),preferences,coordinator,trace,uploadLimit){}
    internal PeerSession(string root,RfadRelease release,string catalog,Func<PeerPreferences> preferences,IPeerCoordinator coordinator,Action<string> trace=null,PeerUploadLimit uploadLimit=null):this(root,catalog,new RfadPeerChunks(root,release).Read,(hash,size,body)=>RfadPeerChunks.Decode(body,new RfadChunk{Hash=hash,Size=size}),preferences,coordinator,trace,uploadLimit){}
    PeerSession(string root,string catalog,Func<string,byte[]> read,Func<string,int,byte[],byte[]> decode,Func<PeerPreferences> preferences,IPeerCoordinator coordinator,Action<string> trace,PeerUploadLimit uploadLimit)
    {
        // Without a shared limiter, the upload rate is read from the preferences on every Wait.
        Root=root;this.catalog=catalog;this.preferences=preferences;this.coordinator=coordinator;this.trace=trace;this.read=read;this.decode=decode;throttle=uploadLimit??new PeerUploadLimit(()=>preferences().UploadKiB);
        worker=new Thread(Run){IsBackground=true,Name="VELRELIX peer exchange"};worker.Start();
    }
    /// <summary>
    /// PeerWire calls this before serving a peer. It rechecks sharing and both leases each time, so
    /// turning sharing off or a lapsed lease stops uploads without tearing down the link.
    /// </summary>
    bool Allowed(Link link)
    {
        return !disposed&&!stop.IsCancellationRequested&&preferences().Share&&leaseUntil>Now&&link.Until>Now;
    }
    bool CanDownload(Link link)
    {
        return !disposed&&!stop.IsCancellationRequested&&preferences().Download&&leaseUntil>Now&&link.Until>Now;
    }
    void RefreshIce(object grant)
    {
        // A null grant keeps a grant that is still usable and clears an unusable one; a trace is
        // written only when availability flips.
        bool had=ice!=null&&ice.UriAt(Now)!=null;
        if(grant!=null)ice=PeerIce.Parse(grant,Now);else if(!had)ice=null;
        bool have=ice!=null&&ice.UriAt(Now)!=null;
        if(had!=have)Trace(have?"relay_grant_available":"relay_grant_unavailable");
    }
    void Trace(string text)
    {
        if(trace==null)return;
        try{trace(text);}catch{}
    }
    Link Add(string id,bool relayOffer=false)
    {
        // A relay URI is used only when the remote offer uses relay or a relay retry is active for
        // this peer, and only if a grant is held; otherwise the wire is created with the STUN URI
        // and no relay.
        string relay=(relayOffer||relayRetry.Active(id,Now))&&ice!=null?ice.UriAt(Now):null;
        // A new link gets a 25 s lease, which is extended when the coordinator lists the peer as
        // connected or when a remote description is applied.
        Link link=new Link{Until=Now+25};
        link.Wire=new PeerWire(id,stun,read,()=>Allowed(link),throttle.Wait,n=>Interlocked.Add(ref sent,n),relay);
        links.Add(id,link);
        relayPending.Remove(id);
        // Mutates links and signals, so callers hold gate; Run and DownloadPeers call it inside
        // the lock.
        link.SignalNode=signals.AddLast(link);
        return link;
    }
    void Remove(Link link)
    {
        links.Remove(link.Wire.Remote);
        // The node may already have left the queue after a successful send, hence the List check.
        if(link.SignalNode.List!=null)signals.Remove(link.SignalNode);
    }
    /// <summary>
    /// Makes at most one pass, moving each inspected node to the back so a link that is not yet
    /// ready doesn't block the others. Returns the first link with gathered candidates, an unsent
    /// description, a due retry time and valid leases.
    /// </summary>
    Link TakeSignal()
    {
        lock(gate)
        {
            int count=signals.Count;
            while(count-->0)
            {
                var node=signals.First;signals.RemoveFirst();signals.AddLast(node);var link=node.Value;
                if(link.Wire.Gathered&&!link.Wire.DescriptionSent&&Now>=link.NextSignal&&link.Until>Now&&leaseUntil>Now)return link;
            }
            return null;
        }
    }
    /// <summary>
    /// Accepts exactly 32 lowercase hex characters; used for session and peer ids.
    /// </summary>
    static bool Id(string value)
    {
        return value!=null&&Regex.IsMatch(value,"^[0-9a-f]{32}$");
    }
    void Reset()
    {
        // State is cleared under the lock and wires are disposed outside it. Leave is then sent
        // with a 2 s timeout and any failure is ignored; retry backoffs are kept.
        string oldSession=session;session=null;ice=null;Link[] old;
        lock(gate){old=links.Values.ToArray();links.Clear();signals.Clear();relayRetry.Clear();relayPending.Clear();leaseUntil=0;discovered=0;}
        foreach(Link link in old)link.Wire.Dispose();
        if(oldSession!=null)try{using(var leave=new CancellationTokenSource(2000))coordinator.Leave(oldSession,leave.Token);}catch{}
    }
    /// <summary>
    /// A signal rejected with invalid_request and HTTP 400, 409 or 429 drops the link instead of
    /// retrying the send.
    /// </summary>
    internal static bool TargetFailure(AccessRequestException error)
    {
        return error.Code=="invalid_request"&&(error.HttpStatus==400||error.HttpStatus==409||error.HttpStatus==429);
    }
    static string Failure(Exception error)
    {
        AccessRequestException access=error as AccessRequestException;
        return access==null?error.GetType().Name:"http="+access.HttpStatus+", code="+access.Code;
    }
    void Drop(Link link,string reason,bool tryRelay=false)
    {
        Trace("link_closed: "+reason+", phase="+link.Wire.Phase+", native="+link.Wire.NativeState+", "+link.Wire.DiagnosticTiming);
        // A relay retry is armed only if relay was requested, this side initiated, the link was
        // direct, downloads are allowed and the policy agrees. It is scheduled only with a usable
        // grant, which shortens the peer's backoff from 30 s to 2 s.
        bool arm,relayRetryNow;lock(gate){arm=tryRelay&&link.Wire.Initiator&&!link.Wire.UsesRelay&&CanDownload(link)&&relayRetry.Arm(link.Wire.Remote,Now);relayRetryNow=arm&&ice!=null&&ice.UriAt(Now)!=null&&relayPending.Add(link.Wire.Remote,Now);Remove(link);retry[link.Wire.Remote]=Now+(relayRetryNow?2:30);if(relayRetryNow)Trace("relay_retry_armed");}
        link.Wire.Dispose();
    }
    /// <summary>
    /// Runs under gate. It first starts due relay retries for peers the coordinator lists as
    /// connected, undoing any new link that did not get a relay URI. It then offers to new sharing
    /// peers that are not in backoff.
    /// </summary>
    void DownloadPeers(PeerPoll reply,PeerPreferences pref)
    {
        foreach(string id in relayPending.Due(Now).Where(id=>reply.connected.Contains(id)))
        {
            if(!pref.Download||links.Count>=4)break;
            if(links.ContainsKey(id)){relayPending.Remove(id);continue;}
            Link link=Add(id);
            if(!link.Wire.UsesRelay)
            {
                Remove(link);link.Wire.Dispose();continue;
            }
            link.Wire.Offer();Trace("relay_retry_started");
        }
        foreach(PeerMember member in reply.peers)
        {
            // Outgoing links plus reserved relay slots are capped at 4; for example, with 3 links
            // and 1 reserved slot, no new offer is made.
            if(member==null||!pref.Download||!member.share||!Id(member.id)||member.id==session||links.ContainsKey(member.id)||links.Count+relayPending.Reserved(Now)>=4)continue;
            double retryAt;if(retry.TryGetValue(member.id,out retryAt)&&retryAt>Now)continue;
            Link link=Add(member.id);link.Wire.Offer();
        }
    }
    void Run()
    {
        // Each pass checks preferences, joins if needed, polls when due, applies signals, sweeps
        // links, sends at most one signal, then waits 80 ms.
        double nextPoll=0;
        try
        {
            while(!stop.IsCancellationRequested)
            {
                PeerPreferences pref=preferences();
                if(!pref.Download&&!pref.Share)
                {
                    Reset();
                    lock(gate)status="Обмен выключен";
                    // With both directions off, the session is left and the loop idles in 250 ms
                    // steps until preferences change or the object is disposed.
                    if(stop.Token.WaitHandle.WaitOne(250))break;
                    continue;
                }
                try
                {
                    if(session!=null&&leaseUntil<=Now)
                    {
                        Trace("lease_expired");Reset();nextJoin=Now+2;
                    }
                    if(session==null)
                    {
                        // nextJoin backs off rejoining: 2 s after a lease expiry, 30 s after an
                        // error.
                        if(Now<nextJoin){if(stop.Token.WaitHandle.WaitOne(100))break;continue;}
                        PeerJoin joined=coordinator.Join(catalog,pref.Share,stop.Token);
                        // An invalid id, a lease other than 25 or an unexpected STUN URI fails the
                        // join through the outer catch, which resets and waits 30 s.
                        if(joined==null||!Id(joined.session)||joined.lease!=25||joined.stun!="stun:peers.example:3478"&&joined.stun!=null)throw new IOException("Некорректный ответ службы обмена.");
                        session=joined.session;stun=joined.stun;RefreshIce(joined.turn);leaseUntil=Now+25;nextPoll=0;
                        Trace("join_ok");
                    }
                    if(Now>=nextPoll)
                    {
                        // wanted lists pending relay peers to ask the coordinator about; only
                        // peers with downloading on and a usable grant are marked as
                        // relay-capable.
                        string[] wanted;lock(gate)wanted=relayPending.Wanted(links.Keys,Now,pref.Download&&ice!=null&&ice.UriAt(Now)!=null);PeerPoll reply=null;bool transient=false;
                        try{reply=coordinator.Poll(session,pref.Share,wanted,stop.Token);}
                        catch(AccessRequestException access)
                        {
                            // A transient poll failure keeps the session and retries after 2 s;
                            // any other failure propagates and resets the session.
                            if(!access.Transient)throw;transient=true;
                            Trace("poll_retry: "+Failure(access));nextPoll=Now+2;
                            lock(gate)status="Служба обмена временно недоступна · повторяем подключение";
                        }
                        if(!transient)
                        {
                            // Replies are bounded to at most 4 peers, 16 signals and 8 connected
                            // ids; a larger reply fails the session.
                            if(reply==null||reply.lease!=25||reply.peers==null||reply.peers.Length>4||reply.signals==null||reply.signals.Length>16||reply.connected==null||reply.connected.Length>8)throw new IOException("Некорректный список игроков.");
                            leaseUntil=Now+25;RefreshIce(reply.turn);Trace("poll: seeders="+reply.peers.Length+", signals="+reply.signals.Length+", connected="+reply.connected.Length);
                            lock(gate)
                            {
                                discovered=reply.peers.Length;
                                relayPending.Confirm(wanted,reply.connected,Now,pref.Download&&ice!=null&&ice.UriAt(Now)!=null);
                                foreach(string connected in reply.connected){Link linked;if(links.TryGetValue(connected,out linked))linked.Until=Now+25;}
                                foreach(PeerSignal signal in reply.signals)
                                {
                                    // Skips signals from an invalid or own id, with a missing SDP
                                    // or an SDP over 12000 characters, or of an unknown kind.
                                    if(signal==null||!Id(signal.sender)||signal.sender==session||signal.sdp==null||signal.sdp.Length>12000)continue;
                                    if(signal.kind!="offer"&&signal.kind!="answer")continue;
                                    Link current;links.TryGetValue(signal.sender,out current);
                                    if(current!=null&&current.RemoteSdp==signal.sdp)continue;
                                    if(signal.kind=="offer")
                                    {
                                        if(!pref.Share)continue;
                                        if(current!=null)
                                        {
                                            // If both sides sent offers, the side with the
                                            // ordinally smaller session id keeps its own offer and
                                            // ignores the incoming one. The other side replaces
                                            // its link with an answering one. Example: session
                                            // "0a…" against sender "3f…" compares below zero, so
                                            // the incoming offer is ignored.
                                            if(current.Wire.Initiator&&string.CompareOrdinal(session,signal.sender)<0)continue;
                                            current.Wire.Dispose();Remove(current);current=null;
                                        }
                                        // Answered links may raise the total to 6, beyond the cap
                                        // of 4 for outgoing download links.
                                        if(links.Count>=6)continue;current=Add(signal.sender,PeerIce.OffersRelay(signal.sdp));
                                    }
                                    // An answer from a peer with no current link is ignored.
                                    if(current==null)continue;
                                    try{current.Wire.RemoteDescription(signal.sdp,signal.kind);current.RemoteSdp=signal.sdp;current.Until=Now+25;Trace("received_"+signal.kind+": "+PeerDiagnostics.SdpSummary(signal.sdp));}
                                    catch(OperationCanceledException){throw;}
                                    catch(Exception error){Drop(current,"remote_description_rejected: "+Failure(error));}
                                }
                                DownloadPeers(reply,pref);
                                status=links.Values.Any(l=>l.Wire.Ready)?"Игроки подключены":links.Count>0?"Найдены игроки · устанавливаем соединение":discovered>0?"Найдены игроки · ожидаем повторного подключения":pref.Share?"Готовы помогать · доступных игроков пока нет":"Доступных игроков пока нет";
                            }
                            // Polls every 4 s by default; a sent signal pulls the next poll
                            // forward to 0.3 s.
                            nextPoll=Now+4;
                        }
                    }
                    Link[] linkSnapshot;lock(gate)linkSnapshot=links.Values.ToArray();
                    foreach(Link link in linkSnapshot)
                    {
                        PeerWire wire=link.Wire;
                        // Failed or expired links are dropped; a wire marked RelayRetryEligible
                        // may be given a relay retry.
                        if(wire.Failed||link.Until<Now||leaseUntil<Now)Drop(link,wire.Failed?"native_or_phase_timeout":"authorization_expired",wire.RelayRetryEligible);else if(wire.Ready&&!link.ReportedReady){link.ReportedReady=true;Trace("link_ready");}
                    }
                    Link ready=TakeSignal();
                    if(ready!=null)
                    {
                        // BeginSignal is called before sending, while DescriptionSent is set only
                        // after success, so a transient failure leaves the link queued and retries
                        // after 3 s through NextSignal.
                        PeerWire wire=ready.Wire;string kind=wire.Initiator?"offer":"answer";string sdp=wire.Description();wire.BeginSignal();
                        try
                        {
                            coordinator.Signal(session,wire.Remote,kind,sdp,stop.Token);Trace("sent_"+kind+": "+PeerDiagnostics.SdpSummary(sdp));wire.DescriptionSent=true;lock(gate)signals.Remove(ready.SignalNode);nextPoll=Math.Min(nextPoll,Now+0.3);
                        }
                        catch(AccessRequestException access)
                        {
                            if(TargetFailure(access))Drop(ready,"target_rejected: "+Failure(access));else{if(!access.Transient)throw;Trace("signal_retry: "+Failure(access));ready.NextSignal=Now+3;}
                        }
                    }
                    // Bounds the backoff map by clearing it past 128 entries, which also forgets
                    // any pending backoffs.
                    if(retry.Count>128)retry.Clear();
                    // Wakes the poll early when the next relay retry comes due.
                    lock(gate)nextPoll=Math.Min(nextPoll,relayPending.NextFuture(Now));
                }
                catch(OperationCanceledException){break;}
                catch(Exception error)
                {
                    // Any other error resets the session and waits 30 s before rejoining.
                    Trace("session_retry: "+Failure(error));Reset();nextJoin=Now+30;
                    lock(gate)status="Обмен временно недоступен · повторим подключение";
                }
                if(stop.Token.WaitHandle.WaitOne(80))break;
            }
        }
        finally
        {
            // Runs on every exit path so the coordinator is told the session is leaving.
            Reset();
        }
    }
    internal byte[] Fetch(DistributionChunk chunk,CancellationToken cancellation,Action<long> network)
    {
        return Fetch(chunk.Hash,chunk.Size,cancellation,network);
    }
    internal byte[] Fetch(RfadChunk chunk,CancellationToken cancellation,Action<long> network)
    {
        return Fetch(chunk.Hash,chunk.Size,cancellation,network);
    }
    /// <summary>
    /// Accepts only chunks of 65536 to 4194304 bytes with a valid digest, and tries ready links in
    /// turn within one 30 s budget, giving each attempt the time left. A null body moves on to the
    /// next link, a link error ends the fetch, and a body that fails to decode is reported and the
    /// next link is tried.
    /// </summary>
    byte[] Fetch(string hash,int size,CancellationToken cancellation,Action<long> network)
    {
        cancellation.ThrowIfCancellationRequested();
        if(disposed||!preferences().Download||leaseUntil<Now||!DistributionProtocol.Digest(hash)||size<65536||size>4194304)return null;
        double deadline=Now+30;Link[] ready;
        lock(gate)ready=links.Values.Where(l=>l.Until>Now&&l.Wire.Ready).ToArray();
        foreach(Link link in ready)
        {
            cancellation.ThrowIfCancellationRequested();
            double left=deadline-Now;
            if(left<=0||disposed||stop.IsCancellationRequested||!preferences().Download||leaseUntil<=Now)break;
            if(link.Until<=Now||!link.Wire.Ready)continue;
            byte[] body;
            try
            {
                body=link.Wire.Fetch(hash,cancellation,n=>
                {
                    // Arriving bytes add to the session's received total and are passed to the
                    // optional callback.
                    Interlocked.Add(ref received,n);
                    if(network!=null)network(n);
                },left,()=>CanDownload(link));
            }
            catch(OperationCanceledException)
            {
                cancellation.ThrowIfCancellationRequested();break;
            }
            catch(ObjectDisposedException)
            {
                cancellation.ThrowIfCancellationRequested();break;
            }
            catch(IOException)
            {
                cancellation.ThrowIfCancellationRequested();break;
            }
            if(body==null)continue;
            if(Now>=deadline||!CanDownload(link))break;
            try
            {
                // The decoded chunk is discarded if the deadline passed or downloading was
                // disallowed during decoding.
                byte[] decoded=decode(hash,size,body);return Now<deadline&&CanDownload(link)?decoded:null;
            }
            catch
            {
                link.Wire.RejectContent();
            }
        }
        return null;
    }
    public void Dispose()
    {
        // Cancels, then waits for the worker to finish its final Reset before disposing the token
        // source, so the worker never uses a disposed token.
        if(disposed)return;disposed=true;stop.Cancel();worker.Join();stop.Dispose();
    }
}
