using System;
using System.IO;
using System.Linq;
using Xunit;

// Roots must be drive-letter paths: under Mono "C:\r" resolves below the current folder, so each
// test moves the process into a fresh temp folder and runs alone.
[CollectionDefinition("RfadCwd", DisableParallelization = true), Collection("RfadCwd")]
public class RfadTests {
  const string R = @"C:\r", P = "MO2/profiles/RFAD - Pelvarix pack/";
  static void In(Action<string> body) {
    string d = Path.Combine(Path.GetTempPath(), "rfad-" + Guid.NewGuid().ToString("N")), old = Environment.CurrentDirectory;
    Directory.CreateDirectory(d); Environment.CurrentDirectory = d;
    // The root handed to the body is the folder that R resolves to under this temporary working
    // directory. The finally block restores the old directory even when an assertion fails.
    try { body(Path.Combine(d, "C:", "r")); } finally { Environment.CurrentDirectory = old; }
  }
  static void W(string d, string rel, string text) { string p = Path.Combine(d, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }
  static void No(string part, Action a) { Assert.Contains(part, Assert.ThrowsAny<IOException>(a).Message); }
  /// <summary>
  /// Sorted paths plus content hashes, so any created, deleted or changed file alters the snapshot.
  /// </summary>
  static string Snap(string d) { return string.Join("|", Directory.GetFiles(d, "*", SearchOption.AllDirectories).OrderBy(p => p).Select(p => p + RfadGraphics.Hash(File.ReadAllBytes(p)))); }

  [Fact] public void LaunchPlanRefusesBrokenOrganizerIni() => In(d => {
    No("не найден MO2", () => RfadLaunch.Plan(R));
    foreach (var c in new[] {
      new[] { "", "не выбран профиль" },
      new[] { "selected_profile=@ByteArray(a/b)", "неверное имя профиля" },
      new[] { "selected_profile=@ByteArray(\\xg)", "повреждено значение" },
      new[] { "selected_profile=@ByteArray(\\xff)", "неверная кодировка" },
      new[] { "selected_profile=a\nselected_profile=b", "повторяется параметр selected_profile" },
      new[] { "[customExecutables]\n1\\title=A\n[customExecutables]", "повторяется раздел [customExecutables]" },
      new[] { "[customExecutables]\n1\\title=A\n1\\title=B", "повторяется 1\\title" } }) {
      // Each case keeps a valid gamePath and appends only the broken part, so the expected message
      // comes from that part alone.
      W(d, "MO2/ModOrganizer.ini", "[General]\ngamePath=@ByteArray(D:\\\\Old)\n" + c[0] + "\n");
      No(c[1], () => RfadLaunch.Inspect(R));
    }
  });

  [Fact] public void GraphicsPresetsPlannedWithoutWrites() => In(d => {
    W(d, P + "settings.ini", "[General]\r\nLocalSettings=true\r\n");
    W(d, P + "modlist.txt", "+SSE Display Tweaks\r\n");
    W(d, P + "SkyrimPrefs.ini", "[Display]\r\niShadowMapResolution=512\r\n[Keep]\r\nx=1\r\n");
    W(d, "MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.dll", "");
    W(d, "MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\nFramerateLimit=80\n");
    var g = new RfadGraphics(R, "RFAD - Pelvarix pack"); string before = Snap(d);
    Assert.Equal(80, g.Inspect().Options.FpsLimit);
    // Presets 0 to 3 map to shadow resolutions 1024, 2048, 4096 and 4096. Reflections stay off for
    // 0 and 1, and the unrelated [Keep] section survives with its CRLF endings.
    for (int p = 0; p < 4; p++) {
      string prefs = RfadGraphics.Text(g.Plan(new RfadGraphicsOptions { Preset = p, EnbEnabled = false }).Files.Single(f => f.Path == P + "SkyrimPrefs.ini").After);
      Assert.Equal(new[] { "1024", "2048", "4096", "4096" }[p], RfadGraphics.Get(prefs, "Display", "iShadowMapResolution"));
      Assert.Equal(p < 2 ? "0" : "1", RfadGraphics.Get(prefs, "Display", "bScreenSpaceReflectionEnabled"));
      Assert.Contains("[Keep]\r\nx=1\r\n", prefs);
    }
    // Inspect and Plan over four presets must leave the disk byte for byte unchanged.
    Assert.Equal(before, Snap(d));
    No("разрешение", () => g.Plan(new RfadGraphicsOptions { Preset = 1, EnbEnabled = false, Resolution = "1920X1080" }));
    No("FPS", () => g.Plan(new RfadGraphicsOptions { Preset = 1, EnbEnabled = false, FpsLimit = 29 }));
    W(d, P + "settings.ini", "[General]\nLocalSettings=false\n");
    No("LocalSettings", () => g.Inspect());
  });

  [Fact] public void LaunchModeRefusesStaleSnapshot() => In(d => {
    var s = RfadLaunchMode.Inspect(R);
    Assert.True(s.Mode == "community" && !s.HasExplicitChoice && !s.Pending && s.Hash.Length == 64);
    No("выбери народную", () => RfadLaunchMode.Apply(R, "gog", s));
    string choice = "{\"Format\":1,\"Mode\":\"steam\"}";
    W(d, ".rfad-launch/mode.json", choice);
    var now = RfadLaunchMode.Inspect(R);
    Assert.True(now.Mode == "steam" && now.HasExplicitChoice && now.Hash != s.Hash);
    // A snapshot taken before mode.json was written is stale, so Apply refuses and the file keeps
    // its exact text.
    No("изменились", () => RfadLaunchMode.Apply(R, "community", s));
    Assert.Equal(choice, File.ReadAllText(Path.Combine(d, ".rfad-launch/mode.json")));
    // Only Format 1 is accepted; any other value counts as damaged.
    W(d, ".rfad-launch/mode.json", "{\"Format\":2,\"Mode\":\"steam\"}");
    No("повреждён сохранённый выбор", () => RfadLaunchMode.Inspect(R));
  });

  [Fact] public void HomeActionFollowsState() {
    Func<string, string, string, bool, bool, bool?, string> c = RfadHomeAction.Choose;
    // A whitespace-only first argument yields "folder" whatever the other arguments are.
    Assert.Equal("folder", c(" ", "1", "2", true, true, true));
    Assert.Equal("resume", c("r", "", "2", true, true, null));
    Assert.Equal("install", c("r", "", "2", false, true, true));
    Assert.Equal("update", c("r", "1", "1", false, true, true));
    Assert.Equal("update", c("r", "1", "2", false, true, null));
    Assert.Equal("play", c("r", "1", "2", false, true, false));
    Assert.Equal("play", c("r", "1", "1", false, true, null));
    Assert.Equal("repair", c("r", "1", "", false, false, null));
  }
}
