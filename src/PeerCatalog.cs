/*
 * Holds one peer catalog's state, where Kind picks whether Sequence and Hash read from the Rfad
 * index and release or from the distribution Index and Release.
 */
using System;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;

internal sealed class PeerPreferences { public int Format=1; public int UploadKiB=1024; public bool Download=true, Share=true; }
internal sealed class PeerCatalog {
 internal string Kind="velrelix";
 internal string Root, CatalogHash;
 internal byte[] Envelope, Compressed;
 internal DistributionIndex Index;
 internal DistributionRelease Release;
 internal RfadIndex RfadIndex;
 internal RfadRelease RfadRelease;
 internal long Sequence { get { return Kind=="rfad" ? RfadRelease.Sequence : Release.Sequence; } }
 /// <summary>
 /// A non-null CatalogHash wins; otherwise the manifest hash comes from the index matching Kind,
 /// which must be set.
 /// </summary>
 internal string Hash { get { return CatalogHash ?? (Kind=="rfad" ? RfadIndex.ManifestHash : Index.ManifestHash); } }
}
