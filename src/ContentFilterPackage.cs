/*
 * Plain data records describing a content filter package: schema, version, runtime verification
 * flag and per-file entries.
 */
using System;

internal sealed class ContentFilterFile
{
    public string Path;
    public string Hash;
    public string SourceHash;
    public string SourcePath;
    public string Reason;
}

internal sealed class ContentFilterPackage
{
    public int Schema;
    public string Version;
    public bool RuntimeVerified;
    public ContentFilterFile[] Files;
}
