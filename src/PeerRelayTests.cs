/*
 * Runs an end-to-end self-test of PeerWire and PeerSession over real loopback connections. Pair
 * joins two PeerWire endpoints by exchanging rewritten session descriptions, and the scenario
 * methods drive fetches through them with scripted read, throttle, authorization and decode
 * callbacks, then assert the bytes, timing and failure class that result. Session scenarios build
 * PeerSession without running its constructor and fill its private fields by reflection, so the
 * fixtures depend on those field and nested type names. Every assertion goes through Check, which
 * adds to the shared checks counter and throws on failure; Run resets that counter, runs the
 * scenarios in a fixed order and returns their summaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static partial class PeerRelayTests
{
    /// <summary>
    /// Counts every Check call, failing ones included, because the increment happens before the
    /// condition is tested; Run reports this total and resets it at the start.
    /// </summary>
    static int checks;
    /// <summary>
    /// Reflection flags used by every helper below, so private instance fields and methods can be
    /// read and written as well as public ones.
    /// </summary>
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public
        | BindingFlags.NonPublic;
    /// <summary>
    /// A 65536-byte payload whose byte n is the low eight bits of n * 31, for example n = 9 gives
    /// 279, which truncates to 23; the pattern lets SequenceEqual catch reordered or shifted data.
    /// </summary>
    static readonly byte[] Body = Enumerable.Range(0, 65536).Select(n =>
        unchecked((byte)(n * 31))).ToArray();
    /// <summary>
    /// The 64-character content hash passed to every fetch; the read callbacks ignore it, so it
    /// only has to be well formed.
    /// </summary>
    static readonly string Hash = new String('a', 64);

    /// <summary>
    /// The increment is interlocked because Check also runs inside Wait conditions and test
    /// callbacks, which may be on other threads.
    /// </summary>
    static void Check(bool value, string reason)
    {
        Interlocked.Increment(ref checks);
        if (!value) throw new InvalidOperationException(reason);
    }
    /// <summary>
    /// Polls the condition until it is true or the timeout ends, then turns a timeout into a failed
    /// check that carries the given reason.
    /// </summary>
    static void Wait(Func<bool> condition, string reason, int milliseconds = 5000)
    { Check(SpinWait.SpinUntil(condition, milliseconds), reason); }
    /// <summary>
    /// Writes a field by name, private ones included; a misspelled name makes GetField return null,
    /// so the call fails with a NullReferenceException instead of doing nothing.
    /// </summary>
    static void Set(object instance, string name, object value)
    {
        instance.GetType().GetField(name, Fields).SetValue(instance, value);
    }

    /// <summary>
    /// Two connected PeerWire endpoints: Donor serves reads to Receiver and, when reverseRead is
    /// given, Receiver serves reads back. The constructor finishes only when both sides report
    /// Ready.
    /// </summary>
    sealed class Pair : IDisposable
    {
        /// <summary>
        /// Gate that blocking read callbacks wait on; Dispose sets it, so a read parked on it
        /// returns before the wires are torn down.
        /// </summary>
        readonly ManualResetEvent releaseRead = new ManualResetEvent(false);
        /// <summary>
        /// disposed makes Dispose run only once. sharing is 1 while both wires may serve reads;
        /// DenySharing drops it to 0, which the sharing predicates see on their next call.
        /// </summary>
        int disposed, sharing = 1;
        internal PeerWire Donor;
        internal PeerWire Receiver;
        /// <summary>
        /// Number of times Donor's read callback ran, which lets a scenario tell whether a request
        /// ever reached the serving side.
        /// </summary>
        internal int Requests;
        internal int ReverseRequests;
        /// <summary>
        /// Bytes that Donor reports as uploaded, added through the upload callback.
        /// </summary>
        internal long Uploaded;
        internal Pair(Func<ManualResetEvent, string, byte[]> read,
            Action<int, CancellationToken> throttle = null, string turnUri = null,
            Func<ManualResetEvent, string, byte[]> reverseRead = null)
        {
            try
            {
                string receiver = new String('1', 32);
                string donor = new String('2', 32);
                // Each wire is built with the other side's peer id. Donor counts every read,
                // passes the gate to the scripted read, checks the sharing flag for permission,
                // uses a throttle that by default only honours cancellation, and adds its uploads
                // to Uploaded.
                Donor = new PeerWire(receiver, null, hash => {
                    Interlocked.Increment(ref Requests);
                    return read(releaseRead, hash);
                }, () => Volatile.Read(ref sharing) == 1, throttle ?? ((size, stop) => {
                    stop.ThrowIfCancellationRequested();
                }), bytes => Interlocked.Add(ref Uploaded, bytes), turnUri);
                // Receiver counts reverse reads but returns null and refuses to share unless
                // reverseRead was given, so by default traffic flows only from Donor to Receiver.
                Receiver = new PeerWire(donor, null, hash => {
                    Interlocked.Increment(ref ReverseRequests);
                    return reverseRead == null ? null : reverseRead(releaseRead, hash);
                }, () => reverseRead != null && Volatile.Read(ref sharing) == 1,
                    (size, stop) => {
                        stop.ThrowIfCancellationRequested();
                    }, null, turnUri);
                // Gathering gets 35 seconds when a TURN URI is set and 5 seconds when it is not.
                int gatherWait = turnUri == null ? 5000 : 35000;
                // The order matters: Receiver offers and gathers first, Donor takes the rewritten
                // offer and gathers its answer, and only then does Receiver take the answer. Each
                // side's description is read only after its gathering finished, so it holds the
                // full candidate list.
                Receiver.Offer();
                Wait(() => Receiver.Gathered, "receiver_gather", gatherWait);
                Donor.RemoteDescription(LoopbackDescription(Receiver.Description()), "offer");
                Wait(() => Donor.Gathered, "donor_gather", gatherWait);
                Receiver.RemoteDescription(LoopbackDescription(Donor.Description()), "answer");
                Wait(() => Receiver.Ready && Donor.Ready, "loopback_native_ready");
            }
            catch
            {
                // A failed wait leaves wires already created; disposing before rethrowing releases
                // them and the read gate.
                Dispose();
                throw;
            }
        }
        internal void DenySharing()
        { Interlocked.Exchange(ref sharing, 0); }
        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, including the one that follows a failed
            // constructor.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Sharing is denied and the gate is set before the wires are disposed, so reads
            // already blocked wake up and find sharing off. The event itself is disposed last, so
            // no waiter meets a disposed handle.
            DenySharing();
            releaseRead.Set();
            if (Receiver != null) Receiver.Dispose();
            if (Donor != null) Donor.Dispose();
            releaseRead.Dispose();
        }
    }
    /// <summary>
    /// Rewrites a session description so only loopback candidates remain. A candidate line survives
    /// only when it is component 1, UDP, type host, with an IPv4 address and a port in 1 to 65535
    /// not already used; its address is then replaced with 127.0.0.1. Any other candidate line is
    /// dropped, other lines are kept, empty lines are removed and all line endings become CRLF.
    /// </summary>
    static string LoopbackDescription(string description)
    {
        // Rejects a missing description or one of 16384 characters or more before any parsing.
        Check(description != null && description.Length < 16384, "local_description_bound");
        StringBuilder rewritten = new StringBuilder();
        HashSet<int> ports = new HashSet<int>();
        // A description using bare LF endings splits the same way as one using CRLF, because the
        // trailing CR is trimmed from each piece.
        foreach (string raw in description.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                string[] parts = line.Split(new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                IPAddress address;
                int port;
                if (parts.Length < 8 || parts[1] != "1"
                    || !parts[2].Equals("UDP", StringComparison.OrdinalIgnoreCase)
                    || parts[6] != "typ" || parts[7] != "host"
                    || !IPAddress.TryParse(parts[4], out address)
                    || address.AddressFamily != AddressFamily.InterNetwork
                    || !int.TryParse(parts[5], out port) || port < 1 || port > 65535
                    || !ports.Add(port)) continue;
                parts[4] = "127.0.0.1";
                line = String.Join(" ", parts);
            }
            if (line.Length > 0) rewritten.Append(line).Append("\r\n");
        }
        // With no usable IPv4 host candidate the rewritten description could not connect over
        // loopback, so the fixture fails here, at the cause, instead of later at the readiness
        // wait.
        Check(ports.Count > 0, "no_ipv4_host_candidate_for_loopback_fixture");
        return rewritten.ToString();
    }

    /// <summary>
    /// Runs one named fetch scenario over a fresh Pair. The scenario name chooses how the read
    /// blocks, where the throttle pauses, when authorization or sharing is withdrawn and how large
    /// the fetch budget is; the matching branch below then checks the bytes, the progress, the
    /// elapsed time and the failure recorded on each wire.
    /// </summary>
    static object WireScenario(string scenario)
    {
        // throttleCalls numbers the throttle calls so only the second one pauses. authorized is
        // read by Fetch's authorization callback and can be cleared before the request, by a
        // timer, or from the progress callback.
        int throttleCalls = 0, authorized = 1;
        // first and last hold the milliseconds of the first and latest progress reports that
        // carried bytes; -1 means none arrived yet.
        long payload = 0, first = -1, last = -1;
        var clock = new Stopwatch();
        Func<ManualResetEvent, string, byte[]> read = (release, hash) => {
            // Cold fault-in occurs before upload; disposal still releases this gate.
            if (scenario == "cold_read" || scenario == "cancel" ||
                scenario == "authorization_wait_loss") release.WaitOne(4000);
            if (scenario == "share_revoked_during_read") release.WaitOne(800);
            if (scenario == "no_progress_budget" || scenario == "first_payload_timeout")
                release.WaitOne(45000);
            return scenario == "missing" ? null : Body;
        };
        Action<int, CancellationToken> throttle = (n, stop) => {
            int call = Interlocked.Increment(ref throttleCalls);
            // The pause falls on the second throttle call, after one chunk has gone out, so it
            // models a stall in the middle of a payload. 14 seconds is longer than the 12-second
            // idle limit pinned in Run, and 4 seconds is well under it.
            int pause = scenario == "payload_idle_timeout" ? 14000
                : (scenario == "idle_recovery" || scenario == "authorization_payload_loss"
                    ? 4000 : 0);
            // WaitOne returns true only when the token was cancelled during the pause, in which
            // case the cancellation is raised at once instead of sleeping out the rest.
            if (call == 2 && pause > 0 && stop.WaitHandle.WaitOne(pause))
                stop.ThrowIfCancellationRequested();
            stop.ThrowIfCancellationRequested();
        };
        using (var pair = new Pair(read, throttle))
        {
            // Sharing is denied before the fetch starts, so the refusal must come from the serving
            // side's permission check and not from a read.
            if (scenario == "share_denied") pair.DenySharing();
            if (scenario == "authorization_before_request") authorized = 0;
            // A 0.5 second budget is far shorter than the 10-second first-byte limit, so those
            // scenarios can only end as TotalTimeout. share_revoked_during_read gets 1.5 seconds
            // so the 800 ms read can finish, and every other scenario gets 30 seconds.
            double budget = scenario == "no_progress_budget" || scenario == "share_denied"
                || scenario == "terminal_budget" ? 0.5
                : scenario == "share_revoked_during_read" ? 1.5 : 30.0;
            byte[] received = null; bool cancelled = false;
            Timer revoke = null;
            // Only the cancel scenario uses a short token, cancelled after 700 ms while the read
            // is still held for up to 4 seconds. The 35-second token elsewhere is a backstop that
            // the checks never expect to fire.
            using (CancellationTokenSource stop = new CancellationTokenSource(
                scenario == "cancel" ? 700 : 35000))
            {
                // The timer clears authorization 300 ms in, while the 4-second read is still
                // blocked.
                if (scenario == "authorization_wait_loss")
                    revoke = new Timer(_ => Interlocked.Exchange(ref authorized, 0), null, 300, -1);
                // The timer denies sharing 300 ms in, while the 800 ms read is still in progress,
                // so permission changes between request and upload.
                if (scenario == "share_revoked_during_read")
                    revoke = new Timer(_ => pair.DenySharing(), null, 300, -1);
                clock.Start();
                try
                {
                    received = pair.Receiver.Fetch(Hash, stop.Token, n =>
                    {
                        long total = Interlocked.Add(ref payload, n);
                        if (n > 0)
                        {
                            // CompareExchange stores the time only while first is still -1, so
                            // later chunks never move it.
                            Interlocked.CompareExchange(ref first, clock.ElapsedMilliseconds, -1);
                            Interlocked.Exchange(ref last, clock.ElapsedMilliseconds);
                        }
                        // authorization_payload_loss withdraws authorization on the first counted
                        // bytes; authorization_terminal_loss waits until all 65536 have arrived,
                        // so only a check made after the last chunk can catch it.
                        if ((scenario == "authorization_payload_loss" && total > 0) ||
                            (scenario == "authorization_terminal_loss" && total == Body.Length))
                            Interlocked.Exchange(ref authorized, 0);
                        // The 700 ms sleep after the last byte pushes elapsed time past the 0.5
                        // second budget, so the budget has to be checked again after the payload
                        // is complete.
                        if (scenario == "terminal_budget" && total == Body.Length)
                            Thread.Sleep(700);
                    }, budget, () => Volatile.Read(ref authorized) == 1);
                }
                catch (OperationCanceledException) { cancelled = true; }
                finally { if (revoke != null) revoke.Dispose(); clock.Stop(); }
            }
            // The times checked below come from the stopwatch, which stopped when Fetch returned
            // or was cancelled.
            double elapsed = clock.Elapsed.TotalSeconds;
            var failure = pair.Receiver.Failure; var donorFailure = pair.Donor.Failure;
            if (scenario == "immediate" || scenario == "cold_read"
                || scenario == "idle_recovery")
            {
                Check(received != null && received.SequenceEqual(Body),
                    scenario + "_exact_payload");
                Check(failure == PeerWireFailure.None, scenario + "_failure");
                Check(payload == Body.Length && first >= 0 && last >= first,
                    scenario + "_progress");
                // The delayed scenarios hold the transfer for 4 seconds, in the read or in the
                // throttle pause, so a result under 3.9 seconds means that delay never happened.
                if (scenario != "immediate") Check(elapsed >= 3.9 && elapsed < 8,
                    scenario + "_delay_exercised");
                if (scenario == "cold_read") Check(first >= 3900, "cold_first_payload_delay");
                if (scenario == "idle_recovery") Check(last - first >= 3900,
                    "post_first_payload_delay");
            }
            else if (scenario == "missing")
            {
                // A null body from the serving side must come back as a null result with no
                // failure and the wire still Ready, after exactly one read.
                Check(received == null && failure == PeerWireFailure.None
                    && pair.Receiver.Ready, "missing_is_not_failure");
                Check(payload == 0 && pair.Requests == 1, "missing_no_payload");
            }
            else if (scenario == "cancel")
            {
                Check(cancelled && failure == PeerWireFailure.FetchCancelled,
                    "cancellation_classification");
                // The token fires at 700 ms, so a return within 1.6 seconds shows cancellation
                // interrupted the blocked 4-second read.
                Check(payload == 0 && elapsed < 1.6, "cancellation_prompt");
            }
            else if (scenario.StartsWith("authorization_", StringComparison.Ordinal))
            {
                Check(!cancelled && received == null
                    && failure == PeerWireFailure.AuthorizationExpired, "authorization_classification");
                // Every authorization scenario must stop within 1.6 seconds, even
                // authorization_payload_loss, whose throttle would otherwise pause 4 seconds on
                // its second call.
                Check(elapsed < 1.6, "authorization_prompt");
                if (scenario == "authorization_before_request") Check(pair.Requests == 0
                    && pair.Uploaded == 0, "authorization_prevents_request");
                if (scenario == "authorization_wait_loss") Check(payload == 0,
                    "authorization_wait_no_payload");
                // Exactly one 16384-byte chunk got through before the withdrawal was noticed.
                if (scenario == "authorization_payload_loss") Check(payload == 16384,
                    "authorization_stops_during_payload");
                if (scenario == "authorization_terminal_loss") Check(payload == Body.Length,
                    "authorization_final_check_exercised");
            }
            else if (scenario == "share_denied")
            {
                Check(received == null && payload == 0 && pair.Uploaded == 0
                    && pair.Requests == 0, "sharing_denied_before_read");
                Check(donorFailure == PeerWireFailure.RequestNotPermitted,
                    "sharing_denial_distinct");
            }
            else if (scenario == "share_revoked_during_read")
            {
                // The read ran once, but no bytes were uploaded after sharing was revoked during
                // it, and Donor records ServeException instead of the RequestNotPermitted seen in
                // share_denied.
                Check(pair.Requests == 1 && received == null && payload == 0 && pair.Uploaded == 0,
                    "sharing_denied_after_read");
                Check(donorFailure == PeerWireFailure.ServeException,
                    "sharing_rechecked_after_read");
            }
            else if (scenario == "first_payload_timeout")
            {
                Check(received == null && payload == 0
                    && failure == PeerWireFailure.FirstByteTimeout,
                    "first_timeout_classification");
                // The read is held for up to 45 seconds, so no byte arrives; the bounds put the
                // failure at the 10-second first-byte limit.
                Check(elapsed >= 9.8 && elapsed < 12.5, "first_timeout_bound");
            }
            else if (scenario == "payload_idle_timeout")
            {
                Check(received == null && payload == 16384
                    && failure == PeerWireFailure.PayloadIdleTimeout,
                    "idle_timeout_classification");
                // One chunk arrives and the throttle then stalls for 14 seconds, so the bounds put
                // the failure near the 12-second idle limit, before the stall would have ended.
                Check(elapsed >= 11.8 && elapsed < 14.5, "idle_timeout_bound");
            }
            else
            {
                // The remaining scenarios, no_progress_budget and terminal_budget, both run with a
                // 0.5 second budget.
                Check(received == null && failure == PeerWireFailure.TotalTimeout,
                    "overall_budget_classification");
                Check(elapsed >= 0.45 && elapsed < 1.6, "overall_budget_bound");
                if (scenario == "no_progress_budget") Check(payload == 0, "short_budget_no_progress");
                if (scenario == "terminal_budget") Check(payload == Body.Length,
                    "terminal_budget_final_check_exercised");
            }
            // Disposing the receiver on purpose afterwards must leave the failure already recorded
            // unchanged.
            pair.Receiver.Dispose();
            Check(pair.Receiver.Failure == failure, "intentional_disposal_preserves_cause");
            return new { scenario, ok = true, ms = clock.ElapsedMilliseconds,
                failure = failure.ToString(),
                requestFailure = donorFailure.ToString(), payload, received = received == null ? 0 : received.Length, first, last };
        }
    }
    /// <summary>
    /// Sends three hand-built requests through PeerWire's private Send method from Receiver and
    /// checks the failure class Donor records for each: a 3-byte message, a 65-byte message with a
    /// 64-character hash of 'z's, and a valid request sent twice while the first read is still
    /// held.
    /// </summary>
    static object MalformedRequests()
    {
        var observed = new List<string>();
        foreach (string kind in new[] { "size", "hash", "concurrent" })
        {
            // The read blocks for up to 45 seconds, so nothing is uploaded while a request is
            // under test; disposing the Pair releases it.
            using (var pair = new Pair((release, hash) => { release.WaitOne(45000); return Body; }))
            {
                MethodInfo send = typeof(PeerWire).GetMethod("Send", Fields);
                byte[] payload = new byte[kind == "size" ? 3 : 65];
                if (payload.Length == 65)
                {
                    // The hash text fills bytes 1 through 64 as ASCII; byte 0 keeps its default
                    // value of zero.
                    Encoding.ASCII.GetBytes(kind == "hash" ? new String('z', 64) : Hash, 0, 64, payload, 1);
                }
                send.Invoke(pair.Receiver, new object[] { payload });
                if (kind == "concurrent")
                {
                    // The second request is sent only after the first has reached the read
                    // callback, so both requests are in flight together.
                    Wait(() => pair.Requests == 1, "first_request_started");
                    send.Invoke(pair.Receiver, new object[] { payload });
                }
                // The expected classes are given as numeric enum values and cast, one per kind.
                var failure = (PeerWireFailure)(kind == "size" ? 6 : kind == "hash" ? 9 : 8);
                Wait(() => pair.Donor.Failure == failure,
                    "malformed_request_classification");
                Check(pair.Uploaded == 0, "malformed_request_no_payload");
                observed.Add(failure.ToString());
            }
        }
        return new { scenario = "request_failure_classes", ok = true, observed };
    }
    /// <summary>
    /// Fetch is called with budgets of 0, -1 and NaN; each must return null without sending a
    /// request or recording a failure, and the wire must stay Ready.
    /// </summary>
    static object InvalidBudgets()
    {
        using (var pair = new Pair((release, hash) => { return Body; }))
        {
            foreach (double budget in new[] { 0, -1, Double.NaN })
                Check(pair.Receiver.Fetch(Hash, CancellationToken.None, null,
                    budget, null) == null, "invalid_budget_rejected");
            Check(pair.Requests == 0 && pair.Receiver.Ready && pair.Receiver.Failure ==
                PeerWireFailure.None, "invalid_budget_no_request_or_failure");
            return new { scenario = "invalid_budgets", ok = true, pair.Requests };
        }
    }
    /// <summary>
    /// Binds a loopback UDP socket that never replies and names it as the TURN server, so relay
    /// gathering cannot succeed and the transfer has to use the direct host candidates.
    /// </summary>
    static object UnavailableRelayFallback()
    {
        // Proves the supported loopback ICE path without network or administrator action.
        using (var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // Port 0 at bind lets the system choose a free port, which is read back here to build
            // the TURN URI.
            int port = ((IPEndPoint)sink.Client.LocalEndPoint).Port;
            string turn = "turn:fixtureUser:fixturePassword@127.0.0.1:" + port
                + "?transport=udp";
            Stopwatch clock = Stopwatch.StartNew();
            using (var pair = new Pair((release, hash) => { return Body; }, null, turn))
            {
                long gather = clock.ElapsedMilliseconds;
                long bytes = 0;
                byte[] result = pair.Receiver.Fetch(Hash, CancellationToken.None,
                    n => Interlocked.Add(ref bytes, n), 30, null);
                Check(result != null && result.SequenceEqual(Body) && bytes == Body.Length,
                    "unavailable_relay_keeps_direct_path");
                Check(pair.Receiver.Failure == PeerWireFailure.None
                    && pair.Donor.Failure == PeerWireFailure.None, "unavailable_relay_no_wire_failure");
                // With a TURN URI the Pair constructor allows up to 35 seconds for each of the two
                // gathers, 70 seconds in all, so 72 seconds is that bound plus a small margin.
                Check(gather < 72000, "unavailable_relay_gather_bounded");
                return new { scenario = "unavailable_loopback_relay_direct_fallback",
                    ok = true, gatherMs = gather, result = result.Length,
                    relayFixture = "loopback_host_only" };
            }
        }
    }
    /// <summary>
    /// Gives one PeerSession four linked peers whose reads never answer and checks that a single
    /// session fetch stays within one 30-second budget: the checks expect three attempts, no bytes,
    /// and only the last attempt ending as TotalTimeout.
    /// </summary>
    static object AggregateBudget()
    {
        var pairs = new List<Pair>();
        CancellationTokenSource stop = new CancellationTokenSource();
        Timer refreshTimer = null;
        try
        {
            for (int i = 0; i < 4; i++) pairs.Add(new Pair((release, hash) => { release.WaitOne(45000); return Body; }));
            // The session is created without running its constructor, so every field the fetch
            // path reads must be set by hand below.
            var session = (PeerSession)FormatterServices.GetUninitializedObject(typeof(PeerSession));
            object gate = new object();
            Set(session, "gate", gate);
            Set(session, "stop", stop);
            Set(session, "preferences", (Func<PeerPreferences>)(() =>
                new PeerPreferences { Download = true, Share = false }));
            // The links dictionary is created with the declared type of the private field, so the
            // session accepts it without the test naming that type.
            var links = (IDictionary)Activator.CreateInstance(typeof(PeerSession)
                .GetField("links", Fields).FieldType);
            Type link = typeof(PeerSession).GetNestedType("Link", BindingFlags.NonPublic);
            var leases = new List<object>();
            for (int i = 0; i < pairs.Count; i++)
            {
                // Each Link lease is created through its non-public constructor and given one
                // receiver wire, keyed "0" to "3" in pair order.
                object lease = Activator.CreateInstance(link, true);
                Set(lease, "Wire", pairs[i].Receiver);
                links.Add(i.ToString(), lease);
                leases.Add(lease);
            }
            Set(session, "links", links);
            // Authorization expiry is driven by the session's leaseUntil and each lease's Until. A
            // lease lasts 25 seconds, which is shorter than the 30-second run, so the timer
            // extends both every second, under the session's gate lock.
            Action refresh = () => {
                lock (gate)
                {
                    double until = PeerSession.Now + 25;
                    Set(session, "leaseUntil", until);
                    foreach (object candidate in leases) Set(candidate, "Until", until);
                }
            };
            refresh();
            // Refresh only the synthetic protected state while the production aggregate is waiting.
            refreshTimer = new Timer(_ => refresh(), null, 1000, 1000);
            long bytes = 0; Stopwatch clock = Stopwatch.StartNew();
            byte[] result;
            using (var request = new CancellationTokenSource(45000))
                result = session.Fetch(new DistributionChunk { Hash = Hash, Size = Body.Length },
                    request.Token, n => Interlocked.Add(ref bytes, n));
            clock.Stop();
            int starts = pairs.Sum(pair => Volatile.Read(ref pair.Requests));
            Check(result == null && bytes == 0, "aggregate_no_unverified_payload");
            Check(clock.Elapsed.TotalSeconds >= 29 && clock.Elapsed.TotalSeconds < 33.5,
                "aggregate_single_thirty_second_budget");
            // Per the first-byte boundary checked in Run, each silent attempt lasts about 10
            // seconds, so three attempts use up the 30-second budget and a fourth must never
            // start.
            Check(starts == 3, "aggregate_did_not_start_fourth_ten_second_attempt");
            Check(session.Available, "aggregate_not_caused_by_authorization_expiry");
            // Exactly one wire may report TotalTimeout, showing that the final attempt was cut off
            // by what was left of the shared budget.
            Check(pairs.Count(pair => pair.Receiver.Failure == PeerWireFailure.TotalTimeout) == 1,
                "aggregate_last_attempt_uses_remaining_budget");
            return new { scenario = "four_peer_aggregate_budget", ok = true,
                ms = clock.ElapsedMilliseconds, waiting = 4, starts, bytes,
                availability = session.Available };
        }
        finally
        {
            // The refresh timer is stopped first so it does not touch leases while the pairs are
            // being disposed.
            if (refreshTimer != null) refreshTimer.Dispose();
            foreach (Pair pair in pairs) pair.Dispose();
            stop.Dispose();
        }
    }

    /// <summary>
    /// Builds a PeerSession without running its constructor, sets its gate, stop source,
    /// download-only preferences and decode callback, and links each pair's Receiver as one lease.
    /// Both the session and the leases are given 25 seconds, and nothing extends them.
    /// </summary>
    static PeerSession SessionFixture(IEnumerable<Pair> pairs,
        CancellationTokenSource stop, Func<string, int, byte[], byte[]> decode)
    {
        var session = (PeerSession)FormatterServices.GetUninitializedObject(typeof(PeerSession));
        Set(session, "gate", new object()); Set(session, "stop", stop);
        Set(session, "preferences", (Func<PeerPreferences>)(() =>
            new PeerPreferences { Download = true, Share = false }));
        Set(session, "decode", decode); Set(session, "leaseUntil",
            PeerSession.Now + 25);
        var links = (IDictionary)Activator.CreateInstance(typeof(PeerSession)
            .GetField("links", Fields).FieldType);
        Type link = typeof(PeerSession).GetNestedType("Link", BindingFlags.NonPublic);
        int n = 0;
        foreach (Pair pair in pairs)
        {
            object lease = Activator.CreateInstance(link, true);
            Set(lease, "Wire", pair.Receiver); Set(lease, "Until", PeerSession.Now + 25);
            links.Add((n++).ToString(), lease);
        }
        Set(session, "links", links); return session;
    }
    /// <summary>
    /// The decode callback moves the session lease into the past while decoding, so a body that
    /// arrives and decodes correctly must still be discarded and the session must report itself
    /// unavailable.
    /// </summary>
    static object DecodeLeaseExpiry()
    {
        using (var pair = new Pair((release, hash) => { return Body; }))
        using (var stop = new CancellationTokenSource())
        {
            // The variable is declared before the callback is built so the closure can capture it;
            // it is assigned before Fetch can call decode.
            PeerSession session = null;
            int decodes = 0;
            session = SessionFixture(new[] { pair }, stop, (hash, size, body) => {
                Interlocked.Increment(ref decodes);
                Set(session, "leaseUntil", PeerSession.Now - 1);
                return body;
            });
            byte[] result = session.Fetch(new DistributionChunk { Hash = Hash, Size = Body.Length },
                CancellationToken.None, null);
            Check(decodes == 1 && result == null && !session.Available,
                "decode_crossing_lease_cannot_return_bytes");
            return new { scenario = "authorization_expires_during_decode", ok = true,
                decodes, returned = 0 };
        }
    }

    /// <summary>
    /// Checks that content failing decode is rejected without waiting for the bad wire's blocked
    /// reverse upload. With healthyFallback a second peer supplies the body; without it the session
    /// fetch returns null.
    /// </summary>
    static object RejectedContent(bool healthyFallback)
    {
        var pairs = new List<Pair>();
        var reverseStop = new CancellationTokenSource();
        Thread reverse = null;
        Exception reverseError = null;
        int decodes = 0;
        try
        {
            // The bad pair's Receiver also serves reverse reads, and those block for up to 45
            // seconds, so a reverse upload can be left stuck inside that wire.
            var bad = new Pair((release, hash) => { return Body; }, null, null,
                (release, hash) => { release.WaitOne(45000); return Body; });
            pairs.Add(bad);
            if (healthyFallback) pairs.Add(new Pair((release, hash) => { return Body; }));
            // A background thread asks the bad pair's Donor to fetch from Receiver; the wait below
            // confirms Receiver is parked in its reverse read before the session fetch starts.
            reverse = new Thread(() => {
                try { bad.Donor.Fetch(Hash, reverseStop.Token, null, 30, null); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { reverseError = ex; }
            });
            reverse.IsBackground = true; reverse.Start();
            Wait(() => bad.ReverseRequests == 1, "reverse_upload_is_blocked_inside_read");
            using (var stop = new CancellationTokenSource())
            {
                PeerSession session = SessionFixture(pairs, stop, (hash, size, body) => {
                    // Only the first decode throws InvalidDataException, so a second decode, from
                    // the healthy peer, succeeds.
                    if (Interlocked.Increment(ref decodes) == 1) throw new InvalidDataException();
                    return body;
                });
                Stopwatch elapsed = Stopwatch.StartNew();
                byte[] result = session.Fetch(new DistributionChunk { Hash = Hash, Size = Body.Length },
                    CancellationToken.None, null);
                elapsed.Stop();
                Check(elapsed.Elapsed.TotalSeconds < 1.5, "bad_content_does_not_wait_for_upload_disposal");
                Check(bad.Receiver.Failure == PeerWireFailure.InvalidContent && !bad.Receiver.Ready,
                    "bad_content_rejected_and_not_reusable");
                // The private uploading field must still read 1, which shows the fetch returned
                // while the reverse upload was still blocked.
                Check((int)typeof(PeerWire).GetField("uploading", Fields).GetValue(bad.Receiver) == 1,
                    "reverse_upload_still_blocked_during_return");
                if (healthyFallback)
                {
                    Check(decodes == 2 && result != null && result.SequenceEqual(Body)
                        && pairs[1].Receiver.Ready, "healthy_peer_after_invalid_content");
                }
                else
                {
                    Check(decodes == 1 && result == null,
                        "invalid_content_returns_for_http_fallback");
                }
                return new { scenario = healthyFallback
                    ? "invalid_content_healthy_peer_fallback"
                    : "invalid_content_bounded_http_fallback", ok = true,
                    ms = elapsed.ElapsedMilliseconds, decodes,
                    result = result == null ? 0 : result.Length, returnedBeforeUploadRelease = true };
            }
        }
        finally
        {
            // Cancelling and joining the reverse fetch come before disposal, and disposing the
            // pairs then sets the read gate that the reverse upload is blocked on.
            reverseStop.Cancel();
            if (reverse != null) Check(reverse.Join(2000), "reverse_fetch_cancellation_join");
            foreach (Pair pair in pairs) pair.Dispose(); reverseStop.Dispose();
            Check(reverseError == null, "reverse_fetch_unexpected_exception");
        }
    }
    /// <summary>
    /// A fixed relay grant dictionary with a 90-second expires_in, given to PeerIce.Parse and
    /// RefreshIce by the policy scenarios.
    /// </summary>
    static Dictionary<string, object> RelayGrant()
    {
        return new Dictionary<string, object> { ["version"] = 1,
            ["host"] = "relay.example", ["port"] = 3480,
            ["username"] = "1792843200:" + new String('a', 32),
            ["password"] = Convert.ToBase64String(new byte[20]), ["expires_in"] = 90 };
    }
    static object Get(object item, string name)
    { return item.GetType().GetField(name, Fields).GetValue(item); }
    /// <summary>
    /// Invokes a method by name, private ones included, on the object's runtime type and returns
    /// its result.
    /// </summary>
    static object Call(object item, string name, params object[] args)
    {
        return item.GetType().GetMethod(name, Fields).Invoke(item, args);
    }
    /// <summary>
    /// Extends SessionFixture with no linked peers and the fields that adding and dropping peers
    /// use: a read that always returns Body, an upload limit of 256, and empty relay retry, retry
    /// time, pending relay and signal state.
    /// </summary>
    static PeerSession PolicyFixture(CancellationTokenSource stop)
    {
        PeerSession session = SessionFixture(new Pair[0], stop, (hash, size, body) => body);
        Set(session, "read", (Func<string, byte[]>)(hash => Body));
        Set(session, "throttle", new PeerUploadLimit(() => 256));
        Set(session, "relayRetry", new PeerRelayPolicy());
        Set(session, "retry", new Dictionary<string, double>());
        Set(session, "relayPending", new PeerRelayPending());
        Set(session, "signals", Activator.CreateInstance(typeof(PeerSession).GetField("signals",
            Fields).FieldType));
        return session;
    }
    /// <summary>
    /// Checks that a relay retry already confirmed for a peer takes the last of the four link slots
    /// ahead of randomly discovered members, and that without such a retained id random members
    /// fill every slot.
    /// </summary>
    static object PendingRelayDiscovery()
    {
        using (var stop = new CancellationTokenSource())
        {
            PeerSession session = PolicyFixture(stop);
            var allow = (PeerRelayPending)Get(session, "relayPending");
            var policy = (PeerRelayPolicy)Get(session, "relayRetry");
            PeerIce grant = PeerIce.Parse(RelayGrant(), PeerSession.Now);
            // The parsed grant's URI is replaced with a loopback TURN address on port 9, so any
            // relay wire that is built stays on this machine.
            Set(grant, "uri", "turn:fixtureUser:fixturePassword@127.0.0.1:9?transport=udp");
            Set(session, "ice", grant);
            string relay = new String('a', 32);
            var preferences = new PeerPreferences { Download = true, Share = false };
            // Four sharing members with ids 10 to 13 written as 32 hex digits, for example 10
            // becomes thirty-one zeros followed by "a".
            var members = Enumerable.Range(10, 4).Select(n => new PeerMember {
                id = n.ToString("x32"), share = true }).ToArray();
            var poll = new PeerPoll { peers = members, connected = new[] { relay },
                signals = new PeerSignal[0], lease = 25 };
            try
            {
                // Three direct links fill three of the four slots, and the wire kept here is
                // checked later to show it was left in place.
                PeerWire direct = (PeerWire)Get(Call(session, "Add", new String('b', 32), false),
                    "Wire");
                Call(session, "Add", new String('c', 32), false);
                Call(session, "Add", new String('d', 32), false);
                // The relay peer is armed and confirmed at the current time, which the check below
                // names a retry that is not yet due; its slot must still be held back from the
                // random members.
                policy.Arm(relay, PeerSession.Now);
                allow.Add(relay, PeerSession.Now); allow.Confirm(new[] { relay },
                    new[] { relay }, PeerSession.Now, true);
                var links = (IDictionary)Get(session, "links");
                Call(session, "DownloadPeers", poll, preferences);
                Check(links.Count == 3 && !members.Any(p => links.Contains(p.id)),
                    "random_four_cannot_steal_pre_due_retry_slot");
                // Re-adding the peer 3 seconds in the past makes the retry due. The next poll
                // reports no connected peers and must not start the retry, and the poll after it,
                // with the peer connected, must.
                allow.Clear(); allow.Add(relay, PeerSession.Now - 3); allow.Confirm(new[] { relay },
                    new[] { relay }, PeerSession.Now, true);
                Call(session, "DownloadPeers", new PeerPoll { peers = new PeerMember[0],
                    connected = new string[0] }, preferences);
                Check(!links.Contains(relay), "prior_confirmation_alone_cannot_start_retry");
                Call(session, "DownloadPeers", poll, preferences);
                Check(links.Count == 4 && links.Contains(relay)
                    && !members.Any(p => links.Contains(p.id)),
                    "validated_due_retry_precedes_random_four");
                var lease = links[relay];
                Check(((PeerWire)Get(lease, "Wire")).UsesRelay
                    && allow.Count == 0,
                    "retry_uses_turn_once_then_leaves_pending");
                Check(object.ReferenceEquals(Get(links[new String('b', 32)], "Wire"), direct)
                    && !direct.UsesRelay, "existing_direct_wire_not_replaced");
                // Arm returns false for a peer that already used its fast retry.
                Check(!policy.Arm(relay, PeerSession.Now), "same_peer_cannot_get_second_fast_retry");
                Call(session, "Reset");
                Check(allow.Count == 0, "session_reset_removes_retained_ids");
                policy.Arm(relay, PeerSession.Now);
                allow.Add(relay, PeerSession.Now - 3);
                allow.Confirm(new[] { relay }, new[] { relay }, PeerSession.Now, true);
                // The grant is parsed 100 seconds in the past, which the checks treat as expired,
                // so the due retry must neither start a direct link nor be armed again, while the
                // policy entry stays active.
                Set(session, "ice", PeerIce.Parse(RelayGrant(), PeerSession.Now - 100));
                Call(session, "DownloadPeers", new PeerPoll { peers = new PeerMember[0],
                    connected = new[] { relay } }, preferences);
                Check(links.Count == 0 && allow.Count == 0 && policy.Active(relay,
                    PeerSession.Now), "grant_expiry_before_creation_does_not_start_direct_or_rearm");
                Call(session, "DownloadPeers", poll, preferences);
                Check(links.Count == 4 && !links.Contains(relay),
                    "control_without_retained_id_random_peers_fill_all_slots");
                return new { scenario = "random_discovery_cannot_starve_authorized_relay_retry",
                    ok = true, maximum = 4, retained = 4, guaranteed = 0 };
            }
            finally { Call(session, "Reset"); }
        }
    }
    /// <summary>
    /// Follows one peer through the session's relay policy: a first add uses a direct wire, a
    /// native failure before readiness arms one fast relay retry, the retried add uses the relay,
    /// and a second failure falls back to the normal retry delay. Expired grants and expired
    /// authorization must not produce relay wires or retries.
    /// </summary>
    static object OnDemandRelay()
    {
        object member;
        using (var stop = new CancellationTokenSource())
        {
            PeerSession session = PolicyFixture(stop);
            var policy = (PeerRelayPolicy)Get(session, "relayRetry");
            PeerIce grant = PeerIce.Parse(RelayGrant(), PeerSession.Now);
            Check(grant != null, "policy_valid_broker_grant");
            Set(session, "ice", grant);
            try
            {
                string peer = new String('a', 32);
                member = Call(session, "Add", peer, false);
                PeerWire wire = (PeerWire)Get(member, "Wire");
                Check(!wire.UsesRelay && !policy.Active(peer, PeerSession.Now),
                    "initial_add_with_grant_is_direct");
                Set(grant, "uri", "turn:fixtureUser:fixturePassword@127.0.0.1:9?transport=udp");
                wire.Initiator = true;
                // A nonzero failure code, set on a wire that never became ready and is marked as
                // initiator, makes it eligible for a relay retry.
                Set(wire, "failure", 1); Set(wire, "failed", true);
                Check(wire.RelayRetryEligible, "never_ready_native_failure_is_eligible");
                Call(session, "Drop", member, "fixture", true);
                // The scheduled retry time minus now must lie between 1 and 2.1 seconds for the
                // fast retry, and between 29 and 30.1 seconds after the relay attempt also fails.
                double delay = ((Dictionary<string, double>)Get(session, "retry"))[peer] -
                    PeerSession.Now;
                Check(policy.Active(peer, PeerSession.Now) && delay > 1 && delay <= 2.1,
                    "one_fast_authorized_relay_retry");
                var announce = (PeerRelayPending)Get(session, "relayPending");
                Check(announce.Wanted(new string[0], PeerSession.Now, true).Contains(peer),
                    "drop_retains_failed_peer_for_broker_validation");
                member = Call(session, "Add", peer, false);
                wire = (PeerWire)Get(member, "Wire");
                Check(wire.UsesRelay, "marked_valid_grant_adds_relay");
                wire.Initiator = true;
                Set(wire, "failure", 1); Set(wire, "failed", true);
                Call(session, "Drop", member, "fixture", true);
                delay = ((Dictionary<string, double>)Get(session, "retry"))[peer] - PeerSession.Now;
                Check(delay > 29 && delay <= 30.1, "relay_failure_uses_normal_retry");

                string expiredPeer = new String('b', 32);
                policy.Arm(expiredPeer, PeerSession.Now);
                Set(session, "ice", PeerIce.Parse(RelayGrant(), PeerSession.Now - 100));
                var expired = Call(session, "Add", expiredPeer, false);
                Check(!((PeerWire)Get(expired, "Wire")).UsesRelay,
                    "marked_peer_expired_grant_stays_direct");
                Set(session, "ice", grant);
                // Add is called with true here, which the check labels answering a relay offer;
                // with a valid grant that wire must use the relay.
                var answer = Call(session, "Add", new String('c', 32), true);
                Check(((PeerWire)Get(answer, "Wire")).UsesRelay, "relay_offer_can_answer_with_valid_relay");

                string stale = new String('d', 32);
                var staleMember = Call(session, "Add", stale, false);
                PeerWire staleWire = (PeerWire)Get(staleMember, "Wire");
                staleWire.Initiator = true;
                Set(staleWire, "failure", 1); Set(staleWire, "failed", true);
                // The session lease is moved into the past before the drop, so a failure that
                // would otherwise qualify must not arm a relay retry.
                Set(session, "leaseUntil", PeerSession.Now - 1);
                Call(session, "Drop", staleMember, "fixture", true);
                Check(!policy.Active(stale, PeerSession.Now),
                    "expired_authorization_cannot_arm_relay");
                Call(session, "Reset");
                Check(policy.Count == 0 && ((IDictionary)Get(session, "links")).Count == 0
                    && Get(session, "ice") == null, "reset_clears_relay_and_links");
                return new { scenario = "on_demand_relay_session_policy", ok = true,
                    freshLinks = 0, pooledLinks = 0 };
            }
            finally { Call(session, "Reset"); }
        }
    }
    /// <summary>
    /// Builds a PeerWire without running its constructor, with phase timestamps set directly and a
    /// Stopwatch whose private elapsed field is written so Age reads as the given seconds without
    /// waiting, for example age 36 stores 36 times Stopwatch.Frequency ticks.
    /// </summary>
    static PeerWire EligibilityFixture(double age, double gathered, double sent,
        double remote, double attempted)
    {
        var wire = (PeerWire)FormatterServices.GetUninitializedObject(typeof(PeerWire));
        var clock = new Stopwatch();
        // Single throws unless exactly one long field of Stopwatch has "elapsed" in its name, so a
        // different runtime layout fails here instead of silently setting the wrong field.
        FieldInfo elapsed = typeof(Stopwatch).GetFields(Fields).Single(f =>
            f.FieldType == typeof(long) && f.Name.IndexOf("elapsed",
                StringComparison.OrdinalIgnoreCase) >= 0);
        elapsed.SetValue(clock, (long)(age * Stopwatch.Frequency));
        Set(wire, "lifetime", clock); Set(wire, "gatheredAt", gathered);
        Set(wire, "sentAt", sent); Set(wire, "remoteAt", remote); Set(wire, "attemptedAt", attempted);
        Check(Math.Abs(wire.Age - age) < .01, "fixture_monotonic_age");
        return wire;
    }
    /// <summary>
    /// For every PeerWireFailure value, only NativeStateFailed and ChannelClosed may make a wire
    /// eligible, and none may once the wire has been ready; the phase cases then cover timeouts
    /// reached with no failure recorded.
    /// </summary>
    static object RelayEligibility()
    {
        foreach (PeerWireFailure failure in Enum.GetValues(typeof(PeerWireFailure)))
        {
            var wire = EligibilityFixture(1, 0, 0, 0, 0);
            Set(wire, "failure", (int)failure); Set(wire, "failed", failure != PeerWireFailure.None);
            bool expected = failure == PeerWireFailure.NativeStateFailed
                || failure == PeerWireFailure.ChannelClosed;
            Check(wire.RelayRetryEligible == expected, "relay_failure_category_" + failure);
            Set(wire, "ready", true);
            Check(!wire.RelayRetryEligible, "previously_ready_never_arms_relay_" + failure);
        }
        // Gather and SDP-exchange inability can relay before any native readiness failure.
        Check(EligibilityFixture(36, -1, -1, -1, -1).RelayRetryEligible, "gather_timeout_can_arm_relay");
        Check(EligibilityFixture(46, 0, 0, 0, 0).RelayRetryEligible, "connect_timeout_can_arm_relay");
        Check(!EligibilityFixture(16, 0, -1, 1, 0).RelayRetryEligible,
            "remote_sdp_does_not_turn_signal_timeout_into_relay");
        Check(!EligibilityFixture(51, 0, 0, -1, 0).RelayRetryEligible,
            "await_answer_timeout_does_not_arm_relay");
        Check(!EligibilityFixture(131, 0, -1, -1, -1).RelayRetryEligible,
            "overall_queue_timeout_does_not_arm_relay");
        return new { scenario = "relay_failure_and_phase_eligibility", ok = true };
    }
    /// <summary>
    /// A healthy direct link must keep its wire through a grant refresh and through the grant
    /// expiring, and must still transfer Body afterwards.
    /// </summary>
    static object HealthyDirectGrantRefresh()
    {
        using (var pair = new Pair((release, hash) => { return Body; }))
        using (var stop = new CancellationTokenSource())
        {
            PeerSession session = SessionFixture(new[] { pair }, stop,
                (hash, size, body) => body);
            PeerWire original = pair.Receiver;
            // Neither a grant refresh nor its expiry may choose a relay candidate or
            // clear the healthy direct path.
            Call(session, "RefreshIce", RelayGrant());
            Check(ReferenceEquals(pair.Receiver, original) && original.Ready && !original.UsesRelay,
                "grant_does_not_replace_healthy_direct");
            Set(session, "ice", PeerIce.Parse(RelayGrant(), PeerSession.Now - 100));
            // The cast passes one null argument to the params array; a bare null would be taken as
            // the array itself.
            Call(session, "RefreshIce", (object)null);
            Check(ReferenceEquals(pair.Receiver, original) && original.Ready
                && Get(session, "ice") == null,
                "grant_expiry_does_not_close_healthy_direct");
            byte[] result = session.Fetch(new DistributionChunk { Hash = Hash, Size = Body.Length },
                CancellationToken.None, null);
            Check(result != null && result.SequenceEqual(Body),
                "healthy_direct_transfers_after_grant_expiry");
            return new { scenario = "healthy_direct_survives_grant_refresh_and_expiry",
                ok = true, bytes = result.Length };
        }
    }

    /// <summary>
    /// Runs every scenario in order and returns their summaries with the total number of checks.
    /// Progress gets each scenario's name before it runs; focused mode stops after the policy
    /// scenarios and the decode and content scenarios.
    /// </summary>
    internal static object Run(Action<string> progress, bool focused = false)
    {
        checks = 0;
        var scenarios = new List<object>();
        Action<string> note = name => { if (progress != null) progress(name); };
        note("pending_relay_bounds_and_authorization"); scenarios.Add(PendingRelayPolicy());
        note("random_discovery_cannot_starve_authorized_relay_retry"); scenarios.Add(PendingRelayDiscovery());
        note("on_demand_relay_session_policy"); scenarios.Add(OnDemandRelay());
        note("relay_failure_and_phase_eligibility"); scenarios.Add(RelayEligibility());
        note("healthy_direct_survives_grant_refresh_and_expiry");
        scenarios.Add(HealthyDirectGrantRefresh());
        if (focused)
        {
            note("authorization_expires_during_decode"); scenarios.Add(DecodeLeaseExpiry());
            note("invalid_content_healthy_peer_fallback");
            scenarios.Add(RejectedContent(true));
            note("invalid_content_bounded_http_fallback");
            scenarios.Add(RejectedContent(false));
            return new { ok = true, checks, scenarios, focus = "decode_and_content_focus",
                downloadDirs = 0, relayFixture = "loopback_only",
                githubCalls = 0, downloadedBytes = 0 };
        }
        // Pins the PeerWire timeout boundaries: no first byte by 10 seconds is FirstByteTimeout,
        // 12 seconds without progress after payload is PayloadIdleTimeout, and reaching the budget
        // is TotalTimeout, which wins even when 0.5 seconds also equals the no-byte time.
        Check(PeerWire.TimeoutFailure(9.9, false, 9.9, 30) == PeerWireFailure.None,
            "first_timeout_not_early");
        Check(PeerWire.TimeoutFailure(10, false, 10, 30) == PeerWireFailure.FirstByteTimeout,
            "first_timeout_at_boundary");
        Check(PeerWire.TimeoutFailure(20, true, 11.9, 30) == PeerWireFailure.None,
            "idle_timeout_not_early");
        Check(PeerWire.TimeoutFailure(20, true, 12, 30) == PeerWireFailure.PayloadIdleTimeout,
            "idle_timeout_at_boundary");
        Check(PeerWire.TimeoutFailure(30, true, 0, 30) == PeerWireFailure.TotalTimeout,
            "total_timeout_at_boundary");
        Check(PeerWire.TimeoutFailure(.5, false, .5, .5) == PeerWireFailure.TotalTimeout,
            "remaining_budget_at_boundary");
        // Each wire scenario builds and disposes its own Pair, so a failure recorded in one cannot
        // carry over to the next.
        foreach (string scenario in new[] { "immediate", "cold_read", "idle_recovery",
            "missing", "cancel", "share_denied", "share_revoked_during_read",
            "authorization_before_request", "authorization_wait_loss",
            "authorization_payload_loss", "authorization_terminal_loss",
            "no_progress_budget", "terminal_budget", "first_payload_timeout",
            "payload_idle_timeout" })
        { note(scenario); scenarios.Add(WireScenario(scenario)); }
        note("request_failure_classes"); scenarios.Add(MalformedRequests());
        note("invalid_budgets"); scenarios.Add(InvalidBudgets());
        note("unavailable_loopback_relay_direct_fallback");
        scenarios.Add(UnavailableRelayFallback());
        note("four_peer_aggregate_budget"); scenarios.Add(AggregateBudget());
        note("authorization_expires_during_decode"); scenarios.Add(DecodeLeaseExpiry());
        note("invalid_content_healthy_peer_fallback"); scenarios.Add(RejectedContent(true));
        note("invalid_content_bounded_http_fallback"); scenarios.Add(RejectedContent(false));
        // The summary's counters are fixed values, not measurements.
        return new { ok = true, checks, scenarios, downloadDirs = 0,
            relayFixture = "loopback_only", githubCalls = 0,
            downloadedBytes = 0 };
    }
}
