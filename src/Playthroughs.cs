/*
 * Manages character profiles under MO2/profiles. It lists the usable profiles with unique labels,
 * works out which one is selected, switches or renames it, and builds new profiles from a source
 * profile. Select and Rename collect file changes with their expected old bytes and hand them to
 * FileTransaction.Commit under the "profile" scope, together with a delegate that runs the guard
 * and checks. Create passes the modlist, plugins and load-order texts through Plan, the combat and
 * content planners and Validate. It then writes them into a hidden staging folder, moves that
 * folder into place and calls Select. Current prefers the organizer's own selection over the
 * remembered pointer file, and it throws rather than fall back when either one names an unlisted
 * profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class Playthroughs {
  /// <summary>
  /// Relative path of the remembered-selection file. Current reads it and Select writes the chosen
  /// name into it.
  /// </summary>
  public const string Pointer = "_CodexNotes/launcher-profile.txt";
  /// <summary>
  /// Create gives its profiles this prefix. List admits a prefixed profile only when its folder
  /// also holds the Marker file.
  /// </summary>
  public const string Prefix = "IxleZo - ";
  public const string Marker = "ixlezo-profile.json";

  /// <summary>
  /// Returns profiles with the baseline first, then sorted case-insensitively by path. A missing
  /// profiles folder gives an empty array. Diagnostic entries are dropped unless includeDiagnostics
  /// is set.
  /// </summary>
  public static Playthrough[] List(string root, bool includeDiagnostics = false) {
    var profiles = FileTransaction.Within(root, "MO2/profiles");
    var result = new List<Playthrough>();
    if (!Directory.Exists(profiles)) return result.ToArray();
    // Keep the launcher's supported baseline first.
    foreach (var dir in Directory.GetDirectories(profiles)
      .OrderBy(p => Path.GetFileName(p) == "Velrelix 2.2 - Personal 18+" ? 0 : 1)
      .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)) {
      var name = Path.GetFileName(dir);
      // Dot-named folders are skipped, which hides the ".nr-" staging folders Create builds.
      if (!DistributionProfiles.ValidName(name) || name.StartsWith(".", StringComparison.Ordinal)) continue;
      // Linked folders (reparse points) are not listed, even if they look like profiles.
      if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
      // A folder passes if UsableProfile accepts it, if it is the baseline, or if it carries the
      // prefix and holds the Marker file.
      if (!DistributionSetup.UsableProfile(root, name) &&
          name != "Velrelix 2.2 - Personal 18+" &&
          (!name.StartsWith(Prefix, StringComparison.Ordinal) || !File.Exists(Path.Combine(dir, Marker)))) continue;
      Playthrough item;
      if (ProfileNames.TryDescribe(dir, out item)) result.Add(item);
    }
    var visible = result.Where(p => includeDiagnostics || !p.Diagnostic).ToArray();
    // Labels are de-duplicated case-insensitively by changing item.Label in place. For example,
    // three profiles labelled "Hero" become "Hero", "Hero · 2" and "Hero · 3".
    var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in visible) {
      var label = item.Label;
      int number = 2;
      while (!labels.Add(item.Label)) item.Label = label + " · " + number++;
    }
    return visible;
  }

  public static string Current(string root) {
    var pointer = FileTransaction.Within(root, Pointer);
    bool hasPointer = File.Exists(pointer);
    // A missing pointer file reads as an empty name.
    var remembered = hasPointer ? File.ReadAllText(pointer).Trim() : "";
    var organizerSelected = DistributionProfiles.Selected(root);
    // A non-empty organizer selection always wins over the remembered pointer.
    var name = organizerSelected.Length > 0 ? organizerSelected : remembered;
    var organizer = FileTransaction.Within(root, "MO2/ModOrganizer.ini");
    // The ini holds a selection, yet Selected returned nothing, so that key could not be read.
    // Guessing here could select another character.
    if (organizerSelected.Length == 0 && File.Exists(organizer) &&
        OrganizerLaunchConfig.HasSelection(File.ReadAllText(organizer)))
      throw new IOException("Не удалось прочитать выбранный профиль Mod Organizer. " +
                            "Выбери профиль в Mod Organizer; другой персонаж не будет выбран автоматически.");
    // Once a pointer file exists (even an empty one) or a name is known, the name must match a
    // listed profile, diagnostics included, ignoring case. Only when neither exists does the code
    // fall back to the first visible profile.
    if (hasPointer || name.Length > 0) {
      Playthrough found = DistributionProfiles.ValidName(name)
        ? List(root, true).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        : null;
      if (found == null) throw new IOException(
        "Выбранный профиль отсутствует или недоступен. Выбери существующий профиль в Mod Organizer; " +
        "сохранения остаются на месте.");
      return found.Name;
    }
    // Existing MO2 selection remains authoritative: no first-launch synthetic pointer.
    var first = List(root).FirstOrDefault();
    if (first == null) throw new IOException("Нет доступных профилей персонажей.");
    return first.Name;
  }

  /// <summary>
  /// The name must match a visible profile exactly. Selection rewrites the pointer and the
  /// organizer ini, and adds graphics and collection changes in a single commit.
  /// </summary>
  public static void Select(string root, string name, Action guard = null) {
    if (!List(root).Any(p => p.Name == name)) throw new IOException("Персонаж недоступен в списке.");
    // The old pointer bytes are kept both as the expected content of the pointer change and in
    // graphics.Sources.
    var oldPointer = FileTransaction.Read(FileTransaction.Within(root, Pointer));
    // Current runs before anything is written, so graphics are planned from the selected profile
    // to the new one. Current may also throw here.
    var graphics = GraphicsProfileSync.Plan(root, Current(root), name);
    graphics.Sources[Pointer] = oldPointer;
    var changes = graphics.Changes.Concat(new[] { new FileChange(Pointer, oldPointer, FileTransaction.Bytes(name)) }).ToList();
    const string orgPath = "MO2/ModOrganizer.ini";
    var orgFile = DistributionProtocol.SafePath(root, orgPath, true);
    var org = FileTransaction.Read(orgFile);
    if (org != null) {
      // Called only so that an unreadable selection key throws before the ini is rewritten.
      DistributionProfiles.Selected(root);  // reject a broken existing key
      changes.Add(new FileChange(orgPath, org, FileTransaction.Bytes(
        OrganizerLaunchConfig.SelectProfile(FileTransaction.Decode(org), name))));
    }
    // Each planned fix replaces any earlier change to the same path (compared ignoring case), so
    // the fix's content is what gets committed.
    var fixes = CollectionFixes.PlanProfile(root, name, changes);
    foreach (var fix in fixes) {
      changes.RemoveAll(c => c.Path.Equals(fix.Path, StringComparison.OrdinalIgnoreCase));
      changes.Add(fix);
    }
    // Inside the commit, the guard runs first, then the graphics plan and the pending collection
    // fixes are verified.
    FileTransaction.Commit(root, changes, "profile", delegate {
      if (guard != null) guard();
      graphics.Verify(root);
      CollectionFixes.VerifyPending(root, changes, fixes.Length > 0);
    });
  }

  /// <summary>
  /// expected holds the current bytes of the profile's identity file, or null when there is none. A
  /// blank name removes "customName" and leaves every other JSON key in place.
  /// </summary>
  public static void Rename(string root, string name, string customName, byte[] expected, Action guard) {
    if (!List(root).Any(p => p.Name == name)) throw new IOException("Персонаж недоступен в списке.");
    customName = (customName ?? "").Trim();
    // After trimming, the name may hold up to 64 characters and no control characters such as line
    // breaks.
    if (customName.Length > 64 || customName.Any(char.IsControl))
      throw new IOException("Название: до 64 символов, без переносов строк.");
    const string identity = "ixlezo-profile.json";
    var path = "MO2/profiles/" + name + "/" + identity;
    var values = expected == null
      ? new Dictionary<string, object>()
      : FileTransaction.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(expected));
    // Covers JSON that deserializes to null, such as the literal null.
    if (values == null) throw new IOException("Не удалось прочитать название персонажа.");
    if (customName.Length == 0) values.Remove("customName");
    else values["customName"] = customName;
    FileTransaction.Commit(root, new[] { new FileChange(
      path, expected, FileTransaction.Bytes(FileTransaction.Json.Serialize(values))) }, "profile", guard);
  }

  /// <summary>
  /// Flips the leading '+' or '-' of the line that is exactly the mod name, with an optional CR
  /// before the line end. Exactly one such line must exist. For the name "Experience", the line
  /// "+Experience - MCM" does not match, because the lookahead requires the line end right after
  /// the name.
  /// </summary>
  public static string SetMod(string text, string name, bool enabled) {
    var pattern = new System.Text.RegularExpressions.Regex("(?m)^[+-]" + System.Text.RegularExpressions.Regex.Escape(name) + "(?=\\r?$)");
    if (pattern.Matches(text).Count != 1) throw new IOException("Не найден мод: " + name);
    return pattern.Replace(text, (enabled ? "+" : "-") + name);
  }

  /// <summary>
  /// Matching ignores leading asterisks and case. Input line ends are normalized to LF, and output
  /// is joined with CRLF.
  /// </summary>
  public static string Plugin(string text, string name, bool enabled, bool master) {
    var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
    var indexes = lines.Select((s, i) => new { s, i })
      .Where(x => x.s.TrimStart('*').Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
    if (indexes.Length > 1) throw new IOException("Плагин повторяется: " + name);
    // An existing line is rewritten in place, keeping its position. A missing plugin is added only
    // when enabling.
    if (indexes.Length == 1) {
      lines[indexes[0].i] = (enabled ? "*" : "") + name;
    } else if (enabled) {
      // Masters go before the first .esp line, and everything else is appended. An empty list or
      // one without any .esp appends.
      int insert = master
        ? lines.FindIndex(l => l.TrimStart('*').EndsWith(".esp", StringComparison.OrdinalIgnoreCase))
        : -1;
      if (insert < 0) insert = lines.Count;
      lines.Insert(insert, "*" + name);
    }
    return string.Join("\r\n", lines);
  }

  /// <summary>
  /// Returns the modlist, plugins and load-order texts in that order.
  /// </summary>
  public static string[] Plan(string modlist, string plugins, string order, bool ordinator, bool experience) {
    string[][] perkPlugins = {
      new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" },
      new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" },
      new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" },
      new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" }
    };
    for (int i = 0; i < perkPlugins.Length; i++) {
      // The first pair is enabled only when ordinator is true, and the other three only when it is
      // false. SetMod throws if any mod line is absent.
      var on = i == 0 ? ordinator : !ordinator;
      modlist = SetMod(modlist, perkPlugins[i][0], on);
      plugins = Plugin(plugins, perkPlugins[i][1], on, false);
    }
    modlist = SetMod(SetMod(modlist, "Experience", experience), "Experience - MCM", experience);
    plugins = Plugin(plugins, "Experience.esl", experience, true);

    // Preserve the user's order. Only newly enabled plugins are inserted:
    // light plugins before the first .esp, all others at the end.
    var loadOrder = order.Replace("\r\n", "\n").Split('\n').ToList();
    // Only starred (enabled) plugins missing from the load order are added. Existing entries keep
    // their positions and nothing is removed. For example, order "A.esm, B.esp" plus new "X.esl"
    // gives "A.esm, X.esl, B.esp".
    foreach (var enabled in plugins.Replace("\r\n", "\n").Split('\n').Where(l => l.StartsWith("*")).Select(l => l.Substring(1))) {
      if (loadOrder.Any(l => l.Equals(enabled, StringComparison.OrdinalIgnoreCase))) continue;
      int insert = enabled.EndsWith(".esl", StringComparison.OrdinalIgnoreCase)
        ? loadOrder.FindIndex(l => l.EndsWith(".esp", StringComparison.OrdinalIgnoreCase))
        : -1;
      if (insert < 0) insert = loadOrder.Count;
      loadOrder.Insert(insert, enabled);
    }
    return new[] { modlist, plugins, string.Join("\r\n", loadOrder) };
  }

  /// <summary>
  /// Reads the 24-byte record header (type, size, flags, 12 skipped bytes) and then the subrecords
  /// inside size. It returns the flags and the MAST names with trailing NULs removed.
  /// </summary>
  static Tuple<int, List<string>> Header(string path) {
    using (var r = new BinaryReader(File.OpenRead(path))) {
      if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "TES4") throw new IOException("Неверный заголовок плагина: " + Path.GetFileName(path));
      int size = r.ReadInt32(), flags = r.ReadInt32(); r.ReadBytes(12);
      // The size is bounded and must fit in the file before the loop trusts it.
      if (size < 0 || size > 16000000 || r.BaseStream.Length < 24L + size) throw new IOException("Повреждён заголовок плагина.");
      long end = 24L + size; var masters = new List<string>(); int pending = -1;
      while (r.BaseStream.Position < end) {
        if (end - r.BaseStream.Position < 6) throw new IOException("Повреждена запись плагина.");
        var type = Encoding.ASCII.GetString(r.ReadBytes(4)); int len = r.ReadUInt16();
        // An XXXX subrecord holds a 32-bit length that replaces the 16-bit length of the next
        // subrecord. The len < 0 check catches a negative value from it.
        if (pending >= 0) { len = pending; pending = -1; }
        if (len < 0 || len > end - r.BaseStream.Position) throw new IOException("Неверный размер записи.");
        var data = r.ReadBytes(len);
        if (type == "XXXX") {
          if (len != 4) throw new IOException("Неверная расширенная запись.");
          pending = BitConverter.ToInt32(data, 0);
        } else if (type == "MAST") masters.Add(Encoding.UTF8.GetString(data).TrimEnd('\0'));
      }
      return Tuple.Create(flags, masters);
    }
  }

  /// <summary>
  /// Throws unless every enabled plugin exists, lists only enabled masters that load before it, and
  /// the counts stay within limits.
  /// </summary>
  public static void Validate(string root,string modlist,string plugins){
    var enabledMods=modlist.Split('\n').Select(l=>l.Trim()).Where(l=>l.StartsWith("+")).Select(l=>l.Substring(1)).ToArray();
    if(enabledMods.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=enabledMods.Length)throw new IOException("В списке повторяется мод.");
    // The search order is Data, then enabled mods in reverse list order, then overwrite. Later
    // folders overwrite dictionary entries, so overwrite wins, and among mods the one listed first
    // wins. Only the top level of each folder is scanned.
    var folders=new[]{FileTransaction.Within(root,"Data")}.Concat(enabledMods.Reverse().Select(m=>FileTransaction.Within(root,"MO2/mods/"+m)))
      .Concat(new[]{FileTransaction.Within(root,"MO2/overwrite")});
    var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    foreach(var d in folders){if(!Directory.Exists(d))throw new IOException("Отсутствует папка: "+d);
      foreach(var f in Directory.GetFiles(d)){var e=Path.GetExtension(f).ToLowerInvariant();if(e==".esp"||e==".esm"||e==".esl")files[Path.GetFileName(f)]=f;}}
    // Load position comes from the fixed base list, then the non-comment .ccc lines, then the
    // starred plugins. Distinct keeps the first occurrence, so each index gives that position.
    var ship=new List<string>{"Skyrim.esm","Update.esm","Dawnguard.esm","HearthFires.esm","Dragonborn.esm"};
    var ccc=FileTransaction.Within(root,"Skyrim.ccc");
    if(File.Exists(ccc))ship.AddRange(File.ReadAllLines(ccc).Select(l=>l.Trim()).Where(l=>l.Length>0&&!l.StartsWith("#")));
    ship.AddRange(plugins.Split('\n').Select(l=>l.Trim()).Where(l=>l.StartsWith("*")).Select(l=>l.Substring(1)));
    var enabled=ship.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    var order=enabled.Select((n,i)=>new{n,i}).ToDictionary(p=>p.n,p=>p.i,StringComparer.OrdinalIgnoreCase);
    int normal=0,light=0;
    foreach(var name in enabled){
      if(!files.ContainsKey(name))throw new IOException("Не найден включённый плагин: "+name);
      var h=Header(files[name]);
      // A plugin counts as light if flag bit 0x200 is set or its name ends in .esl. Everything
      // else counts as normal.
      if((h.Item1&0x200)!=0||name.EndsWith(".esl",StringComparison.OrdinalIgnoreCase))light++;else normal++;
      foreach(var master in h.Item2){if(!order.ContainsKey(master))throw new IOException(name+" требует "+master+". Переключение отменено.");
        if(order[master]>=order[name])throw new IOException("Нарушен порядок зависимостей: "+name+" → "+master);}
    }
    if(normal>254||light>4096)throw new IOException("Превышен лимит плагинов игры.");
  }

  /// <summary>
  /// For a profile whose identity file has an "importedFrom" key, files come from
  /// IxleZo/Defaults/Profile instead of the profile's own folder.
  /// </summary>
  internal static string NewCharacterSource(string root, string sourceProfile) {
    var imported = FileTransaction.Within(root, "MO2/profiles/" + sourceProfile + "/ixlezo-profile.json");
    if (File.Exists(imported)) {
      var values = FileTransaction.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(imported));
      if (values != null && values.ContainsKey("importedFrom"))
        return FileTransaction.Within(root, "IxleZo/Defaults/Profile");
    }
    return FileTransaction.Within(root, "MO2/profiles/" + sourceProfile);
  }

  // Builds the new profile in a staging folder, validates it,
  // then publishes the finished directory in one rename.
  public static string Create(string root, string sourceProfile, bool ordinator,
                              bool experience, Action guard = null, bool adultContent = false,
                              bool? cultCombat = null) {
    // The guard runs at the start and again just before publishing.
    if (guard != null) guard();
    if (!List(root, true).Any(x => x.Name == sourceProfile)) throw new IOException("Неизвестный исходный профиль.");
    var source = NewCharacterSource(root, sourceProfile);
    var sourceGraphics = FreshGraphicsDefaults.CaptureCharacter(root, sourceProfile);
    var p = Plan(
      File.ReadAllText(Path.Combine(source, "modlist.txt")),
      File.ReadAllText(Path.Combine(source, "plugins.txt")),
      File.ReadAllText(Path.Combine(source, "loadorder.txt")),
      ordinator, experience);
    p[0] = sourceGraphics.Mods(p[0]);
    // With no combat choice, CombatCompatibility plans the texts. Otherwise CombatChoices plans
    // them and validates the result.
    p = cultCombat == null
      ? CombatCompatibility.Plan(root, p[0], p[1], p[2])
      : CombatChoices.Plan(root, p, cultCombat.Value);
    if (cultCombat != null) CombatChoices.Validate(root, p[0], p[1], cultCombat.Value);
    p[0] = ContentMode.Plan(p[0], adultContent);
    ContentMode.Validate(root, p[0], p[1]);
    // Plugin validation runs last, on the final modlist and plugins texts.
    Validate(root,p[0],p[1]);
    // The name is the prefix, a local timestamp and four hex characters from a fresh GUID.
    var name=Prefix+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,4);
    var target=FileTransaction.Within(root,"MO2/profiles/"+name);
    // Staging starts with a dot, so List never shows a half-built profile.
    var staging=FileTransaction.Within(root,"MO2/profiles/.nr-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(staging);
    try {
      foreach(var file in new[]{"archives.txt","lockedorder.txt","initweaks.ini","Skyrim.ini","SkyrimCustom.ini","SkyrimPrefs.ini","settings.ini"}) {
        if(File.Exists(Path.Combine(source,file)))File.Copy(Path.Combine(source,file),Path.Combine(staging,file));
      }
      sourceGraphics.Overlay(staging);
      File.WriteAllText(Path.Combine(staging,"modlist.txt"),p[0]);
      File.WriteAllText(Path.Combine(staging,"plugins.txt"),p[1]);
      File.WriteAllText(Path.Combine(staging,"loadorder.txt"),p[2]);
      var settings=Path.Combine(staging,"settings.ini");
      // A missing settings.ini starts as "[General]". Both LocalSaves and LocalSettings are forced
      // to true, and a saves folder is created.
      var text=File.Exists(settings)?File.ReadAllText(settings):"[General]\r\n";
      text=ModSettings.IniSet(ModSettings.IniSet(text,"General/LocalSaves","true"),"General/LocalSettings","true");
      File.WriteAllText(settings,text);
      Directory.CreateDirectory(Path.Combine(staging,"saves"));
      // When cultCombat is null, the label takes the combat choice from whether "Cult Combat
      // MCO_BFCO" is active in the planned modlist.
      var descr=CombatChoices.Label(ordinator,cultCombat??SettingsStore.Active(p[0],"Cult Combat MCO_BFCO"))+" · "+(experience?"Experience":"Развитие навыков")+" · "+DateTime.Now.ToString("dd.MM HH:mm");
      File.WriteAllText(Path.Combine(staging,Marker),
        FileTransaction.Json.Serialize(new{description=descr,ordinator,experience,cultCombat,author="SydaNia"}));
      if(guard != null)guard();
      sourceGraphics.Verify();
      FullGrass.Validate(new SettingsStore(root,Path.GetFileName(staging)),p[0]);
      // Publishing is a single directory move, followed by Select. The finally block deletes
      // staging only if it still exists, so a moved profile stays even if Select throws.
      Directory.Move(staging,target);
      Select(root,name,guard);
      return name;
    } finally {
      if(Directory.Exists(staging))Directory.Delete(staging,true);
    }
  }
}
