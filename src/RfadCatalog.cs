/*
 * Downloads, verifies and validates a signed release catalog for the RFAD build. A small signed
 * pointer is fetched first, and DecodeIndex checks its RSA SHA-256 signature before ValidateIndex
 * reads it. The pointer names a gzip manifest and gives that manifest's sizes, hash and signature.
 * FetchPeerCatalog downloads the manifest under the pointer's byte limit. DecodeRelease then
 * inflates it, checks it against the pointer, and runs Validate over every chunk and file entry.
 * Rejections are raised as IOException, and Fetch passes the raw and decoded pieces to PeerRuntime
 * before returning the release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
internal static class RfadCatalog
{
    /// <summary>
    /// Get resolves every relative path against this address and then rechecks scheme, host, port
    /// and path prefix literally, so a change here must be mirrored in Get.
    /// </summary>
    public const string BaseAddress = "https://files.example/velrelix-release/rfad/";
    internal const string BuildId = "rfad-se-by-immersive-chicken-n-2";
    /// <summary>
    /// MaxManifest caps both the inflated manifest and the serializer's MaxJsonLength;
    /// MaxCompressed bounds the compressed size that ValidateIndex will accept from a pointer.
    /// </summary>
    internal const int MaxManifest = 128 * 1024 * 1024;
    internal const int MaxCompressed = 48 * 1024 * 1024;
    internal const string EnbDefaultsFeature = "rfad-enb-defaults-v1";
    /// <summary>
    /// A format 2 catalog must list all of these; EnbDefaultsFeature is the only other feature name
    /// ValidateProtocol lets it add.
    /// </summary>
    internal static readonly string[] LayerFeatures = new string[] { "rfad-appearance-v1", "rfad-asset-cleanup-v1", "rfad-original-protection-v1" };
    /// <summary>
    /// Builds a fresh serializer on each access, with a nesting limit of 20 for the signed JSON it
    /// parses.
    /// </summary>
    internal static System.Web.Script.Serialization.JavaScriptSerializer Json
    {
        get
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaxManifest, RecursionLimit = 20 };
        }
    }
    /// <summary>
    /// Only these four relative paths, compared case-insensitively, may carry ReplaceHashes in
    /// Validate.
    /// </summary>
    internal static bool EnbDefaultPath(string path)
    {
        return new string[] { "enbseries/enbeffect.fx.ini", "enbseries/enbeffectpostpass.fx.ini", "MO2/mods/Kauz ENB Data Files/KreatE/UserSettings.ini", "MO2/mods/Kauz ENB Data Files/skse/plugins/EVLaS.cfg" }.Contains(path, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Throws unless the assembly's file version attribute passes TryLauncherVersion, so
    /// ValidateProtocol can construct a Version from the result without further checks.
    /// </summary>
    internal static string LauncherFileVersion
    {
        get
        {
            var attribute = (System.Reflection.AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(typeof(RfadCatalog).Assembly, typeof(System.Reflection.AssemblyFileVersionAttribute));
            Version parsedVersion;
            if (attribute == null || !TryLauncherVersion(attribute.Version, out parsedVersion))
                throw new System.IO.IOException("Не удалось определить версию лаунчера.");
            return attribute.Version;
        }
    }
    private static bool TryLauncherVersion(string text, out Version parsed)
    {
        parsed = null;
        return text != null && text.Length <= 24
            && System.Text.RegularExpressions.Regex.IsMatch(text, @"\A(?:0|[1-9][0-9]{0,4})(?:\.(?:0|[1-9][0-9]{0,4})){3}\z") && Version.TryParse(text, out parsed)
            && parsed.Major > 0 && parsed.Major <= 65535 && parsed.Minor <= 65535
            && parsed.Build <= 65535 && parsed.Revision <= 65535;
    }
    /// <summary>
    /// Format 1 must carry neither a minimum version nor features. Format 2 needs a valid minimum,
    /// a duplicate-free feature list containing every LayerFeatures entry and nothing beyond those
    /// plus EnbDefaultsFeature, and a launcher at or above the minimum. Any other format is
    /// refused.
    /// </summary>
    private static void ValidateProtocol(int format, string minimum, string[] required)
    {
        if (format == 1)
        {
            if (!String.IsNullOrEmpty(minimum) || (required != null && required.Length > 0))
                throw new System.IO.IOException("Требования нового каталога RFAD должны использовать формат 2.");
            return;
        }
        if (format != 2)
            throw new System.IO.IOException("Обнови лаунчер: формат каталога RFAD пока не поддерживается.");
        Version requiredVersion;
        if (!TryLauncherVersion(minimum, out requiredVersion))
            throw new System.IO.IOException("В каталоге RFAD не указана корректная минимальная версия лаунчера.");
        if (required == null || required.Distinct(StringComparer.Ordinal).Count() != required.Length ||
            LayerFeatures.Any(f => !required.Contains(f, StringComparer.Ordinal)) ||
            required.Any(f => f != EnbDefaultsFeature && !LayerFeatures.Contains(f, StringComparer.Ordinal)))
            throw new System.IO.IOException("Обнови лаунчер: для RFAD нужны дополнительные возможности обновления.");
        var actualVersion = new Version(LauncherFileVersion);
        if (actualVersion.CompareTo(requiredVersion) < 0)
            throw new System.IO.IOException("Для этого обновления RFAD нужен лаунчер " + minimum + " или новее. Сначала обнови лаунчер.");
    }
    /// <summary>
    /// Decodes the base64 signature, treating null as empty, and verifies an RSA PKCS#1 SHA-256
    /// signature over data using a key given in RSA XML form. Bad base64 and a failed check both
    /// surface as IOException. PersistKeyInCsp false keeps the imported key out of the machine key
    /// store.
    /// </summary>
    private static void VerifySignature(byte[] data, string signature, string key)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signature ?? ""); } catch (FormatException e) { throw new System.IO.IOException("Повреждена подпись каталога RFAD.", e); }
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(data, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), sig)) throw new System.IO.IOException("Подпись каталога RFAD не прошла проверку."); }
    }
    /// <summary>
    /// Copies the stream into memory in 128 KiB blocks, checking cancellation after each read. It
    /// throws before writing any block that would push the total past maximum, so the buffer never
    /// exceeds the limit even when the server gave no length.
    /// </summary>
    internal static byte[] Read(System.IO.Stream stream, int maximum, System.Threading.CancellationToken stop)
    {
        using (var memory = new System.IO.MemoryStream()) { var buffer = new byte[128 * 1024]; int count; while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { stop.ThrowIfCancellationRequested(); if (memory.Length + count > maximum) throw new System.IO.IOException("Ответ сервера RFAD превышает допустимый размер."); memory.Write(buffer, 0, count); } return memory.ToArray(); }
    }
    /// <summary>
    /// Refuses any resolved URL that leaves the HTTPS host, port 443 or path prefix of BaseAddress,
    /// or that has a query, fragment or user info. A relative value that climbs with ../ or is
    /// itself an absolute URL is therefore caught before any request is made.
    /// </summary>
    private static byte[] Get(string relative, int maximum, System.Threading.CancellationToken stop)
    {
        var url = new Uri(new Uri(BaseAddress), relative);
        if (url.Scheme != "https" || url.Host != "files.example" || url.Port != 443 ||
            !url.AbsolutePath.StartsWith("/velrelix-release/rfad/", StringComparison.Ordinal) || url.Query != "" || url.Fragment != "" || url.UserInfo != "")
            throw new System.IO.IOException("Недопустимый адрес каталога RFAD.");
        // This is a process-wide setting, so every later request in the process is limited to TLS
        // 1.2.
        ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        return LauncherNetwork.Retry("rfad/catalog", stop, () =>
        {
            // A second pass happens only when the first attempt fails and AccessClient.Expired
            // returns true for that exception; any failure on the second pass is rethrown to
            // Retry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                stop.ThrowIfCancellationRequested();
                var request = (System.Net.HttpWebRequest)WebRequest.Create(url);
                request.Proxy = null;
                // Redirects, proxy, decompression and caching are disabled so the body comes
                // straight from the checked URL and its byte count can be compared with
                // Content-Length.
                request.AllowAutoRedirect = false;
                request.AutomaticDecompression = System.Net.DecompressionMethods.None;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "VelrelixCollections/2.4";
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                AccessClient.Attach(request, stop);
                try
                {
                    // Registering Abort lets cancellation interrupt a blocked GetResponse or body
                    // read.
                    using (stop.Register(request.Abort))
                    using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                    {
                        // A non-200 status, an announced length above maximum, or any content
                        // encoding is rejected before the body is read.
                        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > maximum ||
                            !String.IsNullOrEmpty(response.ContentEncoding)) throw new System.IO.IOException("Сервер вернул неполный каталог RFAD.");
                        using (var body = response.GetResponseStream())
                        {
                            var value = Read(body, maximum, stop);
                            // ContentLength is -1 when the server sent no length; otherwise a body
                            // of a different size means the transfer ended early.
                            if (response.ContentLength >= 0 && value.LongLength != response.ContentLength) throw new System.IO.IOException("Загрузка каталога RFAD прервалась.");
                            return value;
                        }
                    }
                }
                catch (System.Net.WebException exception)
                {
                    // Cancellation takes precedence, so an aborted request is reported as
                    // cancelled rather than as a web error.
                    stop.ThrowIfCancellationRequested();
                    if (attempt == 0 && AccessClient.Expired(exception, url))
                        continue;
                    throw;
                }
            }
            throw new System.IO.IOException("Не удалось загрузить каталог RFAD.");
        });
    }
    /// <summary>
    /// Fetches only the pointer, with a 64 KiB cap, and verifies it with the distribution public
    /// key.
    /// </summary>
    public static RfadIndex FetchIndex(System.Threading.CancellationToken stop)
    {
        return DecodeIndex(Get("preview-v2.json", 64 * 1024, stop), DistributionChannel.PublicKey);
    }
    public static RfadRelease Fetch(string root, System.Threading.CancellationToken stop)
    {
        var release = FetchPeerCatalog(root, stop);
        PeerRuntime.RememberRfad(root, release.Envelope, release.Compressed, release.Index, release.Release);
        return release.Release;
    }
    /// <summary>
    /// The order matters. The pointer is verified before its manifest path and size are trusted. A
    /// pointer whose sequence is lower than the installed one is refused, while an equal sequence
    /// passes. ValidateIndex has already capped CompressedBytes at MaxCompressed, so the checked
    /// cast cannot overflow.
    /// </summary>
    internal static RfadPeerCatalog FetchPeerCatalog(string root, System.Threading.CancellationToken stop)
    {
        CollectionLocations.ValidateRoot(root);
        var envelope = Get("preview-v2.json", 64 * 1024, stop);
        var index = DecodeIndex(envelope, DistributionChannel.PublicKey);
        if (index.Sequence < RfadInstall.LatestSequence(root)) throw new System.IO.IOException("На сервере более старая RFAD. Установленная версия сохранена.");
        var compressed = Get(index.Manifest, checked((int)index.CompressedBytes), stop);
        return new RfadPeerCatalog { Envelope = envelope, Compressed = compressed, Index = index, Release = DecodeRelease(index, compressed, DistributionChannel.PublicKey, root, stop) };
    }
    /// <summary>
    /// Bytes are decoded as strict UTF-8, so invalid sequences throw. The signature covers the
    /// base64-decoded payload, so the pointer JSON is parsed only after verification succeeds.
    /// </summary>
    internal static RfadIndex DecodeIndex(byte[] bytes, string key)
    {
        if (bytes == null || bytes.Length > 64 * 1024) throw new System.IO.IOException("Неверный указатель версии RFAD.");
        var envelope = Json.Deserialize<DistributionEnvelope>(new System.Text.UTF8Encoding(false, true).GetString(bytes));
        if (envelope == null || envelope.Payload == null || envelope.Signature == null) throw new System.IO.IOException("Неверный указатель версии RFAD.");
        var payload = Convert.FromBase64String(envelope.Payload);
        VerifySignature(payload, envelope.Signature, key);
        var index = Json.Deserialize<RfadIndex>(new System.Text.UTF8Encoding(false, true).GetString(payload));
        ValidateIndex(index);
        return index;
    }
    /// <summary>
    /// The manifest path must be releases/&lt;version&gt;/manifest.json.gz or
    /// releases/&lt;version&gt;/&lt;hash&gt;/manifest.json.gz. For version 1.2.3 and hash H, these
    /// are releases/1.2.3/manifest.json.gz and releases/1.2.3/H/manifest.json.gz. Sequence 6 and
    /// above must use format 2.
    /// </summary>
    internal static void ValidateIndex(RfadIndex index)
    {
        if (index == null || index.Product != "RFAD" || index.BuildId != BuildId || index.Channel != "stable" ||
            index.Sequence < 1 || !VersionPattern.IsMatch(index.Version ?? "") || index.Version.Length > 48 ||
            !DistributionProtocol.Digest(index.ManifestHash) || index.ManifestHash.Length != 64 ||
            (index.Manifest != "releases/" + index.Version + "/manifest.json.gz" && index.Manifest != "releases/" + index.Version + "/" + index.ManifestHash + "/manifest.json.gz") ||
            String.IsNullOrEmpty(index.ManifestSignature) || index.CompressedBytes < 1 || index.CompressedBytes > MaxCompressed ||
            index.PlainBytes < 1 || index.PlainBytes > MaxManifest)
            throw new System.IO.IOException("Каталог относится к другой сборке или повреждён.");
        ValidateProtocol(index.Format, index.MinimumLauncherVersion, index.RequiredFeatures);
        if (index.Sequence >= 6 && index.Format != 2) throw new System.IO.IOException("Для нового обновления RFAD требуется каталог формата 2.");
        RfadUpdateNews.ValidatePackMetadata(index.Version, index.Sequence, index.History, index.UpstreamRevision, index.UpstreamVersion);
    }
    /// <summary>
    /// The pointer is revalidated so the checks hold for any pointer passed in. The compressed
    /// bytes must match its length and hash before inflation, and the inflated bytes must match
    /// PlainBytes and the manifest signature. After Validate, version, sequence, format, minimum
    /// and features must agree with the pointer; features are compared as sorted lists, with null
    /// treated as empty.
    /// </summary>
    internal static RfadRelease DecodeRelease(RfadIndex index, byte[] compressed, string key, string root, System.Threading.CancellationToken stop)
    {
        ValidateIndex(index);
        if (compressed == null || compressed.LongLength != index.CompressedBytes || DistributionProtocol.Hash(compressed) != index.ManifestHash)
            throw new System.IO.IOException("Каталог RFAD загружен с ошибкой. Повтори загрузку.");
        byte[] plain;
        using (var stream = new System.IO.MemoryStream(compressed))
        using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
            plain = Read(gzip, checked((int)index.PlainBytes), stop);
        // A longer result already failed inside Read against the PlainBytes cap; a shorter one
        // passes Read and is caught here.
        if (plain.LongLength != index.PlainBytes) throw new System.IO.IOException("Каталог RFAD загружен не полностью.");
        VerifySignature(plain, index.ManifestSignature, key);
        var release = Json.Deserialize<RfadRelease>(new System.Text.UTF8Encoding(false, true).GetString(plain));
        Validate(release, root);
        if (release.Version != index.Version || release.Sequence != index.Sequence || release.Format != index.Format ||
            !String.Equals(release.MinimumLauncherVersion, index.MinimumLauncherVersion, StringComparison.Ordinal) ||
            !(release.RequiredFeatures ?? new string[0]).OrderBy(f => f, StringComparer.Ordinal).SequenceEqual((index.RequiredFeatures ?? new string[0]).OrderBy(f => f, StringComparer.Ordinal), StringComparer.Ordinal))
            throw new System.IO.IOException("Указатель и список файлов RFAD относятся к разным версиям.");
        return release;
    }
    /// <summary>
    /// Lowercases the path and matches launcher working folders, MO2 crash dumps and cache, and
    /// log, dump and temp files, plus DistributionProtocol's own list. Validate refuses any catalog
    /// file that matches. The prefixes assume forward slashes.
    /// </summary>
    internal static bool Private(string path)
    {
        var value = (path ?? "").ToLowerInvariant();
        return DistributionProtocol.Private(value) || value.StartsWith(".rfad-update/") || value.StartsWith(".rfad-launch/")
            || value.StartsWith(".rfad-appearance/") || value.StartsWith(".rfad-experience/") || value.StartsWith("mo2/crashdumps/")
            || value.StartsWith("mo2/cache/") || value.EndsWith(".log") || value.EndsWith(".dmp") || value.EndsWith(".tmp");
    }
    /// <summary>
    /// Validate only allows these files to be listed with the seed policy.
    /// </summary>
    internal static bool Mutable(string path)
    {
        var value = (path ?? "").ToLowerInvariant();
        return DistributionProtocol.Mutable(value) || value == "skyrim.ini" || value == "skyrimprefs.ini" || value == "mo2/portable.txt";
    }
    /// <summary>
    /// First maps chunks by hash: each must be 1 byte to 4 MiB, stored at most 4 MiB plus 64 KiB,
    /// end within 64 GiB of its pack, and have a unique hash. It then checks every file against
    /// that map and finally rejects file/folder name clashes.
    /// </summary>
    public static void Validate(RfadRelease release, string root)
    {
        if (release == null || release.Product != "RFAD" || release.BuildId != BuildId || release.Sequence < 1 ||
            !VersionPattern.IsMatch(release.Version ?? "") || release.Version.Length > 48 ||
            release.Files == null || release.Files.Length == 0 || release.Files.Length > 600000 || release.Chunks == null || release.Chunks.Length > 1000000)
            throw new System.IO.IOException("Неподдерживаемый каталог RFAD.");
        ValidateProtocol(release.Format, release.MinimumLauncherVersion, release.RequiredFeatures);
        var chunks = new Dictionary<string, RfadChunk>(StringComparer.Ordinal);
        foreach (var chunk in release.Chunks)
        {
            if (chunk == null || !DistributionProtocol.Digest(chunk.Hash) || !PackPattern.IsMatch(chunk.Pack ?? "") || chunk.Size < 1 || chunk.Size > 4 * 1024 * 1024 ||
                chunk.StoredSize < 1 || chunk.StoredSize > 4 * 1024 * 1024 + 64 * 1024 || chunk.Offset < 0 || chunk.Offset > 64L * 1024 * 1024 * 1024 - chunk.StoredSize || chunks.ContainsKey(chunk.Hash)) throw new System.IO.IOException("Повреждён список частей RFAD.");
            // A loose object must sit at offset 0 at a path built from its own hash; a hash
            // beginning abcd… must live at objects/ab/cd/abcd….zst.
            if (chunk.Pack.StartsWith("objects/", StringComparison.Ordinal) && (chunk.Offset != 0 || chunk.Pack != "objects/" + chunk.Hash.Substring(0, 2) + "/" + chunk.Hash.Substring(2, 2) + "/" + chunk.Hash + ".zst")) throw new System.IO.IOException("Повреждён адрес части RFAD.");
            // For a pack, the two-character folder must equal the first two characters of the pack
            // name, as in packs/3f/3f….pack.
            if (chunk.Pack.StartsWith("packs/", StringComparison.Ordinal) && chunk.Pack.Substring(6, 2) != chunk.Pack.Substring(9, 2)) throw new System.IO.IOException("Повреждён адрес пакета RFAD.");
            chunks.Add(chunk.Hash, chunk);
        }
        // The path set ignores case, so two entries differing only in letter case count as
        // duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in release.Files)
        {
            if (file == null) throw new System.IO.IOException("Пустая запись файла RFAD.");
            DistributionProtocol.SafePath(root, file.Path, false);
            if (file.Path.Length > 220 || Private(file.Path) || (Mutable(file.Path) && file.Policy != "seed") ||
                !DistributionProtocol.Digest(file.Hash) || file.Size < 0 || file.Size > 64L * 1073741824 || file.Chunks == null ||
                file.Chunks.Length > 16384 || (file.Policy != "seed" && file.Policy != "managed") || !paths.Add(file.Path)) throw new System.IO.IOException("Недопустимый файл RFAD: " + file.Path);
            // ReplaceHashes are allowed only in format 2 catalogs that list EnbDefaultsFeature, on
            // a seed file at an ENB defaults path. There must be 1 to 16 distinct valid digests,
            // none equal to the file's own hash.
            if (file.ReplaceHashes != null && !(release.Format == 2 && release.RequiredFeatures != null &&
                release.RequiredFeatures.Contains(EnbDefaultsFeature, StringComparer.Ordinal) && file.Policy == "seed" &&
                EnbDefaultPath(file.Path) && file.ReplaceHashes.Length > 0 && file.ReplaceHashes.Length <= 16 &&
                Array.TrueForAll(file.ReplaceHashes, h => DistributionProtocol.Digest(h) && h != file.Hash) && file.ReplaceHashes.Distinct(StringComparer.Ordinal).Count() == file.ReplaceHashes.Length))
            {
                throw new System.IO.IOException("Недопустимое обновление штатных настроек ENB: " + file.Path);
            }
            // A file's chunk sizes must add up to its declared size. Checked arithmetic turns an
            // overflow into OverflowException rather than IOException.
            long fileTotal = 0;
            foreach (var hash in file.Chunks)
            {
                RfadChunk part;
                if (hash == null || !chunks.TryGetValue(hash, out part)) throw new System.IO.IOException("В каталоге RFAD отсутствует часть файла.");
                fileTotal = checked(fileTotal + part.Size);
            }
            if (fileTotal != file.Size) throw new System.IO.IOException("Размер файла RFAD не совпадает с каталогом: " + file.Path);
            total = checked(total + fileTotal);
            // 2199023255552 bytes is 2^41, or 2 TiB, across all files.
            if (total > 2199023255552) throw new System.IO.IOException("Недопустимый размер RFAD.");
        }
        // A path is refused if any of its parent folders is also a file path. For a/b and
        // a/b/c.txt, scanning a/b/c.txt tests a/b and then a, and a/b is found.
        foreach (var p in paths)
        {
            int i = p.LastIndexOf('/');
            while (i > 0) { if (paths.Contains(p.Substring(0, i))) throw new System.IO.IOException("Файл RFAD совпадает с именем папки."); i = p.LastIndexOf('/', i - 1); }
        }
    }
    /// <summary>
    /// Takes three or four numeric parts and, unlike TryLauncherVersion, allows leading zeros and
    /// any length, which ValidateIndex and Validate cap at 48 characters.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex VersionPattern = new System.Text.RegularExpressions.Regex(@"\A[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts only lowercase hex, in the two layouts that Validate then checks for consistency.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PackPattern = new System.Text.RegularExpressions.Regex(@"^(?:packs/[0-9a-f]{2}/[0-9a-f]{32}\.pack|objects/[0-9a-f]{2}/[0-9a-f]{2}/[0-9a-f]{64}\.zst)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
