using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The first commit's own harnesses that run here on fixtures they make themselves.
public class HarnessTests {
  static string Fixture() { string d = Path.Combine(Path.GetTempPath(), "welbelio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
  static string Read(string d, string file) { return File.ReadAllText(Path.Combine(d, file)); }

  /// <summary>
  /// Each harness writes its results under the fixture, and the assertion reads them from there.
  /// </summary>
  [Fact] public void ReleaseContentIdentityAndNews() { string d = Fixture(); CollectionReleaseTests.Run(d); Assert.Contains("\"Status\":\"PASS\"", Read(d, "_CodexNotes/collection-release-test/results.json")); }
  [Fact] public void ManifestCache() { var r = new List<string>(); DistributionManifestCacheTests.Run(Fixture(), r); Assert.Contains(r, l => l.StartsWith("PASS manifest cache")); }
  [Fact] public void OfficialProfileChoices() { string d = Fixture(); OfficialProfileChoiceTests.Run(d); Assert.Contains("ALL PASS", Read(d, "official-profile-choice-results.txt")); }
  /// <summary>
  /// The result file may start with a BOM, so it is trimmed before the prefix check.
  /// </summary>
  [Fact] public void ProfileSelection() { string d = Fixture(); ProfileSelectionTests.Run(d); Assert.StartsWith("PASS", Read(d, "profile-selection-tests.txt").TrimStart('\uFEFF')); }
  [Fact] public void ProfileDeleteAndRestore() { ProfileArchiveTests.Run(Fixture()); }
  /// <summary>
  /// The integer harnesses are held to an exact return value.
  /// </summary>
  [Fact] public void ModOptionsPlannedCommittedRestored() { Assert.Equal(13, LockpickingPauseTests.Run(Fixture())); }
  [Fact] public void AdultContentSwitch() { string d = Fixture(); ContentModeTests.Run(d); Assert.StartsWith("PASS", Read(d, "_CodexNotes/content-mode-tests.txt")); }
  [Fact] public void SeparatorsAndPostSetupJournal() { Assert.Equal(26, IxleZo.Updater.InternalRevisionTests.Run(Fixture())); }
  [Fact] public void SeranaVoiceOption() { Assert.Equal(5, SeranaVoiceTests.Run(Fixture())); }
  [Fact] public void PeerIceGrants() { string d = Fixture(); PeerIceTests.Run(d); Assert.StartsWith("PASS", Read(d, "peer-ice-tests.txt")); }
  [Fact] public void PeerSessionsAndDiagnostics() { string d = Fixture(); PeerRuntimeTests.Run(d); Assert.Contains("ALL PASS", Read(d, "_CodexNotes/peer-runtime-tests.txt")); }
  [Fact] public void PeerServesOnlyPublicSources() { Assert.Equal(5, PeerDuplicateSourceTests.Run(Fixture())); }
  /// <summary>
  /// PendingRelayPolicy is private and static, so it is called by reflection. It passes when its
  /// text contains "ok = True".
  /// </summary>
  [Fact] public void PeerPendingRelayPolicy() { Assert.Contains("ok = True", typeof(PeerRelayTests).GetMethod("PendingRelayPolicy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null).ToString()); }
  /// <summary>
  /// Besides the exact count, every reported line must start with PASS.
  /// </summary>
  [Fact] public void RfadStartupPrerequisites() { var r = new List<string>(); Assert.Equal(64, RfadStartupRegressionTests.Run(Fixture(), r)); Assert.All(r, l => Assert.StartsWith("PASS", l)); }
}
