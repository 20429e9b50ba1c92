/*
 * Turns report text into cards, one per line that starts with a recognised error, notice or OK
 * prefix. Indented lines add to the current card's details, and every other line is dropped. Each
 * card starts with generic wording chosen by severity, then keyword rules override its title,
 * impact, next step and action key. Cards come back with errors first, then notices, then OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// action holds a section key such as "setup", "mods", "backups", "saves" or "reports", or stays
/// null when no rule sets it.
/// </summary>
internal sealed class DiagnosticCard {
 public string severity;
 public string title;
 public string impact;
 public string next;
 public string details;
 public string action;
}

internal static class DiagnosticCards {
 /// <summary>Turns the report text into short human explanations. Raw diagnostics remain attached.</summary>
 public static DiagnosticCard[] FromText(string text){
  var cards=new List<DiagnosticCard>();DiagnosticCard current=null;
  // Null text yields an empty array, and blank lines are skipped.
  foreach(string line in (text ?? "").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){
   bool error=line.StartsWith("ОШИБКА ·"),good=line.StartsWith("ОК ·");
   // The DynDOLOD prefix here is spelled with a Cyrillic О, and such a line counts as a notice
   // only with one of the two listed phrases.
   bool notice=line.StartsWith("ЗАМЕЧАНИЕ ·")||line.StartsWith("ИЗМЕНЕНО ·")||line.StartsWith("ИЗВЕСТНЫЙ")||line.StartsWith("ЧАСТИЧНО ИСПРАВЛЕНО")||(line.StartsWith("DYNDОLOD")&&(line.Contains("Не хватает")||line.Contains("требует внимания")));
   // Indented lines before the first card are discarded. An unrecognised unindented line keeps the
   // current card open.
   if(!(error||good||notice)){if(current!=null&&line.StartsWith("  "))current.details+="\n"+line.Trim();continue;}
   // The title takes the text after the first " · ", while details keep that whole text. For
   // example, "ОШИБКА · Файлы запуска: нет X" gives the title "Файлы запуска".
   string raw=line.Contains(" · ")?line.Substring(line.IndexOf(" · ")+3):line;string detail=raw;
   if(error&&raw.Contains(":"))raw=raw.Substring(0,raw.IndexOf(":"));
   // Long titles end up at 108 characters: 107 kept plus an ellipsis.
   if(raw.Length>110)raw=raw.Substring(0,107)+"…";
   var card=new DiagnosticCard{severity=error?"Требует исправления":notice?"Есть замечание":"Проверено",title=raw,details=detail,
    impact=error?"Эта проверка файлов завершилась ошибкой. Связь с конкретным вылетом не установлена.":notice?"Найдено отличие или известное ограничение. Оно не означает, что игра обязательно вылетит.":"Проверка файлов выполнена. Работа всех игровых сценариев этим не подтверждается.",
    next=error?"Открой подробности и проверь указанные файлы.":notice?"Посмотри подробности перед изменением сборки.":"Действий не требуется."};
   // Rules run in order, so a line matching several ends with the last rule's wording. Only the
   // first two rules depend on error, so an OK line containing a later keyword is reworded too.
   string k=line.ToLowerInvariant();
   if(k.Contains("файлы запуска")||k.Contains("версия файла запуска")){card.impact=error?"Запуск игры может быть недоступен.":"Файлы запуска найдены и прошли указанную проверку.";if(error){card.next="Проверь метод запуска и компоненты в разделе сервиса.";card.action="setup";}}
   if(error&&k.Contains("зависимост")){card.impact="Нарушен состав или порядок зависимостей модов.";card.next="Проверь перечисленные зависимости в управлении модами. Автоматическое отключение не выполняется.";card.action="mods";}
   if(k.Contains("изменено")||k.Contains("контрольных сумм")){card.title="Файлы отличаются от зафиксированной версии";card.impact="Это может быть намеренное обновление или ручная правка; само отличие не доказывает повреждение.";card.next="Сопоставь список с последними изменениями. При необходимости открой резервные копии.";card.action="backups";}
   if(k.Contains("создай первую точку")){card.title="Для прохождения ещё нет резервной копии";card.impact="Вернуть текущие настройки и сохранения через точку восстановления пока нельзя.";card.next="Создай первую копию в разделе резервного восстановления.";card.action="backups";}
   if(k.Contains("парного файла skse")){card.title="У некоторых сохранений нет парного файла SKSE";card.impact="Часть дополнительных данных модов может отсутствовать у этих сохранений.";card.next="Проверь пары ESS/SKSE и доступные резервные копии; не создавай пустые файлы вместо недостающих.";card.action="saves";}
   if(k.Contains("frozenlands")||k.Contains("ravenrockreborn")){card.title=k.Contains("frozenlands")?"FrozenLands: проверена часть маршрутов":"RavenRockReborn: остаётся вопрос навигации";card.impact="Покрытие проверки ограничено отдельными участками. Проходимость всех маршрутов не подтверждена.";card.next="Список проверенных и открытых участков сохранён в отчётах. Исправлять стоит при конкретной проблеме в игре.";card.action="reports";}
   // Both the Cyrillic-о and the Latin spelling are matched.
   if(k.Contains("dyndоlod")||k.Contains("dyndolod")){card.title="Дальние объекты: комплект требует внимания";card.impact="Обнаружены отсутствующие или несогласованные служебные данные дальних объектов.";card.next="Открой отчёт DynDOLOD и проверь перечисленные компоненты.";card.action="reports";}
   cards.Add(card);current=card;
  }
  // OrderBy is stable, so report order is kept within each severity.
  return cards.OrderBy(c=>c.severity=="Требует исправления"?0:c.severity=="Есть замечание"?1:2).ToArray();
 }
}
