/*
 * Migrates players from older mod-list profiles into the current distribution. It builds a
 * modlist, plugins list and load order that keep the player's own choices on top of the new
 * defaults, merges their ini edits, copies their saves, and stages a new profile folder that is
 * then moved into place. ProfilePlan handles profiles that map to a known baseline and hands any
 * other profile to PreserveProfilePlan; both run the shared vampire, content-mode and OStim
 * adjustments and end in validation. CompleteForMode gathers every file change of the update into
 * one list and verifies the snapshot again just before giving the list to the setup journal.
 * Conflicts that need a human check are raised as IOException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using IxleZo.Updater;

static class DistributionMigration {
  const string SacrosanctPlugin = "Sacrosanct - Vampires of Skyrim.esp";
  /// <summary>
  /// Sets the old vampire mods and the Sacrosanct mods in the planned modlist from the player's
  /// previous setup. The Sacrosanct group stays enabled only when the Sacrosanct plugin was active
  /// in the previous plugins.txt. When it was, the integration mod is always enabled and the other
  /// two keep their previous state. A setup that had both Sacrosanct and any replaced vampire
  /// plugin active is refused outright, because neither choice can be kept without breaking the
  /// other.
  /// </summary>
  internal static string PreserveVampireMods(string next, string previous, string previousPlugins)
  {
    var previousActive = Active(previousPlugins);
    var vampiresChanged = previousActive.Contains(SacrosanctPlugin);
    if (vampiresChanged && OldVampirePlugins.Any(previousActive.Contains)) throw new IOException("В старом профиле одновременно включены Sacrosanct и заменяемые им вампирские плагины. Нужна отдельная проверка сохранения; исходный профиль не изменён.");
    foreach (var mod in OldVampireMods) next = Playthroughs.SetMod(next, mod, SettingsStore.Active(previous, mod));
    foreach (var mod in SacrosanctMods) next = Playthroughs.SetMod(next, mod,
      vampiresChanged && (mod == "IxleZo - Sacrosanct Integration" || SettingsStore.Active(previous, mod)));
    return next;
  }

  /// <summary>
  /// Drops any leading BOM characters and turns CRLF into LF before splitting, so files saved by
  /// different editors yield the same lines. An empty string gives one empty line.
  /// </summary>
  static string[] Lines(string s) {
    var text = s.TrimStart('\uFEFF').Replace("\r\n", "\n");
    return text.Split('\n');
  }
  /// <summary>
  /// Flattens ini text into "section/key" entries, matched case-insensitively. Keys before any
  /// header fall under the empty section, so "a=1" there becomes "/a". Values are the raw text
  /// after the first '=', untrimmed. Lines starting with ';' or '#' are skipped, as are lines with
  /// no '=' or a leading '='. A repeated key keeps its last value.
  /// </summary>
  static Dictionary<string, string> Ini(string text) {
    var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    string section = "";
    foreach (var raw in Lines(text)) {
      string t = raw.Trim();
      if (t.StartsWith("[") && t.EndsWith("]")) section = t.Substring(1, t.Length - 2);
      else { int i = t.IndexOf('='); if (i > 0 && !t.StartsWith(";") && !t.StartsWith("#")) r[section + "/" + t.Substring(0, i).Trim()] = t.Substring(i + 1); }
    }
    return r;
  }
  /// <summary>
  /// Puts the player's edits onto the new file: each entry of user that is absent from original or
  /// has a different value is written into next, while entries the player left at the old default
  /// take the value in next. Keys missing from user are left as next has them. Example: original
  /// "b=2", user "b=5", next "a=3\nb=2" gives "a=3\nb=5".
  /// </summary>
  internal static string MergeIni(string original, string user, string next) {
    var before = Ini(original); var userIni = Ini(user);
    foreach (var entry in userIni) {
      string b;
      if (before.TryGetValue(entry.Key, out b) && b == entry.Value) continue;
      int slash = entry.Key.IndexOf('/'); string section = entry.Key.Substring(0, slash), key = entry.Key.Substring(slash + 1);
      // For the empty section this matches everything before the first header. A named section
      // matches from its header line up to the next header or the end of the text.
      var sectionRx = new Regex(section.Length == 0 ? @"(?ms)\A.*?(?=^\[|\z)" : @"(?ms)^\[" + Regex.Escape(section) + @"\][^\r\n]*\r?\n.*?(?=^\[|\z)");
      var m = sectionRx.Match(next);
      if (!m.Success) {
        // Добавляем недостающие секцию и параметр в конец обновлённого ini.
        next = next.TrimEnd() + "\r\n\r\n[" + section + "]\r\n" + key + "=" + entry.Value + "\r\n";
        continue;
      }
      // Matches the key only at the start of a line and followed by optional spaces and '=', so
      // "Key" does not hit "KeyName=". The match is case-insensitive, like Ini.
      var assignment = new Regex(@"(?mi)^" + Regex.Escape(key) + @"\s*=[^\r\n]*");
      // A match evaluator is used rather than a replacement string, so a '$' in the value is
      // inserted literally. A key that is absent is added at the end of its section after trimming
      // trailing blank lines.
      string updated = assignment.IsMatch(m.Value)
        ? assignment.Replace(m.Value, mm => key + "=" + entry.Value)
        : m.Value.TrimEnd() + "\r\n" + key + "=" + entry.Value + "\r\n";
      next = next.Substring(0, m.Index) + updated + next.Substring(m.Index + m.Length);
    }
    return next;
  }
  /// <summary>
  /// Collects the names of enabled plugins, meaning trimmed lines that start with '*', with the
  /// star removed. The set is case-insensitive.
  /// </summary>
  static HashSet<string> Active(string text) {
    return new HashSet<string>(Lines(text).Select(l=>l.Trim()).Where(l=>l.StartsWith("*")).Select(l=>l.Substring(1)), StringComparer.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Derives a stable folder name from the first 12 characters of a hash of the legacy profile
  /// name. The same profile always maps to the same import folder, which is what lets SaveSpace and
  /// ImportProfile find an earlier import.
  /// </summary>
  internal static string ImportName(string legacy) {
    return "IxleZo - Imported-" + DistributionProtocol.Hash(Encoding.UTF8.GetBytes(legacy)).Substring(0, 12);
  }
  static string Read(string root, string relative) { return File.ReadAllText(DistributionProtocol.SafePath(root, relative, true)); }
  /// <summary>
  /// Returns modlist, plugins and load order text, in that order, for a legacy profile that has a
  /// baseline. A profile that has neither a known legacy name nor a baseline goes to
  /// PreserveProfilePlan. The plan starts from the current default profile and copies in the
  /// player's per-mod and per-plugin choices.
  /// </summary>
  internal static string[] ProfilePlan(string root, string legacy)
  {
    string profile = Legacy.Contains(legacy) ? legacy : DistributionProfiles.Baseline(root, legacy);
    if (profile == null) return PreserveProfilePlan(root, legacy);
    string defaultProfile = "IxleZo/Defaults/Profile/";
    string defaults = "IxleZo/Defaults/Legacy224/" + profile + "/";
    string savedRoot = "MO2/profiles/" + legacy + "/";
    string profileMods = Read(root, defaultProfile + "modlist.txt");
    string profilePlugins = Read(root, defaultProfile + "plugins.txt");
    string profileOrder = Read(root, defaultProfile + "loadorder.txt");
    string userModlist = Read(root, savedRoot + "modlist.txt");
    // Maps each mod name to its '+' or '-' sign. A name that appears twice makes ToDictionary
    // throw.
    var userMods = Lines(userModlist).Where(l=>l.StartsWith("+")||l.StartsWith("-")).ToDictionary(l=>l.Substring(1), l=>l[0], StringComparer.OrdinalIgnoreCase);
    var known = new HashSet<string>(Lines(profileMods).Where(l=>l.StartsWith("+")||l.StartsWith("-")).Select(l=>l.Substring(1)), StringComparer.OrdinalIgnoreCase);
    // Enabled mods the defaults do not know block the migration. Separators and forced mods are
    // exempt.
    var unknown = userMods.Where(m=>m.Value=='+' && !known.Contains(m.Key) && !m.Key.EndsWith("_separator") && !Forced.Contains(m.Key)).Select(m=>m.Key).ToArray();
    if (unknown.Length>0) throw new IOException("В старом профиле есть добавленные моды: " + string.Join(", ", unknown.Take(5)) + ". Их порядок нужно проверить отдельно; исходный профиль сохранён.");
    // Each default mod takes the player's sign when the player had that mod, so default "+A" with
    // saved "-A" becomes "-A". Forced mods and mods the player never had keep the default sign.
    profileMods = string.Join("\r\n", Lines(profileMods).Select(l=>l.Length>1 && (l[0]=='+'||l[0]=='-') && !Forced.Contains(l.Substring(1)) && userMods.TryGetValue(l.Substring(1), out char s2) ? s2 + l.Substring(1) : l));
    var previousPlugins = Read(root, savedRoot + "plugins.txt");
    profileMods = PreserveVampireMods(profileMods, userModlist, previousPlugins);
    profileMods = ContentMode.Plan(profileMods, ContentMode.Enabled(userModlist));
    if (!SettingsStore.Active(profileMods,"OStim Standalone")) profileMods = Playthroughs.SetMod(profileMods,"IxleZo - OStim Fixes 2.3",false);

    var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Plugin files are searched only at the top level of Data, of each mod enabled after planning,
    // and of overwrite. Missing folders are skipped.
    var sources = new[] { Path.Combine(root, "Data") }.Concat(Lines(profileMods).Where(l=>l.StartsWith("+")).Select(l=>Path.Combine(root, "MO2/mods", l.Substring(1))))
      .Concat(new[] { Path.Combine(root, "MO2/overwrite") });
    foreach (var folder in sources) if (Directory.Exists(folder)) foreach (var file in Directory.GetFiles(folder)) if (new[]{".esm",".esp",".esl"}.Contains(Path.GetExtension(file).ToLowerInvariant())) available.Add(Path.GetFileName(file));
    var original = Active(Read(root, defaults + "plugins.txt")); var current = Active(previousPlugins);
    var replacedPlugins=OldVampirePlugins.Concat(new[]{SacrosanctPlugin});
    // If a vampire plugin that was active for the old save has no file in those folders, the
    // migration stops, because that save depends on the plugin.
    foreach (var missing in replacedPlugins.Where(current.Contains)) if (!available.Contains(missing)) throw new IOException("Для старого сохранения отсутствует активный вампирский плагин «"+missing+"». Восстанови его; исходный профиль не изменён.");
    // The name of every plugin listed in any legacy default plugins.txt, enabled or not, used
    // below to decide whose state the player owns.
    var legacyPlugins = new HashSet<string>(Legacy.SelectMany(n=>Lines(Read(root,"IxleZo/Defaults/Legacy224/"+n+"/plugins.txt"))).Where(l=>l.Length>0&&!l.StartsWith("#")).Select(l=>l.TrimStart('*')),StringComparer.OrdinalIgnoreCase);
    var knownPlugins = new HashSet<string>(Lines(profilePlugins).Where(l=>l.Length>0&&!l.StartsWith("#")).Select(l=>l.TrimStart('*')),StringComparer.OrdinalIgnoreCase);
    // Handles active player plugins that the new defaults do not list. Only plugins that were
    // active in the legacy defaults, plus the Ordinator plugin, may be carried over. Those with no
    // file present are silently left out.
    foreach (var extra in current.ToArray().Where(p=>!knownPlugins.Contains(p))) {
      if (!original.Contains(extra) && extra != "Ordinator - Perks of Skyrim.esp") throw new IOException("В старом профиле есть дополнительный плагин «" + extra + "». Нужна проверка совместимости; исходный профиль не изменён.");
      if (!available.Contains(extra)) continue;
      bool master = extra.EndsWith(".esm", StringComparison.OrdinalIgnoreCase) || extra.EndsWith(".esl", StringComparison.OrdinalIgnoreCase);
      profilePlugins = Playthroughs.Plugin(profilePlugins, extra, true, master);
      knownPlugins.Add(extra);
      var lines = Lines(profileOrder).ToList();
      if (!lines.Contains(extra, StringComparer.OrdinalIgnoreCase)) {
        // A master (.esm or .esl) is inserted before the first .esp line. Any other plugin, or a
        // master when no .esp line exists, is appended.
        int index = master ? lines.FindIndex(l=>l.EndsWith(".esp",StringComparison.OrdinalIgnoreCase)) : -1;
        if (index < 0) index = lines.Count;
        lines.Insert(index, extra);
        profileOrder = string.Join("\r\n", lines);
      }
    }
    // Rebuilds each plugin line. For a plugin known to any legacy profile, or one whose active
    // state the player changed from the legacy default, the player's state wins. Example: legacy
    // default active, player inactive, new default active gives inactive. A plugin is never
    // starred when its file is not available.
    profilePlugins = string.Join("\r\n", Lines(profilePlugins).Select(l=>{
      if (l.Length==0||l.StartsWith("#")) return l;
      string name=l.TrimStart('*'); bool enabled=l.StartsWith("*");
      if (legacyPlugins.Contains(name)||original.Contains(name)!=current.Contains(name)) enabled=current.Contains(name);
      return (enabled&&available.Contains(name)?"*":"") + name;
    }));
    var planned = CombatCompatibility.Plan(root, profileMods, profilePlugins, profileOrder);
    Playthroughs.Validate(root, planned[0], planned[1]);
    return planned;
  }
  /// <summary>
  /// A profile whose settings.ini has LocalSaves=true in [General] keeps its saves in its own
  /// folder. Otherwise the shared Skyrim Special Edition folder under Documents is used.
  /// </summary>
  internal static string SaveSource(string root, string legacy, string documents) {
    string path = DistributionProtocol.SafePath(root, "MO2/profiles/" + legacy + "/settings.ini", true);
    bool local = File.Exists(path) && SettingsStore.SectionGet(File.ReadAllText(path), "General", "LocalSaves").Equals("true", StringComparison.OrdinalIgnoreCase);
    return local ? DistributionProtocol.SafePath(root, "MO2/profiles/" + legacy + "/saves", true) : Path.Combine(documents, "My Games", "Skyrim Special Edition", "Saves");
  }
  /// <summary>
  /// Fallback for profiles with no baseline. It keeps the player's modlist and plugins, and only
  /// adds official mods the player lacks and enforces the forced mods. The load order comes from
  /// loadorder.txt, or else from the plugin names in plugins.txt order.
  /// </summary>
  internal static string[] PreserveProfilePlan(string root, string profile) {
    string folder="MO2/profiles/"+profile+"/";
    string official="IxleZo/Defaults/Profile/";
    string officialMods=Read(root,official+"modlist.txt"), savedMods=Read(root,folder+"modlist.txt");
    string savedPlugins=Read(root,folder+"plugins.txt");
    string orderPath=DistributionProtocol.SafePath(root,folder+"loadorder.txt",true);
    string order=File.Exists(orderPath)?File.ReadAllText(orderPath):string.Join("\r\n",Lines(savedPlugins).Where(l=>l.Length>0&&!l.StartsWith("#")).Select(l=>l.TrimStart('*')));
    var mods=Lines(savedMods).ToList(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Rejects invalid or repeated mod names up front, since the merges below look mods up by name.
    foreach (var line in mods.Where(l=>l.Length>1&&(l[0]=='+'||l[0]=='-'))) { string name=line.Substring(1); if(!DistributionProfiles.ValidName(name)||!seen.Add(name)) throw new IOException("Некорректный или повторяющийся мод в старом профиле: "+name); }
    var prepended=new List<string>(); var inherited=new HashSet<string>(Lines(officialMods).Where(l=>l.Length>1&&(l[0]=='+'||l[0]=='-')).Select(l=>l.Substring(1)),StringComparer.OrdinalIgnoreCase);
    // A forced mod that the official list does not contain is disabled in the player's list.
    for(int i=0;i<mods.Count;i++) if(mods[i].Length>1&&(mods[i][0]=='+'||mods[i][0]=='-')&&Forced.Contains(mods[i].Substring(1))&&!inherited.Contains(mods[i].Substring(1))) mods[i]="-"+mods[i].Substring(1);
    // Official mods missing from the player's list go ahead of the saved lines, disabled unless
    // forced, in which case they keep their official sign. A forced mod the player already has
    // takes the official line. Example: official "+NewMod" missing from the save becomes
    // "-NewMod".
    foreach (var line in Lines(officialMods).Where(l=>l.Length>1&&(l[0]=='+'||l[0]=='-'))) { string name=line.Substring(1); if(!seen.Contains(name)) { prepended.Add((Forced.Contains(name))?line[0]+name:"-"+name); seen.Add(name); } else if(Forced.Contains(name)) for(int i=0;i<mods.Count;i++) if(mods[i].Length>1&&(mods[i][0]=='+'||mods[i][0]=='-')&&mods[i].Substring(1).Equals(name,StringComparison.OrdinalIgnoreCase)) mods[i]=line; }
    string modlist=string.Join("\r\n",prepended.Concat(mods));
    modlist=PreserveVampireMods(modlist,savedMods,savedPlugins);
    modlist=ContentMode.Plan(modlist,ContentMode.Enabled(savedMods));
    if(!SettingsStore.Active(modlist,"OStim Standalone")) modlist=Playthroughs.SetMod(modlist,"IxleZo - OStim Fixes 2.3",false);
    var planned=CombatCompatibility.Plan(root,modlist,savedPlugins,order);
    // Never silently disable an active user plugin.
    if (Active(savedPlugins).Except(Active(planned[1]),StringComparer.OrdinalIgnoreCase).Any()) throw new IOException("Перенос отключил бы плагины старого сохранения. Исходный профиль сохранён; нужна проверка совместимости.");
    Playthroughs.Validate(root,planned[0],planned[1]); return planned;
  }

  /// <summary>
  /// Save files are taken from the top level of the folder only, by .ess and .skse extension.
  /// </summary>
  internal static string[] SaveFiles(string source) {
    if (!Directory.Exists(source)) return new string[0];
    return Directory.GetFiles(source).Where(f=>new[]{".ess",".skse"}.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
  }
  /// <summary>
  /// Totals the size of the saves that an import would still copy: legacy profiles and the selected
  /// one, each counted once by name. Profiles that are absent, already marked, already imported or
  /// taken by LegacyStandardProfile are skipped.
  /// </summary>
  internal static long SaveSpace(string root) {
    string current = DistributionProfiles.Selected(root), documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    long total = 0;
    foreach (var legacy in Legacy.Concat(new[]{current}).Where(DistributionProfiles.ValidName).Distinct(StringComparer.OrdinalIgnoreCase)) {
      if (legacy=="Velrelix 2.2 - Personal 18+") continue;
      if (!File.Exists(DistributionProtocol.SafePath(root,"MO2/profiles/"+legacy+"/modlist.txt",true)) || File.Exists(DistributionProtocol.SafePath(root,"MO2/profiles/"+legacy+"/ixlezo-profile.json",true)) || File.Exists(DistributionProtocol.SafePath(root,"MO2/profiles/"+ImportName(legacy)+"/ixlezo-profile.json",true)) || LegacyStandardProfile.Preview(root,legacy)!=null) continue;
      total += SaveFiles(SaveSource(root, legacy, documents)).Sum(f=>new FileInfo(f).Length);
    }
    return total;
  }
  /// <summary>
  /// A target whose hash already matches is not copied again, so a repeated run only copies what
  /// differs. Hashing both files after the copy catches a save that changed during copying, before
  /// the copy is trusted.
  /// </summary>
  internal static void CopySaves(string source, string destination)
  {
    var files = SaveFiles(source);
    Directory.CreateDirectory(destination);
    foreach (var file in files) {
      SettingsStore.EnsureIdle();
      string target = Path.Combine(destination, Path.GetFileName(file));
      string hash=DistributionProtocol.FileHash(file);
      if (DistributionProtocol.FileHash(target) != hash) File.Copy(file,target,true);
      if (DistributionProtocol.FileHash(target) != hash || DistributionProtocol.FileHash(file) != hash) throw new IOException("Сохранение изменилось при копировании: " + Path.GetFileName(file));
    }
  }
  /// <summary>
  /// Builds the imported profile in a stage folder and moves it into place at the end. The marker
  /// file in the target makes a second call return at once, and a target folder without the marker
  /// is refused rather than overwritten.
  /// </summary>
  static void ImportProfile(string root, string legacy, string documents)
  {
    string profile = Legacy.Contains(legacy) ? legacy : DistributionProfiles.Baseline(root, legacy);
    string target="MO2/profiles/"+ImportName(legacy), full=DistributionProtocol.SafePath(root,target,true);
    if (File.Exists(Path.Combine(full,"ixlezo-profile.json"))) return;
    if (Directory.Exists(full)) throw new IOException("Папка импортированного профиля уже существует без отметки импорта: "+target);
    string source=SaveSource(root,legacy,documents);
    long needed=SaveFiles(source).Sum(f=>new FileInfo(f).Length);
    // Needs the save size plus a 256 MiB margin on the drive that holds root, so 1 GiB of saves
    // needs about 1.25 GiB free.
    if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < needed + 256L*1024*1024) throw new IOException("Недостаточно места для отдельной копии сохранений старого профиля.");
    string stage=".velrelix-update/profile-stage/"+ImportName(legacy), stagePath=DistributionProtocol.SafePath(root,stage,true);
    Directory.CreateDirectory(stagePath);
    string[] files=new[]{"modlist.txt","plugins.txt","loadorder.txt"};
    var plan=ProfilePlan(root,legacy);
    for(int i=0;i<3;i++) FileTransaction.Write(DistributionProtocol.SafePath(root,stage+"/"+files[i],true),FileTransaction.Bytes(plan[i]));
    foreach (var name in new[]{"Skyrim.ini","SkyrimPrefs.ini","SkyrimCustom.ini","settings.ini","archives.txt"}) {
      string def=DistributionProtocol.SafePath(root,"IxleZo/Defaults/Profile/"+name,true); if(!File.Exists(def)) continue;
      string savedFile=DistributionProtocol.SafePath(root,"MO2/profiles/"+legacy+"/"+name,true), baseFile=profile==null?null:DistributionProtocol.SafePath(root,"IxleZo/Defaults/Legacy224/"+profile+"/"+name,true);
      string next=File.ReadAllText(def);
      // An ini file keeps the player's changes made against the legacy default on top of the new
      // default. With no legacy default, original is empty and every player entry is applied. A
      // file that is not ini, such as archives.txt, is taken whole from the player.
      if(File.Exists(savedFile)) next=name.EndsWith(".ini")?MergeIni(baseFile!=null&&File.Exists(baseFile)?File.ReadAllText(baseFile):"",File.ReadAllText(savedFile),next):File.ReadAllText(savedFile);
      FileTransaction.Write(DistributionProtocol.SafePath(root,stage+"/"+name,true),FileTransaction.Bytes(next));
    }
    CopySaves(source,DistributionProtocol.SafePath(root,stage+"/saves",true));
    string settingsPath=DistributionProtocol.SafePath(root,stage+"/settings.ini",true);
    string settings=File.Exists(settingsPath)?File.ReadAllText(settingsPath):"[General]\r\n";
    // LocalSaves and LocalSettings are forced on, so the new profile reads the save copies staged
    // beside it instead of the shared folder.
    settings=ModSettings.IniSet(ModSettings.IniSet(settings,"General/LocalSaves","true"),"General/LocalSettings","true");
    FileTransaction.Write(settingsPath,FileTransaction.Bytes(settings));
    // The marker is written last into the stage, so the target only gains it when MoveStage brings
    // the whole stage over.
    FileTransaction.Write(DistributionProtocol.SafePath(root,stage+"/ixlezo-profile.json",true),FileTransaction.Bytes("{\"format\":1,\"importedFrom\":"+DistributionProtocol.Json.Serialize(legacy)+",\"diagnostic\":false}"));
    LegacyStandardProfile.MoveStage(stagePath,full);
  }
  /// <summary>
  /// Creates, or finds again, a clean profile from the defaults for a new game. Its name comes from
  /// a hash of the latest setup journal text. A folder with that name is reused only when its
  /// marker records the same journal.
  /// </summary>
  internal static string FreshProfile(string root)
  {
    string journal=DistributionUpdate.Latest(root);
    if (journal==null) throw new IOException("Для нового профиля отсутствует журнал установки.");
    string name="IxleZo - Fresh-"+DistributionProtocol.Hash(Encoding.UTF8.GetBytes(journal)).Substring(0,12), target="MO2/profiles/"+name, full=DistributionProtocol.SafePath(root,target,true);
    if(File.Exists(Path.Combine(full,"ixlezo-profile.json")))
      return ProfileNames.Text(ProfileNames.Metadata(Path.Combine(full,"ixlezo-profile.json")),"setupJournal")==journal?name:throw new IOException("Папка нового профиля уже занята. Исходные профили сохранены.");
    if(Directory.Exists(full))throw new IOException("Папка нового профиля уже существует без отметки установки.");
    string data="IxleZo/Defaults/Profile/";
    var files=Playthroughs.Plan(Read(root,data+"modlist.txt"),Read(root,data+"plugins.txt"),Read(root,data+"loadorder.txt"),false,false);
    files=CombatChoices.Plan(root,files,false);
    files[0]=ContentMode.Plan(files[0],false);
    CombatChoices.Validate(root,files[0],files[1],false);
    ContentMode.Validate(root,files[0],files[1]);
    Playthroughs.Validate(root,files[0],files[1]);
    // A GUID suffix gives each attempt its own stage folder, so a stage left by an interrupted run
    // is never reused.
    string stage=".velrelix-update/profile-stage/"+name+"-"+Guid.NewGuid().ToString("N"), stagePath=DistributionProtocol.SafePath(root,stage,true);
    Directory.CreateDirectory(stagePath);
    string[] names={"modlist.txt","plugins.txt","loadorder.txt"};
    for(int i=0;i<3;i++)FileTransaction.Write(Path.Combine(stagePath,names[i]),FileTransaction.Bytes(files[i]));
    foreach(var profileFile in new[]{"archives.txt","lockedorder.txt","initweaks.ini","Skyrim.ini","SkyrimCustom.ini","SkyrimPrefs.ini","settings.ini"}) {
      string source=DistributionProtocol.SafePath(root,data+profileFile,true);
      if(File.Exists(source))File.Copy(source,Path.Combine(stagePath,profileFile));
    }
    string settingsPath=Path.Combine(stagePath,"settings.ini");
    string settings=File.Exists(settingsPath)?File.ReadAllText(settingsPath):"[General]\r\n";
    settings=ModSettings.IniSet(ModSettings.IniSet(settings,"General/LocalSaves","true"),"General/LocalSettings","true");
    FileTransaction.Write(settingsPath,FileTransaction.Bytes(settings));
    Directory.CreateDirectory(Path.Combine(stagePath,"saves"));
    FileTransaction.Write(Path.Combine(stagePath,"ixlezo-profile.json"),FileTransaction.Bytes(
      DistributionProtocol.Json.Serialize(new { format = 1, setupJournal = journal, diagnostic = false, combatPreset = false, defaultsRetired = false, expressiveRetired = false })));
    SettingsStore.EnsureIdle();
    Directory.CreateDirectory(Path.GetDirectoryName(full));
    LegacyStandardProfile.MoveStage(stagePath,full);
    return name;
  }
  public static void Complete(string root) { CompleteWithDocuments(root, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)); }
  public static void CompleteNewGame(string root) { CompleteForMode(root,Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),true); }
  internal static void CompleteNewGame(string root,LegacyStandardProfilePlan snapshot) { CompleteForMode(root,Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),true,null,false,snapshot); }
  internal static void CompleteWithDocuments(string root,string documents) { CompleteForMode(root,documents,false); }
  internal static void CompleteWithStandard(string root,LegacyStandardProfilePlan expected,LegacyStandardProfilePlan snapshot=null) { CompleteForMode(root,Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),false,expected,true,snapshot); }
  /// <summary>
  /// Plans every file change of the update and commits it through the setup journal. The snapshot
  /// is checked at the start and again just before the commit, so a change made meanwhile stops the
  /// commit. Without a captured plan and without a source profile, the run is treated as a new
  /// game.
  /// </summary>
  static void CompleteForMode(string root, string documents, bool newGame, LegacyStandardProfilePlan expected = null, bool captured=false, LegacyStandardProfilePlan snapshot = null)
  {
    SettingsStore.EnsureIdle();
    string legacy=newGame?"":LegacyStandardProfile.SourceProfile(root);
    if (snapshot!=null) snapshot.Verify(root,newGame);
    if(!captured && string.IsNullOrEmpty(legacy)) newGame=true;
    var standard=newGame?null:(captured?expected:LegacyStandardProfile.Preview(root,legacy));
    if(standard!=null) {
      // The previewed or expected standard profile must still belong to the currently selected
      // source profile.
      if(!legacy.Equals(standard.Source,StringComparison.OrdinalIgnoreCase)) throw new IOException("Выбранный профиль изменился после проверки обновления. Исходные профили сохранены.");
      standard.Verify(root,false);
    }
    string launchConfig = DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true);
    var changes = new List<FileChange>();
    OfficialProfileUpdateEvidence officialEvidence;
    changes.AddRange(OfficialProfileUpdate.Plan(root,snapshot,out officialEvidence,newGame));
    string profileFolder;
    changes.AddRange(ProfilePolicy.PlanSetup(root,changes,out profileFolder));
    // A new game with no selected source profile uses the prepared official profile folder. With a
    // selection, a separate fresh profile is created.
    bool noGameConfigType=newGame&&(snapshot!=null ? string.IsNullOrEmpty(snapshot.Selection) : string.IsNullOrEmpty(LegacyStandardProfile.SourceProfile(root)));
    string profile=newGame?(noGameConfigType?profileFolder:FreshProfile(root)):profileFolder;
    if(!DistributionProfiles.ValidName(profile)) throw new IOException("Не найден подготовленный официальный профиль. Повтори проверку сборки.");
    changes.AddRange(PortableTools.Plan(root,profileFolder));
    changes.Add(new FileChange("_CodexNotes/launcher-profile.txt",FileTransaction.Read(launchConfig),FileTransaction.Bytes(profile)));
    string organizerPath=DistributionProtocol.SafePath(root,"MO2/ModOrganizer.ini",true);
    var organizerBefore=File.ReadAllBytes(organizerPath);
    var organizerStaged=changes.FirstOrDefault(c=>c.Path=="MO2/ModOrganizer.ini");
    // Starts from a change to ModOrganizer.ini already in the list, if there is one, so its edits
    // are kept. That change is then replaced by one whose before bytes are the file currently on
    // disk.
    string organizer=OrganizerLaunchConfig.SelectProfile(FileTransaction.Decode(organizerStaged==null?organizerBefore:organizerStaged.After),profile);
    changes.RemoveAll(c=>c.Path=="MO2/ModOrganizer.ini");
    changes.Add(new FileChange("MO2/ModOrganizer.ini",organizerBefore,FileTransaction.Bytes(organizer)));
    // Global setting upgrades are added only for paths not already planned, matched
    // case-insensitively, so earlier plans win.
    changes.AddRange(GlobalSettings(root).Where(file=>!changes.Any(planned=>planned.Path.Equals(file.Path,StringComparison.OrdinalIgnoreCase))));
    if(ProfilePolicy.IsManaged(root,profileFolder)) CollectionFixes.OverlayProfile(root,profileFolder,changes);
    changes.AddRange(KreateMigration.Plan(root));
    DisplayBufferCompatibility.Overlay(root,changes);
    ModexCompatibility.Overlay(root,changes);
    changes.AddRange(GraphicsUpdateMigration.Plan(root,changes));
    if (snapshot!=null) snapshot.Verify(root,newGame);
    DistributionSetupJournal.Commit(root,changes,officialEvidence);
    // These follow-up plans are computed after the main commit, so they see the files it wrote.
    DistributionSetupJournal.CommitPost(root,CollectionFixes.PlanProfile(root,profileFolder,null).Concat(ModexCompatibility.Plan(root,null)));
    Directory.CreateDirectory(DistributionProtocol.SafePath(root,"MO2/overwrite",true));
  }
  /// <summary>
  /// Reads the migration ledger: a path, the old default bytes and the upgraded bytes, both as
  /// base64. A file still equal to the old default gets the upgrade as is. An edited .ini or .toml
  /// gets the player's edits merged onto the upgrade, and other edited files are left alone.
  /// Missing files are skipped and a change is yielded only when the bytes differ. Being an
  /// iterator, it throws only once it is enumerated.
  /// </summary>
  static IEnumerable<FileChange> GlobalSettings(string root) {
    string ledger=DistributionProtocol.SafePath(root,"IxleZo/Defaults/SettingsMigration.json",true);
    if(File.Exists(ledger)) foreach(var setting in DistributionProtocol.Json.Deserialize<DistributionSettingDefault[]>(File.ReadAllText(ledger))) {
      if(!DistributionProtocol.Mutable(setting.Path)||DistributionProtocol.Private(setting.Path)) throw new IOException("Недопустимый путь настройки.");
      string file=DistributionProtocol.SafePath(root,setting.Path,true), ext=Path.GetExtension(file).ToLowerInvariant();
      byte[] before=FileTransaction.Read(file); if(before==null)continue;
      byte[] oldDefault=Convert.FromBase64String(setting.Before),upgrade=Convert.FromBase64String(setting.After),after=upgrade;
      if(!FileTransaction.Equal(before,oldDefault)) {
        if(ext!=".ini"&&ext!=".toml")continue;
        after=FileTransaction.Bytes(MergeIni(FileTransaction.Decode(oldDefault),FileTransaction.Decode(before),FileTransaction.Decode(upgrade)));
      }
      if(!FileTransaction.Equal(before,after)) yield return new FileChange(setting.Path,before,after);
    }
  }
  /// <summary>
  /// Legacy profile names that have default files under Legacy224.
  /// </summary>
  internal static readonly string[] Legacy = { "WelbeLio 2.2 BASE", "Vasyanka 2.2 Ostim 18+" };
  /// <summary>
  /// Mods whose enabled state is always taken from the defaults and never from the player's
  /// profile.
  /// </summary>
  static readonly HashSet<string> Forced = new HashSet<string>(new[] { "DynDOLOD DLL NG and Scripts", "DynDOLOD Resources SE", "Auto Resolution", "ENB Input Disabler", "Smaller HUD with Dot Aim", "SMP-NPC crash fix" }, StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Vampire mods and plugins from older setups that Sacrosanct replaces. PreserveVampireMods
  /// refuses a setup that has both active.
  /// </summary>
  internal static readonly string[] OldVampireMods = { "vampiresundebuff", "Vampirism Backward Progression", "Vampires Regenerate While Sated" };
  internal static readonly string[] OldVampirePlugins = { "vampiresundebuff.esp", "Vampirism Backward Progression.esp", "Vampires Regenerate In Sunlight.esp" };
  internal static readonly string[] SacrosanctMods = { "Sacrosanct 6.0.0", "Sacrosanct 6.0.0 RUS", "IxleZo - Sacrosanct Integration" };
}
