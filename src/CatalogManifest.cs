/*
 * Plain data holders for a catalog: where its content came from, a snapshot with its manifest and
 * warning, the manifest's counters and hashes, a pointer from one generation to the previous one,
 * and a status flagged stale or not.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

internal sealed class CatalogSource
{
    public string stamp, resources;
    public string[] names, roots;
    /// <summary>
    /// Path keys compare ordinally ignoring case, so "Data" and "data" share one entry.
    /// </summary>
    public Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

internal sealed class CatalogSnapshot
{
    public string character, parts, races, health;
    public CatalogManifest manifest;
    public string warning;
}

internal sealed class CatalogManifest
{
    public int schema = 1, items, models, unavailable, auditVersion;
    public Dictionary<string, string> hashes = new Dictionary<string, string>();
    public string profile, created, generation, runtimeFingerprint;
    public int modelsReused;
    public CatalogSource source;
}

internal sealed class CatalogPointer
{
    public string generation, previous;
}

internal sealed class CatalogStatus
{
    public bool stale;
    public string title, detail;
}
