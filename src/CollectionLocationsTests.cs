/*
 * Tests how collection roots are told apart, recorded in a JSON registry and prepared for launch,
 * using throwaway folders built under the given root. Run creates one uniquely named fixture
 * folder and runs the two native-identity guards first. It then covers registry reads and writes,
 * root validation, and finally launch planning and ini relocation through RfadLaunch. Every check
 * throws on failure, and Run's catch turns the first failure into a FAIL report and exit code 1.
 * The helpers share one rule: take a byte snapshot before an operation, then prove afterwards that
 * unrelated files are byte-for-byte unchanged.
 */
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
internal static class CollectionLocationsTests {
 /// <summary>
 /// Throws the plain Exception aliased above, so one failure aborts the rest of Run and lands in
 /// its catch with the message.
 /// </summary>
 static void Check(bool value, string message) { if (!value) throw new Exception(message); }
 /// <summary>
 /// Only IOException and ArgumentException (and their subclasses) count as a refusal; any other
 /// exception type escapes Reject and fails the run as an unexpected error, and an action that
 /// completes normally fails the check with the message.
 /// </summary>
 static void Reject(Action action, string message) { bool rejected = false; try { action(); } catch (IOException) { rejected = true; } catch (ArgumentException) { rejected = true; } Check(rejected, message); }
 /// <summary>
 /// Returns the full, normalized path after creating it, so later Snapshot and Substring arithmetic
 /// can rely on a path with no trailing separator.
 /// </summary>
 static string Make(string root, string name) { string path = Path.GetFullPath(Path.Combine(root, name)); Directory.CreateDirectory(path); return path; }
 /// <summary>
 /// Creates the parent folder first and writes UTF-8 without a byte-order mark, so Write("x", "")
 /// yields a zero-byte file and text written here round-trips byte-exactly in Snapshot comparisons.
 /// </summary>
 static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); }
 static Dictionary<string, byte[]> Snapshot(string root) {
  // Keys are paths relative to root, made by cutting root plus one separator character, so the
  // keys use backslashes (for example MO2\ModOrganizer.ini); lookups ignore case, matching how the
  // tests name exclusions.
  return Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(p => p.Substring(root.Length + 1), File.ReadAllBytes, StringComparer.OrdinalIgnoreCase);
 }
 static void Preserved(string root, Dictionary<string, byte[]> before, params string[] exclusions) {
  // Checks only files recorded in before: each must still exist with identical bytes unless its
  // relative key is excluded; files created later are not seen here, which is why callers also
  // compare snapshot counts.
  foreach (var item in before) if (!exclusions.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) { string path = Path.Combine(root, item.Key); Check(File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(item.Value), "Changed unrelated file: " + item.Key); }
 }
 /// <summary>
 /// Builds a complete collection root and returns the ini text it wrote, so callers can derive
 /// edited variants from it.
 /// </summary>
 static string Fixture(string root, string profile, string oldRoot) {
  // Backslashes in gamePath are doubled inside @ByteArray, so D:\Original game is written as
  // D:\\Original game; other path settings use forward slashes under oldRoot.
  string ini = "[General]\r\ngameName=Skyrim Special Edition\r\ngamePath=@ByteArray(" + oldRoot.Replace("\\", "\\\\") + ")\r\n" +
   "selected_profile=@ByteArray(" + string.Concat(Encoding.UTF8.GetBytes(profile).Select(b => "\\x" + b.ToString("x2"))) + ")\r\npersonal=true\r\n" +
   "[Settings]\r\nbase_directory=" + oldRoot.Replace('\\', '/') + "/MO2\r\nprofiles_directory=%BASE_DIR%/profiles\r\nmod_directory=%BASE_DIR%/mods\r\n" +
   "[customExecutables]\r\nsize=2\r\n1\\title=RFAD SKSE\r\n1\\binary=" + oldRoot.Replace('\\', '/') + "/skse64_loader.exe\r\n" +
   "1\\workingDirectory=" + oldRoot.Replace('\\', '/') + "\r\n1\\arguments=-forcesteamloader\r\n2\\title=External Tool\r\n2\\binary=C:/Utilities/external.exe\r\n2\\workingDirectory=C:/Utilities\r\n" +
   "[custom]\r\nuntouched=preserve ; value\r\n";
  // Placeholder files at the three executable paths; their text content only has to exist, nothing
  // runs them.
  foreach (string name in new[] { "SkyrimSE.exe", "skse64_loader.exe", "MO2/ModOrganizer.exe" }) Write(Path.Combine(root, name), "fixture-only-not-executable");
  Directory.CreateDirectory(Path.Combine(root, "MO2", "mods"));
  // An empty portable.txt beside the organizer executable; later cases delete it to test
  // portable-mode initialization.
  Write(Path.Combine(root, "MO2/portable.txt"), "");
  Write(Path.Combine(root, "MO2/ModOrganizer.ini"), ini);
  Write(Path.Combine(root, "MO2/profiles", profile, "modlist.txt"), "+Personal mod\r\n+RFAD base\r\n");
  Write(Path.Combine(root, "MO2/profiles", profile, "plugins.txt"), "*Skyrim.esm\r\n*Personal.esp\r\n");
  // Save, modlist, plugin, other-profile and overwrite files act as sentinels that Preserved later
  // compares byte-for-byte.
  Write(Path.Combine(root, "MO2/profiles", profile, "saves", "hero.ess"), "PRIVATE-SAVE-SENTINEL");
  Write(Path.Combine(root, "MO2/profiles", profile, "settings.ini"), "[General]\r\nLocalSaves=true\r\n");
  Write(Path.Combine(root, "MO2/profiles", "Other character", "modlist.txt"), "+Other private mod\r\n");
  Write(Path.Combine(root, "MO2/overwrite/personal.ini"), "private=true");
  return ini;
 }
 static void NativeRfadGuard(string fixture) {
  const string profile = "RFAD_SE";
  // Every case in this method reuses one root and one registry file, so the order of steps
  // matters: each later case builds on the markers and registry contents left by the ones before
  // it.
  string root = Make(fixture, "Native collection identity");
  string registry = Path.Combine(fixture, "identity-registry", "collections.json");
  Fixture(root, profile, @"D:\Original game");
  string baseMarker = Path.Combine(root, "MO2/mods/6_2_Base/RfaD SSE.esp");
  string patchMarker = Path.Combine(root, "MO2/mods/RFAD_PATCH/Rfad_Runes.esp");
  string unknown = Path.Combine(root, "MO2/mods/ENB Input Disabler/SKSE/Plugins/ENBInputDisabler.dll");
  Write(unknown, "UNKNOWN-RFAD-DLL-MUST-NOT-BE-RETIRED");
  // With only the fixture layout and an RFAD-like profile name, the root must not count as native.
  Check(!CollectionLocations.NativeRfad(root), "RFAD profile name was treated as collection identity");
  // A partial/copied identity without sentinel content remains collection-neutral.
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", root);
  Write(baseMarker, "RFAD-BASE-CORE-SENTINEL");
  Check(!CollectionLocations.NativeRfad(root), "One native RFAD file was decisive");
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", root);
  // A zero-byte second marker: presence alone is not enough, the marker also needs content.
  Write(patchMarker, "");
  Check(!CollectionLocations.NativeRfad(root), "An empty second marker was decisive");
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", root);
  // Removing the base marker leaves a root with only a filled patch marker, which must still be
  // neutral.
  File.Delete(baseMarker);
  Write(patchMarker, "RFAD-PATCH-CORE-SENTINEL");
  Check(!CollectionLocations.NativeRfad(root), "Patch-only partial RFAD was decisive");
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", root);
  Write(baseMarker, "RFAD-BASE-CORE-SENTINEL");
  // Even with the original selected-profile value, a RFAD installation must not
  // become broad VELRELIX state or be registered as VELRELIX.
  var beforeNative = Snapshot(root);
  // Both core files now exist with content, and this is the first point where the root counts as
  // native.
  Check(CollectionLocations.NativeRfad(root), "Native RFAD base and patch were not recognized");
  // The snapshot above is taken before these refusals so Preserved can show the identity checks
  // wrote nothing into the game folder.
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "velrelix", root), "Native RFAD without a managed marker accepted by VELRELIX");
  // Even a legacy VELRELIX record naming a native RFAD root does not adopt that
  // root as a second broad-mod collection.
  CollectionLocations.EnsureSeparateAt(registry, "rfad", root);
  Check(CollectionLocations.ReadAt(registry, "velrelix", root) == null, "Legacy VELRELIX fallback adopted native RFAD");
  // Upper-casing, forward slashes and a trailing slash must resolve to the same root, so the guard
  // compares normalized paths.
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "velrelix", root.ToUpperInvariant().Replace('\\', '/') + "/"), "Native RFAD guard lost after path normalization");
  // A hand-written registry in the shape version plus roots map, naming the native root under the
  // velrelix key.
  string legacyRegistry = DistributionProtocol.Json.Serialize(new { version = 1, roots = new Dictionary<string, string> { { "velrelix", root } } });
  Write(registry, legacyRegistry);
  // Without a fallback argument, the stale registry entry is the only candidate and must still
  // come back null.
  Check(CollectionLocations.ReadAt(registry, "velrelix") == null, "Stale registered VELRELIX choice trusted native RFAD");
  Reject(() => CollectionLocations.RememberAt(registry, "velrelix", root), "Native RFAD registered as VELRELIX");
  // The rfad request is refused here because the registry already assigns this same root to
  // velrelix.
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", root), "Conflicting registered VELRELIX root ignored");
  // Comparing the whole text proves that neither refusal rewrote or reformatted the registry.
  Check(File.ReadAllText(registry) == legacyRegistry, "Rejected native RFAD choice rewrote registry");
  // The independent RFAD registration remains valid and VELRELIX is still separate.
  string separate = Make(fixture, "Separate VELRELIX identity");
  // Points velrelix at a different folder so an rfad registration of the native root no longer
  // conflicts.
  Write(registry, DistributionProtocol.Json.Serialize(new { version = 1, roots = new Dictionary<string, string> { { "velrelix", separate } } }));
  CollectionLocations.RememberAt(registry, "rfad", root, separate);
  Check(CollectionLocations.ReadAt(registry, "rfad", separate) == root, "Correct native RFAD registration blocked");
  Check(CollectionLocations.ReadAt(registry, "velrelix", separate) == separate, "Correct RFAD registration changed VELRELIX");
  // Once a VELRELIX update marker exists inside the RFAD root, the folder holds mixed state and
  // both collections must refuse it.
  Make(root, ".velrelix-update");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", root, separate), "Native RFAD overrode foreign VELRELIX state");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "velrelix", root, separate), "Mixed RFAD content accepted by VELRELIX");
  // All sentinels, including the unknown DLL, must keep their original bytes after every guard
  // call above.
  Preserved(root, beforeNative);
  Check(Snapshot(root).Count == beforeNative.Count, "Identity inspection added files to game folder");
  Check(File.ReadAllText(unknown) == "UNKNOWN-RFAD-DLL-MUST-NOT-BE-RETIRED", "Identity inspection retired unknown DLL");
  // Source-layout directories and core names with the wrong sentinel content are
  // not independent installer markers.
  string impostor = Make(fixture, "Directory is not a native core file");
  Write(Path.Combine(impostor, "MO2/mods/6_2_Base/RfaD SSE.esp"), "RFAD-BASE-CORE-SENTINEL");
  // The patch marker path is created as a directory, not a file, so only one real core file
  // exists.
  Make(impostor, "MO2/mods/RFAD_PATCH/Rfad_Runes.esp");
  Check(!CollectionLocations.NativeRfad(impostor), "Directory accepted as a native RFAD core file");
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", impostor);
  // A real 215-character root crosses the 240-character per-file threshold, so
  // sentinel detection exercises the checked extended-path reader required for
  // long native paths and leaves every child byte-for-byte unchanged.
  int wanted = 215 - fixture.Length - 1;
  // Keeps the single generated folder name between 1 and 255 characters, the usual limit for one
  // path segment.
  Check(wanted > 0 && wanted < 256, "Fixture parent too long for a supported long-root test");
  string longRoot = Path.Combine(fixture, new string('l', wanted));
  Check(CollectionLocations.ValidateRoot(longRoot).Length == 215, "Long-root fixture length is not supported");
  var longBefore = new Dictionary<string, byte[]> {
   { Path.Combine(longRoot, "MO2/mods/6_2_Base/RfaD SSE.esp"), FileTransaction.Bytes("LONG-RFAD-BASE-SENTINEL") },
   { Path.Combine(longRoot, "MO2/mods/RFAD_PATCH/Rfad_Runes.esp"), FileTransaction.Bytes("LONG-RFAD-PATCH-SENTINEL") },
   { Path.Combine(longRoot, "MO2/mods/ENB Input Disabler/SKSE/Plugins/ENBInputDisabler.dll"), FileTransaction.Bytes("LONG-UNKNOWN-DLL-SENTINEL") }
  };
  // With a 215-character root the three files measure 247, 250 and 278 characters, so all reach
  // 240 and at least one passes 260.
  Check(longBefore.Keys.All(p => p.Length >= 240) && longBefore.Keys.Any(p => p.Length > 260), "Long-path fixture does not exercise native access");
  foreach (var item in longBefore) FileTransaction.Write(item.Key, item.Value);
  Check(CollectionLocations.NativeRfad(longRoot), "Native RFAD identity missed on a supported long root");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "velrelix", longRoot), "Long native RFAD path bypassed VELRELIX guard");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", longRoot);
  foreach (var item in longBefore) Check(FileTransaction.Equal(FileTransaction.Read(item.Key), item.Value), "Long-path identity inspection changed a sentinel");
  // The \\?\ prefix lets the framework enumerate paths over 260 characters; the count must still
  // equal the three files written.
  Check(Directory.GetFiles(@"\\?\" + longRoot, "*", SearchOption.AllDirectories).Length == longBefore.Count, "Long-path identity inspection added files");
 }
 static void NativeVelrelixGuard(string fixture) {
  // Mirrors the RFAD guard: one root and registry are reused across cases, so their order matters.
  string root = Make(fixture, "Native VELRELIX identity");
  string registry = Path.Combine(fixture, "velrelix-identity-registry", "collections.json");
  Fixture(root, "WELBELIO", @"D:\Original game");
  // Collection-neutral profile/launcher/mod data cannot identify VELRELIX.
  Write(Path.Combine(root, "WELBELIO.exe"), "COPIED-LAUNCHER-SENTINEL");
  Write(Path.Combine(root, "MO2/mods/Requiem/Requiem.esp"), "GENERIC-MOD-SENTINEL");
  string resource = Path.Combine(root, "IxleZo/Assets/ModAudit.html");
  string payload = Path.Combine(root, "MO2/mods/Pelvarix_patch_fix/McmRecorder/Vasyanka by Pelvarix MCM.json");
  Check(!CollectionLocations.NativeVelrelix(root), "Launcher/profile/generic mod was treated as VELRELIX identity");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", root);
  Write(resource, "VELRELIX-RESOURCE-SENTINEL");
  Check(!CollectionLocations.NativeVelrelix(root), "Copied IxleZo tool resource alone was decisive");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", root);
  // Zero-byte payload while the resource file holds content: an empty marker is not decisive.
  Write(payload, "");
  Check(!CollectionLocations.NativeVelrelix(root), "Empty VELRELIX payload was decisive");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", root);
  File.Delete(resource);
  Write(payload, "VELRELIX-MOD-PAYLOAD-SENTINEL");
  Check(!CollectionLocations.NativeVelrelix(root), "VELRELIX mod payload alone was decisive");
  // Recreates the resource path as a directory after the file was deleted, so only the payload
  // file is real.
  Make(root, "IxleZo/Assets/ModAudit.html");
  Check(!CollectionLocations.NativeVelrelix(root), "Directory accepted as VELRELIX resource");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", root);
  // Directory.Delete without recursion succeeds here because the directory made above is empty.
  Directory.Delete(resource);
  Write(resource, "VELRELIX-RESOURCE-SENTINEL");
  // Snapshot of the fully native state, taken before the guards so later checks prove they made no
  // writes.
  var beforeNative = Snapshot(root);
  Check(CollectionLocations.NativeVelrelix(root), "Legacy/current VELRELIX resource and mod pair not recognized");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", root), "Native VELRELIX without state accepted by RFAD");
  // Native VELRELIX content without a registry entry is accepted as VELRELIX through the legacy
  // fallback.
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", root);
  Check(CollectionLocations.ReadAt(registry, "velrelix", root) == root, "Correct native VELRELIX legacy fallback blocked");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", root.ToUpperInvariant().Replace('\\', '/') + "/"), "VELRELIX identity lost after path normalization");
  // The registry names this velrelix-native root under rfad, modelling an outdated choice.
  string registered = DistributionProtocol.Json.Serialize(new { version = 1, roots = new Dictionary<string, string> { { "rfad", root } } });
  Write(registry, registered);
  // Without a fallback, the stale rfad entry must read as null rather than hand back the native
  // root.
  Check(CollectionLocations.ReadAt(registry, "rfad") == null, "Stale registered RFAD choice adopted native VELRELIX");
  Reject(() => CollectionLocations.RememberAt(registry, "rfad", root), "Native VELRELIX registered as RFAD");
  Check(File.ReadAllText(registry) == registered, "Rejected native VELRELIX choice rewrote registry");
  string separate = Make(fixture, "Separate RFAD identity");
  // With rfad moved to a separate folder, registering the native root as velrelix must succeed and
  // leave rfad as written.
  Write(registry, DistributionProtocol.Json.Serialize(new { version = 1, roots = new Dictionary<string, string> { { "rfad", separate } } }));
  CollectionLocations.RememberAt(registry, "velrelix", root);
  Check(CollectionLocations.ReadAt(registry, "velrelix") == root, "Correct native VELRELIX registration blocked");
  Check(CollectionLocations.ReadAt(registry, "rfad") == separate, "VELRELIX registration changed RFAD");
  Preserved(root, beforeNative);
  Check(Snapshot(root).Count == beforeNative.Count, "VELRELIX identity inspection added files to game folder");
  // The documented RFAD tool/profile layout contains its own IxleZo
  // Builder assets. Copied into RFAD, VELRELIX-shaped resource files must not make
  // that installation legacy VELRELIX or trigger the RFAD writer guard.
  string copied = Make(fixture, "RFAD copied tool");
  Write(Path.Combine(copied, "MO2/mods/6_2_Base/RfaD SSE.esp"), "RFAD-BASE-CORE-SENTINEL");
  Write(Path.Combine(copied, "MO2/mods/RFAD_PATCH/Rfad_Runes.esp"), "RFAD-PATCH-CORE-SENTINEL");
  Write(Path.Combine(copied, "IxleZo/Assets/ModAudit.html"), "COPIED-RESOURCE-SENTINEL");
  // An RFAD install that carries copied IxleZo assets but no VELRELIX mod payload stays RFAD
  // only.
  Check(CollectionLocations.NativeRfad(copied) && !CollectionLocations.NativeVelrelix(copied), "Copied tool resource changed RFAD identity");
  CollectionLocations.EnsureSeparateAt(registry, "rfad", copied);
  // A root containing both native identities is ambiguous and must not be
  // naturally adopted or registered as either collection.
  Write(Path.Combine(copied, "MO2/mods/Pelvarix_patch_fix/McmRecorder/Vasyanka by Pelvarix MCM.json"), "MIXED-VELRELIX-MOD-SENTINEL");
  // Taken after the mixed payload is added, so Preserved covers all four refusals below.
  var beforeMixed = Snapshot(copied);
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", copied), "Mixed native identities accepted by RFAD");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "velrelix", copied), "Mixed native identities accepted by VELRELIX");
  Reject(() => CollectionLocations.RememberAt(registry, "rfad", copied), "Mixed native identities registered as RFAD");
  Reject(() => CollectionLocations.RememberAt(registry, "velrelix", copied), "Mixed native identities registered as VELRELIX");
  Preserved(copied, beforeMixed);
  Check(Snapshot(copied).Count == beforeMixed.Count, "Mixed identity inspection added files");
  // Same length arithmetic as in the RFAD guard: the root is exactly 215 characters.
  int wanted = 215 - fixture.Length - 1;
  Check(wanted > 0 && wanted < 256, "Fixture parent too long for supported VELRELIX long-root test");
  string longRoot = Path.Combine(fixture, new string('v', wanted));
  Check(CollectionLocations.ValidateRoot(longRoot).Length == 215, "VELRELIX long-root fixture not supported");
  var longBefore = new Dictionary<string, byte[]> {
   { Path.Combine(longRoot, "IxleZo/Assets/ModAudit.html"), FileTransaction.Bytes("LONG-VELRELIX-RESOURCE") },
   { Path.Combine(longRoot, "MO2/mods/Pelvarix_patch_fix/McmRecorder/Vasyanka by Pelvarix MCM.json"), FileTransaction.Bytes("LONG-VELRELIX-MOD") }
  };
  // The resource path measures 243 characters and the payload path 285, so both reach 240 and one
  // passes 260.
  Check(longBefore.Keys.All(p => p.Length >= 240) && longBefore.Keys.Any(p => p.Length > 260), "VELRELIX long-path fixture does not exercise native access");
  foreach (var item in longBefore) FileTransaction.Write(item.Key, item.Value);
  Check(CollectionLocations.NativeVelrelix(longRoot), "Native VELRELIX identity missed on supported long root");
  Reject(() => CollectionLocations.EnsureSeparateAt(registry, "rfad", longRoot), "Long native VELRELIX path bypassed RFAD guard");
  CollectionLocations.EnsureSeparateAt(registry, "velrelix", longRoot);
  foreach (var item in longBefore) Check(FileTransaction.Equal(FileTransaction.Read(item.Key), item.Value), "Long VELRELIX inspection changed a sentinel");
  Check(Directory.GetFiles(@"\\?\" + longRoot, "*", SearchOption.AllDirectories).Length == longBefore.Count, "Long VELRELIX identity inspection added files");
 }
 public static void Run(string root) {
  // The result file sits under the given root; its folder is created outside the try so the FAIL
  // path can always write there.
  string output = Path.Combine(root, "_CodexNotes", "collection-locations-tests.txt");
  Directory.CreateDirectory(Path.GetDirectoryName(output));
  try {
   // The format N GUID gives a 32-hex-digit folder name without hyphens, so repeated runs never
   // share fixtures.
   string fixture = Make(root, "_CodexNotes/collection-core-" + Guid.NewGuid().ToString("N"));
   NativeRfadGuard(fixture);
   NativeVelrelixGuard(fixture);
   // The rfad folder name holds Cyrillic letters, spaces and an ampersand so that path handling
   // and ini quoting see non-ASCII input.
   string velrelix = Make(fixture, "VELRELIX"), rfad = Make(fixture, "RFAD герой & друзья"), registry = Path.Combine(fixture, "registry", "collections.json");
   string legacy = Path.Combine(fixture, "legacy", "installation.json");
   // Only its content is checked later, to prove registry writes never touch this separate record.
   Write(legacy, "legacy-sentinel");
   // With no registry file, VELRELIX falls back to the root passed in, while RFAD gets nothing.
   Check(CollectionLocations.ReadAt(registry, "velrelix", velrelix) == velrelix, "Legacy VELRELIX fallback lost");
   Check(CollectionLocations.ReadAt(registry, "rfad", velrelix) == null, "RFAD adopted VELRELIX");
   CollectionLocations.RememberAt(registry, "rfad", rfad, velrelix);
   // The upper-case key still finds the entry, so collection keys are looked up without regard to
   // case.
   Check(CollectionLocations.ReadAt(registry, "RFAD", velrelix) == rfad, "RFAD root not remembered");
   Check(CollectionLocations.ReadAt(registry, "velrelix", velrelix) == velrelix, "Writing RFAD overwrote VELRELIX fallback");
   // Registering velrelix at the same folder that is also its fallback; the bytes saved next are
   // the baseline for every later refusal.
   CollectionLocations.RememberAt(registry, "velrelix", velrelix, velrelix);
   byte[] original = File.ReadAllBytes(registry);
   Check(CollectionLocations.ReadAt(registry, "rfad", velrelix) == rfad, "VELRELIX write changed RFAD");
   // Same folder written differently; it must be refused as an overlap with the registered
   // velrelix root.
   Reject(() => CollectionLocations.RememberAt(registry, "rfad", velrelix.ToUpperInvariant().Replace('\\', '/') + "/", velrelix), "Same root allowed");
   // A child inside the velrelix root is refused as nested.
   Reject(() => CollectionLocations.RememberAt(registry, "rfad", Make(velrelix, "child"), velrelix), "Nested RFAD allowed");
   // The fixture folder contains the velrelix root, so it is refused as a parent.
   Reject(() => CollectionLocations.RememberAt(registry, "rfad", fixture, velrelix), "Parent RFAD allowed");
   // An unregistered folder that holds the velrelix update marker directory counts as a velrelix
   // installation.
   string foreign = Make(fixture, "unregistered-velrelix"); Make(foreign, ".velrelix-update");
   Reject(() => CollectionLocations.RememberAt(registry, "rfad", foreign), "Unregistered VELRELIX installation reused");
   // None of the four refusals above may change a single registry byte.
   Check(File.ReadAllBytes(registry).SequenceEqual(original), "Rejected registration changed registry");
   Reject(() => CollectionLocations.ValidateRoot(Path.GetPathRoot(fixture)), "Drive root accepted");
   Reject(() => CollectionLocations.ValidateRoot("C:relative"), "Drive-relative path accepted");
   Reject(() => CollectionLocations.ValidateRoot(@"\\server\RFAD"), "UNC root accepted");
   // Windows silently drops a trailing dot and space from a name, so bad. with a trailing space
   // could open a different path than the one shown.
   Reject(() => CollectionLocations.ValidateRoot(fixture + "\\bad. "), "Ambiguous Windows path accepted");
   Reject(() => CollectionLocations.ValidateRoot(fixture + "\\..\\escape"), "Traversal accepted");
   Reject(() => CollectionLocations.ValidateRoot(fixture + "\\NUL.txt"), "Reserved device name accepted");
   Reject(() => CollectionLocations.ValidateRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), "Windows folder accepted");
   // The trailing slash is removed and forward slashes become backslashes, giving the exact folder
   // string that Make returned.
   Check(CollectionLocations.ValidateRoot(rfad.Replace('\\', '/') + "/") == rfad, "Slash normalization");
   // Corrupt/oversized registry data is never replaced with fallback data.
   Write(registry, "{broken"); Reject(() => CollectionLocations.RememberAt(registry, "rfad", rfad, velrelix), "Corrupt registry overwritten");
   // The read also returns null rather than the earlier rfad value or the fallback.
   Check(File.ReadAllText(registry) == "{broken" && CollectionLocations.ReadAt(registry, "rfad", velrelix) == null, "Corrupt registry was trusted");
   // 16,385 ASCII characters, one byte over 16 KiB, must be refused as oversized.
   Write(registry, new string('x', 16385)); Reject(() => CollectionLocations.RememberAt(registry, "rfad", rfad, velrelix), "Oversized registry overwritten");
   // Restores the valid registry so the lock test below fails only because of the lock.
   File.WriteAllBytes(registry, original);
   // An exclusive handle on the registry's .lock file stands in for another writer; the write must
   // be refused while it is held.
   using (var held = new FileStream(registry + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
    Reject(() => CollectionLocations.RememberAt(registry, "rfad", rfad, velrelix), "Concurrent registry writer permitted");
   Check(File.ReadAllText(legacy) == "legacy-sentinel", "Legacy record modified");
   // Writes appear to stage through files whose names contain .new-; none may remain after the
   // refusals above.
   Check(!Directory.GetFiles(Path.GetDirectoryName(registry), "*.new-*").Any(), "Registry temporary files left behind");
   // Package-style ini-only relocation: plugins/mods/saves/settings/overwrite,
   // preserve unrelated executable, create backup and be idempotent.
   const string profile = "Герой (RFAD)", oldRoot = @"D:\OldRFAD";
   // Fills the rfad folder with ini paths pointing at D:\OldRFAD, so the install looks moved and
   // needs relocation.
   Fixture(rfad, profile, oldRoot);
   var before = Snapshot(rfad);
   RfadLaunchPlan plan = RfadLaunch.Plan(rfad);
   Check(plan.Profile == profile && plan.Title == "RFAD SKSE", "Wrong selected profile/SKSE title");
   // The quoted profile is followed by a shortcut built from the configured title, so the
   // organizer launches the loader entry instead of the game directly.
   Check(plan.Arguments == "-p \"" + profile + "\" \"moshortcut://:RFAD SKSE\"", "Wrong MO2 arguments");
   Check(plan.OrganizerPath == Path.Combine(rfad, "MO2", "ModOrganizer.exe"), "Direct game launch planned");
   // Preserved right after Plan proves that planning alone writes nothing.
   Check(plan.NeedsRelocation, "Moved install was not detected");
   Preserved(rfad, before);
   // Only ModOrganizer.ini may change; everything else stays byte-identical.
   RfadLaunch.PrepareAt(rfad);
   RfadLaunchPlan stablePlan = RfadLaunch.Plan(rfad);
   Check(!stablePlan.NeedsRelocation, "Relocation is not idempotent");
   string rewritten = File.ReadAllText(stablePlan.ConfigPath);
   Check(rewritten.Contains("1\\arguments=-forcesteamloader") && rewritten.Contains("2\\binary=C:/Utilities/external.exe") && rewritten.Contains("untouched=preserve ; value"), "Unrelated executable/options changed");
   Preserved(rfad, before, @"MO2\ModOrganizer.ini");
   // The backup holds the exact pre-relocation bytes from the snapshot.
   Check(File.ReadAllBytes(Path.Combine(rfad, ".rfad-launch", "ModOrganizer.original.ini")).SequenceEqual(before[@"MO2\ModOrganizer.ini"]), "Original config not backed up");
   int backups = Directory.GetFiles(Path.Combine(rfad, ".rfad-launch")).Length;
   RfadLaunch.PrepareAt(rfad);
   // A second prepare on an already relocated install must not add another backup file.
   Check(Directory.GetFiles(Path.Combine(rfad, ".rfad-launch")).Length == backups, "Idempotent preparation adds backups");
   // Refuse ambiguous/invalid executable binding or missing SKSE.
   Action<string> rejectConfig = change => {
    Write(stablePlan.ConfigPath, change); byte[] attempted = File.ReadAllBytes(stablePlan.ConfigPath);
    Reject(() => RfadLaunch.Plan(rfad), "Invalid RFAD configuration accepted");
    Check(File.ReadAllBytes(stablePlan.ConfigPath).SequenceEqual(attempted), "Invalid configuration changed");
   };
   rejectConfig(rewritten.Replace("selected_profile=", "missing_selection="));
   // Entry 1's binary now points outside the root, and the original loader path moves to an
   // unrelated key 99\notBinary.
   rejectConfig(rewritten.Replace("1\\binary=", "1\\binary=C:/wrong/skse64_loader.exe\r\n99\\notBinary="));
   // Entry 2 also binds the loader inside the root, so two entries claim it.
   rejectConfig(rewritten.Replace("2\\binary=C:/Utilities/external.exe", "2\\binary=" + rfad.Replace('\\', '/') + "/skse64_loader.exe"));
   // Two entries share the title the launch shortcut depends on.
   rejectConfig(rewritten.Replace("2\\title=External Tool", "2\\title=RFAD SKSE"));
   // A second selected_profile ahead of the real one makes the profile ambiguous.
   rejectConfig(rewritten.Replace("[General]", "[General]\r\nselected_profile=Wrong\r\n"));
   // The profile directory now points at another collection; the original value survives only
   // under an ignored key.
   rejectConfig(rewritten.Replace("profiles_directory=", "profiles_directory=C:/OtherCollection/profiles\r\nignored="));
   Write(stablePlan.ConfigPath, rewritten);
   // The loader is moved aside and restored right after, so later cases see a complete install.
   File.Move(Path.Combine(rfad, "skse64_loader.exe"), Path.Combine(rfad, "skse64_loader.saved"));
   Reject(() => RfadLaunch.Plan(rfad), "Missing SKSE accepted");
   File.Move(Path.Combine(rfad, "skse64_loader.saved"), Path.Combine(rfad, "skse64_loader.exe"));
   // Keep the planned package invariant until the locked write step, then model
   // another process changing the file before opening it: raw-digest compare
   // refuses and retains the concurrent user's bytes.
   Write(stablePlan.ConfigPath, Encoding.UTF8.GetString(before[@"MO2\ModOrganizer.ini"]));
   int calls = 0;
   // The hook counts its calls; on the second call it overwrites the ini, and PrepareAt must
   // refuse rather than replace that edit.
   Reject(() => RfadLaunch.PrepareAt(rfad, () => { if (++calls == 2) Write(stablePlan.ConfigPath, "external concurrent edit"); }), "Concurrent ini edit overwritten");
   Check(File.ReadAllText(stablePlan.ConfigPath) == "external concurrent edit", "Concurrent ini edit lost");
   Preserved(rfad, before, @"MO2\ModOrganizer.ini");
   // Original package style relative paths and no portable.txt: initial portable
   // creation mirrors setup; rewriting runs exactly once and is idempotent.
   string portable = Make(fixture, "RFAD portable");
   string package = "RFAD Graphics + gameplay mods";
   // Replaces each absolute path from the fixture with a relative one: gamePath becomes ..\\, the
   // loader becomes ../skse64_loader.exe, the working directory ..\\, and base_directory becomes
   // empty.
   string relativeIni = Fixture(portable, package, oldRoot).Replace("@ByteArray(" + oldRoot.Replace("\\", "\\\\") + ")", "@ByteArray(..\\\\)")
    .Replace(oldRoot.Replace('\\', '/') + "/skse64_loader.exe", "../skse64_loader.exe")
    .Replace("1\\workingDirectory=" + oldRoot.Replace('\\', '/'), "1\\workingDirectory=..\\\\")
    .Replace("base_directory=" + oldRoot.Replace('\\', '/') + "/MO2", "base_directory=");
   Write(Path.Combine(portable, "MO2", "ModOrganizer.ini"), relativeIni);
   File.Delete(Path.Combine(portable, "MO2", "portable.txt"));
   var portableBefore = Snapshot(portable);
   RfadLaunchPlan portablePlan = RfadLaunch.Plan(portable);
   // Relative paths need no rewriting, so the planned ini equals the current ini and only portable
   // mode is missing.
   Check(portablePlan.NeedsPortableMode && portablePlan.Before.SequenceEqual(portablePlan.After), "Relative package config was unnecessarily rewritten");
   RfadLaunch.PrepareAt(portable);
   // portable.txt is new, so Preserved below checks only the files that existed before.
   Check(File.Exists(Path.Combine(portable, "MO2", "portable.txt")) && !RfadLaunch.Plan(portable).NeedsRelocation, "Portable mode not initialized");
   Preserved(portable, portableBefore);
   // Reached only when every check above passed; any earlier throw goes to the catch and reports
   // FAIL instead.
   File.WriteAllText(output, "PASS: native identities refuse RFAD over VELRELIX and VELRELIX over RFAD before managed markers and registration; stale registry/legacy fallback remain safe; profile names/copied launcher or tool/single/empty/directory markers not decisive; both identities together refused in both directions; supported 215-character roots and native long paths checked for both collections; correct independent registration; mixed-state refusal; unknown DLL and all personal sentinels preserved; independent registry/legacy fallback; case+slash normalization; overlapping/nested/drive/UNC/system/traversal rejection; malformed/oversized/concurrent registry preservation; Unicode selected RFAD profile and exact configured SKSE shortcut; ini-only portable relocation, bounded backups and idempotence; personal saves, modlists, plugins, overwrite and external tools preserved; absent/duplicate/outside paths and stale edit refusal. Fixtures only; no game, MO2, download or owner installation was launched or changed.", Encoding.UTF8);
  } catch (Exception exception) { File.WriteAllText(output, "FAIL: " + exception, Encoding.UTF8); Environment.ExitCode = 1; }
 }
 // Uses a supplied package configuration file with its selected profile and
 // SKSE title, then exercises its ini-only relocation exactly once.
 public static void VerifyPackageConfiguration(string root, string iniFile) {
  // Builds a fresh fixture under a unique name and then replaces its ini with the supplied file,
  // so all other files stay the fixture's sentinels.
  root = Make(root, "verified-package-" + Guid.NewGuid().ToString("N"));
  Fixture(root, "RFAD Graphics + gameplay mods", @"D:\OldRFAD");
  File.Copy(iniFile, Path.Combine(root, "MO2", "ModOrganizer.ini"), true);
  // Removing portable.txt makes the plan require portable mode, which the check below expects.
  File.Delete(Path.Combine(root, "MO2", "portable.txt"));
  var before = Snapshot(root);
  RfadLaunchPlan plan = RfadLaunch.Plan(root);
  // The supplied ini must select this package profile and use the title SKSE; the other checks
  // compare bytes and prove a second plan needs no relocation.
  Check(plan.Profile == "RFAD Graphics + gameplay mods" && plan.Title == "SKSE" && plan.NeedsPortableMode, "Actual package route mismatch");
  Check(plan.Before.SequenceEqual(plan.After), "Actual package ini changed");
  RfadLaunch.PrepareAt(root);
  Preserved(root, before);
  Check(!RfadLaunch.Plan(root).NeedsRelocation, "Actual package setup not idempotent");
 }
}
