using System;
using System.IO;
using System.Security.Cryptography;

// Extracts the embedded background video into a content-addressed cache
// file and verifies its hash. Each extraction writes a unique temporary
// file before moving it into place.
internal static class VideoAsset
{
    /// <summary>
    /// SHA-256 of hero.mp4 as lowercase hex. Its first 16 characters also name the cache file, so
    /// new content gets a new file.
    /// </summary>
    public const string Hash = "a5d4c1af941f59a5d468fa443de5de4772d623f65921afdc4dc90a414847caff";

    public static string Digest(Stream stream)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    public static string Extract(string root)
    {
        string directory = Path.Combine(root, "IxleZo", "Cache");
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, "skyrim-live-action-" + Hash.Substring(0, 16) + ".mp4");
        // An existing cache is reused only when its content still matches.
        if (File.Exists(target))
            using (var existing = File.OpenRead(target)) if (Digest(existing) == Hash) return target;
        // A unique temporary name lets concurrent extractions proceed without clobbering each
        // other's partial files.
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (Stream input = Assets.Open("hero.mp4")) using (var output = File.Create(partial)) input.CopyTo(output);
            using (var verified = File.OpenRead(partial)) if (Digest(verified) != Hash) throw new InvalidDataException("Повреждён встроенный видеофон.");
            // The target appears only after the hash check passes. File.Replace covers the case
            // where another run created the target in the meantime.
            if (File.Exists(target)) File.Replace(partial, target, null, true); else File.Move(partial, target);
            return target;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}

// IxleZo-owned preference.
internal static class VideoBackgroundPreference
{
    /// <summary>
    /// Any content other than "off", after trimming, keeps the background on, as does a missing
    /// file.
    /// </summary>
    public static bool Enabled(string path) { return !File.Exists(path) || File.ReadAllText(path).Trim() != "off"; }
}
