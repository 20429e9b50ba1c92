using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Asks before the last good plugin list is restored. ShowDialog returns true only from the confirm
/// button; Cancel, Escape and the close box leave the profile as it is.
/// </summary>
internal sealed class RfadProfileRecoveryWindow : Window {
  internal readonly Button Confirm,Cancel;
  internal RfadProfileRecoveryWindow(RfadProfileGuard.Recovery state){ Title="Восстановить список плагинов · RFAD"; Width=560; SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner; ShowInTaskbar=false; Background=CollectionUi.Ink("#10181F"); Foreground=CollectionUi.Ink("#F1F4F5"); FontFamily=new FontFamily("Segoe UI"); UseLayoutRounding=true;
   var root=new StackPanel{Margin=new Thickness(24)}; Content=root; root.Children.Add(CollectionUi.Heading("Восстановить список плагинов",25)); var subtitle=CollectionUi.Text("RFAD · профиль Pelvarix pack",13,"#A6B5BF"); subtitle.Margin=new Thickness(0,7,0,18); root.Children.Add(subtitle);
   var problem=CollectionUi.Text(string.IsNullOrWhiteSpace(state.Problem)?"Список плагинов отличается от последнего проверенного.":state.Problem,15,"#F3D9D6"); problem.FontWeight=FontWeights.SemiBold; problem.Margin=new Thickness(0,0,0,14); root.Children.Add(problem);
   var facts=new StackPanel(); facts.Children.Add(CollectionUi.Text("Проверенный список от "+Date(state.Date),13,"#F1F4F5")); var active=CollectionUi.Text("Активных плагинов в нём: "+state.Active,13,"#A6B5BF"); active.Margin=new Thickness(0,5,0,0); facts.Children.Add(active);
   var card=DistributionStyle.Card(facts); card.Margin=new Thickness(0,0,0,14); root.Children.Add(card);
   var note=CollectionUi.Text("Текущие списки модов и плагинов не удаляются: перед восстановлением они сохраняются рядом с профилем, и их можно вернуть вручную.",12,"#A6B5BF"); note.Margin=new Thickness(0,0,0,18); root.Children.Add(note);
   var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; root.Children.Add(buttons);
   // IsCancel lets Escape close the dialog without confirming.
   Cancel=CollectionUi.Button("Отмена","#AFCBD9",false); Cancel.IsCancel=true; Cancel.Height=36; Cancel.Click+=delegate{Close();}; buttons.Children.Add(Cancel);
   // Setting DialogResult closes the dialog and ends ShowDialog with true.
   Confirm=CollectionUi.Button("Восстановить","#AFCBD9",true); Confirm.Height=36; Confirm.Margin=new Thickness(10,0,0,0); AutomationProperties.SetName(Confirm,"Восстановить список плагинов RFAD"); Confirm.Click+=delegate{DialogResult=true;}; buttons.Children.Add(Confirm);}
  /// <summary>
  /// The guard stores the round-trip UTC time; anything else is shown as it is.
  /// </summary>
  static string Date(string value){DateTime parsed; return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)?parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm",CultureInfo.InvariantCulture):CollectionUi.Version(value);}
}
