/*
 * Field-only data shapes: an appearance manifest with its file entries, a resolved snapshot, a
 * saved user choice, a per-root stamp cache and a before/after journal. Several of these types
 * carry a ManifestHash field, which links a choice, cache or journal to a particular manifest.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;

sealed class RfadAppearanceManifest {
    public int Format;
    public string Product, Mod, Revision, SupportMod;
    public long MinimumSequence;
    public RfadWorldPlugin[] WorldPlugins;
    public string[] Donors, PriorityAnchors, Protected;
    public string[] SupportPriorityAnchors, BaseFallbackPaths;
    public RfadAppearanceFile[] Files, DonorFiles, SupportFiles;
}
sealed class RfadAppearanceFile {
    public string Path, Sha256, Blake3, Mod;
    public long Size;
    public bool Optional;
}
sealed class RfadAppearanceSnapshot {
    public string Root, Mode, Status;
    public bool Ready, HasChoice, Pending, NeedsReconcile;
    internal byte[] Modlist, Preference, PendingBytes, WorldPlugins, WorldOrder;
    internal string ManifestHash;
}
sealed class RfadAppearanceChoice {
    public int Format = 1;
    public string Product, Mode, ManifestHash, Profile;
}
sealed class RfadAppearanceCache {
    public int Format = 1;
    public string Root, ManifestHash;
    public Dictionary<string, long[]> Stamps;
}
/// <summary>
/// Records four states as before/after pairs (modlist, choice, plugins and order), along with the
/// root, manifest hash and mode they belong to.
/// </summary>
sealed class RfadAppearanceJournal {
    public int Format = 1;
    public string Root, ManifestHash, Mode;
    public byte[] BeforeModlist, AfterModlist, BeforeChoice, AfterChoice;
    public byte[] BeforePlugins, AfterPlugins, BeforeOrder, AfterOrder;
    internal byte[] Source;
}
