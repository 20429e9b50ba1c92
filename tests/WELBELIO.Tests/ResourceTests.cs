using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class ResourceTests {
  /// <summary>
  /// Walks up from the test output until it finds src/Launcher.cs.
  /// </summary>
  static string Source() { var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!File.Exists(Path.Combine(d.FullName, "src", "Launcher.cs"))) d = d.Parent; return Path.Combine(d.FullName, "src"); }

  [Fact]
  public void LauncherViewHoldsEveryControlTheLauncherLooksUp() {
    var xaml = XDocument.Parse(Assets.Text("MainWindow.xaml"));
    XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
    var named = xaml.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
    string code = string.Concat(Directory.GetFiles(Source(), "Launcher*.cs").Select(File.ReadAllText));
    // Collects every C<Type>("Name") lookup and Click("Name") call. Each needs an x:Name of a
    // matching kind in MainWindow.xaml.
    var wanted = Regex.Matches(code, @"\bC<(\w+)>\(""(\w+)""\)").Cast<Match>().Select(m => Tuple.Create(m.Groups[2].Value, m.Groups[1].Value))
      .Concat(Regex.Matches(code, @"\bClick\(""(\w+)""").Cast<Match>().Select(m => Tuple.Create(m.Groups[1].Value, "Button"))).Distinct().ToList();
    // A floor above 150 catches a regex that silently stops matching.
    Assert.True(wanted.Count > 150, wanted.Count.ToString());
    foreach (var w in wanted) {
      Assert.True(named.ContainsKey(w.Item1), "missing " + w.Item1);
      string kind = named[w.Item1];
      // Panel lookups accept any *Panel or Grid; ToggleButton accepts CheckBox or RadioButton.
      Assert.True(kind == w.Item2 || w.Item2 == "Panel" && (kind.EndsWith("Panel") || kind == "Grid") || w.Item2 == "ToggleButton" && (kind == "CheckBox" || kind == "RadioButton"), w.Item1 + " is " + kind);
    }
  }

  [Fact]
  public void DataResourcesLoadIntoTheirReaders() {
    Assert.Contains("2.3", Assets.Text("Guide.txt"));
    // These resources ship as empty collections but must still parse.
    Assert.Empty(DistributionProtocol.Json.Deserialize<DistributionProfileBaseline[]>(Assets.Text("LegacyProfiles.json")));
    Assert.Equal(1, CatalogStore.Json().Deserialize<CatalogDocument>(Assets.Text("CharacterCatalog.json")).schema);
    Assert.Empty(FileTransaction.Json.Deserialize<System.Collections.Generic.Dictionary<string, PreviewPart[]>>(Assets.Text("PreviewCatalog.json")));
    Assert.NotNull(FileTransaction.Json.Deserialize<PreviewHealth>(Assets.Text("PreviewHealth.json")));
    using (var icon = Assets.Open("game.ico")) Assert.True(icon.Length > 1000);
    // An unknown resource name must throw FileNotFoundException, not return empty text.
    Assert.Throws<FileNotFoundException>(() => Assets.Text("hero.mp4"));
  }
}
