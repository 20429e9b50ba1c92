/*
 * Exercises a peer-to-peer chunk exchange end to end, using in-memory coordination and a loopback
 * HTTP server, and writes a pass or fail line under the given root. Run first calls the policy
 * checks and the connection-pool check. It then builds a donor folder holding one stored chunk and
 * an empty receiver folder, and joins two sessions through Coordinator objects that share one Hub,
 * so signals pass between them. Test flags on the receiver's Coordinator inject target errors, a
 * malformed offer, and transient, persistent and own-session poll failures. PeerRelayPolicy
 * separately keeps a bounded map of ids armed for a fixed 300-unit window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Threading;

static class PeerNetworkTests
{
    /// <summary>
    /// Handed to every session as its catalog; the final trace check also requires that it never
    /// appears in a logged diagnostic.
    /// </summary>
    private const string Catalog = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    /// <summary>
    /// Incremented by every Check and reset at the start of Run, so the result file reports how far
    /// a run got before failing.
    /// </summary>
    private static int checks;
    static void Check(bool value, string text) { checks++; if (!value) throw new Exception(text); }
    /// <summary>
    /// Polls the condition with SpinWait.SpinUntil until it holds or the timeout in milliseconds
    /// (14 seconds by default) runs out, then reports failure through Check.
    /// </summary>
    static void Wait(Func<bool> value, string text, int timeout = 14000) { Check(SpinWait.SpinUntil(value, timeout), text); }
    /// <summary>
    /// The NegotiationExpired cases pin boundaries rather than exact limits: with every phase
    /// argument at -1, 23.5 is alive and 35.1 expired; values 24 and 25 push the limit past 74 but
    /// not past 75.1; adding 55 moves it past 99 but not past 100.1; and 131 is expired even with
    /// late phase values.
    /// </summary>
    static void Policies()
    {
        Check(!PeerWire.NegotiationExpired(23.5, -1, -1, -1, -1), "STUN transaction was cut off");
        Check(PeerWire.NegotiationExpired(35.1, -1, -1, -1, -1), "gathering lacks finite limit");
        Check(!PeerWire.NegotiationExpired(30, 24, 25, -1, -1), "answer delay cut off");
        Check(!PeerWire.NegotiationExpired(74, 24, 25, -1, -1), "remote gathering plus polling not allowed");
        Check(PeerWire.NegotiationExpired(75.1, 24, 25, -1, -1), "answer lacks finite limit");
        Check(!PeerWire.NegotiationExpired(99, 24, 25, 55, -1), "connectivity checks cut off");
        Check(PeerWire.NegotiationExpired(100.1, 24, 25, 55, -1), "connectivity lacks finite limit");
        Check(PeerWire.NegotiationExpired(131, 125, 126, 127, -1), "negotiation lacks overall limit");
        Check(!PeerWire.NegotiationExpired(25, 0, -1, -1, -1), "queued peer consumed active signal window");
        Check(!PeerWire.NegotiationExpired(29, 0, -1, -1, 15), "first signal attempt lost its retry window");
        Check(PeerWire.NegotiationExpired(30.1, 0, -1, -1, 15), "active signal retries lack finite limit");
        Check(PeerWire.NegotiationExpired(130.1, 0, -1, -1, -1), "queued peer escaped overall deadline");
        // TargetFailure must be true for 409 and 429 only with the invalid_request code, so the
        // session's own expiry and a global rate limit are not blamed on the target peer.
        Check(PeerSession.TargetFailure(new AccessRequestException("fixture", 409, "invalid_request", null)), "target gone not isolated");
        Check(PeerSession.TargetFailure(new AccessRequestException("fixture", 429, "invalid_request", null)), "target queue not isolated");
        Check(!PeerSession.TargetFailure(new AccessRequestException("fixture", 409, "peer_session_expired", null)), "own expiry mistaken for target error");
        Check(!PeerSession.TargetFailure(new AccessRequestException("fixture", 429, "rate_limited", null)), "global limit mistaken for target queue");
        Check(!new AccessRequestException("fixture", 401, "access_denied", null).Transient, "auth failure treated as transient");
        Check(new AccessRequestException("fixture", 0, "transport_unavailable", null).Transient, "network failure not retryable");
        Check(new AccessRequestException("fixture", 503, "bad\ncode", null).Code == "unknown", "error code not sanitized");
        // Port 1 is never contacted here; these requests exist only to inspect the connection
        // group and ServicePoint limit that ConfigureControlRequest applies.
        HttpWebRequest peer = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1/peer");
        HttpWebRequest access = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:1/access");
        AccessClient.ConfigureControlRequest(peer, true);
        AccessClient.ConfigureControlRequest(access, false);
        Check(!string.IsNullOrEmpty(peer.ConnectionGroupName) && peer.ConnectionGroupName != access.ConnectionGroupName, "control requests share download/renewal pool");
        Check(peer.ServicePoint.ConnectionLimit >= 4, "two collection control capacity unavailable");
    }
    /// <summary>
    /// No proxy and 1.2-second timeouts, so a request starved behind a full pool surfaces as a
    /// timeout instead of stalling the run.
    /// </summary>
    private static HttpWebRequest PoolRequest(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = null; request.Timeout = 1200; request.ReadWriteTimeout = 1200;
        return request;
    }
    /// <summary>
    /// Two /block requests fill a two-connection limit. A plain request must then time out, while
    /// the peer and renewal requests configured by ConfigureControlRequest must still get 200 OK,
    /// showing they use their own connection groups.
    /// </summary>
    private static void PoolIsolation()
    {
        using (PoolServer server = new PoolServer())
        {
            HttpWebRequest first = PoolRequest(server.Url + "block1");
            HttpWebRequest second = PoolRequest(server.Url + "block2");
            first.ServicePoint.ConnectionLimit = 2;
            IAsyncResult firstResult = null, secondResult = null;
            try
            {
                firstResult = first.BeginGetResponse(null, null);
                secondResult = second.BeginGetResponse(null, null);
                // Blocked counts server handlers parked on the release event; 2 means both
                // connections of the default group are held open.
                Wait(() => server.Blocked == 2, "download slots did not saturate", 5000);
                bool baselineBlocked = false;
                try { using (PoolRequest(server.Url + "baseline-control").GetResponse()) { } }
                catch (WebException error) { baselineBlocked = error.Status == WebExceptionStatus.Timeout; }
                Check(baselineBlocked, "baseline control unexpectedly bypassed saturated default pool");
                HttpWebRequest peer = PoolRequest(server.Url + "peer");
                AccessClient.ConfigureControlRequest(peer, true);
                peer.ServicePoint.ConnectionLimit = 2;
                using (HttpWebResponse response = (HttpWebResponse)peer.GetResponse()) Check(response.StatusCode == HttpStatusCode.OK, "peer control starved behind downloads");
                HttpWebRequest renewal = PoolRequest(server.Url + "renewal");
                AccessClient.ConfigureControlRequest(renewal, false);
                renewal.ServicePoint.ConnectionLimit = 2;
                using (HttpWebResponse response = (HttpWebResponse)renewal.GetResponse()) Check(response.StatusCode == HttpStatusCode.OK, "renewal control starved behind downloads");
                // Confirms both blocking requests were still parked when the control requests
                // succeeded, so their success did not come from freed slots.
                Check(server.Blocked == 2, "fixture downloads ended before control proof");
            }
            finally
            {
                // Abort before EndGetResponse so the End calls finish promptly; the parked server
                // handlers are released only when the server is disposed.
                first.Abort();
                second.Abort();
                if (firstResult != null) try { using (first.EndGetResponse(firstResult)) {} } catch (WebException) {}
                if (secondResult != null) try { using (second.EndGetResponse(secondResult)) {} } catch (WebException) {}
            }
        }
    }
    internal static void Run(string root)
    {
        Directory.CreateDirectory(root); checks = 0;
        List<string> events = new List<string>();
        Action<string> output = delegate(string text) { lock (events) events.Add(text); };
        try {
            Policies(); PoolIsolation();
            // The fixed seed 919 yields the same 128 KiB payload every run.
            byte[] data = new byte[131072]; new Random(919).NextBytes(data);
            byte[] stored; DistributionRelease release = DistributionTests.Release(data, "Data/network-fixture.bsa", out stored); DistributionChunk chunk = release.Chunks[0];
            string donor = Path.Combine(root, "donor"), receiver = Path.Combine(root, "receiver");
            Directory.CreateDirectory(Path.Combine(donor, ".velrelix-update/cache")); Directory.CreateDirectory(receiver);
            // The cache file is named by the chunk's StoredHash and holds the stored form from
            // DistributionTests.Release, which gives the seeder something to serve.
            File.WriteAllBytes(Path.Combine(donor, ".velrelix-update/cache/" + chunk.StoredHash), stored);
            // Both coordinators share one Hub, so each session sees the other as a sharing member,
            // and signals sent to one node are drained by the other's polls.
            Hub hub = new Hub(); Coordinator first = new Coordinator(hub), second = new Coordinator(hub);
            using (PeerSession seeder = new PeerSession(donor, release, Catalog, delegate { return new PeerPreferences { Share = true, UploadKiB = 16384 }; }, first, output, null)) {
                using (PeerSession client = new PeerSession(receiver, release, Catalog, delegate { return new PeerPreferences { Share = true, Download = true, UploadKiB = 16384 }; }, second, output, null)) {
                    Wait(() => client.Connected == 1 && seeder.Connected == 1, "fixture native channel not ready");
                    Check(client.Fetch(chunk, CancellationToken.None, null).SequenceEqual(data), "initial payload differs");
                    // A nonzero TargetStatus adds a fake member whose signal attempt throws that
                    // status. The sleep gives the session time to react before checking that the
                    // channel and its single Join survived.
                    second.TargetStatus = 409; Wait(() => second.TargetErrors == 1, "target-gone race not exercised"); Thread.Sleep(150);
                    Check(client.Connected == 1 && second.Joins == 1, "target409 dropped healthy channel/session");
                    Check(client.Fetch(chunk, CancellationToken.None, null).SequenceEqual(data), "transfer lost after target409");
                    second.TargetStatus = 429; Wait(() => second.TargetErrors == 2, "target-queue error not exercised"); Thread.Sleep(150);
                    Check(client.Connected == 1 && second.Joins == 1, "target429 dropped healthy channel/session");
                    // Injects one offer with unparsable SDP; the session must log
                    // remote_description_rejected and keep its channel.
                    second.BadOffer = true;
                    Wait(() => { lock (events) return events.Any(s => s.Contains("remote_description_rejected")); }, "invalid remote offer not rejected");
                    Check(client.Connected == 1 && second.Joins == 1, "invalid remote SDP dropped healthy channel/session");
                    // One transient poll failure does not withdraw a still-valid local lease.
                    second.FailPolls = 1; Wait(() => second.TransientPolls == 1, "transient poll not exercised");
                    Thread.Sleep(150);
                    Check(client.Connected == 1 && client.Available && second.Joins == 1, "single transient poll dropped still-authorized channel");
                    Check(client.Fetch(chunk, CancellationToken.None, null).SequenceEqual(data), "transfer lost after transient poll");
                    // With every poll failing, the lease of 25 from Join is never renewed, and the
                    // 28-second wait leaves margin for it to run out.
                    second.AlwaysFail = true; Wait(() => !client.Available, "failed polls extended authorization lease", 28000);
                    Check(client.Connected == 0, "expired lease still reported connected");
                    Check(client.Fetch(chunk, CancellationToken.None, null) == null, "expired lease still downloads");
                    // Joins still being 1 shows that no rejoin replaced the session before the
                    // lease ran out.
                    Check(second.Joins == 1, "retry replaced session before strict lease expiry");
                }
            }
            // Each status gets a fresh Hub holding one session. Once it has joined, every poll
            // throws access_denied (401) or peer_session_expired (409); availability must drop
            // without an immediate second Join.
            foreach (int status in new[] { 401, 409 }) { // own auth and expired/missing session
                Coordinator own = new Coordinator(new Hub());
                using (PeerSession session = new PeerSession(receiver, release, Catalog, delegate { return new PeerPreferences { Share = true }; }, own, output, null)) {
                    Wait(() => session.Available, "own error fixture did not join");
                    own.OwnFailure = status;
                    Wait(() => !session.Available, "own authorization/session error retained lease");
                    Check(own.Joins == 1, "own error immediately churned rejoin");
                }
            }
            // The trace is written to trace.txt only after confirming it holds neither the
            // injected SDP text, the catalog nor the donor path.
            lock (events) { Check(events.All(delegate(string s) { return !s.Contains("invalid fixture SDP") && !s.Contains(Catalog) && !s.Contains(donor); }), "diagnostic leaked peer data"); File.WriteAllLines(Path.Combine(root, "trace.txt"), events.ToArray()); }
            File.WriteAllText(Path.Combine(root, "peer-network-tests.txt"), "PASS " + checks + " checks: phase deadlines; target409/429 and invalid SDP isolation; exact native transfers; transient poll recovery; strict lease expiry; own auth/session reset; control group isolation.\n");
        }
        catch (Exception error) { File.WriteAllText(Path.Combine(root, "peer-network-tests.txt"), "FAIL " + checks + " checks: " + error); throw; }
    }
    /// <summary>
    /// Shared registry for coordinators: nodes keyed by session id, each with a share flag and a
    /// queue of pending signals, touched only under Gate.
    /// </summary>
    sealed class Hub
    {
        internal readonly object Gate = new object();
        internal readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        internal sealed class Node { internal bool Share; internal readonly List<PeerSignal> Signals = new List<PeerSignal>(); }
    }
    /// <summary>
    /// Test coordinator. The test thread writes the volatile flags to inject failures and reads the
    /// counters to see that an injected path ran.
    /// </summary>
    sealed class Coordinator : IPeerCoordinator
    {
        private readonly Hub hub;
        internal int Joins, TransientPolls, TargetErrors;
        internal volatile int FailPolls, OwnFailure;
        internal volatile int TargetStatus;
        internal volatile bool AlwaysFail;
        internal volatile bool BadOffer;
        private string sid;
        internal Coordinator(Hub hub) { this.hub = hub; }
        public PeerJoin Join(string catalog, bool share, CancellationToken stop)
        {
            // Each Join mints a new 32-hex-digit session id and registers it; Joins reveals any
            // rejoin churn.
            lock (hub.Gate) { sid = Guid.NewGuid().ToString("N"); hub.Nodes[sid] = new Hub.Node { Share = share }; Interlocked.Increment(ref Joins); return new PeerJoin { session = sid, lease = 25 }; }
        }
        public PeerPoll Poll(string session, bool share, string[] connected, CancellationToken stop)
        {
            // Poll checks in a fixed order: own failure on every call, then a transient 503, then
            // normal delivery. FailPolls is consumed once through Interlocked.Exchange, while
            // AlwaysFail fails every call.
            if (OwnFailure != 0) throw new AccessRequestException("fixture", OwnFailure, OwnFailure == 409 ? "peer_session_expired" : "access_denied", null);
            if (AlwaysFail || Interlocked.Exchange(ref FailPolls, 0) > 0) { Interlocked.Increment(ref TransientPolls); throw new AccessRequestException("fixture", 503, "unavailable", null); }
            lock (hub.Gate)
            {
                // Copying and then clearing the queue delivers each pending signal exactly once.
                Hub.Node node = hub.Nodes[session]; node.Share = share; List<PeerSignal> signals = new List<PeerSignal>(node.Signals); node.Signals.Clear();
                if (BadOffer) { BadOffer = false; signals.Add(new PeerSignal { sender = new string('d', 32), kind = "offer", sdp = "invalid fixture SDP" }); }
                // Members are every other node that currently shares, always reported with share
                // set to true.
                List<PeerMember> members = hub.Nodes.Where(delegate(KeyValuePair<string, Hub.Node> p) { return p.Key != session && p.Value.Share; }).Select(delegate(KeyValuePair<string, Hub.Node> p) { return new PeerMember { id = p.Key, share = true }; }).ToList();
                // The fake target id uses 'f' for 409 and 'e' for any other status, which Signal
                // recognizes.
                if (TargetStatus != 0) members.Add(new PeerMember { id = new string(TargetStatus == 409 ? 'f' : 'e', 32), share = true });
                // Only connected ids that are still registered are echoed back.
                return new PeerPoll { lease = 25, peers = members.ToArray(), signals = signals.ToArray(), connected = connected.Where(hub.Nodes.ContainsKey).ToArray() };
            }
        }
        public void Signal(string session, string target, string kind, string sdp, CancellationToken stop)
        {
            // A signal to a fake target throws the stored status once and resets TargetStatus, so
            // later polls stop listing that member.
            if (target == new string('f', 32) || target == new string('e', 32)) { int status = TargetStatus; TargetStatus = 0; Interlocked.Increment(ref TargetErrors); throw new AccessRequestException("fixture", status, "invalid_request", null); }
            // Signals to unregistered targets are dropped without error.
            lock (hub.Gate) { Hub.Node node; if (hub.Nodes.TryGetValue(target, out node)) node.Signals.Add(new PeerSignal { sender = session, kind = kind, sdp = sdp }); }
        }
        public void Leave(string session, CancellationToken stop) { lock (hub.Gate) hub.Nodes.Remove(session); }
    }
    /// <summary>
    /// Minimal HTTP/1.1 responder on an ephemeral loopback port; each accepted connection is served
    /// on the thread pool.
    /// </summary>
    sealed class PoolServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread thread; private readonly ManualResetEvent release = new ManualResetEvent(false);
        internal int Blocked; internal string Url;
        internal PoolServer()
        {
            listener.Start(); Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            thread = new Thread(delegate()
            {
                // The accept loop ends when listener.Stop makes AcceptTcpClient throw one of the
                // caught exceptions.
                try { while (true) { TcpClient client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Serve(client); }); } }
                catch (System.Net.Sockets.SocketException) {} catch (ObjectDisposedException) {}
            });
            thread.IsBackground = true; thread.Start();
        }
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    // Reads the request line, then discards header lines up to the blank line that
                    // ends them.
                    string request = reader.ReadLine(); while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    // /block requests are counted and parked until Dispose sets release; every
                    // other path answers at once with a two-byte body.
                    if (request != null && request.Contains("/block")) { Interlocked.Increment(ref Blocked); release.WaitOne(); }
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK"); stream.Write(answer, 0, answer.Length);
                }
                catch (System.IO.IOException) {} catch (ObjectDisposedException) {}
            }
        }
        /// <summary>
        /// Setting release before stopping lets parked handlers reply and exit; the accept thread
        /// gets at most 2 seconds to finish.
        /// </summary>
        public void Dispose() { release.Set(); listener.Stop(); thread.Join(2000); }
    }
}
/// <summary>
/// Tracks ids with an expiry time, pruning expired entries lazily on each query.
/// </summary>
sealed class PeerRelayPolicy
{
    private readonly Dictionary<string, double> until = new Dictionary<string, double>();
    internal int Count { get { return until.Count; } }
    /// <summary>
    /// Removes entries whose expiry is at or before now. Keys are gathered first because a
    /// Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private void Prune(double now)
    {
        List<string> old = new List<string>();
        foreach (KeyValuePair<string, double> item in until) if (item.Value <= now) old.Add(item.Key);
        foreach (string item in old) until.Remove(item);
    }
    internal bool Active(string id, double now) { Prune(now); return until.ContainsKey(id); }
    /// <summary>
    /// Refuses an id that is already live, or any new id once 128 live entries exist. Example:
    /// Arm("x", 10) stores 310 and returns true; Active("x", 309.9) is true, but Active("x", 310)
    /// is false because 310 &lt;= 310 gets pruned.
    /// </summary>
    internal bool Arm(string id, double now) { Prune(now); if (until.ContainsKey(id)) return false; if (until.Count >= 128) return false; until.Add(id, now + 300); return true; }
    /// <summary>
    /// Drops every entry whatever its expiry.
    /// </summary>
    internal void Clear() { until.Clear(); }
}
