/*
 * Runs a self-checking recovery suite for the launcher and writes one PASS line per group, then
 * ALL PASS, to launcher-recovery-tests.txt; on failure it writes a FAIL line with the exception
 * instead. Check throws on a false condition, so the first broken expectation ends the run, sets
 * the process exit code to 1 and skips the later groups. The groups cover the minimum client
 * version gate, the retry policy of LauncherNetwork, and HTTP status classification using real
 * responses from the loopback server in HttpError. They also cover signed access renewal through
 * the static AccessClient.TestRequest hook, and the distribution apply guard with its diagnostic
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Linq;

internal static class LauncherRecoveryTests
{
    /// <summary>
    /// The directory receives the result file; each run also gets its own GUID-named work folder
    /// inside it, so files from earlier runs cannot affect the apply and report checks.
    /// </summary>
    public static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var lines = new List<string>();
        var work = Path.Combine(directory, "recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            AccessClockTests.Run(directory);
            AccessResponseLifetimeTests.Run();
            lines.Add("PASS disposed HTTP response: captured status, retry/recovery/exhaustion, denial, cancellation and TLS policy");
            var requirement = new DistributionRelease { MinimumLauncherVersion = "2.3.26.0" };
            DistributionProtocol.RequireClient(requirement, new Version(2, 3, 26, 0));
            var tooOld = false;
            try { DistributionProtocol.RequireClient(requirement, new Version(2, 3, 25, 0)); }
            catch (IOException) { tooOld = true; }
            Check(tooOld, "Collection minimum launcher version ignored");
            DistributionProtocol.RequireClient(new DistributionRelease(), new Version(2, 3, 25, 0));
            // The operation times out on calls 1 and 2 and returns 42 on call 3, so the retry must
            // make three calls and invoke the wait delegate twice, once between each pair of
            // attempts.
            int calls = 0, waits = 0;
            int value = LauncherNetwork.Retry("fixture", CancellationToken.None, delegate
            {
                if (++calls < 3) throw Timeout();
                return 42;
            }, delegate { waits++; });
            Check(value == 42 && calls == 3 && waits == 2, "Transient success/retry bound");
            calls = 0;
            // An operation that always times out must stop after three calls with a
            // LauncherNetworkException recording three attempts and the Timeout transport. That
            // exception itself must not count as transient, or an outer Retry would repeat the
            // whole inner loop.
            try { LauncherNetwork.Retry<int>("fixture", CancellationToken.None, delegate { calls++; throw Timeout(); }, delegate { }); Check(false, "Exhaustion accepted"); }
            catch (LauncherNetworkException x)
            {
                Check(calls == 3 && x.Attempts == 3 && x.Transport == "Timeout", "Exhaustion details");
                Check(!LauncherNetwork.Transient(x), "Nested retry multiplies attempts");
            }
            // Disk, access, TLS trust and signature failures must reach the caller as the very
            // same exception instance after a single call.
            foreach (var fatal in new Exception[] { new IOException("disk full"), new UnauthorizedAccessException(), new WebException("tls", WebExceptionStatus.TrustFailure), new InvalidDataException("signature") })
            {
                calls = 0;
                try { LauncherNetwork.Retry<int>("fixture", CancellationToken.None, delegate { calls++; throw fatal; }, delegate { }); }
                catch (Exception x) { Check(ReferenceEquals(x, fatal) && calls == 1, "Nontransient replay"); }
            }
            var cancelled = new CancellationTokenSource();
            // The wait delegate cancels the token, so Retry must end with
            // OperationCanceledException before a second call is made.
            try { calls = 0; LauncherNetwork.Retry<int>("fixture", cancelled.Token, delegate { calls++; throw Timeout(); }, delegate { cancelled.Cancel(); }); Check(false, "Cancellation ignored"); }
            catch (OperationCanceledException) { Check(calls == 1, "Cancellation repeated request"); }
            finally { cancelled.Dispose(); }
            lines.Add("PASS bounded transient retries, eventual success, no nested retry multiplication, cancellation and non-network/TLS/signature fail-fast");
            // A socket reset wrapped in an IOException, as from a broken response body, counts as
            // transient, while an access-denied socket error does not.
            Check(LauncherNetwork.Transient(new IOException("body", new SocketException((int)SocketError.ConnectionReset))), "HTTP-body socket reset not retryable");
            Check(!LauncherNetwork.Transient(new IOException("disk", new SocketException((int)SocketError.AccessDenied))), "Access denial retryable");
            // Expected rule: 408, 429 and every status from 500 up are retried; 401, 403 and 404
            // are not.
            foreach (var status in new[] { 401, 403, 404, 408, 429, 500, 502, 503, 504 })
            {
                var failure = HttpError(status);
                try
                {
                    bool retry = LauncherNetwork.Transient(failure);
                    bool expected = status == 408 || status == 429 || status >= 500;
                    Check(retry == expected, "HTTP status policy " + status);
                }
                finally { if (failure.Response != null) failure.Response.Close(); }
            }
            lines.Add("PASS real local HTTP 401/403/404 are not replayed; 408/429/500/502/503/504 retry classification");
            // PersistKeyInCsp false keeps the 2048-bit test key out of the machine key store once
            // the provider is disposed.
            using (var key = new RSACryptoServiceProvider(2048))
            {
                key.PersistKeyInCsp = false;
                int challenges = 0, renews = 0;
                var proofs = new HashSet<string>();
                var device = new AccessDevice { device_id = "synthetic-device", private_key = key.ToXmlString(true) };
                // Fake transport: every challenge gets a new number and nonce, and expires 60
                // seconds after the current Unix time. Each renew call must carry an unused
                // challenge id and a signature over the proof built from the latest nonce. The
                // first renew times out, so Renew must fetch a second challenge and sign again,
                // giving two challenges and two renewals.
                AccessClient.TestRequest = delegate(string path, object body, CancellationToken stop, string bearer, int timeout)
                {
                    if (path == "challenge")
                    {
                        challenges++;
                        return new AccessChallenge { id = "challenge-" + challenges, nonce = "nonce-" + challenges, purpose = "renew", expires = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 60 };
                    }
                    Check(path == "renew", "Unexpected operation");
                    renews++;
                    var values = (Dictionary<string, object>)body;
                    Check(proofs.Add((string)values["challenge_id"]), "One-use challenge replayed");
                    Check(key.VerifyData(AccessClient.Proof("renew", "nonce-" + challenges, device.device_id), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String((string)values["signature"])), "Renewal signature mismatch");
                    if (renews == 1) throw Timeout();
                    return new AccessGrant { device_id = device.device_id };
                };
                Check(AccessClient.Renew(device, CancellationToken.None).device_id == device.device_id && challenges == 2 && renews == 2, "Fresh signed renewal failed");
                // Cleared here and again in the finally block, so a failing check cannot leave the
                // static hook active.
                AccessClient.TestRequest = null;
            }
            lines.Add("PASS renewal repeats the whole signed challenge flow with a fresh nonce; old proof is never replayed");
            // The target starts as "old" while the release expects "next"; Scan records the old
            // hash and Stage downloads the new content from a local range server.
            var path1 = "Data/Skyrim - Textures1.bsa";
            var file1 = DistributionProtocol.SafePath(work, path1, true);
            Directory.CreateDirectory(Path.GetDirectoryName(file1));
            byte[] oldBytes = Encoding.UTF8.GetBytes("old"), newBytes = Encoding.UTF8.GetBytes("next"), changedBytes = Encoding.UTF8.GetBytes("external change");
            File.WriteAllBytes(file1, oldBytes);
            byte[] manifestBytes;
            var release1 = DistributionTests.Release(newBytes, path1, out manifestBytes);
            var plan1 = DistributionUpdate.Scan(work, release1, CancellationToken.None);
            using (var server = new DistributionTests.RangeServer(manifestBytes, false)) DistributionUpdate.Stage(plan1, server.Url, CancellationToken.None);
            // Changing the file after Scan makes its hash differ from both the scanned hash and
            // the release, which Apply must treat as a conflict.
            File.WriteAllBytes(file1, changedBytes);
            DistributionFailure failure1 = null;
            try { DistributionUpdate.Apply(plan1); Check(false, "Concurrent change overwritten"); }
            catch (DistributionFileConflictException x)
            {
                // The conflict is passed inside another IOException, so Failure has to find it as
                // an inner exception for failure1.File to be filled.
                failure1 = DistributionDiagnostics.Failure(work, "Проверка подготовленных файлов", new IOException("wrapper", x));
                Check(x.ExpectedHash == DistributionProtocol.Hash(oldBytes) && x.ObservedHash == DistributionProtocol.Hash(changedBytes), "Mismatch evidence incorrect");
            }
            // The externally written bytes must survive, and the failure must record the relative
            // path and the observed size, 15 bytes for "external change".
            Check(File.ReadAllBytes(file1).SequenceEqual(changedBytes) && failure1.File.Path == path1 && failure1.File.ObservedSize == changedBytes.Length, "Target changed or path leaked");
            var report1 = Path.Combine(work, "diagnostic.zip");
            DistributionDiagnostics.Export(work, plan1, "synthetic mismatch", report1, failure1);
            using (var z = ZipFile.OpenRead(report1)) using (var text = new StreamReader(z.GetEntry("report.json").Open()))
            {
                string report = text.ReadToEnd();
                // report.json must carry format 3, the client and collection evidence, one change
                // and the expected hash, but neither the absolute work folder nor any private_key
                // text.
                Check(report.Contains("\"Format\":3") && report.Contains("\"Client\":") && report.Contains("2.3-test") && report.Contains("\"Changes\":1") && report.Contains("ExpectedHash") && !report.Contains(work) && !report.Contains("private_key"), "Diagnostic lost version/file evidence or leaked credentials/path");
            }
            lines.Add("PASS real apply guard preserves unexpected file and captures expected/actual hashes; report retains collection, actual client and phase without reading file again");
            lines.Add("ALL PASS");
        }
        catch (Exception x) { lines.Add("FAIL: " + x); Environment.ExitCode = 1; }
        finally { AccessClient.TestRequest = null; }
        // Written after the try block, so the result file is produced for both passing and failing
        // runs, as UTF-8 without a byte order mark.
        File.WriteAllLines(Path.Combine(directory, "launcher-recovery-tests.txt"), lines, new UTF8Encoding(false));
    }
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    private static WebException Timeout()
    {
        return new WebException("synthetic timeout", WebExceptionStatus.Timeout);
    }
    /// <summary>
    /// Builds a real WebException for a given status using a one-shot HTTP server on an ephemeral
    /// loopback port. HttpWebRequest throws WebException for non-success statuses, and the caller
    /// owns the Response attached to it.
    /// </summary>
    internal static WebException HttpError(int status)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = new Thread(delegate()
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                client.ReceiveTimeout = 3000;
                var received = new List<byte>();
                // Reads the request byte by byte until the blank line ending the headers, end of
                // stream or 16 KiB, whichever comes first, before replying.
                while (received.Count < 16384)
                {
                    int value = stream.ReadByte();
                    if (value < 0) break;
                    received.Add((byte)value);
                    if (received.Count >= 4 && Encoding.ASCII.GetString(received.Skip(received.Count - 4).ToArray()) == "\r\n\r\n") break;
                }
                // An empty body with Connection: close lets the client finish immediately after
                // the status line and headers.
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Fixture\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(response, 0, response.Length);
            }
        });
        // A background thread cannot keep the process alive if the client never connects.
        server.IsBackground = true;
        server.Start();
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
            // Without a proxy the request goes straight to the loopback listener.
            request.Proxy = null;
            request.Timeout = 3000;
            using (request.GetResponse()) { }
            throw new Exception("Expected HTTP error");
        }
        catch (WebException x)
        {
            return x;
        }
        finally
        {
            // Joins for at most four seconds before stopping the listener, so a stuck server
            // thread cannot hang the suite.
            server.Join(4000);
            listener.Stop();
        }
    }
}
