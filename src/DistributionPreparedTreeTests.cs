/*
 * Runs the updater's prepared-tree install path end to end against fresh and non-fresh targets.
 * Each scenario scans a root, stages from a local range server, often damages or interrupts
 * something, then applies, rolls back or recovers. It then checks live files, layout files, server
 * request counts and journal markers. Run executes the scenarios in a fixed order under one
 * fixture folder and appends a PASS or SKIP line after each group, so the first failed check
 * throws and stops every later group. The small helpers keep each scenario to a scan, stage,
 * change, apply and check sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class DistributionPreparedTreeTests
{
    /// <summary>
    /// Win32 symbolic link creation; the I1 return marshals the one-byte boolean, and SetLastError
    /// lets Marshal.GetLastWin32Error report the cause in the skip line.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CreateSymbolicLink(string link, string target, int flags);

    /// <summary>
    /// Throws a plain Exception, which Reject does not catch, so a failed Check inside a Reject
    /// callback escapes as a test failure instead of counting as a rejection.
    /// </summary>
    static void Check(bool value, string label) { if (!value) throw new Exception(label); }
    /// <summary>
    /// Passes only if the action throws IOException (or a subclass) or OperationCanceledException;
    /// normal completion fails with the label, and any other exception type propagates unchanged.
    /// </summary>
    static void Reject(Action action, string label)
    {
        try { action(); } catch (IOException) { return; } catch (OperationCanceledException) { return; }
        throw new Exception("Accepted: " + label);
    }
    static byte[] Bytes(string value) { return Encoding.UTF8.GetBytes(value); }
    /// <summary>
    /// Every helper path goes through SafePath with the same third argument, so fixture writes and
    /// checks resolve live paths the same way.
    /// </summary>
    static string At(string root, string relative) { return DistributionProtocol.SafePath(root, relative, true); }
    static void Write(string root, string relative, byte[] bytes) { FileTransaction.Write(At(root, relative), bytes); }
    /// <summary>
    /// Fixes the remaining Stage arguments so every scenario stages with identical options; only
    /// the plan, server URL, token and progress callback vary. The legacy scenario calls Stage
    /// directly to change the seventh argument.
    /// </summary>
    static void Stage(DistributionPlan plan, DistributionTests.RangeServer server,
        CancellationToken stop, Action<DistributionProgress> report = null)
    { DistributionUpdate.Stage(plan, server.Url, stop, report, true, null, true, null); }
    /// <summary>
    /// Same content identity (hash, size, chunks, policy) under a new path, used to give several
    /// destinations one shared payload.
    /// </summary>
    static DistributionFile Copy(DistributionFile file, string path)
    { return new DistributionFile { Path = path, Hash = file.Hash, Size = file.Size, Chunks = file.Chunks, Policy = file.Policy }; }
    /// <summary>
    /// Merges two one-file test releases so one plan spans two packs; the metadata fields are fixed
    /// fixture values.
    /// </summary>
    static DistributionRelease Join(DistributionRelease a, DistributionRelease b)
    {
        return new DistributionRelease {
            Format = 1, Product = "WELBELIO", Version = "2.3-tree-test",
            Channel = "preview", Sequence = 2, Files = a.Files.Concat(b.Files).ToArray(),
            Chunks = a.Chunks.Concat(b.Chunks).ToArray()
        };
    }
    /// <summary>
    /// Scans, stages from a server that returns the pack bytes for every request, and requires the
    /// prepared tree to be selected, so it throws for any target the updater does not treat as
    /// fresh.
    /// </summary>
    static DistributionPlan Prepare(string root, DistributionRelease release, byte[] pack)
    {
        DistributionPlan plan = DistributionUpdate.Scan(root, release, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(pack, false))
            Stage(plan, server, CancellationToken.None);
        Check(plan.PreparedTree != null, "fresh target did not select prepared tree");
        return plan;
    }
    /// <summary>
    /// Deletes each whole-pack file, named by the pack key's file name without extension (a key
    /// ending "x.bin" maps to packs/x). A later scan must then resume from the prepared layout
    /// alone.
    /// </summary>
    static void CleanPacks(DistributionPlan plan)
    {
        foreach (string pack in plan.FullPacks.Keys)
        {
            string path = At(plan.Root, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(pack));
            if (File.Exists(path)) File.Delete(path);
        }
    }
    /// <summary>
    /// Every release file at its live path must hash to its catalogue hash.
    /// </summary>
    static void Installed(DistributionPlan plan)
    {
        Check(plan.Release.Files.All(f => DistributionProtocol.FileHash(At(plan.Root, f.Path)) == f.Hash), "published tree content mismatch");
    }
    /// <summary>
    /// No release file may exist at its live path.
    /// </summary>
    static void NoInstalled(DistributionPlan plan)
    {
        Check(plan.Release.Files.All(f => !File.Exists(At(plan.Root, f.Path))), "unexpected live payload before publish or after recovery");
    }
    /// <summary>
    /// Neither update nor setup journal marker may remain, so no recovery would be triggered.
    /// </summary>
    static void NoPending(string root)
    {
        Check(!File.Exists(At(root, ".velrelix-update/pending.json")) && !File.Exists(At(root, ".velrelix-update/setup-pending.json")), "operation left a pending marker");
    }

    /// <summary>
    /// The fixture argument is the parent folder for all scenario roots. Each results entry
    /// summarizes the group of checks just before it.
    /// </summary>
    public static void Run(string fixture, List<string> results)
    {
        string ptDir = Path.Combine(fixture, "pt");
        Directory.CreateDirectory(ptDir);
        byte[] first, second;
        // Release returns a one-file catalogue and outputs its pack bytes; first and second later
        // serve as server bodies.
        DistributionRelease a = DistributionTests.Release(Bytes("first prepared mesh"), "Data/a.nif", out first);
        DistributionRelease b = DistributionTests.Release(Bytes("second prepared mesh"), "MO2/mods/Fixture/b.nif", out second);
        DistributionRelease release = Join(a, b);
        // Request path of the second pack; the server hooks compare against it to detect when the
        // second transfer starts.
        string secondPack = "/preview/" + b.Chunks[0].Pack;
        Dictionary<string, byte[]> bodies = new Dictionary<string, byte[]> {
            { "/preview/" + a.Chunks[0].Pack, first }, { secondPack, second } };
        // First scenario: preparing the first file must overlap the second pack's download.
        DistributionPlan overlap = DistributionUpdate.Scan(Path.Combine(ptDir, "Overlap"), release, CancellationToken.None, null, false);
        List<DistributionProgress> events = new List<DistributionProgress>();
        using (ManualResetEvent requested = new ManualResetEvent(false))
        using (ManualResetEvent ready = new ManualResetEvent(false))
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, true))
        {
            server.Bodies = bodies;
            bool simultaneous = false;
            // When the second pack is requested, it signals and holds that request up to 5 seconds
            // until the progress callback reports the first file prepared. A timeout throws
            // IOException, failing the stage.
            server.OnRequest = p => { if (p == secondPack) { requested.Set(); if (!ready.WaitOne(5000)) throw new IOException("first layout file did not finish during next download"); } };
            Stage(overlap, server, CancellationToken.None, e => {
                events.Add(e);
                // Progress strictly between zero and the first file's size means the first file is
                // still being built, so the second request must already be waiting.
                if (e.PrepareDone > 0 && e.PrepareDone < a.Files[0].Size)
                    Check(requested.WaitOne(5000), "next transfer did not overlap file construction");
                // Full credit for the first file: its layout copy must already hash correctly.
                // DownloadDone below DownloadTotal shows the download is still unfinished, and
                // then the held request is released.
                if (e.PrepareDone == a.Files[0].Size)
                {
                    Check(DistributionProtocol.FileHash(overlap.PreparedTree.FilePath(a.Files[0])) == a.Files[0].Hash,
                        "first file not materialized when preparation was credited");
                    simultaneous = simultaneous || e.DownloadDone < e.DownloadTotal;
                    ready.Set();
                }
            });
            // Two starts means one request per pack with no retry.
            Check(simultaneous && server.Starts.Count == 2, "prepared tree did not overlap both transfers");
        }
        NoInstalled(overlap);
        // The final event must credit all of StageBytes as prepared; the phase label is matched
        // literally.
        Check(events.Any(e => e.Phase == "Загрузка и установка") && events.Last().PrepareDone == overlap.StageBytes,
            "tree progress missing or incomplete");
        Check(overlap.FullPacks.Keys.All(p => !File.Exists(At(overlap.Root, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(p)))), "consumed whole packs retained");
        // All null hooks: a plain commit with no injected failures.
        DistributionUpdate.Apply(overlap, null, null, null, null, null, null);
        Installed(overlap);
        // Zero means commit trusted the files verified during staging instead of hashing them
        // again.
        Check(overlap.PreparedTree.RehashedAtCommit == 0, "unchanged prepared files rehashed at commit");
        results.Add("PASS prepared tree: first file is verified in final layout while next HTTP transfer waits; consumed packs released; directory commit skips payload rehash");

        // Pause scenario: cancel as soon as the first file is fully prepared, while the second
        // request is held open.
        string pausedRoot = Path.Combine(ptDir, "Paused");
        DistributionPlan paused = DistributionUpdate.Scan(pausedRoot, release, CancellationToken.None, null, false);
        using (CancellationTokenSource pause = new CancellationTokenSource())
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, true))
        {
            server.Bodies = bodies;
            // Holds the second request until the pause token fires (at most 5 seconds), so
            // cancellation lands during an active transfer.
            server.OnRequest = p => { if (p == secondPack) pause.Token.WaitHandle.WaitOne(5000); };
            Reject(() => Stage(paused, server, pause.Token, e => { if (e.PrepareDone == a.Files[0].Size) pause.Cancel(); }), "pause after first layout file");
        }
        // Removing packs forces the resumed stage to use only the layout written before the pause.
        NoInstalled(paused); CleanPacks(paused);
        string cachedPath = paused.PreparedTree.FilePath(a.Files[0]);
        // Recorded so the resume can be shown not to rewrite the already verified file.
        DateTime cachedTime = File.GetLastWriteTimeUtc(cachedPath);
        paused = DistributionUpdate.Scan(pausedRoot, release, CancellationToken.None, null, false);
        events.Clear();
        // This server only has the second pack's bytes; any request for the first pack would be
        // reported by the starts list.
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(second, false))
        {
            List<string> starts = new List<string>(); server.OnRequest = starts.Add;
            Stage(paused, server, CancellationToken.None, events.Add);
            Check(starts.All(p => p == secondPack) && server.Starts.Count <= 1, "cold resume redownloaded completed first file after pack removal");
        }
        // DownloadTotal equal to the second pack's length shows that only the remaining transfer
        // was budgeted.
        Check(File.GetLastWriteTimeUtc(cachedPath) == cachedTime && events.Last().DownloadTotal == second.Length && events.Last().PrepareDone == paused.StageBytes,
            "cold resume rewrote valid file or miscounted remaining budget");
        DistributionUpdate.Apply(paused, null, null, null, null, null, null);
        Installed(paused);
        results.Add("PASS prepared tree cold pause/resume: verified layout survives absent packs, first file is reused without rewriting/downloading, remaining transfer budget is correct");

        byte[] shared;
        // Three destinations with one hash: the original path plus two copies.
        DistributionRelease duplicateRelease = DistributionTests.Release(Bytes("shared verified payload"), "Data/shared.bin", out shared);
        DistributionFile same = duplicateRelease.Files[0];
        duplicateRelease.Files = new[] { same, Copy(same, "MO2/mods/Copy/shared.bin"), Copy(same, "RootShared.bin") };
        // One pack serves all three destinations; each layout path must already hold the verified
        // content before commit.
        DistributionPlan duplicate = Prepare(Path.Combine(ptDir, "Duplicates"), duplicateRelease, shared);
        Check(duplicateRelease.Files.All(f => DistributionProtocol.FileHash(duplicate.PreparedTree.FilePath(f)) == f.Hash), "duplicate destination missing from layout");
        DistributionUpdate.Apply(duplicate, null, null, null, null, null, null);
        Installed(duplicate);
        Check(duplicate.PreparedTree.RehashedAtCommit == 0, "duplicate copies rehashed again at commit");
        // Ordinary rollback after a prepared-tree commit must remove all three copies.
        DistributionUpdate.Rollback(duplicate.Root, null);
        NoInstalled(duplicate);
        results.Add("PASS prepared tree duplicate content: every destination materialized and verified before commit, zero final content rereads, ordinary rollback removes all copies");

        // Repair scenario: overwrite the layout copy with wrong bytes, drop packs, rescan; staging
        // must detect it and download exactly once.
        DistributionPlan repair = Prepare(Path.Combine(ptDir, "Repair on resume"), a, first);
        string cachedFile = repair.PreparedTree.FilePath(a.Files[0]);
        File.WriteAllBytes(cachedFile, Bytes("bad cached layout"));
        CleanPacks(repair);
        repair = DistributionUpdate.Scan(repair.Root, a, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false))
        {
            Stage(repair, server, CancellationToken.None);
            Check(server.Starts.Count == 1, "damaged resumed layout was trusted or not rebuilt");
        }
        Check(DistributionProtocol.FileHash(repair.PreparedTree.FilePath(a.Files[0])) == a.Files[0].Hash, "resumed layout repair failed");
        DistributionUpdate.Apply(repair, null, null, null, null, null, null);
        Installed(repair);

        // Tamper scenario: flip the low bit of the first byte and push the write time 5 seconds
        // ahead so the metadata no longer matches staging. Apply must refuse and leave no journal
        // marker.
        DistributionPlan tampered = Prepare(Path.Combine(ptDir, "Tampered after stage"), a, first);
        string preparedPath = tampered.PreparedTree.FilePath(a.Files[0]);
        byte[] replacement = File.ReadAllBytes(preparedPath);
        replacement[0] ^= 1;
        File.WriteAllBytes(preparedPath, replacement);
        string tamperedKey = preparedPath;
        File.SetLastWriteTimeUtc(tamperedKey, DateTime.UtcNow.AddSeconds(5));
        Reject(() => DistributionUpdate.Apply(tampered, null, null, null, null, null, null), "tampered staged tree committed");
        NoInstalled(tampered); NoPending(tampered.Root);

        // Only the write time changes and the bytes stay valid. Apply must succeed and rehash
        // exactly that one file, so a metadata change triggers a recheck, not a rejection.
        DistributionPlan metadataChange = Prepare(Path.Combine(ptDir, "Metadata change only"), a, first);
        string metadataTarget = metadataChange.PreparedTree.FilePath(a.Files[0]);
        string metadataKey = metadataTarget;
        File.SetLastWriteTimeUtc(metadataKey, DateTime.UtcNow.AddSeconds(5));
        DistributionUpdate.Apply(metadataChange, null, null, null, null, null, null);
        Installed(metadataChange);
        Check(metadataChange.PreparedTree.RehashedAtCommit == 1, "changed stamp bypassed selective content recheck");
        results.Add("PASS prepared tree integrity: damaged cold cache repaired; content mutation after staging rejected; metadata-only change selectively rehashed once");

        // An unknown file, then an unknown empty directory, in the layout root must each block the
        // commit before anything goes live.
        DistributionPlan foreign = Prepare(Path.Combine(ptDir, "Foreign layout entry"), a, first);
        File.WriteAllText(Path.Combine(foreign.PreparedTree.Root, "unexpected.txt"), "unowned");
        Reject(() => DistributionUpdate.Apply(foreign, null, null, null, null, null, null), "foreign tree file committed");
        NoInstalled(foreign); NoPending(foreign.Root);
        File.Delete(Path.Combine(foreign.PreparedTree.Root, "unexpected.txt"));
        Directory.CreateDirectory(Path.Combine(foreign.PreparedTree.Root, "unexpected-folder"));
        Reject(() => DistributionUpdate.Apply(foreign, null, null, null, null, null, null), "foreign tree directory committed");
        NoInstalled(foreign); NoPending(foreign.Root);

        // A file already at a live destination folder must make Apply refuse and stay untouched.
        DistributionPlan collision = Prepare(Path.Combine(ptDir, "Destination collision"), a, first);
        Write(collision.Root, "Data/foreign.txt", Bytes("keep this file"));
        Reject(() => DistributionUpdate.Apply(collision, null, null, null, null, null, null), "nonempty destination accepted");
        Check(File.ReadAllText(At(collision.Root, "Data/foreign.txt")) == "keep this file", "destination collision overwrote unrelated file");
        NoInstalled(collision); NoPending(collision.Root);

        // A layout file deleted after staging must block the commit.
        DistributionPlan missing = Prepare(Path.Combine(ptDir, "Missing layout file"), a, first);
        File.Delete(missing.PreparedTree.FilePath(a.Files[0]));
        Reject(() => DistributionUpdate.Apply(missing, null, null, null, null, null, null), "missing tree file committed");
        NoInstalled(missing);
        results.Add("PASS prepared tree refuses unexpected files/directories, missing payload and target collisions before any publication; unrelated content is preserved");

        // Symlink scenario: the layout's Data folder is moved out and replaced by a directory link
        // to it, with an extra file in the target.
        DistributionPlan linked = Prepare(Path.Combine(ptDir, "Reparse entry"), a, first);
        string target = Path.Combine(ptDir, "Link target");
        string linkPath = Path.Combine(linked.PreparedTree.Root, "Data");
        // Both paths must resolve inside the fixture folder before any directory is moved.
        Check(Path.GetFullPath(linkPath).StartsWith(Path.GetFullPath(ptDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            Path.GetFullPath(target).StartsWith(Path.GetFullPath(ptDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "link fixture outside test scope");
        Directory.Move(linkPath, target);
        File.WriteAllText(Path.Combine(target, "keep.txt"), "external content");
        // Flag 3 is the directory flag plus unprivileged creation (developer mode); flag 1 alone
        // needs the symlink privilege. If both fail, the scenario is skipped.
        bool symlink = CreateSymbolicLink(linkPath, target, 3) || CreateSymbolicLink(linkPath, target, 1);
        if (symlink)
        {
            try
            {
                // Apply must refuse the link, place nothing live, and leave the target's file
                // unchanged.
                Reject(() => DistributionUpdate.Apply(linked, null, null, null, null, null, null), "reparse tree entry committed");
                NoInstalled(linked);
                Check(File.ReadAllText(Path.Combine(target, "keep.txt")) == "external content", "reparse target modified");
                results.Add("PASS prepared tree rejects actual directory symlink without following or changing target");
            }
            finally { Directory.Delete(linkPath, false); }
        }
        else results.Add("SKIP prepared tree actual symlink fixture: Windows privilege/developer-mode unavailable (error " + Marshal.GetLastWin32Error() + "); unknown-entry rejection tested separately");

        // Interrupted commit: the two-file release is staged, then the publication hook fails
        // after its first top-level move.
        DistributionPlan interrupted = DistributionUpdate.Scan(Path.Combine(ptDir, "Interrupted directory commit"), release, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false))
        {
            server.Bodies = bodies;
            Stage(interrupted, server, CancellationToken.None);
        }
        int renamed = 0;
        // The third argument is called after each top-level move with a count. With two files, n
        // must be 1, and the hook throws on its first call.
        Reject(() => DistributionUpdate.Apply(interrupted, null, n => { renamed++; Check(n > 0 && n < release.Files.Length, "failure hook did not follow first top-level move"); throw new IOException("injected directory publication failure"); }, null, null, null, null), "directory commit failure");
        Check(renamed == 1, "directory publication failure was not injected");
        NoInstalled(interrupted); NoPending(interrupted.Root);
        // After the rollback, a rescan must find the layout intact: zero requests and the prepared
        // tree still selected.
        interrupted = DistributionUpdate.Scan(interrupted.Root, release, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false))
        {
            server.Bodies = bodies;
            Stage(interrupted, server, CancellationToken.None);
            Check(server.Starts.Count == 0, "retry after directory rollback redownloaded verified payload");
        }
        Check(interrupted.PreparedTree != null, "directory rollback left a nonempty target that disables fresh retry");
        DistributionUpdate.Apply(interrupted, null, null, null, null, null, null);
        Installed(interrupted);
        // Crash scenario: the publication hook sets dead, so the second-argument hook also throws
        // afterwards, and the rollback path fails as if the process had stopped.
        DistributionPlan crashed = DistributionUpdate.Scan(Path.Combine(ptDir, "Restart directory recovery"), release, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false))
        {
            server.Bodies = bodies;
            Stage(crashed, server, CancellationToken.None);
        }
        bool dead = false;
        Reject(() => DistributionUpdate.Apply(crashed, () => { if (dead) throw new IOException("simulated process stop"); },
            n => { dead = true; throw new IOException("simulated process stop"); }, null, null, null, null), "interrupted recovery");
        // The pending journal must survive so a restart can finish recovery.
        Check(File.Exists(At(crashed.Root, ".velrelix-update/pending.json")), "partial directory commit lacks durable recovery pointer");
        // Launch readiness must be refused while the journal is present; Recover then restores the
        // fresh state.
        Reject(() => DistributionUpdate.EnsureReady(crashed.Root), "launch permitted during incomplete directory publication");
        DistributionUpdate.Recover(crashed.Root, null);
        NoInstalled(crashed); NoPending(crashed.Root);
        results.Add("PASS prepared tree directory publication failure restores reusable preparation and retries without HTTP; simulated process interruption retains durable journal and recovers after restart");

        // The configuration callback commits one setup journal edit, then throws; both that edit
        // and the published payload must be undone.
        DistributionPlan configuration = Prepare(Path.Combine(ptDir, "Configuration failure"), a, first);
        bool configured = false;
        Reject(() => DistributionInstallation.ApplyAndConfigure(configuration, null, null, () => {
            configured = true;
            DistributionSetupJournal.Commit(configuration.Root, new[] { new FileChange("_CodexNotes/launcher-profile.txt", null, Bytes("fixture")) }, null);
            throw new IOException("injected configuration failure");
        }, () => { }, null), "configuration failure after directory commit");
        Check(configured && !File.Exists(At(configuration.Root, "_CodexNotes/launcher-profile.txt")), "failed configuration did not restore setup journal");
        NoInstalled(configuration); NoPending(configuration.Root);
        results.Add("PASS prepared tree configuration failure rolls back both setup edits and directory-published payload");

        // A live file with old content makes the target non-fresh. Staging must not touch it, and
        // Rollback after Apply must bring the old bytes back.
        string existingRoot = Path.Combine(ptDir, "Existing update");
        Write(existingRoot, a.Files[0].Path, Bytes("old user installation"));
        DistributionPlan existing = DistributionUpdate.Scan(existingRoot, a, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false)) Stage(existing, server, CancellationToken.None);
        Check(existing.PreparedTree == null && File.ReadAllText(At(existingRoot, a.Files[0].Path)) == "old user installation", "existing update used tree promotion or changed live file while downloading");
        DistributionUpdate.Apply(existing, null, null, null, null, null, null);
        Installed(existing);
        DistributionUpdate.Rollback(existingRoot, null);
        Check(File.ReadAllText(At(existingRoot, a.Files[0].Path)) == "old user installation", "ordinary update rollback changed");

        // One unrelated root file is enough to disable fresh mode.
        string unrelated = Path.Combine(ptDir, "Unrelated root content");
        Write(unrelated, "unrelated.txt", Bytes("preserve"));
        DistributionPlan ordinary = DistributionUpdate.Scan(unrelated, a, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false)) Stage(ordinary, server, CancellationToken.None);
        Check(ordinary.PreparedTree == null, "target with unrelated files treated as fresh");
        results.Add("PASS prepared-tree opt-in preserves existing-update staging/rollback and rejects fresh mode when unrelated root files exist");

        // Residue scenario: after a tree is prepared, a profile file appears in the live root. The
        // rescan takes the ordinary path with zero requests, the old layout ends up empty, and the
        // profile survives Apply.
        DistributionPlan residue = Prepare(Path.Combine(ptDir, "Generated profile residue"), duplicateRelease, shared);
        string oldLayout = residue.PreparedTree.Root;
        Write(residue.Root, "MO2/profiles/Generated/modlist.txt", Bytes("generated profile retained"));
        residue = DistributionUpdate.Scan(residue.Root, duplicateRelease, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(shared, false))
        {
            Stage(residue, server, CancellationToken.None);
            Check(server.Starts.Count == 0, "generated profile residue makes retry redownload a complete verified prepared tree");
        }
        Check(residue.PreparedTree == null && File.ReadAllText(At(residue.Root, "MO2/profiles/Generated/modlist.txt")) == "generated profile retained",
            "fallback discarded unrelated profile or incorrectly promoted a nonempty target");
        Check(!Directory.EnumerateFiles(oldLayout, "*", SearchOption.AllDirectories).Any(), "fallback left duplicate verified payload in prepared layout");
        DistributionUpdate.Apply(residue, null, null, null, null, null, null);
        Installed(residue);
        Check(File.ReadAllText(At(residue.Root, "MO2/profiles/Generated/modlist.txt")) == "generated profile retained", "ordinary fallback installation overwrote generated profile");
        results.Add("PASS prepared-tree retry after generated profile residue: nonempty target uses ordinary update while reusing all verified tree bytes without HTTP and preserving unrelated profile");

        // Space scenario: two duplicate layout copies are deleted, and a same-size file of 'X'
        // bytes is planted under the hash-named staged path. Only the remaining valid layout copy
        // may be credited.
        DistributionPlan spacePlan = Prepare(Path.Combine(ptDir, "Invalid legacy space credit"), duplicateRelease, shared);
        foreach (DistributionFile file in duplicateRelease.Files.Skip(1)) File.Delete(spacePlan.PreparedTree.FilePath(file));
        // The checked cast throws if the size exceeds int range.
        byte[] forged = new byte[checked((int)same.Size)];
        for (int i = 0; i < forged.Length; i++) forged[i] = (byte)'X';
        Write(spacePlan.Root, ".velrelix-update/staged/" + same.Hash, forged);
        spacePlan = DistributionUpdate.Scan(spacePlan.Root, duplicateRelease, CancellationToken.None, null, false);
        spacePlan.PreparedTree = DistributionPreparedTree.Create(spacePlan);
        HashSet<string> ownedHashes = new HashSet<string>();
        Dictionary<string, string> ownedPaths = new Dictionary<string, string>();
        spacePlan.PreparedTree.Resume(ownedHashes, ownedPaths, CancellationToken.None, null);
        // With size S, one verified copy gives PreparedBytes S, and the two missing duplicates
        // still need 2S of preparation space.
        DistributionSpaceEstimate estimate = DistributionSpace.Estimate(spacePlan, new DistributionTransfer[0], ownedHashes, long.MaxValue);
        Check(spacePlan.PreparedTree.PreparedBytes == same.Size && estimate.PreparationBytes == same.Size * 2,
            "unverified corrupt legacy hash file received space credit through a valid tree duplicate");
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(shared, false))
        {
            // The missing duplicates must be built from the verified layout copy with no request,
            // never from the planted file.
            Stage(spacePlan, server, CancellationToken.None);
            Check(server.Starts.Count == 0, "missing duplicates could not reuse the verified tree copy");
        }
        Check(duplicateRelease.Files.All(f => DistributionProtocol.FileHash(spacePlan.PreparedTree.FilePath(f)) == same.Hash), "corrupt legacy file used to construct duplicate layout");
        results.Add("PASS prepared-tree space accounting credits only verified legacy files; a corrupt legacy hash file plus one valid tree copy does not hide missing duplicate disk space");

        // Seed-policy settings file joined with the first release; the out parameter reuses second
        // for the seed pack's bytes.
        DistributionRelease seedRelease = DistributionTests.Release(Bytes("[General]\nselected_profile=Fixture\n"), "MO2/ModOrganizer.ini", out second);
        seedRelease.Files[0].Policy = "seed";
        DistributionRelease publishedLikeRelease = Join(a, seedRelease);
        // Both retired paths are absent from this fresh root.
        publishedLikeRelease.Retired = new[] {
            new DistributionRetired { Path = "winhttp.dll", Hashes = new[] { new string('a', 64) } },
            new DistributionRetired { Path = "MO2/mods/Old/obsolete.dll", Hashes = new[] { new string('b', 64) } } };
        DistributionPlan normalPlan = DistributionUpdate.Scan(Path.Combine(ptDir, "Seed and absent retirees"), publishedLikeRelease, CancellationToken.None, null, false);
        // Every file must be a change with a hash, with none counted as personal or unchanged, so
        // fresh-mode eligibility holds.
        Check(normalPlan.Changes.Count == publishedLikeRelease.Files.Length && normalPlan.Personal == 0 && normalPlan.Unchanged == 0 &&
            normalPlan.Changes.All(c => c.File.Hash != null), "absent seed or retired rules distort fresh-plan eligibility");
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(first, false))
        {
            server.Bodies = new Dictionary<string, byte[]> { { "/preview/" + a.Chunks[0].Pack, first },
                { "/preview/" + seedRelease.Chunks[0].Pack, second } };
            Stage(normalPlan, server, CancellationToken.None);
        }
        Check(normalPlan.PreparedTree != null, "normal signed seed/retirement rules disable fresh prepared tree");
        DistributionUpdate.Apply(normalPlan, null, null, null, null, null, null);
        Installed(normalPlan);
        results.Add("PASS prepared-tree eligibility includes missing seed defaults and ignores absent retired files, matching the real published catalogue policy mix");

        // Legacy scenario: the first stage passes false as the seventh argument instead of the
        // helper's true, and then packs are removed. The helper stage must then fill every tree
        // destination from what remains, with no request.
        string legacyRoot = Path.Combine(ptDir, "Legacy hash cache");
        DistributionPlan legacy = DistributionUpdate.Scan(legacyRoot, duplicateRelease, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(shared, false))
            DistributionUpdate.Stage(legacy, server.Url, CancellationToken.None, null, true, null, false, null);
        CleanPacks(legacy);
        legacy = DistributionUpdate.Scan(legacyRoot, duplicateRelease, CancellationToken.None, null, false);
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(shared, false))
        {
            Stage(legacy, server, CancellationToken.None);
            Check(server.Starts.Count == 0, "legacy verified staging migration redownloaded payload");
        }
        Check(legacy.PreparedTree != null && duplicateRelease.Files.All(f => File.Exists(legacy.PreparedTree.FilePath(f))), "legacy cache not materialized into all tree destinations");
        DistributionUpdate.Apply(legacy, null, null, null, null, null, null);
        Installed(legacy);
        results.Add("PASS legacy verified hash staging migrates into fresh final layout without HTTP, including duplicate destinations");

        // Scale scenario: 1000 destinations share one payload across ten group folders, e.g. i=123
        // gives Data/group-03/fixture-0123.bin.
        DistributionRelease fixtureRelease = DistributionTests.Release(Bytes("tiny fixture payload"), "Data/fixture-0000.bin", out first);
        DistributionFile template = fixtureRelease.Files[0];
        fixtureRelease.Files = Enumerable.Range(0, 1000).Select(i => Copy(template,
            "Data/group-" + (i % 10).ToString("00") + "/fixture-" + i.ToString("0000") + ".bin")).ToArray();
        DistributionPlan many = Prepare(Path.Combine(ptDir, "Many small files"), fixtureRelease, first);
        Stopwatch watch = Stopwatch.StartNew();
        int writes = 0;
        // The hook counts publication steps; one call means the whole layout went live in a single
        // directory publication.
        DistributionUpdate.Apply(many, null, n => writes++, null, null, null, null);
        watch.Stop();
        // The elapsed time is only reported; nothing checks it.
        Check(writes == 1 && many.PreparedTree.RehashedAtCommit == 0, "many-file commit still performs per-file placements or full hashes");
        Installed(many);
        results.Add("PASS prepared tree 1000-file fixture: one directory publication, zero final payload rereads; commit " + watch.ElapsedMilliseconds + " ms (fixture timing, not full-collection estimate)");
    }
}
