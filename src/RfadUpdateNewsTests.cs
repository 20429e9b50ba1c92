/*
 * Runs a self-contained check suite over the signed update-news decoder, the status view built
 * from it, pack metadata validation and the signed cache, and writes the result to a text file.
 * Feeds are built from a fixture, signed with a throwaway RSA key into an envelope, then fed to
 * Decode or LoadAt, with or without a previous snapshot. Describe then combines a snapshot with a
 * catalogue and install state. Every assertion goes through Check or Reject, which share the
 * static counter, so the PASS or FAIL line reports how many assertions passed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Threading;

internal static class RfadUpdateNewsTests
{
    /// <summary>
    /// Fixed UTC instant used as the clock, so generated timestamps, staleness and future-time
    /// limits are deterministic.
    /// </summary>
    static readonly DateTime Now = new DateTime(2026, 10, 20, 20, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Count of passed assertions; reset at the start of Run and written into the result file.
    /// </summary>
    static int checks;

    /// <summary>
    /// Returns 64 copies of one character, the length of a hex SHA-256 digest, so revision and
    /// manifest fields pass shape checks while staying distinct per letter.
    /// </summary>
    static string Hash(char c) { return new string(c, 64); }
    /// <summary>
    /// Throws on the first failed assertion, which ends the run in Run's catch; it counts only
    /// successes.
    /// </summary>
    static void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }
    static void Reject(Action action, string message)
    {
        bool rejected = false;
        // Only IOException counts as a rejection; any other exception escapes and fails the whole
        // run, so the code under test must reject with IOException.
        try { action(); } catch (IOException) { rejected = true; }
        Check(rejected, message);
    }

    internal static RfadUpdateNewsFeed Fixture(DateTime now)
    {
        // Invariant culture with a literal Z keeps the text independent of the machine's locale;
        // the same string fills all three timestamps.
        string generated = now.ToUniversalTime().ToString(
            "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Baseline valid feed: format 1, sequence 1, one author history entry, and pack version,
        // sequence and manifest hash equal to Catalogue's defaults so the pack identity matches
        // unless a test changes it.
        return new RfadUpdateNewsFeed { Format = 1, Product = "RFAD-News", Sequence = 1,
            GeneratedUtc = generated,
            Author = new RfadAuthorNews { Status = "ok", CheckedUtc = generated,
                LastSuccessUtc = generated,
                Version = "20.10", Revision = Hash('a'), Date = "2026-10-20",
                Title = "Мини-исправления RFAD",
                Summary = "Исправления идеального блока и задания.",
                History = new[] { new RfadAuthorNewsEntry {
                    Id = "rfad:2026-10-20:20.10", Version = "20.10",
                    Date = "2026-10-20", Title = "Мини-исправления RFAD",
                    Changes = new[] { "Исправлен звук блока." } } } },
            Pack = new RfadPackNews { Status = "ok", Version = "1.0.2", Sequence = 2,
                ManifestHash = Hash('b'), History = new ReleaseNote[0] } };
    }

    static RfadIndex Catalogue(long sequence = 2, string version = "1.0.2")
    {
        // The manifest hash always equals the fixture's pack hash; tests change it afterwards to
        // simulate drift.
        return new RfadIndex { Sequence = sequence, Version = version, ManifestHash = Hash('b') };
    }

    static byte[] Signed(RfadUpdateNewsFeed feed, RSACryptoServiceProvider rsa)
    {
        // The signature covers exactly these UTF-8 bytes, so any re-serialization of a changed
        // feed needs a new signature.
        byte[] payload = Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(feed));
        // The payload travels as base64 beside an RSA signature over the SHA-256 of the payload,
        // and the whole envelope is serialized again as JSON.
        string envelope = DistributionProtocol.Json.Serialize(new DistributionEnvelope {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(rsa.SignData(payload,
                CryptoConfig.MapNameToOID("SHA256"))),
        });
        return Encoding.UTF8.GetBytes(envelope);
    }

    static RfadNewsSnapshot Snapshot(RfadUpdateNewsFeed feed, RSACryptoServiceProvider rsa,
        RfadNewsSnapshot previous = null, DateTime? now = null)
    {
        byte[] bytes = Signed(feed, rsa);
        // Decodes with the public half of the signing key, so only schema and sequence rules can
        // reject; previous enables the rollback checks.
        return RfadUpdateNews.Decode(bytes, rsa.ToXmlString(false),
            previous, now ?? Now);
    }

    static RfadUpdateNewsState View(RfadNewsSnapshot news, RfadIndex catalogue,
        string installed = "1.0.2", long sequence = 2, bool checkedCatalogue = true,
        bool failedCatalogue = false, bool failedNews = false, DateTime? now = null)
    {
        // Defaults describe an installed pack that equals Catalogue's defaults: version 1.0.2,
        // sequence 2, catalogue checked and no failures.
        return RfadUpdateNews.Describe(news, catalogue, installed, sequence,
            checkedCatalogue, failedCatalogue, failedNews, false, now ?? Now);
    }

    static ReleaseNote[] Notes(long seq = 2, string version = "1.0.2")
    {
        // One release note whose version and sequence can be set to match or exceed the installed
        // pack.
        return new[] { new ReleaseNote { Version = version, Sequence = seq,
            Date = "2026-10-20", Title = "Исправления Pelvarix pack",
            Changes = new[] { "Исправлена совместимость рас." } } };
    }

    public static void Run(string area)
    {
        // Normalising first means relative segments cannot slip past the prefix check that
        // follows.
        area = Path.GetFullPath(area);
        // Refuses to run unless the area lies under a fixed workspace prefix, compared
        // case-insensitively.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Isolated test area required.");
        Directory.CreateDirectory(area);
        string result = Path.Combine(area, "rfad-news-tests.txt");
        try
        {
            checks = 0;
            // Two fresh 2048-bit keys: one signs, the other stands in for any unrelated key.
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var wrong = new RSACryptoServiceProvider(2048))
            {
                // Not persisting keeps the generated keys out of the machine key store once
                // disposed.
                rsa.PersistKeyInCsp = false;
                wrong.PersistKeyInCsp = false;
                var feed = Fixture(Now);
                byte[] bytes = Signed(feed, rsa);
                var snapshot = RfadUpdateNews.Decode(bytes, rsa.ToXmlString(false), null, Now);
                // The snapshot must keep the envelope bytes unchanged, not a re-serialized copy.
                Check(snapshot.Feed.Author.Version == "20.10" &&
                    snapshot.Envelope.SequenceEqual(bytes), "Signed domain accepted and exact envelope retained");
                Reject(() => RfadUpdateNews.Decode(bytes, wrong.ToXmlString(false), null, Now), "Wrong key rejected");
                // The channel's catalogue key must not verify news envelopes.
                Reject(() => RfadUpdateNews.Decode(bytes, DistributionChannel.PublicKey, null, Now), "Catalogue key cannot authenticate news");
                // Passes only when the channel key differs from the embedded key literal.
                Check(DistributionChannel.PublicKey !=
                    "<RSAKeyValue><Modulus>omHqUf0rK14w5fNSMbyIDHA4WetCbtfdwTLY9pKlv5pfNhIscszKEbrX4J21rK0l/EI/fErO8HZuE+Vv8598QB0ygG9/6fgxDOLh7KZXyrmH+pd2JTSPvUkKrWGbkHzenfAf+EaepPxt0n/wuRswrP0X/pbrAEOv++eJBcRxt6sMXrK2bgvOEF6aSREeLk7xYNk3amXQm3oyFp8JtqXRdF25JCJZ2YOqpbZqHgtGgbuKZAeK8D0CiESxOhbztA6LD3nDUVMILzwDk+d8Wy3AEIohFyNiKcOairAXwt7y+uIMk8G85HIKN+9e+UyvSG1pzdKlSuPoh2J4r+LTVKA708ITQqOOovbPEDLR/RMtpQyqC38rH+Q2UtTSdHNR3meLVdpK68Zwc6WRrpieWcNddAHVjPstOcIsvEhYhONZeDFQ5+t2m/FMU314bnxeb1c/TZZhY6nAk40e9lu7BAkfPobKR+PHbg3iLcqvxCWHsiDtTHCZvIklOMyEfKDt8swd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                    "Dedicated production news key");
                // Keeps the original signature but swaps in a payload with a changed title, so
                // only signature verification can catch it.
                var tampered = DistributionProtocol.Json.Deserialize<DistributionEnvelope>(
                    Encoding.UTF8.GetString(bytes));
                feed.Author.Title = "Changed";
                tampered.Payload = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(feed)));
                Reject(() => RfadUpdateNews.Decode(Encoding.UTF8.GetBytes(
                    DistributionProtocol.Json.Serialize(tampered)),
                    rsa.ToXmlString(false), null, Now), "Tampered payload rejected");
                byte[] burst = bytes;
                string key = rsa.ToXmlString(false);
                var previousSnapshot = snapshot;
                DateTime laterRead = Now;
                // Rereading the same bytes a minute later against the snapshot they produced must
                // succeed with the same payload hash.
                Check(RfadUpdateNews.Decode(burst, key, previousSnapshot,
                    laterRead.AddMinutes(1)).PayloadHash == snapshot.PayloadHash,
                    "Same sequence identical bytes accepted");
                feed = Fixture(Now);
                feed.Sequence = 2;
                // Sequence 2 after sequence 1 is accepted; that result then serves as the previous
                // snapshot for a sequence 1 feed, which must fail.
                var second = Snapshot(feed, rsa, snapshot);
                Reject(() => Snapshot(Fixture(Now), rsa, second), "Sequence rollback rejected");
                feed = Fixture(Now);
                feed.Author.Title = "Same sequence edit";
                // Sequence 1 again but with different bytes than the stored snapshot must be
                // rejected.
                Reject(() => Snapshot(feed, rsa, snapshot), "Same sequence different payload rejected");
                feed = Fixture(Now.AddSeconds(-1));
                feed.Sequence = 2;
                // Sequence rises to 2 but the generated time is one second earlier than the
                // previous snapshot's, which must be rejected.
                Reject(() => Snapshot(feed, rsa, snapshot), "Generated time regression rejected");
                feed = Fixture(Now);
                feed.Sequence = 2;
                feed.Author.Revision = Hash('c');
                feed.Author.Title = "Уточнённое исправление";
                // A higher sequence with a new author revision is accepted even though the date is
                // unchanged.
                Check(Snapshot(feed, rsa, snapshot).Feed.Author.Revision == Hash('c'),
                    "Same date meaningful new revision accepted");
                // One byte over MaxEnvelope must be rejected.
                var oversized = new byte[RfadUpdateNews.MaxEnvelope + 1];
                Reject(() => RfadUpdateNews.Decode(oversized, rsa.ToXmlString(false), null, Now),
                    "Oversized envelope rejected");
                // The decoded payload is one byte over MaxPayload.
                var envelope = new DistributionEnvelope { Payload = Convert.ToBase64String(
                    new byte[RfadUpdateNews.MaxPayload + 1]), Signature = "YQ==" };
                Reject(() => RfadUpdateNews.Decode(Encoding.UTF8.GetBytes(
                    DistributionProtocol.Json.Serialize(envelope)),
                    rsa.ToXmlString(false), null, Now), "Oversized payload rejected");
                // A byte pair that is not valid UTF-8.
                Reject(() => RfadUpdateNews.Decode(new byte[] { 0xff, 0xfe },
                    rsa.ToXmlString(false), null, Now), "Malformed UTF8 rejected");
                // Each mutation breaks one schema or text rule: wrong product or format, zero
                // sequence, timestamps six minutes ahead, unknown status, non-hash revision or
                // manifest, a changed date, a line break, a link, markup, over-length text, too
                // many or null entries, or duplicate history.
                var changes = new Action<RfadUpdateNewsFeed>[] {
                    f => f.Product = "RFAD", f => f.Format = 2, f => f.Sequence = 0,
                    f => f.GeneratedUtc = Now.AddMinutes(6).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    f => f.Author.CheckedUtc = Now.AddMinutes(6).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    f => f.Author.LastSuccessUtc = Now.AddMinutes(6).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    f => f.Author.Status = "install", f => f.Author.Revision = "file.exe",
                    f => f.Author.Date = "2026-10-19", f => f.Author.Title = "line\nbreak",
                    f => f.Author.Summary = "https://untrusted.invalid/file.exe",
                    f => f.Author.Summary = new string('x', 601),
                    f => f.Author.History = new RfadAuthorNewsEntry[21],
                    f => f.Author.History[0].Changes = new string[13],
                    f => f.Author.History[0].Changes = new[] { new string('x', 401) },
                    f => f.Author.History[0].Title = "<script>",
                    f => f.Author.History = new[] { f.Author.History[0],
                        f.Author.History[0] },
                    f => f.Pack.Status = "install",
                    f => f.Pack.ManifestHash = "https://host/archive.zip" };
                foreach (var change in changes)
                {
                    // A fresh fixture per mutation, so each rejection is caused by that change
                    // alone.
                    feed = Fixture(Now);
                    change(feed);
                    Reject(() => Snapshot(feed, rsa), "Bad signed schema/text rejected");
                }
                feed = Fixture(Now);
                // Both sources marked unavailable with empty fields must still decode.
                feed.Author = new RfadAuthorNews { Status = "unavailable", CheckedUtc = feed.GeneratedUtc,
                    Title = "", Summary = "", History = new RfadAuthorNewsEntry[0] };
                feed.Pack = new RfadPackNews { Status = "unavailable",
                    History = new ReleaseNote[0] };
                var outage = Snapshot(feed, rsa);
                // The view must be stale and offer no update.
                Check(View(outage, null).Stale && !View(outage, null).PackageUpdateAvailable,
                    "Unavailable sources keep play independent");
                var sameCatalogue = Catalogue(2, "1.0.2");
                // Equal catalogue and installed versions, but no upstream identity on the
                // catalogue, so author inclusion must stay unconfirmed.
                var sameLabel = View(snapshot, sameCatalogue);
                Check(!sameLabel.PackageUpdateAvailable &&
                    sameLabel.AuthorDetail.Contains("не подтверждена"),
                    "Same native label alone does not certify custom compatibility");
                // Revision and version now equal the feed author's, so inclusion is reported.
                sameCatalogue.UpstreamRevision = Hash('a');
                sameCatalogue.UpstreamVersion = "20.10";
                Check(View(snapshot, sameCatalogue).AuthorDetail.Contains("включена"),
                    "Matching independently signed upstream identity reports inclusion");
                // Same version with a different revision drops back to unconfirmed.
                sameCatalogue.UpstreamRevision = Hash('d');
                Check(View(snapshot, sameCatalogue).AuthorDetail.Contains("не подтверждена"),
                    "Different same-date author revision remains unreviewed");
                // Catalogue sequence 3 over installed sequence 2 is the only case that offers an
                // update.
                var newer = View(snapshot, Catalogue(3, "1.0.3"));
                Check(newer.PackageUpdateAvailable && newer.PackDetail.Contains("Доступно обновление"),
                    "Own newer catalogue alone enables package update");
                // Catalogue sequence 1 below installed 2 offers nothing and says the installed
                // pack is newer.
                Check(!View(snapshot, Catalogue(1, "1.0.1")).PackageUpdateAvailable &&
                    View(snapshot, Catalogue(1, "1.0.1")).PackDetail.Contains("новее"),
                    "Older own server never offers downgrade");
                // Null installed version with sequence 0 means nothing is installed, so no update
                // is offered.
                Check(!View(snapshot, Catalogue(3, "1.0.3"), null, 0).PackageUpdateAvailable,
                    "Uninstalled collection is install not update");
                Check(!View(snapshot, Catalogue(3, "1.0.3"), checkedCatalogue: false)
                    .PackageUpdateAvailable,
                    "Unchecked cached catalogue not shown as confirmed update");
                Check(!View(snapshot, Catalogue(3, "1.0.3"), failedCatalogue: true)
                    .PackageUpdateAvailable,
                    "Catalogue failure cannot assert update freshness");
                // Without a catalogue, history holds only author entries and no update is offered.
                Check(View(snapshot, null).History.All(x => x.Channel == "RFAD") &&
                    !View(snapshot, null).PackageUpdateAvailable,
                    "News feed alone never authorizes package install");
                var authorDown = View(snapshot, Catalogue(2, "1.0.2"), failedNews: true);
                Check(authorDown.AuthorDetail.Contains("недоступен") &&
                    !authorDown.AuthorDetail.Contains("актуаль"),
                    "Author outage remains explicit while own catalogue works");
                var packDown = View(snapshot, Catalogue(2, "1.0.2"), failedCatalogue: true);
                // A catalogue failure must be shown, mark the view stale, and not be blamed on old
                // author news.
                Check(packDown.PackDetail.Contains("не удалась") &&
                    !packDown.PackDetail.Contains("актуаль") && packDown.Stale &&
                    !packDown.AuthorDetail.Contains("давно"),
                    "Own source outage not masked by fresh author news");
                // Three hours past the signed generation time makes the view stale and the author
                // detail mention age.
                Check(View(snapshot, Catalogue(2, "1.0.2"), now: Now.AddHours(3)).Stale &&
                    View(snapshot, Catalogue(2, "1.0.2"),
                    now: Now.AddHours(3)).AuthorDetail.Contains("давно"),
                    "Signed generation age determines stale cache");
                var oldAuthor = Fixture(Now);
                // Generated now but last author success three hours earlier, so the view must
                // still be stale.
                oldAuthor.Author.LastSuccessUtc = Now.AddHours(-3).ToString("yyyy-MM-ddTHH:mm:ssZ");
                Check(View(Snapshot(oldAuthor, rsa), Catalogue(2, "1.0.2")).Stale,
                    "New envelope cannot refresh old author check time");
                feed = Fixture(Now);
                feed.Pack.History = Notes(2, "1.0.2");
                var matchedPack = Snapshot(feed, rsa);
                Check(View(matchedPack, Catalogue(2, "1.0.2")).History
                    .Any(n => n.Channel == "Pelvarix pack"),
                    "Matching verified package identity allows own history");
                // Same version and sequence but a different manifest hash, so the feed's pack
                // history is replaced by placeholders without dates.
                var hashDrift = Catalogue(2, "1.0.2");
                hashDrift.ManifestHash = Hash('f');
                Check(View(matchedPack, hashDrift).History.Where(
                    n => n.Channel == "Pelvarix pack")
                    .All(n => n.Date == null && n.Changes[0].Contains("не опубликован")),
                    "Mismatched manifest suppresses feed package history");
                feed = Fixture(Now);
                // The feed claims pack 9.0.0 sequence 99, but the view must follow the catalogue's
                // 1.0.2 and show no dated feed history.
                feed.Pack.Version = "9.0.0";
                feed.Pack.Sequence = 99;
                feed.Pack.History = Notes(99, "9.0.0");
                var crossed = View(Snapshot(feed, rsa), Catalogue(2, "1.0.2"));
                Check(!crossed.PackageUpdateAvailable &&
                    crossed.PackTitle.Contains("1.0.2") &&
                    crossed.History.Where(n => n.Channel == "Pelvarix pack")
                    .All(n => n.Version == "1.0.2" && n.Date == null),
                    "News package claim cannot override independently verified catalogue");
                var ownCatalogue = Catalogue(2, "1.0.2");
                // History carried by the catalogue itself appears even though the feed has none.
                ownCatalogue.History = Notes(2, "1.0.2");
                Check(View(snapshot, ownCatalogue).History.Any(
                    n => n.Channel == "Pelvarix pack"),
                    "Own signed catalogue history works independently");
                Check(View(snapshot, Catalogue(2, "1.0.2")).History
                    .Where(n => n.Channel == "Pelvarix pack")
                    .All(n => n.Date == null && n.Changes[0].Contains("не опубликован")),
                    "No fabricated own changelog when metadata missing");
                // Valid metadata without history or upstream pair must not throw; it has no
                // boolean, so the count is raised by hand.
                RfadUpdateNews.ValidatePackMetadata("1.0.2", 2, null, null, null);
                checks++;
                // An upstream revision without its version must be rejected.
                Reject(() => RfadUpdateNews.ValidatePackMetadata("1.0.2", 2, null, Hash('a'), null),
                    "Incomplete upstream pair rejected");
                // A note at sequence 3 is ahead of the pack's sequence 2.
                Reject(() => RfadUpdateNews.ValidatePackMetadata("1.0.2", 2, Notes(3, "1.0.3"), null, null),
                    "Own future history sequence rejected");
                feed = Fixture(Now);
                feed.Pack.Version = "1.0.30";
                feed.Pack.Sequence = 30;
                // Thirty notes, sequences 1 to 30, ending at the pack's own version and sequence.
                feed.Pack.History = Enumerable.Range(1, 30).Select(n => new ReleaseNote {
                    Version = "1.0." + n, Sequence = n, Date = "2026-10-20",
                    Title = "Выпуск " + n, Changes = new[] { "Исправление совместимости." }
                }).ToArray();
                Check(Snapshot(feed, rsa).Feed.Pack.History.Length == 30,
                    "Thirty own release notes accepted independently of twenty author limit");
                feed.Pack.Version = "1.0.31";
                feed.Pack.Sequence = 31;
                feed.Pack.History = feed.Pack.History.Concat(new[] {
                    new ReleaseNote { Version = "1.0.31", Sequence = 31,
                        Date = "2026-10-20", Title = "Выпуск 31",
                        Changes = new[] { "Исправление совместимости." } }
                }).ToArray();
                // Adding a thirty-first note, with pack version and sequence raised to match, must
                // be rejected.
                Reject(() => Snapshot(feed, rsa), "Thirty-one own release notes rejected");
                string cache = Path.Combine(area, "cache", "news.json");
                RfadUpdateNews.SaveAt(cache, bytes);
                // The saved envelope must load back when verified with the signing key.
                Check(RfadUpdateNews.LoadAt(cache, rsa.ToXmlString(false), Now) != null,
                    "Signed cache roundtrip");
                Check(RfadUpdateNews.LoadAt(cache, wrong.ToXmlString(false), Now) == null,
                    "Cache wrong signature ignored");
                // Loaded at the fixed time plus three hours; staleness must come from the signed
                // timestamps, not the file.
                var old = RfadUpdateNews.LoadAt(cache, rsa.ToXmlString(false), Now.AddHours(3));
                Check(old != null && View(old, Catalogue(2, "1.0.2"),
                    now: Now.AddHours(3)).Stale, "Cache mtime/fetch cannot renew signed timestamp");
                File.WriteAllText(cache, "{malformed");
                // Corrupt cache content yields null rather than an exception.
                Check(RfadUpdateNews.LoadAt(cache, rsa.ToXmlString(false), Now) == null,
                    "Malformed cache cannot break play");
                // The target's parent is an existing file; the run passes only if SaveAt does not
                // throw here.
                RfadUpdateNews.SaveAt(Path.Combine(cache, "child.json"), bytes);
            }
            checks++;
            using (var cancellation = new CancellationTokenSource())
            {
                // Cancelled before the call, so Fetch must throw OperationCanceledException before
                // it touches its null argument.
                cancellation.Cancel();
                bool cancelled = false;
                try { RfadUpdateNews.Fetch(null, cancellation.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                Check(cancelled, "Cancellation checked before networking");
            }
            // PASS line with the count; reached only if no assertion failed.
            File.WriteAllText(result, "PASS " + checks + " checks. Isolated signed fixtures; no game/update launch or game writes.");
        }
        catch (Exception fail)
        {
            // Records how many checks passed before the failure plus the exception, and sets a
            // non-zero exit code.
            File.WriteAllText(result, "FAIL " + checks + " checks: " + fail);
            Environment.ExitCode = 1;
        }
    }
}
