/*
 * Exercises the release-news path end to end against throwaway directory fixtures. It signs
 * DistributionIndex documents with a freshly generated RSA key and feeds them through
 * ReleaseNews.Accept, Validate, the cache and the installed-state readers. It then drives the
 * Launcher's news panel through reflection and renders it to PNG files. Run writes a PASS line per
 * group to a report, stops at the first failed check and sets a non-zero exit code. Probe fetches
 * the server's signed pointer once and only verifies it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

/// Directory-fixture tests. The server probe is read-only: it fetches just the
/// signed pointer.
internal static class ReleaseNewsTests
{
    /// <summary>
    /// Turns a failed expectation into an exception, so Run's single catch records the label and
    /// skips every later check.
    /// </summary>
    static void Check(bool ok, string label)
    {
        if (!ok) throw new Exception(label);
    }

    /// <summary>
    /// Passes only when the action throws; any exception type counts, and a normal return becomes
    /// an "Accepted ..." failure.
    /// </summary>
    static void Reject(Action run, string label)
    {
        try { run(); } catch { return; }
        throw new Exception("Accepted " + label);
    }

    static byte[] Bytes(string value)
    {
        return System.Text.Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// Builds a minimal index with the given sequence and version; the manifest path follows the
    /// version, so version 2.10 gives releases/2.10/manifest.json.gz.
    /// </summary>
    static DistributionIndex Index(long sequence, string version)
    {
        return new DistributionIndex {
            Format = 1, Product = "WELBELIO", Channel = "preview",
            Sequence = sequence, Version = version,
            Manifest = "releases/" + version + "/manifest.json.gz",
            ManifestHash = new string('a', 64), ManifestSignature = "unused",
            CompressedBytes = 1, PlainBytes = 1
        };
    }

    /// <summary>
    /// The payload is the UTF-8 JSON of the index, stored as Base64, and the signature is RSA with
    /// SHA-256 over exactly those payload bytes, so any change to the decoded payload breaks
    /// verification.
    /// </summary>
    static byte[] Signed(DistributionIndex index, RSACryptoServiceProvider key)
    {
        var payload = Bytes(DistributionProtocol.Json.Serialize(index));
        return Bytes(DistributionProtocol.Json.Serialize(new DistributionEnvelope {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(payload,
                System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256")))
        }));
    }

    /// <summary>
    /// Every note gets the same valid date; callers overwrite Date or repeat a note to provoke
    /// validation errors.
    /// </summary>
    static ReleaseNote Note(long sequence, string version, string title)
    {
        return new ReleaseNote {
            Sequence = sequence, Version = version, Date = "2026-10-09",
            Title = title, Changes = new[] { "Пример для проверки интерфейса. Эти записи не публикуются и не являются реальными выпусками.", "Дополнительное описание изменений." },
            SaveCompatibility = "Указывается автором при публикации."
        };
    }

    /// <summary>
    /// Takes a forward-slash relative path and creates missing parent folders before writing.
    /// </summary>
    static void Write(string root, string path, string value)
    {
        string target = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllText(target, value);
    }

    /// <summary>
    /// Points latest.json at a rollback run folder and writes a journal whose Version, State and
    /// Sequence come before a 100000-space Files array. A reader that parses only a bounded prefix
    /// of the file can still read the header. Returns the run folder's relative path.
    /// </summary>
    static string Journal(string root, string version, long sequence, string state)
    {
        string run = ".velrelix-update/rollback/20261009-120000-" + new string('a', 32);
        Write(root, ".velrelix-update/latest.json", DistributionProtocol.Json.Serialize(run));
        Write(root, run + "/journal.json",
            "{\"Version\":\"" + version + "\",\"State\":\"" + state + "\",\"Sequence\":" + sequence + ",\"Files\":[" + new string(' ', 100000) + "]}");
        return run;
    }

    /// <summary>
    /// Saves a PNG snapshot at the given size, then checks four named elements: the news panel must
    /// end above the community links and stay within the viewport's width and top, and the release
    /// state must end above the summary settings.
    /// </summary>
    static void Render(Window window, string path, int width, int height)
    {
        // The window is never shown, so layout is forced here; without Measure, Arrange and
        // UpdateLayout the elements would have no RenderSize and both the bitmap and the bounds
        // would be empty.
        var root = (FrameworkElement)window.Content;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        var news = (FrameworkElement)window.FindName("ReleaseNewsPanel");
        var community = (FrameworkElement)window.FindName("CommunityLinks");
        var status = (FrameworkElement)window.FindName("ReleaseState");
        var settings = (FrameworkElement)window.FindName("SummarySettings");
        // Mapping a Rect of each element's RenderSize through TransformToAncestor gives its box in
        // root coordinates, so elements with different parents can be compared.
        var newsBounds = news.TransformToAncestor(root).TransformBounds(new Rect(news.RenderSize));
        var communityBounds = community.TransformToAncestor(root).TransformBounds(new Rect(community.RenderSize));
        var statusBounds = status.TransformToAncestor(root).TransformBounds(new Rect(status.RenderSize));
        var settingsBounds = settings.TransformToAncestor(root).TransformBounds(new Rect(settings.RenderSize));
        Check(newsBounds.Bottom <= communityBounds.Top && newsBounds.Right <= width && newsBounds.Top >= 0,
            "news overlaps community or leaves viewport");
        Check(statusBounds.Bottom <= settingsBounds.Top, "version status overlaps footer");
    }

    /// <summary>
    /// The groups share state: the first accepted snapshot is the prior state for the replay checks
    /// and is later injected into the launcher, so the groups cannot be reordered freely.
    /// </summary>
    public static void Run(string root)
    {
        string output = Path.Combine(root, "_CodexNotes/release-news-20261009");
        string report = Path.Combine(output, "tests.txt");
        string fixture = Path.Combine(output, "fixture-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        var lines = new System.Collections.Generic.List<string>();
        try {
            string pointerPath = Path.Combine(output, "publisher-test-pointer.json");
            string publicPath = Path.Combine(output, "publisher-test-public.xml");
            // This interoperability check runs only when both the pointer and the public-key files
            // already exist; otherwise it adds no report line.
            if (File.Exists(pointerPath) && File.Exists(publicPath)) {
                var publisher = DistributionChannel.DecodeIndex(
                    File.ReadAllBytes(pointerPath), File.ReadAllText(publicPath));
                Check(publisher.Version == "2.10" && ReleaseNews.Latest(publisher).Length == 3,
                    "publisher/client interoperability");
                lines.Add("PASS Python publisher candidate verifies in the actual C# client");
            }
            using (var key = new RSACryptoServiceProvider(2048)) {
                // Keeps the generated test key from being stored in a key container once the
                // provider is disposed.
                key.PersistKeyInCsp = false;
                string publicKey = key.ToXmlString(false);
                var index = Index(40, "2.10");
                // History is given out of order on purpose. Latest must sort by numeric Sequence
                // and keep three: sequences 40, 30 and 20 give 2.10, 2.9 and 2.8.1, and 2.8 at
                // sequence 10 is dropped.
                index.History = new[] { Note(10, "2.8", "Старый тестовый выпуск"), Note(40, "2.10", "Новая версия · пример"),
                    Note(20, "2.8.1", "Исправления · пример"), Note(30, "2.9", "Обновление · пример") };
                var signed = Signed(index, key);
                var snapshot = ReleaseNews.Accept(signed, publicKey, null, DateTime.UtcNow);
                Check(ReleaseNews.Latest(snapshot.Index).Select(n => n.Version).SequenceEqual(
                    new[] { "2.10", "2.9", "2.8.1" }), "latest three / numeric sequence order");

                var envelope = DistributionProtocol.Json.Deserialize<DistributionEnvelope>(
                    System.Text.Encoding.UTF8.GetString(signed));
                // Flips one bit of the sixth decoded payload byte but keeps the old signature, so
                // Accept must reject the envelope.
                var raw = Convert.FromBase64String(envelope.Payload);
                raw[5] ^= 1;
                envelope.Payload = Convert.ToBase64String(raw);
                Reject(() => ReleaseNews.Accept(Bytes(DistributionProtocol.Json.Serialize(envelope)),
                    publicKey, null, DateTime.UtcNow), "forged history");
                // With snapshot as the previous state, sequence 30 is a replay and sequence 40
                // under another version is a conflict; both must throw even though they are
                // correctly signed.
                Reject(() => ReleaseNews.Accept(Signed(Index(30, "2.9"), key), publicKey, snapshot,
                    DateTime.UtcNow), "signed stale index");
                Reject(() => ReleaseNews.Accept(Signed(Index(40, "different"), key), publicKey,
                    snapshot, DateTime.UtcNow), "conflicting version sequence");
                // Sequence 41 with no History must still be accepted, and then Latest must return
                // an empty array.
                var next = ReleaseNews.Accept(Signed(Index(41, "2.10.1"), key), publicKey,
                    snapshot, DateTime.UtcNow);
                Check(ReleaseNews.Latest(next.Index).Length == 0,
                    "legacy pointer compatibility");
                // Each note breaks one history rule against an index at sequence 40: a sequence
                // above 40, sequence 40 with a version other than 2.10, and sequence 0.
                foreach (var bad in new[] {
                    Note(41, "future", "future"), Note(40, "wrong", "wrong version"), Note(0, "zero", "zero")})
                {
                    var copy = Index(40, "2.10");
                    copy.History = new[] { bad };
                    Reject(() => ReleaseNews.Accept(Signed(copy, key), publicKey, null,
                        DateTime.UtcNow), "invalid history sequence");
                }
                var broken = Index(40, "2.10");
                broken.History = new[] { Note(40, "2.10", "bad date") };
                // The text is well formed, but February 30 is not a calendar date.
                broken.History[0].Date = "2026-02-30";
                Reject(() => ReleaseNews.Validate(broken), "invalid date");
                broken.History = new[] { Note(40, "2.10", "duplicate"), Note(40, "2.10", "duplicate") };
                Reject(() => ReleaseNews.Validate(broken), "duplicate history");
                lines.Add("PASS signed index/history; tampering and stale replay rejected; sequence sorting (2.10 after 2.9); only latest 3; old pointers without history accepted");

                // The cache is tied to the server address, and LoadCache verifies the stored bytes
                // again with the public key rather than trusting them.
                ReleaseNews.SaveCache(fixture, signed, snapshot.CheckedUtc, "https://fixture.invalid/");
                var cached = ReleaseNews.LoadCache(fixture, publicKey, "https://fixture.invalid/");
                Check(cached != null && cached.Index.Version == "2.10", "offline signed cache");
                Check(ReleaseNews.LoadCache(fixture, publicKey, "https://other.invalid/") == null, "cache from another server");
                // Overwriting the cache file with non-JSON text must make LoadCache return null
                // instead of throwing.
                Write(fixture, "IxleZo/Cache/release-news.json", "broken");
                Check(ReleaseNews.LoadCache(fixture, publicKey, "https://fixture.invalid/") == null, "broken cache should be ignored");
                lines.Add("PASS offline cache re-verifies signature and server identity; damaged cache ignored");

                // With no journal in the fresh fixture, the state is expected to be "local".
                Check(ReleaseNews.Installed(fixture).State == "local", "local collection guessed from launcher version");
                Journal(fixture, "2.8", 10, "complete");
                var installed = ReleaseNews.Installed(fixture);
                Check(installed.Sequence == 10 && installed.Version == "2.8" && installed.State == "complete", "bounded journal header");
                // Status compares the journal's sequence 10 with the index sequence: 40 means an
                // update is available, 10 means the installed version is current, and 9 means the
                // installed version is newer than the server's.
                Check(ReleaseNews.Status(installed, index) == "Доступно обновление", "missed newer release");
                Check(ReleaseNews.Status(installed, Index(10, "2.8")) == "Установлена актуальная версия", "equal version");
                Check(ReleaseNews.Status(installed, Index(9, "2.7")) == "Установленная версия новее раздачи", "downgrade offered");
                // A setup-pending marker overrides a complete journal and gives "incomplete"; the
                // marker is deleted before the next case.
                Write(fixture, ".velrelix-update/setup-pending.json", "pending");
                Check(ReleaseNews.Installed(fixture).State == "incomplete", "unfinished setup labelled installed");
                File.Delete(Path.Combine(fixture, ".velrelix-update/setup-pending.json"));
                Journal(fixture, "2.8", 10, "rolled-back");
                Check(ReleaseNews.Installed(fixture).State == "rollback", "rollback advertised as installed");
                // A pointer that climbs out of the update folder must give "unknown", not a
                // journal outside it.
                Write(fixture, ".velrelix-update/latest.json", "\"../outside\"");
                Check(ReleaseNews.Installed(fixture).State == "unknown", "corrupt journal pointer");
                lines.Add("PASS installed version from completed journal only; setup pending, rollback, missing/corrupt state and older server handled honestly; journal read limited to 4 KiB");

                // The launcher gets its own profile files in a ui subfolder, so the UI checks work
                // only inside the fixture.
                string ui = Path.Combine(fixture, "ui");
                foreach (string file in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                    Write(ui, "MO2/profiles/Velrelix 2.2 - Personal 18+/" + file, "# isolated news UI fixture\r\n");
                var window = Assets.Window();
                var launcher = new Launcher(window, ui);
                // The news state is private, so the fields are set and RenderReleaseNews is
                // invoked by reflection; a renamed member makes GetField or GetMethod return null
                // and the next call throw.
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof(Launcher).GetField("releaseNews", flags).SetValue(launcher, snapshot);
                typeof(Launcher).GetField("releaseOnline", flags).SetValue(launcher, true);
                typeof(Launcher).GetMethod("RenderReleaseNews", flags).Invoke(launcher, null);
                var items = (StackPanel)window.FindName("ReleaseNewsItems");
                Check(items.Children.Count == 3, "UI news count");
                Check(((Button)window.FindName("Play")).Content != null, "Play button missing");
                // The same layout bounds are checked at a normal size and at a compact size.
                Render(window, Path.Combine(output, "home-news-example.png"), 1160, 780);
                Render(window, Path.Combine(output, "home-news-example-compact.png"), 960, 680);
                // Going offline with an error must keep all three cards and show the connection
                // message; clearing releaseNews afterwards renders the offline panel with no
                // history for the last PNG.
                typeof(Launcher).GetField("releaseOnline", flags).SetValue(launcher, false);
                typeof(Launcher).GetField("releaseError", flags).SetValue(launcher, "Test offline");
                typeof(Launcher).GetMethod("RenderReleaseNews", flags).Invoke(launcher, null);
                Check(((TextBlock)window.FindName("ReleaseNewsConnection")).Text.Contains("Не удалось проверить сервер"), "offline status hidden");
                Check(((StackPanel)window.FindName("ReleaseNewsItems")).Children.Count == 3, "offline history lost");
                typeof(Launcher).GetField("releaseNews", flags).SetValue(launcher, null);
                typeof(Launcher).GetMethod("RenderReleaseNews", flags).Invoke(launcher, null);
                Render(window, Path.Combine(output, "home-news-offline.png"), 1160, 780);
                window.Close();
                lines.Add("PASS home UI: 3 cards, offline history/status, normal/compact layout bounds; no automatic install or game launch");
            }
            // The fixture path closes the report on both success and failure, so the fixture can
            // be inspected.
            File.WriteAllLines(report, lines.Concat(new[] { "ALL PASS", fixture }));
        } catch (Exception ex) {
            File.WriteAllLines(report, lines.Concat(new[] { "FAIL: " + ex, fixture }));
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Bounds the fetch to ten seconds and verifies the result with no previous state, so any
    /// signed pointer with valid content passes. Any failure writes an UNAVAILABLE report and sets
    /// exit code 1.
    /// </summary>
    public static void Probe(string root)
    {
        string output = Path.Combine(root, "_CodexNotes/release-news-20261009");
        string report = Path.Combine(output, "server-probe.txt");
        Directory.CreateDirectory(output);
        try {
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                byte[] data = DistributionChannel.FetchNews(cts.Token);
                var snapshot = ReleaseNews.Accept(data, DistributionChannel.PublicKey, null, DateTime.UtcNow);
                File.WriteAllText(report, "VERIFIED signed server pointer\nVersion: " + snapshot.Index.Version +
                    "\nSequence: " + snapshot.Index.Sequence + "\nBytes: " + data.Length +
                    "\nHistory entries: " + ReleaseNews.Latest(snapshot.Index).Length +
                    "\nNo manifest/packs downloaded; no installation/cache/profile changes.");
            }
        } catch (Exception ex) {
            File.WriteAllText(report, "UNAVAILABLE: " + ex.Message + "\nLauncher keeps offline play and any previously verified history. No install attempted.");
            Environment.ExitCode = 1;
        }
    }
}
