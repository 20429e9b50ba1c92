/*
 * Self-tests the launch setup code against the real files under the root and against a disposable
 * fixture copy. It writes PASS, or the exception text, to a report and sets a nonzero exit code on
 * failure. The steps are: identify both runtime variants, check that loose and zipped installers
 * match, test .NET version selection, then switch, restore and undo in the fixture. A series of
 * refusals follows, then isolated installer preparation, and finally a check that the live
 * executable bytes never changed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal static class SetupTests
{
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Only these three exception types count as a refusal. Any other exception reaches the outer
    /// catch and fails the run, and completing without an exception fails the Check.
    /// </summary>
    static void Refuses(Action action, string message)
    {
        bool refused = false;
        try { action(); }
        catch (InvalidDataException) { refused = true; }
        catch (IOException) { refused = true; }
        catch (UnauthorizedAccessException) { refused = true; }
        Check(refused, message);
    }

    public static void Run(string root)
    {
        string report = FileTransaction.Within(root, "_CodexNotes/setup-tests.txt");
        try
        {
            // Captured first so the last check can prove the live runtime was never written.
            byte[] expectedRuntime = File.ReadAllBytes(Path.Combine(root, "SkyrimSE.exe"));
            byte[][] variants = Enumerable.Range(0, 2).Select(i => LaunchSetup.ReadVariant(root, i)).ToArray();
            Check(LaunchSetup.Identify(variants[0]) == 0 && LaunchSetup.Identify(variants[1]) == 1, "Variant identity mismatch");

            for (int i = 0; i < 4; i++)
            {
                byte[] extracted = LaunchSetup.InstallerBytes(root, i);
                var c = LaunchSetup.Components[i];
                // Each of the four installers must match, byte for byte, its entry under
                // "SOFTWARE/" in SOFTWARE.zip.
                Check(FileTransaction.Equal(extracted, LaunchSetup.ReadEntry(Path.Combine(root, "SOFTWARE.zip"), "SOFTWARE/" + c.File, c, false)), "Loose/archived installer differ");
                Check(!String.IsNullOrWhiteSpace(LaunchSetup.ComponentStatus(i)), "Empty component status");
            }
            // 9.0.2 is another major version and 6.0.30-preview is a prerelease, so 6.0.29 must
            // win over 6.0.11.
            Check(LaunchSetup.LatestDesktop6(new[] { "9.0.2", "6.0.11", "6.0.29", "6.0.30-preview" }) == new Version(6, 0, 29), "Wrong .NET 6 detection");
            Check(LaunchSetup.LatestDesktop6(new[] { "9.0.2" }) == null, "New major incorrectly satisfies .NET 6");

            // A fresh GUID-named folder keeps each run apart; only copies inside it are switched.
            string fixture = FileTransaction.Within(root, "_CodexNotes/setup-test-fixtures/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixture);
            foreach (var v in LaunchSetup.Variants) File.Copy(Path.Combine(root, v.File), Path.Combine(fixture, v.File));
            string binary = Path.Combine(fixture, "SkyrimSE.exe");
            File.WriteAllBytes(binary, variants[0]);
            int guards = 0;
            // Counts guard calls so the switch can be required to check the guard more than once.
            Action healthy = delegate { guards++; };

            // The third argument is the snapshot of the bytes expected on disk, here variant 0.
            // The result is the backup path recorded in the pointer file.
            string backup = LaunchSetup.Apply(fixture, 1, variants[0], healthy);
            Check(guards >= 2 && LaunchSetup.Identify(File.ReadAllBytes(binary)) == 1, "Switch/guard failed");
            Check(FileTransaction.Equal(LaunchSetup.ReadBackup(fixture), variants[0]), "Original binary not preserved");
            // Applying the variant that is already installed must return an empty string and leave
            // the backup pointer unchanged.
            Check(LaunchSetup.Apply(fixture, 1, variants[1], null) == "" && File.ReadAllText(Path.Combine(fixture, "_CodexNotes/launch-last-backup.txt")) == backup, "No-op destroyed backup");
            LaunchSetup.Restore(fixture, variants[1], null);
            Check(LaunchSetup.Identify(File.ReadAllBytes(binary)) == 0, "Restore failed");
            // Restoring again, with a snapshot of the current bytes, must bring variant 1 back.
            LaunchSetup.Restore(fixture, variants[0], null);
            Check(LaunchSetup.Identify(File.ReadAllBytes(binary)) == 1, "Undo restore failed");

            // The binary now holds variant 1, so a variant 0 snapshot is stale.
            Refuses(delegate { LaunchSetup.Apply(fixture, 1, variants[0], null); }, "Stale snapshot accepted");
            Refuses(delegate { LaunchSetup.Apply(fixture, 0, new byte[1], null); }, "Unrecognized runtime accepted");
            Refuses(delegate { LaunchSetup.Apply(fixture, 0, variants[1], delegate { throw new IOException("Game is running"); }); }, "Busy guard ignored");
            // Holding the file open with read-only sharing blocks writers, so the Apply inside
            // must fail.
            using (var locked = new FileStream(binary, FileMode.Open, FileAccess.Read, FileShare.Read))
                Refuses(delegate { LaunchSetup.Apply(fixture, 0, variants[1], null); }, "Locked binary overwritten");
            // None of the refused calls may have changed the binary, which must still be variant
            // 1.
            Check(LaunchSetup.Identify(File.ReadAllBytes(binary)) == 1, "Refused operation modified binary");

            // A single bit flipped at offset 500 must fail verification.
            byte[] damaged = (byte[])variants[0].Clone(); damaged[500] ^= 1;
            Refuses(delegate { LaunchSetup.Verify(damaged, LaunchSetup.Variants[0]); }, "Corruption accepted");
            // The "launch" category must refuse a path outside the files it manages.
            Refuses(delegate { FileTransaction.Commit(fixture, new[] { new FileChange("Data/unsafe", new byte[1], new byte[2]) }, "launch", null, null); }, "Launch wrote unrelated file");
            string badZip = Path.Combine(fixture, "bad.zip");
            // An entry named "../SkyrimSE.exe" must not be accepted as "SkyrimSE.exe".
            using (var z = ZipFile.Open(badZip, ZipArchiveMode.Create)) using (var s=z.CreateEntry("../SkyrimSE.exe").Open()) s.Write(variants[0], 0, variants[0].Length);
            Refuses(delegate { LaunchSetup.ReadEntry(badZip, "SkyrimSE.exe", LaunchSetup.Variants[0], true); }, "Unexpected ZIP path accepted");
            // A pointer file that climbs out of the backup folder must be refused when read.
            File.WriteAllText(Path.Combine(fixture, "_CodexNotes/launch-last-backup.txt"), "_CodexNotes/launch-backups/../../../escape");
            Refuses(delegate { LaunchSetup.ReadBackup(fixture); }, "Backup traversal accepted");

            Directory.CreateDirectory(Path.Combine(fixture, "SOFTWARE"));
            var installer = LaunchSetup.Components[3]; File.WriteAllBytes(Path.Combine(fixture, "SOFTWARE", installer.File), LaunchSetup.InstallerBytes(root, 3));
            string prepared = LaunchSetup.PrepareInstaller(fixture, 3);
            // The prepared copy must keep the installer hash and sit under an "Installers" path;
            // it is never run.
            Check(LaunchSetup.Digest(File.ReadAllBytes(prepared)) == installer.Hash && prepared.Contains("Installers"), "Installer not prepared in isolated directory");
            Check(FileTransaction.Equal(expectedRuntime, File.ReadAllBytes(Path.Combine(root, "SkyrimSE.exe"))), "Live runtime changed");
            File.WriteAllText(report, "PASS: both real ZIP binaries verified; all four signed-source installer hashes and SOFTWARE.zip parity; .NET major-version isolation; switch/restore/undo/no-op; stale snapshot, unknown runtime, busy guard, locked file, corrupt payload, unrelated target and traversal rejection; isolated installer preparation. Live game untouched; no installers executed.");
        }
        catch (Exception ex) { File.WriteAllText(report, "FAIL: " + ex); Environment.ExitCode = 1; }
    }
}
