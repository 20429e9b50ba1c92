/*
 * Shows a modal WPF dialog where the user picks quick or full file verification for a named
 * collection, and returns the picked mode, or null if the user cancels or closes the dialog.
 * Choose sets the owner, shows the dialog and reads Selection once it closes. Each choice button
 * stores its mode and sets DialogResult to true. Two plain data classes describe a release QA
 * request: paths and SHA-256 hashes for index, manifest and bootstrap, plus per-file hashes and
 * sizes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

internal sealed class FileVerificationWindow : Window {
  internal readonly Button Quick,Full,Cancel;
  internal FileVerificationMode? Selection{get;private set;}
  /// <summary>
  /// Width is fixed and only height follows content, so the wrapped descriptions set the window's
  /// height. CenterOwner only centres on a window if Owner is set before showing, which Choose
  /// does.
  /// </summary>
  internal FileVerificationWindow(string collection){ Title="Проверить файлы · "+collection; Width=560; SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner; ShowInTaskbar=false; Background=CollectionUi.Ink("#10181F"); Foreground=CollectionUi.Ink("#F1F4F5"); FontFamily=new FontFamily("Segoe UI"); UseLayoutRounding=true;
   var root=new StackPanel{Margin=new Thickness(24)}; Content=root; root.Children.Add(CollectionUi.Heading("Проверить файлы",25)); var subtitle=CollectionUi.Text(collection+" · Выбери способ проверки",13,"#A6B5BF"); subtitle.Margin=new Thickness(0,7,0,18); root.Children.Add(subtitle);
   Quick=Choice("Быстрая проверка","Использует результаты прошлой проверки. Находит отсутствующие и изменённые файлы. При первом запуске может занять больше времени.",FileVerificationMode.Quick); Full=Choice("Полная проверка","Заново читает содержимое всех файлов сборки из каталога обновлений. Помогает найти скрытые повреждения; занимает больше времени.",FileVerificationMode.Full);
   root.Children.Add(Quick); root.Children.Add(Full);
   var note=CollectionUi.Text("Недостающие и повреждённые файлы будут скачаны и восстановлены автоматически. Сохранения, личные профили и настройки сохранятся. Ручные изменения файлов самой сборки будут заменены актуальной версией.",12,"#A6B5BF"); note.Margin=new Thickness(0,4,0,16); root.Children.Add(note);
   // IsCancel lets Escape trigger this button. Cancelling never sets DialogResult to true, so
   // Choose returns null.
   Cancel=CollectionUi.Button("Отмена","#AFCBD9",false); Cancel.IsCancel=true; Cancel.Height=36; Cancel.HorizontalAlignment=System.Windows.HorizontalAlignment.Right; Cancel.Click+=delegate{Close();}; root.Children.Add(Cancel);}
  /// <summary>
  /// A NaN height means auto height, so the button grows to fit its two-line content. The
  /// automation name is set to the title because the content is a panel, not text.
  /// </summary>
  Button Choice(string title,string description,FileVerificationMode mode){var button=CollectionUi.Button(title,"#AFCBD9",false); AutomationProperties.SetName(button,title); button.Height=double.NaN; button.Padding=new Thickness(16,13,16,13); button.Margin=new Thickness(0,0,0,10); button.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;
   var content=new StackPanel(); var header=CollectionUi.Text(title,16,"#F1F4F5"); header.FontWeight=FontWeights.SemiBold; content.Children.Add(header); var body=CollectionUi.Text(description,13,"#A6B5BF"); body.Margin=new Thickness(0,6,0,0); content.Children.Add(body); button.Content=content;
   // Selection is set before DialogResult because setting DialogResult on a modal window closes
   // it, and Choose reads Selection afterwards.
   button.Click+=delegate{Selection=mode;DialogResult=true;}; return button;}
  internal static FileVerificationMode? Choose(Window owner,string collection){var window=new FileVerificationWindow(collection){Owner=owner}; return window.ShowDialog()==true?window.Selection:null;}
  /// <summary>
  /// Every mode except Full, Quick included, gets the quick label.
  /// </summary>
  internal static string Label(FileVerificationMode mode){switch(mode){case FileVerificationMode.Full:return "Полная проверка";default:return "Быстрая проверка";}}
}
/// <summary>
/// Holds one file's path and size, with SHA-256 hashes taken before and after.
/// </summary>
internal sealed class FinalReleaseQaFile { public string Path;public string BeforeSha256;public string AfterSha256;public long Bytes; }
internal sealed class FinalReleaseQaRequest { public int Format;public string Version;public string CandidateLauncherSha256;public long Sequence;public string IndexPath;public string IndexSha256;public string ManifestPath;public string ManifestSha256;public string BootstrapPath;public string BootstrapSha256;public string PayloadDirectory;public string BaselineDirectory;public FinalReleaseQaFile[] Files; }
