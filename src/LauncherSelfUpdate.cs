/*
 * Checks a signed descriptor for a newer launcher build, stages that build in a per-hash cache
 * folder, starts it, and accepts the handoff arguments in the started copy. Prepare and Check hold
 * an exclusive session.lock in the cache root, compare the fetched descriptor with the cached
 * latest.json through Decode and Monotonic, and fall back to the cached copy when the network
 * fails. Prepare downloads through LauncherUpdateHttp into a temporary .part file and checks its
 * size, hash and file version. It then stores the signed envelope as a receipt beside the
 * executable. Start reverifies receipt and binary before launching with arguments from Arguments,
 * and AcceptBootstrapArguments in the child repeats those checks, waits for the parent to exit and
 * reduces the arguments to ordinary launcher options.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class LauncherSelfUpdate {
    /// <summary>
    /// Prepare and Check refuse any environment whose endpoint differs from this address, and Fetch
    /// only requests URLs on this address's host.
    /// </summary>
    internal const string EndpointAddress = "https://updates.example/download/launcher-v2.json";
    /// <summary>
    /// Decode rejects a descriptor unless its Product, Purpose and Channel equal these exact
    /// strings.
    /// </summary>
    internal const string LauncherMetadataUrl = EndpointAddress, Product = "WELBELIO", Purpose = "launcher", Channel = "preview";
    /// <summary>
    /// Arguments places the bootstrap and parent flags at fixed token positions, and
    /// AcceptBootstrapArguments expects them at indexes 2 and 4.
    /// </summary>
    internal const string BootstrapFlag = "--launcher-bootstrap";
    internal const string ParentFlag = "--launcher-parent";
    /// <summary>
    /// This 16 KiB limit bounds the raw envelope, stored descriptor files read by ReadSmall, each
    /// descriptor download and the serializer's JSON length.
    /// </summary>
    internal const int MaximumEnvelope = 16 * 1024;
    /// <summary>
    /// Upper bound of 128 MiB for a signed executable; Decode also requires at least 1024 bytes.
    /// </summary>
    internal const long MaximumExecutable = 128L * 1024 * 1024;
    /// <summary>
    /// These are set only by AcceptBootstrapArguments when remember is true, and then describe the
    /// accepted handoff for the rest of the process.
    /// </summary>
    internal static bool BootstrapAccepted { get; private set; }
    internal static string BootstrapRoot { get; private set; }
    internal static string BootstrapSource { get; private set; }
    internal static bool BootstrapFullVerification { get; private set; }
    internal static bool BootstrapInstallAfterCheck { get; private set; }
    internal static bool BootstrapCollections { get; private set; }

    internal static string DefaultCacheRoot {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLio", "LauncherRuntime");
        }
    }

    /// <summary>
    /// Builds the environment for the public entry points; the internal overloads take any
    /// environment, so another transport, process starter or version override can be supplied.
    /// </summary>
    internal static LauncherUpdateEnvironment Production() {
        return new LauncherUpdateEnvironment {
            CurrentExecutable = Assembly.GetExecutingAssembly().Location,
            CacheRoot = DefaultCacheRoot,
            PublicKey = DistributionChannel.PublicKey,
            Endpoint = new Uri(EndpointAddress),
            Transport = new LauncherUpdateHttp(),
            StartProcess = StartProcess
        };
    }

    /// <summary>
    /// Reports whether a process object came back; only the handle is disposed, and the started
    /// process keeps running.
    /// </summary>
    private static bool StartProcess(ProcessStartInfo info) {
        using (Process process = Process.Start(info)) return process != null;
    }

    /// <summary>
    /// Removes the extended-length prefix so both spellings compare equal: \\?\C:\x becomes C:\x
    /// and \\?\UNC\srv\share becomes \\srv\share.
    /// </summary>
    internal static string PlainPath(string path) {
        path = Path.GetFullPath(path);
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path.Substring(4);
        return path;
    }

    /// <summary>
    /// Compares full paths without case and without trailing separators, so C:\Cache\ and c:\cache
    /// match.
    /// </summary>
    private static bool SamePath(string a, string b) {
        char[] edge = new char[] { '\\', '/' };
        string first = PlainPath(a).TrimEnd(edge);
        return string.Equals(first, PlainPath(b).TrimEnd(edge), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the four numeric parts of the file version resource, which VerifyExecutable compares
    /// with the signed version string.
    /// </summary>
    internal static Version FileVersion(string path) {
        FileVersionInfo raw = FileVersionInfo.GetVersionInfo(FileTransaction.NativePath(path));
        return new Version(raw.FileMajorPart, raw.FileMinorPart, raw.FileBuildPart, raw.FilePrivatePart);
    }

    internal static Version ParseVersion(string text) {
        Version value;
        if (text == null || !Regex.IsMatch(text, "^[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}$") ||
            !Version.TryParse(text, out value) || value.Major > 65535 || value.Minor > 65535 ||
            value.Build > 65535 || value.Revision > 65535) {
            throw new IOException("Неверная версия лаунчера в подписанных сведениях.");
        }
        return value;
    }

    internal static string PayloadUrl(Version version) {
        return "https://updates.example/download/launchers/" +
            version.ToString(version.Revision == 0 ? 3 : 4) + "/WelbeLio.exe";
    }

    /// <summary>
    /// Validates in layers: envelope size, then base64 fields of bounded length, then an RSA
    /// SHA-256 signature over the exact payload bytes, then the descriptor fields and URL. The
    /// descriptor is parsed only from the verified payload, never from the envelope text.
    /// </summary>
    internal static LauncherUpdateDescriptor Decode(byte[] raw, string publicKey) {
        try {
            if (raw == null || raw.Length == 0 || raw.Length > MaximumEnvelope) {
                throw new IOException("Неверный размер сведений об обновлении лаунчера.");
            }
            LauncherUpdateEnvelope envelope = Json.Deserialize<LauncherUpdateEnvelope>(Encoding.UTF8.GetString(raw));
            if (envelope == null || envelope.Payload == null || envelope.Signature == null) {
                throw new IOException("Повреждены сведения об обновлении лаунчера.");
            }
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            byte[] sig = Convert.FromBase64String(envelope.Signature);
            // The payload may be 1 to 4096 bytes and the signature 128 to 1024 bytes, which spans
            // RSA keys of 1024 to 8192 bits.
            if (payload.Length == 0 || payload.Length > 4096 || sig.Length < 128 || sig.Length > 1024) {
                throw new IOException("Неверный формат подписи лаунчера.");
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) {
                    throw new IOException("Подпись обновления лаунчера не прошла проверку.");
                }
            }
            LauncherUpdateDescriptor descriptor = Json.Deserialize<LauncherUpdateDescriptor>(Encoding.UTF8.GetString(payload));
            // Sha256 must pass DistributionProtocol.Digest because it later names a cache folder
            // and a command-line token.
            if (descriptor == null || descriptor.Format != 1 || descriptor.Product != Product ||
                descriptor.Purpose != Purpose || descriptor.Channel != Channel || descriptor.Sequence < 1 ||
                descriptor.Bytes < 1024 || descriptor.Bytes > MaximumExecutable || !DistributionProtocol.Digest(descriptor.Sha256)) {
                throw new IOException("Неверные сведения об обновлении лаунчера.");
            }
            Version version = ParseVersion(descriptor.Version);
            if (descriptor.Url != PayloadUrl(version)) throw new IOException("Неверный адрес подписанного лаунчера.");
            return descriptor;
        } catch (IOException) {
            throw;
        } catch (Exception ex) {
            if (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException ||
                ex is CryptographicException) {
                throw new IOException("Не удалось проверить подписанные сведения о лаунчере.", ex);
            }
            throw;
        }
    }

    /// <summary>
    /// Compares only the fields that identify the binary; Sequence is not among them.
    /// </summary>
    internal static bool SameRelease(LauncherUpdateDescriptor a, LauncherUpdateDescriptor b) {
        return a.Version == b.Version && a.Sha256 == b.Sha256 && a.Bytes == b.Bytes && a.Url == b.Url;
    }

    internal static void Monotonic(LauncherUpdateDescriptor previous, LauncherUpdateDescriptor next) {
        if (previous == null) return;
        if (next.Sequence < previous.Sequence || ParseVersion(next.Version) < ParseVersion(previous.Version) ||
            next.Sequence == previous.Sequence && !SameRelease(previous, next) ||
            next.Version == previous.Version && !SameRelease(previous, next)) {
            throw new IOException("Сервер предложил устаревшие или противоречивые сведения о лаунчере. Проверка сборки остановлена.");
        }
    }

    /// <summary>
    /// Every cache location is resolved through DistributionProtocol.SafePath under the full cache
    /// root.
    /// </summary>
    private static string At(LauncherUpdateEnvironment env, string relative) {
        return DistributionProtocol.SafePath(Path.GetFullPath(env.CacheRoot), relative, true);
    }

    /// <summary>
    /// A missing file gives null, which Prepare and Check read as no cached descriptor. In Start
    /// and AcceptBootstrapArguments, Decode then throws IOException for it.
    /// </summary>
    private static byte[] ReadSmall(string path) {
        FileInfo info = new FileInfo(path);
        if (!info.Exists) return null;
        if (info.Length > MaximumEnvelope) throw new IOException("Повреждены сохранённые сведения о лаунчере.");
        return File.ReadAllBytes(path);
    }

    private static void Save(string path, byte[] bytes) {
        FileTransaction.Write(path, bytes);
    }

    /// <summary>
    /// Each release sits in a folder named by its SHA-256, so different builds never share a file
    /// path.
    /// </summary>
    internal static string ExecutablePath(LauncherUpdateEnvironment env, LauncherUpdateDescriptor descriptor) {
        return At(env, descriptor.Sha256 + "/WelbeLio.exe");
    }

    /// <summary>
    /// The receipt is the raw signed envelope, so Start and the child decode and verify it again
    /// instead of relying on the descriptor held in memory.
    /// </summary>
    private static string ReceiptPath(LauncherUpdateEnvironment env, LauncherUpdateDescriptor descriptor) {
        return At(env, descriptor.Sha256 + "/launcher.json");
    }

    /// <summary>
    /// Checks size first, then the hash returned by LauncherHost.ValidateExecutable, then the
    /// embedded file version; any mismatch throws IOException.
    /// </summary>
    internal static void VerifyExecutable(string path, LauncherUpdateDescriptor descriptor) {
        path = FileTransaction.NativePath(path);
        if (!File.Exists(path) || new FileInfo(path).Length != descriptor.Bytes) {
            throw new IOException("Размер нового лаунчера не совпадает с подписанной версией.");
        }
        if (LauncherHost.ValidateExecutable(path) != descriptor.Sha256) {
            throw new IOException("Контрольная сумма нового лаунчера не совпадает с подписанной версией.");
        }
        if (FileVersion(path) != ParseVersion(descriptor.Version)) {
            throw new IOException("Версия внутри нового EXE не совпадает с подписанными сведениями.");
        }
    }

    /// <summary>
    /// A missing, partial or foreign file yields false so Prepare downloads again; exception types
    /// outside this list still propagate.
    /// </summary>
    private static bool CachedExecutable(string path, LauncherUpdateDescriptor descriptor) {
        try {
            VerifyExecutable(path, descriptor);
            return true;
        } catch (Exception ex) {
            if (ex is IOException || ex is UnauthorizedAccessException || ex is BadImageFormatException ||
                ex is ArgumentException || ex is System.Security.SecurityException) return false;
            throw;
        }
    }

    /// <summary>
    /// Checks the production channel and prepares an exact signed launcher. No file from the cache is used without verification.
    /// </summary>
    public static LauncherUpdateResult Prepare(string root, System.Threading.CancellationToken stop, Action<string> status) {
        return Prepare(Production(), root, stop, status);
    }

    internal static LauncherUpdateResult Prepare(LauncherUpdateEnvironment env, string root, System.Threading.CancellationToken stop = default(System.Threading.CancellationToken), Action<string> status = null) {
        root = Path.GetFullPath(root);
        stop.ThrowIfCancellationRequested();
        if (env.Endpoint == null || env.Endpoint.AbsoluteUri != EndpointAddress) throw new IOException("Неверный адрес проверки лаунчера.");
        LauncherHost.ValidateExecutable(env.CurrentExecutable);
        Version current = env.CurrentVersionOverride ?? FileVersion(env.CurrentExecutable);
        string sessionLock = At(env, "session.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(sessionLock));
        // FileShare.None makes the lock exclusive. A second Prepare or Check on the same cache
        // root gets IOException opening it until this block ends, so latest.json and the downloads
        // are not changed concurrently.
        using (new FileStream(sessionLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            byte[] cachedRaw = ReadSmall(At(env, "latest.json"));
            // A corrupt or altered cached descriptor throws here rather than being skipped.
            LauncherUpdateDescriptor cached = cachedRaw == null ? null : Decode(cachedRaw, env.PublicKey);
            if (status != null) status("Проверяем версию лаунчера…");
            byte[] raw = null;
            string notice = "";
            try { raw = env.Transport.ReadDescriptor(env.Endpoint, stop); }
            catch (Exception ex) {
                // Cancellation is reported as OperationCanceledException even when the transport
                // threw a different exception. Network and IO failures only set the notice and
                // leave raw null.
                if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
                if (!(ex is WebException || ex is IOException)) throw;
                notice = "Не удалось проверить новую версию лаунчера. Используем проверенные сведения, если они доступны.";
            }
            stop.ThrowIfCancellationRequested();
            LauncherUpdateDescriptor latest;
            if (raw == null) {
                // Offline, the cached descriptor, already verified by Decode, is used, and its
                // envelope becomes the receipt written below.
                raw = cachedRaw; latest = cached;
            } else {
                latest = Decode(raw, env.PublicKey);
                Monotonic(cached, latest);
                // The fetched envelope replaces latest.json only after it passes the signature
                // check and Monotonic against the cached one.
                Save(At(env, "latest.json"), raw);
            }
            if (latest == null || ParseVersion(latest.Version) <= current) return new LauncherUpdateResult(null, notice);
            string executable = ExecutablePath(env, latest);
            Directory.CreateDirectory(Path.GetDirectoryName(executable));
            if (!CachedExecutable(executable, latest)) {
                // Refuses to replace the running file when it already sits at the cache target.
                if (SamePath(executable, env.CurrentExecutable)) throw new IOException("Нельзя заменить работающий лаунчер. Открой свежий файл с сайта.");
                if (status != null) status("Обновляем лаунчер до " + ParseVersion(latest.Version).ToString(3) + "…");
                // The temporary file lives in the target's own folder, so the move or replace
                // stays on one volume; the random name keeps separate attempts apart.
                string part = At(env, latest.Sha256 + "/" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".part");
                try {
                    try {
                        env.Transport.Download(new Uri(latest.Url), part, latest.Bytes, stop);
                        stop.ThrowIfCancellationRequested();
                        VerifyExecutable(part, latest);
                        // Replace handles a stale or damaged file already at the target and Move
                        // handles an empty slot; both run only after the .part file passed
                        // VerifyExecutable.
                        if (File.Exists(executable)) File.Replace(part, executable, null, true);
                        else File.Move(part, executable);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception ex) {
                        // Expected download and verification errors become a single IOException
                        // that names the required version and keeps the cause as inner exception.
                        if (ex is IOException || ex is WebException || ex is UnauthorizedAccessException ||
                            ex is BadImageFormatException || ex is System.Security.SecurityException) {
                            throw new IOException("Для продолжения установки нужен лаунчер " + ParseVersion(latest.Version).ToString(3) +
                                ". Не удалось безопасно подготовить его: " + ex.Message + " Уже загруженные файлы сборки сохранены.", ex);
                        }
                        throw;
                    }
                } finally {
                    // Cleanup is best effort, so a failed delete cannot hide the exception that is
                    // already propagating.
                    try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            // The receipt is written whenever a plan is returned, even when the cached executable
            // was already valid, and the file is verified once more just before the plan is built.
            Save(ReceiptPath(env, latest), raw);
            VerifyExecutable(executable, latest);
            return new LauncherUpdateResult(new LauncherUpdatePlan(env, latest, root, executable), notice);
        }
    }

    /// <summary>
    /// Applies the Windows argument quoting rules: backslashes are doubled only before a quote or
    /// before the closing quote. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\";
    /// an empty value becomes "" and still fills one argument slot.
    /// </summary>
    internal static string Quote(string value) {
        if (value == null) throw new ArgumentNullException("value");
        StringBuilder builder = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append(ch); }
            else { builder.Append('\\', slashes); builder.Append(ch); }
            slashes = 0;
        }
        builder.Append('\\', slashes * 2);
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Emits twelve fixed tokens, plus two for collections mode, which AcceptBootstrapArguments
    /// parses by position. A bad hash or a parent id below 1 throws, and collections mode may not
    /// carry a source or the full or install switches.
    /// </summary>
    internal static string Arguments(string root, string hash, int parentId, string source = "",
                                     bool fullVerification = false, bool installAfterCheck = false,
                                     bool collectionsOnly = false) {
        if (!DistributionProtocol.Digest(hash) || parentId < 1) throw new IOException("Неверный идентификатор запуска лаунчера.");
        source = string.IsNullOrWhiteSpace(source) ? "" : Path.GetFullPath(source);
        if (collectionsOnly && (source != "" || fullVerification || installAfterCheck)) {
            throw new IOException("Обновление лаунчера не должно запускать установку сборки.");
        }
        return "--root " + Quote(Path.GetFullPath(root)) + " " + BootstrapFlag + " " + Quote(hash) + " " +
            ParentFlag + " " + parentId.ToString(CultureInfo.InvariantCulture) + " --launcher-source " +
            Quote(source) + " --launcher-full " + (fullVerification ? "1" : "0") + " --launcher-install " +
            (installAfterCheck ? "1" : "0") + (collectionsOnly ? " --launcher-target collections" : "");
    }

    /// <summary>Starts the already verified launcher handoff process.</summary>
    public static void Start(LauncherUpdatePlan plan) {
        // Rereads the receipt from disk. It must match the plan's release and sequence, the
        // expected cache path must equal the plan's executable, and that path must differ from the
        // running one; all of this is checked before anything starts.
        if (plan == null) throw new ArgumentNullException("plan");
        LauncherUpdateEnvironment env = plan.Environment;
        string receipt = ReceiptPath(env, plan.Descriptor);
        LauncherUpdateDescriptor cached = Decode(ReadSmall(receipt), env.PublicKey);
        if (!SameRelease(cached, plan.Descriptor) || cached.Sequence != plan.Descriptor.Sequence ||
            !SamePath(plan.Executable, ExecutablePath(env, cached)) || SamePath(plan.Executable, env.CurrentExecutable)) {
            throw new IOException("Сведения о новом лаунчере изменились перед запуском.");
        }
        // Holding the file open with FileShare.Read keeps other handles read-only between the
        // final verification and process creation.
        using (new FileStream(plan.Executable, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            VerifyExecutable(plan.Executable, cached);
            ProcessStartInfo start = new ProcessStartInfo {
                FileName = plan.Executable,
                Arguments = Arguments(plan.Root, cached.Sha256, Process.GetCurrentProcess().Id, plan.Source,
                                      plan.FullVerification, plan.InstallAfterCheck, plan.CollectionsOnly),
                WorkingDirectory = Path.GetDirectoryName(plan.Executable),
                UseShellExecute = false
            };
            if (!env.StartProcess(start)) throw new IOException("Не удалось открыть новый лаунчер. Проверка сборки остановлена.");
        }
    }

    /// <summary>
    /// Waits up to 15 seconds; GetProcessById throws ArgumentException for a process that is no
    /// longer running, which counts as already exited.
    /// </summary>
    private static void WaitForParent(int processId) {
        if (processId == Process.GetCurrentProcess().Id) throw new IOException("Лаунчер не может ожидать собственный процесс.");
        try {
            using (Process parent = Process.GetProcessById(processId)) {
                if (!parent.WaitForExit(15000)) {
                    throw new IOException("Предыдущий лаунчер ещё закрывается. Закрой его окно и открой скачанный лаунчер снова.");
                }
            }
        } catch (ArgumentException) { }
    }

    /// <summary>
    /// Accepts the private handoff flag only from a cached executable child after its signed binary is verified.
    /// Returns normal arguments with the bootstrap flag removed.
    /// </summary>
    public static string[] AcceptBootstrapArguments(string[] args) {
        return AcceptBootstrapArguments(args, Production(), true, WaitForParent);
    }

    internal static string[] AcceptBootstrapArguments(string[] args, LauncherUpdateEnvironment env, bool remember, Action<int> waitParent = null) {
        // Any handoff flag switches to strict parsing, and arguments carrying none of them are
        // returned unchanged.
        bool requested = Array.IndexOf(args, BootstrapFlag) >= 0 || Array.IndexOf(args, ParentFlag) >= 0 ||
            Array.IndexOf(args, "--launcher-source") >= 0 || Array.IndexOf(args, "--launcher-full") >= 0 ||
            Array.IndexOf(args, "--launcher-install") >= 0 || Array.IndexOf(args, "--launcher-target") >= 0;
        if (!requested) return args;
        // By index: 0 --root, 1 root, 2 bootstrap flag, 3 hash, 4 parent flag, 5 parent id, 6-7
        // source, 8-9 full switch, 10-11 install switch, and 12-13 the optional collections
        // target, so only 12 or 14 tokens are valid.
        bool collectionsOnly = args.Length == 14 && args[12] == "--launcher-target" && args[13] == "collections";
        int parent;
        if ((args.Length != 12 && !collectionsOnly) || args[0] != "--root" ||
            args[2] != BootstrapFlag || args[4] != ParentFlag || args[6] != "--launcher-source" ||
            args[8] != "--launcher-full" || args[10] != "--launcher-install" ||
            (args[9] != "0" && args[9] != "1") || (args[11] != "0" && args[11] != "1") ||
            !DistributionProtocol.Digest(args[3]) || !int.TryParse(args[5], NumberStyles.None,
                CultureInfo.InvariantCulture, out parent) || parent < 1) {
            throw new IOException("Неверные параметры обновлённого лаунчера.");
        }
        if (collectionsOnly && (!string.IsNullOrEmpty(args[7]) || args[9] != "0" || args[11] != "0")) {
            throw new IOException("Обновление лаунчера не должно запускать установку сборки.");
        }
        string source = string.IsNullOrWhiteSpace(args[7]) ? "" : Path.GetFullPath(args[7]);
        string root = Path.GetFullPath(args[1]);
        // The hash token selects the receipt, which must name the same hash and place the running
        // file exactly at its cache path, so a copy started from elsewhere is refused.
        string receipt = At(env, args[3] + "/launcher.json");
        LauncherUpdateDescriptor cached = Decode(ReadSmall(receipt), env.PublicKey);
        if (cached.Sha256 != args[3] || !SamePath(env.CurrentExecutable, ExecutablePath(env, cached))) {
            throw new IOException("Обновлённый лаунчер запущен из непроверенной папки.");
        }
        VerifyExecutable(env.CurrentExecutable, cached);
        // If a different release was recorded in latest.json after this copy was prepared, this
        // child stops instead of continuing.
        byte[] latestRaw = ReadSmall(At(env, "latest.json"));
        if (latestRaw != null) {
            LauncherUpdateDescriptor latest = Decode(latestRaw, env.PublicKey);
            Monotonic(cached, latest);
            if (!SameRelease(cached, latest)) throw new IOException("Уже подготовлена более новая версия лаунчера. Открой её заново.");
        }
        // The wait runs only after every check passed; a null delegate skips it.
        if (waitParent != null) waitParent(parent);
        if (remember) {
            // Collections mode keeps no root, and the returned arguments become --collections
            // alone instead of --root with the resolved path.
            BootstrapAccepted = true; BootstrapRoot = collectionsOnly ? null : root;
            BootstrapSource = source; BootstrapFullVerification = args[9] == "1";
            BootstrapInstallAfterCheck = args[11] == "1"; BootstrapCollections = collectionsOnly;
        }
        return collectionsOnly ? new[] { "--collections" } : new[] { "--root", root };
    }

    internal static string RunningVersion { get { return FileVersion(Assembly.GetExecutingAssembly().Location).ToString(4); } }

    internal static string DisplayVersion(string value) {
        if (string.IsNullOrEmpty(value)) return "—";
        Version parsed = ParseVersion(value);
        return parsed.ToString(parsed.Revision == 0 ? 3 : 4);
    }

    /// <summary>Checks for a signed launcher without touching the selected games.</summary>
    public static LauncherUpdateStatus Check(System.Threading.CancellationToken stop) {
        return Check(Production(), stop);
    }

    /// <summary>
    /// Uses the same endpoint check, lock, cache fallback and Monotonic rule as Prepare, but stops
    /// after recording the descriptor; no executable is downloaded or verified. CheckedOnline is
    /// true only when the transport returned bytes.
    /// </summary>
    internal static LauncherUpdateStatus Check(LauncherUpdateEnvironment env, System.Threading.CancellationToken stop) {
        stop.ThrowIfCancellationRequested();
        if (env.Endpoint == null || env.Endpoint.AbsoluteUri != EndpointAddress) throw new IOException("Неверный адрес проверки лаунчера.");
        string current = (env.CurrentVersionOverride ?? FileVersion(env.CurrentExecutable)).ToString(4);
        string sessionLock = At(env, "session.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(sessionLock));
        using (new FileStream(sessionLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            byte[] cachedRaw = ReadSmall(At(env, "latest.json"));
            LauncherUpdateDescriptor cached = cachedRaw == null ? null : Decode(cachedRaw, env.PublicKey);
            byte[] raw = null; bool online = false;
            try { raw = env.Transport.ReadDescriptor(env.Endpoint, stop); online = true; }
            catch (Exception ex) {
                if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
                if (!(ex is IOException || ex is WebException)) throw;
            }
            stop.ThrowIfCancellationRequested();
            // Offline, the available version comes from the cached descriptor, or stays null
            // without one.
            LauncherUpdateDescriptor latest = cached;
            if (raw != null) { latest = Decode(raw, env.PublicKey); Monotonic(cached, latest); Save(At(env, "latest.json"), raw); }
            return new LauncherUpdateStatus {
                CurrentVersion = current,
                AvailableVersion = latest == null ? null : latest.Version,
                CheckedOnline = online,
                Notice = online ? "" : "Не удалось проверить обновления лаунчера."
            };
        }
    }

    /// <summary>
    /// Prepares a launcher-only update, if required. No game file is touched.
    /// </summary>
    public static LauncherUpdateResult PrepareCollections(System.Threading.CancellationToken stop, Action<string> status) {
        return PrepareCollections(Production(), stop, status);
    }

    internal static LauncherUpdateResult PrepareCollections(LauncherUpdateEnvironment env, System.Threading.CancellationToken stop, Action<string> status) {
        // Runs Prepare with the cache root as root and marks any plan CollectionsOnly, so
        // Arguments appends the collections target and rejects source, full and install.
        LauncherUpdateResult result = Prepare(env, env.CacheRoot, stop, status);
        if (result.Plan != null) result.Plan.CollectionsOnly = true;
        return result;
    }

    /// <summary>
    /// MaxJsonLength counts characters; the byte limits on envelope and payload are enforced
    /// separately in Decode.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaximumEnvelope };
}

internal sealed class LauncherUpdateHttp : ILauncherUpdateTransport {
    /// <summary>
    /// Copies until end of stream and fails once the running total exceeds maximum, without writing
    /// the chunk that crossed it. With maximum 1000 and two reads of 600, the second raises the
    /// total to 1200 and throws. Cancellation is checked after each read, and the checked sum
    /// throws OverflowException instead of wrapping.
    /// </summary>
    internal static void CopyBounded(Stream input, Stream output, long maximum, System.Threading.CancellationToken stop) {
        byte[] buffer = new byte[128 * 1024];
        long seen = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
            stop.ThrowIfCancellationRequested();
            seen = checked(seen + read);
            if (seen > maximum) throw new IOException("Ответ сервера превышает подписанный размер.");
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Accepts only HTTPS on port 443 to the endpoint host, with no user info, query or fragment.
    /// Proxy, redirects, decompression and caching are off, so the body read comes from exactly
    /// that URL.
    /// </summary>
    private static void Fetch(Uri uri, Stream output, long maximum, bool exact, int timeout, System.Threading.CancellationToken stop) {
        if (uri.Scheme != "https" || uri.Host != new Uri(LauncherSelfUpdate.EndpointAddress).Host || uri.Port != 443 ||
            uri.UserInfo != "" || uri.Fragment != "" || uri.Query != "") {
            throw new IOException("Обновление лаунчера требует проверенного HTTPS-адреса.");
        }
        // ServicePointManager settings apply to the whole process, not only to this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = timeout; request.ReadWriteTimeout = timeout;
        request.UserAgent = "WelbeLio/launcher-update-v1";
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (System.Threading.CancellationTokenSource linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stop)) {
            // Adds an overall deadline of 120 seconds for an executable and 5 seconds for a
            // descriptor; when either token fires, the registration aborts the request.
            linked.CancelAfter(exact ? 120000 : 5000);
            try {
                using (System.Threading.CancellationTokenRegistration registration = linked.Token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    // ContentLength is -1 when no length is declared, so the exact-size check here
                    // covers only declared lengths; the output length check after copying covers
                    // the rest.
                    if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri != uri ||
                        !string.IsNullOrEmpty(response.ContentEncoding) || response.ContentLength > maximum ||
                        exact && response.ContentLength >= 0 && response.ContentLength != maximum) {
                        throw new IOException("Сервер вернул неверный ответ для обновления лаунчера.");
                    }
                    using (Stream body = response.GetResponseStream()) CopyBounded(body, output, maximum, linked.Token);
                    if (exact && output.Length != maximum) throw new IOException("Загрузка нового лаунчера оборвалась.");
                }
            } catch (Exception ex) {
                // Caller cancellation takes priority; an expired deadline becomes IOException,
                // which the retry loops below treat as retryable.
                if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
                if (linked.IsCancellationRequested) throw new IOException("Истекло время загрузки лаунчера.", ex);
                throw;
            }
        }
    }

    public byte[] ReadDescriptor(Uri uri, System.Threading.CancellationToken stop) {
        // At most two attempts 200 ms apart, each with a 3-second request timeout; only
        // IOException and WebException are retried.
        for (int attempt = 0; ; attempt++) {
            try { using (MemoryStream memory = new MemoryStream()) { Fetch(uri, memory, LauncherSelfUpdate.MaximumEnvelope, false, 3000, stop); return memory.ToArray(); } }
            catch (Exception ex) {
                if (!(ex is IOException || ex is WebException) || attempt >= 1) throw;
                // WaitOne returns true only when stop is signalled, so cancellation during the
                // pause ends the loop with OperationCanceledException.
                if (stop.WaitHandle.WaitOne(200)) stop.ThrowIfCancellationRequested();
            }
        }
    }

    public void Download(Uri uri, string destination, long bytes, System.Threading.CancellationToken stop) {
        for (int attempt = 0; ; attempt++) {
            // FileMode.Create truncates the file on each of the two attempts, so a retry never
            // appends to a partial body. Flush(true) writes it to disk before the caller verifies
            // it.
            try { using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) { Fetch(uri, output, bytes, true, 15000, stop); output.Flush(true); } break; }
            catch (Exception ex) {
                if (!(ex is IOException || ex is WebException) || attempt >= 1) throw;
                if (stop.WaitHandle.WaitOne(300)) stop.ThrowIfCancellationRequested();
            }
        }
    }
}

/// <summary>Result of a launcher-only check.</summary>
internal sealed class LauncherUpdateStatus {
    /// <summary>Version currently running.</summary>
    public string CurrentVersion;
    /// <summary>Signed version offered by the server, or null.</summary>
    public string AvailableVersion;
    /// <summary>Human notice about a failed online check.</summary>
    public string Notice;
    /// <summary>True when the signed descriptor came from the server.</summary>
    public bool CheckedOnline;

    /// <summary>True when the signed offer is newer than the running launcher.</summary>
    public bool UpdateAvailable {
        get { return AvailableVersion != null && LauncherSelfUpdate.ParseVersion(AvailableVersion) > LauncherSelfUpdate.ParseVersion(CurrentVersion); }
    }
}

internal sealed class LauncherBootstrapProbeSpec {
    public string PublicKey;
    public string CacheRoot;
    public string Root;
    public string Source;
    public int Parent;
    public bool Full;
    public bool Install;
}
