using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;
using E = EnbStyles;
using L = LegacyPresetCompatibility;
using D = DisplayModes;

public class GraphicsTests {
  const string R = "2560x1440";
  static string Temp() => Path.Combine(Path.GetTempPath(), "g4-" + Guid.NewGuid());
  static byte[] B(string t) => FileTransaction.Bytes(t);
  static void Put(string r, string p, string t) => FileTransaction.Write(Path.Combine(r, p), B(t));
  static string Set(string t, string sec, string k, string v) => SettingsStore.SectionSetOrAdd(t, sec, k, v, true);
  // Every key the plan sets; styles 0 (installed) and 1 pinned to their own archives.
  static SettingsStore Fixture() {
    var s = new SettingsStore(Temp(), "IxleZo - G");
    // One empty text per settings target, filled in below.
    var ini = s.Targets.Select(t => "").ToArray();
    foreach (var q in SettingsStore.Quality) ini[q.File] = Set(ini[q.File], q.Section, q.Key, q.Values[0]);
    // Each row is file:section:keys. A key with "=" carries its own value and the rest get false,
    // e.g. 3:INPUT:KeyEditor=123 sets KeyEditor=123 in file 3.
    foreach (var row in "1:Render:Resolution,FramerateLimit,Fullscreen,Borderless,BorderlessUpscale,EnableVSync,EnableTearing;1:HAVOK:Enabled,DynamicMaxTimeScaling,MaximumFramerate;2:Display:iSize W,iSize H;3:LIMITER:EnableFPSLimit;3:ENGINE:ForceVSync;3:INPUT:KeyEditor=123;4:EFFECT:EnableDepthOfField;11:FRAME GENERATION:FrameLimitMode,FrameGenerationMode;12:ANTIALIASING:Method,MethodNoDLAA;13:ENBEFFECTPOSTPASS.FX:KiSharp.|- Enable,AA.|- SMAA Enable,AA.|- FXAA Enable".Split(';')) {
      var p = row.Split(':'); int f = int.Parse(p[0]);
      foreach (var k in p[2].Split(',')) { var v = (k + "=false").Split('='); ini[f] = Set(ini[f], p[1], v[0], v[1]); }
    }
    // File 0 is a mod list: one +/- line per entry.
    ini[0] = "+GRAPHICS_512,-GRAPHICS_512K-2K,-GRAPHICS_1K-2K,+Personal Settings,-Auto Resolution,-ENB Frame Generation,+ENB Anti-Aliasing,+NordenUI 16x9,-NordenUI 21x9,".Replace(",", "\r\n");
    for (int i = 0; i < ini.Length; i++) Put(s.Root, s.Targets[i], ini[i]);
    for (int st = 0; st < 2; st++) {
      // Name/content pairs per style archive. Only Brightness (1.0 or 1.1) and the style's own fx
      // differ between the two.
      var files = new[] { "enbseries.ini", Set(ini[4], "COLORCORRECTION", "Brightness", "1." + st), "enbseries/style" + st + ".fx", "own " + st, "enblocal.ini", "never laid" };
      var m = new MemoryStream();
      using (var z = new ZipArchive(m, ZipArchiveMode.Create)) for (int i = 0; i < files.Length; i += 2) using (var w = new StreamWriter(z.CreateEntry(files[i]).Open())) w.Write(files[i + 1]);
      // The pin must hash the exact archive bytes written, or the style would not verify.
      FileTransaction.Write(s.At(E.All[st].Archive), m.ToArray()); E.All[st].Sha256 = Maintenance.Hash(m.ToArray());
    }
    // Style 0's fx is already laid out, as if that style were installed.
    Put(s.Root, "enbseries/style0.fx", "own 0");
    return s;
  }
  // Skips archives, reports and the active-profile marker.
  static object View(SettingsStore s) =>
    Directory.GetFiles(s.Root, "*", SearchOption.AllDirectories).Select(p => p.Substring(s.Root.Length + 1))
      .Where(p => !p.StartsWith("_") && !p.EndsWith(".zip") && !p.EndsWith("profile.txt")).ToDictionary(p => p, p => Maintenance.HashFile(s.At(p)));

  [Fact]
  public void NewEnbStyleRestoresByteForByte() {
    var s = Fixture(); var before = View(s);
    // Switching to style 1 must remove style 0's fx, lay style 1's fx and keep the user's
    // KeyEditor value.
    E.Commit(s, E.Plan(s, 1, R, "120", 3, true, -1, -1, -1, null), null);
    Assert.Equal(1, E.Selected(s.Root));
    Assert.True(!File.Exists(s.At("enbseries/style0.fx")) && File.ReadAllText(s.At("enbseries/style1.fx")) == "own 1");
    Assert.Contains("Brightness=1.1", s.Read(4));
    Assert.Contains("KeyEditor=123", s.Read(3));
    Assert.Equal(3, s.DetectPreset());
    var after = View(s);
    // Restore toggles: first back to the original files, then forward again to the committed ones.
    Assert.True(E.CanRestore(s) && E.Restore(s));
    Assert.Equal(before, View(s));
    Assert.True(E.Restore(s));
    Assert.Equal(after, View(s));
  }

  [Fact]
  public void ReapplyChangesNothing() {
    var s = Fixture(); var lod = new LodPreferences { Choices = new[] { 2, 0, -1, 1 } };
    Func<string> apply = () => E.Apply(s, 0, R, "120", 2, true, -1, -1, -1, lod, false, 0, false, 1);
    // The first apply changes files; the second returns an empty string and plans nothing.
    Assert.NotEqual("", apply());
    Assert.Equal("", apply());
    Assert.Empty(E.Plan(s, 0, R, "120", 2, true, -1, -1, -1, null, false));
  }

  [Fact]
  public void DisplayModesRoundTrip() {
    // Rejects negative or tiny sizes, oversized ones, trailing newline or junk, and null.
    foreach (var r in new[] { "-1x1080", "1920x1080\n", "1x1", "20000x10000", "1920x1080;bad", null }) Assert.False(D.Valid(r), r);
    // A wide resolution swaps the two NordenUI lines. The HUD line keeps whatever state it had.
    string hud = "-Smaller HUD with Dot Aim\r\n", std = "+NordenUI 16x9\r\n-NordenUI 21x9\r\n" + hud, wide = D.InterfaceFor("3440x1440", std);
    Assert.Equal("-NordenUI 16x9\r\n+NordenUI 21x9\r\n" + hud, wide);
    Assert.Equal(std, D.InterfaceFor("1920x1080", wide));
    Assert.Contains("-Smaller", D.InterfaceFor("3440x1440", std.Replace("-Sm", "+Sm")));
  }

  [Fact]
  public void LegacyPresetRowOnlyForManaged() {
    string g = Temp(), h = "MO2/profiles/IxleZo - ", mod = L.Mod, list = "\uFEFF+Mine\n+" + L.Anchor + "\n";
    // Thirteen pins named pA to pM. Each file's text is one letter, and its hash is that letter's
    // byte.
    var pins = Enumerable.Range(65, 13).Select(i => new[] { "p" + (char)i, "1", Maintenance.Hash(new[] { (byte)i }) }).ToArray();
    foreach (var p in pins) Put(g, "MO2/mods/" + mod + "/" + p[0], p[0].Substring(1));
    // Pins is private and static, swapped by reflection and restored in finally.
    var field = typeof(L).GetField("Pins", BindingFlags.NonPublic | BindingFlags.Static); var old = field.GetValue(null); field.SetValue(null, pins);
    try {
      foreach (var p in new[] { "A", "B", "Diag" }) { Put(g, h + p + "/modlist.txt", list); Put(g, h + p + "/ixlezo-profile.json", p == "Diag" ? "{\"diagnostic\":true}" : "{}"); }
      var plan = L.PlanProfile(g, "IxleZo - A", null);
      // Three profiles share the list, but only two changes are planned.
      Assert.Equal(2, plan.Length);
      foreach (var c in plan) {
        // The mod row goes in directly before the line starting "+V". All other lines, the BOM
        // included, stay as they were.
        Assert.Equal(B(list.Replace("+V", "+" + mod + "\n+V")), c.After);
        Assert.True(L.AllowedProfileChange(g, c.Path, c.Before, c.After) && L.VerifyPending(g, c.Path.Split('/')[2], new[] { c }));
        FileTransaction.Write(Path.Combine(g, c.Path), c.After);
      }
      Assert.Empty(L.PlanProfile(g, "IxleZo - A", null));
      string off = "+Mine\n-" + mod + "\n";
      // A change that turns a disabled row on is not allowed.
      Assert.False(L.AllowedProfileChange(g, plan[0].Path, B(off), B(off.Replace("-V", "+V"))));
      // Editing a pinned file after planning makes pending verification throw.
      Put(g, "MO2/mods/" + mod + "/pA", "B");
      Assert.Throws<IOException>(() => L.VerifyPending(g, "IxleZo - A", plan));
    } finally { field.SetValue(null, old); }
  }
}
