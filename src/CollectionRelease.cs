/*
 * Checks and interprets a catalog's mapping from several content releases to one build version.
 * Validate checks the mapping's bounds and pins a fixed set of old releases. Fingerprint hashes a
 * sorted listing of a release's files, and VerifyContent compares that hash with the mapping.
 * Identity either validates the catalog's own mapping or builds one for a catalog that matches a
 * pinned old release. ValidateTransition, Assess and VelrelixNote all read versions through
 * Identity. Every rejection is an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed class CollectionContentRelease
{
    public string Version;
    public string ManifestHash;
    public long Sequence;
}

internal sealed class CollectionContentIdentity
{
    public int Format;
    public string Product;
    public string Version;
    public string Fingerprint;
    public long Sequence;
    public CollectionContentRelease[] Releases;
}

internal sealed class CollectionReleaseState
{
    public string InstalledVersion;
    public string AvailableVersion;
    public string Status;
    public bool NeedsUpdate;
    public bool Comparable;
    public bool Current;
}

internal static class CollectionRelease
{
    /// <summary>
    /// Pinned entries. Any catalog release that shares a version or a sequence with one of them
    /// must match it in all three fields. Identity also uses this list to map old catalogs that
    /// have no mapping of their own.
    /// </summary>
    private static readonly CollectionContentRelease[] Legacy = new CollectionContentRelease[] {
        new CollectionContentRelease { Version = "2.4.6", Sequence = 2026102202L, ManifestHash = "e62f049dcdc3ca67d03c1e768dd0e8f33c4fd447128bad55a9aef090a9a746bf" },
        new CollectionContentRelease { Version = "2.4.7", Sequence = 2026102203L, ManifestHash = "dc9976c861f9f2f39ea28ba97bf49281828c95eefe434d0d931d401dbda94a04" },
        new CollectionContentRelease { Version = "2.4.8", Sequence = 2026102204L, ManifestHash = "976c05c9225f27895e86b56a09602041080f3708850f57277dc443fb58630dea" }
    };

    /// <summary>
    /// These paths are left out of the fingerprint. The comparison ignores case, so differently
    /// cased spellings are left out too.
    /// </summary>
    internal static bool ServicePath(string path)
    {
        return string.Equals(path, "WELBELIO.exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "IxleZo/Releases/current-release.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "IxleZo/Releases/2.3-critical.json", StringComparison.OrdinalIgnoreCase);
    }

    internal static void Validate(DistributionIndex index)
    {
        CollectionContentIdentity identity = index.CollectionContent;
        // A catalog without a mapping passes unchecked, and Identity then falls back on Legacy.
        if (identity == null) {
            return;
        }
        // The identity sequence must lie in 1..index.Sequence, and the mapping must hold between 1
        // and 64 releases.
        if (identity.Format != 1 || identity.Product != "WELBELIO" ||
            !ReleaseNews.VersionValid(identity.Version) ||
            identity.Sequence < 1L || identity.Sequence > index.Sequence ||
            !DistributionProtocol.Digest(identity.Fingerprint) || identity.Releases == null ||
            identity.Releases.Length < 1 || identity.Releases.Length > 64) {
            throw new IOException("Повреждены сведения о версии сборки.");
        }
        // Add returns false on a repeat, so a version or sequence that appears twice is rejected.
        HashSet<string> versions = new HashSet<string>(StringComparer.Ordinal);
        HashSet<long> sequences = new HashSet<long>();
        foreach (CollectionContentRelease release in identity.Releases) {
            // Each release sequence must lie between identity.Sequence and index.Sequence, so the
            // identity is the lowest sequence allowed in the mapping.
            if (release == null || !ReleaseNews.VersionValid(release.Version) ||
                release.Sequence < identity.Sequence || release.Sequence > index.Sequence ||
                !DistributionProtocol.Digest(release.ManifestHash) ||
                !versions.Add(release.Version) || !sequences.Add(release.Sequence)) {
                throw new IOException("Повреждено соответствие версий сборки.");
            }
            // The match uses either field, so a release that reuses only a pinned version or only
            // a pinned sequence still reaches the check below.
            CollectionContentRelease old = Legacy.FirstOrDefault(item =>
                item.Version == release.Version || item.Sequence == release.Sequence);
            // A pinned release is accepted only in a mapping whose identity equals the fixed
            // identity that Identity also builds.
            if (old != null && (old.Version != release.Version || old.Sequence != release.Sequence ||
                old.ManifestHash != release.ManifestHash || identity.Version != "2.4.6" ||
                identity.Sequence != 2026102202L || identity.Fingerprint != "46f4ef687a737eedd54e939d10bfcee9d63ba7c3c0632aa2b446c02b2f79c837")) {
                throw new IOException("Изменено подтверждённое соответствие старой версии сборки.");
            }
        }
        // The mapping must contain its own identity pair and the catalog's current version,
        // sequence and manifest hash, so the served catalog is always one of the mapped releases.
        if (!identity.Releases.Any(r => r.Version == identity.Version &&
            r.Sequence == identity.Sequence) ||
            !identity.Releases.Any(r => r.Version == index.Version &&
            r.Sequence == index.Sequence && r.ManifestHash == index.ManifestHash)) {
            throw new IOException("Каталог не соответствует версии сборки.");
        }
    }

    internal static string Fingerprint(DistributionRelease release)
    {
        // The text goes into SHA-256 through a CryptoStream over Stream.Null, so only the hash is
        // kept.
        using (SHA256 sha = SHA256.Create())
        using (CryptoStream pipe = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
        using (StreamWriter stream = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true)) {
            // A fixed "\n" and UTF-8 without a BOM make the hashed bytes the same on every
            // platform.
            stream.NewLine = "\n";
            stream.Write("velrelix-content-v1\nincludes-game\t");
            stream.Write(release.IncludesGame ? "1\n" : "0\n");
            // Files are sorted by ordinal path, so the catalog's order does not change the hash.
            foreach (DistributionFile file in release.Files.Where(f => !ServicePath(f.Path)).OrderBy(f => f.Path, StringComparer.Ordinal)) {
                stream.Write("file\t");
                stream.Write(file.Path); stream.Write('\t');
                stream.Write(file.Hash); stream.Write('\t');
                stream.Write(file.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)); stream.Write('\t');
                stream.Write(file.Policy); stream.Write('\t');
                // A null ReplaceHashes is written as an empty field, and the hash list is sorted
                // so its order does not matter.
                stream.Write(string.Join(",", (file.ReplaceHashes ?? new string[0]).OrderBy(v => v, StringComparer.Ordinal)));
                stream.Write('\n');
            }
            foreach (DistributionRetired item in (release.Retired ?? new DistributionRetired[0]).OrderBy(r => r.Path, StringComparer.Ordinal)) {
                stream.Write("retired\t"); stream.Write(item.Path); stream.Write('\t');
                stream.Write(item.ArchiveUnknown ? "1" : "0"); stream.Write('\t');
                stream.Write(string.Join(",", item.Hashes.OrderBy(v => v, StringComparer.Ordinal)));
                stream.Write('\n');
            }
            // Flush pushes the buffered text, and FlushFinalBlock completes the hash. sha.Hash
            // cannot be read before this.
            stream.Flush(); pipe.FlushFinalBlock();
            return DistributionProtocol.Hex(sha.Hash);
        }
    }
    internal static void VerifyContent(DistributionIndex index, DistributionRelease release)
    {
        // Validate runs first, so the fingerprint is only compared against a mapping that has
        // already been checked.
        Validate(index); if (index.CollectionContent != null && Fingerprint(release) != index.CollectionContent.Fingerprint)
            throw new IOException("Состав файлов не соответствует подписанной версии сборки.");
    }
    private static bool Pair(CollectionContentRelease release, string version, long sequence)
      { return release.Version == version && release.Sequence == sequence; }
    private static CollectionContentIdentity Identity(DistributionIndex index)
    {
        if (index == null) return null;
        if (index.CollectionContent != null) { Validate(index); return index.CollectionContent; }
        // A mapping is built only when the version, sequence and manifest hash all match one
        // pinned entry.
        if (!Legacy.Any(r => Pair(r, index.Version, index.Sequence) && r.ManifestHash == index.ManifestHash)) return null;
        return new CollectionContentIdentity { Format = 1, Product = "WELBELIO", Version = "2.4.6", Sequence = 2026102202L, Fingerprint = "46f4ef687a737eedd54e939d10bfcee9d63ba7c3c0632aa2b446c02b2f79c837", Releases = Legacy };
    }
    internal static void ValidateTransition(DistributionIndex previous, DistributionIndex next)
    {
        CollectionContentIdentity a = Identity(previous), b = Identity(next); if (a == null || b == null) return;
        // Sequences must not go down. An equal sequence needs an equal version and fingerprint,
        // and a new sequence needs a new version. For example, a at sequence 5 with 2.4.7 and b at
        // sequence 5 with 2.4.8 throws.
        if (b.Sequence < a.Sequence || (b.Sequence == a.Sequence && (b.Version != a.Version || b.Fingerprint != a.Fingerprint)) || (b.Sequence != a.Sequence && b.Version == a.Version))
            throw new IOException("Сервер вернул противоречивые сведения о составе сборки.");
    }
    internal static CollectionReleaseState Assess(InstalledRelease installed, DistributionIndex available)
    {
        CollectionReleaseState state = new CollectionReleaseState {
            InstalledVersion = installed == null ? null : installed.Version,
            AvailableVersion = available == null ? null : available.Version
        };
        // The mapping's version replaces the catalog's, so every release mapped to one build shows
        // the same version.
        CollectionContentIdentity identity = Identity(available); if (identity != null) state.AvailableVersion = identity.Version;
        // Anything other than a complete install gets a status from its state and is never marked
        // as needing an update.
        if (installed == null || installed.State != "complete") {
            state.Status = installed != null && installed.State == "incomplete" ? "Заверши установку или восстановление" : installed != null && installed.State == "rollback" ? "После отката · проверь файлы" : "Версию определит проверка файлов";
            return state;
        }
        if (available == null) { state.Status = "Последняя установленная версия"; return state; }
        if (available.Sequence < installed.Sequence) { state.Status = "Установленная версия новее раздачи"; return state; }
        if (available.Sequence == installed.Sequence && available.Version != installed.Version) { state.Status = "Версии различаются · проверь файлы"; return state; }
        // An installed release listed in the mapping is reported as the mapped version and counts
        // as current, even when its sequence is lower.
        if (identity != null && identity.Releases.Any(r => Pair(r, installed.Version, installed.Sequence))) {
            state.InstalledVersion = identity.Version; state.Current = true; state.Comparable = true; state.Status = "Установлена актуальная версия"; return state;
        }
        if (available.Sequence > installed.Sequence) { state.NeedsUpdate = true; state.Status = "Доступно обновление"; return state; }
        // Reached only when both the sequences and the versions are equal.
        state.Current = true; state.Comparable = true; state.Status = "Установлена актуальная версия"; return state;
    }
    internal static bool VelrelixNote(DistributionIndex index, ReleaseNote note)
    {
        // Explicit scopes decide on their own, and the mapping is not consulted.
        if (note.Scopes != null) return note.Scopes.Contains("velrelix");
        CollectionContentIdentity identity = Identity(index);
        // A note is hidden only when it names a mapped release other than the identity version.
        // With identity 2.4.6, a note for the mapped 2.4.7 is hidden, while notes for 2.4.6 or
        // unmapped versions are shown.
        return !(identity != null && note.Version != identity.Version &&
            identity.Releases.Any(r => Pair(r, note.Version, note.Sequence)));
    }
}
