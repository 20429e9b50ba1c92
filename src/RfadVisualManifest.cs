/*
 * Data shapes for a visual mod package: a manifest listing assets with SHA-256, BLAKE3 and size, a
 * receipt tying a manifest hash to a profile, and a plan holding modlist and marker bytes with
 * expected files and stamps.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;

internal sealed class RfadVisualAsset {
    public string Path;
    public string Sha256;
    public string Blake3;
    public long Size;
}

internal sealed class RfadVisualManifest {
    public int Format;
    public string Product;
    public string Mod;
    public string Revision;
    public long MinimumSequence;
    public string[] PriorityAnchors;
    public RfadVisualAsset[] Files;
}

internal sealed class RfadVisualReceipt {
    public int Format;
    public string Product;
    public string ManifestHash;
    public string Profile;
}

internal sealed class RfadVisualPlan {
    /// <summary>
    /// Keys are compared ignoring case, so two keys that differ only in letter case share one
    /// entry.
    /// </summary>
    public readonly Dictionary<string, long[]> Stamps =
        new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
    public byte[] Modlist;
    public byte[] BeforeMarker;
    public byte[] Marker;
    public string[] ExpectedFiles;
}
