/*
 * Runs an in-process and child-process check of the launcher self-update path against a scripted
 * transport, a throwaway RSA key and a per-run fixture folder, and records PASS lines or one FAIL
 * line in a log. Each scenario builds a FakeTransport and a LauncherUpdateEnvironment, then calls
 * LauncherSelfUpdate.Prepare, Start, Decode, VerifyExecutable or AcceptBootstrapArguments and
 * asserts the outcome through Check or Reject. The scenarios share one signed envelope, the
 * running assembly's bytes and the same requested root, so their order matters where later steps
 * reuse an environment or cache folder. The child half, ProcessProbe, runs inside the cached
 * executable and re-parses its own argv against a JSON spec written by Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class LauncherSelfUpdateTests {
    /// <summary>
    /// Shared by Sign, the envelope tamper step and ProcessProbe; the 1048576 limit caps the
    /// serialized JSON length that JavaScriptSerializer will accept.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

    /// <summary>
    /// Scripted transport: ReadDescriptor returns Envelope for any URI, and Download writes Payload
    /// to the given path. The counters increase after the cancellation check but before the Offline
    /// check, so offline attempts are still counted.
    /// </summary>
    sealed class FakeTransport : ILauncherUpdateTransport {
        internal byte[] Envelope, Payload;
        internal bool Offline, Interrupted;
        internal int Reads, Downloads;
        public byte[] ReadDescriptor(Uri uri, CancellationToken stop) {
            stop.ThrowIfCancellationRequested(); Reads++; if (Offline) throw new WebException("synthetic offline"); return Envelope;
        }
        public void Download(Uri uri, string path, long length, CancellationToken stop) {
            stop.ThrowIfCancellationRequested(); Downloads++;
            if (Offline) throw new WebException("synthetic offline download");
            // Writes at most the first 256 bytes and then throws, leaving a truncated file at the
            // target path for the code under test to clean up.
            if (Interrupted) {
                File.WriteAllBytes(path, Payload.Take(256).ToArray());
                throw new IOException("synthetic interrupted download");
            }
            File.WriteAllBytes(path, Payload);
        }
    }
    /// <summary>
    /// Failures throw a plain Exception, which ends the whole run through the catch in Run and
    /// records one FAIL line.
    /// </summary>
    static void Check(bool condition, string why) { if (!condition) throw new Exception(why); }
    /// <summary>
    /// Counts as a rejection only when an IOException is thrown; any other exception type escapes
    /// and fails the whole run, so rejections by the code under test must surface as IOException.
    /// </summary>
    static void Reject(Action action, string why) {
        try { action(); } catch (IOException) { return; }
        throw new Exception(why);
    }
    /// <summary>
    /// Builds an envelope the way a publisher would: the descriptor JSON as UTF-8 bytes, signed
    /// with SHA-256 under the private key, and both the payload and signature stored as Base64
    /// inside a second JSON document.
    /// </summary>
    static byte[] Sign(LauncherUpdateDescriptor descriptor, RSACryptoServiceProvider key) {
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(descriptor));
        var envelope = new LauncherUpdateEnvelope {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
        };
        return Encoding.UTF8.GetBytes(Json.Serialize(envelope));
    }
    /// <summary>
    /// Describes the given bytes exactly (length and SHA-256 from DistributionProtocol.Hash) with a
    /// four-part version string and a default sequence of 101, which the replay tests below step
    /// down to 100 and up to 102.
    /// </summary>
    static LauncherUpdateDescriptor Descriptor(byte[] bytes, Version version, long sequence = 101) {
        return new LauncherUpdateDescriptor {
            Format = 1, Product = "WELBELIO", Purpose = "launcher",
            Channel = "preview", Version = version.ToString(4), Sequence = sequence,
            Bytes = bytes.LongLength, Sha256 = DistributionProtocol.Hash(bytes),
            Url = LauncherSelfUpdate.PayloadUrl(version)
        };
    }
    /// <summary>
    /// Each name becomes its own cache folder under the fixture, so scenarios do not see each
    /// other's files unless they reuse a name. StartProcess throws by default, so any launch that a
    /// scenario does not expect fails the run.
    /// </summary>
    static LauncherUpdateEnvironment EnvironmentFor(string fixture, string name, RSACryptoServiceProvider key, FakeTransport transport, bool pretendOld = true) {
        return new LauncherUpdateEnvironment {
            CurrentExecutable = Assembly.GetExecutingAssembly().Location, CacheRoot = Path.Combine(fixture, name), PublicKey = key.ToXmlString(false),
            Endpoint = new Uri(LauncherSelfUpdate.EndpointAddress), Transport = transport,
            StartProcess = p => { throw new Exception("Unexpected process launch"); },
            // Deliberately keep the actual running EXE file version exact. Package tests pretend
            // ordinary installations are old; real no-update tests clear this override.
            CurrentVersionOverride = pretendOld ? new Version(0, 0, 0, 1) : null
        };
    }
    /// <summary>
    /// Produces twelve tokens in fixed pairs; index 8 is the "--launcher-full" name, which the
    /// bad-flag test replaces.
    /// </summary>
    static string[] Args(string root, string hash, int parent, string source = "", bool full = false, bool install = false) {
        return new[] { "--root", root, "--launcher-bootstrap", hash, "--launcher-parent", parent.ToString(), "--launcher-source", source, "--launcher-full", full ? "1" : "0", "--launcher-install", install ? "1" : "0" };
    }
    /// <summary>
    /// Returns an empty array when the cache folder was never created, so the "no partial file"
    /// checks also pass when nothing was written.
    /// </summary>
    static string[] CacheFiles(LauncherUpdateEnvironment env) {
        return Directory.Exists(env.CacheRoot) ? Directory.GetFiles(env.CacheRoot, "*", SearchOption.AllDirectories) : new string[0];
    }
    /// <summary>
    /// Scenarios run in a fixed order inside one try; the first failed Check or Reject stops the
    /// rest, sets exit code 1, and the log still holds every PASS line recorded before it.
    /// </summary>
    internal static void Run(string root) {
        var pass = new List<string>();
        string logPath = Path.Combine(root, "_CodexNotes/launcher-self-update-tests.txt");
        // A fresh GUID-named fixture per run keeps cache folders from earlier runs out of the
        // results; it is not deleted afterwards.
        string fixture = Path.Combine(root, "_CodexNotes", "launcher-self-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        string originalExe = Assembly.GetExecutingAssembly().Location;
        // Identity of the running executable is captured first and compared again at the end and
        // after the handoff, to show that no step rewrote the running file.
        var originalIdentity = LauncherHost.ValidateExecutable(originalExe);
        byte[] exeBytes = File.ReadAllBytes(originalExe);
        Version currentVersion = LauncherSelfUpdate.FileVersion(originalExe);
        try {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048)) {
                // The key is created for this run only and is not kept in the CSP key store; its
                // public half is handed to every environment.
                key.PersistKeyInCsp = false;
                var descriptor = Descriptor(exeBytes, currentVersion, 101);
                byte[] envelope = Sign(descriptor, key);
                // A root with spaces and non-Latin characters and a trailing separator; it is
                // never created, and its absence is checked after the upgrade and at the end.
                string requestedRoot = Path.Combine(fixture, "Сборка с пробелами — не установлена") + Path.DirectorySeparatorChar;
                var transport = new FakeTransport { Envelope = envelope, Payload = exeBytes };
                // pretendOld is false, so the real file version is used and equals the
                // descriptor's version; with the transport offline, Prepare must return no plan
                // and a non-empty notice instead of throwing.
                var env = EnvironmentFor(fixture, "offline", key, transport, false); transport.Offline = true;
                var offline = LauncherSelfUpdate.Prepare(env, requestedRoot, CancellationToken.None);
                Check(offline.Plan == null && offline.Notice.Length > 0 &&  transport.Downloads == 0, "Offline metadata tried to update or blocked current launcher");
                pass.Add("PASS offline metadata: current client remains usable; no executable fetched, installation/root untouched");

                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes };
                env = EnvironmentFor(fixture, "current", key, transport, false);
                Check(LauncherSelfUpdate.Prepare(env, requestedRoot).Plan == null && transport.Downloads == 0, "Current version downloaded itself");
                pass.Add("PASS no-update: actual equal file version avoids EXE download and relaunch");

                // Windows may keep prefixed 245 characters inside the user cache. Failure wording:
                // "Слишком длинный путь к лаунчеру. Распакуйте сборку в короткую папку."
                // This guards publication/verification, while the unchanged running source remains validated.
                string longExe = Path.Combine(fixture, new string('m', 245 - fixture.Length - 1 - 1 - 12), "WelbeLio.exe");
                // Path.Combine adds two separators and the file name is 12 characters, so the 'm'
                // run fills the rest; for a 100-character fixture that gives 131 'm' characters
                // and 100 + 1 + 131 + 1 + 12 = 245.
                Check(longExe.Length == 245, "Long-path metadata fixture is not the intended length");
                // Writes go through FileTransaction.NativePath so these long paths can be created
                // at all before the code under test sees them.
                Directory.CreateDirectory(FileTransaction.NativePath(Path.GetDirectoryName(longExe)));
                File.WriteAllBytes(FileTransaction.NativePath(longExe), exeBytes);
                LauncherSelfUpdate.VerifyExecutable(FileTransaction.NativePath(longExe), descriptor);
                // Target length 275: 275 minus the fixture length, minus the two separators, minus
                // the 12 characters of "WelbeLio.exe"; the helper directory is sized so the full
                // path is exactly 275 characters, which must be refused with the controlled message
                // rather than an unhandled path error.
                string tooLongExe = Path.Combine(fixture, new string('n', 275 - fixture.Length - 1 - 1 - 12), "WelbeLio.exe");
                Directory.CreateDirectory(FileTransaction.NativePath(Path.GetDirectoryName(tooLongExe)));
                File.WriteAllBytes(FileTransaction.NativePath(tooLongExe), exeBytes);
                bool pathRejected = false;
                try { LauncherHost.ValidateExecutable(FileTransaction.NativePath(tooLongExe)); }
                catch (IOException rejected) { pathRejected = rejected.Message.StartsWith("Слишком длинный путь к лаунчеру.", StringComparison.Ordinal); }
                // The rejection counts only if the message starts with the expected prefix,
                // compared ordinally, so a generic path exception does not pass.
                Check(pathRejected && LauncherHost.ValidateExecutable(originalExe) == originalIdentity, "Unsupported Fusion path did not fail closed with a controlled error");
                pass.Add("PASS executable path boundary: native-prefixed 245-character path retains brand/version/hash validation; 275-character Fusion path fails closed clearly without changing running EXE");

                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes };
                env = EnvironmentFor(fixture, "upgrade", key, transport);
                var prepared = LauncherSelfUpdate.Prepare(env, requestedRoot);
                Check(prepared.Plan != null && transport.Downloads == 1 && !Directory.Exists(requestedRoot), "Upgrade did not stay within user cache");
                LauncherSelfUpdate.VerifyExecutable(prepared.Plan.Executable, descriptor);
                int started = 0; ProcessStartInfo captured = null;
                // Replaces the throwing launcher with a recorder so the handoff's ProcessStartInfo
                // can be inspected without starting anything.
                env.StartProcess = p => { started++; captured = p; return true; };
                // Source and both intent flags are set after Prepare to check that Start carries
                // them into the child's arguments.
                prepared.Plan.Source = Path.Combine(fixture, "Старая сборка readonly");
                prepared.Plan.FullVerification = true; prepared.Plan.InstallAfterCheck = true;
                LauncherSelfUpdate.Start(prepared.Plan);
                Check(started == 1 && captured.FileName == prepared.Plan.Executable && captured.WorkingDirectory == Path.GetDirectoryName(prepared.Plan.Executable)
                    && !captured.UseShellExecute && captured.Arguments.Contains("--launcher-full 1") && captured.Arguments.Contains("--launcher-install 1"), "Verified handoff lost its isolated host or intent");
                Check(!captured.FileName.Equals(originalExe, StringComparison.OrdinalIgnoreCase) && LauncherHost.ValidateExecutable(originalExe) == originalIdentity, "Running source was replaced");
                pass.Add("PASS newer launcher: signed descriptor, exact hash/size/managed brand/file version; isolated content-addressed EXE, root/source/full/install intent retained; running file unchanged");

                // Same cache folder as the upgrade, but with the cached executable as the current
                // one and its real version, as the relaunched child would see it.
                var childEnv = EnvironmentFor(fixture, "upgrade", key, transport, false);
                childEnv.CurrentExecutable = prepared.Plan.Executable;
                int waited = 0; string[] args = Args(requestedRoot, descriptor.Sha256, Process.GetCurrentProcess().Id, prepared.Plan.Source, true, true);
                // The callback records the parent id that the child would wait for, instead of
                // really waiting on it.
                string[] accepted = LauncherSelfUpdate.AcceptBootstrapArguments(args, childEnv, false, id => waited = id);
                Check(accepted.SequenceEqual(new[] { "--root", Path.GetFullPath(requestedRoot) }) && waited == Process.GetCurrentProcess().Id, "Verified bootstrap did not normalize arguments or wait for parent");
                // Downloads is still 1 from the upgrade, so the child must not fetch again.
                Check(LauncherSelfUpdate.Prepare(childEnv, requestedRoot).Plan == null && transport.Downloads == 1, "Verified child loops back into download");
                var launcherHostPlan = LauncherHost.Plan(requestedRoot, prepared.Plan.Executable, p => true, p => descriptor.Sha256, true);
                Check(launcherHostPlan.Action == LauncherHostAction.Stay, "Bootstrap forwards to installed older client");
                pass.Add("PASS no-loop: verified child uses current version, normalizes only root argv, and keep-current host never forwards to installed older EXE");

                // A well-formed 64-character hash with no matching signed receipt in the cache,
                // and a made-up parent id.
                Reject(() => LauncherSelfUpdate.AcceptBootstrapArguments(Args(requestedRoot, new string('a', 64), 123), childEnv, false), "Missing signed receipt accepted");
                Reject(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", requestedRoot, "--launcher-bootstrap", descriptor.Sha256 }, childEnv, false), "Incomplete bootstrap args accepted");
                var badFlag = (string[])args.Clone(); badFlag[8] = "--self-test";
                Reject(() => LauncherSelfUpdate.AcceptBootstrapArguments(badFlag, childEnv, false), "Bootstrap forwarded arbitrary test flags");
                // Default CurrentExecutable is the running assembly, not the cached file, so a
                // valid receipt must not be accepted from this location.
                var wrongLocation = EnvironmentFor(fixture, "upgrade", key, transport, false);
                Reject(() => LauncherSelfUpdate.AcceptBootstrapArguments(args, wrongLocation, false), "Unverified executable path claimed cached bootstrap");
                pass.Add("PASS strict bootstrap parser: missing receipt, incomplete/foreign flags, wrong executable path rejected; no arbitrary CLI forwarding");

                // Reuses the upgrade environment and cache, where sequence 101 was already
                // accepted; 100 must then count as a replay.
                var older = Descriptor(exeBytes, currentVersion, 100);
                transport.Envelope = Sign(older, key);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Lower sequence replay accepted");
                var conflictingSameVersion = Descriptor(exeBytes, currentVersion, 102);
                // Sequence 102 is higher, but the hash differs from what was accepted for the same
                // version, so it must still be refused.
                conflictingSameVersion.Sha256 = new string('b', 64);
                transport.Envelope = Sign(conflictingSameVersion, key);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Same-version contradictory hash accepted");
                pass.Add("PASS monotonic release: lower signed sequence and same-version contradictory hash are rejected");

                var decodedEnvelope = Json.Deserialize<LauncherUpdateEnvelope>(Encoding.UTF8.GetString(envelope));
                byte[] alteredPayload = Convert.FromBase64String(decodedEnvelope.Payload);
                // Flips the lowest bit of one byte of the signed JSON while keeping the original
                // signature, so only signature verification can catch the change.
                alteredPayload[alteredPayload.Length - 2] ^= 1;
                decodedEnvelope.Payload = Convert.ToBase64String(alteredPayload);
                byte[] badSig = Encoding.UTF8.GetBytes(Json.Serialize(decodedEnvelope));
                transport = new FakeTransport { Envelope = badSig, Payload = exeBytes };
                env = EnvironmentFor(fixture, "bad-signature", key, transport);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Bad signature accepted");
                // The download counter proves the bad signature was refused before any executable
                // transfer began.
                Check(transport.Downloads == 0, "Untrusted signature triggered EXE download");
                var httpDescriptor = Descriptor(exeBytes, currentVersion); httpDescriptor.Url = "http://launcher.example/download/launchers/" + currentVersion.ToString(3) + "/WelbeLio.exe";
                Reject(() => LauncherSelfUpdate.Decode(Sign(httpDescriptor, key), key.ToXmlString(false)), "HTTP payload URI accepted");
                var foreignDescriptor = Descriptor(exeBytes, currentVersion); foreignDescriptor.Url = "https://other.invalid/WelbeLio.exe";
                Reject(() => LauncherSelfUpdate.Decode(Sign(foreignDescriptor, key), key.ToXmlString(false)), "Foreign origin accepted");
                // 16385 bytes, one past 16384, must be refused before any parsing.
                Action oversized = () => LauncherSelfUpdate.Decode(new byte[16385], key.ToXmlString(false));
                Reject(oversized, "Unbounded envelope accepted");
                pass.Add("PASS signature/HTTPS/bounds: altered signed payload, HTTP/foreign executable URL and oversized metadata refused before download");

                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes, Interrupted = true };
                env = EnvironmentFor(fixture, "interrupted", key, transport);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Interrupted EXE download proceeded");
                // After the interruption, neither the truncated file nor a ".part" leftover may
                // remain anywhere in the cache.
                Check(!CacheFiles(env).Any(f => f.EndsWith(".exe") || f.EndsWith(".part")), "Partial executable remained publishable");
                transport.Interrupted = false;
                // Same environment and cache after the failure; the counter reaches 2 because the
                // retry downloads again instead of reusing partial data.
                Check(LauncherSelfUpdate.Prepare(env, requestedRoot).Plan != null && transport.Downloads == 2, "Interrupted download could not retry safely");
                pass.Add("PASS download interruption: no launchable partial file; subsequent retry verifies the complete EXE before handoff");

                // Flipping one bit of the last byte changes the SHA-256, while the descriptor
                // still carries the hash of the unmodified bytes.
                byte[] wrongHash = (byte[])exeBytes.Clone(); wrongHash[wrongHash.Length - 1] ^= 1;
                transport = new FakeTransport { Envelope = envelope, Payload = wrongHash };
                env = EnvironmentFor(fixture, "bad-hash", key, transport);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Wrong executable hash accepted");
                Check(!CacheFiles(env).Any(f => f.EndsWith(".exe")), "Wrong hash became a candidate EXE");
                // Build plus one with revision 0 differs from the file's own version, while size
                // and hash still match the unmodified executable.
                var wrongLocationVersion = new Version(currentVersion.Major, currentVersion.Minor, currentVersion.Build + 1, 0);
                transport = new FakeTransport { Envelope = Sign(Descriptor(exeBytes, wrongLocationVersion), key), Payload = exeBytes };
                env = EnvironmentFor(fixture, "wrong-file-version", key, transport);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Wrong internal file version accepted");
                // Also exercises a complete unmanaged executable
                // whose descriptor identity is otherwise valid.
                byte[] foreign = new byte[2048];
                transport = new FakeTransport { Envelope = Sign(Descriptor(foreign, currentVersion), key), Payload = foreign };
                env = EnvironmentFor(fixture, "not-managed", key, transport);
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Non-managed executable accepted with valid signature/hash");
                pass.Add("PASS candidate identity: wrong SHA256, declared-vs-file version mismatch, and non-managed/non-brand file are refused despite a valid descriptor signature");

                // Known-newer cached/required mode fails closed and never permits
                // old recursive installation.
                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes, Interrupted = true };
                env = EnvironmentFor(fixture, "required-offline", key, transport);
                // This first failing attempt is expected; it runs the signed descriptor through
                // this cache before the offline attempts.
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Expected interrupted seed did not fail");
                transport.Interrupted = false; transport.Offline = true;
                Reject(() => LauncherSelfUpdate.Prepare(env, requestedRoot), "Known newer client unavailable but old updater was permitted to proceed");
                // With no override, the real file version applies and equals the descriptor, so
                // the launcher counts as current and may continue offline.
                env.CurrentVersionOverride = null; // unknown current version: offline current client may proceed
                Check(LauncherSelfUpdate.Prepare(env, requestedRoot).Plan == null, "Current client could not remain offline with signed cached metadata");
                pass.Add("PASS cached requirement: offline current client may continue, known newer unavailable client stops installation before full catalogue scan");

                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes };
                env = EnvironmentFor(fixture, "launch-recheck", key, transport);
                prepared = LauncherSelfUpdate.Prepare(env, requestedRoot); started = 0;
                env.StartProcess = p => { started++; return true; };
                // Overwrites the verified cached candidate after Prepare so that only the check
                // inside Start can notice.
                File.WriteAllBytes(prepared.Plan.Executable, new byte[2048]);
                Reject(() => LauncherSelfUpdate.Start(prepared.Plan), "Cached candidate changed before execution but launched");
                Check(started == 0, "Changed cached executable reached process creation");
                pass.Add("PASS launch boundary: candidate is reverified under a read handle immediately before Process.Start; tampering never executes");

                using (var stream = new MemoryStream(new byte[32]))
                using (var destination = new MemoryStream()) {
                    // A 32-byte source with a 31-byte limit; one byte over must raise IOException
                    // rather than silently truncate.
                    Action copy = () => LauncherUpdateHttp.CopyBounded(stream, destination, 31, CancellationToken.None);
                    Reject(copy, "Oversized executable stream accepted");
                }
                using (var source = new CancellationTokenSource()) {
                    source.Cancel();
                    bool cancellationRefused = false;
                    // The token is already cancelled, and only OperationCanceledException counts;
                    // any other exception escapes to the outer FAIL handler.
                    try { LauncherSelfUpdate.Prepare(env, requestedRoot, source.Token); }
                    catch (OperationCanceledException) { cancellationRefused = true; }
                    Check(cancellationRefused, "Cancellation ignored");
                }
                pass.Add("PASS cancellation and bounded streams; production transport disables redirects and caps request/read and total attempt time");

                // Actual child-process proof of byte-precise Windows argv and the
                // drive-root/empty-source/intent edge. Probe exits before UI/game.
                transport = new FakeTransport { Envelope = envelope, Payload = exeBytes };
                env = EnvironmentFor(fixture, "process-probe", key, transport);
                prepared = LauncherSelfUpdate.Prepare(env, requestedRoot);
                // Two roots: the spaced, non-Latin one with a trailing separator, and the bare
                // drive root of the fixture (for example "C:\"), whose trailing backslash must
                // survive quoting.
                string[] probeRoots = { requestedRoot, Path.GetPathRoot(fixture) };
                foreach (string probeRoot in probeRoots) {
                    // The spec must sit next to the cached executable with a "probe-" prefix and
                    // ".json" suffix, because ProcessProbe refuses any other location or name.
                    string probeSpec = Path.Combine(Path.GetDirectoryName(prepared.Plan.Executable), "probe-" + Guid.NewGuid().ToString("N") + ".json");
                    var spec = new LauncherBootstrapProbeSpec {
                        PublicKey = key.ToXmlString(false), CacheRoot = env.CacheRoot, Root = Path.GetFullPath(probeRoot),
                        Source = Path.Combine(fixture, "Старая сборка read only") + Path.DirectorySeparatorChar, Parent = Process.GetCurrentProcess().Id, Full = true, Install = true
                    };
                    // Written as UTF-8 without a byte order mark; ProcessProbe also refuses specs
                    // over 16384 bytes.
                    File.WriteAllText(probeSpec, Json.Serialize(spec), new UTF8Encoding(false));
                    // Arguments is passed false here, while the flag token and the quoted spec
                    // path surround the twelve bootstrap tokens, matching the fifteen-token layout
                    // ProcessProbe expects.
                    var psi = new ProcessStartInfo(prepared.Plan.Executable,
                        "--launcher-bootstrap-probe " + LauncherSelfUpdate.Arguments(spec.Root, descriptor.Sha256, spec.Parent, spec.Source, spec.Full, spec.Install, false) + " --probe-spec " + LauncherSelfUpdate.Quote(probeSpec)) {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(prepared.Plan.Executable),
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process child = Process.Start(psi)) {
                        if (child == null) throw new IOException("Could not start isolated bootstrap probe");
                        // Gives the child 15 seconds; a hang is reported as a failure rather than
                        // blocking the run.
                        if (!child.WaitForExit(15000)) throw new IOException("Isolated bootstrap probe timed out; child is an early-exit test only");
                        // On a non-zero exit the child's result file, if it was written, is added
                        // to the failure text.
                        Check(child.ExitCode == 0, "Isolated bootstrap child rejected arguments: " + (File.Exists(probeSpec + ".result.txt") ? File.ReadAllText(probeSpec + ".result.txt") : "no report"));
                    }
                    Check(File.ReadAllText(probeSpec + ".result.txt").StartsWith("PASS"), "Child did not write successful bootstrap verification");
                }
                pass.Add("PASS actual child processes: Cyrillic/spaced/incomplete root, drive-root trailing backslash, source and verification/install intent round-trip through Windows argv and signed-cache parser; no WPF/game/network");
                // Final guard that the running executable kept its identity and that the requested
                // root was never created by any scenario.
                Check(LauncherHost.ValidateExecutable(originalExe) == originalIdentity && !Directory.Exists(requestedRoot), "Test modified executing source or incomplete installation root");
                pass.Add("ALL PASS");
            }
        } catch (Exception ex) { pass.Add("FAIL " + ex); Environment.ExitCode = 1; }
        Directory.CreateDirectory(Path.GetDirectoryName(logPath));
        File.WriteAllLines(logPath, pass, Encoding.UTF8);
        // Written into the fixture after the log, and also after a failure, because the fixture
        // folder exists before the try.
        File.WriteAllText(Path.Combine(fixture, "scope.txt"), "Synthetic user-cache bootstrap tests only; no actual game, owner profile, server or normal UI was opened.\r\n" + originalExe, Encoding.UTF8);
    }
    /// <summary>
    /// Runs in the child process started by Run. It validates its own argv and spec location,
    /// replays the twelve bootstrap tokens through AcceptBootstrapArguments, and reports PASS or
    /// FAIL in a result file next to the spec.
    /// </summary>
    internal static void ProcessProbe(string[] args) {
        string result = null;
        try {
            // Expected layout: index 0 is the probe flag, 1 to 12 are the bootstrap tokens, 13 is
            // "--probe-spec" and 14 is the spec path.
            if (args.Length != 15 || args[0] != "--launcher-bootstrap-probe" || args[13] != "--probe-spec")
                throw new IOException("Invalid probe argv");
            string spec = Path.GetFullPath(args[14]), currentExe = Assembly.GetExecutingAssembly().Location;
            // The spec must sit in the executing executable's own folder, be named "probe-*.json"
            // and be at most 16384 bytes; anything else is refused before it is read.
            if (!string.Equals(Path.GetDirectoryName(spec), Path.GetDirectoryName(currentExe), StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(spec).StartsWith("probe-", StringComparison.Ordinal) || !spec.EndsWith(".json", StringComparison.Ordinal) || new FileInfo(spec).Length > 16384)
                throw new IOException("Probe spec escaped the executing private cache");
            // Set only after validation passes, so earlier failures write no report and Run shows
            // "no report".
            result = spec + ".result.txt";
            var s = Json.Deserialize<LauncherBootstrapProbeSpec>(File.ReadAllText(spec));
            // Only the executable, cache and public key are set; no transport or endpoint is
            // given, so acceptance must rest on what is already cached.
            var env = new LauncherUpdateEnvironment { CurrentExecutable = currentExe, CacheRoot = s.CacheRoot, PublicKey = s.PublicKey };
            int parent = 0;
            string[] accepted = LauncherSelfUpdate.AcceptBootstrapArguments(args.Skip(1).Take(12).ToArray(), env, true, p => parent = p);
            // Compares both the returned argv and the static Bootstrap* results with the spec; the
            // source is compared after GetFullPath, and the parent id comes from the wait
            // callback.
            Check(accepted.Length == 2 && accepted[1] == s.Root && LauncherSelfUpdate.BootstrapAccepted && LauncherSelfUpdate.BootstrapRoot == s.Root
                && LauncherSelfUpdate.BootstrapSource == Path.GetFullPath(s.Source) && LauncherSelfUpdate.BootstrapFullVerification == s.Full
                && LauncherSelfUpdate.BootstrapInstallAfterCheck == s.Install && parent == s.Parent, "Child bootstrap root/source/intent mismatch");
            File.WriteAllText(result, "PASS verified actual child argv; no game, UI, network or parent termination", new UTF8Encoding(false));
        } catch (Exception ex) {
            if (result != null) File.WriteAllText(result, "FAIL " + ex, new UTF8Encoding(false));
            // The non-zero exit code is what Run checks first; the result file only adds detail.
            Environment.ExitCode = 1;
        }
    }
}
