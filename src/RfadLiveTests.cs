/*
 * Runs an acceptance check of a release, either as a download probe or as a full install, and
 * records the outcome in result.json and progress.json inside a report folder kept apart from the
 * installation. Run validates both folders and writes a RUNNING record. A 500 ms timer then
 * cancels one shared token as soon as pause.request appears in the report folder. Probe mode first
 * requires the catalog URL to refuse an anonymous request. It then fetches the catalog and lets
 * Probe download and hash-check a byte-limited sample. Install mode hands the work to
 * RfadInstall.Run, with throttled progress writes, then records readiness and the launch plan. The
 * finally block rewrites result.json whatever the outcome, and the exit code is 2 on pause and 1
 * on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static class RfadLiveTests {
    /// <summary>
    /// Byte budget for Probe: 40 × 1024 × 1024 = 41,943,040 bytes of chunk data. A chunk that would
    /// push the running total past it is skipped whole, never cut short.
    /// </summary>
    private const long SampleLimit = 40L * 1024L * 1024L;

    /// <summary>
    /// Serializes the value as JSON (at most 4 MiB of text), encodes it as UTF-8 without a BOM and
    /// writes it through FileTransaction after the NoLinks check on the target. Run calls it again
    /// and again for the same names, so each call replaces the previous snapshot.
    /// </summary>
    private static void Save(string directory, string name, object value) {
        var path = Path.Combine(directory, name);
        CollectionLocations.NoLinks(path);
        FileTransaction.Write(path, new UTF8Encoding(false).GetBytes(new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Serialize(value)));
    }

    /// <summary>
    /// Prepares an exception message for the report. A case-insensitive "Bearer &lt;token&gt;"
    /// match is replaced by a placeholder, a null message becomes empty, and the result is cut to
    /// 1000 characters.
    /// </summary>
    private static string SafeMessage(Exception error) {
        var message = Regex.Replace(error.Message ?? "", "(?i)Bearer\\s+[A-Za-z0-9_.-]+", "Bearer [скрыто]");
        return message.Length <= 1000 ? message : message.Substring(0, 1000);
    }

    /// <summary>
    /// Returns the HTTP status the catalog gives to a request that carries no credentials.
    /// Redirects are not followed, so a 3xx is returned as it is. Both timeouts are 20 s. An error
    /// response returns its status just as success does. A WebException with no response (for
    /// example a connect failure or timeout) is rethrown. If the token caused the abort,
    /// OperationCanceledException is thrown instead of a status.
    /// </summary>
    private static int AnonymousStatus(System.Threading.CancellationToken stop) {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create("https://release-host.example/velrelix-release/rfad/preview-v2.json");
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.UserAgent = "VelrelixCollections/RFAD-Acceptance";
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // The registration is disposed in finally, so Abort cannot fire on this request after the
        // method has returned.
        var registration = stop.Register(request.Abort);
        try {
            using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode;
        } catch (WebException error) {
            stop.ThrowIfCancellationRequested();
            var response = error.Response as HttpWebResponse;
            using (response) {
                if (response == null) throw;
                return (int)response.StatusCode;
            }
        } finally {
            registration.Dispose();
        }
    }

    /// <summary>
    /// Paths that Probe must verify end to end: two executables, one loader DLL, the organizer exe
    /// and ini, and every file under the fixed profile folder. Matching is ordinal and ignores
    /// case, on forward-slash paths.
    /// </summary>
    private static bool Critical(string path) {
        return path.Equals("SkyrimSE.exe", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("skse64_loader.exe", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("skse64_1_5_97.dll", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("MO2/ModOrganizer.exe", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("MO2/ModOrganizer.ini", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("MO2/profiles/RFAD Graphics + gameplay mods/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks chunks within SampleLimit, downloads each with RfadInstall.DownloadVerified, then
    /// rebuilds every critical file whose chunks were all fetched and checks its length and
    /// RfadCodec.Hash against the catalog. The selection order sets priority. Critical files of at
    /// most 8 MiB go in whole, then the first chunk of larger critical files, then the first chunk
    /// of other files in path order until 20 chunks are selected. Progress is reported after each
    /// chunk.
    /// </summary>
    private static object Probe(RfadRelease release, System.Threading.CancellationToken stop, Action<string, long, long> progress) {
        var chunks = release.Chunks.ToDictionary(c => c.Hash);
        var selected = new Dictionary<string, RfadChunk>();
        long bytes = 0;
        // The ContainsKey check makes a chunk shared by several files count once. The budget uses
        // the catalog Size. With 30 MiB taken, a 12 MiB chunk is skipped but a later 9 MiB chunk
        // still fits. A hash missing from release.Chunks makes the indexer throw.
        Action<string> add = delegate(string hash) {
            if (selected.ContainsKey(hash)) return;
            var chunk = chunks[hash];
            if (bytes + chunk.Size > SampleLimit) return;
            selected.Add(hash, chunk);
            bytes += chunk.Size;
        };
        // Ascending size lets the smallest critical files claim the budget first, so as many as
        // possible fit whole.
        var critical = release.Files.Where(f => Critical(f.Path)).OrderBy(f => f.Size).ToArray();
        foreach (var file in critical.Where(f => f.Size <= 8L * 1024L * 1024L))
            foreach (var hash in file.Chunks) add(hash);
        foreach (var file in critical.Where(f => f.Size > 8L * 1024L * 1024L))
            if (file.Chunks.Length > 0) add(file.Chunks[0]);
        foreach (var file in release.Files.Where(f => f.Chunks.Length > 0 && !Critical(f.Path)).OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)) {
            // The count of 20 includes chunks already chosen for critical files. If those reach
            // 20, this loop adds nothing.
            if (selected.Count >= 20) break;
            add(file.Chunks[0]);
        }
        if (selected.Count == 0) throw new IOException("В RFAD нет блоков для проверки скачивания.");

        var decoded = new Dictionary<string, byte[]>();
        long completed = 0;
        foreach (var item in selected) {
            stop.ThrowIfCancellationRequested();
            var value = RfadInstall.DownloadVerified(item.Value, stop);
            decoded.Add(item.Key, value);
            // completed sums the lengths of the returned byte arrays. The total passed to progress
            // is the sum of catalog sizes selected above.
            completed += value.Length;
            if (progress != null) progress(item.Key, completed, bytes);
        }
        var complete = new List<object>();
        foreach (var file in critical) {
            // A critical file with any chunk not fetched is skipped here, for example a large file
            // sampled only by its first chunk. The required list below decides whether that skip
            // is fatal.
            if (file.Chunks.Any(h => !decoded.ContainsKey(h))) continue;
            using (var memory = new MemoryStream()) {
                foreach (var hash in file.Chunks) {
                    var bytesValue = decoded[hash];
                    memory.Write(bytesValue, 0, bytesValue.Length);
                }
                var content = memory.ToArray();
                // A size or hash mismatch on any fully fetched critical file fails the whole
                // probe.
                if (content.LongLength != file.Size || RfadCodec.Hash(content) != file.Hash)
                    throw new IOException("Проверка полного файла RFAD не прошла: " + file.Path);
                complete.Add(new { Path = file.Path, Size = file.Size, Hash = file.Hash });
            }
        }
        // Each of these five paths must be a critical file in the catalog with every chunk
        // downloaded. A path absent from the catalog, or too large to fit in the budget, fails the
        // probe with that path in the message.
        foreach (var required in new[] { "MO2/ModOrganizer.ini", "MO2/ModOrganizer.exe", "skse64_loader.exe", "MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt", "MO2/profiles/RFAD Graphics + gameplay mods/plugins.txt" })
            if (!critical.Any(f => f.Path.Equals(required, StringComparison.OrdinalIgnoreCase) && f.Chunks.All(decoded.ContainsKey)))
                throw new IOException("Не удалось полностью проверить критический файл RFAD в лимите 40 МиБ: " + required);
        // The summary stores the sampled count, the downloaded bytes, the limit, the verified
        // files, and for each sampled chunk its pack, offset, size and stored size.
        return new { Samples = selected.Count, SampledBytes = completed, Limit = SampleLimit, CompleteFiles = complete, ChunkPointers = selected.Values.Select(c => new { Hash = c.Hash, Pack = c.Pack, Offset = c.Offset, c.Size, StoredSize = c.StoredSize }).ToArray() };
    }

    /// <summary>
    /// Entry point. The root and report folders must not overlap, so reports never land inside the
    /// installation. The result goes to result.json and Environment.ExitCode: 0 on pass, 1 on
    /// failure, 2 on pause. Inside the try block, exceptions are not passed on. Failures during
    /// folder validation, before that block, are thrown to the caller.
    /// </summary>
    public static void Run(string root, string reportDirectory, bool install) {
        root = CollectionLocations.ValidateRoot(root);
        reportDirectory = CollectionLocations.ValidateRoot(reportDirectory);
        if (CollectionLocations.Overlap(root, reportDirectory)) throw new IOException("Папка отчётов должна находиться отдельно от RFAD.");
        Directory.CreateDirectory(reportDirectory);
        CollectionLocations.NoLinks(reportDirectory);
        var started = DateTime.UtcNow;
        // Time of the last progress write in install mode. MinValue makes the first callback
        // always write.
        var last = DateTime.MinValue;
        // Guards the read-modify-write of last and phase inside the install progress callback.
        var gate = new object();
        // A pause is requested by creating this file. The timer below first checks at once and
        // then every 500 ms, and cancels the shared token when the file appears.
        var pause = Path.Combine(reportDirectory, "pause.request");
        string phase = install ? "Подготовка установки RFAD" : "Проверка сервера RFAD";
        var result = new Dictionary<string, object> { { "Mode", install ? "install" : "probe" }, { "Root", root }, { "StartedUtc", started.ToString("o") }, { "Status", "RUNNING" } };
        // Written before any work, so a run that dies leaves Status RUNNING on disk rather than a
        // stale result.
        Save(reportDirectory, "result.json", result);
        using (var cancellation = new System.Threading.CancellationTokenSource())
        using (var watcher = new System.Threading.Timer(delegate {
            // The timer callback can still fire after the CancellationTokenSource is disposed at
            // the end of the using block. The ObjectDisposedException is swallowed for that case.
            try { if (File.Exists(pause)) cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }, null, 0, 500)) {
        try {
            // Catches a pause file that was already present when the run started.
            cancellation.Token.ThrowIfCancellationRequested();
            if (!AccessClient.Activated) throw new IOException("На этом компьютере не активирован доступ для скачивания. Активируй код в лаунчере.");
            if (!install) {
                // Probe mode insists the catalog rejects anonymous requests with 401 or 403. Any
                // other status, such as 200, 404 or a redirect, fails the run, and the message
                // names that status.
                int archiveStatus = AnonymousStatus(cancellation.Token);
                result["AnonymousHttpStatus"] = archiveStatus;
                if (archiveStatus != 401 && archiveStatus != 403)
                    throw new IOException("Каталог RFAD доступен без подтверждения доступа: HTTP " + archiveStatus + ".");
            }
            phase = "Проверяем подписанный каталог RFAD";
            Save(reportDirectory, "progress.json", new { Phase = phase, Updated = DateTime.UtcNow.ToString("o") });
            var release = RfadCatalog.Fetch(root, cancellation.Token);
            result["Version"] = release.Version;
            result["Sequence"] = release.Sequence;
            result["Files"] = release.Files.Length;
            result["Chunks"] = release.Chunks.Length;
            result["InstalledBytes"] = release.Files.Sum(f => f.Size);
            // Set with no separate check once RfadCatalog.Fetch returns without throwing.
            result["SignatureVerified"] = true;
            if (install) {
                RfadInstall.Run(root, release, false, cancellation.Token, delegate(DistributionProgress progress) {
                    lock (gate) {
                        // Limits progress.json to about one write per second. The final installed
                        // phase is always written, so the file ends on completion.
                        if (DateTime.UtcNow - last < TimeSpan.FromSeconds(1) && progress.Phase != "RFAD установлена") return;
                        last = DateTime.UtcNow;
                        phase = progress.Phase;
                        // Write failures are ignored, so a locked progress.json cannot abort the
                        // install. The final outcome is recorded in result.json.
                        try { Save(reportDirectory, "progress.json", new { Phase = progress.Phase, progress.Path, progress.Unit, progress.Done, progress.Total, progress.DownloadDone, progress.DownloadTotal, progress.PrepareDone, progress.PrepareTotal, progress.NetworkBytes, Updated = last.ToString("o") }); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                });
                // A finished install counts as a pass only if IsReady also succeeds. The launch
                // details and the installed version are then copied into the report.
                if (!RfadInstall.IsReady(root)) throw new IOException("Файлы RFAD установлены, но проверка готовности запуска не пройдена.");
                var launch = RfadLaunch.Inspect(root);
                result["LaunchPlan"] = new { launch.Profile, launch.Title, launch.OrganizerPath, launch.WorkingDirectory, launch.Arguments, launch.NeedsPortableMode, launch.NeedsRelocation };
                result["InstalledVersion"] = RfadInstall.InstalledVersion(root);
            } else {
                // The probe callback writes progress once per sampled chunk, without throttling.
                result["Samples"] = Probe(release, cancellation.Token, delegate(string hash, long done, long total) {
                    phase = "Проверяем скачивание RFAD";
                    Save(reportDirectory, "progress.json", new { Phase = phase, Hash = hash, Done = done, Total = total, Updated = DateTime.UtcNow.ToString("o") });
                });
            }
            result["Status"] = "PASS";
            result["GameLaunched"] = false;
        } catch (OperationCanceledException) {
            result["Status"] = "PAUSED";
            result["Error"] = "Проверка или скачивание приостановлены. Уже скачанные данные сохранены.";
            Environment.ExitCode = 2;
        } catch (Exception error) {
            result["Status"] = "FAILED";
            result["ErrorType"] = error.GetType().FullName;
            result["Error"] = SafeMessage(error);
            // phase holds the last stage reached, so the report shows where the failure happened.
            result["Phase"] = phase;
            Environment.ExitCode = 1;
        } finally {
            // Runs on pass, pause and failure alike, and overwrites the initial RUNNING record
            // with timings.
            result["FinishedUtc"] = DateTime.UtcNow.ToString("o");
            result["ElapsedSeconds"] = (long)(DateTime.UtcNow - started).TotalSeconds;
            Save(reportDirectory, "result.json", result);
        }
        }
    }
}
