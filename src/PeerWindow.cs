/*
 * Settings dialog for peer file sharing. It lets the user turn downloading from peers and sharing
 * on or off and pick an upload speed cap. It also shows live status, connection count and byte
 * totals. Starting values come from PeerRuntime.Preferences, or fixed ones in preview mode. Each
 * checkbox or speed change rebuilds a PeerPreferences and saves it through PeerRuntime.Save. A
 * one-second DispatcherTimer calls Refresh to pull status text and counters from PeerRuntime.
 * Preview mode never saves and shows fixed sample text instead, so the window can be rendered
 * without a running exchange.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
/// <summary>
/// The initial flag keeps Changed from saving while the controls are being filled with stored
/// values. Ink parses a color string such as "#10181F" into a brush.
/// </summary>
sealed class PeerWindow:Window{readonly CheckBox download,share;readonly ComboBox speed;readonly TextBlock status,totals,details;readonly DispatcherTimer timer;bool initial=true;readonly bool preview;static Brush Ink(string color){return (Brush)new BrushConverter().ConvertFromString(color);}
/// <summary>
/// The root grid has two rows: a star row holding the scrollable content and an auto row for the
/// footer. Long text scrolls rather than pushing the buttons off screen, and horizontal scrolling
/// is disabled so text wraps.
/// </summary>
internal PeerWindow(bool preview=false){this.preview=preview;Title="VASYAN / RFAD · Обмен файлами";Width=630;Height=655;MinWidth=530;MinHeight=580;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Ink("#10181F");Foreground=Ink("#F1F4F5");FontFamily=new FontFamily("Segoe UI");FontSize=14;Icon=Assets.Picture("mark.png");var root=new Grid{Margin=new Thickness(28)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=root;var panel=new StackPanel();var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};DistributionStyle.Scrollbars(scroll);root.Children.Add(scroll);
panel.Children.Add(DistributionStyle.Text("ЗАГРУЗКА ВМЕСТЕ",11,"#E7C890"));var title=DistributionStyle.Text("Обмен с игроками",28,"#F1F4F5");title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0,12,0,12);panel.Children.Add(title);
var lead=DistributionStyle.Text("Обмен VASYAN и RFAD подключается автоматически. Можно включить его даже во время загрузки. Если игроков нет или прямое соединение недоступно, скачиваем с сервера.",14,"#A6B5BF");lead.LineHeight=22;lead.Margin=new Thickness(0,0,0,22);panel.Children.Add(lead);
var card=new StackPanel{Margin=new Thickness(18)};panel.Children.Add(new Border{Child=card,CornerRadius=new CornerRadius(12),Background=Ink("#17222C"),BorderBrush=Ink("#33424D"),BorderThickness=new Thickness(1)});
download=new CheckBox{Content="Скачивать у других игроков",Foreground=Foreground,FontSize=15,Margin=new Thickness(0,0,0,18)};card.Children.Add(download);
share=new CheckBox{Content="Помогать другим игрокам",Foreground=Foreground,FontSize=15};card.Children.Add(share);
var note=DistributionStyle.Text("Раздаём проверенные части уже во время скачивания. Раздача работает, пока лаунчер открыт, и использует исходящий интернет-трафик. Лимит общий для обеих сборок.",12,"#93A5B2");note.LineHeight=18;note.Margin=new Thickness(23,8,0,18);card.Children.Add(note);
var limit=new Grid{Margin=new Thickness(23,0,0,0)};limit.ColumnDefinitions.Add(new ColumnDefinition());limit.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});card.Children.Add(limit);
var label=DistributionStyle.Text("Скорость раздачи — до",13,"#CED8DE");label.VerticalAlignment=VerticalAlignment.Center;limit.Children.Add(label);
// The display items are in the same order as the KiB values array used in the constructor and in
// Changed. Index 2 is "1 МБ/с", which is 1024 KiB.
speed=new ComboBox{Width=126,Height=32,VerticalContentAlignment=VerticalAlignment.Center,FontSize=13};speed.ItemsSource=new[]{"256 КБ/с","512 КБ/с","1 МБ/с","2 МБ/с","5 МБ/с","10 МБ/с"};Grid.SetColumn(speed,1);limit.Children.Add(speed);
var transparency=DistributionStyle.Text("Передаём только проверенные файлы сборки. Участники прямого соединения могут видеть IP-адреса друг друга.",12,"#93A5B2");transparency.LineHeight=18;transparency.Margin=new Thickness(0,16,0,0);panel.Children.Add(transparency);
// A window from Assets.Window is created only to look up its ComboBox and ComboBoxItem styles,
// then closed once they are copied.
var resources=Assets.Window();speed.Style=(Style)resources.FindResource(typeof(ComboBox));speed.ItemContainerStyle=(Style)resources.FindResource(typeof(ComboBoxItem));resources.Close();
status=DistributionStyle.Text("Обмен выключен",14,"#AAC8B8");status.Margin=new Thickness(0,20,0,7);panel.Children.Add(status);
totals=DistributionStyle.Text("",12,"#93A5B2");panel.Children.Add(totals);details=DistributionStyle.Text("",12,"#93A5B2");details.Margin=new Thickness(0,10,0,0);details.LineHeight=19;panel.Children.Add(details);
var footer=new DockPanel{Margin=new Thickness(0,18,0,0)};Grid.SetRow(footer,1);root.Children.Add(footer);
var done=DistributionStyle.Button("Готово",true);done.Width=140;done.Height=42;DockPanel.SetDock(done,Dock.Right);footer.Children.Add(done);done.Click+=delegate{Close();};
var about=DistributionStyle.Button("О технологии",false);about.Background=Brushes.Transparent;about.BorderThickness=new Thickness(0);about.FontSize=12;about.HorizontalAlignment=HorizontalAlignment.Left;footer.Children.Add(about);about.Click+=delegate{var window=new Window{Owner=this,Title="Компоненты обмена файлами",Width=680,Height=530,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Background,Foreground=Foreground,Content=new TextBox{Text=Assets.Text("P2P-LICENSES.txt"),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Background,Foreground=Foreground,Padding=new Thickness(20)}};window.ShowDialog();};
// Preview mode turns both options on with UploadKiB left at its default, which falls through to
// the index fallback below.
var preferences=preview?new PeerPreferences{Download=true,Share=true}:PeerRuntime.Preferences;
// IndexOf returns -1 for any stored value not in the list. For example, 3000 KiB then selects
// index 2, which is 1024 KiB. The speed box is enabled only when sharing is on.
download.IsChecked=preferences.Download;share.IsChecked=preferences.Share;var values=new[]{256,512,1024,2048,5120,10240};speed.SelectedIndex=Array.IndexOf(values,preferences.UploadKiB);if(speed.SelectedIndex<0)speed.SelectedIndex=2;speed.IsEnabled=preferences.Share;
// Handlers are attached only after the stored values are applied, so filling in the controls does
// not trigger a save.
initial=false;download.Checked+=Changed;download.Unchecked+=Changed;share.Checked+=Changed;share.Unchecked+=Changed;speed.SelectionChanged+=Changed;
// Refresh runs once during construction and again on Loaded, then every second. The timer stops
// when the window closes so it no longer polls PeerRuntime.
timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};timer.Tick+=delegate{Refresh();};Loaded+=delegate{timer.Start();Refresh();};Closed+=delegate{timer.Stop();};Refresh();}
/// <summary>
/// The speed box follows the share checkbox even in preview. Math.Max guards against a -1 selection
/// by mapping it to 256 KiB. If saving throws, the error text is shown and Refresh is skipped. The
/// next timer tick replaces that text within about a second.
/// </summary>
void Changed(object sender,RoutedEventArgs e){if(initial)return;speed.IsEnabled=share.IsChecked==true;if(!preview){try{var values=new[]{256,512,1024,2048,5120,10240};var preferences=new PeerPreferences{Download=download.IsChecked==true,Share=share.IsChecked==true,UploadKiB=values[Math.Max(0,speed.SelectedIndex)]};PeerRuntime.Save(preferences);}catch(Exception error){status.Text="Настройки не сохранены: "+error.Message;return;}}Refresh();}
/// <summary>
/// Preview returns fixed sample values. Otherwise each field is read from PeerRuntime on every
/// call, with the connected count on the first line of totals.
/// </summary>
internal void Refresh(){if(preview){status.Text="Подключено игроков: 3";totals.Text="За этот запуск · Получено: 1,4 ГБ   ·   Передано: 286 МБ";details.Text="VASYAN · игроки подключены\nRFAD · ожидаем подключения";return;}status.Text=PeerRuntime.Status;details.Text=PeerRuntime.Details;totals.Text="За этот запуск · Подключено: "+PeerRuntime.Connected+"\nПолучено: "+Size(PeerRuntime.Received)+"   ·   Передано: "+Size(PeerRuntime.Sent);}
/// <summary>
/// Below 1 GiB the value is shown in MiB with one decimal, so 300000000 becomes 286.1 МБ. From 1
/// GiB up it is shown in GiB, so 1503238553 becomes 1.4 ГБ. The decimal separator follows the
/// current culture.
/// </summary>
static string Size(long n){return n<1024L*1024*1024?(n/1048576.0).ToString("0.0")+" МБ":(n/1073741824.0).ToString("0.0")+" ГБ";}}
