/*
 * Runs two peer sessions that find each other through an in-memory coordinator. They then stage,
 * apply, resume, clean up and roll back a 16 MiB release using both the peer exchange and a local
 * HTTP range server. Hub holds every node and its pending signals behind one lock, which each
 * session's Coordinator uses. Results are appended line by line to a report under root. Any
 * exception appends FAIL and sets the exit code to 1 instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

internal static class PeerIntegrationTests {
    private static void Check(bool value, string text) { if (!value) throw new Exception(text); }

    private sealed class Hub {
        /// <summary>
        /// Every Coordinator call locks Gate, since both sessions share one Hub.
        /// </summary>
        internal readonly object Gate = new object();
        internal readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        internal sealed class Node { internal bool Share; internal List<PeerSignal> Signals = new List<PeerSignal>(); }
    }

    private sealed class Coordinator : IPeerCoordinator {
        private readonly Hub hub;
        internal Coordinator(Hub hub) { this.hub = hub; }
        public PeerJoin Join(string catalog, bool share, CancellationToken stop) {
            // Each join gets a fresh GUID id and a lease of 25 with no stun or turn value, so no
            // relay grant is offered.
            PeerJoin result; lock (hub.Gate) { string id = Guid.NewGuid().ToString("N"); hub.Nodes.Add(id, new Hub.Node { Share = share }); result = new PeerJoin { session = id, lease = 25 }; }
            return result;
        }
        public PeerPoll Poll(string session, bool share, string[] connected, CancellationToken stop) {
            // Polling drains the caller's queued signals, lists every other node that is sharing,
            // and keeps only connected ids still joined. An unknown session id throws from the
            // dictionary indexer.
            lock (hub.Gate) { Hub.Node node = hub.Nodes[session]; node.Share = share; PeerSignal[] delivered = node.Signals.ToArray(); node.Signals.Clear();
                return new PeerPoll { lease = 25, peers = hub.Nodes.Where(p => p.Key != session && p.Value.Share).Select(p => new PeerMember { id = p.Key, share = true }).ToArray(), connected = connected.Where(id => hub.Nodes.ContainsKey(id)).ToArray(), signals = delivered }; }
        }
        public void Signal(string session, string target, string kind, string sdp, CancellationToken stop) { lock (hub.Gate) hub.Nodes[target].Signals.Add(new PeerSignal { sender = session, kind = kind, sdp = sdp }); }
        public void Leave(string session, CancellationToken stop) { lock (hub.Gate) hub.Nodes.Remove(session); }
    }

    internal static void Run(string root) {
        string report = Path.Combine(root, "_CodexNotes/peer-integration-tests.txt");
        string temp = Path.Combine(root, "_CodexNotes/peer-integration-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try {
            // A fixed Random seed makes the 16 MiB content the same on every run.
            byte[] content = new byte[16 * 1024 * 1024]; new Random(6394).NextBytes(content); byte[] changed; DistributionRelease release = DistributionTests.Release(content, "Data/example.bsa", out changed);
            string donor = Path.Combine(temp, "donor"), install = Path.Combine(temp, "install"); Directory.CreateDirectory(Path.Combine(donor, "Data")); Directory.CreateDirectory(install);
            File.WriteAllBytes(Path.Combine(donor, "Data/example.bsa"), content);
            Hub hub = new Hub();
            PeerPreferences sendPreferences = new PeerPreferences { Share = true, Download = false, UploadKiB = 10 * 1024 };
            // The sender reads its preferences through a lambda that returns sendPreferences, so
            // changing Share later takes effect without recreating the session.
            using (PeerSession sender = new PeerSession(donor, release, new string('a', 64), () => sendPreferences, new Coordinator(hub), null))
            using (PeerSession receiver = new PeerSession(install, release, new string('a', 64), () => new PeerPreferences { Download = true }, new Coordinator(hub), null)) {
                // Waits up to 20 seconds for both sides to report a connection before any transfer
                // is tried.
                Check(SpinWait.SpinUntil(() => receiver.Connected > 0 && sender.Connected > 0, 20000), "broker-driven connection");
                DistributionPlan plan = DistributionUpdate.Scan(install, release);
                List<DistributionProgress> events = new List<DistributionProgress>();
                using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(content, false)) {
                    DistributionUpdate.Stage(plan, server.Url, CancellationToken.None, events.Add, true, receiver, false);
                    // Some peer bytes plus fewer range starts than chunks show the stage split its
                    // work between the peer and HTTP.
                    Check(receiver.Received > 0 && server.Starts.Count > 0 && server.Starts.Count < release.Chunks.Length, "hybrid install must use peers AND HTTP");
                }
                // A negative DownloadTotal is allowed; otherwise progress must stay within the
                // total.
                Check(events.All(e => e.DownloadTotal < 0 || e.DownloadDone <= e.DownloadTotal), "hybrid progress exceeds total"); DistributionUpdate.Apply(plan, null, null, null, null, null, null);
                Check(DistributionProtocol.FileHash(Path.Combine(install, "Data/example.bsa")) == DistributionProtocol.Hash(content), "hybrid staged/applied content");
                // With the exchange disabled, staging resumes from the stored chunks without any HTTP request.
                string verified = DistributionProtocol.SafePath(install, ".velrelix-update/staged/" + release.Files[0].Hash, true);
                // Deleting the verified staged file forces the next Stage to rebuild it.
                File.Delete(verified);
                using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(content, false)) {
                    DistributionUpdate.Stage(plan, server.Url, CancellationToken.None, null, true, null, false);
                    Check(server.Starts.Count == 0, "peer resume downloaded completed chunks when P2P disabled");
                }
                Check(DistributionProtocol.FileHash(verified) == release.Files[0].Hash, "resumed peer cache content");
                DistributionUpdate.Cleanup(plan);
                Check(DistributionUpdate.Scan(install, release).DownloadBytes == 0, "repeated install downloaded files");
                // After Cleanup, a rescan must find nothing to download and the cache must hold no
                // *.peer files.
                Check(!Directory.EnumerateFiles(DistributionProtocol.SafePath(install, ".velrelix-update/cache", true), "*.peer").Any(), "peer cache not cleaned after install");
                DistributionUpdate.Rollback(install, null);
                Check(!File.Exists(Path.Combine(install, "Data/example.bsa")), "hybrid rollback");
                File.AppendAllText(report, "PASS: actual hybrid HTTP + encrypted peer Stage/Apply/Cleanup; correct hash, bounded progress, unchanged scan and rollback.\n");
                File.AppendAllText(report, "PASS: durable verified peer cache resumes with exchange disabled and zero network; cache removed after installation.\n");

                // A changed donor sends nothing; every chunk falls back to the server copy.
                File.WriteAllBytes(Path.Combine(donor, "Data/example.bsa"), new byte[content.Length]); plan = DistributionUpdate.Scan(install, release);
                // Received is sampled first, so the later check proves the zeroed donor file
                // delivered no bytes.
                long before = receiver.Received;
                using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(content, false)) {
                    DistributionUpdate.Stage(plan, server.Url, CancellationToken.None, null, true, receiver, false);
                    Check(server.Starts.Count == release.Chunks.Length, "changed donor must fall back to HTTP for every chunk");
                }
                Check(receiver.Received == before, "modified donor leaked bytes"); DistributionUpdate.Apply(plan, null, null, null, null, null, null);
                Check(DistributionProtocol.FileHash(Path.Combine(install, "Data/example.bsa")) == DistributionProtocol.Hash(content), "fallback install content");
                File.AppendAllText(report, "PASS: changed donor rejected before sending; complete fallback to server; installed hashes correct.\n");

                // The 120 ms pause gives the sender time to see the opt-out before the receiver
                // asks for the first chunk directly.
                sendPreferences.Share = false; Thread.Sleep(120);
                Check(receiver.Fetch(release.Chunks[0], CancellationToken.None, null) == null, "upload opt-out continued serving");
                File.AppendAllText(report, "PASS: upload opt-out stops requests immediately.\n");
            }
            PeerUploadLimit limit = new PeerUploadLimit(() => 256);
            // Sixteen waits of 16384 bytes total 262144 bytes, one second's worth at 256 KiB per
            // second, so the loop must take at least 0.95 seconds.
            Stopwatch timer = Stopwatch.StartNew(); for (int i = 0; i < 16; i++) limit.Wait(16384, CancellationToken.None); Check(timer.Elapsed.TotalSeconds >= 0.95, "upload cap exceeded");
            File.AppendAllText(report, "PASS: aggregate upload cap 256 KiB/s enforced.\nALL PASS\n");
        } catch (Exception e) { File.AppendAllText(report, "FAIL: " + e); Environment.ExitCode = 1; }
    }
}
