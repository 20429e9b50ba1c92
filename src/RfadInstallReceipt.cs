/*
 * Declares plain data holders for install records: a file receipt with path, hash, size and write
 * time, an installed product state with a sequence, and a backup entry.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;

internal sealed class RfadInstallReceipt {
    public string Path;
    public string Hash;
    public long Size;
    public long WriteUtc;
}

internal sealed class RfadInstallState {
    public int Format;
    public string Product;
    public string Version;
    public long Sequence;
}

internal sealed class RfadInstallBackup {
    public int Format;
    public string Path;
    public string Hash;
    public long Size;
}
