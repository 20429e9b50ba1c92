using System;
using System.IO;
using System.Linq;

// One chunk listed by several files: every authorized copy (installed, staged, prepared) is found
// when the earlier ones are missing or corrupt, while private, mutable and seed copies are never
// served, even though they come first and hold valid bytes.
internal static class PeerDuplicateSourceTests
{
    static int checks;

    static void Check(bool value, string message)
    {
        checks++;
        if (!value) throw new Exception(message);
    }

    // Null bytes remove the file.
    static void Put(string root, string relative, byte[] bytes)
    {
        string path = DistributionProtocol.SafePath(root, relative, true);
        if (bytes == null) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    internal static int Run(string fixtureRoot)
    {
        checks = 0;
        Directory.CreateDirectory(fixtureRoot);
        byte[] cached, data = new byte[131072];
        new Random(4242).NextBytes(data);
        // The whole 131072-byte file must fit in Chunks[0], since same compares that one decoded
        // chunk with all of data.
        DistributionRelease release = DistributionTests.Release(data, "Data/first.bsa", out cached);
        DistributionFile first = release.Files[0];
        DistributionChunk chunk = release.Chunks[0];
        Func<string, string, DistributionFile> copy = (path, policy) => new DistributionFile {
            Path = path, Hash = first.Hash, Size = first.Size, Policy = policy, Chunks = first.Chunks };
        DistributionFile second = copy("Data/second.bsa", "replace");
        DistributionFile[] excluded = { copy("IxleZo/UserData/shared.bin", "replace"),
            copy("MO2/overwrite/shared.bin", "replace"), copy("Data/seeded.bsa", "seed") };
        // The excluded files come first in the list, so a reader that took the first listed copy
        // with valid bytes would serve one of them.
        release.Files = excluded.Concat(new[] { first, second }).ToArray();
        string prepared = DistributionPreparedTree.CacheRelative(release) + "/";
        string staged = ".velrelix-update/staged/" + first.Hash;
        // Same length as data but other bytes, so it stands for a corrupt copy.
        byte[] zero = new byte[data.Length];
        PeerChunks reader = new PeerChunks(fixtureRoot, release);
        Func<byte[], bool> same = packed => packed != null && PeerChunks.Decode(packed, chunk).SequenceEqual(data);

        foreach (DistributionFile file in excluded)
        {
            Put(fixtureRoot, file.Path, data);
            Put(fixtureRoot, prepared + file.Path, data);
        }
        Check(reader.Read(chunk.Hash) == null, "private/mutable/seed copy served while no authorized copy exists");
        Put(fixtureRoot, first.Path, zero);
        Put(fixtureRoot, second.Path, data);
        Check(same(reader.Read(chunk.Hash)), "corrupt first installed copy hid the second one");
        Put(fixtureRoot, first.Path, null);
        Put(fixtureRoot, second.Path, zero);
        Put(fixtureRoot, staged, data);
        Check(same(reader.Read(chunk.Hash)), "staged copy not found behind missing/corrupt installed copies");
        Put(fixtureRoot, staged, zero);
        Put(fixtureRoot, prepared + second.Path, data);
        Check(same(reader.Read(chunk.Hash)), "prepared copy of the second file not found");
        Put(fixtureRoot, prepared + second.Path, zero);
        // Every authorized copy is now missing or zeroed and only excluded ones hold valid bytes,
        // so null proves those are never served.
        Check(reader.Read(chunk.Hash) == null, "corrupt authorized copies let an excluded copy through");
        return checks;
    }
}
