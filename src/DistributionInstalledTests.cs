using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Readiness of an installed collection on a self-made fixture: a healthy official profile with the
/// game executable counts as installed, an unfinished update or setup blocks launch until its marker
/// is gone, and a missing executable is not installed.
/// </summary>
internal static class DistributionInstalledTests
{
    private static void Check(bool ok, string message) { if (!ok) throw new Exception("Installed: " + message); }
    internal static void Run(string fixture, List<string> results)
    {
        string root = AutomaticProfilePolicyTests.Fixture(fixture, "installed-readiness");
        string organizer = DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true);
        File.WriteAllText(organizer, OrganizerLaunchConfig.Ensure(File.ReadAllText(organizer), root));
        File.WriteAllText(Path.Combine(root, "SkyrimSE.exe"), "fixture executable");
        Check(DistributionSetup.Installed(root), "healthy official fixture not installed");
        DistributionUpdate.EnsureReady(root);
        foreach (string marker in new[] { ".velrelix-update/pending.json", ".velrelix-update/setup-pending.json" })
        {
            string path = DistributionProtocol.SafePath(root, marker, true);
            FileTransaction.Write(path, FileTransaction.Bytes("\"interrupted\""));
            bool refused = false;
            try { DistributionUpdate.EnsureReady(root); } catch (IOException) { refused = true; }
            Check(refused, "launch allowed with " + marker);
            File.Delete(path);
        }
        DistributionUpdate.EnsureReady(root);
        File.Delete(Path.Combine(root, "SkyrimSE.exe"));
        Check(!DistributionSetup.Installed(root), "missing executable counted as installed");
        results.Add("PASS installed readiness: healthy fixture ready, pending update or setup marker blocks launch, missing executable not installed");
    }
}
