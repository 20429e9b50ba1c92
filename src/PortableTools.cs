/*
 * Rewrites a portable installation's tool configuration so that paths pointing at a previous game
 * root point at the current root, then launches tools. Plan reads the organizer ini, an optional
 * BethINI ini and each BodySlide config provider, builds before/after byte pairs through
 * ModOrganizer and BodyConfig, and keeps only pairs that differ. The old root is taken from the
 * ini's gamePath before that value is rewritten. Prepare commits the plan, and Start calls it
 * before launching any tool other than MO2, which OpenOrganizer starts without rewriting configs.
 */
using System.Linq;

internal static class PortableTools
{
 /// <summary>
 /// Comparison form: backslashes become slashes, runs of slashes collapse, trailing slashes drop
 /// and null gives empty; e.g. C:\Old\\Data\ becomes C:/Old/Data.
 /// </summary>
 public static string Normal(string p) { return System.Text.RegularExpressions.Regex.Replace((p ?? "").Replace('\\', '/'), "/+", "/").TrimEnd('/'); }
 public static string Rebase(string value, string oldRoot, string root)
 {
  // Nothing to rebase when the old root is unknown or equals the new one, ignoring case and
  // separator style.
  if (string.IsNullOrEmpty(oldRoot) || Normal(oldRoot).Equals(Normal(root), System.StringComparison.OrdinalIgnoreCase)) return value;
  // Joins the old root's segments with a pattern accepting any run of either separator; the
  // lookahead requires a separator, quote, whitespace, closing parenthesis or end next, so C:\Old
  // does not match inside C:\OldGame.
  string pattern = string.Join(@"[\\/]+", Normal(oldRoot).Split('/').Select(System.Text.RegularExpressions.Regex.Escape)) + @"(?=[\\/\""\s)]|$)";
  // The replacement follows the value's separator style: doubled backslashes if it contains any,
  // forward slashes if it contains a slash, otherwise root as given; e.g. C:/Old/Data with root
  // E:\New gives E:/New/Data.
  return System.Text.RegularExpressions.Regex.Replace(value, pattern, _ => value.Contains("\\\\") ? root.Replace("\\", "\\\\") : value.Contains("/") ? root.Replace('\\', '/') : root, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
 }
 public static string ModOrganizer(string input, string root)
 {
  // Read before any rewriting, because gamePath is replaced below and its old value is needed to
  // rebase the other keys.
  string old = OrganizerLaunchConfig.GamePath(input);
  // Only the listed keys are touched; gamePath is always set to the new root in @ByteArray form
  // with doubled backslashes, while every other match is rebased from the old root.
  string text = System.Text.RegularExpressions.Regex.Replace(input, "(?m)^(?<key>gamePath|\\d+\\\\(?:binary|workingDirectory|arguments)|base_directory|mod_directory|cache_directory|profiles_directory|overwrite_directory|download_directory)=(?<value>[^\\r\\n]*)", m => {
   string key = m.Groups["key"].Value, value = m.Groups["value"].Value;
   if (key == "gamePath") return key + "=@ByteArray(" + root.Replace("\\", "\\\\") + ")";
   return key + "=" + Rebase(value, old, root);
  });
  // Matches cover the text as it was after rebasing; reassigning text in the loop does not affect
  // them, and since binary lines are never altered, m.Value still finds each one.
  foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"(?m)^(\d+)\\binary=([^\r\n]*)")) {
   string binary = Normal(m.Groups[2].Value.Trim('"')), working = null;
   // BodySlide runs from its own exe folder and Pandora from root/Data; other tools keep their
   // working directory.
   if (binary.EndsWith("/BodySlide.exe", System.StringComparison.OrdinalIgnoreCase)) working = Normal(System.IO.Path.GetDirectoryName(binary));
   else if (binary.EndsWith("/Pandora Behaviour Engine+.exe", System.StringComparison.OrdinalIgnoreCase)) working = Normal(System.IO.Path.Combine(root, "Data"));
   if (working != null) {
    string key = m.Groups[1].Value + "\\workingDirectory", line = "(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + "=[^\\r\\n]*";
    // An existing workingDirectory line for that index is overwritten; otherwise a new one is
    // inserted right after the binary line with CRLF.
    text = System.Text.RegularExpressions.Regex.IsMatch(text, line)
     ? System.Text.RegularExpressions.Regex.Replace(text, line, match => key + "=" + working)
     : text.Replace(m.Value, m.Value + "\r\n" + key + "=" + working);
   }
  }
  return OrganizerLaunchConfig.Ensure(text, root);
 }
 public static string BodyConfig(string input, string oldRoot, string root)
 {
  // PreserveWhitespace keeps the original layout in OuterXml; malformed XML makes LoadXml throw,
  // and the exception leaves Plan.
  System.Xml.XmlDocument document = new System.Xml.XmlDocument(); document.PreserveWhitespace = true; document.LoadXml(input);
  foreach (string path in new[] { "/Config/GameDataPath", "/Config/GameDataPaths/SkyrimSpecialEdition", "/Config/ProjectPath", "/Config/OutputDataPath" }) {
   System.Xml.XmlNode node = document.SelectSingleNode(path);
   // Both game data nodes are forced to root\Data\ whatever they held, while project and output
   // paths are only rebased, so values outside the old root, such as a custom output drive, stay
   // as they are. Absent nodes are skipped.
   if (node != null) node.InnerText = path.EndsWith("GameDataPath") || path.EndsWith("SkyrimSpecialEdition") ? System.IO.Path.Combine(root, "Data") + "\\" : Rebase(node.InnerText, oldRoot, root);
  }
  return document.OuterXml;
 }
 public static System.Collections.Generic.List<FileChange> Plan(string root, string profile)
 {
  var changes = new System.Collections.Generic.List<FileChange>();
  string path = "MO2/ModOrganizer.ini", full = FileTransaction.Within(root, path);
  byte[] beforeBytes = System.IO.File.ReadAllBytes(full); string before = FileTransaction.Decode(beforeBytes);
  // Reused for every BodySlide config, taken from the ini before ModOrganizer rewrites it.
  string old = OrganizerLaunchConfig.GamePath(before);
  changes.Add(new FileChange(path, beforeBytes, FileTransaction.Bytes(ModOrganizer(before, root))));
  path = "BethINI Standalone/BethINI.ini"; full = FileTransaction.Within(root, path);
  // BethINI is optional; its three Directories keys get root, the profile folder and the MO2
  // folder, each with a trailing backslash.
  if (System.IO.File.Exists(full)) {
   beforeBytes = System.IO.File.ReadAllBytes(full); before = FileTransaction.Decode(beforeBytes); string after = before;
   after = SettingsStore.SectionSet(after, "Directories", "sGamePath", root + "\\");
   after = SettingsStore.SectionSet(after, "Directories", "sSkyrim Special EditionGameSettingsPath", FileTransaction.Within(root, "MO2/profiles/" + profile) + "\\");
   after = SettingsStore.SectionSet(after, "Directories", "sSkyrim Special EditionModOrganizerPath", System.IO.Path.Combine(root, "MO2") + "\\");
   changes.Add(new FileChange(path, beforeBytes, FileTransaction.Bytes(after)));
  }
  // Compared case-insensitively, so a location resolved from the mod list that repeats one of the
  // fixed ones is processed once.
  var providers = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml", "Data/CalienteTools/BodySlide/Config.xml", "MO2/overwrite/CalienteTools/BodySlide/Config.xml" };
  string modList = FileTransaction.Within(root, "MO2/profiles/" + profile + "/modlist.txt");
  if (System.IO.File.Exists(modList)) { string providerPath = ModSettings.ResolveOptional(root, System.IO.File.ReadAllText(modList), "CalienteTools/BodySlide/Config.xml"); if (providerPath != null) providers.Add(providerPath); }
  foreach (string provider in providers) {
   full = FileTransaction.Within(root, provider);
   // Providers missing on disk are skipped, not created.
   if (!System.IO.File.Exists(full)) continue;
   beforeBytes = System.IO.File.ReadAllBytes(full); before = FileTransaction.Decode(beforeBytes);
   changes.Add(new FileChange(provider, beforeBytes, FileTransaction.Bytes(BodyConfig(before, old, root))));
  }
  // Dropping byte-identical pairs makes a second Plan over already-rewritten files empty, which
  // keeps repeated setup from writing.
  return changes.Where(c => !FileTransaction.Equal(c.Before, c.After)).ToList();
 }
 public static void Prepare(SettingsStore store)
 {
  // SettingsStore.EnsureIdle is passed to Commit as a callback; the ini is then re-read from disk
  // and validated against the root.
  FileTransaction.Commit(store.Root, Plan(store.Root, store.ProfileName), "profile", SettingsStore.EnsureIdle, store.ProfileName);
  OrganizerLaunchConfig.Validate(System.IO.File.ReadAllText(store.At("MO2/ModOrganizer.ini")), store.Root);
 }
 public static string ToolTitle(string root, string filename)
 {
  string text = System.IO.File.ReadAllText(FileTransaction.Within(root, "MO2/ModOrganizer.ini"));
  foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"(?m)^(\d+)\\binary=([^\r\n]*)")) {
   if (!Normal(match.Groups[2].Value.Trim('"')).EndsWith("/" + filename, System.StringComparison.OrdinalIgnoreCase)) continue;
   var title = System.Text.RegularExpressions.Regex.Match(text, "(?m)^" + match.Groups[1].Value + @"\\title=([^\r\n]*)");
   string t = title.Success ? title.Groups[1].Value : null;
   if (t != null && t.IndexOfAny(new[] { '"', '\r', '\n' }) < 0) return t;
  }
  throw new System.IO.FileNotFoundException("Инструмент не найден в Mod Organizer: " + filename);
 }
 public static void Start(SettingsStore store, string tool)
 {
  if (tool == "MO2") { OpenOrganizer(store); return; }
  // Configs are rewritten before launch, so the tool starts with paths for the current root.
  SettingsStore.EnsureIdle(); Prepare(store);
  if (tool == "MO2" || tool == "Pandora") PandoraPaths.Prepare(store.Root);
  string file, args, dir;
  // BethINI starts directly from its own folder; other tools start through ModOrganizer.exe with
  // the profile arguments plus a moshortcut naming the tool's title.
  if (tool == "BethINI") { file = store.At("BethINI Standalone/BethINI.exe"); args = ""; dir = System.IO.Path.GetDirectoryName(file); }
  else { file = store.At("MO2/ModOrganizer.exe"); dir = store.At("MO2"); args = GameLaunch.Arguments(false, store.ProfileName); if (tool != "MO2") args += " \"moshortcut://:" + ToolTitle(store.Root, tool == "Pandora" ? "Pandora Behaviour Engine+.exe" : "BodySlide.exe") + "\""; }
  if (!System.IO.File.Exists(file)) throw new System.IO.FileNotFoundException("Не найден инструмент: " + file);
  // The process handle is disposed at once; only a null start result counts as failure, and the
  // tool's exit is not awaited.
  using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false })) { if (process == null) throw new System.IO.IOException("Не удалось открыть инструмент."); }
 }
 internal static void OpenOrganizer(SettingsStore store)
 {
  // Readiness and target checks run before the executable path is resolved; separators are applied
  // to the profile before launch, but no configs are rewritten here.
  DistributionUpdate.EnsureReady(store.Root);
  SettingsStore.EnsureIdle(); DistributionSetup.ValidateTarget(store.Root, false);
  string file = DistributionProtocol.SafePath(store.Root, "MO2/ModOrganizer.exe", true);
  if (!System.IO.File.Exists(file)) throw new System.IO.FileNotFoundException("Не найден Mod Organizer: " + file);
  ProfileSeparators.Apply(store.Root, store.ProfileName);
  using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, GameLaunch.Arguments(false, store.ProfileName)) { WorkingDirectory = System.IO.Path.GetDirectoryName(file), UseShellExecute = false })) { if (process == null) throw new System.IO.IOException("Не удалось открыть Mod Organizer."); }
 }
}
