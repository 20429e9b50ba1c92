/*
 * Brings an installed build up to a published release. Scan compares files under the root with the
 * release manifest and fills a DistributionPlan, and ScanWithSource can add chunks found in an
 * older build folder. Stage downloads or copies the chunks each changed file needs and assembles
 * verified staged copies, and Apply swaps them in under a rollback journal. The plan is the state
 * shared between these steps, so they run in that order on one plan, and every file written is
 * checked against a SHA-256 hash before it counts as done. Recover and Rollback use the journal
 * written by Apply to put the previous files back, and pending.json marks an unfinished operation
 * that blocks a new Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

internal static class DistributionUpdate {
  /// <summary>
  /// Skips building a progress object when no reporter was given.
  /// </summary>
  private static void Progress(Action<DistributionProgress> report, string phase, string path, long done, long total) {
    if (report != null) report(new DistributionProgress(phase, path, done, total));
  }

  /// <summary>
  /// Loops because Stream.Read may return fewer bytes than asked. It returns less than count only
  /// when the stream ends, so every block except a file's last is exactly count bytes long and
  /// block boundaries fall at multiples of the block size.
  /// </summary>
  private static int ReadBlock(Stream input, byte[] b, int count) {
    int read = 0, part;
    while (read < count && (part = input.Read(b, read, count - read)) > 0) read += part;
    return read;
  }

  /// <summary>
  /// Classifies every release file as personal (left alone), unchanged or changed, and records
  /// where needed chunks already exist on disk. Changes collect the files to stage and their chunk
  /// ids go into Needed. Local maps a chunk hash to the first file and offset where it was seen, so
  /// Stage can copy it instead of downloading. Progress is measured in manifest bytes, and a
  /// skipped file still advances done by its full size, so the bar reaches total.
  /// </summary>
  public static DistributionPlan Scan(string root, DistributionRelease release, CancellationToken stop = default(CancellationToken), Action<DistributionProgress> report = null, bool fullVerification = false) {
    CollectionLocations.EnsureSeparate("velrelix", root);
    DistributionProtocol.Validate(release, root);
    root = Path.GetFullPath(root);
    DistributionPlan plan = new DistributionPlan { Root = root, Release = release, ScanIndex = new DistributionScanIndex(root, fullVerification) };
    // Installed hashes are loaded only when there are personal assets, because managed is
    // consulted only after a personal match.
    Dictionary<string, string> personal = GraphicsProfileSync.PersonalAssets(root, plan.GraphicsWarnings);
    Dictionary<string, string> managed = personal.Count == 0 ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : GraphicsUpdateMigration.InstalledHashes(root);
    string phase = fullVerification ? "Полная проверка файлов" : plan.ScanIndex.Loaded ? "Быстрая проверка файлов" : "Первая проверка файлов";
    // The fast path uses chunkSizes to turn a file's chunk list into offsets. ToDictionary throws
    // if the release lists the same chunk hash twice.
    Dictionary<string, int> chunkSizes = release.Chunks.ToDictionary(c => c.Hash, c => c.Size);
    HashSet<string> neededHashes = new HashSet<string>(release.Chunks.Select(c => c.Hash));
    // One buffer is reused for every file, and each filled block is hashed on its own as a
    // candidate chunk.
    byte[] block = new byte[DistributionProtocol.BlockSize];
    long total = release.Files.Sum(f => f.Size), done = 0;
    foreach (DistributionFile file in release.Files) {
      stop.ThrowIfCancellationRequested();
      Progress(report, phase, file.Path, done, total);
      // Anything under MO2/profiles/ belongs to the player: it is counted as personal and never
      // compared.
      if (file.Path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase)) {
        plan.Personal++;
        done += file.Size;
        continue;
      }
      string path = DistributionProtocol.SafePath(root, file.Path, true);
      // A seed file only provides an initial copy. Once it exists and the release names no older
      // versions to replace, it is kept whatever its content.
      if (file.Policy == "seed" && File.Exists(path) && (file.ReplaceHashes == null || file.ReplaceHashes.Length == 0)) {
        plan.Personal++;
        done += file.Size;
        continue;
      }
      // When the scan index accepts the file, no bytes are read and chunk locations are derived by
      // adding up chunk sizes. For example, chunks of 4, 4 and 2 MiB get offsets 0, 4 and 8 MiB.
      // Only the first file seen for a chunk is recorded.
      if (plan.ScanIndex.TryUse(file, path)) {
        plan.FastFiles++;
        plan.Unchanged++;
        long offset = 0;
        foreach (string id in file.Chunks) {
          int chunkSize = chunkSizes[id];
          if (!plan.Local.ContainsKey(id)) plan.Local.Add(id, new DistributionLocalChunk { Path = file.Path, Offset = offset, Size = chunkSize });
          offset += chunkSize;
        }
        done += file.Size;
        continue;
      }
      // before stays null when the file is absent. That later marks the change as a new file and
      // makes Match expect no file.
      string before = null;
      if (File.Exists(path)) {
        using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        using (SHA256 file_hash = SHA256.Create()) {
          // Stamps taken before and after hashing detect a file that changed while it was read.
          // Only a stable file that matches the manifest hash is remembered in the scan index.
          DistributionScanStamp stamp = DistributionScanStamp.Read(path, null);
          plan.HashedFiles++;
          long offset = 0;
          int count;
          while ((count = ReadBlock(input, block, block.Length)) > 0) {
            stop.ThrowIfCancellationRequested();
            file_hash.TransformBlock(block, 0, count, null, 0);
            string hash;
            // A block that matches a release chunk not yet located is recorded with its offset.
            // Offset advances by count, so positions stay exact even for a short final block.
            using (SHA256 chunk_hash = SHA256.Create()) hash = DistributionProtocol.Hex(chunk_hash.ComputeHash(block, 0, count));
            if (neededHashes.Contains(hash) && !plan.Local.ContainsKey(hash)) plan.Local.Add(hash, new DistributionLocalChunk { Path = file.Path, Offset = offset, Size = count });
            offset += count;
            plan.HashedBytes += count;
            // Progress inside a file is clamped to its manifest size, so a local file larger than
            // listed can't push done past this file's share.
            Progress(report, phase, file.Path, done + Math.Min(offset, file.Size), total);
          }
          file_hash.TransformFinalBlock(new byte[0], 0, 0);
          before = DistributionProtocol.Hex(file_hash.Hash);
          DistributionScanStamp after = DistributionScanStamp.Read(path, before);
          if (before == file.Hash && stamp != null && stamp.Same(after)) plan.ScanIndex.Remember(file, after);
        }
      }
      // A file that differs from the release is kept when it equals the player's personal graphics
      // version. The exception is when InstalledHashes records that same hash for the path; then
      // it is updated like any other file.
      if (before != file.Hash && personal.TryGetValue(file.Path, out string personalHash) && before == personalHash && (!managed.TryGetValue(file.Path, out string managedHash) || managedHash != before)) {
        plan.Personal++;
        done += file.Size;
        continue;
      }
      // A seed file the player has changed is kept unless its current hash is listed in
      // ReplaceHashes. The seed check above guarantees ReplaceHashes is non-empty here.
      if (file.Policy == "seed" && before != null && before != file.Hash && !file.ReplaceHashes.Contains(before)) {
        plan.Personal++;
        done += file.Size;
        continue;
      }
      // SkyrimSE.exe counts as unchanged when the release includes the game and the file matches
      // any hash in LaunchSetup.Variants, so an accepted variant of the executable is not
      // overwritten.
      if (before == file.Hash || release.IncludesGame && file.Path.Equals("SkyrimSE.exe", StringComparison.OrdinalIgnoreCase) && LaunchSetup.Variants.Any(v => v.Hash == before)) {
        plan.Unchanged++;
      } else {
        // StageBytes uses checked addition, so an overflowing total throws instead of wrapping.
        // Needed gets the chunk ids of every changed file, including ones already found locally;
        // PlanDownloads leaves out the local ones.
        plan.Changes.Add(new DistributionChange { File = file, Before = before });
        plan.StageBytes = checked(plan.StageBytes + file.Size);
        foreach (string id in file.Chunks) plan.Needed.Add(id);
      }
      done += file.Size;
    }
    // Download sizing is decided before retired files are added, since retirements carry no
    // chunks.
    PlanDownloads(plan);
    if (release.Retired != null) {
      foreach (DistributionRetired old in release.Retired) {
        stop.ThrowIfCancellationRequested();
        // A retired file whose hash comes back null needs no action and is skipped.
        string hash = DistributionProtocol.FileHash(DistributionProtocol.SafePath(root, old.Path, true));
        if (hash == null) continue;
        if (personal.TryGetValue(old.Path, out string personalHash) && hash == personalHash && (!managed.TryGetValue(old.Path, out string managedHash) || managedHash != hash)) {
          plan.Personal++;
          continue;
        }
        // An unrecognised version of a retired file stops the scan unless the release allows
        // archiving it. An archived file is still removed by Apply into the rollback backup, and
        // its path is listed in ArchivedUnknown.
        if (!old.Hashes.Contains(hash)) {
          if (!old.ArchiveUnknown) throw new IOException("Версия устаревшего файла не распознана: " + old.Path + ". Файл сохранён без изменений. Сохрани сведения для автора.");
          plan.ArchivedUnknown.Add(old.Path);
        }
        // A retirement is a change with a null target hash, no chunks and policy retire. Apply
        // moves such a file into the rollback backup instead of writing a new one.
        plan.Changes.Add(new DistributionChange { Before = hash, File = new DistributionFile { Path = old.Path, Hash = null, Size = 0, Policy = "retire", Chunks = new string[0] } });
      }
    }
    Progress(report, "Проверка завершена", "", total, total);
    return plan;
  }

  /// <summary>
  /// Chooses for each pack whether to fetch the whole pack file or only its missing chunks, and
  /// totals DownloadBytes. It recomputes from scratch, so calling it again after more chunks become
  /// local shrinks the plan. A pack's size is taken as the furthest chunk end listed for it.
  /// </summary>
  private static void PlanDownloads(DistributionPlan plan) {
    plan.FullPacks.Clear();
    plan.DownloadBytes = 0;
    foreach (IGrouping<string, DistributionChunk> group in plan.Release.Chunks.GroupBy(c => c.Pack)) {
      // Only chunks that are still needed and have no local copy count.
      DistributionChunk[] needed = group.Where(c => plan.Needed.Contains(c.Hash) && !plan.Local.ContainsKey(c.Hash)).ToArray();
      long separate = needed.Sum(c => c.StoredSize);
      long pack = group.Max(c => c.Offset + c.StoredSize);
      // Dense means at least 128 missing chunks, a pack of at most 128 MiB, and extra bytes of at
      // most 64 KiB per chunk. Example: 200 missing chunks totalling 11 MiB in a 20 MiB pack are
      // only 55%, under the 60% rule. But the 9 MiB extra is within 200 × 64 KiB = 12.5 MiB, so
      // the whole pack is fetched.
      bool densePart = needed.Length >= 128 && pack <= 128 * 1024 * 1024 && pack - separate <= needed.Length * 64L * 1024;
      // A pack with nothing missing adds no bytes. Otherwise the whole pack is taken when it is
      // dense or the missing chunks are at least 60% of it; for example, 70 MiB missing from a 100
      // MiB pack takes the pack.
      if (separate > 0 && (separate >= pack * 0.6 || densePart)) {
        plan.FullPacks.Add(group.Key, pack);
        plan.DownloadBytes += pack;
      } else {
        plan.DownloadBytes += separate;
      }
    }
  }

  /// <summary>
  /// Runs Scan, then reads files at the same relative paths in an older build folder to find chunks
  /// still missing. Each chunk found is recorded with Root set to that folder, so Stage reads it
  /// from there. An empty source, or one equal to the root, leaves the plan as Scan made it.
  /// </summary>
  public static DistributionPlan ScanWithSource(string root, DistributionRelease release, string source, CancellationToken stop, Action<DistributionProgress> report, bool fullVerification = false) {
    DistributionPlan plan = Scan(root, release, stop, report, fullVerification);
    if (String.IsNullOrWhiteSpace(source)) return plan;
    source = Path.GetFullPath(source);
    // Trailing backslashes are removed and then added back before the prefix tests. This way C:\A
    // and C:\AB are not mistaken for nested folders, while C:\A\B is caught.
    if (source.TrimEnd('\\').Equals(plan.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return plan;
    string sourcePath = source.TrimEnd('\\') + "\\";
    string rootPath = plan.Root.TrimEnd('\\') + "\\";
    if (sourcePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) || rootPath.StartsWith(sourcePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Папки новой и старой сборки не должны находиться одна внутри другой.");
    if (!Directory.Exists(source)) throw new IOException("Папка старой сборки не найдена.");
    byte[] block = new byte[DistributionProtocol.BlockSize];
    long total = release.Files.Sum(f => f.Size), done = 0;
    foreach (DistributionFile file in release.Files) {
      stop.ThrowIfCancellationRequested();
      if (file.Path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase)) { done += file.Size; continue; }
      // A file is opened only if it can still supply a missing chunk. The test is repeated for
      // each file, so chunks found in earlier files narrow later reads.
      if (file.Chunks.Any(id => plan.Needed.Contains(id) && !plan.Local.ContainsKey(id))) {
        string path = DistributionProtocol.SafePath(source, file.Path, true);
        if (File.Exists(path)) {
          using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan)) {
            long offset = 0;
            int count;
            while ((count = ReadBlock(input, block, block.Length)) > 0) {
              stop.ThrowIfCancellationRequested();
              string hash;
              using (SHA256 chunk_hash = SHA256.Create()) hash = DistributionProtocol.Hex(chunk_hash.ComputeHash(block, 0, count));
              // Unlike Scan, blocks are matched against Needed rather than every release chunk,
              // since only chunks for changed files matter now.
              if (plan.Needed.Contains(hash) && !plan.Local.ContainsKey(hash)) plan.Local.Add(hash, new DistributionLocalChunk { Root = source, Path = file.Path, Offset = offset, Size = count });
              offset += count;
              Progress(report, "Используем файлы старой сборки", file.Path, done + Math.Min(offset, file.Size), total);
            }
          }
        }
      }
      done += file.Size;
    }
    // Downloads are planned again, so chunks found in the old build drop out of DownloadBytes and
    // FullPacks.
    PlanDownloads(plan);
    Progress(report, "Проверка завершена", "", total, total);
    return plan;
  }

  /// <summary>
  /// Returns the updater's work folder under the root, resolved through SafePath.
  /// </summary>
  public static string Work(string root) { return DistributionProtocol.SafePath(root, ".velrelix-update", true); }

  /// <summary>
  /// Refuses to proceed while either pending marker exists; the unfinished update or setup step
  /// must be completed or recovered first.
  /// </summary>
  public static void EnsureReady(string root) {
    if (File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/pending.json", true)) || File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true))) throw new IOException("Обновление не завершено. Открой установку и обновление сборки, чтобы закончить настройку или восстановить файлы.");
  }

  /// <summary>
  /// Opens the session lock with FileShare.None, so a second open of the same file fails while the
  /// returned stream is held. The caller owns the stream and releases the lock by disposing it.
  /// </summary>
  public static FileStream Lock(string root) {
    CollectionLocations.EnsureSeparate("velrelix", root);
    string path = DistributionProtocol.SafePath(root, ".velrelix-update/session.lock", true);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
  }

  private static string At(string root, string p) { return DistributionProtocol.SafePath(root, p, true); }
  /// <summary>
  /// Serialises data as JSON and writes it through FileTransaction; the journal and pointer files
  /// are written this way.
  /// </summary>
  private static void Save(string path, object data) { FileTransaction.Write(path, FileTransaction.Bytes(DistributionProtocol.Json.Serialize(data))); }
  /// <summary>
  /// Checks that p holds exactly the content with the given hash, where a null hash means the file
  /// must be absent. Any mismatch throws DistributionFileConflictException, including an existing
  /// file when null was expected. The stamp is returned only if it was unchanged across the hash;
  /// otherwise the result is null without failing.
  /// </summary>
  private static DistributionScanStamp Match(string p, string hash) {
    if (!File.Exists(p)) {
      if (hash == null) return null;
      throw new DistributionFileConflictException(p, hash, null, 0, false);
    }
    using (FileStream input = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (SHA256 file_hash = SHA256.Create()) {
      DistributionScanStamp before = DistributionScanStamp.Read(p, null);
      string actual = DistributionProtocol.Hex(file_hash.ComputeHash(input));
      if (actual != hash) throw new DistributionFileConflictException(p, hash, actual, input.Length, true);
      DistributionScanStamp stamp = DistributionScanStamp.Read(p, hash);
      return before != null && before.Same(stamp) ? stamp : null;
    }
  }
  /// <summary>
  /// Holds an open read handle on a file that already has the release content, so it can be
  /// confirmed again once Apply finishes. The handle is opened with FileShare.Read, so other opens
  /// for writing fail while it is held. Apply disposes every instance in its finally block.
  /// </summary>
  private sealed class CurrentTarget : IDisposable {
    internal readonly DistributionChange Change;
    private readonly FileStream input;
    private readonly string path;
    private readonly DistributionScanStamp stamp;
    internal CurrentTarget(DistributionChange change, string file, FileStream held, DistributionScanStamp proof) {
      Change = change;
      path = file;
      input = held;
      stamp = proof;
    }
    /// <summary>
    /// Rehashes from the start of the held stream and compares path, hash, size and stamp with
    /// those taken at preflight; any difference throws a conflict. It then runs Match on the path
    /// to get a fresh stamp for the scan index.
    /// </summary>
    internal DistributionScanStamp Verify(string root) {
      string full = DistributionUpdate.At(root, Change.File.Path);
      input.Position = 0;
      string actual;
      using (SHA256 hash = SHA256.Create()) actual = DistributionProtocol.Hex(hash.ComputeHash(input));
      DistributionScanStamp after = DistributionScanStamp.Read(full, actual);
      if (full != path || actual != Change.File.Hash || input.Length != Change.File.Size || !stamp.Same(after)) throw new DistributionFileConflictException(full, Change.File.Hash, actual, input.Length, true);
      return DistributionUpdate.Match(full, Change.File.Hash);
    }
    public void Dispose() { input.Dispose(); }
  }
  /// <summary>
  /// Preflight for one change when no prepared tree is used. New files, retirements and non-replace
  /// policies only need their Before state, which Match checks. A replaced file may instead already
  /// hold the target content; it is then held open as a CurrentTarget and left out of installation.
  /// Null means the file is in its Before state.
  /// </summary>
  private static DistributionUpdate.CurrentTarget MatchBeforeOrHoldCurrent(string root, DistributionChange change) {
    string full = At(root, change.File.Path);
    if (change.Before == null || change.File.Policy != "replace" || change.File.Hash == null) {
      Match(full, change.Before);
      return null;
    }
    FileStream input = null;
    try {
      // A missing file or folder is reported as a conflict with the expected Before hash, the same
      // way Match reports it.
      try { input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read); }
      catch (FileNotFoundException) { throw new DistributionFileConflictException(full, change.Before, null, 0, false); }
      catch (DirectoryNotFoundException) { throw new DistributionFileConflictException(full, change.Before, null, 0, false); }
      DistributionScanStamp opened = DistributionScanStamp.Read(full, null);
      string actual;
      using (SHA256 hash = SHA256.Create()) actual = DistributionProtocol.Hex(hash.ComputeHash(input));
      // This is the usual case: the file still has its Before content and will be replaced.
      if (actual == change.Before) return null;
      DistributionScanStamp closed = DistributionScanStamp.Read(full, actual);
      // Otherwise the content must be exactly the target, at the target size, with a stamp that
      // stayed the same while hashing; anything else is a conflict.
      if (actual != change.File.Hash || input.Length != change.File.Size || opened == null || !opened.Same(closed)) throw new DistributionFileConflictException(full, change.Before, actual, input.Length, true);
      CurrentTarget target = new DistributionUpdate.CurrentTarget(change, full, input, closed);
      // Clearing input hands the open stream to target, so the finally block doesn't close it. If
      // anything throws before this point, the stream is closed.
      input = null;
      return target;
    } finally {
      if (input != null) input.Dispose();
    }
  }
  public static void CheckSpace(DistributionPlan p) { DistributionSpace.Require(DistributionSpace.Estimate(p)); }

  /// <summary>
  /// Fetches one stored chunk, or a whole pack given as a chunk, resuming from destination.part and
  /// checking StoredHash before the final move. A destination that already verifies returns at
  /// once. progress receives byte increments, while position receives the absolute byte count
  /// within this chunk. At most four attempts are made.
  /// </summary>
  public static void Download(Uri baseUri, DistributionChunk c, string destination, CancellationToken stop, Action<long> progress, bool allowLoopback = false, Action<long> position = null) {
    // Only https is accepted, except plain http to a loopback address when allowLoopback is set.
    if (baseUri.Scheme != "https" && (!allowLoopback || !baseUri.IsLoopback || baseUri.Scheme != "http")) throw new IOException("Для обновлений требуется HTTPS.");
    // The base must end in a slash and carry no query or fragment, so resolving the pack name
    // appends it below the base path.
    if (!baseUri.AbsolutePath.EndsWith("/") || !String.IsNullOrEmpty(baseUri.Query) || !String.IsNullOrEmpty(baseUri.Fragment)) throw new IOException("Некорректный адрес раздачи.");
    Uri uri = new Uri(baseUri, c.Pack);
    // Dot segments could otherwise move the resolved address alongside its prefix.
    if (uri.Scheme != baseUri.Scheme || uri.Authority != baseUri.Authority || !uri.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal)) throw new IOException("Путь загрузки вне раздачи.");
    // This sets the process-wide protocol for every later HttpWebRequest, not only this call.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    Directory.CreateDirectory(Path.GetDirectoryName(destination));
    string temp = destination + ".part";
    if (File.Exists(destination)) {
      if (new FileInfo(destination).Length == c.StoredSize && DistributionProtocol.FileHash(destination) == c.StoredHash) { if (position != null) position(c.StoredSize); return; }
      File.Delete(destination);
    }
    bool usePeer = true;
    for (int attempt = 0; attempt < 4; attempt++) {
      stop.ThrowIfCancellationRequested();
      // The resume point is the length of the partial file. A part longer than the chunk is
      // discarded. One of exactly full length is verified and then either promoted or deleted,
      // without any request.
      long start = File.Exists(temp) ? new FileInfo(temp).Length : 0;
      if (start > c.StoredSize) { File.Delete(temp); start = 0; }
      if (start == c.StoredSize) {
        if (DistributionProtocol.FileHash(temp) == c.StoredHash) {
          File.Move(temp, destination);
          if (position != null) position(c.StoredSize);
          return;
        }
        File.Delete(temp);
        start = 0;
      }
      // position is first reset to where this attempt starts, so the caller's count drops back if
      // a bad part was discarded.
      if (position != null) position(start);
      bool redirected = false;
      try {
        // The range lies inside the pack. For Offset 1000, StoredSize 500 and 200 bytes already
        // saved, bytes 1200 to 1499 are requested.
        using (DistributionDownloadResponse response = DistributionCdn.Open(uri, c.Offset + start, c.Offset + c.StoredSize - 1, stop, usePeer)) {
          redirected = response.Redirected;
          HttpWebResponse http = response.Response;
          string range = http.Headers["Content-Range"];
          string startRange = "bytes " + (c.Offset + start) + "-" + (c.Offset + c.StoredSize - 1) + "/";
          long whole;
          // The reply must be 206 with a Content-Range naming exactly that range and a total that
          // reaches the chunk end. The body length must be the remaining bytes, 300 in that
          // example, with no content encoding. Anything else raises InvalidDataException, which is
          // retried.
          if (http.StatusCode != HttpStatusCode.PartialContent || range == null || !range.StartsWith(startRange, StringComparison.Ordinal) || !long.TryParse(range.Substring(startRange.Length), out whole) || whole < c.Offset + c.StoredSize || http.ContentLength != c.StoredSize - start || !String.IsNullOrEmpty(http.ContentEncoding)) throw new InvalidDataException("Сервер не подтвердил нужную часть файла.");
          using (Stream input = http.GetResponseStream())
          using (FileStream output = new FileStream(temp, FileMode.Append, FileAccess.Write, FileShare.None)) {
            byte[] buffer = new byte[128 * 1024];
            int count;
            long done = start;
            // A read never asks past the chunk end. position is capped one byte short until the
            // hash passes, so the caller never sees a complete chunk that could still be rejected.
            while ((count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, c.StoredSize - done))) > 0) {
              stop.ThrowIfCancellationRequested();
              output.Write(buffer, 0, count);
              done += count;
              if (progress != null) progress(count);
              if (position != null) position(Math.Min(done, c.StoredSize - 1));
              if (done == c.StoredSize) break;
            }
            // Flush(true) writes the bytes through to disk before the part is hashed or resumed.
            output.Flush(true);
            // A body that ended early throws DistributionTransferInterruptedException. The part is
            // kept, and the next attempt resumes from its length.
            if (done != c.StoredSize) throw new DistributionTransferInterruptedException();
          }
        }
        // A part with the wrong hash is deleted, so the next attempt starts over from byte 0.
        if (DistributionProtocol.FileHash(temp) != c.StoredHash) {
          File.Delete(temp);
          throw new InvalidDataException("Загруженная часть не прошла проверку.");
        }
        File.Move(temp, destination);
        if (position != null) position(c.StoredSize);
        return;
      } catch (Exception ex) {
        // Cancellation takes priority over any retry decision.
        stop.ThrowIfCancellationRequested();
        // A failure blamed on the redirected or peer source turns usePeer off, so later attempts
        // open without it.
        bool communityFailed = ex is DistributionCdnUnavailableException || (redirected && (DistributionCdn.CanFallback(ex) || ex is DistributionTransferInterruptedException || ex is InvalidDataException));
        if (communityFailed) usePeer = false;
        // An expired-access error from the origin, as AccessClient.Expired judges it, is treated
        // as retryable.
        bool staleOrigin = !redirected && ex is WebException && AccessClient.Expired((WebException)ex, uri);
        bool retryable = communityFailed || staleOrigin || LauncherNetwork.Transient(ex) || ex is DistributionTransferInterruptedException || ex is InvalidDataException;
        if (!retryable) throw;
        // On the fourth failure, transient and interrupted errors are wrapped in
        // LauncherNetworkException with count 4; other retryable errors are rethrown unchanged.
        if (attempt == 3) {
          if (LauncherNetwork.Transient(ex) || ex is DistributionTransferInterruptedException) throw new LauncherNetworkException("collection/download", 4, ex);
          throw;
        }
        // Waits 250, 500 and 750 ms between attempts. WaitOne returns true when cancellation is
        // signalled during the wait, which then throws.
        if (stop.WaitHandle.WaitOne(250 * (attempt + 1))) stop.ThrowIfCancellationRequested();
      }
    }
  }

  /// <summary>
  /// Decompresses a cached gzip chunk into exactly chunk.Size bytes. A stream that ends short or
  /// has a byte left over is rejected, and the result must then hash to the chunk id.
  /// </summary>
  private static byte[] Inflate(string cache, DistributionChunk chunk) {
    byte[] raw = new byte[chunk.Size];
    using (FileStream input = File.OpenRead(cache))
    using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress)) if (ReadBlock(gzip, raw, raw.Length) != raw.Length || gzip.ReadByte() != -1) throw new IOException("Неверный размер распакованной части.");
    if (DistributionProtocol.Hash(raw) != chunk.Hash) throw new IOException("Повреждена часть обновления.");
    return raw;
  }

  /// <summary>
  /// Cuts one chunk out of a downloaded full pack. It reads StoredSize bytes at Offset and checks
  /// them against StoredHash before decompressing. It then applies the same size and hash checks to
  /// the inflated bytes as Inflate.
  /// </summary>
  private static byte[] InflatePack(string cache, DistributionChunk chunk) {
    byte[] stored = new byte[chunk.StoredSize];
    using (FileStream input = File.OpenRead(cache)) {
      input.Position = chunk.Offset;
      if (ReadBlock(input, stored, stored.Length) != stored.Length) throw new IOException("Неполный пакет обновления.");
    }
    if (DistributionProtocol.Hash(stored) != chunk.StoredHash) throw new IOException("Повреждён пакет обновления.");
    byte[] raw = new byte[chunk.Size];
    using (MemoryStream memory = new MemoryStream(stored))
    using (GZipStream gzip = new GZipStream(memory, CompressionMode.Decompress)) if (ReadBlock(gzip, raw, raw.Length) != raw.Length || gzip.ReadByte() != -1) throw new IOException("Неверный размер части пакета.");
    if (DistributionProtocol.Hash(raw) != chunk.Hash) throw new IOException("Повреждена часть пакета.");
    return raw;
  }

  /// <summary>
  /// Builds a staged copy of each changed file under .velrelix-update/staged, named by the file's
  /// hash, so files with the same content are built once. It re-verifies staged files left from
  /// before, decides which packs to fetch whole and queues every missing chunk or pack. It then
  /// assembles each file from local copies, full packs or per-chunk cache files. ready and
  /// readyFiles track which hashes are finished and where their bytes now are.
  /// </summary>
  public static void Stage(DistributionPlan p, Uri baseUri, CancellationToken stop, Action<DistributionProgress> report = null, bool allowLoopback = false, PeerSession peerSource = null, bool prepareTree = false, Func<PeerSession> peerProvider = null) {
    CollectionLocations.EnsureSeparate("velrelix", p.Root);
    Dictionary<string, DistributionChunk> chunks = p.Release.Chunks.ToDictionary(c => c.Hash);
    p.PreparedTree = prepareTree ? DistributionPreparedTree.Create(p) : null;
    Dictionary<string, string> readyFiles = new Dictionary<string, string>();
    HashSet<string> ready = new HashSet<string>();
    // Candidates for reuse: one file for each distinct target hash whose staged file already
    // exists.
    DistributionFile[] alreadyStaged = Directory.Exists(DistributionUpdate.At(p.Root, ".velrelix-update/staged")) ? p.Changes.Where(x => x.File.Hash != null).Select(x => x.File).GroupBy(f => f.Hash).Select(g => g.First()).Where(f => File.Exists(DistributionUpdate.At(p.Root, ".velrelix-update/staged/" + f.Hash))).ToArray() : new DistributionFile[0];
    long done = 0, total = alreadyStaged.Sum(f => f.Size);
    foreach (DistributionFile file in alreadyStaged) {
      stop.ThrowIfCancellationRequested();
      string stagedPath = DistributionUpdate.At(p.Root, ".velrelix-update/staged/" + file.Hash);
      Progress(report, "Проверка сохранённой подготовки", file.Path, done, total);
      try {
        // A staged file counts as ready only if its size, full hash and unchanged stamp all agree;
        // otherwise it is rebuilt later. A file that disappears while being checked is skipped
        // rather than failing the stage.
        if (new FileInfo(stagedPath).Length == file.Size) {
          using (FileStream input = File.OpenRead(stagedPath))
          using (SHA256 hash = SHA256.Create()) {
            DistributionScanStamp before = DistributionScanStamp.Read(stagedPath, null);
            byte[] block = new byte[1024 * 1024];
            long count = 0;
            int read;
            while ((read = input.Read(block, 0, block.Length)) > 0) {
              stop.ThrowIfCancellationRequested();
              hash.TransformBlock(block, 0, read, null, 0);
              count += read;
              Progress(report, "Проверка сохранённой подготовки", file.Path, done + count, total);
            }
            hash.TransformFinalBlock(new byte[0], 0, 0);
            DistributionScanStamp after = DistributionScanStamp.Read(stagedPath, file.Hash);
            if (DistributionProtocol.Hex(hash.Hash) == file.Hash && before != null && before.Same(after)) {
              if (p.PreparedTree != null) p.PreparedTree.Remember(stagedPath, file, after);
              ready.Add(file.Hash);
              readyFiles[file.Hash] = stagedPath;
            }
          }
        }
      } catch (FileNotFoundException) {
      } catch (DirectoryNotFoundException) {
      }
      done += file.Size;
    }
    if (p.PreparedTree != null) p.PreparedTree.Resume(ready, readyFiles, stop, report);
    else if (prepareTree) DistributionPreparedTree.RestoreLegacyCache(p, ready, readyFiles, stop, report);
    // needed holds the chunk ids of files still to build, and missing holds those with no local
    // copy. packs starts as the plan's full packs that still contain a missing chunk.
    HashSet<string> needed = new HashSet<string>(p.Changes.Where(x => x.File.Hash != null && !ready.Contains(x.File.Hash)).SelectMany(x => x.File.Chunks));
    HashSet<string> missing = new HashSet<string>(needed.Where(id => !p.Local.ContainsKey(id)));
    HashSet<string> packs = new HashSet<string>(missing.Select(id => chunks[id].Pack).Where(pack => p.FullPacks.ContainsKey(pack)));
    // The peer source is chosen in this order: an explicit provider, then a fixed session, then
    // none when allowLoopback is set. Otherwise the runtime's current session for this root is
    // used, but only if peer downloads are enabled in preferences.
    Func<PeerSession> selectPeer = peerProvider ?? (peerSource != null ? (Func<PeerSession>)(() => peerSource) : allowLoopback ? null : (Func<PeerSession>)(() => {
      if (!PeerRuntime.Preferences.Download) return null;
      return PeerRuntime.CurrentFor(p.Root);
    }));
    // A peer session is accepted only when its root is the same full path as the plan's root,
    // compared ignoring case.
    Func<PeerSession> selectVerifiedPeer = selectPeer == null ? (Func<PeerSession>)null : () => {
      PeerSession peer = selectPeer();
      return peer == null || !StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(p.Root), Path.GetFullPath(peer.Root)) ? null : peer;
    };
    PeerSession driverPeer = selectVerifiedPeer == null ? null : selectVerifiedPeer();
    bool peerStateAvailable = driverPeer != null && driverPeer.Available && driverPeer.Connected > 0;
    string cacheDirectory = At(p.Root, ".velrelix-update/cache");
    HashSet<string> cached = Directory.Exists(cacheDirectory) ? new HashSet<string>(Directory.EnumerateFiles(cacheDirectory).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
    // Reconsiders each full pack. It stays whole if the pack or its part file is already on disk.
    // It switches to per-chunk downloads when some chunk is already cached (whole, partial or
    // .peer), or when a connected peer is available and its chunks average at least 256 KiB.
    foreach (IGrouping<string, DistributionChunk> group in missing.Select(id => chunks[id]).GroupBy(c => c.Pack)) {
      if (!packs.Contains(group.Key)) continue;
      string probe = At(p.Root, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(group.Key));
      if (File.Exists(probe) || File.Exists(probe + ".part")) continue;
      bool resumable = group.Any(c => cached.Contains(c.StoredHash) || cached.Contains(c.StoredHash + ".part") || cached.Contains(c.StoredHash + ".peer"));
      if (!resumable && (!peerStateAvailable || group.Average(c => (double)c.StoredSize) < 262144)) continue;
      packs.Remove(group.Key);
    }
    done = 0;
    // downloadTotal counts whole packs at full size plus the stored sizes of chunks fetched one by
    // one. It can grow later if a local copy turns out unusable.
    long downloaded = 0, networkBytes = 0, downloadTotal = packs.Sum(pack => p.FullPacks[pack]) + missing.Where(id => !packs.Contains(chunks[id].Pack)).Sum(id => (long)chunks[id].StoredSize);
    object reportGate = new object();
    // Reports combined download and assembly progress. Calls from the download callback pass
    // background true and are dropped while another report is in progress. The staging loop waits
    // for the lock, so its updates are never dropped.
    Action<string, bool> publish = (label, background) => {
      if (report == null) return;
      if (background && !Monitor.TryEnter(reportGate)) return;
      if (!background) Monitor.Enter(reportGate);
      try {
        long unpackedDone = Interlocked.Read(ref done);
        report(new DistributionProgress(p.PreparedTree == null ? "Загрузка и подготовка" : "Загрузка и установка", label, unpackedDone, p.StageBytes) {
          DownloadDone = Interlocked.Read(ref downloaded),
          DownloadTotal = Interlocked.Read(ref downloadTotal),
          PrepareDone = unpackedDone,
          PrepareTotal = p.StageBytes,
          NetworkBytes = Interlocked.Read(ref networkBytes)
        });
      } finally {
        Monitor.Exit(reportGate);
      }
    };
    // credits keeps the last cumulative byte count reported for each cache file, so the callback
    // adds only the increase to downloaded.
    Dictionary<string, long> credits = new Dictionary<string, long>();
    Action<string> progress = label => publish(label, false);
    List<DistributionTransfer> jobs = new List<DistributionTransfer>();
    HashSet<string> cacheFiles = new HashSet<string>();
    // One transfer job is made per distinct cache file, so a full pack is queued once however many
    // chunks it supplies. Jobs follow file and chunk order.
    foreach (DistributionChange change in p.Changes.Where(x => x.File.Hash != null && !ready.Contains(x.File.Hash))) {
      foreach (string id in change.File.Chunks) {
        if (!missing.Contains(id)) continue;
        DistributionChunk chunk = chunks[id], fetch = chunk;
        string cache;
        if (packs.Contains(chunk.Pack)) {
          string pack = Path.GetFileNameWithoutExtension(chunk.Pack);
          cache = At(p.Root, ".velrelix-update/packs/" + pack);
          // A whole pack is fetched as a synthetic chunk at offset 0 spanning the full pack, with
          // the pack's file name used as the stored hash its download is checked against. The
          // checked cast throws for a pack larger than int range.
          fetch = new DistributionChunk { Pack = chunk.Pack, StoredHash = pack, Offset = 0, StoredSize = checked((int)p.FullPacks[chunk.Pack]) };
        } else cache = At(p.Root, ".velrelix-update/cache/" + chunk.StoredHash);
        if (!cacheFiles.Add(cache)) continue;
        // Peers are allowed only when a peer source exists and the chunk has a hash and at least
        // 64 KiB of raw data. The synthetic pack chunk has no Hash, so whole packs are never
        // offered to peers.
        jobs.Add(new DistributionTransfer { Chunk = fetch, Cache = cache, Label = change.File.Path, PeerAllowed = selectPeer != null && fetch.Hash != null && fetch.Size >= 65536 });
      }
    }
    // Disk space is checked again with the actual job list and the ready files.
    DistributionSpace.Require(DistributionSpace.Estimate(p, jobs, ready));
    credits.Clear();
    progress("");
    // The callback receives each job's cumulative byte count; the difference from its last credit
    // is added to downloaded.
    using (DistributionDownloads downloads = new DistributionDownloads(baseUri, jobs, stop, (job, n) => {
      long old;
      lock (credits) { credits.TryGetValue(job.Cache, out old); credits[job.Cache] = n; Interlocked.Add(ref downloaded, n - old); }
      publish(job.Label, true);
    }, allowLoopback, n => Interlocked.Add(ref networkBytes, n), null, selectVerifiedPeer)) {
    // Files are assembled in plan order. A hash that is already ready, including one just built
    // for an earlier change with the same content, is not rebuilt.
    foreach (DistributionChange change in p.Changes) {
      stop.ThrowIfCancellationRequested();
      DistributionFile file = change.File;
      if (file.Hash == null) continue;
      string staged = At(p.Root, ".velrelix-update/staged/" + file.Hash);
      if (ready.Contains(file.Hash)) {
        if (p.PreparedTree != null) {
          // A ready file not yet in the prepared tree is placed there, and readyFiles then points
          // at the path Place returns.
          if (!p.PreparedTree.IsReady(file)) { string promoted = readyFiles[file.Hash]; readyFiles[file.Hash] = p.PreparedTree.Place(file, promoted, promoted == staged, stop); }
          p.PreparedTree.ReleaseConsumed(file);
        }
        done += file.Size;
        progress(file.Path);
        continue;
      }
      Directory.CreateDirectory(Path.GetDirectoryName(staged));
      // Bytes go to a .building file first, so the staged name is only ever given to a file whose
      // hash has been verified.
      string building = staged + ".building";
      long fileStart = done, copied = 0;
      using (FileStream stagedOutput = new FileStream(building, FileMode.Create, FileAccess.Write, FileShare.None)) {
      foreach (string id in file.Chunks) {
        stop.ThrowIfCancellationRequested();
        DistributionChunk chunk = chunks[id];
        byte[] raw = null;
        DistributionLocalChunk lp;
        // A local copy is read at its recorded offset and must still hash to the chunk id. A
        // mismatch or an IO error falls through to downloading.
        if (p.Local.TryGetValue(id, out lp)) {
          string localPath = At(lp.Root ?? p.Root, lp.Path);
          try {
            raw = new byte[chunk.Size];
            using (FileStream localInput = File.OpenRead(localPath)) {
              localInput.Position = lp.Offset;
              if (ReadBlock(localInput, raw, raw.Length) != raw.Length || DistributionProtocol.Hash(raw) != id) raw = null;
            }
          } catch (IOException) {
            raw = null;
          }
        }
        if (raw == null && packs.Contains(chunk.Pack)) {
          string pack = Path.GetFileNameWithoutExtension(chunk.Pack);
          string packCache = At(p.Root, ".velrelix-update/packs/" + pack);
          // The whole pack file is requested, and the chunk is cut out of it.
          downloads.Fetch(new DistributionChunk { Pack = chunk.Pack, StoredHash = pack, Offset = 0, StoredSize = checked((int)p.FullPacks[chunk.Pack]) }, packCache, file.Path);
          raw = InflatePack(packCache, chunk);
        }
        if (raw == null) {
          string cache = At(p.Root, ".velrelix-update/cache/" + chunk.StoredHash);
          // A chunk that was expected locally but proved unusable is added to missing here, and
          // the download total grows by its stored size.
          if (missing.Add(id)) Interlocked.Add(ref downloadTotal, chunk.StoredSize);
          // Fetch may return the raw bytes directly; when it returns null, the chunk is inflated
          // from its cache file.
          raw = downloads.Fetch(chunk, cache, file.Path) ?? Inflate(cache, chunk);
        }
        stagedOutput.Write(raw, 0, raw.Length);
        copied += raw.Length;
        // Progress stops one byte short of the file's size until the staged file is verified.
        done = fileStart + Math.Min(copied, Math.Max(0L, file.Size - 1));
        progress(file.Path);
      }
      stagedOutput.Flush(true);
      }
      // Match throws if the assembled bytes don't hash to the file's hash, and an older staged
      // file is replaced only after that check passes.
      DistributionScanStamp readyEvidence = Match(building, file.Hash);
      if (File.Exists(staged)) File.Delete(staged); File.Move(building, staged); ready.Add(file.Hash); readyFiles[file.Hash] = staged;
      if (p.PreparedTree != null) { p.PreparedTree.Remember(staged, file, readyEvidence); readyFiles[file.Hash] = p.PreparedTree.Place(file, staged, true, stop); p.PreparedTree.ReleaseConsumed(file); }
      done = fileStart + file.Size;
      progress(file.Path);
    }
    }
  }

  /// <summary>
  /// Rebuilds one staged file by running Stage on a one-file plan. The plan copies the original's
  /// local chunk locations and has no full packs, so the rest is downloaded chunk by chunk. It is
  /// refused when a prepared tree is in use or the file is not one of the plan's own change
  /// objects. Match verifies the staged result at the end.
  /// </summary>
  internal static void RepairStaged(DistributionPlan plan, DistributionFile file, Uri uri, CancellationToken stop, Action<DistributionProgress> report, bool allowLoopback = false) {
    stop.ThrowIfCancellationRequested();
    if (plan.PreparedTree != null || file == null || file.Hash == null || !plan.Changes.Any(c => object.ReferenceEquals(c.File, file))) throw new IOException("Недопустимый файл для восстановления подготовки.");
    DistributionPlan repair = new DistributionPlan { Root = plan.Root, Release = plan.Release, StageBytes = file.Size, NewGame = plan.NewGame };
    repair.Changes.Add(new DistributionChange { File = file });
    foreach (string id in file.Chunks.Distinct()) {
      repair.Needed.Add(id);
      DistributionLocalChunk local;
      if (plan.Local.TryGetValue(id, out local)) repair.Local.Add(id, local);
    }
    repair.DownloadBytes = plan.Release.Chunks.Where(c => repair.Needed.Contains(c.Hash) && !repair.Local.ContainsKey(c.Hash)).Sum(c => (long)c.StoredSize);
    // Progress from the nested Stage is relabelled with the repair phase.
    Action<DistributionProgress> childReport = report == null ? null : e => { e.Phase = "Восстанавливаем подготовленный файл"; report(e); };
    Stage(repair, uri, stop, childReport, allowLoopback);
    stop.ThrowIfCancellationRequested();
    Match(At(plan.Root, ".velrelix-update/staged/" + file.Hash), file.Hash);
  }

  /// <summary>
  /// Installs staged files under a rollback journal. Preflight checks every change first: each
  /// target must be in its Before state or already at the target content. Each staged file must
  /// match, and may be repaired once per hash through repairStaged. Files are then moved in with
  /// backups and all results are rechecked. Returns the rollback folder path, or an empty string
  /// when there is nothing to do.
  /// </summary>
  public static string Apply(DistributionPlan p, Action guard = null, Action<int> afterWrite = null, Action<DistributionProgress> report = null, Action<DistributionFile> repairStaged = null, Action payloadStarting = null, string installationAttempt = null) {
    CollectionLocations.EnsureSeparate("velrelix", p.Root);
    if (p.Changes.Count == 0 && !p.NewGame && p.StandardProfile == null && !p.ManagedProfileSetup) return "";
    if (guard != null) guard();
    string pending = At(p.Root, ".velrelix-update/pending.json");
    if (File.Exists(pending)) throw new IOException("Сначала восстанови незавершённое обновление.");
    // The scan index is invalidated before any file is touched.
    DistributionScanIndex.Invalidate(p.Root);
    List<CurrentTarget> alreadyCurrent = new List<CurrentTarget>();
    try {
    int work = 0;
    HashSet<string> repairedFiles = new HashSet<string>(StringComparer.Ordinal);
    p.StagedRepairAttempts = p.StagedRepairCompleted = 0;
    p.StagedRepairLastHash = null;
    p.StagedRepairState = "none";
    p.PreflightAlreadyCurrentFiles = 0;
    p.PreflightAlreadyCurrentBytes = 0;
    if (p.PreparedTree != null) {
      p.PreparedTree.VerifyReady(report);
    } else
    foreach (DistributionChange change in p.Changes) {
      if (report != null) report(new DistributionProgress("Проверка подготовленных файлов", change.File.Path, work, p.Changes.Count) { Unit = "files" });
      CurrentTarget target = MatchBeforeOrHoldCurrent(p.Root, change);
      if (target != null) {
        alreadyCurrent.Add(target);
        p.PreflightAlreadyCurrentFiles++;
        p.PreflightAlreadyCurrentBytes = checked(p.PreflightAlreadyCurrentBytes + change.File.Size);
        if (report != null) report(new DistributionProgress("Проверка подготовленных файлов", change.File.Path, ++work, p.Changes.Count) { Unit = "files" });
        continue;
      }
      if (change.File.Hash != null) {
        string staged = At(p.Root, ".velrelix-update/staged/" + change.File.Hash);
        try { Match(staged, change.File.Hash); }
        catch (IOException file_error) {
          // A staged file is repaired only on a conflict or when it is missing, and only if a
          // repair callback was given; other errors propagate.
          if (!(file_error is DistributionFileConflictException) && !(file_error is FileNotFoundException) && !(file_error is DirectoryNotFoundException) || repairStaged == null) throw;
          // Each hash is repaired at most once per Apply; a second failure for the same hash stops
          // with state repeated-file.
          if (repairedFiles.Contains(change.File.Hash)) { p.StagedRepairLastHash = change.File.Hash; p.StagedRepairState = "repeated-file"; throw; }
          // Opening the staged file raises any IO error other than a missing file or folder before
          // a repair is tried.
          try { using (FileStream ignored = File.OpenRead(staged)) {} }
          catch (FileNotFoundException) { }
          catch (DirectoryNotFoundException) { }
          repairedFiles.Add(change.File.Hash);
          p.StagedRepairAttempts++;
          p.StagedRepairLastHash = change.File.Hash;
          p.StagedRepairState = "running";
          try {
            if (guard != null) guard();
            repairStaged(change.File);
            if (guard != null) guard();
            // After the repair, the target must still be in its Before state and the staged copy
            // must match. guard runs both before and after the callback.
            Match(At(p.Root, change.File.Path), change.Before);
            Match(staged, change.File.Hash);
            p.StagedRepairCompleted++;
            p.StagedRepairState = "verified";
          }
          catch { p.StagedRepairState = "failed"; throw; }
        }
      }
      if (report != null) report(new DistributionProgress("Проверка подготовленных файлов", change.File.Path, ++work, p.Changes.Count) { Unit = "files" });
    }
    // Changes already at their target are left out of the journal and the install loop and are
    // only verified again at the end.
    HashSet<DistributionChange> retained = new HashSet<DistributionChange>(alreadyCurrent.Select(x => x.Change));
    DistributionChange[] changes = p.Changes.Where(c => !retained.Contains(c)).ToArray();
    // The attempt id is a UTC timestamp plus a GUID, which is exactly the shape Recover and Latest
    // accept.
    string attemptId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
    string rollback = ".velrelix-update/rollback/" + attemptId;
    DistributionJournal journal = new DistributionJournal {
      Version = p.Release.Version,
      Sequence = p.Release.Sequence,
      State = "applying",
      Previous = Latest(p.Root),
      InstallationAttempt = installationAttempt,
      PreparedTree = p.PreparedTree == null ? null : p.PreparedTree.Relative,
      Files = changes.Select(c => new DistributionJournalEntry { Path = c.File.Path, Before = c.Before, After = c.File.Hash, ReplaceHashes = c.File.ReplaceHashes }).ToArray()
    };
    string journalPath = At(p.Root, rollback + "/journal.json");
    // The journal is written before the pending pointer, so pending never names a rollback folder
    // that has no journal.
    Save(journalPath, journal);
    Save(pending, rollback);
    if (payloadStarting != null) payloadStarting();
    try {
    if (p.PreparedTree != null) p.PreparedTree.Publish(guard, afterWrite, report);
    else {
    // Counts how many changes share each staged hash.
    Dictionary<string, int> stagedUses = changes.Where(c => c.File.Hash != null).GroupBy(c => c.File.Hash).ToDictionary(g => g.Key, g => g.Count());
    int completed = 0;
    foreach (DistributionChange change in changes) {
      if (report != null) report(new DistributionProgress("Установка файлов", change.File.Path, completed, changes.Length) { Unit = "files" });
      if (guard != null) guard();
      string target = At(p.Root, change.File.Path);
      Match(target, change.Before);
      if (change.File.Hash == null) {
        string backup = At(p.Root, rollback + "/before/" + change.File.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(backup));
        File.Move(target, backup);
        completed++;
        if (afterWrite != null) afterWrite(completed);
      } else {
        string source = At(p.Root, ".velrelix-update/staged/" + change.File.Hash);
        // Incoming copies are numbered by install order, so two changes with the same hash get
        // separate files.
        string incoming = At(p.Root, rollback + "/incoming/" + completed++);
        Directory.CreateDirectory(Path.GetDirectoryName(incoming));
        // Move the staged copy only after its last planned use; earlier uses get a copy.
        if (--stagedUses[change.File.Hash] == 0) File.Move(source, incoming);
        else File.Copy(source, incoming);
        // The incoming copy is checked after the move or copy and before it is swapped in.
        Match(incoming, change.File.Hash);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // For a replaced file, File.Replace puts the new content in place and moves the old file
        // into the rollback backup. A new file is simply moved in.
        if (change.Before != null) {
          string backup = At(p.Root, rollback + "/before/" + change.File.Path);
          Directory.CreateDirectory(Path.GetDirectoryName(backup));
          File.Replace(incoming, target, backup, true);
        } else File.Move(incoming, target);
        if (afterWrite != null) afterWrite(completed);
      }
    }
    if (report != null) report(new DistributionProgress("Установка файлов", "", changes.Length, changes.Length) { Unit = "files" });
    work = 0;
    // Every installed file is hashed again and its stamp stored for later fast scans. Match
    // confirms that a retired path is now absent.
    foreach (DistributionChange change in changes) {
      if (report != null) report(new DistributionProgress("Проверка установленных файлов", change.File.Path, work, p.Changes.Count) { Unit = "files" });
      DistributionScanStamp stamp = Match(At(p.Root, change.File.Path), change.File.Hash);
      if (p.ScanIndex != null) p.ScanIndex.Remember(change.File, stamp);
      if (report != null) report(new DistributionProgress("Проверка установленных файлов", change.File.Path, ++work, p.Changes.Count) { Unit = "files" });
    }
    }
    // Held already-current files are verified last, while their handles are still open, so any
    // difference from preflight is caught.
    foreach (CurrentTarget held in alreadyCurrent) {
      if (report != null) report(new DistributionProgress("Проверка установленных файлов", held.Change.File.Path, work, p.Changes.Count) { Unit = "files" });
      if (guard != null) guard();
      DistributionScanStamp stamp = held.Verify(p.Root);
      if (p.ScanIndex != null) p.ScanIndex.Remember(held.Change.File, stamp);
      if (report != null) report(new DistributionProgress("Проверка установленных файлов", held.Change.File.Path, ++work, p.Changes.Count) { Unit = "files" });
    }
    // The journal is marked complete and latest.json points at this attempt only after every check
    // passes, and only then is the pending marker removed. Until that point Recover treats the
    // attempt as unfinished.
    journal.State = "complete";
    Save(journalPath, journal);
    Save(At(p.Root, ".velrelix-update/latest.json"), rollback);
    File.Delete(pending);
    return rollback;
    } catch (Exception applyError) {
      if (report != null) report(new DistributionProgress("Восстановление файлов", "", 0, 0));
      // Recover undoes the attempt using the journal. If recovery also fails, both messages are
      // reported with the original error as the inner exception; otherwise the original error is
      // rethrown.
      try { Recover(p.Root, guard); }
      catch (Exception recoveryError) { throw new IOException(applyError.Message + "\nНе удалось завершить восстановление: " + recoveryError.Message, applyError); }
      throw;
    }
    } finally {
      // Held handles are released whether Apply succeeds, fails or returns early.
      foreach (CurrentTarget target in alreadyCurrent) target.Dispose();
    }
  }

  /// <summary>
  /// Undoes the attempt named in pending.json. A first pass validates the journal and checks every
  /// file is in its before or after state with intact backups, before anything is changed. A second
  /// pass restores files in reverse order. Entries already in their before state are skipped, so a
  /// second run after an interruption continues where the first stopped.
  /// </summary>
  public static string Recover(string root, Action guard) {
    CollectionLocations.EnsureSeparate("velrelix", root);
    string pending = At(root, ".velrelix-update/pending.json");
    if (!File.Exists(pending)) return "";
    DistributionScanIndex.Invalidate(root);
    string rollback = DistributionProtocol.Json.Deserialize<string>(File.ReadAllText(pending));
    // The pointer must have exactly the rollback path shape Apply generates, which also keeps it
    // inside the work folder.
    if (rollback == null || !Regex.IsMatch(rollback, @"^\.velrelix-update/rollback/[0-9]{8}-[0-9]{6}-[0-9a-f]{32}$")) throw new IOException("Повреждён журнал обновления.");
    DistributionJournal journal = DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(At(root, rollback + "/journal.json")));
    // A journal with more than 600000 entries is rejected as damaged.
    if (journal == null || journal.Files == null || journal.Files.Length > 600000) throw new IOException("Повреждён журнал обновления.");
    bool discardPreparedTree = journal.PreparedTree != null;
    // A prepared-tree journal may only list new files, and each must have a target hash.
    if (discardPreparedTree && (!Regex.IsMatch(journal.PreparedTree, @"^\.velrelix-update/prepared-tree/[0-9a-f]{64}$") || journal.Files.Any(e => e.Before != null || e.After == null))) throw new IOException("Повреждён журнал новой установки.");
    foreach (DistributionJournalEntry entry in journal.Files) {
      // Entry rules: a private path is refused, and a mutable path may only be restored to a
      // Before version listed in its ReplaceHashes. Every hash present must pass Digest, and each
      // entry needs a before or after hash.
      if (DistributionProtocol.Private(entry.Path) || (DistributionProtocol.Mutable(entry.Path) && entry.Before != null && (entry.ReplaceHashes == null || !entry.ReplaceHashes.Contains(entry.Before)) || entry.After != null && !DistributionProtocol.Digest(entry.After) || entry.Before != null && !DistributionProtocol.Digest(entry.Before) || entry.Before == null && entry.After == null)) throw new IOException("Недопустимая запись восстановления.");
      string current = DistributionProtocol.FileHash(At(root, entry.Path));
      // A file in neither state was changed outside the update, so the rollback stops before
      // anything is touched.
      if (current != entry.Before && current != entry.After) throw new IOException("Файл изменён отдельно; автоматический откат остановлен: " + entry.Path);
      if (current == entry.After && entry.Before != null) Match(At(root, rollback + "/before/" + entry.Path), entry.Before);
      if (discardPreparedTree && current == entry.After) {
        string held = At(root, journal.PreparedTree + "/" + entry.Path);
        if (File.Exists(held)) Match(held, entry.After);
      }
    }
    // For a retired entry After is null, so a file whose hash comes back null counts as the after
    // state and is restored from backup.
    foreach (DistributionJournalEntry entry in journal.Files.Reverse()) {
      if (guard != null) guard();
      string target = At(root, entry.Path), current = DistributionProtocol.FileHash(target);
      if (current == entry.Before) continue;
      if (current != entry.After) throw new IOException("Файл изменился перед восстановлением: " + entry.Path);
      // In prepared-tree mode, the installed file moves back into the tree, or is deleted when the
      // tree already holds a verified copy.
      if (discardPreparedTree) {
        string held = At(root, journal.PreparedTree + "/" + entry.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(held));
        if (File.Exists(held)) {
          Match(held, entry.After);
          File.Delete(target);
        }
        else File.Move(target, held);
      }
      else if (entry.Before == null) File.Delete(target);
      else {
        string backup = At(root, rollback + "/before/" + entry.Path);
        Match(backup, entry.Before);
        // The backup is copied rather than moved, so it stays intact if restoring is interrupted
        // and Recover runs again.
        string staged = At(root, rollback + "/restore.tmp");
        File.Copy(backup, staged, true);
        if (File.Exists(target)) File.Replace(staged, target, null, true);
        else File.Move(staged, target);
      }
    }
    if (discardPreparedTree) {
      // Remove parent directories of journal entries that are now empty, deepest first.
      HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Collects every parent folder of each entry; for a/b/c.txt the loop adds a/b, then a.
      foreach (DistributionJournalEntry entry in journal.Files) {
        int slash = entry.Path.LastIndexOf('/');
        while (slash > 0) {
          directories.Add(entry.Path.Substring(0, slash));
          slash = entry.Path.LastIndexOf('/', slash - 1);
        }
      }
      foreach (string directory in directories.OrderByDescending(p => p.Length)) {
        string absolute = At(root, directory);
        if (Directory.Exists(absolute) && !Directory.EnumerateFileSystemEntries(absolute).Any()) Directory.Delete(absolute, false);
      }
    }
    // The journal is kept and marked rolled-back, so LatestSequence reports 0 for it afterwards.
    journal.State = "rolled-back";
    Save(At(root, rollback + "/journal.json"), journal);
    File.Delete(pending);
    return rollback;
  }

  /// <summary>
  /// Returns the release sequence of the last install whose journal is complete; returns 0 when
  /// there is none or the journal is in any other state.
  /// </summary>
  public static long LatestSequence(string root) {
    string rollback = Latest(root);
    if (rollback == null) return 0;
    DistributionJournal journal = DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(At(root, rollback + "/journal.json")));
    return journal.State == "complete" ? journal.Sequence : 0;
  }

  /// <summary>
  /// Reads latest.json and checks it has the rollback path shape. A missing pointer gives null, and
  /// a malformed one throws.
  /// </summary>
  public static string Latest(string root) {
    string path = At(root, ".velrelix-update/latest.json");
    if (!File.Exists(path)) return null;
    string value = DistributionProtocol.Json.Deserialize<string>(File.ReadAllText(path));
    if (value == null || !Regex.IsMatch(value, @"^\.velrelix-update/rollback/[0-9]{8}-[0-9]{6}-[0-9a-f]{32}$")) throw new IOException("Повреждён указатель отката.");
    return value;
  }

  /// <summary>
  /// Rolls back the last installed update by pointing pending.json at it and running Recover. It is
  /// refused while another operation is pending.
  /// </summary>
  public static void Rollback(string root, Action guard = null) {
    CollectionLocations.EnsureSeparate("velrelix", root);
    if (guard != null) guard();
    string rollback = Latest(root);
    if (rollback == null) throw new IOException("Нет установленного обновления для отката.");
    string pending = At(root, ".velrelix-update/pending.json");
    if (File.Exists(pending)) throw new IOException("Сначала восстанови незавершённую операцию.");
    Save(pending, rollback);
    Recover(root, guard);
  }

  /// <summary>
  /// Deletes this release's staged files, cached chunks with their .peer files, and the full packs
  /// listed in the plan. When a prepared tree is used, that tree's own cleanup runs instead.
  /// </summary>
  public static void Cleanup(DistributionPlan plan) {
    if (plan.PreparedTree != null) {
      plan.PreparedTree.Cleanup();
      return;
    }
    foreach (string hash in plan.Release.Files.Select(f => f.Hash).Distinct()) {
      string staged = At(plan.Root, ".velrelix-update/staged/" + hash);
      if (File.Exists(staged)) File.Delete(staged);
    }
    foreach (string hash in plan.Release.Chunks.Select(c => c.StoredHash).Distinct()) {
      string cache = At(plan.Root, ".velrelix-update/cache/" + hash);
      if (File.Exists(cache)) File.Delete(cache);
      if (File.Exists(cache + ".peer")) File.Delete(cache + ".peer");
    }
    foreach (string id in plan.FullPacks.Keys) {
      string pack = At(plan.Root, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(id));
      if (File.Exists(pack)) File.Delete(pack);
    }
  }
}
