/*
 * Runs filesystem and WPF checks against the shortcut, window-lifetime, argument-routing and
 * restart-root code, each inside its own folder under a caller-supplied fixture directory. Run is
 * the entry point: it tests common shortcut creation and update directly, calls CommonMigration
 * for the migration and failure cases, and calls WindowLifetime for the real-window cases. It then
 * checks argument routing, the installer's owner and resume state, and how a nested installer's
 * root is accepted and saved in an injected registry. Check turns any failed expectation into an
 * IOException, so the first failure stops the run. Each section that finishes appends one PASS
 * line to the shared results list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Media;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Automation;

internal static class CollectionLifecycleTests {
    /// <summary>
    /// Throws rather than returning a flag, so a failing expectation cannot be ignored and no later
    /// PASS line is added.
    /// </summary>
    private static void Check(bool ok, string text) { if (!ok) throw new IOException(text); }
    /// <summary>
    /// Compares paths after resolving them to full form and removing all trailing backslashes,
    /// ignoring case. For example, "C:\Run\one\" and "c:\run\ONE" compare equal.
    /// </summary>
    private static bool SamePath(string a, string b) {
        StringComparison mode = StringComparison.OrdinalIgnoreCase;
        string left = Path.GetFullPath(a).TrimEnd('\\');
        string right = Path.GetFullPath(b).TrimEnd('\\');
        return String.Equals(left, right, mode);
    }
    /// <summary>
    /// Asserts that a shortcut looks exactly like a generated one for the given runtime. Its target
    /// must be that executable, its arguments must be exactly "--collections", and its working
    /// directory must be the executable's folder.
    /// </summary>
    private static void Link(string path, string entry) {
        LauncherShortcuts.LinkInfo info = LauncherShortcuts.InspectForTest(path);
        Check(SamePath(info.Target, entry), "Unified shortcut points to an old/game executable.");
        Check(info.Arguments == "--collections", "Unified shortcut lacks collection routing.");
        Check(SamePath(info.Directory, Path.GetDirectoryName(entry)), "Unified shortcut uses a game working directory.");
    }
    /// <summary>
    /// Builds the per-target file name for an older generated shortcut. It uses the first 8
    /// characters of the hash of the upper-cased full target path in UTF-8, so two spellings of a
    /// path that differ only in case yield the same name.
    /// </summary>
    private static string HashedCommon(string target) {
        string id = DistributionProtocol.Hash(Encoding.UTF8.GetBytes(
            Path.GetFullPath(target).ToUpperInvariant()));
        return "VELRELIX + RFAD - " + id.Substring(0, 8) + ".lnk";
    }
    /// <summary>
    /// Creates a link with every field a generated link would have, so the code under test cannot
    /// use target, directory or arguments to tell it apart from one it made itself.
    /// </summary>
    private static void Common(string path, string target) {
        LauncherShortcuts.CreateForTest(
            path, target, Path.GetDirectoryName(target), "--collections");
    }
    /// <summary>
    /// Fails when the file was deleted or when any byte differs from the snapshot taken earlier.
    /// </summary>
    private static void Retained(string path, byte[] before, string reason) {
        Check(File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(before), reason);
    }
    private static void CommonMigration(string fixture, List<string> results) {
        // An untouched case must make no folders, links or marker when only startup reconciliation
        // runs. Otherwise the later Ensure call would take the install as already handled.
        ShortcutCase lifecycle = new ShortcutCase(fixture, "no-startup-creation");
        Check(lifecycle.Reconcile(lifecycle.First) == "" &&
            !Directory.Exists(lifecycle.Desktop) && !Directory.Exists(lifecycle.Programs) &&
            !File.Exists(lifecycle.Marker),
            "Fresh startup creates links or suppresses a later first install.");
        // Without repair, a first install still creates both the Desktop and the Start link,
        // because no marker records an earlier deletion.
        Check(lifecycle.Ensure(lifecycle.First, false) == "",
            "First install after empty startup did not create links.");
        Link(lifecycle.Desk, lifecycle.First);
        Link(lifecycle.Start, lifecycle.First);
        // Simulates the user removing only the Desktop link. Reconciling to the second runtime
        // must move the Start link to the new target and leave the Desktop link absent.
        File.Delete(lifecycle.Desk);
        Check(lifecycle.Reconcile(lifecycle.Second) == "" && !File.Exists(lifecycle.Desk),
            "Runtime-path migration recreated independently deleted desktop link.");
        Link(lifecycle.Start, lifecycle.Second);
        Check(lifecycle.Ensure(lifecycle.Second, false) == "" && !File.Exists(lifecycle.Desk),
            "Install completion recreated independently deleted desktop link.");
        // Only repair = true may bring back a link the user removed.
        Check(lifecycle.Ensure(lifecycle.Second, true) == "",
            "Explicit repair did not restore desktop.");
        Link(lifecycle.Desk, lifecycle.Second);
        results.Add("PASS automatic first launch creates no shortcuts/marker; first install creates them; runtime migration and installation respect independent Desktop deletion; explicit repair restores it.");
        // Runs the same migration twice. The first run has no marker at all. The second has a v1
        // marker naming a runtime path that matches neither link.
        foreach (bool stale in new bool[] { false, true }) {
            ShortcutCase c = new ShortcutCase(
                fixture, stale ? "stale-v1" : "missing-marker");
            // Setup for each run: an old hash-named link to the first runtime, the standard-name
            // link already at the second runtime, and a WELBELIO.lnk in generated form whose
            // description is customized (its icon argument stays null).
            string oldTwo = Path.Combine(
                c.Desktop, HashedCommon(c.First));
            Common(oldTwo, c.First);
            Common(c.Desk, c.Second);
            string oldLegacy = Path.Combine(
                c.Desktop, "WELBELIO.lnk");
            Common(oldLegacy, c.First);
            LauncherShortcuts.CustomizeForTest(
                oldLegacy, null,
                "Открыть лаунчер WELBELIO");
            // Byte snapshots taken before reconciling. They are compared later with the backup
            // copies, which are named by the hash of these bytes.
            byte[] oldTwoBytes = File.ReadAllBytes(oldTwo);
            byte[] oldLegacyBytes = File.ReadAllBytes(oldLegacy);
            // Only the stale run writes a v1 marker, and it points at a runtime that exists in no
            // link.
            if (stale) c.V1(Path.Combine(
                c.Root, "unrelated-remembered-runtime",
                "VelrelixCollections.exe"));
            Check(c.Reconcile(c.Second) == "",
                "Missing/stale v1 marker migration failed.");
            Link(c.Desk, c.Second);
            // After migration, only the standard-name link to the second runtime may remain on the
            // Desktop. Programs must still not exist, because no Start link existed to migrate.
            Check(!File.Exists(oldTwo) && !File.Exists(oldLegacy) &&
                Directory.GetFiles(c.Desktop, "*.lnk").Length == 1 &&
                !Directory.Exists(c.Programs),
                "Generated duplicate/legacy --collections links remain or Start link recreated.");
            // Each removed link must be kept under Markers\Backups as <hash of its bytes>.lnk,
            // with exactly the original bytes.
            Retained(Path.Combine(c.Markers, "Backups",
                DistributionProtocol.Hash(oldTwoBytes) + ".lnk"),
                oldTwoBytes, "Old suffix backup lost.");
            Retained(Path.Combine(c.Markers, "Backups",
                DistributionProtocol.Hash(oldLegacyBytes) + ".lnk"),
                oldLegacyBytes, "Legacy common backup lost.");
            // Snapshots the keeper link, the marker and the link's write time. The next reconcile
            // to the same target must change none of them.
            byte[] currentBytes = File.ReadAllBytes(c.Desk);
            byte[] markerBytes = File.ReadAllBytes(c.Marker);
            DateTime marker0 = File.GetLastWriteTimeUtc(c.Desk);
            Check(c.Reconcile(c.Second) == "" &&
                File.GetLastWriteTimeUtc(c.Desk) == marker0,
                "Repeated v2 startup rewrites links.");
            Retained(c.Desk, currentBytes, "Repeated startup changed keeper.");
            Retained(c.Marker, markerBytes, "Repeated startup changed marker.");
            // Recreates the old hash-named duplicate while the recorded target stays the same.
            // Reconcile must still remove it, without rewriting the keeper or the marker.
            Common(oldTwo, c.First);
            Check(c.Reconcile(c.Second) == "" && !File.Exists(oldTwo),
                "A later old-generated duplicate was skipped because the v2 target was unchanged.");
            Retained(c.Desk, currentBytes, "Later duplicate cleanup rewrote correct keeper.");
            Retained(c.Marker, markerBytes, "Later duplicate cleanup unnecessarily rewrote v2 state.");
        }
        results.Add("PASS missing/stale v1 markers recover generated duplicates, retain one verified current launcher, migrate old --collections legacy name, back up exact bytes, do not recreate absent Start link, and repeat without writes.");

        // The standard Desktop name is occupied by a link with "--custom" arguments, so it does
        // not match the generated form. The migrating old link must move to the fixed fallback
        // name instead.
        ShortcutCase userBase = new ShortcutCase(fixture, "foreign-base-stable-fallback");
        LauncherShortcuts.CreateForTest(userBase.Desk, userBase.First,
            Path.GetDirectoryName(userBase.First), "--custom");
        byte[] userBaseBytes = File.ReadAllBytes(userBase.Desk);
        string userBaseOld = Path.Combine(userBase.Desktop, HashedCommon(userBase.First));
        Common(userBaseOld, userBase.First);
        // Reconcile must succeed even though the standard name is blocked, because the fallback
        // name is free.
        Check(userBase.Reconcile(userBase.Second) == "",
            "Foreign base name blocked safe stable migration.");
        string userBaseFallback = Path.Combine(
            userBase.Desktop, "VELRELIX + RFAD - Лаунчер.lnk");
        Link(userBaseFallback, userBase.Second);
        Check(!File.Exists(userBaseOld), "Old suffix left beside stable fallback.");
        // Switching back to the first runtime must retarget the same fallback link. The count
        // check below allows only the foreign link and that one fallback.
        Check(userBase.Reconcile(userBase.First) == "",
            "Stable fallback could not migrate again.");
        Link(userBaseFallback, userBase.First);
        Retained(userBase.Desk, userBaseBytes, "Foreign basename overwritten.");
        Check(Directory.GetFiles(userBase.Desktop, "*.lnk").Length == 2,
            "Target changes proliferated fallback shortcuts.");
        results.Add("PASS a foreign/custom standard name is retained; verified old suffix migrates to one stable fallback across changing runtime paths.");

        // Each link created here differs from a generated link in exactly one respect. These are:
        // an unrecognized name, an extra argument, empty arguments, a custom icon, a target whose
        // file content differs, and a custom description at the fallback name. Every one must
        // survive reconciliation byte for byte.
        ShortcutCase preserve = new ShortcutCase(fixture, "custom-and-foreign");
        Common(preserve.Desk, preserve.First);
        string neutral = Path.Combine(preserve.Desktop, "Мой Skyrim.lnk");
        Common(neutral, preserve.First);
        string customTwo = Path.Combine(preserve.Desktop, HashedCommon(preserve.First));
        LauncherShortcuts.CreateForTest(customTwo, preserve.First,
            Path.GetDirectoryName(preserve.First), "--collections --mine");
        string customLegacy = Path.Combine(preserve.Desktop, "WELBELIO.lnk");
        LauncherShortcuts.CreateForTest(customLegacy, preserve.First,
            Path.GetDirectoryName(preserve.First), "");
        // A byte-identical copy of the runtime placed in a third folder, so links to it have a
        // valid executable but a path that belongs to neither runtime.
        string foreignPe = Path.Combine(preserve.Root, "three", "VelrelixCollections.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(foreignPe));
        File.Copy(preserve.First, foreignPe);
        string staleIcon = Path.Combine(preserve.Desktop, HashedCommon(foreignPe));
        Common(staleIcon, foreignPe);
        LauncherShortcuts.CustomizeForTest(staleIcon,
            @"C:\Windows\System32\shell32.dll,1", null);
        // Appending one byte makes this copy's content differ from the real runtime, although its
        // file name matches.
        string fakePe = Path.Combine(preserve.Root, "fake", "VelrelixCollections.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(fakePe));
        File.Copy(preserve.First, fakePe);
        using (FileStream s = new FileStream(fakePe, FileMode.Append)) s.WriteByte(1);
        string fakePeLink = Path.Combine(preserve.Desktop, HashedCommon(fakePe));
        Common(fakePeLink, fakePe);
        string userNamedForeignPe = Path.Combine(
            preserve.Desktop, "VELRELIX + RFAD - Лаунчер.lnk");
        Common(userNamedForeignPe, foreignPe);
        LauncherShortcuts.CustomizeForTest(userNamedForeignPe, null,
            "Мой пользовательский ярлык");
        // Records the bytes of every link that must be kept, before reconcile runs, so all of them
        // can be compared afterwards in one loop.
        Dictionary<string, byte[]> preservedBytes =
            new Dictionary<string, byte[]>();
        foreach (string path in new string[] {
            neutral, customTwo, customLegacy, staleIcon, fakePeLink,
            userNamedForeignPe })
            preservedBytes[path] = File.ReadAllBytes(path);
        Check(preserve.Reconcile(preserve.Second) == "",
            "Custom-link preservation migration failed.");
        // Only the standard-name link, which is in generated form and targets the first runtime,
        // may be moved to the second runtime.
        Link(preserve.Desk, preserve.Second);
        foreach (KeyValuePair<string, byte[]> kv in preservedBytes)
            Retained(kv.Key, kv.Value,
                "Custom/foreign link changed: " + kv.Key);
        results.Add("PASS custom names, arguments, icon, description, empty-argument per-install legacy links and a forged same-version PE target are retained byte-for-byte.");

        // Appending a byte to the first runtime gives it content that differs from the copied test
        // executable. Only the hand-written v2 marker can then show that the link to it was
        // generated.
        ShortcutCase provenance = new ShortcutCase(
            fixture, "next-release-provenance");
        using (FileStream s = new FileStream(
            provenance.First, FileMode.Append)) s.WriteByte(2);
        Common(provenance.Desk, provenance.First);
        Directory.CreateDirectory(provenance.Markers);
        string provenanceTarget = DistributionProtocol.Hash(
            File.ReadAllBytes(provenance.First));
        string provenanceLink = DistributionProtocol.Hash(
            File.ReadAllBytes(provenance.Desk));
        // Writes a v2 marker by hand, as UTF-8 with no BOM. It holds a header, the old target path
        // and its content hash, a Desktop link path and its byte hash separated by a tab, a line
        // holding only a tab (an empty path/hash pair), and two option lines.
        File.WriteAllText(provenance.Marker,
            "collections-shortcuts-v2\n" + provenance.First + "\n" +
            provenanceTarget + "\n" + provenance.Desk + "\t" +
            provenanceLink + "\n\t\nrespect-user-deletion\n" +
            "generated-links-only\n", new UTF8Encoding(false));
        Check(provenance.Reconcile(provenance.Second) == "",
            "A future release could not migrate its predecessor's exact v2-owned link.");
        Link(provenance.Desk, provenance.Second);
        // The recorded old link must be retargeted in place. No second link may be made beside it.
        Check(Directory.GetFiles(provenance.Desktop, "*.lnk").Length == 1,
            "Recorded old launcher produced a duplicate.");
        results.Add("PASS exact v2 path/link-byte/old-target-hash provenance handles a predecessor not in the recovery allowlist, preventing future per-version duplicate growth.");

        ShortcutCase lockLifecycle = new ShortcutCase(
            fixture, "locked-duplicate-retry");
        Common(lockLifecycle.Desk, lockLifecycle.Second);
        string lockedDuplicate = Path.Combine(
            lockLifecycle.Desktop, HashedCommon(lockLifecycle.First));
        Common(lockedDuplicate, lockLifecycle.First);
        // A v1 marker naming the first runtime, together with a hash-named duplicate for it, makes
        // the duplicate a candidate for cleanup.
        lockLifecycle.V1(lockLifecycle.First);
        byte[] lockedMarker = File.ReadAllBytes(lockLifecycle.Marker);
        byte[] lockedDuplicateBytes = File.ReadAllBytes(lockedDuplicate);
        // The duplicate is held open with FileShare.Read only, which on Windows blocks its
        // deletion and any write until the stream is disposed.
        using (FileStream duplicateLock = new FileStream(
            lockedDuplicate, FileMode.Open, FileAccess.Read,
            FileShare.Read)) {
            // A non-empty return is the warning. The keeper must still be verified, while the
            // duplicate and the old v1 marker stay exactly as they were, so a later run can retry.
            Check(lockLifecycle.Reconcile(lockLifecycle.Second) != "",
                "Locked duplicate failure did not surface warning.");
            Link(lockLifecycle.Desk, lockLifecycle.Second);
            Retained(lockedDuplicate, lockedDuplicateBytes,
                "Locked duplicate changed.");
            Retained(lockLifecycle.Marker, lockedMarker,
                "Failed cleanup committed marker.");
        }
        // Once the handle is released, the same call must finish the cleanup and report no
        // warning.
        Check(lockLifecycle.Reconcile(lockLifecycle.Second) == "" &&
            !File.Exists(lockedDuplicate), "Locked duplicate cleanup could not retry.");
        Link(lockLifecycle.Desk, lockLifecycle.Second);
        results.Add("PASS locked duplicate retains verified keeper, original duplicate and old completion marker; unlocking permits idempotent retry with durable backup.");

        ShortcutCase foreign2 = new ShortcutCase(fixture, "both-names-foreign");
        // Both the standard name and the fallback name hold links with non-generated arguments, so
        // no name is free.
        LauncherShortcuts.CreateForTest(foreign2.Desk, foreign2.First, foreign2.Root, "--custom");
        string foreignAlternate = Path.Combine(
            foreign2.Desktop, "VELRELIX + RFAD - Лаунчер.lnk");
        LauncherShortcuts.CreateForTest(foreignAlternate, foreign2.First, foreign2.Root, "--other");
        byte[] foreignBase = File.ReadAllBytes(foreign2.Desk);
        byte[] foreignAlternateBytes = File.ReadAllBytes(foreignAlternate);
        // Ensure must return a warning, leave both links untouched, create no third name and write
        // no marker.
        Check(foreign2.Ensure(foreign2.Second, false) != "",
            "Two foreign names silently overwritten.");
        Retained(foreign2.Desk, foreignBase, "Foreign base changed.");
        Retained(foreignAlternate, foreignAlternateBytes,
            "Foreign alternate changed.");
        Check(Directory.GetFiles(foreign2.Desktop, "*.lnk").Length == 2 &&
            !File.Exists(foreign2.Marker),
            "Foreign conflict created another suffix or completion marker.");
        results.Add("PASS occupied standard and stable fallback names return warning without overwriting foreign links or inventing another suffix.");

        ShortcutCase backup = new ShortcutCase(fixture, "blocked-backup-retry");
        Common(backup.Desk, backup.Second);
        string old = Path.Combine(backup.Desktop, HashedCommon(backup.First));
        Common(old, backup.First);
        backup.V1(backup.First);
        // A regular file at the backup folder's path stops that folder from being created, so
        // backing up the duplicate must fail.
        string blocker = Path.Combine(backup.Markers, "Backups");
        File.WriteAllText(blocker, "foreign file blocks backup directory");
        byte[] failed = File.ReadAllBytes(old);
        byte[] failedMarker = File.ReadAllBytes(backup.Marker);
        // Cleanup must stop before removing the duplicate and before updating the marker, because
        // no backup exists.
        Check(backup.Reconcile(backup.Second) != "", "Backup failure did not surface warning.");
        Link(backup.Desk, backup.Second);
        Retained(old, failed, "Failed backup removed duplicate.");
        Retained(backup.Marker, failedMarker, "Failed backup recorded cleanup complete.");
        // Removing the blocking file lets the retry create the backup folder and remove the
        // duplicate.
        File.Delete(blocker);
        Check(backup.Reconcile(backup.Second) == "" && !File.Exists(old),
            "Backup failure retry failed.");
        results.Add("PASS a blocked backup directory prevents any duplicate removal and completion-marker update; retry succeeds after the block is removed.");

        ShortcutCase both = new ShortcutCase(fixture, "both-deleted-corrupt-marker");
        Check(both.Ensure(both.First, false) == "", "Deletion fixture setup failed.");
        // Removes both generated links after a normal install. Programs still exists afterwards,
        // so the GetFiles call on it below does not throw.
        File.Delete(both.Desk); File.Delete(both.Start);
        Check(both.Reconcile(both.Second) == "" &&
            Directory.GetFiles(both.Desktop, "*.lnk").Length == 0 &&
            Directory.GetFiles(both.Programs, "*.lnk").Length == 0,
            "Both user-deleted links returned after a path update.");
        Check(both.Ensure(both.Second, true) == "", "Repair did not restore both intentionally removed links.");
        Link(both.Desk, both.Second); Link(both.Start, both.Second);
        // 17000 'x' characters give a marker that cannot be parsed but is under the size limit.
        // Reconcile must retarget the existing Desktop link and must not recreate the deleted
        // Start link.
        File.WriteAllText(both.Marker, new string('x', 17000));
        File.Delete(both.Start);
        Check(both.Reconcile(both.First) == "" && !File.Exists(both.Start),
            "Oversized malformed marker recreated missing Start link.");
        Link(both.Desk, both.First);
        // 65537 characters puts the marker over the size limit. Between 17000 and 65537 bytes the
        // code under test switches from careful recovery to refusal, leaving the marker and the
        // links unchanged.
        File.WriteAllText(both.Marker, new string('x', 65537));
        byte[] oversized = File.ReadAllBytes(both.Marker);
        byte[] kept = File.ReadAllBytes(both.Desk);
        Check(both.Reconcile(both.Second) != "", "An excessively large corrupt marker was accepted.");
        Retained(both.Marker, oversized, "Excessively large marker was overwritten.");
        Retained(both.Desk, kept, "Excessively large marker changed shortcuts.");
        results.Add("PASS both deleted links remain absent across updates; explicit repair restores both; oversized malformed markers recover existing generated links conservatively without creating absent links.");

        // Starts with a standard link, a hash-named duplicate and a v1 marker, all for the first
        // runtime. Two threads then move it to the second runtime at the same time.
        ShortcutCase parallel = new ShortcutCase(fixture, "concurrent-migration");
        Common(parallel.Desk, parallel.First);
        Common(Path.Combine(parallel.Desktop, HashedCommon(parallel.First)), parallel.First);
        parallel.V1(parallel.First);
        string resultA = null, resultB = null;
        // Each thread writes only its own local, and Join makes those writes visible before the
        // check reads them.
        Thread ta = new Thread(delegate() { resultA = parallel.Reconcile(parallel.Second); });
        Thread tb = new Thread(delegate() { resultB = parallel.Ensure(parallel.Second, false); });
        ta.Start(); tb.Start(); ta.Join(); tb.Join();
        Check(resultA == "" && resultB == "" &&
            Directory.GetFiles(parallel.Desktop, "*.lnk").Length == 1,
            "Concurrent startup/install created duplicate links or failed.");
        Link(parallel.Desk, parallel.Second);
        // Searches the whole case folder for the name pattern of temporary links, so no
        // interleaving may leave one behind.
        Check(Directory.GetFiles(parallel.Root, ".collections-shortcut-*.lnk", SearchOption.AllDirectories).Length == 0,
            "Concurrent migration leaked temporary links.");
        results.Add("PASS simultaneous startup reconciliation and installation serialize into one verified link without temporary files.");
    }
    /// <summary>
    /// Small, frameless, off-screen windows that never show in the taskbar and are not activated,
    /// so real WPF windows can be created without taking focus.
    /// </summary>
    private static Window LifetimeWindow() {
        return new Window { Width = 80, Height = 60, Left = -32000, Top = -32000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false };
    }
    /// <summary>
    /// Uses real WPF windows, so it must run on a thread that can host them (STA). Each child's
    /// Closed handler counts its closures and calls TryReturnToHub, whose result tells whether the
    /// hidden hub was shown again.
    /// </summary>
    internal static void WindowLifetime(List<string> results) {
        Window hub = LifetimeWindow();
        CollectionWindowLifetime navigation = new CollectionWindowLifetime(hub);
        Window child = null;
        int returns = 0, closures = 0;
        try {
            hub.Show();
            // Two rounds, each with a new child, show that returning works more than once and that
            // the hub is still alive after the first return.
            for (int i = 0; i < 2; i++) {
                child = LifetimeWindow(); child.Owner = hub;
                child.Closed += delegate { closures++; if (navigation.TryReturnToHub()) returns++; };
                hub.Hide(); child.Show(); child.Close(); child = null;
                Check(hub.IsVisible && !navigation.IsClosing && returns == i + 1,
                    "Ordinary collection close did not restore the live hub for a new collection window.");
            }
            child = LifetimeWindow(); child.Owner = hub;
            child.Closed += delegate { closures++; if (navigation.TryReturnToHub()) returns++; };
            hub.Hide(); child.Show();
            // A Closing handler that cancels the close. The hub's close request must then leave
            // navigation usable and must not close the owned child.
            CancelEventHandler cancel = delegate(object sender, CancelEventArgs args) {
                args.Cancel = true;
            };
            hub.Closing += cancel;
            hub.Close();
            Check(!navigation.IsClosing && child.IsVisible && closures == 2,
                "A canceled hub close disabled navigation or closed its collection.");
            // With the canceling handler removed, closing the child must still return to the hub.
            // This makes the third successful return.
            hub.Closing -= cancel; child.Close(); child = null;
            Check(hub.IsVisible && returns == 3,
                "Return after canceled hub closure was blocked.");
            // Records the order of events so the check can confirm the tricky sequence. WPF closes
            // owned windows after the owner's Closing and before its Closed.
            List<string> order = new List<string>();
            hub.Closing += delegate { order.Add("hub-closing"); };
            hub.Closed += delegate { order.Add("hub-closed"); };
            child = LifetimeWindow(); child.Owner = hub;
            child.Closed += delegate {
                order.Add("child-closed"); closures++;
                if (navigation.TryReturnToHub()) returns++;
            };
            hub.Hide(); child.Show(); hub.Close();
            Check(order.SequenceEqual(new string[] {
                "hub-closing", "child-closed", "hub-closed" }),
                "Regression fixture did not exercise owned Closed before hub Closed.");
            // The child's Closed runs while the hub is closing, so TryReturnToHub must refuse.
            // Returns stays at 3 while closures reaches 4.
            Check(navigation.IsClosing && closures == 4 && returns == 3 &&
                !hub.IsVisible && !child.IsVisible,
                "Owned close during hub shutdown restored a closing hub.");
            Check(!navigation.TryReturnToHub(), "An already closed hub was reused.");
        } finally {
            // BeginShutdown runs first, so any child closed here cannot show the hub again during
            // cleanup.
            navigation.BeginShutdown();
            if (child != null) child.Close();
            hub.Close();
        }
        results.Add("PASS real WPF owned-window close returns to a live hidden hub, repeats with a fresh child, respects canceled hub closure, and cannot re-show the hub while its owned child closes before hub Closed.");
        // A second hub checks explicit shutdown. BeginShutdown is called before the hub gets any
        // Closing event, and the child's close must still not return to it.
        Window stopHub = LifetimeWindow();
        CollectionWindowLifetime stopping = new CollectionWindowLifetime(stopHub);
        Window stopChild = null;
        bool attempted = false, shown = false;
        try {
            stopHub.Show();
            stopChild = LifetimeWindow(); stopChild.Owner = stopHub;
            stopChild.Closed += delegate {
                attempted = true;
                shown = stopping.TryReturnToHub();
            };
            stopHub.Hide(); stopChild.Show();
            stopping.BeginShutdown(); stopChild.Close();
            Check(attempted && !shown && stopping.IsClosing && !stopHub.IsVisible,
                "Explicit application shutdown allowed the child to return to the hub.");
            stopHub.Close();
        } finally {
            stopping.BeginShutdown();
            if (stopChild != null) stopChild.Close();
            stopHub.Close();
        }
        results.Add("PASS explicit shutdown suppresses child return even before hub Closing; no exception is swallowed and no replacement hub is created during exit.");
    }
    /// <summary>
    /// Works in a "lifecycle" folder under the fixture. The two runtime copies are overwritten if
    /// present, while the ShortcutCase folders used by CommonMigration must not exist yet.
    /// </summary>
    internal static void Run(string fixture, List<string> results) {
        string lifecycle = Path.Combine(fixture, "lifecycle");
        string desktop = Path.Combine(lifecycle, "Desktop");
        string programs = Path.Combine(lifecycle, "Programs");
        string markers = Path.Combine(lifecycle, "Markers");
        string newEntry = Path.Combine(lifecycle, "Runtime one", "VelrelixCollections.exe");
        string laterEntry = Path.Combine(lifecycle, "Runtime two", "VelrelixCollections.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(newEntry));
        Directory.CreateDirectory(Path.GetDirectoryName(laterEntry));
        string source = Assembly.GetExecutingAssembly().Location;
        File.Copy(source, newEntry, true); File.Copy(source, laterEntry, true);
        string game = Path.Combine(lifecycle, "Game", "WELBELIO.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(game));
        // A text file named like the game executable. It is not a valid program, so it serves as
        // an old target that must be rejected as a common entry.
        File.WriteAllText(game, "legacy fixture, not executable");
        string legacy = Path.Combine(desktop, "WELBELIO.lnk");
        // A legacy link to the game with empty arguments. It does not have the generated form, so
        // every later step must leave its bytes unchanged.
        LauncherShortcuts.CreateForTest(legacy, game, Path.GetDirectoryName(game), "");
        byte[] legacyBefore = File.ReadAllBytes(legacy);
        Check(LauncherShortcuts.EnsureCommonAt(newEntry, desktop, programs, markers) == "", "Initial common shortcut creation failed.");
        string desk = Path.Combine(desktop, "VELRELIX + RFAD.lnk");
        string start = Path.Combine(programs, "VELRELIX + RFAD.lnk");
        Link(desk, newEntry); Link(start, newEntry);
        byte[] before = File.ReadAllBytes(desk);
        byte[] beforeStart = File.ReadAllBytes(start);
        // The write time is compared after the next call, to prove that repeating setup with the
        // same runtime writes nothing.
        DateTime time = File.GetLastWriteTimeUtc(desk);
        Check(LauncherShortcuts.EnsureCommonAt(newEntry, desktop, programs, markers) == "" &&
            File.GetLastWriteTimeUtc(desk) == time, "Repeated common initialization rewrites shortcut.");
        // Moving to the second runtime retargets both generated links and backs up their previous
        // bytes under Markers\Backups.
        Check(LauncherShortcuts.EnsureCommonAt(laterEntry, desktop, programs, markers) == "",
            "Updated common entry could not replace owned shortcut.");
        Link(desk, laterEntry); Link(start, laterEntry);
        Check(File.ReadAllBytes(legacy).SequenceEqual(legacyBefore), "Legacy VELRELIX shortcut was changed.");
        string backups = Path.Combine(markers, "Backups");
        Check(File.ReadAllBytes(Path.Combine(backups, DistributionProtocol.Hash(before) + ".lnk")).SequenceEqual(before) &&
            File.ReadAllBytes(Path.Combine(backups, DistributionProtocol.Hash(beforeStart) + ".lnk")).SequenceEqual(beforeStart),
            "Old common shortcuts were not backed up byte-for-byte.");
        // With the Desktop link removed, automatic setup must leave it absent. Only the call with
        // repair = true may restore it.
        File.Delete(desk);
        Check(LauncherShortcuts.EnsureCommonAt(laterEntry, desktop, programs, markers) == "" && !File.Exists(desk),
            "Automatic common setup recreated an intentionally removed shortcut.");
        Check(LauncherShortcuts.EnsureCommonAt(laterEntry, desktop, programs, markers, true) == "",
            "Explicit common shortcut repair failed.");
        Link(desk, laterEntry);
        string fakeMarkers = Path.Combine(lifecycle, "Invalid markers");
        // Uses separate Desktop, Programs and marker folders. The invalid entry must produce a
        // warning before anything is written, shown by the marker folder never being created.
        Check(LauncherShortcuts.EnsureCommonAt(game, Path.Combine(lifecycle, "Bad Desktop"), Path.Combine(lifecycle, "Bad Programs"), fakeMarkers, true) != "" && !Directory.Exists(fakeMarkers),
            "A fake/old game launcher was accepted as a common entry.");
        results.Add("PASS unified shell links target the external current EXE with --collections and safe working directory; update refreshes owned links and preserves byte-identical backups/legacy links; removed links stay removed until explicit repair.");
        CommonMigration(Path.Combine(lifecycle, "migration"), results);
        // Empty arguments, "--collections" and "--root <game folder>" must all be handled by the
        // unified controller when the second argument is false.
        Check(CollectionApplication.HandlesArguments(new string[0], false) &&
            CollectionApplication.HandlesArguments(new string[] { "--collections" }, false) &&
            CollectionApplication.HandlesArguments(new string[] {
                "--root", Path.GetDirectoryName(game) }, false),
            "Normal or accepted-bootstrap --root route bypasses unified controller.");
        // "--root" is not handled when the second argument is true, and "--distribution-test" is
        // never handled.
        Check(!CollectionApplication.HandlesArguments(new string[] {
            "--root", Path.GetDirectoryName(game) }, true) &&
            !CollectionApplication.HandlesArguments(new string[] {
                "--distribution-test", fixture }, false),
            "Process fixture/CLI was routed into unified UI.");
        Window hub = new Window { ShowInTaskbar = false };
        DistributionWindow installer = null;
        try {
            // Creates the hub's native handle without showing it, so the window can act as the
            // installer's owner.
            new WindowInteropHelper(hub).EnsureHandle();
            installer = CollectionApplication.CreateVelrelixInstaller(
                Path.GetDirectoryName(game), hub, true);
            Check(installer.ResumeBootstrap && installer.Owner == hub,
                "Bootstrap installer lost resume intent or parent window.");
        } finally {
            if (installer != null) installer.Close();
            hub.Close();
        }
        WindowLifetime(results);
        // The checks above used only injected folders and must not have set the production Active
        // state.
        Check(!CollectionApplication.Active, "Offscreen lifecycle test activated production shortcuts.");
        results.Add("PASS accepted-bootstrap normalized --root stays in unified routing; installer retains resume flag and hub-owner contract. Loaded/network and actual process self-update are not executed.");
        string selections = Path.Combine(lifecycle, "Selections");
        string oldRoot = Path.Combine(selections, "Old VELRELIX");
        string freshRoot = Path.Combine(selections, "New VELRELIX");
        string sharedRfad = Path.Combine(selections, "RFAD");
        foreach (string fixtureRoot in new string[] { oldRoot, freshRoot, sharedRfad })
            Directory.CreateDirectory(fixtureRoot);
        // A registry file inside the fixture stands in for the real one, so saving a root cannot
        // touch the next real launch.
        string registry = Path.Combine(lifecycle, "Registry", "collections.json");
        // Two keys share one registry file. Saving the "velrelix" root must leave the "rfad" entry
        // as it was.
        CollectionLocations.RememberAt(registry, "velrelix", oldRoot, null);
        CollectionLocations.RememberAt(registry, "rfad", sharedRfad, null);
        // Counts calls to the persist callback, so the rejection cases can prove that a rejected
        // root is never saved.
        int persistCalls = 0;
        Action<string> rememberVelrelix = delegate(string path) { persistCalls++;
            CollectionLocations.RememberAt(registry, "velrelix", path, null); };
        Exception saveError;
        // A valid new root, unrelated to the RFAD folder, must be returned, saved under
        // "velrelix", and leave the "rfad" entry as it was.
        string acceptedRoot = CollectionApplication.AcceptVelrelixRestart(
            oldRoot, freshRoot, sharedRfad, rememberVelrelix, out saveError);
        Check(saveError == null && SamePath(acceptedRoot, freshRoot) &&
            SamePath(CollectionLocations.ReadAt(registry, "velrelix", null), freshRoot) &&
            SamePath(CollectionLocations.ReadAt(registry, "rfad", null), sharedRfad),
            "Completed nested installer root was not retained for the next application launch.");
        byte[] acceptedBytes = File.ReadAllBytes(registry);
        int persistedCount = persistCalls;
        // The RFAD folder itself, a child of it, and its parent are all invalid VELRELIX roots.
        // Each must report an IOException, keep the previous root, skip the persist callback and
        // leave the file unchanged.
        foreach (string invalidRoot in new string[] {
            sharedRfad, Path.Combine(sharedRfad, "Nested VELRELIX"), selections })
        {
            string invalidResult = CollectionApplication.AcceptVelrelixRestart(
                acceptedRoot, invalidRoot, sharedRfad, rememberVelrelix, out saveError);
            Check(saveError is IOException && SamePath(invalidResult, acceptedRoot) &&
                persistCalls == persistedCount &&
                File.ReadAllBytes(registry).SequenceEqual(acceptedBytes),
                "Nested installer accepted same, child or parent RFAD directory.");
        }
        // The RFAD argument is null here, yet RFAD itself is still rejected. The saved "rfad"
        // entry in the registry must therefore be read again at save time.
        string recheckedResult = CollectionApplication.AcceptVelrelixRestart(
            acceptedRoot, sharedRfad, null, rememberVelrelix, out saveError);
        Check(saveError is IOException && SamePath(recheckedResult, acceptedRoot) &&
            File.ReadAllBytes(registry).SequenceEqual(acceptedBytes),
            "Registry RFAD selection was not rechecked while saving restart root.");
        // FileMode.Open requires the .lock file to exist already, as the RememberAt calls above
        // left it. FileShare.None then stops the save from opening it.
        using (FileStream exclusiveLock = new FileStream(
            registry + ".lock", FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
            // Even a valid root must be rejected while the lock is held. The call must report an
            // IOException through saveError, not throw, and keep the accepted root.
            string blockedResult = CollectionApplication.AcceptVelrelixRestart(
                acceptedRoot, oldRoot, sharedRfad, rememberVelrelix, out saveError);
            Check(saveError is IOException && SamePath(blockedResult, acceptedRoot) &&
                File.ReadAllBytes(registry).SequenceEqual(acceptedBytes),
                "Registry write failure escaped or changed the selected root.");
        }
        // Reads back the persisted value to prove that none of the rejected calls changed the next
        // launch.
        Check(SamePath(CollectionLocations.ReadAt(registry, "velrelix", null), freshRoot),
            "A failed restart-root update changed the next launch.");
        results.Add("PASS nested VELRELIX completion persists the new root in an injected registry; next startup reads it and keeps RFAD unchanged. Same/child/parent RFAD paths and registry conflicts are rejected, and a real locked registry fails without throwing or changing the live/persisted selection.");
    }
    /// <summary>
    /// One isolated fixture folder per scenario, with its own Desktop, Programs and Markers folders
    /// and two runtime copies, First and Second. The constructor copies with no overwrite, so a
    /// scenario name used twice in the same fixture throws IOException.
    /// </summary>
    private sealed class ShortcutCase {
        public string Root;
        public string Desktop;
        public string Programs;
        public string Markers;
        public string First;
        public string Second;
        public string Marker;
        /// <summary>
        /// Desk and Start use the same standard file name, but in different folders.
        /// </summary>
        public string Desk { get { return Path.Combine(Desktop, "VELRELIX + RFAD.lnk"); } }
        public string Start { get { return Path.Combine(Programs, "VELRELIX + RFAD.lnk"); } }
        public ShortcutCase(string root, string name) {
            Root = Path.Combine(root, name);
            Desktop = Path.Combine(Root, "Desktop");
            Programs = Path.Combine(Root, "Programs");
            Markers = Path.Combine(Root, "Markers");
            Marker = Path.Combine(Markers, "collections.txt");
            First = Path.Combine(Root, "one", "VelrelixCollections.exe");
            Second = Path.Combine(Root, "two", "VelrelixCollections.exe");
            foreach (string entry in new string[] { First, Second }) {
                Directory.CreateDirectory(Path.GetDirectoryName(entry));
                File.Copy(Assembly.GetExecutingAssembly().Location, entry);
            }
        }
        public string Reconcile(string target) {
            return LauncherShortcuts.ReconcileCommonAt(target, Desktop, Programs, Markers);
        }
        public string Ensure(string target, bool repair = false) {
            return LauncherShortcuts.EnsureCommonAt(target, Desktop, Programs, Markers, repair);
        }
        /// <summary>
        /// Writes a version 1 marker as UTF-8 without BOM. It holds the header line and a single
        /// target path, so tests can start from a state made before version 2.
        /// </summary>
        public void V1(string target) {
            Directory.CreateDirectory(Markers);
            File.WriteAllText(Marker, "collections-shortcuts-v1\n" + target + "\n",
                new UTF8Encoding(false));
        }
    }
}
