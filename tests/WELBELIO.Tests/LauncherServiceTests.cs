using System.Linq;
using Xunit;

public class LauncherServiceTests {
  [Fact]
  public void DiagnosticReportBecomesCardsWithErrorsFirst() {
    var cards = DiagnosticCards.FromText("ОК · Настройки лаунчера\nОШИБКА · Файлы запуска: skse64_loader.exe\nИЗМЕНЕНО · файлов относительно 2.3: 1\n  Data/Test.esp");
    Assert.Equal(3, cards.Length);
    Assert.Equal("setup", cards[0].action);
    Assert.Equal("Файлы запуска", cards[0].title);
    Assert.Contains(cards, c => c.action == "backups" && c.details.Contains("Data/Test.esp"));
  }
}
