/*
 * Adds missing MO2 separator entries to profile mod lists, using a defaults mod list as the
 * template. Plan queues a marker file for each listed separator folder that lacks one. It then
 * runs Merge on each valid profile's modlist.txt and keeps the result only if Allowed accepts it.
 * Apply runs the idle, target and recovery steps before committing the plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class ProfileSeparators
{
    internal const string Marker = "VELRELIX MO2 separator\n";
    internal static readonly string[] Names = {
        "Аутпуты и настройка графики_separator","ОПЦИОНАЛКИ. Смотри видео гайд_separator",
        "18+_separator","DLC_separator","Lighting_separator","ENB_separator",
        "Armor_separator","Gameplay_separator","Outfit_separator","Animations_separator",
        "Trees_separator","Grass_separator","Locations_separator","Textures_separator",
        "Audio_separator","Characters_separator","Dragons_separator","Fix_separator",
        "UI_separator","BASE_separator"
    };
    static bool Known(string name)
    {
        // A null name, which Name returns for rows without a leading sign, matches nothing.
        return Names.Contains(name, StringComparer.OrdinalIgnoreCase);
    }
    // MO2 uses '+'/'-' as the enabled/disabled marker at the start of a row.
    static string Name(string line)
    {
        // Strict UTF-8 decoding keeps a leading byte order mark as a character, so it is trimmed
        // here before the first row is read.
        var body = line.TrimEnd('\r', '\n').TrimStart('\uFEFF');
        return body.Length > 1 && (body[0] == '+' || body[0] == '-') ? body.Substring(1) : null;
    }
    static List<string> Lines(string text)
    {
        // Each match is one row with its terminator, or a bare terminator, so joining the list
        // rebuilds the text exactly; "a\r\n\nb" yields "a\r\n", "\n" and "b".
        return Regex.Matches(text, @"[^\r\n]+(?:\r\n|\r|\n|$)|(?:\r\n|\r|\n)")
                    .Cast<Match>().Select(m => m.Value).ToList();
    }
    static string Strip(string text)
    {
        // Two texts strip to the same string only when they differ solely in known separator rows.
        return string.Concat(Lines(text).Where(l => !Known(Name(l))));
    }
    /// <summary>
    /// A separator's members are the defaults rows since the previous separator row. A known
    /// separator that is absent from the user list is inserted, disabled, after the last user row
    /// that names a member. Example: defaults "+A\n+B\n+X_separator\n" and user "+B\n+C\n" give
    /// members A and B, so "-X_separator\n" goes to index 1. When no member is present, nothing is
    /// added.
    /// </summary>
    internal static string Merge(string before, string defaults)
    {
        var lines = Lines(before);
        var release = Lines(defaults);
        var ending = before.Contains("\r\n") ? "\r\n" : "\n";
        int start = 0;
        for (int i = 0; i < release.Count; i++) {
            var separator = Name(release[i]);
            if (separator != null && separator.EndsWith("_separator", StringComparison.OrdinalIgnoreCase)) {
                // This checks the growing list, so a separator repeated in the defaults is
                // inserted only once.
                if (Known(separator) && !lines.Any(l => string.Equals(Name(l),
                        separator, StringComparison.OrdinalIgnoreCase))) {
                    var members = new HashSet<string>(release.Skip(start).Take(i - start)
                        .Select(Name).Where(n => n != null && !n.EndsWith(
                            "_separator", StringComparison.OrdinalIgnoreCase)),
                        StringComparer.OrdinalIgnoreCase);
                    int owned = lines.FindLastIndex(l => members.Contains(Name(l)));
                    // A match without a terminator is the last row; inserting after it would join
                    // the two rows, so that case is skipped.
                    if (owned >= 0 && (lines[owned].EndsWith("\n") ||
                            lines[owned].EndsWith("\r"))) {
                        lines.Insert(owned + 1, "-" + separator + ending);
                    }
                }
                start = i + 1;
            }
        }
        return string.Concat(lines);
    }
    /// <summary>
    /// Accepts only two changes: a new marker in a known separator folder holding exactly Marker,
    /// or a changed profile modlist.txt that is strict UTF-8 on both sides and differs only in
    /// known separator rows.
    /// </summary>
    internal static bool Allowed(string path, byte[] before, byte[] after)
    {
        var parts = path.Split('/');
        if(parts.Length==4&&parts[0]=="MO2"&&parts[1]=="mods"&&Known(parts[2])
                &&parts[3]=="separator.marker") {
            return before==null&&FileTransaction.Equal(after,FileTransaction.Bytes(Marker));
        }
        if(parts.Length!=4||parts[0]!="MO2"||parts[1]!="profiles"
                ||!DistributionProfiles.ValidName(parts[2]) || parts[3]!="modlist.txt"
                ||before==null||after==null)
            return false;
        string oldText,newText;
        try {
            var utf8=new UTF8Encoding(false,true);
            oldText=utf8.GetString(before);
            newText=utf8.GetString(after);
        } catch(DecoderFallbackException){ return false; }
        if(oldText==newText||Strip(oldText)!=Strip(newText)) return false;
        var oldLines=Lines(oldText).Where(l=>Known(Name(l))).ToArray();
        var newLines=Lines(newText).Where(l=>Known(Name(l))).ToArray();
        if(newLines.Length!=newLines.Select(Name).Distinct(StringComparer.OrdinalIgnoreCase).Count())
            return false;
        // Old separator rows must reappear in the same order and byte for byte, and any new row
        // between them must be disabled. Old "+A_separator\n" against new "-B_separator\n",
        // "+A_separator\n" passes, while dropping an old row fails the final count.
        int old=0;
        foreach(var line in newLines) {
            if(old<oldLines.Length && line==oldLines[old]) old++;
            else if(!line.StartsWith("-")) return false;
        }
        return old==oldLines.Length;
    }
    internal static List<FileChange> Plan(string root,string profile=null)
    {
        var changes=new List<FileChange>();
        var defaultsPath=DistributionProtocol.SafePath(root,
            "IxleZo/Defaults/Profile/modlist.txt",true);
        if(!File.Exists(defaultsPath)) return changes;
        var defaults=File.ReadAllText(defaultsPath);
        foreach(var name in Names) {
            var path="MO2/mods/"+name+"/separator.marker";
            var marker=DistributionProtocol.SafePath(root,path,true);
            if(!File.Exists(marker))
                changes.Add(new FileChange(path,null,FileTransaction.Bytes(Marker)));
        }
        var profiles=DistributionProtocol.SafePath(root,"MO2/profiles",true);
        if(!Directory.Exists(profiles)) return changes;
        var directories=profile==null
            ? Directory.GetDirectories(profiles).Select(Path.GetFileName).ToArray()
            : new[]{profile};
        foreach(var name in directories) {
            if(!DistributionProfiles.ValidName(name)) continue;
            var relative="MO2/profiles/"+name+"/modlist.txt";
            var path=DistributionProtocol.SafePath(root,relative,true);
            // Profiles whose list is missing, larger than 1 MiB or not valid UTF-8 are skipped.
            if(!File.Exists(path) || new FileInfo(path).Length>1048576) continue;
            var old=File.ReadAllBytes(path);
            string text;
            try { text=new UTF8Encoding(false,true).GetString(old); }
            catch(DecoderFallbackException){ continue; }
            var merged=Merge(text,defaults);
            var post=Encoding.UTF8.GetBytes(merged);
            if(!FileTransaction.Equal(old,post) && Allowed(relative,old,post))
                changes.Add(new FileChange(relative,old,post));
        }
        return changes;
    }
    internal static void Apply(string root,string profile=null) {
        // Plan runs only after RecoverPost returns, so it reads the files as that step leaves
        // them.
        SettingsStore.EnsureIdle();
        DistributionSetup.ValidateTarget(root,false);
        DistributionSetupJournal.RecoverPost(root);
        DistributionSetupJournal.CommitPost(root,Plan(root,profile));
    }
}
