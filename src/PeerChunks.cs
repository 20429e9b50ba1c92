using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

/// <summary>
/// Serves verified chunks of the release to other players, and holds the gzip codec of the peer
/// form. Sources are looked up on every read, so files that appear later are found: the HTTP cache,
/// the whole-pack cache, a stored peer piece, then the staged, prepared and installed files at the
/// chunk's offset. RfadPeerChunks is the RFAD twin.
/// </summary>
sealed class PeerChunks {
  sealed class Source { internal string Path, FileHash; internal long Offset; }
  readonly string root, prepared;
  readonly Dictionary<string, List<Source>> sources = new Dictionary<string, List<Source>>(StringComparer.Ordinal);
  readonly Dictionary<string, DistributionChunk> chunks = new Dictionary<string, DistributionChunk>(StringComparer.Ordinal);
  internal PeerChunks(string root, DistributionRelease release) {
    this.root = Path.GetFullPath(root);
    prepared = DistributionPreparedTree.CacheRelative(release);
    foreach (var chunk in release.Chunks) if (chunk.Hash != null) chunks[chunk.Hash] = chunk;
    foreach (var file in release.Files) {
      // Seed, private and mutable files may hold personal bytes, so their chunks are not indexed
      // and a chunk used only by them is never served, not even from the caches.
      if (file.Policy == "seed" || file.Chunks == null || DistributionProtocol.Private(file.Path) || DistributionProtocol.Mutable(file.Path)) continue;
      long offset = 0;
      // Each chunk's offset is the running sum of the earlier chunk sizes in the same file. If one
      // hash appears several times, every location is kept as a fallback.
      foreach (var hash in file.Chunks) {
        DistributionChunk chunk;
        if (!chunks.TryGetValue(hash, out chunk)) break;
        List<Source> files;
        if (!sources.TryGetValue(hash, out files)) sources.Add(hash, files = new List<Source>());
        files.Add(new Source { Path = file.Path, FileHash = file.Hash, Offset = offset });
        offset += chunk.Size;
      }
    }
  }
  byte[] ReadAt(string relative, long offset, int length) {
    using (var file = new FileStream(DistributionProtocol.SafePath(root, relative, true), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      if (length < 1 || file.Length < offset + length) return null;
      file.Position = offset; var buffer = new byte[length]; int read = 0, got;
      while (read < buffer.Length && (got = file.Read(buffer, read, buffer.Length - read)) > 0) read += got;
      return read == buffer.Length ? buffer : null;
    }
  }
  // A stored (server) piece is accepted only with its exact stored hash and a plain hash that
  // matches after decoding; it is already in peer form.
  byte[] Stored(string relative, long offset, DistributionChunk chunk) {
    var stored = ReadAt(relative, offset, chunk.StoredSize);
    if (stored == null || DistributionProtocol.Hash(stored) != chunk.StoredHash) return null;
    Decode(stored, chunk);
    return stored;
  }
  byte[] Plain(string relative, long offset, DistributionChunk chunk) {
    var plain = ReadAt(relative, offset, chunk.Size);
    return plain != null && DistributionProtocol.Hash(plain) == chunk.Hash ? Compress(plain) : null;
  }
  internal byte[] Read(string hash) {
    List<Source> files; DistributionChunk chunk;
    if (!DistributionProtocol.Digest(hash) || !sources.TryGetValue(hash, out files) || !chunks.TryGetValue(hash, out chunk)) return null;
    var reads = new List<Func<byte[]>>();
    if (DistributionProtocol.Digest(chunk.StoredHash)) {
      reads.Add(() => Stored(".velrelix-update/cache/" + chunk.StoredHash, 0, chunk));
      if (chunk.Pack != null) reads.Add(() => Stored(".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(chunk.Pack), chunk.Offset, chunk));
      reads.Add(() => {
        var path = DistributionProtocol.SafePath(root, ".velrelix-update/cache/" + chunk.StoredHash + ".peer", true);
        if (!File.Exists(path)) return null;
        var body = File.ReadAllBytes(path); Decode(body, chunk); return body;
      });
    }
    foreach (var source in files) if (DistributionProtocol.Digest(source.FileHash)) reads.Add(() => Plain(".velrelix-update/staged/" + source.FileHash, source.Offset, chunk));
    foreach (var source in files) reads.Add(() => Plain(prepared + "/" + source.Path, source.Offset, chunk));
    foreach (var source in files) reads.Add(() => Plain(source.Path, source.Offset, chunk));
    // A missing or corrupt source falls through to the next one; none of them throws out.
    foreach (var read in reads) {
      try { var body = read(); if (body != null) return body; }
      catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (NotSupportedException) { }
    }
    return null;
  }
  /// <summary>
  /// Limits: a compressed body holds at most 4259840 bytes and a chunk at most 4194304 (4 MiB).
  /// Anything outside these limits throws InvalidDataException.
  /// </summary>
  internal static byte[] Decode(byte[] body, DistributionChunk chunk) { return Inflate(body, chunk.Hash, chunk.Size, DistributionProtocol.Hash, "обновления"); }
  // Shared with RfadPeerChunks, which checks its chunks with the RFAD codec's hash.
  internal static byte[] Inflate(byte[] body, string hash, int size, Func<byte[], string> digest, string what) {
    if (body == null || body.Length < 1 || body.Length > 4259840 ||
        !DistributionProtocol.Digest(hash) || size < 1 || size > 4194304)
      throw new InvalidDataException("Некорректная часть " + what + " от игрока.");
    var output = new byte[size]; int read = 0, got;
    using (var source = new MemoryStream(body))
    using (var gzip = new GZipStream(source, CompressionMode.Decompress)) {
      while (read < output.Length && (got = gzip.Read(output, read, output.Length - read)) > 0) read += got;
      // The stream must end exactly at size, so trailing data is rejected, and the output hash
      // must equal the chunk hash.
      if (read != output.Length || gzip.ReadByte() != -1 || digest(output) != hash) throw new InvalidDataException("Часть " + what + " от игрока не прошла проверку.");
    }
    return output;
  }
  internal static byte[] Compress(byte[] plain) {
    using (var output = new MemoryStream()) {
      using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true)) gzip.Write(plain, 0, plain.Length);
      return output.ToArray();
    }
  }
  // Atomic write of a verified peer piece: temp file, then replace.
  internal static void Store(string path, byte[] stored) { FileTransaction.Write(path, stored); }
}
