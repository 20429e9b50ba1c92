/*
 * An immutable record of one setup package, holding its label, file, integer size and hash, all
 * set once in the constructor.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

internal sealed class SetupPackage
{
    public readonly string Label, File, Hash;
    public readonly int Size;
    public SetupPackage(string label, string file, int size, string hash)
    {
        Label = label; File = file; Size = size; Hash = hash;
    }
}
