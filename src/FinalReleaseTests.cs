/*
 * Runs a release self-check when a pinned request file sits under the given root, and records the
 * outcome as text and JSON evidence. RunIfRequested verifies the request, the running executable
 * and every input file against pinned digests. It then decodes the signed index and full catalogue
 * and projects a three-file release from them. Transactions installs, interrupts, repeats and
 * rolls back that release on throwaway fixtures. NativeGates loads the older launcher by
 * reflection and checks how each launcher build treats the new catalogue and bootstrap descriptor.
 * Every failed Check throws, so the first failing step ends the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

internal static class FinalReleaseTests {
    /// <summary>
    /// The caller's root and every fixture directory must lie strictly below this directory; Under
    /// enforces it.
    /// </summary>
    const string Boundary = @"F:\VelrelixWorkspace\TestInstallations";
    /// <summary>
    /// Every input path taken from the request (payload, baseline, index, manifest, bootstrap) must
    /// lie below this directory, through ReadPath.
    /// </summary>
    const string Case = @"F:\VelrelixWorkspace\Fixes\launcher-resume-release-20261017";
    /// <summary>
    /// The older launcher that NativeGates loads by reflection. It is pinned to OldSha256 before
    /// loading and again at the end of the run.
    /// </summary>
    const string OldExecutable = @"F:\VelrelixWorkspace\ReleaseWork\releases\2.3.32\launcher.exe";
    const string OldSha256 = "e43a85d1732fa8dc6e245a162f367fc7f350ae488d5ca99911c4cec19f00ce8e";
    const string Critical = "IxleZo/Releases/2.3-critical.json";
    const string Receipt = "IxleZo/Releases/current-release.json";
    /// <summary>
    /// These are the only rows a request may name. RunIfRequested requires the request's files to
    /// be these three paths with no duplicates, and Snapshot records them together with the
    /// personal files.
    /// </summary>
    static readonly string[] PayloadPaths = new string[] {
        "WELBELIO.exe", Critical, Receipt
    };
    /// <summary>
    /// Synthetic private files written by Personal. Their digests must survive every install,
    /// rollback and failure unchanged.
    /// </summary>
    static readonly string[] PersonalPaths = new string[] {
        "SkyrimSE.exe", "MO2/ModOrganizer.ini", "_CodexNotes/launcher-profile.txt",
        "MO2/profiles/Personal/modlist.txt", "MO2/profiles/Personal/plugins.txt",
        "MO2/profiles/Personal/loadorder.txt", "MO2/profiles/Personal/settings.ini",
        "MO2/profiles/Personal/SkyrimPrefs.ini",
        "MO2/profiles/Personal/saves/sentinel.ess",
        "MO2/profiles/Personal/saves/sentinel.skse",
        "personal-mod.txt"
    };
    /// <summary>
    /// Both flag sets include NonPublic, so private members of the loaded assemblies can be
    /// reached.
    /// </summary>
    const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// This is the single failure path. A false condition throws an IOException with a fixed
    /// prefix, and callers depend on the throw, not on a return value.
    /// </summary>
    static void Check(bool value, string message) {
        if (!value) throw new IOException("Final release QA: " + message);
    }
    static string Hash(string path) {
        using (FileStream input = File.OpenRead(FileTransaction.NativePath(path))) return VideoAsset.Digest(input);
    }
    /// <summary>
    /// Normalizes a path so that two spellings compare equal. A drive root such as F:\ becomes F:,
    /// and Under then appends the separator again.
    /// </summary>
    static string Full(string path) { return Path.GetFullPath(path).TrimEnd('\\'); }
    /// <summary>
    /// Walks from the full path up through each ancestor and fails on any existing element that is
    /// a reparse point. At the drive root GetDirectoryName returns null, which ends the loop. A
    /// missing element is skipped, and the continue still runs the loop step, so the walk moves on
    /// to the parent.
    /// </summary>
    static void NoLinks(string path) {
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(FileTransaction.NativePath(current)); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            Check((attributes & FileAttributes.ReparsePoint) == 0, "reparse point in input/fixture ancestry: " + current);
        }
    }
    /// <summary>
    /// Appending the separator to the boundary stops a sibling such as TestInstallations2 from
    /// matching by prefix. The boundary itself also fails, because its full form lacks the trailing
    /// separator, so only paths strictly inside pass. The comparison ignores case.
    /// </summary>
    static string Under(string path, string boundary) {
        Check(Path.IsPathRooted(path), "absolute path required");
        string full = Path.GetFullPath(path);
        string root = Full(boundary) + "\\";
        Check(full.StartsWith(root, StringComparison.OrdinalIgnoreCase), "path outside allowed boundary: " + path);
        NoLinks(full); return full;
    }
    static string ReadPath(string path) { return Under(path, Case); }
    /// <summary>
    /// All fixture, payload and baseline lookups resolve their relative paths through
    /// DistributionProtocol.SafePath.
    /// </summary>
    static string At(string root, string relative) { return DistributionProtocol.SafePath(root, relative, true); }
    static void Put(string root, string relative, byte[] bytes) { FileTransaction.Write(At(root, relative), bytes); }
    static void Text(string root, string relative, string value) { Put(root, relative, Encoding.UTF8.GetBytes(value)); }
    /// <summary>
    /// The format check on the expected value runs first, so a malformed pin is reported as invalid
    /// rather than as a mismatch with the file.
    /// </summary>
    static void Pin(string path, string expected) {
        Check(DistributionProtocol.Digest(expected), "invalid hash pin");
        Check(Hash(path) == expected, "hash pin mismatch: " + path);
    }
    /// <summary>
    /// The method is chosen only by name and argument count, so any overloads with the same count
    /// fail the check. Reflection wraps an exception thrown by the target in
    /// TargetInvocationException, which is why callers unwrap it with Inner.
    /// </summary>
    static object Call(Assembly assembly, string type, string method, params object[] args) {
        var matches = assembly.GetType(type, true).GetMethods(StaticFlags).Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToArray();
        Check(matches.Length == 1, "ambiguous native method: " + type + "." + method);
        return matches[0].Invoke(null, args);
    }
    /// <summary>
    /// Field and Set work on fields, not properties, and throw if the named field is absent.
    /// </summary>
    static object Field(object value, string name) { return value.GetType().GetField(name, InstanceFlags).GetValue(value); }
    static void Set(object value, string name, object field) { value.GetType().GetField(name, InstanceFlags).SetValue(value, field); }
    /// <summary>
    /// Passing true lets Activator use a non-public parameterless constructor.
    /// </summary>
    static object New(Assembly assembly, string type) { return Activator.CreateInstance(assembly.GetType(type, true), true); }
    static Exception Inner(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }
    /// <summary>
    /// Builds an update environment from the given assembly's own types. Its transport is that
    /// assembly's nested fake transport, loaded with the given descriptor and payload bytes. The
    /// transport is returned through out so the caller can read its Downloads count afterwards.
    /// </summary>
    static object FakeEnvironment(Assembly assembly, string executable, string cache, byte[] descriptor, byte[] payload, string key, out object transport) {
        transport = New(assembly, "LauncherSelfUpdateTests+FakeTransport");
        Set(transport, "Envelope", descriptor); Set(transport, "Payload", payload);
        var env = New(assembly, "LauncherUpdateEnvironment");
        Set(env, "CurrentExecutable", executable); Set(env, "CacheRoot", cache); Set(env, "PublicKey", key);
        Set(env, "Endpoint", new Uri("https://updates.example/download/launcher-v2.json")); Set(env, "Transport", transport);
        return env;
    }
    /// <summary>
    /// Compares behaviour across launcher builds. The older build must reject the new catalogue and
    /// prepare exactly one signed launcher transfer. The running build must accept the handoff
    /// arguments and plan no further download. The host logic must stay on the new launcher.
    /// </summary>
    static void NativeGates(FinalReleaseQaRequest request, string fixture, byte[] indexBytes, byte[] compressed, byte[] descriptor, List<string> lines) {
        // The file's bytes are pinned before Assembly.LoadFile, so the reflected code is exactly
        // the pinned executable.
        Pin(OldExecutable, OldSha256); NoLinks(OldExecutable);
        var old = Assembly.LoadFile(OldExecutable);
        // The older build's own static PublicKey field is read, so every decode below uses that
        // build's trust key.
        var oldKey = (string)old.GetType("DistributionChannel", true).GetField("PublicKey", StaticFlags).GetValue(null);
        var oldIndex = Call(old, "DistributionChannel", "DecodeIndex", indexBytes, oldKey);
        var rejected = At(fixture, "old-rejected-target");
        // The target must not exist beforehand. Otherwise the later check could not show that
        // DecodeRelease left it uncreated.
        Check(!Directory.Exists(rejected), "old gate target exists");
        Exception caught = null;
        try { Call(old, "DistributionChannel", "DecodeRelease", oldIndex, compressed, oldKey, rejected, CancellationToken.None); }
        catch (Exception e) { caught = Inner(e); }
        // The innermost exception must be an IOException whose message names 2.3.34 and contains
        // the expected user-facing text. Any other failure fails the gate.
        Check(caught is IOException && caught.Message.Contains("2.3.34") && caught.Message.Contains("скачай актуальный лаунчер"), "old32 did not reject minimum34 catalogue for the expected reason");
        Check(!Directory.Exists(rejected) && !File.Exists(rejected), "old gate mutated target");
        lines.Add("PASS exact public32 validates signed index and rejects minimum34 catalogue before target creation");
        var oldBootstrapDescriptor = Call(old, "LauncherSelfUpdate", "Decode", descriptor, oldKey);
        // The descriptor, decoded with the older key, must carry the request's sequence, the
        // candidate digest and version 2.3.34.0.
        Check((string)Field(oldBootstrapDescriptor, "Version") == "2.3.34.0" && (long)Field(oldBootstrapDescriptor, "Sequence") == request.Sequence && (string)Field(oldBootstrapDescriptor, "Sha256") == request.CandidateLauncherSha256, "signed bootstrap identity mismatch");
        var testSource = Assembly.GetExecutingAssembly().Location;
        // The fake transport serves the bytes of the running executable. The staged launcher must
        // therefore hash to CandidateLauncherSha256, which RunIfRequested already pinned the
        // running executable to.
        object fakeTransport, bootstrapEnv = FakeEnvironment(old, OldExecutable, At(fixture, "bootstrap-cache"), descriptor, File.ReadAllBytes(testSource), oldKey, out fakeTransport);
        var bootstrapPlan = Call(old, "LauncherSelfUpdate", "Prepare", bootstrapEnv, rejected, CancellationToken.None, null);
        var verified = Field(bootstrapPlan, "Plan");
        // Downloads must be exactly 1: one transfer for the signed launcher and no retries.
        Check(verified != null && (string)Field(verified, "Version") == "2.3.34.0" && (int)Field(fakeTransport, "Downloads") == 1, "old32 did not prepare exactly one signed34 launcher transfer");
        string staged = (string)Field(verified, "Executable");
        // The staged executable must lie inside the fixture and carry the candidate digest.
        Under(staged, fixture); Pin(staged, request.CandidateLauncherSha256);
        Check(!Directory.Exists(rejected), "bootstrap preparation mutated game target");
        // This environment describes the staged launcher as the current executable, sharing the
        // bootstrap cache written by Prepare.
        var handoff = new LauncherUpdateEnvironment { CurrentExecutable = staged, CacheRoot = At(fixture, "bootstrap-cache"), PublicKey = oldKey };
        // These are the handoff arguments as the older launcher passes them. Every bootstrap
        // option must be consumed, leaving only --root.
        string[] oldArgs = new string[] { "--root", rejected, "--launcher-bootstrap", request.CandidateLauncherSha256, "--launcher-parent", "123", "--launcher-source", "", "--launcher-full", "0", "--launcher-install", "1" };
        string[] accepted = LauncherSelfUpdate.AcceptBootstrapArguments(oldArgs, handoff, false, (Action<int>)null);
        // The result must be exactly --root followed by the full form of the target path, and the
        // target must still not exist.
        Check(accepted.Length == 2 && accepted[0] == "--root" && accepted[1] == Path.GetFullPath(rejected) && !Directory.Exists(rejected), "native34 rejected cached signed bootstrap arguments or changed target");
        // The same descriptor is now run through the running build. Since that build is already
        // the candidate, Prepare must return no plan and download nothing.
        object repeatEnv = FakeEnvironment(Assembly.GetExecutingAssembly(), testSource, At(fixture, "current-cache"), descriptor, File.ReadAllBytes(testSource), oldKey, out fakeTransport);
        var repeatPlan = Call(Assembly.GetExecutingAssembly(), "LauncherSelfUpdate", "Prepare", repeatEnv, rejected, CancellationToken.None, null);
        Check(Field(repeatPlan, "Plan") == null && (int)Field(fakeTransport, "Downloads") == 0, "final34 loops into another bootstrap download");
        lines.Add("PASS exact public32 Prepare verifies signed34 into private cache; native34 accepts receipt/arguments and plans zero repeat launcher downloads");
        // The host fixture has personal files and the old 2.3.32 launcher installed as WELBELIO.exe,
        // so it counts as a ready installation of an older launcher.
        string host = At(fixture, "host-existing"); Personal(host); Put(host, "WELBELIO.exe", File.ReadAllBytes(OldExecutable));
        Check(LauncherHost.IsReady(host), "host existing fixture is not actually ready");
        // NewerThanInstalled is computed again and passed as the last argument to Plan. The plan
        // must keep the running launcher instead of forwarding to the installed older one.
        Check(LauncherHost.NewerThanInstalled(host, testSource), "final34 is not newer than installed32");
        var plan = LauncherHost.Plan(host, testSource, LauncherHost.IsReady, LauncherHost.ValidateExecutable, LauncherHost.NewerThanInstalled(host, testSource));
        Check(plan.Action == LauncherHostAction.Stay, "new34 was forwarded to old32");
        // This root holds only a staged sentinel, so it is not a ready installation and must still
        // be reported as needing profile setup.
        string incomplete = At(fixture, "host-incomplete"); Text(incomplete, ".velrelix-update/staged/sentinel", "keep incomplete preparation");
        Check(LauncherHost.NeedsProfileSetup(incomplete), "incomplete root did not retain repair mode");
        Check(LauncherHost.Plan(incomplete, testSource, LauncherHost.IsReady, LauncherHost.ValidateExecutable, LauncherHost.NeedsProfileSetup(incomplete)).Action == LauncherHostAction.Stay, "incomplete root forwarded repair launcher");
        lines.Add("PASS native34 retains newer external entry on actual ready32 fixture and incomplete repair fixture; process handoff is covered separately");
    }
    /// <summary>
    /// Fills every PersonalPaths entry with synthetic content. Roots built this way are later
    /// required to report Personal from Playthroughs.Current.
    /// </summary>
    static void Personal(string root) {
        Text(root, "SkyrimSE.exe", "synthetic marker; never executed");
        Text(root, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=Personal\r\n");
        Text(root, "_CodexNotes/launcher-profile.txt", "Personal");
        Text(root, "MO2/profiles/Personal/modlist.txt", "+Personal untouched mod\r\n");
        Text(root, "MO2/profiles/Personal/plugins.txt", "*Personal.esp\r\n");
        Text(root, "MO2/profiles/Personal/loadorder.txt", "Personal.esp\r\n");
        Text(root, "MO2/profiles/Personal/settings.ini", "[General]\r\nLocalSaves=true\r\nPersonal=keep\r\n");
        Text(root, "MO2/profiles/Personal/SkyrimPrefs.ini", "[Display]\r\niSize W=1920\r\n");
        Text(root, "MO2/profiles/Personal/saves/sentinel.ess", "synthetic personal save");
        Text(root, "MO2/profiles/Personal/saves/sentinel.skse", "synthetic companion save");
        Text(root, "personal-mod.txt", "unlisted personal file");
    }
    /// <summary>
    /// Maps each payload and personal path to its digest, or to null when the file is absent. A
    /// recorded null lets Same detect a file that was created as well as one that changed. Keys
    /// ignore case.
    /// </summary>
    static Dictionary<string, string> Snapshot(string root) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in PayloadPaths.Concat(PersonalPaths)) {
            string value = At(root, path);
            result.Add(path, File.Exists(value) ? Hash(value) : null);
        }
        return result;
    }
    /// <summary>
    /// Besides the digests, no pending transaction file may remain. That check separates a finished
    /// rollback from an interrupted one.
    /// </summary>
    static void Same(string root, Dictionary<string, string> before) {
        foreach (var pair in before) {
            string value = At(root, pair.Key);
            Check((File.Exists(value) ? Hash(value) : null) == pair.Value, "fixture state changed: " + pair.Key);
        }
        Check(!File.Exists(At(root, ".velrelix-update/pending.json")), "pending transaction remains");
    }
    /// <summary>
    /// Copies each changed row's payload file into the staged area, named by its digest. The source
    /// is pinned before the copy and the staged copy after it. A change with a null hash would be a
    /// retirement, which this release must not contain.
    /// </summary>
    static void StageExact(DistributionPlan plan, string payload) {
        foreach (var change in plan.Changes) {
            Check(change.File.Hash != null, "unexpected retirement");
            string source = At(payload, change.File.Path);
            Pin(source, change.File.Hash);
            string staged = At(plan.Root, ".velrelix-update/staged/" + change.File.Hash);
            Put(plan.Root, ".velrelix-update/staged/" + change.File.Hash, File.ReadAllBytes(source));
            Pin(staged, change.File.Hash);
        }
    }
    /// <summary>
    /// Runs the projected release on separate fixtures: five existing-install cases, one empty
    /// root, and one root edited between scan and apply.
    /// </summary>
    static void Transactions(FinalReleaseQaRequest request, DistributionRelease subset, string fixture, List<string> lines) {
        string payload = ReadPath(request.PayloadDirectory), baseline = ReadPath(request.BaselineDirectory);
        // A fault of 0 runs a plain install. A fault of -1 leaves WELBELIO.exe out of the baseline,
        // so the launcher row becomes a missing-file install. A fault of 1 to 3 throws from the
        // progress callback once that many writes have been reported, then checks that the
        // interrupted apply left the fixture unchanged.
        var faults = new int[] { 0, -1, 1, 2, 3 };
        // The counter gives each fault case its own directory, existing-0 to existing-4.
        int number = 0;
        foreach (int faultAfter in faults) {
            string root = At(fixture, "existing-" + number++); Directory.CreateDirectory(root); Personal(root);
            foreach (var file in request.Files) {
                Pin(At(baseline, file.Path), file.BeforeSha256);
                // Only the -1 case skips the launcher. That row then becomes a missing-file
                // install, and its snapshot value is null.
                if (faultAfter != -1 || file.Path != "WELBELIO.exe") Put(root, file.Path, File.ReadAllBytes(At(baseline, file.Path)));
            }
            var before = Snapshot(root); Check(Playthroughs.Current(root) == "Personal", "personal selection fixture invalid");
            // The lock is held across scan, staging, apply, repeat scan and rollback, and is
            // released when the using block ends.
            using (FileStream locked = DistributionUpdate.Lock(root)) {
                var plan = DistributionUpdate.Scan(root, subset, CancellationToken.None, null, false);
                // Three rows are expected in every case, because a missing launcher counts as a
                // change just like an outdated one.
                Check(plan.Changes.Count == 3, "expected three changed signed payload rows");
                StageExact(plan, payload);
                if (faultAfter > 0) {
                    bool failed = false; int written = 0;
                    // The progress callback records each count it receives and throws when the
                    // count reaches faultAfter. With faultAfter 2 it sees 1 and then 2, throws at
                    // 2, and leaves written equal to 2.
                    try { DistributionUpdate.Apply(plan, null, n => { written = n; if (n == faultAfter) throw new IOException("FINAL_RELEASE_QA_INJECTED_STOP"); }, null, null, null, null); }
                    catch (IOException e) { Check(e.Message.Contains("FINAL_RELEASE_QA_INJECTED_STOP"), "wrong transaction failure"); failed = true; }
                    Check(failed && written == faultAfter, "requested transaction failure was not reached");
                    Same(root, before);
                    // The failed plan is not reused. A fresh scan and restaging start from the
                    // state the interrupted apply left behind.
                    plan = DistributionUpdate.Scan(root, subset, CancellationToken.None, null, false); StageExact(plan, payload);
                }
                DistributionUpdate.Apply(plan, null, null, null, null, null, null);
                foreach (var file in request.Files) Pin(At(root, file.Path), file.AfterSha256);
                // Every personal file must still match its digest from before the install.
                foreach (string path in PersonalPaths) Check(Hash(At(root, path)) == before[path], "private data modified during update: " + path);
                Check(Playthroughs.Current(root) == "Personal", "selected character changed");
                var repeat = DistributionUpdate.Scan(root, subset, CancellationToken.None, null, false);
                // A second scan after a successful apply must find no changed rows and no bytes to
                // download.
                Check(repeat.Changes.Count == 0 && repeat.DownloadBytes == 0, "repeat planned work");
                // The before snapshot holds the baseline digests, so rollback must restore every
                // payload file. In the -1 case it must also remove the launcher, whose recorded
                // value is null.
                DistributionUpdate.Rollback(root, null); Same(root, before); Check(Playthroughs.Current(root) == "Personal", "rollback changed selection");
            }
            lines.Add("PASS signed exact3 existing payload install/repeat0/rollback; private bytes preserved; " + (faultAfter == -1 ? "missing baseline launcher" : faultAfter == 0 ? "without injected failure" : "injected stop after write " + faultAfter));
        }
        // The root is empty, so every snapshot entry is null, and rollback must remove every
        // installed payload file.
        string fresh = At(fixture, "fresh-delta-only"); Directory.CreateDirectory(fresh); var freshBefore = Snapshot(fresh);
        using (FileStream locked = DistributionUpdate.Lock(fresh)) {
            var plan = DistributionUpdate.Scan(fresh, subset, CancellationToken.None, null, false);
            Check(plan.Changes.Count == 3, "fresh delta plan differs");
            StageExact(plan, payload); DistributionUpdate.Apply(plan, null, null, null, null, null, null);
            foreach (var file in request.Files) Pin(At(fresh, file.Path), file.AfterSha256);
            var repeat = DistributionUpdate.Scan(fresh, subset, CancellationToken.None, null, false);
            Check(repeat.Changes.Count == 0 && repeat.DownloadBytes == 0, "fresh repeat planned work");
            DistributionUpdate.Rollback(fresh, null); Same(fresh, freshBefore);
            string work = Full(At(fresh, ".velrelix-update")) + "\\";
            // After the fresh rollback, the only files allowed to remain are under
            // .velrelix-update. Anything else would be a payload file the rollback did not remove.
            Check(Directory.EnumerateFiles(fresh, "*", SearchOption.AllDirectories).All(p => Path.GetFullPath(p).StartsWith(work, StringComparison.OrdinalIgnoreCase)), "fresh rollback left an unlisted payload file");
        }
        lines.Add("PASS signed exact3 fresh delta install/repeat0/rollback; this is not a full collection installation");
        string drift = At(fixture, "concurrent-drift"); Directory.CreateDirectory(drift); Personal(drift);
        foreach (var file in request.Files) Put(drift, file.Path, File.ReadAllBytes(At(baseline, file.Path)));
        using (FileStream locked = DistributionUpdate.Lock(drift)) {
            var plan = DistributionUpdate.Scan(drift, subset, CancellationToken.None, null, false); StageExact(plan, payload);
            // The critical file is overwritten after the plan and staging exist. The snapshot is
            // taken after this edit, so Same also requires the user's edit to survive the refused
            // apply.
            Text(drift, Critical, "user changed file after scan"); var before = Snapshot(drift);
            bool conflict = false;
            try { DistributionUpdate.Apply(plan, null, null, null, null, null, null); }
            catch (DistributionFileConflictException) { conflict = true; }
            Check(conflict, "concurrent source drift accepted"); Same(drift, before);
        }
        lines.Add("PASS source drift refuses exact3 transaction before publication and preserves the concurrent edit");
    }

    /// <summary>Returns false only for real launcher startup. Any QA mode/fixture/request mismatch is fatal.</summary>
    internal static bool RunIfRequested(string root, List<string> results) {
        // When no request file exists, the method returns false and normal launcher startup
        // continues.
        string requestPath = Path.Combine(root, "_CodexNotes", "final-release-qa.json");
        if (!File.Exists(requestPath)) return false;
        Under(root, Boundary); NoLinks(requestPath);
        // The expected digest comes from a sibling .sha256 file, trimmed. Pin rejects it if it is
        // malformed.
        string requestSha = File.ReadAllText(requestPath + ".sha256").Trim();
        Pin(requestPath, requestSha);
        var request = DistributionProtocol.Json.Deserialize<FinalReleaseQaRequest>(File.ReadAllText(requestPath));
        Check(request != null && request.Format == 1 && request.Version == "2.3.34" && request.Sequence > 2026101702, "invalid final release request identity");
        string testSource = Assembly.GetExecutingAssembly().Location;
        Check(Full(testSource).Equals(Full(Path.Combine(Case, "candidate-r2\\IxleZo\\Build\\WelbeLio.Prepared.exe")), StringComparison.OrdinalIgnoreCase), "not the intended final release executable");
        var version = FileVersionInfo.GetVersionInfo(testSource);
        Check(version.FileVersion == "2.3.34.0", "not final34 file version"); Pin(testSource, request.CandidateLauncherSha256);
        string jsonPath = At(root, "_CodexNotes/final-release-tests.json"), txtPath = At(root, "_CodexNotes/final-release-tests.txt");
        // This check runs before the try block. A second run therefore fails here without reaching
        // the finally block that would overwrite earlier evidence.
        Check(!File.Exists(jsonPath) && !File.Exists(txtPath), "existing QA evidence is immutable");
        // Every flag starts false. Only the success path below sets passed to true.
        var lines = new List<string>(); var document = new Dictionary<string, object>{
            { "passed", false }, { "launcherSha256", request.CandidateLauncherSha256 }, { "version", request.Version },
            { "sequence", request.Sequence }, { "requestSha256", requestSha }, { "actualProcessHandoff", false },
            { "networkStageTested", false }, { "fullCollectionInstalled", false }, { "gameplayTested", false }
        };
        // Each run gets a new fixture named from ten hex digits of a GUID, which must not yet
        // exist below the boundary.
        string fixture = Under(Path.Combine(Boundary, "q34-final-" + Guid.NewGuid().ToString("N").Substring(0, 10)), Boundary);
        Check(!Directory.Exists(fixture) && !File.Exists(fixture), "fresh fixture exists");
        try {
            string indexPath = ReadPath(request.IndexPath), manifestPath = ReadPath(request.ManifestPath), bootstrapPath = ReadPath(request.BootstrapPath);
            Pin(indexPath, request.IndexSha256); Pin(manifestPath, request.ManifestSha256); Pin(bootstrapPath, request.BootstrapSha256);
            // Three distinct paths, each drawn from the three-entry PayloadPaths list, means the
            // request names exactly that set.
            Check(request.Files != null && request.Files.Length == 3 && request.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3 && request.Files.All(f => PayloadPaths.Contains(f.Path)), "wrong exact3 payload allowlist");
            byte[] indexBytes = File.ReadAllBytes(indexPath), manifest = File.ReadAllBytes(manifestPath), launcher = File.ReadAllBytes(bootstrapPath);
            var index = DistributionChannel.DecodeIndex(indexBytes, DistributionChannel.PublicKey);
            // The target path given to DecodeRelease lies inside the fixture. Because the fixture
            // must still be missing afterwards, decoding must not create anything.
            var full = DistributionChannel.DecodeRelease(index, manifest, DistributionChannel.PublicKey, At(fixture, "accepted-target-not-created"), CancellationToken.None);
            Check(full.Version == request.Version && full.Sequence == request.Sequence && full.MinimumLauncherVersion == "2.3.34.0" && full.Files.Length == 346808, "native34 full signed catalogue identity differs");
            Check(!Directory.Exists(fixture), "catalogue validation mutated fixture target");
            var selected = full.Files.Where(f => PayloadPaths.Contains(f.Path)).ToArray();
            Check(selected.Length == 3, "signed catalogue lacks exact3 rows");
            foreach (var file in selected) {
                var expected = request.Files.Single(r => r.Path == file.Path);
                // Single cannot fail on duplicates here, because the request paths were already
                // checked to be distinct.
                Check(file.Hash == expected.AfterSha256 && file.Size == expected.Bytes && file.Policy == "replace", "signed row differs from pinned payload");
                Pin(At(ReadPath(request.PayloadDirectory), expected.Path), expected.AfterSha256);
                Pin(At(ReadPath(request.BaselineDirectory), expected.Path), expected.BeforeSha256);
            }
            // The launcher row ties the release to both executables: its before digest is the
            // older launcher and its after digest is the running candidate.
            Check(request.Files.Single(f => f.Path == "WELBELIO.exe").AfterSha256 == request.CandidateLauncherSha256 && request.Files.Single(f => f.Path == "WELBELIO.exe").BeforeSha256 == OldSha256, "launcher payload baseline/final pin differs");
            var needed = new HashSet<string>(selected.SelectMany(f => f.Chunks));
            // The projection keeps only the three selected files and the chunks they reference,
            // marks the game as not included, and is validated again below.
            var projected = new DistributionRelease { Format = full.Format, Product = full.Product, Version = full.Version, Channel = full.Channel, Sequence = full.Sequence, MinimumLauncherVersion = full.MinimumLauncherVersion, IncludesGame = false, Files = selected, Chunks = full.Chunks.Where(c => needed.Contains(c.Hash)).ToArray() };
            DistributionProtocol.Validate(projected, fixture);
            document["fullSignedCatalogueFiles"] = full.Files.Length; document["projectedFiles"] = selected.Length; document["projectedChunks"] = projected.Chunks.Length;
            document["manifestSha256"] = request.ManifestSha256; document["indexSha256"] = request.IndexSha256; document["bootstrapSha256"] = request.BootstrapSha256;
            lines.Add("PASS native34 verifies full signed catalogue; exact3 transaction rows/chunks are projected directly from verified objects");
            // The fixture is created only after every catalogue check has passed.
            Directory.CreateDirectory(fixture); document["fixture"] = fixture;
            Transactions(request, projected, fixture, lines);
            NativeGates(request, fixture, indexBytes, manifest, launcher, lines);
            // Every input is pinned again, so a file that changed during the run fails the whole
            // check.
            Pin(testSource, request.CandidateLauncherSha256); Pin(OldExecutable, OldSha256);
            Pin(requestPath, requestSha); Pin(indexPath, request.IndexSha256); Pin(manifestPath, request.ManifestSha256); Pin(bootstrapPath, request.BootstrapSha256);
            foreach (var file in request.Files) { Pin(At(ReadPath(request.PayloadDirectory), file.Path), file.AfterSha256); Pin(At(ReadPath(request.BaselineDirectory), file.Path), file.BeforeSha256); }
            document["passed"] = true; lines.Add("ALL PASS: final signed release transaction and old32/new34 native method gates");
            // Results receive the lines only on success. On failure the lines reach only the
            // evidence files.
            results.AddRange(lines);
        } catch (Exception e) {
            // The error is recorded and the exception rethrown. The finally block still writes
            // both evidence files.
            document["error"] = e.ToString(); lines.Add("FAIL: " + e); throw;
        } finally {
            // The text evidence is written with a byte-order mark and the JSON without one.
            document["utc"] = DateTime.UtcNow.ToString("o"); document["checks"] = lines.ToArray(); File.WriteAllLines(txtPath, lines, new UTF8Encoding(true));
            File.WriteAllText(jsonPath, DistributionProtocol.Json.Serialize(document), new UTF8Encoding(false));
        }
        // Because every failure throws, reaching this line means the QA mode ran and passed.
        return true;
    }
}
