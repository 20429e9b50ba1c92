/*
 * Reads the organizer's selected profile from its ini file and matches an existing profile's mod
 * and plugin lists against a bundled set of legacy baselines. Selected reads only the General
 * section, unwraps quotes and the @ByteArray(...) wrapper, and decodes backslash escapes as UTF-8
 * bytes. It returns an empty string whenever the value is absent or unusable as a folder name.
 * Baseline uses ValidName, Rows and Mods to reduce both profile files to trimmed rows and
 * case-insensitive mod sets, then compares them with the lazily loaded Baselines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One legacy profile record; Modlist and Plugins hold whole file texts, which Rows later splits.
/// </summary>
sealed class DistributionProfileBaseline
{
    public string Name;
    public string Modlist;
    public string Plugins;
}

internal static class DistributionProfiles
{
    /// <summary>
    /// Filled on the first read of Baselines and reused afterwards, since Baseline reads it several
    /// times per call.
    /// </summary>
    static DistributionProfileBaseline[] baselines;
    internal static DistributionProfileBaseline[] Baselines
    {
        get { return baselines ?? (baselines = DistributionProtocol.Json.Deserialize<DistributionProfileBaseline[]>(Assets.Text("LegacyProfiles.json"))); }
    }

    internal static string Selected(string root)
    {
        string path = DistributionProtocol.SafePath(root, "MO2/ModOrganizer.ini", true);
        if (!File.Exists(path))
        {
            return "";
        }
        // Case-insensitive, multiline and dot-matches-newline options let one match run from a
        // General header to the next line starting with '[' or the end of text.
        MatchCollection generalSections = Regex.Matches(File.ReadAllText(path),
            @"(?ims)^[ \t]*\[General\][^\r\n]*(?:\r?\n|\z).*?(?=^[ \t]*\[|\z)");
        // Duplicate sections or keys throw instead of silently choosing one copy.
        if (generalSections.Count > 1)
        {
            throw new InvalidDataException("В ModOrganizer.ini повторяется раздел General.");
        }
        if (generalSections.Count == 0)
        {
            return "";
        }
        // Searched only inside the General match, so a selected_profile key in another section is
        // never read.
        MatchCollection occurrences = Regex.Matches(generalSections[0].Value,
            @"(?im)^[ \t]*selected_profile[ \t]*=[ \t]*([^\r\n]*)");
        if (occurrences.Count > 1)
        {
            throw new InvalidDataException("В ModOrganizer.ini повторяется настройка selected_profile.");
        }
        if (occurrences.Count == 0)
        {
            return "";
        }
        string value = occurrences[0].Groups[1].Value.Trim();
        // Example: "@ByteArray(My Game)" loses its quotes, then Substring(11, length - 12) drops
        // the 11-character prefix and the closing parenthesis, leaving My Game.
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
        {
            value = value.Substring(1, value.Length - 2);
        }
        if (value.StartsWith("@ByteArray(") && value.EndsWith(")"))
        {
            value = value.Substring(11, value.Length - 12);
        }
        else if (value.StartsWith("@"))
        {
            // Any other @-prefixed value is treated as no selection.
            return "";
        }
        if (value.IndexOf('\\') >= 0)
        {
            // Windows/Qt quoted ByteArray contains literal portable escapes. Decode exactly, not as C# strings.
            List<byte> data = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\')
                {
                    // A surrogate pair is encoded together so it yields one four-byte UTF-8
                    // sequence; each half alone would not.
                    if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    {
                        data.AddRange(Encoding.UTF8.GetBytes(value.Substring(i++, 2)));
                    }
                    else
                    {
                        data.AddRange(Encoding.UTF8.GetBytes(new string(c, 1)));
                    }
                    continue;
                }
                // A lone trailing backslash rejects the whole value.
                if (++i >= value.Length)
                {
                    return "";
                }
                c = value[i];
                if (c == 'x')
                {
                    // Reads one or two hex digits: for "\x41", start points at '4', i advances to
                    // '4' then '1' and stops once i - start reaches 1, giving byte 0x41. With no
                    // hex digit, i stays below start and the value is rejected.
                    int start = i + 1;
                    while (i + 1 < value.Length && i - start < 1 && Uri.IsHexDigit(value[i + 1]))
                    {
                        i++;
                    }
                    if (i < start)
                    {
                        return "";
                    }
                    data.Add(Convert.ToByte(value.Substring(start, i - start + 1), 16));
                }
                else if (c == '\\' || c == '"' || c == ')')
                {
                    data.Add((byte)c);
                }
                else
                {
                    return "";
                }
            }
            try
            {
                // The throwing decoder rejects invalid UTF-8 instead of inserting replacement
                // characters.
                value = new UTF8Encoding(false, true).GetString(data.ToArray());
            }
            catch (DecoderFallbackException)
            {
                return "";
            }
        }
        if (!ValidName(value))
        {
            return "";
        }
        return value;
    }
    /// <summary>
    /// Rejects blank names, "." and "..", trailing dots or spaces, and any invalid file-name
    /// character, so the name fits as one folder segment under profiles.
    /// </summary>
    internal static bool ValidName(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && !name.EndsWith(".")
            && !name.EndsWith(" ") && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
    /// <summary>
    /// Strips a leading byte-order mark, normalizes CRLF, splits on LF and trims each row, so stray
    /// CR characters and indentation never affect comparisons.
    /// </summary>
    static string[] Rows(string value)
    {
        string clean = value.TrimStart('\uFEFF').Replace("\r\n", "\n");
        string[] rows = clean.Split('\n');
        return rows.Select(delegate(string s) { return s.Trim(); }).ToArray();
    }
    /// <summary>
    /// Keeps rows of at least two characters starting with '+' or '-', minus the sign, so enabled
    /// and disabled mods count alike; separator rows are dropped.
    /// </summary>
    static HashSet<string> Mods(string value)
    {
        return new HashSet<string>(Rows(value).Where(s => s.Length > 1 && (s[0] == '+' || s[0] == '-')
            && !s.EndsWith("_separator", StringComparison.OrdinalIgnoreCase)).Select(s => s.Substring(1)),
            StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the matching baseline name, or null when the name is invalid, a list is missing or
    /// over 1 MiB, an enabled plugin is unknown, or no baseline has the same mod set.
    /// </summary>
    internal static string Baseline(string root, string name)
    {
        if (!ValidName(name))
        {
            return null;
        }
        string modlistPath = DistributionProtocol.SafePath(root, "MO2/profiles/" + name + "/modlist.txt", true);
        string pluginsPath = DistributionProtocol.SafePath(root, "MO2/profiles/" + name + "/plugins.txt", true);
        if (!File.Exists(modlistPath) || !File.Exists(pluginsPath) || new FileInfo(modlistPath).Length > 1048576
            || new FileInfo(pluginsPath).Length > 1048576)
        {
            return null;
        }
        HashSet<string> installed = Mods(File.ReadAllText(modlistPath));
        // Only rows marked with '*' count as enabled plugins, and the marker is removed before
        // lookup.
        IEnumerable<string> enabled = Rows(File.ReadAllText(pluginsPath)).Where(s => s.StartsWith("*"))
            .Select(s => s.Substring(1));
        // Known plugins are the union of every baseline's plugin rows, skipping blanks and '#'
        // lines, with '*' trimmed; one extra plugin name is accepted on top.
        HashSet<string> knownPlugins = new HashSet<string>(Baselines.SelectMany(b => Rows(b.Plugins))
            .Where(s => s.Length > 0 && !s.StartsWith("#")).Select(s => s.TrimStart('*')),
            StringComparer.OrdinalIgnoreCase);
        knownPlugins.Add("Ordinator - Perks of Skyrim.esp");
        if (enabled.Any(p => !knownPlugins.Contains(p)))
        {
            return null;
        }
        DistributionProfileBaseline[] matches = Baselines
            .Where(b => installed.SetEquals(Mods(b.Modlist))).ToArray();
        // A baseline with the same name sorts first, since true sorts first in descending order.
        // Next comes the one with the fewest of its rows absent from the profile's modlist. Stable
        // ordering keeps file order for ties, so matches with 0 and 3 absent rows yield the first.
        return matches.OrderByDescending(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ThenBy(b => Rows(b.Modlist).Except(Rows(File.ReadAllText(modlistPath))).Count())
            .Select(b => b.Name).FirstOrDefault();
    }
}
