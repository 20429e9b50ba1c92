/*
 * Runs an end-to-end check of path relocation on a throwaway copy of the installation's files
 * under root. It seeds a sandbox, applies PortableTools.Plan through FileTransaction.Write, then
 * reads the results back and asserts on them with Check. A second part drives PandoraPaths.Save on
 * a synthetic settings file to test idempotence, bounded backups and its refusal cases. The
 * outcome is reported through a marker file and the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

internal static class PortablePathsTests
{
 /// <summary>
 /// Any failed condition becomes an exception, which Run's outer catch turns into the FAIL marker.
 /// </summary>
 static void Check(bool ok, string message)
 {
  if (!ok) throw new Exception(message);
 }

 public static void Run(string root)
 {
   string marker = Path.Combine(root, "_CodexNotes/portable-paths-tests.txt");
   try {
    // A fresh Guid folder isolates each run, and the last segment mixes non-ASCII letters, spaces
    // and an ampersand, which exercises both path rewriting and XML escaping.
    string sandbox = Path.Combine(root, "_CodexNotes/portable-path-tests/" + Guid.NewGuid().ToString("N") + "/Игры & сборки");
    string ini = File.ReadAllText(Path.Combine(root, "MO2/ModOrganizer.ini"));
    foreach (string rel in new[] { "MO2/ModOrganizer.ini", "MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml", "Data/CalienteTools/BodySlide/Config.xml" }) {
     string target = FileTransaction.Within(sandbox, rel);
     Directory.CreateDirectory(Path.GetDirectoryName(target));
     string source = FileTransaction.Within(root, rel);
     // The Data copy of the BodySlide config may be absent from root; the mod's copy is copied
     // there instead, so all three fixed provider locations exist in the sandbox.
     if (!File.Exists(source) && rel == "Data/CalienteTools/BodySlide/Config.xml") source = FileTransaction.Within(root, "MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml");
     File.Copy(source, target);
    }
    string sandboxIni = FileTransaction.Within(sandbox, "MO2/ModOrganizer.ini");
    // Decided on the source ini: when no entry for that absolute tool outside root exists, one is
    // appended under index 99, so the test can confirm that paths not under the old root are left
    // alone.
    if (!ini.Contains("D:/PGPatcher/PGPatcher.exe")) File.AppendAllText(sandboxIni, "\r\n99\\binary=D:/PGPatcher/PGPatcher.exe\r\n99\\workingDirectory=D:/PGPatcher\r\n99\\title=External fixture tool\r\n");
    string customBody = "MO2/overwrite/CalienteTools/BodySlide/Config.xml";
    // Seeds the third fixed provider location, the overwrite folder, from the mod's config bytes.
    FileTransaction.Write(FileTransaction.Within(sandbox, customBody), File.ReadAllBytes(FileTransaction.Within(root, "MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml")));
    // Applies each planned change directly, without FileTransaction.Commit; the second Plan must
    // then find every file already equal to its rewritten form and return nothing.
    foreach (FileChange change in PortableTools.Plan(sandbox, "Velrelix 2.2 - Personal 18+")) FileTransaction.Write(FileTransaction.Within(sandbox, change.Path), change.After);
    Check(PortableTools.Plan(sandbox, "Velrelix 2.2 - Personal 18+").Count == 0, "Repeated setup writes files");
    string moved = File.ReadAllText(FileTransaction.Within(sandbox, "MO2/ModOrganizer.ini"));
    string normal = PortableTools.Normal(sandbox);
    // Finds the numeric index of the binary entry whose path ends in /name; an unmatched regex
    // yields an empty string, which the next check rejects.
    Func<string, string> idFor = (name) => System.Text.RegularExpressions.Regex.Match(moved, @"(?mi)^(\d+)\\binary=[^\r\n]*/" + System.Text.RegularExpressions.Regex.Escape(name) + @"\s*$").Groups[1].Value;
    string bodyId = idFor("BodySlide.exe");
    string pandoraId = idFor("Pandora Behaviour Engine+.exe");
    // Working directories are compared against Normal(sandbox) because ModOrganizer writes them in
    // that forward-slash form: BodySlide's is its exe folder, Pandora's is sandbox/Data.
    Check(bodyId.Length > 0 && pandoraId.Length > 0 && moved.Contains(bodyId + "\\workingDirectory=" + normal + "/MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide") && moved.Contains(pandoraId + "\\workingDirectory=" + normal + "/Data"), "Wrong working directories");
    Check(moved.Contains("D:/PGPatcher/PGPatcher.exe"), "External tool was repointed");
    foreach (string rel in new[] { "MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml", "Data/CalienteTools/BodySlide/Config.xml", customBody }) {
     XmlDocument document = new XmlDocument(); document.Load(FileTransaction.Within(sandbox, rel));
     // GameDataPath must be the sandbox Data folder with a trailing backslash, exactly as
     // BodyConfig builds it with Path.Combine.
     Check(document.SelectSingleNode("/Config/GameDataPath").InnerText == Path.Combine(sandbox, "Data") + "\\", "BodySlide copy still uses old game");
     string project = document.SelectSingleNode("/Config/ProjectPath").InnerText;
     Check(project.Length == 0 || PortableTools.Normal(project).StartsWith(normal + "/"), "BodySlide project still uses old game");
    }
    string custom = "<Config><GameDataPath>C:\\Old\\Data\\</GameDataPath><OutputDataPath>D:\\Custom Output</OutputDataPath></Config>";
    // An output path outside the old root must survive BodyConfig unchanged, since only values
    // under oldRoot are rebased.
    Check(PortableTools.BodyConfig(custom, "C:\\Old", sandbox).Contains("D:\\Custom Output"), "External BodySlide output lost");

    string pandora = FileTransaction.Within(sandbox, "fake-local-appdata/Pandora Behaviour Engine/Settings.json");
    // Settings JSON with an unrelated app section, a second game and an extra key inside the game
    // entry, so the test can check that only the path values change.
    byte[] original = FileTransaction.Bytes("{\"app\":{\"theme\":\"light\",\"custom\":17},\"games\":{\"SkyrimSE\":{\"gameDataPath\":\"C:/Old/Data\",\"outputPath\":\"C:/Old/Output\",\"custom\":true},\"OtherGame\":{\"keep\":true}}}");
    FileTransaction.Write(pandora, original);
    Check(PandoraPaths.Save(sandbox, pandora, () => {}), "First Pandora rebase missing");
    byte[] saved = File.ReadAllBytes(pandora); string savedText = FileTransaction.Decode(saved);
    Check(savedText.Contains("\"custom\":17") && savedText.Contains("\"OtherGame\"") && savedText.Contains("\"custom\":true"), "Other Pandora settings lost");
    Check(!PandoraPaths.Save(sandbox, pandora, () => {}), "Pandora setup not idempotent");
    // Restoring the original five times forces five real rebases; the backup folder must still end
    // with exactly two files, one being original.json holding the original bytes in Base64.
    for (int i = 0; i < 5; i++) { FileTransaction.Write(pandora, original); Check(PandoraPaths.Save(sandbox, pandora, () => {}), "Changed path ignored"); }
    Check(Directory.GetFiles(FileTransaction.Within(sandbox, "_CodexNotes/tool-path-backups/Pandora")).Length == 2, "Pandora backups grow without limit");
    string origFile = File.ReadAllText(FileTransaction.Within(sandbox, "_CodexNotes/tool-path-backups/Pandora/original.json")); Check(origFile.Contains(Convert.ToBase64String(original)), "Original Pandora config not preserved");
    FileTransaction.Write(pandora, original); int calls = 0; bool busy = false;
    // The guard callback throws on its second invocation; Save must let that exception out and
    // leave the file byte-for-byte original.
    try { PandoraPaths.Save(sandbox, pandora, () => { if (++calls == 2) throw new InvalidOperationException("busy"); }); } catch (InvalidOperationException) { busy = true; }
    Check(busy && FileTransaction.Equal(File.ReadAllBytes(pandora), original), "Busy tool config overwritten");
    int stale = 0; bool staleBlocked = false;
    // Here the callback rewrites the file on its second invocation, as another writer would; Save
    // must raise IOException and keep that newer content.
    try { PandoraPaths.Save(sandbox, pandora, () => { if (++stale == 2) File.WriteAllText(pandora, "{}"); }); } catch (IOException) { staleBlocked = true; }
    Check(staleBlocked && File.ReadAllText(pandora) == "{}", "Concurrent edit overwritten");
    // Unparseable JSON must raise ArgumentException and stay untouched rather than be replaced
    // with defaults.
    File.WriteAllText(pandora, "broken JSON"); bool corruptBlocked = false; try { PandoraPaths.Save(sandbox, pandora, () => {}); } catch (ArgumentException) { corruptBlocked = true; }
    Check(corruptBlocked && File.ReadAllText(pandora) == "broken JSON", "Invalid settings silently reset");
    string freshPandora = FileTransaction.Within(sandbox, "fresh-user/Settings.json");
    // A path with no existing file: the first Save must create settings and report a change, the
    // second must report none.
    Check(PandoraPaths.Save(sandbox, freshPandora, () => {}) && !PandoraPaths.Save(sandbox, freshPandora, () => { }), "Fresh Windows user config failed");
    // Reached only when every Check passed; any exception lands in the catch instead, which
    // records FAIL with the exception text and sets exit code 1.
    File.WriteAllText(marker, "PASS: relocation with Cyrillic/spaces/&; tool executable and working directories; all BodySlide config providers; project paths and custom external output; Pandora fresh-user/previous-install settings; unrelated settings preserved; exactly two bounded backups; idempotence; busy/stale/corrupt-config refusal. All writes confined to isolated fixtures. No game, MO2 or engine launched.", System.Text.Encoding.UTF8);
   } catch (Exception ex) { File.WriteAllText(marker, "FAIL: " + ex, System.Text.Encoding.UTF8); Environment.ExitCode = 1; }
 }
}
