/*
 * Exercises profile adoption end to end against throwaway fixture trees: a selected player profile
 * is captured by RfadProfile.PrepareAdoptionAt, then RfadProfile.CompleteAdoption copies it into
 * the managed "RFAD - Pelvarix pack" profile with the template lists. Run drives synthetic
 * scenarios: the happy path, missing files, global settings, stale plans, bad templates and a busy
 * callback. RunNativeSnapshot feeds captured player lists and verified templates through
 * RfadInstall.RunAt, fails after adoption, then resumes. Both share the static check counter and
 * write a PASS or FAIL report file into the work area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The two entry points each reset the static counter before use, so they are not meant to run
/// concurrently.
/// </summary>
internal static class RfadProfileAdoptionTests {
    /// <summary>
    /// Relative paths of the player's selected profile and of the second profile whose contents
    /// must never leak into the managed profile.
    /// </summary>
    private const string Source = "MO2/profiles/RFAD_SE/";
    private const string Other = "MO2/profiles/RFAD Graphics + gameplay mods/";
    /// <summary>
    /// Number of passed checks, reported in the PASS line.
    /// </summary>
    private static int checks;
    /// <summary>
    /// Shape of the JSON read by RunNativeSnapshot; JavaScriptSerializer fills these public fields
    /// by name.
    /// </summary>
    private sealed class NativeInput {
        public string Root;
        public string PlayerDirectory;
        public string TemplatesDirectory;
        public RfadFile[] Templates;
    }

    /// <summary>
    /// Throws on the first failed condition, so a run stops at its first failure; only passing
    /// checks are counted.
    /// </summary>
    private static void Check(bool ok, string text) { if (!ok) throw new Exception(text); checks++; }
    /// <summary>
    /// Passes only when the work throws an IOException or a subclass; any other exception escapes
    /// uncaught, and a normal return counts as a failed check.
    /// </summary>
    private static void Reject(Action work, string text) { bool rejected = false; try { work(); } catch (IOException) { rejected = true; } Check(rejected, text); }
    /// <summary>
    /// UTF-8 without a byte-order mark, so fixture bytes and hashed template bytes match exactly.
    /// </summary>
    private static byte[] Bytes(string value) { return new UTF8Encoding(false).GetBytes(value); }
    /// <summary>
    /// Turns forward-slash paths into Windows separators and creates the parent folders before
    /// writing.
    /// </summary>
    private static void Write(string root, string path, string value) { string p = Path.Combine(root, path.Replace('/', '\\')); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, Bytes(value)); }
    private static string Text(string root, string path) { return File.ReadAllText(Path.Combine(root, path.Replace('/', '\\'))); }
    /// <summary>
    /// Path inside the managed profile that adoption is expected to create.
    /// </summary>
    private static string Target(string root, string path) { return Path.Combine(root, "MO2", "profiles", "RFAD - Pelvarix pack", path.Replace('/', '\\')); }
    /// <summary>
    /// Rebuilds a named fixture from scratch, deleting any earlier tree, so each scenario starts
    /// from known content; local sets the profile's LocalSaves and LocalSettings flags.
    /// </summary>
    private static string Fixture(string area, string name, bool local = true) {
        string root = Path.Combine(area, name); if (Directory.Exists(root)) Directory.Delete(root, true); Directory.CreateDirectory(Path.Combine(root, @"MO2\mods"));
        // Placeholder executables only have to exist; their contents are never read here.
        foreach (string p in new[] { "SkyrimSE.exe", "skse64_loader.exe", @"MO2/ModOrganizer.exe" }) Write(root, p, "fixture only");
        // The configuration selects RFAD_SE, which is the profile adoption is expected to capture.
        Write(root, @"MO2/ModOrganizer.ini", "[General]\ngameName=Skyrim Special Edition\ngamePath=@ByteArray(..\\\\)\nselected_profile=@ByteArray(RFAD_SE)\n[customExecutables]\nsize=1\n1\\title=SKSE\n1\\binary=../skse64_loader.exe\n1\\workingDirectory=..\\\\\n");
        Write(root, @"MO2/profiles/RFAD_SE/settings.ini", "[General]\nLocalSaves=" + (local ? "true" : "false") + "\nLocalSettings=" + (local ? "true" : "false") + "\nPersonal=keep\n");
        // PLAYER PRIVATE MOD is enabled here but absent from the templates, so the managed modlist
        // must not contain it.
        Write(root, @"MO2/profiles/RFAD_SE/modlist.txt", "+PLAYER PRIVATE MOD\n-PELVARIX\n-HPHead_w_Nerury_fixes_for_RFaD_Chicken\n+RFAD_PATCH\n");
        Write(root, @"MO2/profiles/RFAD_SE/plugins.txt", "*devFixes.esp\n*PLAYER.esp\n"); Write(root, @"MO2/profiles/RFAD_SE/loadorder.txt", "devFixes.esp\nPLAYER.esp\n"); Write(root, @"MO2/profiles/RFAD_SE/SkyrimPrefs.ini", "[Display]\niSize W=3440\niSize H=1440\n");
        Write(root, @"MO2/profiles/RFAD_SE/saves/Chosen.ess", "chosen save"); Write(root, @"MO2/profiles/RFAD_SE/saves/Chosen.skse", "chosen cosave"); Write(root, @"MO2/mods/PLAYER PRIVATE MOD/player.txt", "private mod unchanged");
        // Decoy profile with its own lists and save; checks later confirm none of it reaches the
        // managed profile.
        Write(root, Other + "settings.ini", "[General]\nLocalSaves=true\nLocalSettings=true\n"); Write(root, Other + "modlist.txt", "+WRONG OLD DEFAULT\n"); Write(root, Other + "plugins.txt", "*WRONG.esp\n"); Write(root, Other + "loadorder.txt", "WRONG.esp\n"); Write(root, Other + "saves/Other.ess", "not the selected player");
        return root;
    }
    /// <summary>
    /// Template lists keyed by release path with a case-insensitive comparer, returned as a new
    /// instance so a scenario can alter its copy freely.
    /// </summary>
    private static Dictionary<string, byte[]> Defaults() {
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) {
            { @"MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt", Bytes("+Dodge For All\n+Input Manager\n+PELVARIX\n+HPHead_w_Nerury_fixes_for_RFaD_Chicken\n+RFAD_PATCH\n") },
            { @"MO2/profiles/RFAD Graphics + gameplay mods/plugins.txt", Bytes("*devFixes.esp\n*HPHead_Nerury_fixes_for_RfaD_Chicken.esp\n*Pelvarix_whiterun.esp\n") },
            { @"MO2/profiles/RFAD Graphics + gameplay mods/loadorder.txt", Bytes("devFixes.esp\nHPHead_Nerury_fixes_for_RfaD_Chicken.esp\nPelvarix_whiterun.esp\n") }
        };
    }
    /// <summary>
    /// Release that lists each template as a "seed" file with its size and hash and no chunks;
    /// CompleteAdoption can verify template bytes against these entries.
    /// </summary>
    private static RfadRelease Release(IDictionary<string, byte[]> defaults) {
        return new RfadRelease { Files = defaults.Select(p => new RfadFile { Path = p.Key, Policy = "seed", Size = p.Value.LongLength, Hash = RfadCodec.Hash(p.Value), Chunks = new string[0] }).ToArray() };
    }
    /// <summary>
    /// Keys are full file paths, so the snapshot can be compared in place later.
    /// </summary>
    private static Dictionary<string, byte[]> Snapshot(string root) { return Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes, StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Only detects changes to or removal of files that existed at snapshot time; files added
    /// afterwards are not noticed.
    /// </summary>
    private static void Unchanged(Dictionary<string, byte[]> before, string reason) { Check(before.All(p => File.Exists(p.Key) && p.Value.SequenceEqual(File.ReadAllBytes(p.Key))), reason); }

    /// <summary>
    /// The work area must be new, so one run never reuses another run's leftovers.
    /// </summary>
    internal static void RunNativeSnapshot(string inputPath) {
        NativeInput input = new JavaScriptSerializer().Deserialize<NativeInput>(File.ReadAllText(inputPath));
        string area = Path.GetFullPath(input.Root);
        // Root must lie under a fixed workspace prefix and must not already exist.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase) || Directory.Exists(area)) throw new IOException("New isolated fixture required");
        Directory.CreateDirectory(area); checks = 0;
        try {
            string root = Fixture(area, "native", true);
            // Overwrites the fixture's synthetic lists with the player's real ones, while
            // settings, saves and markers stay synthetic.
            foreach (string f in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) File.Copy(Path.Combine(input.PlayerDirectory, f), Path.Combine(root, Source + f), true);
            Dictionary<string, byte[]> stored = new Dictionary<string, byte[]>(); List<RfadChunk> chunks = new List<RfadChunk>(); List<RfadFile> files = new List<RfadFile>();
            // Builds a stored object, a chunk entry and a file entry for each payload, so RunAt
            // can fetch and verify content through the source delegate without network access.
            Action<string, string, byte[]> add = (path, policy, bytes) => {
                // Three-byte header is the length shifted left by three with the low bit set; for
                // the five bytes of "20.10" that is 41, stored as 41, 0, 0.
                string hash = RfadCodec.Hash(bytes); int header = (bytes.Length << 3) | 1;
                // Stored object is a fixed five-byte prefix, the length as four bytes, the three
                // header bytes, then the raw payload.
                byte[] pack = new byte[] { 0x28, 0xB5, 0x2F, 0xFD, 0xA0 }.Concat(BitConverter.GetBytes((uint)bytes.Length)).Concat(new[] { (byte)header, (byte)(header >> 8), (byte)(header >> 16) }).Concat(bytes).ToArray();
                stored[hash] = pack;
                // Object path is built from the hash's first two and next two characters, e.g. a
                // hash starting "abcd" goes under objects/ab/cd/.
                chunks.Add(new RfadChunk { Hash = hash, Size = bytes.Length, StoredSize = pack.Length, Offset = 0, Pack = "objects/" + hash.Substring(0,2) + "/" + hash.Substring(2,2) + "/" + hash + ".zst" });
                files.Add(new RfadFile { Path = path, Policy = policy, Hash = hash, Size = bytes.Length, Chunks = new[] { hash } });
            };
            // Each template file must match the seed policy, size and hash declared in its input
            // entry before it is packed into the release.
            foreach (RfadFile template in input.Templates) {
                byte[] bytes = File.ReadAllBytes(Path.Combine(input.TemplatesDirectory, Path.GetFileName(template.Path)));
                Check(template.Policy == "seed" && template.Size == bytes.LongLength && template.Hash == RfadCodec.Hash(bytes), "Snapshot differs from signed production template");
                add(template.Path, "seed", bytes);
            }
            // Managed files carry new contents while the fixture gets older ones just below, so
            // the install has real work to do.
            add("MO2/mods/RFAD_PATCH/version.txt", "managed", Bytes("20.10")); add("MO2/mods/RFAD_PATCH/native.esp", "managed", Bytes("verified current marker"));
            Write(root, "MO2/mods/RFAD_PATCH/version.txt", "11.01"); Write(root, "MO2/mods/RFAD_PATCH/native.esp", "old authors marker");
            // Snapshot covers every profile folder before installing, so the checks below prove
            // the source profiles survive both the failed and the resumed run.
            Dictionary<string, byte[]> before = Snapshot(Path.Combine(root, "MO2/profiles"));
            byte[] originalConfiguration = File.ReadAllBytes(Path.Combine(root, "MO2/ModOrganizer.ini"));
            RfadRelease release = new RfadRelease { Format = 1, Product = "RFAD", BuildId = "rfad-se-by-immersive-chicken-n-2", Version = "1.0.4", Sequence = 4, Files = files.ToArray(), Chunks = chunks.ToArray() };
            // Plan is captured before any install step, while the selected profile is still the
            // player's.
            RfadProfileAdoption plan = RfadProfile.PrepareAdoptionAt(root, Path.Combine(area, "global"));
            int templateReads = 0; int finalizations = 0;
            // Counts fetches of template chunks so the check after the failed run can require each
            // template to be read once.
            Func<RfadChunk, CancellationToken, byte[]> source = delegate(RfadChunk chunk, CancellationToken stop) { stop.ThrowIfCancellationRequested(); if (input.Templates.Any(f => f.Hash == chunk.Hash)) templateReads++; return stored[chunk.Hash]; };
            // Runs adoption inside the pending install, then throws to model a crash after the
            // profile is written but before the install is marked complete.
            Action<IDictionary<string, byte[]>> finalizer = delegate(IDictionary<string, byte[]> templates) {
                finalizations++;
                // Adoption is only valid while pending.json exists and installed.json does not yet
                // exist.
                Check(File.Exists(Path.Combine(root, ".rfad-update/pending.json")) && !File.Exists(Path.Combine(root, ".rfad-update/installed.json")), "Callback ran outside pending install");
                RfadProfile.CompleteAdoption(plan, release, templates, delegate {});
                throw new IOException("Injected post-profile failure before completion receipt");
            };
            IOException failure = null;
            // First run passes the plan's required template paths and the failing finalizer; its
            // IOException is captured rather than allowed to end the test.
            try { RfadInstall.RunAt(root, release, true, CancellationToken.None, null, source, delegate {}, delegate(string value) { RfadLaunch.PrepareAt(value, delegate {}); }, true, plan.RequiredTemplatePaths, finalizer, false, null, null); }
            catch (IOException exception) { failure = exception; }
            // Only the deliberate failure counts as expected; any other IOException fails the
            // test.
            Check(failure != null && failure.Message == "Injected post-profile failure before completion receipt", "Unexpected native fixture failure: " + (failure == null ? "none" : failure.ToString()));
            // Exactly one finalizer call and three template fetches are required.
            Check(finalizations == 1 && templateReads == 3, "Verified templates were not fetched exactly once; finalizers=" + finalizations + ", reads=" + templateReads);
            Check(!RfadInstall.IsReady(root) && File.Exists(Path.Combine(root, @".rfad-update\pending.json")), "Failed finalizer falsely marked installation ready");
            // After the failed run the managed profile already exists, so a new preparation must
            // return null instead of proposing to replace it.
            Unchanged(before, "Source profiles changed during failed conversion"); Check(RfadProfile.PrepareAdoptionAt(root, Path.Combine(area, "global")) == null, "Resume proposed overwriting newly completed managed profile");
            // Resume passes no template paths and a finalizer that only ensures the existing
            // profile, so the profile written by the first run is kept.
            RfadInstall.RunAt(root, release, true, CancellationToken.None, null, source, delegate {}, delegate(string value) { RfadLaunch.PrepareAt(value, delegate {}); }, true, null, delegate(IDictionary<string, byte[]> templates) { RfadProfile.EnsureDuringInstall(root, delegate {}); }, false, null, null);
            Check(RfadInstall.InstalledVersion(root) == "1.0.4" && RfadInstall.IsReady(root), "Resumed verified install not ready");
            Check(!File.Exists(Path.Combine(root, @".rfad-update\pending.json")), "Successful resume retained pending marker");
            Unchanged(before, "Original player profiles changed after successful adoption");
            // Active managed lists must hash to the verified templates, not to the player's
            // captured lists.
            foreach (RfadFile template in input.Templates) Check(RfadCodec.Hash(File.ReadAllBytes(Target(root, Path.GetFileName(template.Path)))) == template.Hash, "Active managed list differs from signed official template");
            string modlist = File.ReadAllText(Target(root, @"modlist.txt")); string plugins = File.ReadAllText(Target(root, @"plugins.txt"));
            // Lines are split on newline and trimmed, so a "\r\n" ending still matches the "+name"
            // entry.
            foreach (string mod in new[] { "Dodge For All", "Input Manager", "PELVARIX", "HPHead_w_Nerury_fixes_for_RFaD_Chicken" }) Check(modlist.Split('\n').Any(s => s.Trim() == "+" + mod), "Required mod not activated: " + mod);
            string[] activation = plugins.Split('\n'); Check(activation.Any(s => s.Trim() == "*HPHead_Nerury_fixes_for_RfaD_Chicken.esp"), "Appearance master not activated");
            Check(File.ReadAllText(Target(root, @"saves/Chosen.ess")) == "chosen save" && File.ReadAllText(Target(root, @"saves/Chosen.skse")) == "chosen cosave", "Native selected save pair missing");
            // The launch backup must hold the configuration exactly as it was before either run.
            Check(File.ReadAllBytes(Path.Combine(root, @".rfad-launch\ModOrganizer.original.ini")).SequenceEqual(originalConfiguration), "MO2 original configuration backup differs");
            Check(RfadLaunch.Inspect(root).Profile == "RFAD - Pelvarix pack", "Final launch target not managed profile");
            // On success the report records the count; any exception instead writes FAIL with the
            // exception text and is rethrown.
            File.WriteAllText(Path.Combine(area, "native-player-profile-tests.txt"), "PASS " + checks + " actual player-list / signed-template installer adoption checks. Captured player lists only; settings, saves and game file markers are synthetic. No live game writes or network downloads; compatibility native plugin audit remains separate.", Encoding.UTF8);
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(area, "native-player-profile-tests.txt"), "FAIL\n" + exception, Encoding.UTF8); throw; }
    }

    /// <summary>
    /// Scenarios run in order and share the global documents folder created by the global-settings
    /// case, which the missing-settings case depends on.
    /// </summary>
    internal static void Run(string area) {
        area = Path.GetFullPath(area);
        // Same workspace prefix rule as the native run, but existing areas are allowed since each
        // fixture deletes itself first.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Isolated fixtures required");
        Directory.CreateDirectory(area); checks = 0;
        try {
            Dictionary<string,byte[]> defaults = Defaults(); RfadRelease release = Release(defaults);
            string root = Fixture(area, "native-selected", true); string global = Path.Combine(area, "unused-global");
            // Snapshot of the whole fixture, so the private mod folder is covered as well as the
            // profiles.
            Dictionary<string,byte[]> before = Snapshot(root);
            RfadProfileAdoption plan = RfadProfile.PrepareAdoptionAt(root, global);
            Check(plan.SourceDirectory.EndsWith("RFAD_SE", StringComparison.Ordinal), "Captured wrong profile");
            // Both sides are sorted with the default comparer, so the plan must name the same
            // three paths with the same casing.
            Check(plan.RequiredTemplatePaths.OrderBy(x => x).SequenceEqual(defaults.Keys.OrderBy(x => x)), "Wrong three template paths");
            Unchanged(before, "Read-only preparation modified source");
            // Stands in for an install in progress; the later check proves adoption leaves this
            // marker for the installer to clear.
            Write(root, ".rfad-update/pending.json", "{}");
            RfadProfile.CompleteAdoption(plan, release, defaults, delegate { });
            Check(File.ReadAllText(Target(root, @"saves/Chosen.ess")) == "chosen save" && File.ReadAllText(Target(root, @"saves/Chosen.skse")) == "chosen cosave", "Selected save pair not copied");
            Check(!File.Exists(Target(root, @"saves/Other.ess")), "Wrong profile save imported");
            Check(File.ReadAllText(Target(root, "SkyrimPrefs.ini")).Contains("3440"), "Player resolution lost");
            // Each template is compared byte for byte against the managed file of the same name.
            foreach (var item in defaults) Check(File.ReadAllBytes(Target(root, Path.GetFileName(item.Key))).SequenceEqual(item.Value), "Official lists not exact: " + item.Key);
            Check(!File.ReadAllText(Target(root, "modlist.txt")).Contains("PLAYER PRIVATE MOD"), "Unknown mod silently activated");
            Unchanged(before, "Original profiles or private mod changed");
            Check(File.Exists(Path.Combine(root, ".rfad-update/pending.json")), "Profile finalized installer receipt prematurely");
            Check(RfadLaunch.Inspect(root).Profile == "RFAD - Pelvarix pack", "Launch does not select named profile");
            // A managed profile already holding a player edit must stop a new preparation, and
            // EnsureDuringInstall must keep the edit.
            File.AppendAllText(Target(root, "modlist.txt"), "+MANAGED PLAYER CHOICE\n"); Check(RfadProfile.PrepareAdoptionAt(root, global) == null, "Existing managed profile reset requested");
            RfadProfile.EnsureDuringInstall(root, delegate { });
            Check(File.ReadAllText(Target(root, "modlist.txt")).Contains("MANAGED PLAYER CHOICE"), "Existing managed choices overwritten");

            // Missing game executables and a missing loadorder.txt must not block capture; the
            // template supplies the missing list.
            root = Fixture(area, "missing-executables", true);
            File.Delete(Path.Combine(root, "SkyrimSE.exe")); File.Delete(Path.Combine(root, "skse64_loader.exe")); File.Delete(Path.Combine(root, "MO2/ModOrganizer.exe")); File.Delete(Path.Combine(root, "MO2/profiles/RFAD_SE/loadorder.txt"));
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            Check(plan != null, "Broken game files prevent profile capture");
            // A non-save file added after planning still lets completion succeed, unlike the save
            // cases below.
            Write(root, "MO2/profiles/RFAD_SE/new-official-default.ini", "added during install");
            RfadProfile.CompleteAdoption(plan, release, defaults, delegate { });
            Check(File.Exists(Target(root, "loadorder.txt")), "Missing loadorder not supplied by target profile");

            // With local flags false, adoption must take settings and saves from the global folder
            // and ignore the profile's own saves.
            root = Fixture(area, "global-settings", false); global = Path.Combine(area, "global-documents");
            Write(global, "SkyrimPrefs.ini", "[Display]\niSize W=2560\n"); Write(global, "Skyrim.ini", "[General]\nGlobal=keep\n");
            Write(global, "Saves/Global.ess", "global save"); Write(global, "Saves/Global.skse", "global cosave");
            before = Snapshot(root); Dictionary<string,byte[]> globalBefore = Snapshot(global);
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            RfadProfile.CompleteAdoption(plan, release, defaults, delegate { });
            Check(File.ReadAllText(Target(root, "SkyrimPrefs.ini")).Contains("2560"), "Global active settings not copied");
            Check(File.ReadAllText(Target(root, "saves/Global.ess")) == "global save" && !File.Exists(Target(root, "saves/Chosen.ess")), "Global active saves mixed with inactive local saves");
            // The copied profile is switched to local saves and settings, so it keeps using the
            // copies.
            Check(File.ReadAllText(Target(root, "settings.ini")).Contains("LocalSaves=true") && File.ReadAllText(Target(root, "settings.ini")).Contains("LocalSettings=true"), "Global source not safely localized");
            Unchanged(before, "Global adoption changed original profile");
            Unchanged(globalBefore, "Global originals changed");

            // Plan is taken while settings.ini is missing; the file written afterwards does not
            // change the plan's choice of global sources.
            root = Fixture(area, "missing-settings", true);
            File.Delete(Path.Combine(root, "MO2/profiles/RFAD_SE/settings.ini"));
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            Write(root, "MO2/profiles/RFAD_SE/settings.ini", "[General]\nLocalSaves=true\nLocalSettings=true\n");
            RfadProfile.CompleteAdoption(plan, release, defaults, delegate { });
            // Global.ess exists only in the global folder created by the earlier scenario.
            Check(File.Exists(Target(root, "saves/Global.ess")), "Missing settings did not use MO2 global defaults captured before install");

            root = Fixture(area, "changed-save", true);
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            Write(root, "MO2/profiles/RFAD_SE/saves/Chosen.ess", "new player save");
            // A save changed after planning must abort completion and leave no managed profile
            // folder.
            Reject(delegate { RfadProfile.CompleteAdoption(plan, release, defaults, delegate { }); }, "Changed save was silently copied from stale plan");
            Check(!Directory.Exists(Target(root, "")), "Changed-source rejection left managed profile");

            root = Fixture(area, "new-save", true);
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            Write(root, "MO2/profiles/RFAD_SE/saves/New.ess", "new player save");
            // A save added after planning must also abort completion.
            Reject(delegate { RfadProfile.CompleteAdoption(plan, release, defaults, delegate { }); }, "New save was silently omitted");

            root = Fixture(area, "bad-template", true);
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            Dictionary<string,byte[]> corrupt = Defaults();
            // Template bytes no longer match the release hash, so completion must refuse and write
            // nothing.
            corrupt[@"MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt"] = Bytes("+INJECTED\n");
            Reject(delegate { RfadProfile.CompleteAdoption(plan, release, corrupt, delegate { }); }, "Unverified template accepted");
            Check(!Directory.Exists(Target(root, "")), "Bad template wrote profile");

            root = Fixture(area, "busy", true);
            plan = RfadProfile.PrepareAdoptionAt(root, global);
            // The callback throwing IOException must abort completion before the managed profile
            // folder is created.
            Reject(delegate { RfadProfile.CompleteAdoption(plan, release, defaults, delegate { throw new IOException("busy"); }); }, "Busy game ignored");
            Check(!Directory.Exists(Target(root, "")), "Busy finalizer wrote profile");

            string empty = Path.Combine(area, "empty"); Directory.CreateDirectory(empty);
            // A root with no profiles has nothing to adopt, so preparation returns null.
            Check(RfadProfile.PrepareAdoptionAt(empty, global) == null, "Fresh empty install needs source adoption");
            File.WriteAllText(Path.Combine(area, "rfad-profile-adoption-tests.txt"), "PASS " + checks + " profile adoption checks. Synthetic profiles only; no live game/save writes.", Encoding.UTF8);
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(area, "rfad-profile-adoption-tests.txt"), "FAIL\n" + exception, Encoding.UTF8); throw; }
    }
}
/// <summary>
/// Derives from IOException, so catch (IOException) blocks, such as the one in Reject, also catch
/// it; it carries only a message.
/// </summary>
internal sealed class RfadProfileResetException : IOException { internal RfadProfileResetException(string message) : base(message) {} }
