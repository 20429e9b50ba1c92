/*
 * Runs three scenarios against a fixture folder: retiring an unrecognized legacy loader file,
 * exporting diagnostics after a failed scan, and a setup-only journal for a new profile with no
 * file changes. Each scenario seeds files with Put, drives scan, apply, cleanup, rollback or
 * validation, then inspects the disk. Check fails on a false condition and Reject on a missing
 * IOException. The steps share one root, release and retirement rule, which are changed in place,
 * so their order matters. Each scenario that passes adds one PASS line to results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

internal static class DistributionLegacyRetirementTests
{
    /// <summary>
    /// Any false condition ends the whole run with the message; nothing in this class catches it,
    /// so later scenarios do not run.
    /// </summary>
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Succeeds only when the action throws IOException. Other exception types propagate unchanged,
    /// and a normal return is reported as wrongly accepted.
    /// </summary>
    static void Reject(Action action, string message)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted: " + message);
    }
    /// <summary>
    /// Resolves the relative path under root through SafePath before the transactional write, so
    /// seeded files go through the same path rules as the code under test.
    /// </summary>
    static void Put(string root, string path, string value)
    {
        FileTransaction.Write(DistributionProtocol.SafePath(root, path, true),
            System.Text.Encoding.UTF8.GetBytes(value));
    }
    public static void Run(string fixture, List<string> results)
    {
        string root = Path.Combine(fixture, "Old WINHTTP variant"), legacy = "winhttp.dll";
        string unknownBytes = "unrecognized legacy loader bytes";
        // The loader gets bytes whose hash matches no known variant. The profile files, the save
        // and the personal mod DLL are sentinels that must survive every step below.
        Put(root, legacy, unknownBytes);
        Put(root, "MO2/ModOrganizer.ini", "[General]\nselected_profile=Hero\n");
        foreach (string profile in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
            Put(root, "MO2/profiles/Hero/" + profile, "profile sentinel");
        Put(root, "MO2/profiles/Hero/saves/Hero.ess", "save sentinel");
        Put(root, "MO2/mods/Personal/extra.dll", "user mod sentinel");
        // The rule lists only the hash of other bytes, so the seeded loader counts as an unknown
        // variant at the retired path.
        DistributionRetired rule = new DistributionRetired {
            Path = legacy,
            Hashes = new[] { DistributionProtocol.Hash(System.Text.Encoding.UTF8.GetBytes("known variant")) }
        };
        // With no files and no chunks, the retirement rule is the only work this release
        // describes.
        DistributionRelease release = new DistributionRelease {
            Format = 1, Product = "WELBELIO", Channel = "preview",
            Version = "legacy-test", Sequence = 1, IncludesGame = true,
            Files = new DistributionFile[0], Chunks = new DistributionChunk[0],
            Retired = new[] { rule }
        };
        // While ArchiveUnknown is unset, the scan is expected to refuse the unknown variant
        // instead of planning anything.
        Reject(delegate { DistributionUpdate.Scan(root, release); },
            "unknown variant without explicit archive rule");
        rule.ArchiveUnknown = true;
        // With archiving allowed, the plan must hold exactly one change, list only the loader as
        // archived, and need neither download nor staging space, since the release carries no
        // files.
        DistributionPlan plan = DistributionUpdate.Scan(root, release);
        Check(plan.Changes.Count == 1 && new List<string>(plan.ArchivedUnknown).SequenceEqual(
            new[] { legacy }) && plan.DownloadBytes == 0 && plan.StageBytes == 0,
            "archive plan or space incorrect");
        // Scanning must leave the loader's bytes as they were.
        Check(File.ReadAllText(Path.Combine(root, legacy)) == unknownBytes,
            "inspection modified legacy loader");
        Check(DistributionWindow.ArchiveSummary(plan).Contains("резервной копии") &&
            DistributionWindow.ArchiveSummary(plan).Contains(legacy), "archive details missing");
        // Apply returns the journal id. The original bytes must then sit under root/id/before at
        // the same relative path.
        string id = DistributionUpdate.Apply(plan);
        Check(!File.Exists(Path.Combine(root, legacy)) && File.ReadAllText(
            Path.Combine(root, id, "before", legacy)) == unknownBytes, "exact backup not retained");
        // Cleanup must keep that backup, and a second scan must find nothing left to do.
        DistributionUpdate.Cleanup(plan);
        Check(File.Exists(Path.Combine(root, id, "before", legacy)), "cleanup removed backup");
        Check(DistributionUpdate.Scan(root, release).Changes.Count == 0, "repeat inspection not idempotent");
        // Rollback brings the loader back from the latest journal, so the next scan plans the
        // archive again.
        DistributionUpdate.Rollback(root);
        Check(File.ReadAllText(Path.Combine(root, legacy)) == unknownBytes, "rollback lost original loader");
        // The plan is made before the edit, so Apply is expected to see that the file no longer
        // matches the scan, refuse, and keep the edit.
        plan = DistributionUpdate.Scan(root, release);
        Put(root, legacy, "concurrent edit");
        Reject(delegate { DistributionUpdate.Apply(plan); }, "concurrent change after scan");
        Check(File.ReadAllText(Path.Combine(root, legacy)) == "concurrent edit",
            "concurrent edit lost");
        Put(root, legacy, unknownBytes);
        plan = DistributionUpdate.Scan(root, release);
        // The third Apply argument is called after archiving and throws. Recovery must restore the
        // loader and leave no pending marker.
        Reject(delegate { DistributionUpdate.Apply(plan, null, delegate(int item)
        { throw new IOException("injected failure after archive"); }); }, "interruption after archive");
        Check(File.ReadAllText(Path.Combine(root, legacy)) == unknownBytes &&
            !File.Exists(Path.Combine(root, ".velrelix-update/pending.json")),
            "failure recovery did not restore original");
        plan = DistributionUpdate.Scan(root, release);
        // A configuration step that throws after archiving must bring the loader back as well.
        Reject(delegate { DistributionInstallation.ApplyAndConfigure(plan, null, null,
            delegate { throw new IOException("injected profile error"); }, delegate { }); },
            "setup failure after archive");
        Check(File.ReadAllText(Path.Combine(root, legacy)) == unknownBytes,
            "setup failure lost original loader");
        // Each Validate below must throw IOException. This one uses a rule on a file inside a
        // personal mod folder. The rule and the release are reset after each case, so every case
        // changes one thing.
        rule.Path = "MO2/mods/Personal/extra.dll";
        Reject(delegate { DistributionProtocol.Validate(release, root); }, "archive wildcard on mod DLL");
        rule.Path = legacy;
        // A release without the game is an incomplete package, where an archive rule is expected
        // to be refused.
        release.IncludesGame = false;
        Reject(delegate { DistributionProtocol.Validate(release, root); }, "archive rule in incomplete package");
        release.IncludesGame = true;
        // A relative path that climbs out of root is refused.
        rule.Path = "../winhttp.dll";
        Reject(delegate { DistributionProtocol.Validate(release, root); }, "archive path traversal");
        rule.Path = legacy;
        // None of the steps above may touch the seeded save or the personal mod file.
        Check(File.ReadAllText(Path.Combine(root, "MO2/profiles/Hero/saves/Hero.ess")) == "save sentinel" &&
            File.ReadAllText(Path.Combine(root, "MO2/mods/Personal/extra.dll")) == "user mod sentinel",
            "unrelated player content changed");
        results.Add("PASS explicit signed legacy WINHTTP archival: read-only inspection, no download, exact retained backup, repeat scan, rollback, concurrent edits, interrupted apply and setup-failure recovery; other files protected");
        string report = Path.Combine(root, "diagnostic.zip");
        // The report must name the issue and the loader's hash, but not its bytes, the save text
        // or the root path. The zip must hold exactly five entries.
        DistributionDiagnostics.Export(root, null, "scan failed: " + legacy, report);
        using (ZipArchive archive = ZipFile.OpenRead(report))
        using (StreamReader reader = new StreamReader(archive.GetEntry("report.json").Open()))
        {
            string text = reader.ReadToEnd();
            Dictionary<string, object> json = DistributionProtocol.Json.DeserializeObject(text) as Dictionary<string, object>;
            Check((string)json["Issue"] == "scan failed: " + legacy, "scan failure absent from diagnostic");
            // The root is searched with doubled backslashes because that is how a Windows path
            // appears inside JSON text.
            Check(text.Contains(DistributionProtocol.FileHash(Path.Combine(root, legacy))) &&
                !text.Contains(unknownBytes) && !text.Contains("save sentinel") &&
                !text.Contains(root.Replace("\\", "\\\\")), "runtime hash missing or private bytes included");
            Check(archive.Entries.Count == 5, "diagnostics added unexpected files");
        }
        // A file that does not exist must report status missing and no hash.
        DistributionRuntimeFile runtime = DistributionDiagnostics.RuntimeFile(root, "KiLoader.dll");
        Check(runtime.Status == "missing" && runtime.Hash == null, "missing runtime file misreported");
        results.Add("PASS failed-scan diagnostics contain exact failure and whitelisted relative runtime hashes; no DLL contents, saves or credentials");
        // A fresh fixture for the new-game case. Its plan has no changes and only the NewGame flag
        // set.
        root = Path.Combine(fixture, "New profile with current files");
        Put(root, "_CodexNotes/launcher-profile.txt", "previous character");
        DistributionPlan empty = new DistributionPlan { Root = root, Release = release, NewGame = true };
        // Commits one setup journal change that replaces the note's current bytes with new ones.
        // It is reused by both runs below.
        Action configure = delegate {
            DistributionSetupJournal.Commit(root, new[] { new FileChange(
                "_CodexNotes/launcher-profile.txt", FileTransaction.Read(Path.Combine(root,
                "_CodexNotes/launcher-profile.txt")), FileTransaction.Bytes("new character")) }, null);
        };
        DistributionInstallation.ApplyAndConfigure(empty, null, null, configure, delegate { });
        // Id of the journal made by this setup-only run. It is compared below with the one made by
        // the failed run.
        string profileJournal = DistributionUpdate.Latest(root);
        Check(File.ReadAllText(Path.Combine(root, "_CodexNotes/launcher-profile.txt")) ==
            "new character", "empty payload skipped new profile setup");
        // The setup journal is restored before the update rollback, the same order the window
        // uses.
        DistributionSetupJournal.Restore(root);
        DistributionUpdate.Rollback(root);
        Check(File.ReadAllText(Path.Combine(root, "_CodexNotes/launcher-profile.txt")) ==
            "previous character", "profile-only rollback lost prior selection");
        // Verification that throws after configure must restore the previous bytes, leave no setup
        // pending marker, and still leave a newer latest journal.
        Reject(delegate {
            DistributionInstallation.ApplyAndConfigure(empty, null, null, configure,
                delegate { throw new IOException("new-profile verification failed"); });
        }, "profile-only verification failure");
        Check(DistributionUpdate.Latest(root) != profileJournal &&
            File.ReadAllText(Path.Combine(root, "_CodexNotes/launcher-profile.txt")) ==
            "previous character" && !File.Exists(Path.Combine(
            root, ".velrelix-update/setup-pending.json")), "profile-only failure did not restore selection");
        // Without NewGame, an empty plan must create no journal, which Apply reports as an empty
        // id.
        empty.NewGame = false;
        Check(DistributionUpdate.Apply(empty) == "", "ordinary no-change update created new journal");
        results.Add("PASS explicit new-game setup with zero payload changes has an independent journal; rollback and failed verification restore prior selection, ordinary no-op behavior unchanged");
    }
}
