/*
 * Self-test for graphics settings changes that runs against a scratch copy of the game root and
 * writes PASS or FAIL to a text file under that root. Run builds a store in a fresh GUID-named
 * folder and first checks FullGrass row selection and the rejection of a missing package. It then
 * seeds targets, style archives, assets, runtime files and a plugin list copied from the real
 * root. After that it drives EnbStyles.Plan and EnbStyles.Commit through texture, depth-of-field,
 * style and quality cases, comparing GraphicsBackups.Capture snapshots. The steps share on-disk
 * state, so each one starts from the files the previous commit left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal static class GraphicsRevisionTests {
  /// <summary>
  /// Every assertion ends up here, and the thrown message becomes the FAIL text that Run writes.
  /// </summary>
  static void Check(bool value, string why) { if (!value) throw new Exception(why); }
  static void Put(SettingsStore s, string path, byte[] data) { FileTransaction.Write(s.At(path), data); }
  static void Text(SettingsStore s, string path, string text) { Put(s, path, FileTransaction.Bytes(text)); }
  /// <summary>
  /// Passes only when the action throws IOException or InvalidDataException. Returning normally
  /// fails with the given reason, and any other exception escapes and fails the whole run.
  /// </summary>
  static void Reject(Action action, string why)
  {
    bool rejected = false;
    try { action(); }
    catch (IOException) { rejected = true; }
    catch (InvalidDataException) { rejected = true; }
    Check(rejected, why);
  }
  /// <summary>
  /// Snapshot equality over the union of both key sets. A path missing from one side is passed to
  /// FileTransaction.Equal as null.
  /// </summary>
  static bool Same(Dictionary<string,byte[]> a, Dictionary<string,byte[]> b)
  {
    return b.Keys.Union(a.Keys).All(k => FileTransaction.Equal(a.ContainsKey(k) ? a[k] : null, b.ContainsKey(k) ? b[k] : null));
  }

  /// <summary>
  /// Reads a whole archive entry into memory so it can be compared byte for byte with package
  /// content.
  /// </summary>
  static byte[] ZipBytes(ZipArchiveEntry entry)
  {
    using (Stream input = entry.Open())
    using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
  }

  /// <summary>
  /// Runs before any assets are seeded, so the store has no FullGrass package; the selection checks
  /// repeat for CRLF and LF line endings.
  /// </summary>
  static void FullGrassWithoutAssets(SettingsStore parent)
  {
    foreach (string newline in new[] { "\r\n", "\n" }) {
      string original = "# hero mods" + newline + "+UnrelatedFirst" + newline + "+DynDOLOD_NoDrass" + newline + "-UnrelatedLast" + newline;
      string enabled = FullGrass.Select(original, true);
      // Enabling must insert exactly one row right before the first row after the comment, using
      // the same newline, and leave all other rows and the comment unchanged.
      Check(enabled == original.Replace("+UnrelatedFirst", "+IxleZo - FullGrass" + newline + "+UnrelatedFirst"), "FullGrass changed unrelated order or comments");
      Check(FullGrass.Select(enabled, true) == enabled, "FullGrass enable is not idempotent");
      Check(FullGrass.Select(original, false) == original, "Disabling absent FullGrass added a row");
      string disabled = FullGrass.Select(enabled, false);
      Check(!FullGrass.Enabled(disabled) && FullGrass.Select(disabled, false) == disabled, "FullGrass disable is not idempotent");
      // Restoring against an original that had no FullGrass row must give back the original text
      // exactly.
      Check(FullGrass.RestoreSelection(disabled, original) == original, "FullGrass restore did not preserve an absent original row");
      // A disabled FullGrass row at the end must be moved to the required position, giving the
      // same text as a fresh enable.
      string activeBefore = original + "-IxleZo - FullGrass" + newline;
      Check(FullGrass.Select(activeBefore, true) == enabled, "FullGrass enable did not restore required priority");
      Reject(() => FullGrass.Select(enabled + "-IxleZo - FullGrass" + newline, true), "Duplicate FullGrass rows accepted");
    }

    // Separate store in a subfolder with no FullGrass package; it shows that a failing commit
    // changes nothing.
    SettingsStore stale = new SettingsStore(Path.Combine(parent.Root, "missing-fullgrass"), null);
    string staleBase = "# minimal valid base\r\n+DynDOLOD_NoDrass\r\n";
    Text(stale, stale.Targets[0], staleBase);
    Text(stale, "_CodexNotes/launcher-profile.txt", stale.ProfileName);
    byte[] staleSettings = File.ReadAllBytes(stale.At(stale.Targets[0]));
    byte[] staleProfile = File.ReadAllBytes(stale.At("_CodexNotes/launcher-profile.txt"));
    // Set only when Commit throws an IOException whose message holds the expected text, so a
    // failure for any other reason still fails the check.
    bool rejectedMissing = false;
    try {
      EnbStyles.Commit(stale, new[] { new FileChange(stale.Targets[0], staleSettings, FileTransaction.Bytes(FullGrass.Select(staleBase, true))) }, () => {});
    } catch (IOException error) { rejectedMissing = error.Message.Contains("Нет подготовленного комплекта FullGrass"); }
    Check(rejectedMissing, "Missing FullGrass manifest was not rejected for the expected reason");
    // Settings file and profile pointer are compared byte for byte with their contents from before
    // the commit.
    Check(FileTransaction.Equal(File.ReadAllBytes(stale.At(stale.Targets[0])), staleSettings) && FileTransaction.Equal(File.ReadAllBytes(stale.At("_CodexNotes/launcher-profile.txt")), staleProfile), "Missing FullGrass package changed settings or selected hero");
    Check(GraphicsBackups.Automatic(stale).Length == 0 && !File.Exists(stale.At(GraphicsBackups.Baseline(stale))), "Missing FullGrass package created a restore point");
  }

  public static void Run(string root)
  {
    string output = Path.Combine(root, "_CodexNotes/graphics-revision-tests.txt");
    try {
      SettingsStore source = new SettingsStore(root, null);
      // Unique folder name keeps runs apart; the real root is only read from.
      SettingsStore s = new SettingsStore(Path.Combine(root, "_CodexNotes/revision-" + Guid.NewGuid().ToString("N")), null);
      FullGrassWithoutAssets(s);
      foreach (string target in s.Targets) Put(s, target, File.ReadAllBytes(source.At(target)));
      foreach (EnbStyle style in EnbStyles.All) Put(s, style.Archive, File.ReadAllBytes(source.At(style.Archive)));
      foreach (KeyValuePair<string,byte[]> asset in EnbStyles.Package(s.Root, EnbStyles.All[0])) if (EnbStyles.Asset(asset.Key)) Put(s, asset.Key, asset.Value);
      foreach (string runtime in new[] { "d3d11.dll", "enbseries/KiLoaderSatelliteENB.dllplugin", "enbseries/enbfxcompiler.ini" }) Text(s, runtime, "runtime fixture");
      Text(s, "MO2/profiles/" + s.ProfileName + "/plugins.txt", "*Skyrim.esm\r\n*NAT-ENB.esp\r\n");
      Text(s, "_CodexNotes/launcher-profile.txt", s.ProfileName);
      // Keeps the target 0 text and writes it back with FullGrass disabled, so the initial
      // snapshot starts from a disabled state.
      string originalFullGrass = s.Read(0);
      Text(s, s.Targets[0], FullGrass.Select(originalFullGrass, false));
      // Baseline for proving that undoing the first commit restores every captured file exactly.
      var initial = GraphicsBackups.Capture(s);
      // Commit returns the backup reference that RestorePlan takes. In this call quality is 2,
      // texture choice 2 and DOF choice 0.
      string migrationBackup = EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 2, true, 2, 1, 0, null, false, 0, null, null), () => {});
      Check(GraphicsOptions.Read(s).TextureChoice == 2 && s.DetectPreset() == 2, "Explicit matching texture lost after apply");
      Check(GraphicsOptions.Read(s).DepthOfFieldChoice == 0 && !GraphicsOptions.ActualDepthOfField(s), "DOF not persisted");
      var exact = GraphicsBackups.Capture(s);
      EnbStyles.Commit(s, GraphicsBackups.RestorePlan(s, migrationBackup), () => {});
      // Undo must also remove the options file that the first commit created.
      Check(!File.Exists(s.At("IxleZo/graphics-options.json")) && Same(initial, GraphicsBackups.Capture(s)), "Initial migration cannot undo exactly");
      EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 2, true, 2, 1, 0, null, false, 0, null, null), () => {});
      Check(Same(exact, GraphicsBackups.Capture(s)), "Reapply after undo differs");

      // Texture choice stays 2 while quality drops to 1, so fixed textures must not follow the
      // lower preset.
      EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 1, true, GraphicsOptions.Read(s).TextureChoice, 1, 0, null, false, 0, null, null), () => {});
      Check(s.DetectTexture() == 2, "Fixed textures followed lower preset");
      // Texture choice -1 records a follow intent; at quality 3 the detected texture must still be
      // 2.
      EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 3, true, -1, 1, 0, null, false, 0, null, null), () => {});
      Check(s.DetectTexture() == 2 && GraphicsOptions.Read(s).TextureChoice == -1, "Ultra implicitly enabled original textures or lost follow intent");
      EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 3, true, 3, 1, 0, null, false, 0, null, null), () => {});
      Check(s.DetectTexture() == 3 && GraphicsOptions.Read(s).TextureChoice == 3, "Explicit original textures unavailable");

      // Counts the style and quality pairs checked: 5 styles times 4 qualities gives 20 in the
      // report.
      int pairs = 0;
      foreach (EnbStyle style in EnbStyles.All) {
        var files = EnbStyles.Package(s.Root, style);
        using (ZipArchive archive = ZipFile.OpenRead(s.At(style.Archive))) {
          for (int i = 0; i < EnbStyles.RetiredAssets.Length; i++) {
            string retired = EnbStyles.RetiredAssets[i], canonical = EnbStyles.CanonicalAssets[i];
            // Canonical entry first, retired alias as fallback, so a style that ships only the
            // alias is still checked for normalisation to the canonical name.
            ZipArchiveEntry entry = archive.GetEntry(canonical) ?? archive.GetEntry(retired);
            Check(!files.ContainsKey(retired), "Retired alias remains in package");
            if (entry != null) Check(files.ContainsKey(canonical) && FileTransaction.Equal(files[canonical], ZipBytes(entry)), "Normalization lost selected style configuration: " + style.Id + " / " + canonical);
          }
        }
      }
      // These plans are never committed; each check reads planned bytes laid over the current disk
      // contents.
      for (int style = 0; style < 5; style++) {
        for (int quality = 0; quality < 4; quality++) {
          var changes = EnbStyles.Plan(s, style, "2560x1440", "120", quality, true, 1, 1, 0, null, false, -1, null, null);
          var result = changes.ToDictionary(c => c.Path, c => c.After, StringComparer.OrdinalIgnoreCase);
          // For a target index, returns the plan's new bytes if the plan changes that file,
          // otherwise the file on disk.
          Func<int,string> read = file => FileTransaction.Decode(result.ContainsKey(s.Targets[file]) ? result[s.Targets[file]] : File.ReadAllBytes(s.At(s.Targets[file])));
          // Every quality-owned setting must hold its value for this quality level, whatever the
          // style.
          foreach (Setting setting in SettingsStore.Quality) Check(SettingsStore.SameValue(SettingsStore.SectionGet(read(setting.File), setting.Section, setting.Key), setting.Values[quality]), "Style overrides owned setting " + style + " " + quality + " " + setting.Key);
          // With DOF choice -1, target 4 must match EnableDepthOfField from the style package's
          // own enbseries.ini.
          bool authorDof = SettingsStore.SameValue(SettingsStore.SectionGet(EnbStyles.Ini(EnbStyles.Package(s.Root, EnbStyles.All[style])["enbseries.ini"]), "EFFECT", "EnableDepthOfField"), "true");
          Check(SettingsStore.SameValue(SettingsStore.SectionGet(read(4), "EFFECT", "EnableDepthOfField"), authorDof ? "true" : "false"), "Author DOF not followed");
          pairs++;
        }
      }
      // Plants retired alias files so the next commit must remove them and leave the canonical
      // weather config untouched.
      foreach (string stale in EnbStyles.RetiredAssets) Text(s, stale, "duplicate fixture");
      string modified = "enbseries/KreatE/Kauz ENB/Weathers/FXMagicStormRain.ini";
      byte[] modifiedBefore = FileTransaction.Read(s.At(modified));
      EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 2, true, 1, 1, 0, null, false, 0, null, null), () => {});
      Check(EnbStyles.RetiredAssets.All(p => !File.Exists(s.At(p))) && FileTransaction.Equal(FileTransaction.Read(s.At(modified)), modifiedBefore), "Duplicate cleanup modified canonical config");

      // Style 4 with DOF 0 must stay off; the same style with -1 takes the author value (on);
      // switching to style 3 with -1 takes that style's value (off).
      EnbStyles.Commit(s, EnbStyles.Plan(s, 4, "2560x1440", "120", 0, true, 1, 1, 0, null, false, 0, null, null), () => {});
      Check(!GraphicsOptions.ActualDepthOfField(s), "Dark style restored explicitly disabled DOF");
      EnbStyles.Commit(s, EnbStyles.Plan(s, 4, "2560x1440", "120", 0, true, 1, 1, 0, null, false, -1, null, null), () => {});
      Check(GraphicsOptions.ActualDepthOfField(s), "Author DOF not restored for same style");
      EnbStyles.Commit(s, EnbStyles.Plan(s, 3, "2560x1440", "120", 2, true, 1, 1, 0, null, false, -1, null, null), () => {});
      Check(!GraphicsOptions.ActualDepthOfField(s), "Author DOF not updated on style change");
      var darkPackage = EnbStyles.Package(s.Root, EnbStyles.All[3]);
      foreach (string canonicalName in EnbStyles.CanonicalAssets) Check(darkPackage.ContainsKey(canonicalName) && FileTransaction.Equal(FileTransaction.Read(s.At(canonicalName)), darkPackage[canonicalName]), "Natural active configuration lost during real style switch");
      // Puts each canonical file's bytes under its retired name and writes null data for the
      // canonical path, so the same-style commit must rebuild it from the alias state.
      for (int i = 0; i < EnbStyles.RetiredAssets.Length; i++) {
        Put(s, EnbStyles.RetiredAssets[i], darkPackage[EnbStyles.CanonicalAssets[i]]);
        Put(s, EnbStyles.CanonicalAssets[i], null);
      }
      EnbStyles.Commit(s, EnbStyles.Plan(s, 3, "2560x1440", "120", 2, true, 1, 1, 0, null, false, -1, null, null), () => {});
      foreach (string canonicalName in EnbStyles.CanonicalAssets) Check(FileTransaction.Equal(FileTransaction.Read(s.At(canonicalName)), darkPackage[canonicalName]), "Same-style alias-only repair lost configuration");

      // Keeps the valid options and swaps in "{}"; Plan must reject it, and the saved bytes are
      // then put back for the later tests.
      byte[] corrupt = File.ReadAllBytes(s.At("IxleZo/graphics-options.json"));
      Text(s, "IxleZo/graphics-options.json", "{}");
      Reject(() => EnbStyles.Plan(s, 3, "2560x1440", "120", 2, true, 1, 1, 0, null, null, null, null, null), "Corrupt options overwritten by API");
      Put(s, "IxleZo/graphics-options.json", corrupt);
      GraphicsProfileIsolationTests.Exercise(Path.Combine(s.Root, "profile-isolation"));

      File.WriteAllText(output, "PASS: revision3 texture/DOF migration; fixed/follow/original choices; exact migration undo/reapply; " + pairs + " ENB/quality policies; author/explicit DOF across and within styles; duplicate cleanup; corrupt-state rejection; FullGrass pure selection/idempotence/order and missing-manifest rejection without settings/pointer/restore-point changes; independent profile ENB snapshots; first-use inheritance and copies; locked-file rollback; shared-state concurrency guard; unrelated profile INIs/mods/plugins/saves preserved. No game/FPS or positive bulk FullGrass asset validation test.");
    } catch (Exception error) { File.WriteAllText(output, "FAIL: " + error); Environment.ExitCode = 1; }
  }
}
