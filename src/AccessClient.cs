using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
sealed class AccessReceipt { public string payload, signature; }
sealed class AccessDevice { public int format = 1; public string private_key, device_id, code_tail; public AccessReceipt offline_receipt; }
sealed class AccessGrant { public string device_id, access_token; public int expires_in; public AccessReceipt offline_receipt; }
sealed class AccessChallenge { public string id, nonce, purpose; public long expires; }
sealed class AccessDeviceStatus { public string device_id, code_tail; public int device_count, device_limit; }
sealed class AccessRequestException : IOException
{
    internal readonly int HttpStatus;
    internal readonly string Code;
    /// <summary>
    /// Status 0 means no HTTP response was received. Together with 408, 429 and 5xx it marks a
    /// request worth retrying.
    /// </summary>
    internal bool Transient { get { return HttpStatus == 0 || HttpStatus == 408 || HttpStatus == 429 || HttpStatus >= 500; } }
    internal AccessRequestException(string message, int status, string code, Exception inner = null)
        : base(message, inner)
    {
        HttpStatus = status;
        // Only codes of 1 to 64 lowercase letters or underscores are kept. Anything else,
        // including null, becomes "unknown".
        Code = code != null && Regex.IsMatch(code, "^[a-z_]{1,64}$") ? code : "unknown";
    }
}
static class AccessClient
{
    const string Api = "https://access-server.example/access/api/client/";
    internal const string OfflinePublicKey =
        "<RSAKeyValue><Modulus>26xvFj09Y/CWMczldsiX3a+PE37jeUbCFFEPYsYSBEkATBmhlXBwF5+sTeGGNneu9/twPr1wJIFst4O9SEfCcLLhKgwDCuCvY1TexXMKTiaFE98iT27hwhWGPw8ySC7dv88TZV1jY9rC9pjB2ni4voWkxDV32JPXJBlnCyoMosS1xlxx21X2NXV9Xic/l48eX8kQbrjecqGPHbH4EC8Ys0OuAEtrcHRh/guS0w8iyOY4+fORp8DMKzAwJBpBOiV+d515wEJCUTHLwcG4NUip5jsWVy5dmdO2fd9TcEBEdW7NiGycOgwjeZiN85bcToO7I73Mm2Qk74POvMBZlvXMt43twIj1e2GOLIXtPY9A+6V0bqhjdyF+NJUZwcBpBFD4Ebh2MdWpeCvsjzQrFhBU723DSNEyOrbbtkbIqWE9vIGn8BMEDguqHT+VNyPzxdHvw1+gnWhC7/dw9mzECrjVhzKMcvj1dpx5SQqmSUbMtwwBGMVoOXlGLMG5bj27cj0/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    static readonly object Sync = new object();
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VELRELIX-DEVICE/1");
    static string accessToken;
    internal static string TestStatePath;
    internal static Func<string,object,CancellationToken,string,int,object> TestRequest;
    internal static Func<ulong> TestTicks;
    static ulong tokenStarted, tokenLifetime;
    [DllImport("kernel32.dll", EntryPoint = "GetTickCount64", ExactSpelling = true)]
    static extern ulong GetTickCount64();
    /// <summary>
    /// A new serializer is used on each call, with JSON capped at 65536 characters.
    /// </summary>
    static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 65536 }; } }
    /// <summary>
    /// GetTickCount64 counts milliseconds since boot. Tests can substitute the clock.
    /// </summary>
    static ulong Ticks { get { return TestTicks == null ? GetTickCount64() : TestTicks(); } }
    internal static string StatePath
    {
        get
        {
            return TestStatePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLio/Access/device.dpapi");
        }
    }
    static T Locked<T>(Func<T> action)
    {
        // The in-process lock orders threads. The named mutex, per Windows user in the session
        // namespace, orders separate launcher processes sharing the one state file.
        lock (Sync) using (var mutex = new Mutex(false, "Local\\VelrelixAccess-" + WindowsIdentity.GetCurrent().User.Value))
        {
            var owned = false;
            try
            {
                try { owned = mutex.WaitOne(30000); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("Другая копия лаунчера настраивает доступ. Повтори через несколько секунд.");
                return action();
            }
            finally { if (owned) mutex.ReleaseMutex(); }
        }
    }
    internal static byte[] Protect(AccessDevice device)
    {
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(device)), Entropy, DataProtectionScope.CurrentUser);
    }
    internal static AccessDevice Unprotect(byte[] bytes)
    {
        return Json.Deserialize<AccessDevice>(Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser)));
    }
    static AccessDevice Load()
    {
        if (!File.Exists(StatePath)) return null;
        try
        {
            if (new FileInfo(StatePath).Length > 65536) throw new InvalidDataException();
            var saved = Unprotect(File.ReadAllBytes(StatePath));
            // Only format 1 with a private key is accepted. Anything else goes through the same
            // error path as unreadable data.
            if (saved == null || saved.format != 1 || string.IsNullOrEmpty(saved.private_key)) throw new InvalidDataException();
            return saved;
        }
        catch (Exception error) { throw new IOException("Не удалось прочитать активацию этой учётной записи Windows. Файл сохранён; обратись к владельцу сборки.", error); }
    }
    static void Save(AccessDevice device)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        var temporary = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var protectedBytes = Protect(device);
                stream.Write(protectedBytes, 0, protectedBytes.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the state file is never
                // replaced by a partly written one.
                stream.Flush(true);
            }
            // Replace swaps an existing file. Move is used only for the first save.
            if (File.Exists(StatePath)) File.Replace(temporary, StatePath, null);
            else File.Move(temporary, StatePath);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static string Fingerprint(RSAParameters key)
    {
        var raw = new byte[key.Modulus.Length + key.Exponent.Length];
        Buffer.BlockCopy(key.Modulus, 0, raw, 0, key.Modulus.Length);
        Buffer.BlockCopy(key.Exponent, 0, raw, key.Modulus.Length, key.Exponent.Length);
        return DistributionProtocol.Hash(raw);
    }
    internal static bool ReceiptValid(AccessDevice device, string publicKey)
    {
        try
        {
            if (device == null || device.offline_receipt == null || string.IsNullOrEmpty(device.device_id)) return false;
            var payloadBytes = Convert.FromBase64String(device.offline_receipt.payload);
            // Caps the signed payload at 4096 bytes before verification and parsing.
            if (payloadBytes.Length > 4096) return false;
            using (var key = new RSACryptoServiceProvider())
            {
                key.PersistKeyInCsp = false;
                key.FromXmlString(publicKey);
                if (!key.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(device.offline_receipt.signature))) return false;
            }
            var payload = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payloadBytes));
            // Any missing field or wrong type throws, and the outer catch turns that into false.
            if (Convert.ToInt32(payload["format"]) != 1 || (string)payload["product"] != "WELBELIO" ||
                (string)payload["device_id"] != device.device_id || !(bool)payload["offline_play"]) return false;
            using (var own = new RSACryptoServiceProvider())
            {
                own.PersistKeyInCsp = false;
                own.FromXmlString(device.private_key);
                // The receipt is tied to this device's public key: modulus then exponent, hashed
                // by Fingerprint.
                return (string)payload["device_key_sha256"] == Fingerprint(own.ExportParameters(false));
            }
        }
        catch { return false; }
    }
    /// <summary>
    /// Activated means a receipt is stored and verifies against the offline key and this device's
    /// key.
    /// </summary>
    public static bool Activated { get { return Locked(() => ReceiptValid(Load(), OfflinePublicKey)); } }
    public static string Summary()
    {
        return Locked(() =>
        {
            var device = Load();
            return ReceiptValid(device, OfflinePublicKey) ? "Активировано на этом компьютере · VELRELIX ··· " + device.code_tail : "Для скачивания нужен код доступа";
        });
    }
    internal static string NormalizeCode(string value)
    {
        // Case and spaces are ignored. Six groups of four base32 characters must follow the
        // prefix.
        var code = (value ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (!Regex.IsMatch(code, "^VELRELIX-(?:[A-Z2-7]{4}-){5}[A-Z2-7]{4}$")) throw new IOException("Проверь код: VELRELIX и шесть групп по четыре символа.");
        return code;
    }
    internal static byte[] Proof(string purpose, string nonce, string subject)
    {
        // Signed text is the version tag, purpose, nonce and subject, one per line, in that order.
        return Encoding.UTF8.GetBytes("VELRELIX-ACCESS/1\n" + purpose + "\n" + nonce + "\n" + subject);
    }
    static T Request<T>(string path, object body, CancellationToken stop, string bearer = null, int timeout = 20000)
    {
        // Only body-less reads and challenge requests go through LauncherNetwork.Retry. Activation
        // and disconnect POSTs are sent once, so a code is not submitted twice.
        if (body == null || path == "challenge") return LauncherNetwork.Retry("access/" + (path == "challenge" ? "challenge" : "device"), stop, () => RequestOnce<T>(path, body, stop, bearer, timeout));
        return RequestOnce<T>(path, body, stop, bearer, timeout);
    }
    static T RequestOnce<T>(string path, object body, CancellationToken stop, string bearer = null, int timeout = 20000)
    {
        if (TestRequest != null) { stop.ThrowIfCancellationRequested(); return (T)TestRequest(path, body, stop, bearer, timeout); }
        stop.ThrowIfCancellationRequested();
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Api + path);
        request.Proxy = null;
        // Redirects are not followed, so any non-200 answer fails at the status check below.
        request.AllowAutoRedirect = false;
        request.Timeout = timeout;
        request.ReadWriteTimeout = timeout;
        request.UserAgent = "WelbeLio/2.3";
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        // Peer signalling uses its own connection group, apart from access calls.
        ConfigureControlRequest(request, path.StartsWith("../peers/", StringComparison.Ordinal));
        if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        using (stop.Register(request.Abort))
        try
        {
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                request.ContentLength = data.Length;
                using (var output = request.GetRequestStream()) output.Write(data, 0, data.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Сервер доступа вернул неожиданный ответ.");
                return Json.Deserialize<T>(Read(response));
            }
        }
        catch (WebException error)
        {
            // Cancelling aborts the request, which surfaces as a WebException. The check rethrows
            // it as cancellation instead.
            stop.ThrowIfCancellationRequested();
            using (var response = error.Response as HttpWebResponse)
            {
                if (response == null) throw new AccessRequestException("Не удалось связаться с сервером доступа. Проверь интернет и повтори.", 0, "transport_unavailable", error);
                var message = "Сервер доступа недоступен. Повтори позже.";
                string code = null;
                var status = (int)response.StatusCode;
                try
                {
                    var values = Json.Deserialize<Dictionary<string,object>>(Read(response));
                    object detail;
                    // The server's message is shown only if it is a string under 400 characters.
                    // Otherwise the generic text stays.
                    if (values.TryGetValue("error", out detail) && detail is string && ((string)detail).Length < 400) message = (string)detail;
                    if (values.TryGetValue("code", out detail)) code = detail as string;
                }
                catch {}
                throw new AccessRequestException(message, status, code, error);
            }
        }
    }
    internal static void ConfigureControlRequest(HttpWebRequest request, bool peer)
    {
        request.ConnectionGroupName = peer ? "VelrelixPeerControl-v1" : "VelrelixAccessControl-v1";
        // Raises the host connection limit to at least 4 and never lowers it.
        request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, 4);
    }
    static string Read(HttpWebResponse response)
    {
        using (var stream = response.GetResponseStream()) using (var bytes = new MemoryStream())
        {
            var buffer = new byte[4096]; int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Reading stops with an error once the body would exceed 64 KB.
                if (bytes.Length + count > 65536) throw new IOException("Ответ сервера доступа слишком большой.");
                bytes.Write(buffer, 0, count);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
    static Dictionary<string,object> Signed(string purpose, AccessDevice device, string subject, CancellationToken stop, bool retryChallenge = true)
    {
        var issued = retryChallenge
            ? Request<AccessChallenge>("challenge", new { purpose = purpose }, stop)
            : RequestOnce<AccessChallenge>("challenge", new { purpose = purpose }, stop);
        stop.ThrowIfCancellationRequested();
        // The challenge must be for the same purpose and have bounded id and nonce lengths before
        // it is signed.
        if (issued == null || issued.purpose != purpose || issued.expires <= 0 || string.IsNullOrEmpty(issued.id) || issued.id.Length > 128 ||
            string.IsNullOrEmpty(issued.nonce) || issued.nonce.Length > 128)
            throw new IOException("Сервер вернул некорректный запрос подтверждения. Повтори попытку.");
        using (var key = new RSACryptoServiceProvider())
        {
            key.PersistKeyInCsp = false;
            key.FromXmlString(device.private_key);
            return new Dictionary<string,object>
            {
                { "challenge_id", issued.id },
                { "signature", Convert.ToBase64String(key.SignData(Proof(purpose, issued.nonce, subject), CryptoConfig.MapNameToOID("SHA256"))) }
            };
        }
    }
    static void Accept(AccessDevice device, AccessGrant grant, ulong requestedAt)
    {
        if (grant == null || string.IsNullOrEmpty(grant.device_id) || string.IsNullOrEmpty(grant.access_token) ||
            grant.access_token.Length > 200 || grant.expires_in < 30 || grant.expires_in > 600)
            throw new IOException("Сервер вернул неполную активацию.");
        // A fresh object with the default format of 1. It carries only the kept key, the granted
        // id and the new receipt.
        var updated = new AccessDevice { private_key = device.private_key, device_id = grant.device_id, code_tail = device.code_tail, offline_receipt = grant.offline_receipt };
        // The receipt is checked before Save, so a grant that fails verification never replaces
        // the stored state.
        if (!ReceiptValid(updated, OfflinePublicKey)) throw new IOException("Подпись активации не прошла проверку.");
        Save(updated);
        accessToken = grant.access_token;
        tokenStarted = requestedAt;
        // Reuse window in milliseconds, with 30 s kept back from the server's lifetime. With
        // expires_in 300 the token is reused for 270000 ms. The check above allows 30..600, so the
        // window is 0..570000 ms; at 30 it is 0 and every call renews.
        tokenLifetime = (ulong)(grant.expires_in - 30) * 1000;
    }
    public static void Activate(string entered, CancellationToken stop)
    {
        Locked(() =>
        {
            var code = NormalizeCode(entered);
            var device = Load();
            // The new key is saved before the server sees it. If activation then fails, the next
            // attempt signs with the same key.
            if (device == null) using (var key = new RSACryptoServiceProvider(2048)) { key.PersistKeyInCsp = false; device = new AccessDevice { private_key = key.ToXmlString(true) }; Save(device); }
            var activationBody = Signed("activate", device, code, stop);
            activationBody["code"] = code;
            activationBody["label"] = Environment.MachineName;
            using (var key = new RSACryptoServiceProvider()) { key.PersistKeyInCsp = false; key.FromXmlString(device.private_key); var p = key.ExportParameters(false); activationBody["public_key"] = new Dictionary<string,string> { { "modulus", Convert.ToBase64String(p.Modulus) }, { "exponent", Convert.ToBase64String(p.Exponent) } }; }
            // Only the last four characters are stored for display.
            device.code_tail = code.Substring(code.Length - 4);
            // The tick is read before the request for the same reason as in Token.
            var requestedAt = Ticks;
            Accept(device, Request<AccessGrant>("activate", activationBody, stop, null, 20000), requestedAt);
            return true;
        });
    }
    static string Token(CancellationToken stop)
    {
        return Locked(() =>
        {
            stop.ThrowIfCancellationRequested();
            var now = Ticks;
            // The cached token counts only while the clock has not gone below tokenStarted and the
            // window has not run out. Otherwise a signed renew is done under the lock.
            if (!string.IsNullOrEmpty(accessToken) && now >= tokenStarted && now - tokenStarted < tokenLifetime) return accessToken;
            var device = Load();
            if (!ReceiptValid(device, OfflinePublicKey)) throw new IOException("Сначала активируй код в разделе «Доступ к сборке».");
            // The tick is taken before the network call, so the reuse window also covers the round
            // trip and never runs past the server's expiry.
            var requestedAt = Ticks;
            var grant = Renew(device, stop);
            // Renewal must keep the device id that the local receipt was issued for.
            if (grant == null || grant.device_id != device.device_id) throw new IOException("Сервер вернул другое устройство.");
            Accept(device, grant, requestedAt);
            return accessToken;
        });
    }
    internal static AccessGrant Renew(AccessDevice device, CancellationToken stop)
    { return LauncherNetwork.Retry("access/renew", stop, () => { var req = Signed("renew", device, device.device_id, stop, false); req["device_id"] = device.device_id; return RequestOnce<AccessGrant>("renew", req, stop); }); }
    public static AccessDeviceStatus Status(CancellationToken stop)
    {
        return Request<AccessDeviceStatus>("device", null, stop, Token(stop));
    }
    internal static T PeerRequest<T>(string path, object body, CancellationToken stop)
    {
        // Only these four peer endpoints may be reached through the relative path.
        if (path != "join" && path != "poll" && path != "signal" && path != "leave") throw new ArgumentException("Peer endpoint");
        return Request<T>("../peers/" + path, body, stop, Token(stop), 5000);
    }
    public static void Disconnect(CancellationToken stop)
    {
        Locked(() =>
        {
            var device = Load();
            // With no device id there is nothing to unlink on the server.
            if (device == null || string.IsNullOrEmpty(device.device_id)) return true;
            var req = Signed("disconnect", device, device.device_id, stop);
            req["device_id"] = device.device_id;
            Request<Dictionary<string,object>>("disconnect", req, stop);
            // The private key is kept, so a later activation reuses it. The link, receipt and
            // cached token are dropped only after the server accepted the request.
            device.device_id = null;
            device.code_tail = null;
            device.offline_receipt = null;
            Save(device);
            accessToken = null;
            return true;
        });
    }
    internal static bool ProtectedUrl(Uri url)
    {
        // The bearer token is added only for HTTPS on the default port, with no user info, under
        // the release path on this host.
        return url.Scheme == "https" && url.Host.Equals("access-server.example", StringComparison.OrdinalIgnoreCase) && url.Port == 443 &&
            url.UserInfo.Length == 0 && url.AbsolutePath.StartsWith("/velrelix-release/", StringComparison.Ordinal);
    }
    public static void Attach(HttpWebRequest request, CancellationToken stop)
    {
        if (ProtectedUrl(request.RequestUri)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token(stop);
    }
    public static bool Expired(WebException error, Uri url)
    {
        var response = error.Response as HttpWebResponse;
        // Only a 401 from a protected URL clears the cached token, which forces a renew on the
        // next Token call.
        if (!ProtectedUrl(url) || response == null || response.StatusCode != HttpStatusCode.Unauthorized) return false;
        response.Dispose();
        Locked(() => { accessToken = null; return true; });
        return true;
    }
}
