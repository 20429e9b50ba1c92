using System;
using System.IO;
using System.Linq;

/// <summary>
/// The sequence the installer runs: profile check, payload journal, setup marker, configuration,
/// verification, scan index. Any failure after the payload restores the setup journal and rolls back
/// the journal of this attempt only.
/// </summary>
internal static class DistributionInstallation {
  public static string ApplyAndConfigure(DistributionPlan plan, Action guard, Action<DistributionProgress> report, Action configure, Action verify, Action<DistributionFile> repairStaged = null) {
    // The captured profile is checked before any write.
    if (plan.ProfileChecked) VerifyProfile(plan);
    string root = plan.Root;
    string rollback = DistributionUpdate.Apply(plan, guard, null, report, repairStaged);
    // Without a new payload journal, setup.json belongs to the previous attempt; a completed one is
    // final and is not restored on behalf of this attempt.
    bool ownSetup = rollback != "" || !DistributionSetupJournal.IsComplete(root);
    string marker = DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true);
    try {
      FileTransaction.Write(marker, FileTransaction.Bytes(DistributionProtocol.Json.Serialize(rollback)));
      foreach (LegacyStandardProfilePlan captured in new[] { plan.StandardProfile, plan.ProfileSnapshot }) if (captured != null) captured.AcceptInstalled(plan);
      if (configure != null) configure();
      else if (plan.NewGame) DistributionMigration.CompleteNewGame(root, plan.ProfileSnapshot);
      else if (!plan.ProfileChecked) DistributionMigration.Complete(root);
      else if (plan.StandardProfile != null) {
        LegacyStandardProfile.Create(root, plan.StandardProfile);
        DistributionMigration.CompleteWithStandard(root, plan.StandardProfile, plan.ProfileSnapshot);
      } else DistributionMigration.CompleteWithStandard(root, null, plan.ProfileSnapshot);
      if (verify != null) verify();
      else DistributionSetup.VerifyInstalled(root);
      File.Delete(marker);
    } catch (Exception error) {
      try {
        if (ownSetup) DistributionSetupJournal.Restore(root);
        if (rollback != "") DistributionUpdate.Rollback(root, guard);
        foreach (LegacyStandardProfilePlan captured in new[] { plan.StandardProfile, plan.ProfileSnapshot }) if (captured != null) captured.InstalledSources.Clear();
        File.Delete(marker);
      } catch (Exception recovery) { throw new IOException(error.Message + "\nНе удалось завершить восстановление: " + recovery.Message, error); }
      throw;
    }
    // Commit keeps only files still matching their verified stamps and ignores a failed save.
    if (plan.ScanIndex != null) plan.ScanIndex.Commit();
    return rollback;
  }

  /// <summary>
  /// Records the selected profile and its source files. A selection that names no usable profile is
  /// a new game; another profile is never adopted in its place.
  /// </summary>
  internal static void CaptureProfile(DistributionPlan plan) {
    string root = plan.Root, source = LegacyStandardProfile.SourceProfile(root);
    LegacyStandardProfilePlan snapshot = LegacyStandardProfile.Capture(root, source);
    OfficialProfileUpdate.Capture(root, snapshot);
    plan.NewGame = source.Length == 0;
    // A signed seed that writes one of the source files makes the standard profile explicit.
    bool seeds = !plan.NewGame && plan.Changes.Any(c => c.File.Policy == "seed" && (snapshot.Sources.ContainsKey(c.File.Path) || c.File.Path.StartsWith("MO2/profiles/" + source + "/", StringComparison.OrdinalIgnoreCase)));
    plan.StandardProfile = plan.NewGame ? null : LegacyStandardProfile.Preview(root, source, plan.ForceStandardProfile || seeds);
    plan.ManagedProfileSetup = !plan.NewGame && plan.StandardProfile == null && !ProfilePolicy.IsManagedConfiguration(root, source);
    plan.ProfileSnapshot = snapshot;
    plan.ProfileAtCheck = source;
    plan.ProfileChecked = true;
  }

  // Throws IOException when the selection or a captured source file changed since CaptureProfile.
  internal static void VerifyProfile(DistributionPlan plan) {
    if (plan.ProfileSnapshot != null) plan.ProfileSnapshot.Verify(plan.Root, false);
    if (plan.StandardProfile != null) plan.StandardProfile.Verify(plan.Root, false);
  }
}
