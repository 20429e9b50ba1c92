/*
 * Runs a self-contained check suite for the launcher self-update path. The first failed check
 * throws IOException; otherwise a pass summary with the check count is written to result.txt under
 * root. A fresh RSA key signs a descriptor of the running executable, and a fake transport serves
 * that envelope and payload, so no network is used. The checks run in order on shared, mutated
 * state: metadata check, offline fallback, lower-sequence rejection, cancellation, preparing and
 * starting a collections-only restart, and bootstrap argument parsing. It ends with the update
 * gate and the hub window laid out offscreen and saved as PNG files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

internal static class LauncherUpdateSeparationTests
{
    /// <summary>
    /// Reset at the start of Run and incremented only by passing checks; the final summary reports
    /// it.
    /// </summary>
    private static int checks;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// A failure throws instead of recording, so Run stops before result.txt is written.
    /// </summary>
    private static void Check(bool ok, string text)
    {
        if (!ok) throw new IOException(text);
        checks++;
    }

    /// <summary>
    /// Passes only when the action throws IOException. Other exception types escape and abort Run,
    /// and a call that returns normally fails the check.
    /// </summary>
    private static void Reject(Action action, string text)
    {
        var rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Check(rejected, text);
    }

    /// <summary>
    /// The descriptor is serialized to UTF-8 JSON, and those exact bytes are both base64-encoded
    /// into Payload and signed with RSA over SHA-256 into Signature. Mutating the descriptor later
    /// has no effect until it is signed again, which is why each Sequence edit below is followed by
    /// a new Sign call.
    /// </summary>
    private static byte[] Sign(LauncherUpdateDescriptor d, RSACryptoServiceProvider key)
    {
        var raw = Encoding.UTF8.GetBytes(Json.Serialize(d));
        return Encoding.UTF8.GetBytes(Json.Serialize(new LauncherUpdateEnvelope {
            Payload = Convert.ToBase64String(raw),
            Signature = Convert.ToBase64String(key.SignData(raw, CryptoConfig.MapNameToOID("SHA256")))
        }));
    }

    /// <summary>
    /// The read and download counters let the checks prove whether a call fetched only metadata or
    /// the executable too. Offline makes descriptor reads throw IOException, while Download keeps
    /// working.
    /// </summary>
    private sealed class Transport : ILauncherUpdateTransport
    {
        public byte[] Envelope;
        public byte[] Payload;
        public int Reads, Downloads;
        public bool Offline;

        public byte[] ReadDescriptor(Uri uri, CancellationToken stop)
        {
            // The token is checked before Reads increments, so a pre-cancelled call leaves the
            // counter unchanged; the cancellation check relies on that.
            stop.ThrowIfCancellationRequested();
            Reads++;
            if (Offline) throw new IOException("offline fixture");
            return Envelope;
        }

        public void Download(Uri uri, string path, long bytes, CancellationToken stop)
        {
            stop.ThrowIfCancellationRequested();
            Downloads++;
            // Writes the launcher's own bytes, so the downloaded file matches the descriptor's
            // Bytes and Sha256.
            File.WriteAllBytes(path, Payload);
        }
    }

    internal static void Run(string root)
    {
        checks = 0;
        Directory.CreateDirectory(root);
        // The GUID suffix gives every run its own fixture folder, so an earlier run's cache is
        // never reused.
        var fixture = Path.Combine(root, "launcher-only-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        using (var key = new RSACryptoServiceProvider(2048))
        {
            // Keeps the generated key out of the key container; it exists only for this run.
            key.PersistKeyInCsp = false;
            var executable = Assembly.GetExecutingAssembly().Location;
            var bytes = File.ReadAllBytes(executable);
            // Describing the running executable makes the size and hash genuine and makes the
            // descriptor version equal the running version, which the equal-version check depends
            // on.
            var version = LauncherSelfUpdate.FileVersion(executable);
            var desc = new LauncherUpdateDescriptor {
                Format = 1, Product = LauncherSelfUpdate.Product, Purpose = LauncherSelfUpdate.Purpose,
                Channel = LauncherSelfUpdate.Channel, Version = version.ToString(4), Sequence = 100,
                Bytes = bytes.Length, Sha256 = DistributionProtocol.Hash(bytes),
                Url = LauncherSelfUpdate.PayloadUrl(version)
            };
            var transport = new Transport { Envelope = Sign(desc, key), Payload = bytes };
            var env = new LauncherUpdateEnvironment {
                CurrentExecutable = executable, CacheRoot = Path.Combine(fixture, "cache"),
                Endpoint = new Uri(LauncherSelfUpdate.LauncherMetadataUrl), PublicKey = key.ToXmlString(false),
                Transport = transport, CurrentVersionOverride = new Version(0, 0, 0, 1),
                StartProcess = delegate(ProcessStartInfo p) { throw new Exception("No real process allowed"); }
            };

            var first = LauncherSelfUpdate.Check(env, CancellationToken.None);
            Check(first.UpdateAvailable && first.CheckedOnline && first.AvailableVersion == desc.Version,
                "Signed metadata update is visible independently");
            // A background check must read the descriptor once, download nothing, and leave no
            // .exe anywhere under the cache.
            Check(transport.Reads == 1 && transport.Downloads == 0 &&
                !Directory.GetFiles(env.CacheRoot, "*.exe", SearchOption.AllDirectories).Any(),
                "Background check must not fetch an executable");
            transport.Offline = true;
            var offline = LauncherSelfUpdate.Check(env, CancellationToken.None);
            // With reads failing, the check is still expected to report the update from the first
            // check's signed data, marked as not online and carrying a non-empty notice.
            Check(offline.UpdateAvailable && !offline.CheckedOnline && offline.Notice.Length > 0 &&
                transport.Downloads == 0, "Offline signed cache retains honest update visibility");
            transport.Offline = false;

            // Sequence 99 is below the 100 already accepted, so even a validly signed descriptor
            // must be rejected with IOException.
            desc.Sequence = 99;
            transport.Envelope = Sign(desc, key);
            Reject(delegate { LauncherSelfUpdate.Check(env, CancellationToken.None); },
                "Signed metadata downgrade must not be shown as latest");
            desc.Sequence = 100;
            transport.Envelope = Sign(desc, key);
            // Without the override, the comparison uses the real running version, which equals
            // desc.Version, so no update is reported.
            env.CurrentVersionOverride = null;
            Check(!LauncherSelfUpdate.Check(env, CancellationToken.None).UpdateAvailable,
                "Equal actual running version has no update");

            using (var cancel = new CancellationTokenSource())
            {
                // The token is already cancelled, so Check must throw OperationCanceledException
                // without touching the transport; Reads must stay at this snapshot.
                var before = transport.Reads;
                cancel.Cancel();
                var cancelled = false;
                try { LauncherSelfUpdate.Check(env, cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                Check(cancelled && before == transport.Reads, "Cancelled check does not fetch");
            }

            env.CurrentVersionOverride = new Version(0, 0, 0, 1);
            var starts = 0; ProcessStartInfo captured = null;
            // Replaces the throwing delegate with a recorder that returns true, so Start can be
            // observed without launching anything.
            env.StartProcess = delegate(ProcessStartInfo p) { starts++; captured = p; return true; };
            var prepared = LauncherSelfUpdate.PrepareCollections(env, CancellationToken.None, null);
            // An empty Source and false full-check and install flags are the collections-only
            // shape; the restart target is verified through the captured arguments below.
            Check(prepared.RestartRequired && prepared.Plan.CollectionsOnly && prepared.Plan.Source == "" &&
                !prepared.Plan.FullVerification && !prepared.Plan.InstallAfterCheck,
                "Launcher-only preparation never implies game work");
            LauncherSelfUpdate.Start(prepared.Plan);
            Check(starts == 1 && captured.Arguments.EndsWith(" --launcher-target collections", StringComparison.Ordinal) &&
                !captured.UseShellExecute, "Verified launch includes explicit common-screen destination");

            // Mimics the restarted launcher: the prepared executable, with the same cache and
            // public key, and no transport.
            var child = new LauncherUpdateEnvironment {
                CurrentExecutable = prepared.Plan.Executable, CacheRoot = env.CacheRoot,
                PublicKey = env.PublicKey
            };
            // Flags and values alternate, so indexes 1, 7, 9, 11 and 13 hold root, source, full,
            // install and target. The loop below mutates exactly these slots.
            var args = new[] { "--root", env.CacheRoot, "--launcher-bootstrap", desc.Sha256,
                "--launcher-parent", "123", "--launcher-source", "", "--launcher-full", "0",
                "--launcher-install", "0", "--launcher-target", "collections" };
            var waited = 0;
            // The delegate records which parent process id the child would wait for; 123 comes
            // from the arguments.
            var result = LauncherSelfUpdate.AcceptBootstrapArguments(args, child, false, delegate(int p) { waited = p; });
            Check(result.SequenceEqual(new[] { "--collections" }) && waited == 123,
                "Trusted common handoff returns only chooser args, no game root");
            // Take(12) drops the target pair. The root is then pointed at a folder that does not
            // exist, and full and install are set to 1. The check expects only the absolute root
            // back and the folder still absent afterwards.
            var gameArgs = args.Take(12).ToArray();
            gameArgs[1] = Path.Combine(fixture, "uninstalled-game");
            gameArgs[9] = "1"; gameArgs[11] = "1";
            result = LauncherSelfUpdate.AcceptBootstrapArguments(gameArgs, child, false, delegate(int p) { waited = p; });
            Check(result.SequenceEqual(new[] { "--root", Path.GetFullPath(gameArgs[1]) }) &&
                !Directory.Exists(gameArgs[1]), "Legacy root/full/install bootstrap still routes installation without writes during acceptance");
            // Each case breaks one field: a non-empty source (the fixture path), full or install
            // set to 1, or an unknown target. Every case must throw before the parent-wait
            // delegate runs, so waited stays 0.
            foreach (var index in new[] { 7, 9, 11, 13 })
            {
                var bad = (string[])args.Clone();
                bad[index] = index == 13 ? "rfad" : index == 7 ? fixture : "1";
                waited = 0;
                Reject(delegate { LauncherSelfUpdate.AcceptBootstrapArguments(bad, child, false, delegate(int p) { waited = p; }); },
                    "Contradictory/unknown launcher-only intent rejected");
                Check(waited == 0, "Invalid intent never waits for parent");
            }
            // The argument builder is expected to refuse the same contradiction rather than
            // produce it.
            Reject(delegate { LauncherSelfUpdate.Arguments(fixture, desc.Sha256, 123, "", true, false, true); },
                "Arguments reject launcher-only plus full game check");
            // A target flag with no bootstrap hash or parent id must be rejected.
            Reject(delegate {
                LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--collections", "--launcher-target", "collections" }, child, false, null);
            }, "Unauthenticated standalone target flag rejected");

            // All seven flags false is the only allowed case. The loop then sets exactly one flag
            // per pass, proving that each gate alone blocks the update.
            Check(CollectionApplication.CanUpdateLauncher(false, false, false, false, false, false, false), "Idle common updater allowed");
            for (int blocked = 0; blocked < 7; blocked++)
            {
                var gates = new bool[7]; gates[blocked] = true;
                Check(!CollectionApplication.CanUpdateLauncher(gates[0], gates[1], gates[2], gates[3], gates[4], gates[5], gates[6]),
                    "Common update blocked by each busy/lifecycle gate");
            }

            var state = new CollectionCardState {
                Id = "velrelix", Title = "VELRELIX", Installed = true, InstalledVersion = "2.4.6", Status = "Готово к игре"
            };
            var partner = new CollectionCardState {
                Id = "rfad", Title = "RFAD", Installed = true, InstalledVersion = "1.0.6", Status = "Готово к игре"
            };
            // The window is closed in finally even when a check throws.
            var window = new CollectionHubWindow(state, partner);
            try
            {
                var dispatches = 0;
                window.LauncherUpdateRequested += delegate { dispatches++; };
                window.SetLauncherUpdate(first, false, false, null, true);
                var host = (FrameworkElement)window.Content;
                // Measuring and arranging by hand at 980x650 lays out the content without showing
                // the window, so bounds and rendering are available offscreen.
                host.Measure(new Size(980, 650)); host.Arrange(new Rect(0, 0, 980, 650)); host.UpdateLayout();
                // Single throws if the named element is missing or duplicated, which also fails
                // the run.
                var button = Find<Button>(host).Single(delegate(Button x) { return x.Name == "CommonLauncherUpdate"; });
                var versionLabel = Find<TextBlock>(host).Single(delegate(TextBlock x) { return x.Name == "CommonLauncherVersion"; });
                Check(button.IsEnabled && (string)button.Content == "Обновить лаунчер" && versionLabel.Text.StartsWith("Лаунчер "),
                    "Common version/action is labelled separately from both game cards");
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(dispatches == 1, "Common action dispatch is separate");
                var actionBounds = button.TransformToAncestor(host).TransformBounds(new Rect(button.RenderSize));
                // The button's bounds, mapped into host coordinates, must lie within the 980-pixel
                // width and the top 66 pixels.
                Check(actionBounds.Left >= 0 && actionBounds.Right <= 980 && actionBounds.Top >= 0 && actionBounds.Bottom <= 66,
                    "Common update action fits minimum-width header");
                // Passing true as the third argument switches the button to its busy caption and
                // disables it. Passing false as the last argument also disables it, as the next
                // check shows.
                window.SetLauncherUpdate(first, false, true, "Скачиваем лаунчер…", true);
                Check(!button.IsEnabled && (string)button.Content == "Обновляем…", "Busy updater has no duplicate action");
                window.SetLauncherUpdate(first, false, false, null, false);
                Check(!button.IsEnabled, "Game busy disables common updater");
                var texts = Find<TextBlock>(host).Select(delegate(TextBlock x) { return x.Text; }).ToArray();
                Check(texts.Contains("2.4.6") && texts.Contains("1.0.6"), "Launcher status did not overwrite collection versions");
                window.SetLauncherUpdate(first, false, false, null, true);
                // Renders the final enabled state to PNG under root, then re-lays out and renders
                // at widths 1160 and 1240 with height 780.
                var bitmap = new RenderTargetBitmap(980, 650, 96, 96, PixelFormats.Pbgra32); bitmap.Render(host);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var file = File.Create(Path.Combine(root, "launcher-update-hub.png"))) encoder.Save(file);
                foreach (var width in new[] { 1160, 1240 })
                {
                    host.Measure(new Size(width, 780)); host.Arrange(new Rect(0, 0, width, 780)); host.UpdateLayout();
                    var responsive = new RenderTargetBitmap(width, 780, 96, 96, PixelFormats.Pbgra32); responsive.Render(host);
                    var responsiveEncoder = new PngBitmapEncoder(); responsiveEncoder.Frames.Add(BitmapFrame.Create(responsive));
                    using (var file = File.Create(Path.Combine(root, "launcher-update-hub-" + width + ".png"))) responsiveEncoder.Save(file);
                }
            }
            finally { window.Close(); }
        }
        // Reached only when no check threw; UTF8Encoding(false) writes the file without a
        // byte-order mark.
        File.WriteAllText(Path.Combine(root, "result.txt"),
            "PASS " + checks + " launcher update separation checks: signed metadata-only check, offline cache, downgrade refusal, explicit launcher-only trusted bootstrap, unchanged legacy intent, lifecycle gates, offscreen common version/action. No network, ordinary Main, live game or actual child launch.",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// A lazy depth-first walk of the visual tree that yields the root before its children, so
    /// results reflect the tree at enumeration time.
    /// </summary>
    private static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T found) yield return found;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var item in Find<T>(VisualTreeHelper.GetChild(root, i))) yield return item;
    }
}
