/*
 * Serves a release's chunk bodies to peers from whatever local copy can be verified. The
 * constructor maps each chunk hash to every file and byte offset where that chunk sits. Read then
 * tries, in turn, a cached peer body, a cached compressed chunk, each installed file and each
 * staged part, checking hashes along the way. It returns the first body that succeeds, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

sealed class RfadPeerChunks {
  sealed class Source { internal string Path; internal long Offset; }
  readonly string root;
  readonly Dictionary<string, List<Source>> sources = new Dictionary<string, List<Source>>(StringComparer.Ordinal);
  readonly Dictionary<string, RfadChunk> chunks;
  internal RfadPeerChunks(string root, RfadRelease release) {
    this.root = Path.GetFullPath(root);
    chunks = release.Chunks.ToDictionary(c => c.Hash, StringComparer.Ordinal);
    foreach (var file in release.Files) {
      if (file.Policy != "managed" || RfadCatalog.Private(file.Path) || RfadCatalog.Mutable(file.Path) || RfadOriginalGuard.RuntimeStatePath(file.Path)) continue;
      long offset = 0;
      // Offsets are running sums of chunk sizes, so chunks of 4 and 6 bytes start at 0 and 4. A
      // hash missing from release.Chunks throws KeyNotFoundException here.
      foreach (var hash in file.Chunks) { List<Source> files; if (!sources.TryGetValue(hash, out files)) sources.Add(hash, files = new List<Source>()); files.Add(new Source { Path = file.Path, Offset = offset }); offset += chunks[hash].Size; }
    }
  }
  /// <summary>
  /// Paths of 240 characters or more get the extended-length prefix so that deep install paths
  /// still open.
  /// </summary>
  static string Native(string path) { return path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.Length < 240 ? path : @"\\?\" + path; }
  byte[] ReadStored(string relative, int maximum) {
    var path = RfadInstall.Safe(root, relative);
    using (var file = new FileStream(Native(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      // Empty or oversized files return null before any buffer is allocated.
      if (file.Length < 1 || file.Length > maximum) return null;
      var buffer = new byte[checked((int)file.Length)]; int read = 0, got;
      while (read < buffer.Length && (got = file.Read(buffer, read, buffer.Length - read)) > 0) read += got;
      return read == buffer.Length ? buffer : null;
    }
  }
  byte[] ReadPart(string relative, long offset, RfadChunk chunk) {
    var path = RfadInstall.Safe(root, relative);
    using (var file = new FileStream(Native(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      // A file shorter than offset plus chunk size cannot hold the chunk, and the hash check
      // rejects content that has changed since the release.
      if (file.Length < offset + chunk.Size) return null;
      file.Position = offset; var buffer = new byte[chunk.Size]; int read = 0, got;
      while (read < buffer.Length && (got = file.Read(buffer, read, buffer.Length - read)) > 0) read += got;
      if (read != buffer.Length || RfadCodec.Hash(buffer) != chunk.Hash) return null;
      return PeerChunks.Compress(buffer);
    }
  }
  internal byte[] Read(string hash) {
    List<Source> files; RfadChunk chunk;
    if (!DistributionProtocol.Digest(hash) || !sources.TryGetValue(hash, out files) || !chunks.TryGetValue(hash, out chunk)) return null;
    // A cached peer body is returned as stored once Decode accepts it. A rejected or unreadable
    // cache falls through to the next source.
    try { var body = ReadStored(".rfad-update/cache/" + hash + ".peer", 4259840); if (body != null) { Decode(body, chunk); return body; } } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
    try {
      var stored = ReadStored(".rfad-update/cache/" + hash + ".zst", chunk.StoredSize);
      if (stored != null && stored.Length == chunk.StoredSize) {
        var value = RfadCodec.Decode(stored, chunk.Size); if (RfadCodec.Hash(value) == hash) return PeerChunks.Compress(value);
      }
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
    byte[] peerBody;
    foreach (var source in files) {
      try { peerBody = ReadPart(source.Path, source.Offset, chunk); if (peerBody != null) return peerBody; } catch (IOException) { } catch (UnauthorizedAccessException) { }
      // Staged parts are named by the hash of the lowercased UTF-8 path, so paths that differ only
      // in case map to the same part file.
      try { var id = RfadCodec.Hash(Encoding.UTF8.GetBytes(source.Path.ToLowerInvariant())); peerBody = ReadPart(".rfad-update/stage/" + id + ".part", source.Offset, chunk); if (peerBody != null) return peerBody; } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    return null;
  }
  internal static byte[] Decode(byte[] body, RfadChunk chunk) { return PeerChunks.Inflate(body, chunk.Hash, chunk.Size, RfadCodec.Hash, "RFAD"); }
}
