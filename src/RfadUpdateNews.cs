/*
 * Downloads, verifies and caches a signed news feed about upstream author releases and the pack
 * distribution, then turns it into display state. Fetch makes one GET with a 15-second budget and
 * passes the bytes to Decode. Decode checks sizes, verifies an RSA SHA-256 signature over the
 * base64 payload, deserializes and validates the feed, and rejects rollback against a previous
 * snapshot. The accepted envelope is written to a per-user cache, which Load reads back through
 * the same Decode path. Describe merges a snapshot with a catalogue index and install state into
 * titles, details, flags and one history list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

/// <summary>
/// One author history entry, filled by field name from JSON; Validate requires a unique Id and a
/// Version label equal to the Date's day and month.
/// </summary>
internal sealed class RfadAuthorNewsEntry {
    public string Id;
    public string Version;
    public string Date;
    public string Title;
    public string[] Changes;
}

/// <summary>
/// An empty Version means no successful author check; Validate then requires Status "unavailable",
/// null Revision, Date and LastSuccessUtc, and an empty History.
/// </summary>
internal sealed class RfadAuthorNews {
    public string Status;
    public string CheckedUtc;
    public string LastSuccessUtc;
    public string Version;
    public string Revision;
    public string Date;
    public string Title;
    public string Summary;
    public RfadAuthorNewsEntry[] History;
}

/// <summary>
/// With Status "unavailable", Validate requires every other field to be null or zero and History to
/// be an empty array; otherwise Status must be "ok".
/// </summary>
internal sealed class RfadPackNews {
    public string Status;
    public string Version;
    public string ManifestHash;
    public string UpstreamRevision;
    public string UpstreamVersion;
    public long Sequence;
    public ReleaseNote[] History;
}

/// <summary>
/// Root of the signed payload: Format must be 1, Product a fixed string, and Sequence from 1 to
/// 9007199254740991 (2^53−1, the largest integer a JSON double holds exactly).
/// </summary>
internal sealed class RfadUpdateNewsFeed {
    public int Format;
    public string Product;
    public string GeneratedUtc;
    public long Sequence;
    public RfadAuthorNews Author;
    public RfadPackNews Pack;
}

/// <summary>
/// Keeps the raw envelope so the cache can be re-verified on load, plus the payload hash used to
/// detect a changed payload under the same sequence.
/// </summary>
internal sealed class RfadNewsSnapshot {
    public RfadUpdateNewsFeed Feed;
    public string PayloadHash;
    public byte[] Envelope;
}

internal sealed class RfadUpdateNewsItem {
    public string Channel;
    public string Version;
    public string Date;
    public string Title;
    public string Status;
    public string[] Changes;
}

/// <summary>
/// Output of Describe; Stale and Attention are derived there from feed age and the failure flags
/// passed in.
/// </summary>
internal sealed class RfadUpdateNewsState {
    public string AuthorTitle;
    public string AuthorDetail;
    public string PackTitle;
    public string PackDetail;
    public string CheckedText;
    public bool Checking;
    public bool Attention;
    public bool Stale;
    public bool PackageUpdateAvailable;
    public RfadUpdateNewsItem[] History;
}

internal static class RfadUpdateNews {
    public const string Address = "https://news.example/rfad-news/v1.json";
    public const string PublicKey = "<RSAKeyValue><Modulus>omHqUf0rK14w5fNSMbyIDHA4WetCbtfdwTLY9pKlv5pfNhIscszKEbrX4J21rK0l/EI/fErO8HZuE+Vv8598QB0ygG9/6fgxDOLh7KZXyrmH+pd2JTSPvUkKrWGbkHzenfAf+EaepPxt0n/wuRswrP0X/pbrAEOv++eJBcRxt6sMXrK2bgvOEF6aSREeLk7xYNk3amXQm3oyFp8JtqXRdF25JCJZ2YOqpbZqHgtGgbuKZAeK8D0CiESxOhbztA6LD3nDUVMILzwDk+d8Wy3AEIohFyNiKcOairAXwt7y+uIMk8G85HIKN+9e+UyvSG1pzdKlSuPoh2J4r+LTVKA708ITQqOOovbPEDLR/RMtpQyqC38rH+Q2UtTSdHNR3meLVdpK68Zwc6WRrpieWcNddAHVjPstOcIsvEhYhONZeDFQ5+t2m/FMU314bnxeb1c/TZZhY6nAk40e9lu7BAkfPobKR+PHbg3iLcqvxCWHsiDtTHCZvIklOMyEfKDt8swd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// 196608 bytes is 192 KiB for the whole signed envelope; MaxPayload is 128 KiB of decoded
    /// payload.
    /// </summary>
    internal const int MaxEnvelope = 196608;
    internal const int MaxPayload = 131072;
    private static readonly TimeSpan Freshness = TimeSpan.FromHours(2);
    /// <summary>
    /// A revision is exactly 64 lowercase hex characters; a label is two digits, a dot and two
    /// digits, read as dd.MM.
    /// </summary>
    private static readonly Regex RevisionPattern = new Regex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex LabelPattern = new Regex("\\A[0-9]{2}\\.[0-9]{2}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A new serializer on each access, with its string limit set to the envelope cap and nesting
    /// limited to 12 levels.
    /// </summary>
    private static JavaScriptSerializer Json {
        get { return new JavaScriptSerializer { MaxJsonLength = MaxEnvelope, RecursionLimit = 12 }; }
    }

    /// <summary>
    /// Every rejection uses this one message, so callers cannot tell which check failed.
    /// </summary>
    private static IOException Invalid() {
        return new IOException("Не удалось подтвердить сведения об обновлениях RFAD.");
    }

    /// <summary>
    /// Null or empty returns the optional flag; other text must not be whitespace-only, longer than
    /// maximum, or contain control characters, angle brackets, or "http:"/"https:" in any case, so
    /// "see HTTPS:x" fails.
    /// </summary>
    private static bool Plain(string text, int maximum, bool optional = false) {
        if (string.IsNullOrEmpty(text)) return optional;
        return !string.IsNullOrWhiteSpace(text) && text.Length <= maximum
            && !text.Any(Char.IsControl)
            && text.IndexOf('<') < 0 && text.IndexOf('>') < 0
            && text.IndexOf("http:", StringComparison.OrdinalIgnoreCase) < 0
            && text.IndexOf("https:", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Accepts only UTC timestamps: at most 40 characters, ending in Z, parsed with RoundtripKind
    /// so the kind is Utc, year 2020–2100; a "+00:00" suffix instead of Z is rejected.
    /// </summary>
    internal static DateTime Utc(string text) {
        DateTime value;
        if (text == null || text.Length > 40 || !text.EndsWith("Z", StringComparison.Ordinal)
            || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out value) || value.Kind != DateTimeKind.Utc
            || value.Year < 2020 || value.Year > 2100) throw Invalid();
        return value;
    }

    /// <summary>
    /// Exact yyyy-MM-dd, invariant culture, year 2020–2100; anything else throws.
    /// </summary>
    private static DateTime Date(string text) {
        DateTime value;
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value) || value.Year < 2020 || value.Year > 2100)
            throw Invalid();
        return value;
    }

    /// <summary>
    /// Appends the leap year 2000 before parsing, so "29.02" passes while "31.02" or "01.13" fail.
    /// </summary>
    private static bool Label(string text) {
        DateTime parsed;
        return text != null && LabelPattern.IsMatch(text)
            && DateTime.TryParseExact(text + ".2000", "dd.MM.yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed);
    }

    private static bool Revision(string text) {
        return text != null && RevisionPattern.IsMatch(text);
    }

    /// <summary>
    /// The version label must equal the date formatted dd.MM, and the date may be at most one day
    /// after today's UTC date.
    /// </summary>
    private static void VersionDate(string version, string date, DateTime now) {
        DateTime published = Date(date);
        if (!Label(version) || published.ToString("dd.MM", CultureInfo.InvariantCulture) != version
            || published > now.Date.AddDays(1)) throw Invalid();
    }

    /// <summary>
    /// Version is three or four dot-separated numbers of at most 48 characters; history is checked
    /// by ReleaseNews.Validate through a temporary DistributionIndex.
    /// </summary>
    internal static void ValidatePackMetadata(string version, long sequence, ReleaseNote[] history,
                                              string revision, string label) {
        if (sequence < 1 || version == null || version.Length > 48
            || !Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\z", RegexOptions.CultureInvariant))
            throw Invalid();
        ReleaseNews.Validate(new DistributionIndex { Version = version, Sequence = sequence, History = history });
        // Revision and label must be both null or both present; when present the revision must be
        // 64 hex and the label a dd.MM label.
        if ((revision == null) != (label == null) || (revision != null && (!Revision(revision) || !Label(label))))
            throw Invalid();
    }

    private static void Validate(RfadUpdateNewsFeed feed, DateTime now) {
        // All comparisons below are in UTC, whatever kind the caller's time has.
        now = now.ToUniversalTime();
        if (feed == null || feed.Format != 1 || feed.Product != "RFAD-News" || feed.Sequence < 1
            || feed.Sequence > 9007199254740991L || feed.Author == null || feed.Pack == null)
            throw Invalid();
        DateTime generated = Utc(feed.GeneratedUtc);
        // GeneratedUtc may be up to five minutes ahead of the local clock.
        if (generated > now.AddMinutes(5)) throw Invalid();
        RfadAuthorNews author = feed.Author;
        if (!new[] { "ok", "stale", "unavailable", "review" }.Contains(author.Status)
            || author.History == null || author.History.Length > 20) throw Invalid();
        DateTime checkedAt = Utc(author.CheckedUtc);
        // The author check time may not be more than five minutes after the feed was generated.
        if (checkedAt > generated.AddMinutes(5)) throw Invalid();
        // An author Version marks a successful author check; the two branches below then require
        // opposite field sets.
        bool hasSuccess = !String.IsNullOrEmpty(author.Version);
        if (!hasSuccess) {
            // Without a success, only "unavailable" is allowed, all success fields must be null
            // and history empty; Title and Summary stay optional.
            if (author.Status != "unavailable" || author.Revision != null || author.Date != null
                || author.LastSuccessUtc != null || author.History.Length != 0
                || !Plain(author.Title, 140, true) || !Plain(author.Summary, 600, true))
                throw Invalid();
        } else {
            // With a success, LastSuccessUtc must lie within five minutes of both the check and
            // the generation time, Revision must be 64 hex, and Title is required.
            VersionDate(author.Version, author.Date, now);
            DateTime success = Utc(author.LastSuccessUtc);
            if (success > checkedAt.AddMinutes(5) || success > generated.AddMinutes(5)
                || !Revision(author.Revision) || !Plain(author.Title, 140, false)
                || !Plain(author.Summary, 600, true)) throw Invalid();
        }
        // Ordinal comparison, so IDs differing only in case count as distinct; a repeated ID fails
        // ids.Add and rejects the feed.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (RfadAuthorNewsEntry entry in author.History) {
            if (entry == null || !Plain(entry.Id, 140) || !ids.Add(entry.Id)
                || !Plain(entry.Title, 140) || entry.Changes == null || entry.Changes.Length > 12
                || entry.Changes.Any(v => !Plain(v, 400))) throw Invalid();
            VersionDate(entry.Version, entry.Date, now);
        }
        RfadPackNews pack = feed.Pack;
        // The "unavailable" pack must be fully empty; any status other than "ok" or "unavailable"
        // is rejected in the next branch.
        if (pack.Status == "unavailable") {
            if (pack.Version != null || pack.Sequence != 0 || pack.ManifestHash != null
                || pack.UpstreamRevision != null || pack.UpstreamVersion != null
                || pack.History == null || pack.History.Length != 0) throw Invalid();
        } else if (pack.Status != "ok" || pack.Sequence < 1 || !Revision(pack.ManifestHash)
                || pack.History == null || pack.History.Length > 30) {
            throw Invalid();
        } else {
            // The upstream revision and upstream version go in as the revision/label pair, so the
            // upstream version must be a dd.MM label.
            ValidatePackMetadata(pack.Version, pack.Sequence, pack.History,
                pack.UpstreamRevision, pack.UpstreamVersion);
            // Each pack note's date may be at most one day ahead; Title is required and
            // SaveCompatibility is optional.
            foreach (ReleaseNote note in pack.History) {
                if (Date(note.Date) > now.Date.AddDays(1) || !Plain(note.Title, 140)
                    || note.Changes.Any(v => !Plain(v, 400)) || !Plain(note.SaveCompatibility, 240, true))
                    throw Invalid();
            }
        }
    }

    /// <summary>
    /// Turns raw envelope bytes into a validated snapshot or throws IOException; a non-null
    /// previous enables the rollback check.
    /// </summary>
    internal static RfadNewsSnapshot Decode(byte[] bytes, string key,
                                            RfadNewsSnapshot previous, DateTime now) {
        try {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxEnvelope) throw Invalid();
            // The strict UTF-8 decoder throws on invalid byte sequences, which the catch below
            // turns into IOException.
            var envelope = Json.Deserialize<DistributionEnvelope>(new UTF8Encoding(false, true).GetString(bytes));
            // The base64 length cap follows from MaxPayload: (131072 + 2) / 3 * 4 = 174764
            // characters, checked before any decoding.
            if (envelope == null || String.IsNullOrEmpty(envelope.Payload) || String.IsNullOrEmpty(envelope.Signature)
                || envelope.Payload.Length > (MaxPayload + 2) / 3 * 4 || envelope.Signature.Length > 2048) throw Invalid();
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            byte[] signature = Convert.FromBase64String(envelope.Signature);
            if (payload.Length == 0 || payload.Length > MaxPayload) throw Invalid();
            // A temporary RSA provider loaded from the XML key; PersistKeyInCsp false keeps it out
            // of the key container store.
            using (var verifier = new RSACryptoServiceProvider()) {
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(key);
                // PKCS#1 v1.5 verification with SHA-256 over the decoded payload bytes; the
                // payload is parsed only after this passes.
                if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw Invalid();
            }
            RfadUpdateNewsFeed feed = Json.Deserialize<RfadUpdateNewsFeed>(new UTF8Encoding(false, true).GetString(payload));
            Validate(feed, now);
            string hash = DistributionProtocol.Hash(payload);
            // Rollback check: with previous sequence 7, sequence 6 is rejected, sequence 7 passes
            // only if its payload hash is identical, and an older GeneratedUtc is always rejected.
            if (previous != null && (feed.Sequence < previous.Feed.Sequence
                || (feed.Sequence == previous.Feed.Sequence && hash != previous.PayloadHash)
                || Utc(feed.GeneratedUtc) < Utc(previous.Feed.GeneratedUtc))) throw Invalid();
            // The envelope is cloned so later changes to the caller's buffer do not alter the
            // cached bytes.
            return new RfadNewsSnapshot { Feed = feed, PayloadHash = hash, Envelope = (byte[])bytes.Clone() };
        } catch (IOException) {
            throw;
        } catch (Exception ex) {
            if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException) throw;
            throw new IOException("Не удалось подтвердить сведения об обновлениях RFAD.", ex);
        }
    }

    /// <summary>
    /// Per-user cache file under the local application data folder.
    /// </summary>
    private static string CachePath {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelbeLio", "Cache", "rfad-news-v1.json");
        }
    }

    /// <summary>
    /// Returns null on any failure, including a missing, oversized or unverifiable file; it decodes
    /// with no previous snapshot, so there is no rollback check here.
    /// </summary>
    internal static RfadNewsSnapshot LoadAt(string path, string key, DateTime now) {
        try {
            // Runs CollectionLocations.NoLinks on the path before it is opened; anything it throws
            // also ends in null.
            CollectionLocations.NoLinks(path);
            if (!File.Exists(path) || new FileInfo(path).Length > MaxEnvelope) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] bytes = RfadCatalog.Read(stream, MaxEnvelope, CancellationToken.None);
                return Decode(bytes, key, null, now);
            }
        } catch {
            return null;
        }
    }

    public static RfadNewsSnapshot Load() {
        return LoadAt(CachePath, PublicKey, DateTime.UtcNow);
    }

    /// <summary>
    /// Writes the envelope through FileTransaction.Write; non-fatal errors are swallowed so a cache
    /// failure never fails a fetch.
    /// </summary>
    internal static void SaveAt(string path, byte[] envelope) {
        try {
            CollectionLocations.NoLinks(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Checked again after the directory is created, since that step ran between the first
            // check and the write.
            CollectionLocations.NoLinks(path);
            FileTransaction.Write(path, envelope);
        } catch (Exception ex) {
            if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException) throw;
        }
    }

    /// <summary>
    /// Returns the verified snapshot and caches it; previous, if given, enforces the rollback check
    /// in Decode.
    /// </summary>
    public static RfadNewsSnapshot Fetch(RfadNewsSnapshot previous, CancellationToken stop) {
        stop.ThrowIfCancellationRequested();
        // ServicePointManager is process-wide, so this affects every later request in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Address);
        // No proxy, no redirects, no compression and no HTTP cache: the bytes checked are exactly
        // those the server sent.
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        request.UserAgent = "VelrelixCollections/2.4";
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        try {
            // The linked source fires after 15 seconds or on caller cancellation, and the
            // registration aborts the request, interrupting both GetResponse and the body read.
            using (var link = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                link.CancelAfter(15000);
                using (link.Token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // Rejects any non-200 status, a declared length over the cap, and any content
                    // encoding.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > MaxEnvelope
                        || !String.IsNullOrEmpty(response.ContentEncoding)) throw Invalid();
                    byte[] bytes;
                    using (var stream = response.GetResponseStream())
                        bytes = RfadCatalog.Read(stream, MaxEnvelope, link.Token);
                    // ContentLength is -1 when unknown; a declared length must match the bytes
                    // actually read.
                    if (response.ContentLength >= 0 && bytes.LongLength != response.ContentLength) throw Invalid();
                    // Cancellation is checked around Decode so a cancelled fetch neither returns
                    // nor caches a snapshot.
                    stop.ThrowIfCancellationRequested();
                    var snapshot = Decode(bytes, PublicKey, previous, DateTime.UtcNow);
                    stop.ThrowIfCancellationRequested();
                    SaveAt(CachePath, snapshot.Envelope);
                    return snapshot;
                }
            }
        } catch (WebException) {
            stop.ThrowIfCancellationRequested();
            throw;
        }
    }

    /// <summary>
    /// True only for an "ok" pack whose sequence, version and manifest hash all equal the
    /// catalogue's.
    /// </summary>
    private static bool PackMatches(RfadPackNews pack, RfadIndex catalogue) {
        return pack != null && pack.Status == "ok" && catalogue != null
            && pack.Sequence == catalogue.Sequence && pack.Version == catalogue.Version
            && pack.ManifestHash == catalogue.ManifestHash;
    }

    /// <summary>
    /// Stale when there is no snapshot, the feed is over two hours old, or the author data is not
    /// "ok" or last succeeded over two hours ago; a feed generated 90 minutes ago with a 3-hour-old
    /// success is still stale.
    /// </summary>
    private static bool Stale(RfadNewsSnapshot snapshot, DateTime now) {
        if (snapshot == null) return true;
        if (now.ToUniversalTime() - Utc(snapshot.Feed.GeneratedUtc) > Freshness) return true;
        return snapshot.Feed.Author.Status != "ok" || snapshot.Feed.Author.LastSuccessUtc == null
            || now.ToUniversalTime() - Utc(snapshot.Feed.Author.LastSuccessUtc) > Freshness;
    }

    /// <summary>
    /// Pure mapping to display state; it does no I/O, and Utc throws only if a snapshot's validated
    /// timestamps were somehow replaced.
    /// </summary>
    internal static RfadUpdateNewsState Describe(RfadNewsSnapshot snapshot, RfadIndex catalogue,
                                                 string installed, long installedSequence,
                                                 bool catalogueChecked, bool catalogueFailed,
                                                 bool newsFailed, bool checking, DateTime now) {
        var result = new RfadUpdateNewsState {
            Checking = checking, Stale = Stale(snapshot, now), History = new RfadUpdateNewsItem[0],
            AuthorTitle = "Обновления RFAD", PackTitle = "Pelvarix pack",
            CheckedText = checking ? "Проверяем обновления…" : "Источники ещё не проверены"
        };
        var history = new List<RfadUpdateNewsItem>();
        RfadAuthorNews author = snapshot == null ? null : snapshot.Feed.Author;
        bool authorAvailable = author != null && !String.IsNullOrEmpty(author.Version);
        // Adopted means the catalogue's upstream revision and version equal the author's current
        // release.
        bool adopted = authorAvailable && catalogue != null
            && catalogue.UpstreamRevision == author.Revision && catalogue.UpstreamVersion == author.Version;
        if (authorAvailable) {
            result.AuthorTitle = "RFAD · " + author.Version;
            // Detail priority: fetch failure, then staleness (with a separate text for "review"),
            // then adoption, then the default not-yet-compatible text.
            if (newsFailed) result.AuthorDetail = "Источник сейчас недоступен. Показаны последние подтверждённые сведения.";
            else if (result.Stale) result.AuthorDetail = author.Status == "review"
                ? "Источник изменился. Данные требуют проверки; показана последняя подтверждённая версия."
                : "Сведения авторов давно не подтверждались. Проверку повторим позже.";
            else if (adopted) result.AuthorDetail = "Эта редакция RFAD включена в Pelvarix pack " + catalogue.Version + ".";
            else result.AuthorDetail = "Обновление авторов. Совместимость с Pelvarix pack ещё не подтверждена.";
            // The author success time is shown in local time as dd.MM, HH:mm.
            if (!checking) result.CheckedText = "Данные авторов: "
                + Utc(author.LastSuccessUtc).ToLocalTime().ToString("dd.MM, HH:mm", CultureInfo.InvariantCulture);
            // Every author entry is listed; only the entry matching the current author version is
            // marked as included, and only when adopted.
            foreach (RfadAuthorNewsEntry entry in author.History)
                history.Add(new RfadUpdateNewsItem {
                    Channel = "RFAD", Version = entry.Version, Date = entry.Date, Title = entry.Title,
                    Status = result.Stale || newsFailed ? "Последние известные данные"
                        : (adopted && entry.Version == author.Version) ? "Включено в Pelvarix pack" : "Сведения авторов",
                    Changes = entry.Changes
                });
        } else {
            result.AuthorDetail = checking ? "Проверяем сообщения авторов…"
                : "Сведения авторов сейчас недоступны. Это не мешает запуску игры.";
        }
        if (catalogue != null) {
            result.PackTitle = "Pelvarix pack · " + catalogue.Version;
            // Pack detail priority: failure, unconfirmed, not installed, then sequence comparison;
            // installed sequence 4 against catalogue 5 sets PackageUpdateAvailable.
            if (catalogueFailed) result.PackDetail = "Проверка нашей раздачи не удалась. Показана последняя известная версия.";
            else if (!catalogueChecked) result.PackDetail = "Ожидаем подтверждения нашей раздачи.";
            else if (installed == null) result.PackDetail = "Доступна установка через наш лаунчер.";
            else if (catalogue.Sequence > installedSequence) {
                result.PackDetail = "Доступно обновление Pelvarix pack.";
                result.PackageUpdateAvailable = true;
            }
            else if (catalogue.Sequence < installedSequence) result.PackDetail = "Установленная версия новее раздачи. Она сохранена.";
            else if (catalogue.Version != installed) result.PackDetail = "Сведения об установленной версии различаются. Нужна проверка файлов.";
            else result.PackDetail = "Установлена актуальная версия Pelvarix pack.";
            // The feed's pack history is used only when the catalogue has none and the feed
            // describes exactly the same pack.
            ReleaseNote[] packHistory = catalogue.History;
            if (packHistory == null || packHistory.Length == 0)
                if (snapshot != null && PackMatches(snapshot.Feed.Pack, catalogue))
                    packHistory = snapshot.Feed.Pack.History;
            if (packHistory != null) {
                // At most the 10 highest sequences, newest first; a note above the installed
                // sequence is labelled as available.
                foreach (ReleaseNote note in packHistory.OrderByDescending(n => n.Sequence).Take(10))
                    history.Add(new RfadUpdateNewsItem {
                        Channel = "Pelvarix pack", Version = note.Version, Date = note.Date, Title = note.Title,
                        Status = catalogueChecked && !catalogueFailed
                            ? (note.Sequence > installedSequence ? "Доступно в нашей раздаче"
                               : "В нашей раздаче")
                            : "Последние известные данные",
                        Changes = note.Changes
                    });
            }
            // Without any history, one placeholder item stands for the catalogue version, with a
            // null date.
            if (packHistory == null || packHistory.Length == 0)
                history.Add(new RfadUpdateNewsItem {
                    Channel = "Pelvarix pack", Version = catalogue.Version,
                    Date = null, Title = "Pelvarix pack " + catalogue.Version,
                    Status = catalogueChecked && !catalogueFailed ? "В нашей раздаче" : "Последние известные данные",
                    Changes = new string[] { "Для этого выпуска подробный список изменений не опубликован." }
                });
        } else {
            result.PackDetail = checking ? "Проверяем нашу раздачу…" : "Каталог нашей раздачи пока недоступен. Установленная игра сохранена.";
        }
        // The failure flags are folded into Stale only after the details above were chosen from
        // feed age alone.
        result.Stale = result.Stale || newsFailed || catalogueFailed;
        // Attention is raised by an available pack update, an author release not adopted by the
        // pack, any failure or staleness.
        result.Attention = result.PackageUpdateAvailable || (authorAvailable && !adopted)
            || newsFailed || catalogueFailed || result.Stale;
        result.History = history.ToArray();
        return result;
    }
}
