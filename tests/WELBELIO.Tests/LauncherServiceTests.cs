using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class LauncherServiceTests {
  [Fact]
  public void DiagnosticReportBecomesCardsWithErrorsFirst() {
    // Each line is STATUS · title: detail, and an indented line joins the card above it. The error
    // card must come first.
    var cards = DiagnosticCards.FromText("ОК · Настройки лаунчера\nОШИБКА · Файлы запуска: skse64_loader.exe\nИЗМЕНЕНО · файлов относительно 2.3: 1\n  Data/Test.esp");
    Assert.Equal(3, cards.Length);
    Assert.Equal("setup", cards[0].action);
    Assert.Equal("Файлы запуска", cards[0].title);
    Assert.Contains(cards, c => c.action == "backups" && c.details.Contains("Data/Test.esp"));
  }

  [Fact]
  public void ReleaseNewsCacheKeepsOnlySignedCurrentNews() {
    Func<string, object[], object> harness = (name, args) => typeof(CollectionReleaseTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    var key = new RSACryptoServiceProvider(2048); string pub = key.ToXmlString(false);
    var index = (DistributionIndex)harness("Index", new object[0]);
    string root = Path.Combine(Path.GetTempPath(), "welbelio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
    ReleaseNews.SaveCache(root, (byte[])harness("Signed", new object[] { index, key }), DateTime.UtcNow, "origin");
    var cached = ReleaseNews.LoadCache(root, pub, "origin");
    Assert.Equal("2.4.9", cached.Index.Version);
    // The cache is bound to its origin: another origin gets nothing back.
    Assert.Null(ReleaseNews.LoadCache(root, pub, "elsewhere"));
    // A cache verified with another public key is ignored.
    Assert.Null(ReleaseNews.LoadCache(root, new RSACryptoServiceProvider(2048).ToXmlString(false), "origin"));
    // A sequence lower than the cached one must be refused, even when correctly signed.
    index.Sequence--;
    Assert.Throws<IOException>(() => ReleaseNews.Accept((byte[])harness("Signed", new object[] { index, key }), pub, cached, DateTime.UtcNow));
    Assert.Equal("local", ReleaseNews.Installed(root).State);
  }
}
