/*
 * Drives PeerRuntime through its lifecycle with a fake clock, a counting catalogue loader and an
 * in-process coordinator, so no real network is touched. Each scenario opens a Fixture, which
 * resets the runtime's static test hooks and points preferences at its own folder. The scenario
 * then calls Configure, Remember, Forget, Save, Shutdown or the clock tick. Because the runtime
 * does this work in the background, Drain waits for PendingForTests to reach zero before Check
 * asserts on loader counts, session counts and session identity. Check throws on the first failed
 * assertion; Run catches it, writes a pass or fail report and resets the runtime in finally. A
 * separate scenario checks PeerDiagnostics for redaction, size bounds and culture independence.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.IO;

internal static class PeerRuntimeTests
{
    /// <summary>
    /// Counts every Check call, passed or failed, so the report can say how far the run got. It is
    /// static and shared across all scenarios, and Run zeroes it at the start.
    /// </summary>
    static int checks;

    /// <summary>
    /// The counter rises before the condition is tested, so "FAIL after N checks" includes the
    /// failing assertion in N.
    /// </summary>
    static void Check(bool condition, string text)
    {
        checks++;
        if (!condition) throw new Exception(text);
    }

    /// <summary>
    /// SpinUntil polls the condition for up to 10000 ms and returns false on timeout, which Check
    /// turns into an exception carrying the text. The condition runs many times on the test thread,
    /// so it must be cheap and free of side effects.
    /// </summary>
    static void Wait(Func<bool> condition, string text)
    {
        Check(SpinWait.SpinUntil(condition, 10000), text);
    }

    /// <summary>
    /// The runtime hands configure, remember and save work to background workers. Every scenario
    /// calls this before reading counters or sessions; without it, assertions would race the
    /// workers. Work that never settles fails the run after ten seconds.
    /// </summary>
    static void Drain()
    {
        Wait(delegate { return PeerRuntime.PendingForTests == 0; },
            "background runtime work did not finish");
    }

    /// <summary>
    /// Builds an empty catalogue whose manifest hash comes only from the sequence, so two
    /// catalogues with the same sequence look identical to the runtime and a new sequence gives a
    /// new hash. Example: sequence 1 in "x64" format is 64 hex digits, 63 zeros followed by 1.
    /// </summary>
    static PeerCatalog Catalog(string kind, string root, long sequence)
    {
        var hash = sequence.ToString("x64");
        // The kind "rfad" fills the Rfad index and release pair; every other kind, in practice
        // "velrelix", fills the plain Index and Release pair.
        if (kind == "rfad") return new PeerCatalog { Kind = kind, Root = root,
            RfadIndex = new RfadIndex { ManifestHash = hash },
            RfadRelease = new RfadRelease { Sequence = sequence,
                Chunks = new RfadChunk[0], Files = new RfadFile[0] } };
        return new PeerCatalog { Kind = kind, Root = root,
            Index = new DistributionIndex { ManifestHash = hash },
            Release = new DistributionRelease { Sequence = sequence,
                Chunks = new DistributionChunk[0], Files = new DistributionFile[0] } };
    }

    internal static void Run(string root)
    {
        // Each run uses a fresh GUID-named folder under the notes directory, so preferences and
        // logs from earlier runs cannot affect this one.
        var temp = Path.Combine(root, "_CodexNotes",
            "peer-runtime-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // The report path is fixed and overwritten on every run, with PASS or FAIL as its first
        // word.
        var output = Path.Combine(root, "_CodexNotes", "peer-runtime-tests.txt");
        checks = 0;
        try
        {
            // An absent preferences file must enable both directions. The directory is captured
            // before ResetForTests and restored after it, so the reload reads the same folder Save
            // wrote to and proves the opt-out came from disk.
            using (var f = new Fixture(temp, "defaults"))
            {
                Check(PeerRuntime.Preferences.Download && PeerRuntime.Preferences.Share,
                    "fresh preferences must enable both directions");
                PeerRuntime.Save(new PeerPreferences { Download = false, Share = false,
                    UploadKiB = 512 });
                var directory = PeerRuntime.TestDirectory;
                PeerRuntime.ResetForTests();
                PeerRuntime.TestDirectory = directory;
                Check(!PeerRuntime.Preferences.Download && !PeerRuntime.Preferences.Share
                    && PeerRuntime.Preferences.UploadKiB == 512,
                    "persisted explicit opt-out lost");
            }

            // Each entry must be refused: text that is not JSON, the wrong JSON shape, an
            // oversized 4096-character string, a missing Download, Share, Format or UploadKiB, a
            // string or null where a bool or number belongs, and an UploadKiB of 1.
            var invalidPreferences = new[] {
                "broken", "null", "[]", "{}", new string('x', 4096),
                "{\"Format\":1,\"UploadKiB\":1024,\"Download\":true}",
                "{\"Format\":1,\"UploadKiB\":1024,\"Share\":true}",
                "{\"Format\":1,\"UploadKiB\":1024,\"Download\":\"true\",\"Share\":true}",
                "{\"Format\":1,\"UploadKiB\":1024,\"Download\":true,\"Share\":null}",
                "{\"UploadKiB\":1024,\"Download\":true,\"Share\":true}",
                "{\"Format\":1,\"Download\":true,\"Share\":true}",
                "{\"Format\":\"1\",\"UploadKiB\":1024,\"Download\":true,\"Share\":true}",
                "{\"Format\":1,\"UploadKiB\":1,\"Download\":true,\"Share\":true}" };
            // Each entry gets its own fixture and folder, named with its index, so the runtime
            // starts from a reset state every time.
            for (int invalid = 0; invalid < invalidPreferences.Length; invalid++)
            using (var f = new Fixture(temp, "invalid-preferences-" + invalid))
            {
                Directory.CreateDirectory(PeerRuntime.TestDirectory);
                var file = Path.Combine(PeerRuntime.TestDirectory, "preferences.json");
                File.WriteAllText(file, invalidPreferences[invalid]);
                // A refused file must count as opting out of both directions, not fall back to the
                // enabled defaults.
                Check(!PeerRuntime.Preferences.Download
                    && !PeerRuntime.Preferences.Share,
                    "invalid existing preferences enabled sharing: " + invalid);
                // Configuring after a refused load must not fetch a catalogue (Calls stays 0). The
                // file must stay byte-identical, so the bad content is neither replaced nor
                // repaired behind the user's back.
                PeerRuntime.Configure(f.A, true);
                Drain();
                Check(f.Calls == 0 && File.ReadAllText(file) == invalidPreferences[invalid],
                    "invalid preferences contacted network or were silently overwritten: " + invalid);
            }

            // The same shape as the refused entries, but with every field present, correctly typed
            // and UploadKiB 2048, must load with its values intact.
            using (var f = new Fixture(temp, "valid-enabled-preferences"))
            {
                Directory.CreateDirectory(PeerRuntime.TestDirectory);
                File.WriteAllText(Path.Combine(PeerRuntime.TestDirectory, "preferences.json"),
                    "{\"Format\":1,\"UploadKiB\":2048,\"Download\":true,\"Share\":true}");
                Check(PeerRuntime.Preferences.Download && PeerRuntime.Preferences.Share
                    && PeerRuntime.Preferences.UploadKiB == 2048,
                    "valid persisted enabled preferences lost");
            }

            // Configuring the same root again, even in upper case, must reuse the first session;
            // exactly one fetch and one session creation are allowed.
            using (var f = new Fixture(temp, "reuse"))
            {
                PeerRuntime.Configure(f.A, true);
                Drain();
                var session = PeerRuntime.CurrentFor(f.A);
                Check(session != null, "configured installation has no session");
                PeerRuntime.Configure(f.A.ToUpperInvariant(), true);
                Drain();
                Check(ReferenceEquals(session, PeerRuntime.CurrentFor(f.A))
                    && f.Calls == 1 && f.Creates == 1,
                    "same root restarted session or fetched again");

                // This catalogue has sequence 1, the same as the fetched one, so it has the same
                // hash, and remembering it must not replace the session.
                var catalog = Catalog("velrelix", f.A, 1);
                PeerRuntime.Remember(f.A, null, null, catalog.Index, catalog.Release);
                Drain();
                Check(ReferenceEquals(session, PeerRuntime.CurrentFor(f.A))
                    && f.Creates == 1,
                    "identical remembered catalogue restarted session");
                // Only root A of the VELRELIX kind is configured, so neither another root nor the
                // RFAD lookup may return that session.
                Check(PeerRuntime.CurrentFor(f.B) == null
                    && PeerRuntime.ForRfad(f.A) == null,
                    "session crossed root or collection boundary");

                // The fake clock starts at offset 0. No refresh at 1799 s but one by 1801 s puts
                // the refresh interval above 1799 s and at most 1801 s. The refresh sees sequence
                // 1 again, so the session object must survive.
                f.Advance(1799);
                Check(f.Calls == 1, "periodic refresh too early");
                f.Advance(2);
                Check(f.Calls == 2 && ReferenceEquals(session, PeerRuntime.CurrentFor(f.A)),
                    "periodic refresh failed to reuse identical catalogue");
                // A sequence of 2 changes the hash. After the next refresh window the runtime must
                // create a second session and drop the first.
                f.Sequence = 2;
                f.Advance(1801);
                Check(f.Creates == 2 && !ReferenceEquals(session,
                    PeerRuntime.CurrentFor(f.A)),
                    "new signed catalogue not adopted");
                // The sequence-1 catalogue from earlier arrives after sequence 2 was adopted; the
                // runtime must keep the newer session rather than go back to older content.
                var current = PeerRuntime.CurrentFor(f.A);
                PeerRuntime.Remember(f.A, null, null, catalog.Index, catalog.Release);
                Drain();
                Check(ReferenceEquals(current, PeerRuntime.CurrentFor(f.A)),
                    "old asynchronous catalogue replaced newer session");
            }

            using (var f = new Fixture(temp, "both"))
            {
                // Both kinds are configured with false, yet the default preferences share, so each
                // gets a session and Sessions holds two.
                PeerRuntime.Configure(f.A, false);
                PeerRuntime.ConfigureRfad(f.R, false);
                Drain();
                var rfad = PeerRuntime.ForRfad(f.R);
                Check(PeerRuntime.Sessions.Length == 2 && rfad != null
                      && PeerRuntime.CurrentFor(f.A) != null,
                    "both collections must seed simultaneously");
                // Moving the VELRELIX root drops the session for A and must leave the RFAD session
                // as the same object.
                PeerRuntime.Configure(f.B, false);
                Drain();
                Check(PeerRuntime.CurrentFor(f.A) == null
                      && PeerRuntime.CurrentFor(f.B) != null
                      && ReferenceEquals(rfad, PeerRuntime.ForRfad(f.R)),
                    "changing VELRELIX root disrupted RFAD or retained old root");
                // A is no longer the active root, so forgetting it must leave the session for B
                // alone.
                PeerRuntime.Forget("velrelix", f.A);
                Drain();
                Check(PeerRuntime.CurrentFor(f.B) != null,
                      "forget wrong root removed active session");
                // Forgetting the active VELRELIX root must leave the RFAD session as the same
                // object.
                PeerRuntime.Forget("velrelix", f.B);
                Drain();
                Check(PeerRuntime.CurrentFor(f.B) == null
                      && ReferenceEquals(rfad, PeerRuntime.ForRfad(f.R)),
                    "forget removed another collection");
                // Shutdown must empty Sessions of every kind.
                PeerRuntime.Shutdown();
                Drain();
                Check(PeerRuntime.Sessions.Length == 0,
                    "shutdown retained collection sessions");
            }

            // JoinGate makes the fake Join block, so the session exists but is not yet Available.
            // The runtime must keep it rather than discard it while the join is pending. Releasing
            // the gate lets Join return, and the session must become Available.
            using (var f = new Fixture(temp, "lease-not-ready"))
            using (var gate = new ManualResetEventSlim())
            {
                f.Coordinator.JoinGate = gate;
                PeerRuntime.Configure(f.A, true);
                Drain();
                var session = PeerRuntime.CurrentFor(f.A);
                Check(session != null && !session.Available,
                      "runtime discarded pending connection before its lease");
                gate.Set();
                Wait(delegate { return session.Available; }, "session never joined fake coordinator");
            }

            // While TestActivated returns false, Configure must not fetch a catalogue and must
            // report the failure. Once activation succeeds, no retry by +4 s but one by +6 s puts
            // the retry delay above 4 s and at most 6 s, with no new Configure call needed.
            using (var f = new Fixture(temp, "activation-retry"))
            {
                var activated = false;
                PeerRuntime.TestActivated = delegate { return activated; };
                PeerRuntime.Configure(f.A, true);
                Drain();
                Check(f.Calls == 0 && PeerRuntime.CurrentFor(f.A) == null,
                      "inactive access contacted catalogue");
                // The status strings are checked in Russian, the user-facing language of the
                // runtime; an activation failure must say so and name VELRELIX rather than look
                // like a connection in progress.
                Check(PeerRuntime.Status.Contains("активация")
                      && PeerRuntime.Details.Contains("VELRELIX"),
                    "activation failure concealed as connecting");
                activated = true;
                f.Advance(4);
                Check(f.Calls == 0, "activation retry not bounded");
                f.Advance(2);
                Check(f.Calls == 1 && PeerRuntime.CurrentFor(f.A) != null,
                      "activation retry needs manual settings toggle");
            }

            // This loader replaces the fixture's, so it counts Calls itself. The first call throws
            // IOException and later calls return a sequence-1 catalogue.
            Func<string, string, CancellationToken, PeerCatalog> networkRetry = null;
            using (var f = new Fixture(temp, "network-retry"))
            {
                if (networkRetry == null)
                    networkRetry = delegate(string kind, string target, CancellationToken stop) {
                        if (Interlocked.Increment(ref f.Calls) == 1)
                            throw new IOException("simulated offline");
                        return Catalog(kind, target, 1); };
                PeerRuntime.TestLoader = networkRetry;
                PeerRuntime.Configure(f.A, true);
                Drain();
                Check(f.Calls == 1 && PeerRuntime.CurrentFor(f.A) == null,
                      "offline initial attempt unexpectedly succeeded");
                // The log must record the failure category, not the exception message, and the
                // status must say the catalogue is unavailable.
                Check(PeerRuntime.Status.Contains("недоступен")
                      && File.ReadAllText(Path.Combine(PeerRuntime.TestDirectory, "exchange.log"))
                          .Contains("catalog_load_failed io_failure"),
                    "catalogue error has no truthful status or diagnostic");
                // Same retry window as activation: nothing by +4 s, a second attempt and a session
                // by +6 s, with no busy loop in between.
                f.Advance(4);
                Check(f.Calls == 1, "offline retry busy loop");
                f.Advance(2);
                Check(f.Calls == 2 && PeerRuntime.CurrentFor(f.A) != null,
                      "offline runtime did not recover automatically");
            }

            // The cache loader returns sequence 1 while the network returns 2. The runtime must
            // first start a session from the cache and then replace it after the network fetch.
            // Created records the order, so the sequences must read 1 then 2.
            using (var f = new Fixture(temp, "cache-refresh"))
            {
                PeerRuntime.TestCacheLoader = delegate(string kind, string target, CancellationToken stop) {
                    return Catalog(kind, target, 1); };
                f.Sequence = 2;
                PeerRuntime.Configure(f.A, false);
                Drain();
                Check(f.Creates == 2 && f.Created.Select(delegate(PeerCatalog c) {
                        return c.Sequence; }).SequenceEqual(new long[] { 1, 2 }),
                    "cached seed never refreshed to current signed catalogue");
            }

            // A cache loader that throws FormatException must not stop the network fetch: one
            // network call and a working session are expected.
            using (var f = new Fixture(temp, "corrupt-cache"))
            {
                PeerRuntime.TestCacheLoader = delegate(string kind, string target, CancellationToken stop) {
                    throw new FormatException("simulated corrupt envelope"); };
                PeerRuntime.Configure(f.A, true);
                Drain();
                Check(f.Calls == 1 && PeerRuntime.CurrentFor(f.A) != null,
                      "damaged cache blocked authenticated network refresh");
            }

            // The cache supplies a sequence-1 session and every network call throws. The cached
            // session must survive the failed refresh and the retry at +6 s; that retry is the
            // second call, and no second session may be created.
            Func<string, string, CancellationToken, PeerCatalog> networkDown = null;
            using (var f = new Fixture(temp, "cached-offline"))
            {
                PeerRuntime.TestCacheLoader = delegate(string kind, string target, CancellationToken stop) {
                    return Catalog(kind, target, 1); };
                if (networkDown == null)
                    networkDown = delegate(string kind, string target, CancellationToken stop) {
                        Interlocked.Increment(ref f.Calls);
                        throw new IOException("offline"); };
                PeerRuntime.TestLoader = networkDown;
                PeerRuntime.Configure(f.A, false);
                Drain();
                var session = PeerRuntime.CurrentFor(f.A);
                Check(session != null && f.Calls == 1,
                      "verified cached session discarded during offline refresh");
                f.Advance(6);
                Check(ReferenceEquals(session, PeerRuntime.CurrentFor(f.A))
                      && f.Calls == 2 && f.Creates == 1,
                    "offline retry restarted existing cached session");
            }

            // The loader sets gate on entry and then blocks until release. Configure and Shutdown
            // must each return within 500 ms, so neither may wait for the loader.
            using (var f = new Fixture(temp, "shutdown-late-loader"))
            {
                Func<bool> entered = null;
                using (var gate = new ManualResetEventSlim(false))
                {
                    Func<string, string, CancellationToken, PeerCatalog> delayed = null;
                    using (var release = new ManualResetEventSlim(false))
                    {
                        if (delayed == null)
                            delayed = delegate(string kind, string target, CancellationToken stop) {
                                Interlocked.Increment(ref f.Calls);
                                gate.Set();
                                release.Wait();
                                return Catalog(kind, target, 1); };
                        PeerRuntime.TestLoader = delayed;
                        var timer = Stopwatch.StartNew();
                        PeerRuntime.Configure(f.A, true);
                        Check(timer.ElapsedMilliseconds < 500,
                              "Configure blocked UI on catalogue decode");
                        if (entered == null)
                            entered = delegate { return gate.IsSet; };
                        Wait(entered, "delayed loader did not enter");
                        timer.Restart();
                        PeerRuntime.Shutdown();
                        Check(timer.ElapsedMilliseconds < 500,
                              "Shutdown blocked UI on catalogue decode");
                        // The loader returns only after Shutdown. Its result must be thrown away:
                        // no session and no Creates. Neither an hour of clock ticks nor a later
                        // Remember with the newer sequence 2 may restart the runtime.
                        release.Set();
                        Drain();
                        Check(PeerRuntime.CurrentFor(f.A) == null && f.Creates == 0,
                              "late loader resurrected shutdown runtime");
                        f.Advance(3600);
                        Check(f.Calls == 1, "shutdown runtime restarted without Configure");
                        var late = Catalog("velrelix", f.A, 2);
                        PeerRuntime.Remember(f.A, null, null, late.Index, late.Release);
                        Drain();
                        Check(f.Creates == 0, "late Remember resurrected shutdown runtime");
                    }
                }
            }

            // Only the loader call for root A blocks. Switching to B must produce B's session
            // while A's load is still stuck. When A's result finally arrives, it must not replace
            // B, so exactly one session is created.
            Func<bool> rootEntered = null;
            Func<bool> rootCurrent = null;
            using (var f = new Fixture(temp, "root-switch-late-loader"))
            using (var entered = new ManualResetEventSlim(false))
            {
                Func<string, string, CancellationToken, PeerCatalog> delayed = null;
                using (var release = new ManualResetEventSlim(false))
                {
                    if (delayed == null)
                        delayed = delegate(string kind, string target, CancellationToken stop) {
                            Interlocked.Increment(ref f.Calls);
                            if (target == f.A) { entered.Set(); release.Wait(); }
                            return Catalog(kind, target, 1); };
                    PeerRuntime.TestLoader = delayed;
                    PeerRuntime.Configure(f.A, true);
                    if (rootEntered == null)
                        rootEntered = delegate { return entered.IsSet; };
                    Wait(rootEntered, "old root loader did not start");
                    PeerRuntime.Configure(f.B, true);
                    if (rootCurrent == null)
                        rootCurrent = delegate { return PeerRuntime.CurrentFor(f.B) != null; };
                    Wait(rootCurrent, "new root waited for old loader");
                    release.Set();
                    Drain();
                    Check(f.Creates == 1 && PeerRuntime.CurrentFor(f.A) == null
                          && PeerRuntime.CurrentFor(f.B) != null,
                        "old loader replaced new root session");
                }
            }

            // Saving preferences with both directions off must stop every session, and no clock
            // tick may restart them. Turning both back on must create two fresh sessions at once.
            using (var f = new Fixture(temp, "disable-reenable"))
            {
                PeerRuntime.Configure(f.A, true);
                PeerRuntime.ConfigureRfad(f.R, true);
                Drain();
                var creates = f.Creates;
                PeerRuntime.Save(new PeerPreferences { Download = false, Share = false });
                Drain();
                Check(PeerRuntime.Sessions.Length == 0, "opting out left active sessions");
                f.Advance(3600);
                Check(f.Creates == creates, "opt-out restarted sharing");
                PeerRuntime.Save(new PeerPreferences { Download = true, Share = true });
                Drain();
                Check(PeerRuntime.Sessions.Length == 2 && f.Creates == creates + 2,
                      "reenable needs application restart");
                // With Download off and Share on, both sessions keep seeding and Sessions still
                // holds two. CurrentFor and ForRfad must return null, so they only expose sessions
                // allowed to download.
                PeerRuntime.Save(new PeerPreferences { Download = false, Share = true });
                Drain();
                Check(PeerRuntime.CurrentFor(f.A) == null && PeerRuntime.ForRfad(f.R) == null
                      && PeerRuntime.Sessions.Length == 2,
                    "download opt-out stopped seeding or still exposes downloader sessions");
            }

            // With Share off, Configure with false must not fetch at all, while Configure with
            // true must start a session. Going back to false must stop it, so a download-only
            // setup holds no idle session.
            using (var f = new Fixture(temp, "download-only"))
            {
                PeerRuntime.Save(new PeerPreferences { Download = true, Share = false });
                PeerRuntime.Configure(f.A, false);
                Drain();
                Check(f.Calls == 0, "download-only idle launcher contacted catalogue unnecessarily");
                PeerRuntime.Configure(f.A, true);
                Drain();
                Check(PeerRuntime.CurrentFor(f.A) != null, "download-only installer did not start exchange");
                PeerRuntime.Configure(f.A, false);
                Drain();
                Check(PeerRuntime.Sessions.Length == 0, "download-only completed installer kept idle session");
            }

            // Record writes lines as kind followed by the event text. Events carrying a bearer
            // token, an address or a file path must not reach the log, while plain event names and
            // counters must.
            using (var f = new Fixture(temp, "diagnostic-privacy"))
            {
                var directory = PeerRuntime.TestDirectory;
                var log = Path.Combine(directory, "exchange.log");
                PeerDiagnostics.Record(directory, "velrelix", "join_ok");
                PeerDiagnostics.Record(directory, "rfad", "poll: seeders=2, connected=1");
                PeerDiagnostics.Record(directory, "velrelix", "Bearer abcdef0123456789abcdef0123456789");
                PeerDiagnostics.Record(directory, "rfad", "remote=198.51.100.42");
                PeerDiagnostics.Record(directory, "rfad", "path=C:\\Secret\\player");
                var text = File.ReadAllText(log);
                Check(text.Contains("velrelix join_ok") && text.Contains("rfad poll:"),
                      "safe diagnostic events missing");
                Check(!text.Contains("abcdef") && !text.Contains("198.51.100.42")
                      && !text.Contains("Secret"),
                      "sensitive diagnostic data persisted");
                // Failure must describe an exception without copying its message text.
                Check(!PeerDiagnostics.Failure(new IOException("private path or token")).Contains("private"),
                      "error message leaked to diagnostics");

                // Five candidate lines: two host, one srflx, one prflx and one relay. By address
                // they are two IPv4, two IPv6 and one hostname, which counts as ip_other. The
                // lowercase "udp" counts with UDP, giving four UDP and one TCP. The ice-pwd line
                // is not a candidate.
                var offer = "a=ice-pwd:PRIVATE_ICE_SENTINEL_0123456789abcdef\r\n"
                    + "a=candidate:PRIVATE_FOUNDATION 1 UDP 1234 198.51.100.42 45678 typ host\r\n"
                    + "a=candidate:b 1 udp 1234 203.0.113.17 45679 typ srflx raddr 10.1.2.3 rport 45680\r\n"
                    + "a=candidate:c 1 UDP 1234 2001:db8::123 45681 typ prflx\r\n"
                    + "a=candidate:d 1 TCP 1234 2001:db8::456 45682 typ relay tcptype passive\r\n"
                    + "a=candidate:e 1 UDP 1234 PRIVATE_HOST.local 45683 typ host\r\n";
                var safe = PeerDiagnostics.SdpSummary(offer);
                Check(safe == "candidates=5, host=2, srflx=1, prflx=1, relay=1, "
                      + "ipv4=2, ipv6=2, ip_other=1, udp=4, tcp=1, other=0, "
                      + "malformed=0, truncated=0",
                    "candidate summaries misclassified valid types/families/transports");
                // The summary must hold counts only, with no foundation, address, port or sentinel
                // text from the input.
                Check(!safe.Contains("PRIVATE") && !safe.Contains("198.51.100.42")
                      && !safe.Contains("2001:db8") && !safe.Contains("45678"),
                    "candidate diagnostic exposed source text");
                // Both null and empty input must yield the all-zero summary instead of failing.
                Check(PeerDiagnostics.SdpSummary(null).Contains("candidates=0")
                      && PeerDiagnostics.SdpSummary("").Contains("truncated=0"),
                    "empty SDP summary failed");
                // A candidate with only a foundation has too few fields, and a non-numeric port is
                // not a valid port; each counts as malformed.
                Check(PeerDiagnostics.SdpSummary("a=candidate:PRIVATE_SECRET").Contains("malformed=1"),
                    "short candidate not reported as malformed");
                Check(PeerDiagnostics.SdpSummary("a=candidate:x 1 UDP 1234 198.51.100.42 BAD_PORT typ host")
                      .Contains("malformed=1"),
                    "bad candidate port not bounded");
                // An unknown transport together with an unknown type must be counted in other
                // rather than rejected or echoed.
                Check(PeerDiagnostics.SdpSummary(
                      "a=candidate:x 1 UNKNOWN 1234 PRIVATE_HOST.local 1234 typ UNKNOWN")
                      .Contains("other=1"),
                    "unknown types/transports not counted safely");
                // 257 valid lines: counting stops at 256 and sets truncated=1. The summary stays
                // under 220 characters, so its size does not grow with the input.
                var validOne = "a=candidate:x 1 UDP 1 192.0.2.1 1 typ host\n";
                var validMany = string.Concat(Enumerable.Repeat(validOne, 257));
                var bounded = PeerDiagnostics.SdpSummary(validMany);
                Check(bounded.Contains("candidates=256") && bounded.Contains("truncated=1")
                      && bounded.Length < 220, "candidate line bound failed");
                // A 30000-character input with no newline must hit the length bound and report
                // truncation.
                Check(PeerDiagnostics.SdpSummary(new string('x', 30000)).Contains("truncated=1"),
                    "candidate input length bound failed");
                // 257 non-candidate lines come before one valid candidate, and that candidate must
                // not be counted, so the line bound covers every line, not only candidate lines.
                Check(PeerDiagnostics.SdpSummary(string.Concat(string.Concat(Enumerable
                    .Repeat("v=0\n", 257)), validOne)).Contains("candidates=0"),
                    "noncandidate lines bypassed parser work bound");

                // Timing takes seconds and prints whole milliseconds, truncating: 12.3456 s
                // becomes 12345, not 12346. An input of -1 stays -1.
                var expectedTiming = "age_ms=12345, gathered_ms=1100, attempted_ms=-1, "
                    + "sent_ms=2200, remote_ms=3300";
                var timing = PeerDiagnostics.Timing(12.3456, 1.1, -1, 2.2, 3.3);
                Check(timing == expectedTiming,
                    "phase times are not relative integer milliseconds");
                // Infinity is clamped to int.MaxValue (2147483647) and NaN becomes -1, so no value
                // can overflow or print as non-numeric text.
                Check(PeerDiagnostics.Timing(double.PositiveInfinity, double.NaN, -1, 0, 0)
                      .StartsWith("age_ms=2147483647, gathered_ms=-1, attempted_ms=-1"),
                    "diagnostic timing is not bounded");
                // Under a culture with different number formatting, both outputs must match the
                // earlier strings exactly. The original culture is restored in finally so later
                // checks are unaffected.
                var invariant = Thread.CurrentThread.CurrentCulture;
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
                    Check(PeerDiagnostics.SdpSummary(offer) == safe
                          && PeerDiagnostics.Timing(12.3456, 1.1, -1, 2.2, 3.3)
                              == timing,
                        "diagnostics depend on user number formatting");
                }
                finally { Thread.CurrentThread.CurrentCulture = invariant; }
                // Record must accept the exact text produced by SdpSummary and Timing; otherwise
                // its filter would drop the safe summaries this code depends on.
                PeerDiagnostics.Record(directory, "rfad", "received_offer: " + safe);
                PeerDiagnostics.Record(directory, "velrelix",
                    "link_closed: native_or_phase_timeout, phase=connecting, "
                        + "native=5, " + timing);
                text = File.ReadAllText(log);
                Check(text.Contains("received_offer: " + safe)
                      && text.Contains(timing),
                    "safe SDP/timing summaries were rejected by diagnostic whitelist");
                Check(!text.Contains("PRIVATE_") && !text.Contains("198.51.100.42")
                      && !text.Contains("2001:db8") && !text.Contains("45678"),
                    "persisted candidate diagnostic leaked source material");
                // The mask gains bit 1<<state for each state seen, and bad keeps the first of
                // states 3 and 4 to appear. For 0 through 5 the mask is 0x3f and bad is 3. For
                // 1,4,5,3 the bits are 0x02+0x10+0x20+0x08 = 0x3a, and bad stays 4 because the
                // later 3 cannot replace it.
                var mask = 0;
                var bad = -1;
                foreach (var final in new[] { 0, 1, 2, 3, 4, 5 })
                    PeerDiagnostics.ObserveNativeState(ref mask, ref bad, final);
                Check(mask == 0x3f && bad == 3,
                    "native close masked earlier disconnect");
                mask = 0;
                bad = -1;
                foreach (var final in new[] { 1, 4, 5, 3 })
                    PeerDiagnostics.ObserveNativeState(ref mask, ref bad, final);
                Check(mask == 0x3a && bad == 4,
                    "native close masked first failure");
                // States outside the range, here -1 and 9999, must change neither the mask nor
                // bad.
                PeerDiagnostics.ObserveNativeState(ref mask, ref bad, -1);
                PeerDiagnostics.ObserveNativeState(ref mask, ref bad, 9999);
                Check(mask == 0x3a && bad == 4,
                    "unrecognized native state escaped bounded history");

                // A log already 256 KiB long must be moved to exchange.previous.log before the new
                // line is written, leaving a small current log.
                File.WriteAllText(log, new string('x', 256 * 1024));
                PeerDiagnostics.Record(directory, "velrelix", "rotation_test");
                Check(new FileInfo(log).Length < 1024
                      && new FileInfo(Path.Combine(directory, "exchange.previous.log")).Length == 256 * 1024,
                    "diagnostic rotation not bounded");
                // Even when the current log is 768 KiB, the previous log must end up no larger
                // than 256 KiB, so rotation also caps what it keeps.
                File.WriteAllText(log, new string('x', 768 * 1024));
                PeerDiagnostics.Record(directory, "velrelix", "oversized_rotation_test");
                Check(new FileInfo(Path.Combine(directory, "exchange.previous.log")).Length <= 256 * 1024,
                    "oversized previous diagnostic is unbounded");

                // A plain file sits where the diagnostics directory should be. Record must not
                // throw, since the next Check would never run, and it must leave the file
                // untouched.
                var blocked = Path.Combine(f.Root, "blocked");
                File.WriteAllText(blocked, "not a directory");
                PeerDiagnostics.Record(blocked, "velrelix", "write_test");
                Check(File.ReadAllText(blocked) == "not a directory",
                      "diagnostic writer changed conflicting file");
            }

            // Reached only if every scenario passed; checks holds the total assertion count.
            File.WriteAllText(output, "PASS: " + checks
                + " checks; isolated fake coordinators, no production network or game files.\nALL PASS\n");
        }
        catch (Exception ex)
        {
            // The exception's ToString includes the failing check's text and stack, and ExitCode 1
            // lets a calling script detect failure.
            File.WriteAllText(output, "FAIL after " + checks + " checks: " + ex + "\n");
            Environment.ExitCode = 1;
        }
        finally
        {
            // Resets the static hooks even after a failure. A cleanup error is appended rather
            // than overwriting the pass or fail report.
            try { PeerRuntime.ResetForTests(); }
            catch (Exception ex)
            {
                File.AppendAllText(output, "CLEANUP FAIL: " + ex + "\n");
                Environment.ExitCode = 1;
            }
        }
    }

    /// <summary>
    /// Stands in for the network coordinator. Join can be held by JoinGate and returns a fresh
    /// session id, and Poll never offers peers. Both honour the cancellation token, so stopping a
    /// session does not hang on them.
    /// </summary>
    sealed class Coordinator : IPeerCoordinator
    {
        internal ManualResetEventSlim JoinGate;
        internal int Joins;
        internal int Leaves;

        public PeerJoin Join(string catalog, bool share, CancellationToken stop)
        {
            Interlocked.Increment(ref Joins);
            if (JoinGate != null) JoinGate.Wait(stop);
            return new PeerJoin { session = Guid.NewGuid().ToString("N"), lease = 25 };
        }

        public PeerPoll Poll(string session, bool share, string[] connected,
            CancellationToken stop)
        {
            stop.ThrowIfCancellationRequested();
            return new PeerPoll { lease = 25, peers = new PeerMember[0],
                signals = new PeerSignal[0], connected = new string[0] };
        }

        /// <summary>
        /// No peers are ever offered, so a signal means the runtime tried to connect on its own;
        /// throwing makes that visible as an error.
        /// </summary>
        public void Signal(string session, string target, string kind, string sdp,
            CancellationToken stop) { throw new Exception("Unexpected network signal in runtime test"); }

        public void Leave(string session, CancellationToken stop)
        {
            Interlocked.Increment(ref Leaves);
        }
    }

    /// <summary>
    /// Each scenario's sandbox. The constructor resets the runtime before installing hooks, and
    /// Dispose resets it again. A and B are two VELRELIX roots and R is the RFAD root, all inside
    /// Root. The counters are changed from background threads, so they use Interlocked.
    /// </summary>
    sealed class Fixture : IDisposable
    {
        internal readonly string Root, A, B, R;
        /// <summary>
        /// The catalogue sequence the loader hands out. Tests raise it to make the next fetch look
        /// like a new catalogue.
        /// </summary>
        internal long Sequence = 1;
        /// <summary>
        /// Calls counts loader invocations, Creates counts session factory calls, and Seconds is
        /// the fake clock's offset from its fixed base.
        /// </summary>
        internal int Calls, Creates, Seconds;
        internal readonly Coordinator Coordinator = new Coordinator();
        internal readonly List<PeerCatalog> Created = new List<PeerCatalog>();

        internal Fixture(string parent, string name)
        {
            PeerRuntime.ResetForTests();
            Root = Path.Combine(parent, name);
            A = Path.Combine(Root, "velrelix-a"); B = Path.Combine(Root, "velrelix-b");
            R = Path.Combine(Root, "rfad");
            Directory.CreateDirectory(Root);
            // Preferences and the exchange log go to a folder inside the scenario, separate from
            // any real installation.
            PeerRuntime.TestDirectory = Path.Combine(Root, "preferences");
            PeerRuntime.SkipDiskCacheForTests = true;
            PeerRuntime.TestActivated = delegate { return true; };
            // The clock is a fixed UTC base plus Seconds, read with Volatile. Time moves only
            // through Advance, so every retry and refresh window in the tests is exact.
            Func<DateTime> clock = delegate { return new DateTime(2026, 1, 1,
                0, 0, 0, DateTimeKind.Utc).AddSeconds(Volatile.Read(ref Seconds)); };
            PeerRuntime.TestClock = clock;
            // Cancellation is checked before counting, so a fetch cancelled by Shutdown or a root
            // switch before it starts does not raise Calls.
            Func<string, string, CancellationToken, PeerCatalog> loader =
                delegate(string kind, string root, CancellationToken stop) {
                    stop.ThrowIfCancellationRequested();
                    Interlocked.Increment(ref Calls);
                    return Catalog(kind, root, Interlocked.Read(ref Sequence)); };
            PeerRuntime.TestLoader = loader;
            PeerRuntime.TestSessionFactory = NewSession;
        }

        /// <summary>
        /// Records every catalogue under a lock, because the runtime calls the factory from
        /// background threads. It builds the session from the release field that matches the kind.
        /// The preferences delegate lets the session read the current preferences on each call
        /// instead of a copy.
        /// </summary>
        internal PeerSession NewSession(PeerCatalog catalog)
        {
            Interlocked.Increment(ref Creates);
            lock (Created) Created.Add(catalog);
            if (catalog.Kind != "rfad")
                return new PeerSession(catalog.Root, catalog.Release,
                    catalog.Hash,
                    delegate { return PeerRuntime.Preferences; },
                    Coordinator, null, null);
            return new PeerSession(catalog.Root, catalog.RfadRelease,
                catalog.Hash,
                delegate { return PeerRuntime.Preferences; },
                Coordinator, null, null);
        }

        /// <summary>
        /// One tick per call, so Advance(3600) is a single jump of an hour, not 3600 ticks. Drain
        /// then waits until any refresh or retry the tick started has finished before the caller
        /// checks counters.
        /// </summary>
        internal void Advance(int seconds)
        {
            Interlocked.Add(ref Seconds, seconds);
            PeerRuntime.TickForTests();
            Drain();
        }

        /// <summary>
        /// Because using calls Dispose even when a Check throws, a failing scenario cannot leave
        /// hooks or sessions for the next fixture or for Run's final report.
        /// </summary>
        public void Dispose()
        {
            PeerRuntime.ResetForTests();
        }
    }
}
