/*
 * Estimates the free disk space an update needs and compares it with what is available on the
 * install drive. Estimate adds three parts: download bytes still missing from caches, staging
 * bytes not yet prepared, and a reserve that covers a fixed margin, the largest single file and,
 * for migrations, save space. Require turns any shortfall into an IOException carrying the
 * localized description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal sealed class DistributionSpaceEstimate {
  public long DownloadBytes, PreparationBytes, ReserveBytes, AvailableBytes;
  /// <summary>
  /// The checked addition throws OverflowException instead of wrapping to a negative requirement.
  /// </summary>
  public long RequiredBytes { get { return checked(DownloadBytes + PreparationBytes + ReserveBytes); } }
  public long MissingBytes { get { return Math.Max(0, RequiredBytes - AvailableBytes); } }
  /// <summary>
  /// Values of at least 1 GiB, and zero or negative values, are shown in GiB with one decimal.
  /// Everything else is shown in MiB rounded up, so 1,572,864 bytes (1.5 MiB) shows as 2 and 0
  /// shows as 0.0 in the larger unit.
  /// </summary>
  internal static string Size(long bytes) {
    if(bytes >= 1024L * 1024 * 1024 || bytes <= 0) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " ГБ";
    return Math.Ceiling(bytes / (1024.0 * 1024)).ToString("0") + " МБ";
  }
  public string Description { get { return "Нужно свободно: " + Size(RequiredBytes) + " · доступно: " + Size(AvailableBytes) + ". Загрузка: " + Size(DownloadBytes) + " · подготовка: " + Size(PreparationBytes) + " · запас: " + Size(ReserveBytes) + "."; } }
  public string Error { get { return "Недостаточно места: не хватает " + Size(MissingBytes) + ". " + Description; } }
}

internal static class DistributionSpace {
  static long Length(string path) { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
  /// <summary>
  /// A null transfers argument derives the transfers from the plan. The ready argument holds hashes
  /// of files already built, and available overrides the drive query.
  /// </summary>
  internal static DistributionSpaceEstimate Estimate(DistributionPlan p, IEnumerable<DistributionTransfer> transfers = null, HashSet<string> ready = null, long? available = null) {
    ready = ready ?? new HashSet<string>();
    if(transfers == null) {
      var chunks = p.Release.Chunks.Where(c => p.Needed.Contains(c.Hash) && !p.Local.ContainsKey(c.Hash));
      var list = new List<DistributionTransfer>();
      var seen = new HashSet<string>();
      foreach(var chunk in chunks) {
        string name = Path.GetFileNameWithoutExtension(chunk.Pack);
        // Chunks from a pack with a full-pack fallback share one pack cache path, and seen keeps
        // it so the pack's whole size is counted once. The checked int cast throws if that size
        // exceeds the int range.
        bool fallback = p.FullPacks.ContainsKey(chunk.Pack);
        string cache = DistributionProtocol.SafePath(p.Root, fallback ? ".velrelix-update/packs/" + name : ".velrelix-update/cache/" + chunk.StoredHash, true);
        if(seen.Add(cache)) list.Add(new DistributionTransfer { Chunk = fallback ? new DistributionChunk { StoredSize = checked((int)p.FullPacks[chunk.Pack]) } : chunk, Cache = cache });
      }
      transfers = list;
    }
    long preparation = p.StageBytes;
    if(p.PreparedTree != null) preparation -= p.PreparedTree.PreparedBytes;
    foreach(var file in p.Changes.Where(c => c.File.Hash != null).Select(c => c.File).GroupBy(f => f.Hash).Select(g => g.First())) {
      string staged = DistributionProtocol.SafePath(p.Root, ".velrelix-update/staged/" + file.Hash, true);
      // A ready file subtracts its full size, but with a prepared tree only if that tree will move
      // it and its staged file exists. Otherwise only bytes already in the .building file count,
      // capped at the file size.
      if(ready.Contains(file.Hash) && (p.PreparedTree == null || (p.PreparedTree.WillMoveLegacy(file) && File.Exists(staged)))) preparation -= file.Size;
      else preparation -= Math.Min(file.Size, Length(staged + ".building"));
    }
    long download = 0;
    // Example: with StoredSize 10,000, a .part of 4,000 bytes and peer transfer allowed, 10,000 +
    // 1,024 − 4,000 gives 7,024. Existing bytes are capped at the stored size, so the result never
    // goes below zero.
    foreach(var transfer in transfers) download = checked(download + Math.Max(0L, transfer.Chunk.StoredSize + (transfer.PeerAllowed ? 1024L : 0L) - Math.Min(transfer.Chunk.StoredSize, Length(transfer.Cache) + Length(transfer.Cache + ".part") + Length(transfer.Cache + ".peer"))));
    // For a replaced file, the reserve covers whichever is larger, the new size or the current
    // on-disk size.
    long largest = p.Changes.Count == 0 ? 0L : p.Changes.Max(c => Math.Max(c.File.Size, c.Before == null ? 0 : Length(DistributionProtocol.SafePath(p.Root, c.File.Path, true))));
    // Save space is reserved only when migrating an existing game without a standard profile.
    long saveReserve = p.NewGame || p.StandardProfile != null ? 0 : DistributionMigration.SaveSpace(p.Root);
    return new DistributionSpaceEstimate {
      DownloadBytes = download, PreparationBytes = Math.Max(0L, preparation),
      ReserveBytes = 512L * 1024 * 1024 + largest + saveReserve,
      AvailableBytes = available ?? new DriveInfo(Path.GetPathRoot(p.Root)).AvailableFreeSpace,
    };
  }
  internal static void Require(DistributionSpaceEstimate space) {
    if(space.MissingBytes > 0) throw new IOException(space.Error);
  }
}
