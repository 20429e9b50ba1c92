/*
 * Data shapes for graphics backups: a manifest holds one entry per file with its path, hash,
 * existence flag and size, and a backup point displays its Label as text.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

internal sealed class GraphicsBackupEntry { public string Path; public string Hash; public bool Exists; public long Size; }
internal sealed class GraphicsBackupManifest { public int Format = 1; public string Profile; public string Created; public string Kind; public string Legacy; public List<GraphicsBackupEntry> Files = new List<GraphicsBackupEntry>(); }
internal sealed class GraphicsBackupPoint { public string File; public string Label; public override string ToString() { return Label; } }
