/*
 * Shows a WPF dialog that finds existing game saves and copies the chosen ones into the current
 * profile's saves folder. The window scans on load; SaveImportUiServices does the scanning and
 * copying on a worker thread. The scan fills a source picker, and picking a source fills a
 * multi-select list. The copy button sends the ticked entries back to the services. Shared flags
 * busy, copying and closeAfterScan let only one scan or copy run at a time and postpone closing
 * until it finishes; the caller reads Imported afterwards to learn whether anything was copied.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
internal sealed class SaveImportWindow:Window{
/// <summary>
/// scan holds the last successful scan result, or null before it and after any failure. Copying and
/// the source/save lists depend on it being non-null. busy is true while any scan or copy is
/// running. copying narrows that to a copy. closeAfterScan records a close request made during a
/// scan.
/// </summary>
readonly string root;readonly SaveImportUiServices services;readonly TextBlock destination,destinationPath,sourcePath,status,summary,emptyState;readonly ComboBox sources;readonly ListBox saves;readonly Button refresh,copy,close;readonly ProgressBar progress;SaveImportScan scan;bool busy,copying,closeAfterScan;
/// <summary>
/// Becomes true once any copy reports at least one copied file and never goes back to false, so
/// several imports in one session add up.
/// </summary>
public bool Imported{get;private set;}
/// <summary>
/// Uses a default SaveImportUiServices; the internal overload accepts any instance.
/// </summary>
public SaveImportWindow(string root):this(root,new SaveImportUiServices()){}
internal SaveImportWindow(string root,SaveImportUiServices services){
// Height is capped by the screen work area: a 680-pixel work area gives 650, while a larger one
// keeps 720.
this.root=root;this.services=services;Title="WELBELIO · Найти сохранения";Icon=Assets.Picture("mark.png");Width=820;Height=Math.Min(720,SystemParameters.WorkArea.Height-30);MinWidth=650;MinHeight=580;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=DistributionStyle.Ink("#10181F");Foreground=DistributionStyle.Ink("#EDF2F4");FontFamily=new System.Windows.Media.FontFamily("Segoe UI");FontSize=14;UseLayoutRounding=true;
// Four rows: the header with the destination card, the source picker, the save list which takes
// all spare height, and the footer with status and buttons.
var shell=new Grid{Margin=new Thickness(22)};Content=shell;foreach(var r in new[]{GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto})shell.RowDefinitions.Add(new RowDefinition{Height=r});
var head=new System.Windows.Controls.StackPanel();shell.Children.Add(head);var title=DistributionStyle.Text("Найти сохранения",26,"#EDF2F4");title.FontWeight=FontWeights.SemiBold;head.Children.Add(title);var sub=DistributionStyle.Text("Выбери сохранения из другого профиля или папки «Документы».",13,"#A6B5BF");sub.Margin=new Thickness(0,8,0,16);head.Children.Add(sub);
var destinationCard=new System.Windows.Controls.StackPanel();destinationCard.Children.Add(DistributionStyle.Text("КУДА СКОПИРУЕМ",11,"#A6B5BF"));destination=DistributionStyle.Text("Определяем текущее прохождение…",16,"#E7C890");destination.TextWrapping=TextWrapping.NoWrap;destination.TextTrimming=TextTrimming.CharacterEllipsis;destination.Margin=new Thickness(0,6,0,0);destinationCard.Children.Add(destination);destinationPath=DistributionStyle.Text("",11,"#91A4B1");destinationPath.Margin=new Thickness(0,6,0,0);destinationPath.TextWrapping=TextWrapping.NoWrap;destinationPath.TextTrimming=TextTrimming.CharacterEllipsis;destinationCard.Children.Add(destinationPath);
var destinationPlate=DistributionStyle.Card(destinationCard);destinationPlate.Padding=new Thickness(15,12,15,12);head.Children.Add(destinationPlate);
// Replaces the whole ComboBox template. The toggle button is bound two-way to IsDropDownOpen. The
// popup keeps the name PART_Popup, which ComboBox looks up in its template. The drop-down scrolls
// after 240 pixels.
var top=new System.Windows.Controls.StackPanel{Margin=new Thickness(0,15,0,12)};Grid.SetRow(top,1);shell.Children.Add(top);top.Children.Add(DistributionStyle.Text("ОТКУДА",11,"#A6B5BF"));sources=new ComboBox{Height=38,Margin=new Thickness(0,6,0,0),Foreground=Foreground,FontSize=13,HorizontalContentAlignment=HorizontalAlignment.Stretch};sources.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'><Grid><ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}' ClickMode='Press'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='#182128' BorderBrush='#42515D' BorderThickness='1' CornerRadius='7'><TextBlock Text='⌄' Foreground='#A6B5BF' FontSize='18' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,14,3'/></Border></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter IsHitTestVisible='False' Margin='12,0,36,0' VerticalAlignment='Center' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/><Popup x:Name='PART_Popup' Placement='Bottom' AllowsTransparency='True' Focusable='False' IsOpen='{TemplateBinding IsDropDownOpen}'><Border MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' Margin='0,3,0,0' BorderBrush='#42515D' BorderThickness='1' Background='#182128' CornerRadius='6'><ScrollViewer MaxHeight='240' CanContentScroll='True'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
sources.ItemContainerStyle=(Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBoxItem'><Setter Property='Foreground' Value='#EDF2F4'/><Setter Property='Padding' Value='12,10'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'><Border Background='#182128' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter Property='Background' Value='#34424B'/><Setter Property='Foreground' Value='#E7C890'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
AutomationProperties.SetName(sources,"Профиль или папка с исходными сохранениями");top.Children.Add(sources);sourcePath=DistributionStyle.Text("",11,"#91A4B1");sourcePath.TextWrapping=TextWrapping.NoWrap;sourcePath.TextTrimming=TextTrimming.CharacterEllipsis;sourcePath.Margin=new Thickness(0,6,0,0);top.Children.Add(sourcePath);
saves=new ListBox{SelectionMode=SelectionMode.Multiple,Background=DistributionStyle.Ink("#131D24"),Foreground=Foreground,BorderBrush=DistributionStyle.Ink("#303B44"),BorderThickness=new Thickness(1),Padding=new Thickness(2),HorizontalContentAlignment=HorizontalAlignment.Stretch};
// Virtualizing with recycling keeps long save lists cheap. The ScrollBar-keyed resource is read
// from a scratch ScrollViewer passed to DistributionStyle.Scrollbars and added to both the list
// and the picker, so their scrollbars share that look.
saves.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBox'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='7'><ScrollViewer Focusable='False' Padding='{TemplateBinding Padding}' CanContentScroll='True' HorizontalScrollBarVisibility='Disabled' VerticalScrollBarVisibility='Auto'><ItemsPresenter/></ScrollViewer></Border></ControlTemplate>");ScrollViewer.SetHorizontalScrollBarVisibility(saves,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(saves,ScrollBarVisibility.Auto);VirtualizingPanel.SetIsVirtualizing(saves,true);VirtualizingPanel.SetVirtualizationMode(saves,VirtualizationMode.Recycling);var scrollBar=new ScrollViewer();DistributionStyle.Scrollbars(scrollBar);saves.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),scrollBar.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]);sources.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),scrollBar.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]);
// With SelectionMode.Multiple each click toggles one row. This row template draws the selected
// state as a tick in a small box with a darker background instead of the default highlight.
saves.ItemContainerStyle=(Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'><Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='Padding' Value='11,10'/><Setter Property='Foreground' Value='#EDF2F4'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'><Border x:Name='Row' Background='Transparent' Padding='{TemplateBinding Padding}'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='29'/><ColumnDefinition/></Grid.ColumnDefinitions><Border Width='17' Height='17' BorderThickness='1' BorderBrush='#8196A4' CornerRadius='3' HorizontalAlignment='Left' VerticalAlignment='Center'><TextBlock x:Name='Tick' Text='' Foreground='#E7C890' FontSize='13' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ContentPresenter Grid.Column='1'/></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Tick' Property='Text' Value='✓'/><Setter TargetName='Row' Property='Background' Value='#2B3942'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Row' Property='Background' Value='#24323A'/></Trigger><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter Property='Foreground' Value='#E7C890'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
// Each row binds the Name and Detail properties of its item, which ShowSource supplies as
// SaveImportChoice objects.
saves.ItemTemplate=(DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel><TextBlock Text='{Binding Name}' FontSize='13' TextTrimming='CharacterEllipsis' ToolTip='{Binding Name}'/><TextBlock Text='{Binding Detail}' FontSize='11' Foreground='#A6B5BF' Margin='0,5,0,0'/></StackPanel></DataTemplate>");
var collection=new Grid{};Grid.SetRow(collection,2);shell.Children.Add(collection);collection.Children.Add(saves);
// emptyState sits in the same grid cell on top of the list and ignores hit testing, so clicks
// reach the list. RefreshControls shows it only while the list has no items.
emptyState=DistributionStyle.Text("Здесь появятся найденные сохранения.",13,"#A6B5BF");emptyState.Margin=new Thickness(22,8,22,8);emptyState.TextWrapping=TextWrapping.Wrap;emptyState.TextAlignment=TextAlignment.Center;emptyState.HorizontalAlignment=HorizontalAlignment.Center;emptyState.VerticalAlignment=VerticalAlignment.Center;emptyState.IsHitTestVisible=false;collection.Children.Add(emptyState);AutomationProperties.SetName(emptyState,"Состояние списка сохранений");AutomationProperties.SetName(saves,"Выбери сохранения для копирования");
var bottom=new System.Windows.Controls.StackPanel{Margin=new Thickness(0,12,0,0)};Grid.SetRow(bottom,3);shell.Children.Add(bottom);summary=DistributionStyle.Text("Ничего не выбрано",12,"#A6B5BF");bottom.Children.Add(summary);var hint=DistributionStyle.Text("Оригиналы останутся на месте. Файл SKSE копируется вместе с сохранением, если он есть. Старому герою могут понадобиться его прежние моды — они сами не включатся.",12,"#A6B5BF");hint.Margin=new Thickness(0,8,0,0);bottom.Children.Add(hint);status=DistributionStyle.Text("",12,"#E7C890");status.Margin=new Thickness(0,9,0,0);status.MaxHeight=70;AutomationProperties.SetName(status,"Результат поиска или копирования");bottom.Children.Add(status);progress=DistributionStyle.Meter(3);progress.IsIndeterminate=true;progress.Margin=new Thickness(0,9,0,0);progress.Visibility=Visibility.Collapsed;bottom.Children.Add(progress);
var buttons=new Grid{Margin=new Thickness(0,14,0,0)};buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});buttons.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});bottom.Children.Add(buttons);refresh=DistributionStyle.Button("Повторить поиск",false);refresh.HorizontalAlignment=HorizontalAlignment.Left;refresh.Padding=new Thickness(13,0,13,0);buttons.Children.Add(refresh);close=DistributionStyle.Button("Закрыть",false);close.Margin=new Thickness(10,0,10,0);close.Padding=new Thickness(13,0,13,0);Grid.SetColumn(close,1);buttons.Children.Add(close);copy=DistributionStyle.Button("Скопировать",true);copy.Padding=new Thickness(17,0,17,0);Grid.SetColumn(copy,2);buttons.Children.Add(copy);AutomationProperties.SetName(copy,"Скопировать выбранные сохранения в текущее прохождение");
// The Copy and Retry handlers await the tasks but ignore their bool results; the busy checks
// inside the tasks block overlapping runs.
sources.SelectionChanged+=(s,e)=>ShowSource();saves.SelectionChanged+=(s,e)=>RefreshSelection();refresh.Click+=async(s,e)=>await ScanAsync();copy.Click+=async(s,e)=>await ImportAsync();close.Click+=(s,e)=>Close();
// Closing is refused while work is running. During a copy the user only gets a message and must
// close again later. During a scan the request is remembered in closeAfterScan, and ScanAsync's
// finally block closes the window when the scan ends.
Closing+=(sender,args)=>{if(!busy)return;args.Cancel=true;if(copying)status.Text="Завершаем копирование. После этого окно можно закрыть.";else{closeAfterScan=true;status.Text="Завершаем поиск и закрываем окно…";}};
// The first scan starts once the window is loaded. The RefreshControls call before that leaves the
// picker, list and copy button disabled because scan is still null.
Loaded+=async(s,e)=>await ScanAsync();RefreshControls();}
/// <summary>
/// Close stays enabled even while busy; the Closing handler deals with that case. Copy needs three
/// things at once: no running work, a scan result, and at least one ticked save.
/// </summary>
void RefreshControls(){refresh.IsEnabled=!busy;close.IsEnabled=true;sources.IsEnabled=!busy&&scan!=null&&sources.Items.Count>0;saves.IsEnabled=!busy&&scan!=null;copy.IsEnabled=!busy&&scan!=null&&saves.SelectedItems.Count>0;progress.Visibility=busy?Visibility.Visible:Visibility.Collapsed;emptyState.Visibility=saves.Items.Count==0?Visibility.Visible:Visibility.Collapsed;}
/// <summary>
/// Two ticked saves, for example, give the summary "Выбрано сохранений: 2" and the button text
/// "Скопировать · 2".
/// </summary>
void RefreshSelection(){int count=saves.SelectedItems.Count;summary.Text=count==0?"Ничего не выбрано":"Выбрано сохранений: "+count;copy.Content=count==0?"Скопировать":"Скопировать · "+count;RefreshControls();}
/// <summary>
/// Each pick builds new SaveImportChoice wrappers for the source's entries and replaces the list's
/// items, so ticks from the previously shown source don't carry over. No selected source gives an
/// empty list and a blank path.
/// </summary>
void ShowSource(){var source=sources.SelectedItem as SaveImportSource;saves.ItemsSource=source==null?new SaveImportChoice[0]:source.Saves.Select(entry=>new SaveImportChoice{Entry=entry}).ToArray();sourcePath.Text=source==null?"":source.Directory;sourcePath.ToolTip=sourcePath.Text;RefreshSelection();}
/// <summary>
/// Shows the exception message only if it is non-empty, shorter than 350 characters, has no line
/// break and starts with a character between Cyrillic 'А' and 'я'. Anything else gets the fallback
/// text. For example, a message starting with Latin "Access" falls back.
/// </summary>
static string Failure(Exception error,string fallback){var text=error.Message??"";if(text.Length==0||text.Length>=350||text[0]<'А'||text[0]>'я'||text.IndexOf('\n')>=0)return fallback;return text;}
/// <summary>
/// A call made while busy returns false at once. Otherwise every field that shows earlier results
/// is cleared before the work starts, so a failed rescan leaves nothing stale on screen. The
/// finally block always clears busy and honours a close requested during the scan.
/// </summary>
internal async Task<bool> ScanAsync(){if(busy)return false;busy=true;copying=false;scan=null;sources.ItemsSource=null;saves.ItemsSource=new SaveImportChoice[0];sourcePath.Text="";sourcePath.ToolTip=null;destination.Text="Определяем текущее прохождение…";destination.ToolTip=null;destinationPath.Text="";destinationPath.ToolTip=null;emptyState.Text="Ищем сохранения…";status.Text="Ищем сохранения в профилях MO2 и папке «Документы»…";RefreshControls();
try{
// services.Scan runs on the thread pool. The await continues on the window's dispatcher, so the
// control updates after it run on the UI thread.
var value=await Task.Run(()=>services.Scan(root));
// The destination shown is root/MO2/profiles/<TargetProfile>/saves, built from the install root
// and the profile the scan reports.
scan=value;destination.Text=value.TargetLabel;destination.ToolTip=value.TargetLabel;destinationPath.Text=System.IO.Path.Combine(root,"MO2","profiles",value.TargetProfile,"saves");destinationPath.ToolTip=destinationPath.Text;
// A null Sources list is treated as empty. Selecting index 0 raises SelectionChanged, which runs
// ShowSource and fills the list. The total adds up the Saves lengths across all sources; for
// example, sources with 3 and 4 saves give 7.
sources.ItemsSource=value.Sources??new SaveImportSource[0];sources.SelectedIndex=sources.Items.Count>0?0:-1;int total=(value.Sources??new SaveImportSource[0]).Sum(source=>source.Saves.Length);emptyState.Text="В других профилях и папке «Документы» сохранения не найдены.";
// Warnings don't stop the scan; they only add a note to the status message. Failures in the catch
// below reset the view to the empty state and ask for a retry.
status.Text=total==0?"В других профилях и папке «Документы» сохранения не найдены.":"Найдено сохранений: "+total+". Отметь нужные файлы в списке.";if(value.Warnings!=null&&value.Warnings.Length>0)status.Text+=" Некоторые папки или файлы не удалось проверить.";return true;
}catch(Exception error){scan=null;sources.ItemsSource=null;saves.ItemsSource=new SaveImportChoice[0];destination.Text="Поиск не завершён";destination.ToolTip=null;destinationPath.Text="";destinationPath.ToolTip=null;sourcePath.Text="";sourcePath.ToolTip=null;emptyState.Text="Не удалось получить список сохранений.\nПосле устранения ошибки нажми «Повторить поиск».";status.Text=Failure(error,"Не удалось найти сохранения. Проверь доступ к папкам и повтори поиск.");return false;}finally{busy=false;RefreshControls();if(closeAfterScan){closeAfterScan=false;Close();}}}
/// <summary>
/// The ticked entries and the current scan are read on the UI thread before the worker starts. The
/// background copy therefore sees a fixed selection even though scan may be cleared later. A call
/// with nothing ticked, no scan result, or work already running returns false without doing
/// anything.
/// </summary>
internal async Task<bool> ImportAsync(){if(busy||scan==null)return false;var selected=saves.SelectedItems.Cast<SaveImportChoice>().Select(item=>item.Entry).ToArray();if(selected.Length==0)return false;var captured=scan;busy=copying=true;status.Text="Копируем и проверяем выбранные сохранения…";RefreshControls();
try{
// Copying 3 with 1 skipped and 0 renamed gives "Готово. Скопировано: 3. Уже были в этом профиле:
// 1."; zero counts for skipped and renamed are left out. After a failure scan is set to null,
// which disables the list and the copy button until a new scan succeeds.
var result=await Task.Run(()=>services.Import(root,captured,selected));Imported=Imported||result.Copied>0;saves.SelectedItems.Clear();status.Text="Готово. Скопировано: "+result.Copied+"."+(result.Skipped>0?" Уже были в этом профиле: "+result.Skipped+".":"")+(result.Renamed>0?" Для файлов с совпавшими именами сохранены отдельные копии: "+result.Renamed+".":"");return true;}catch(Exception error){status.Text=Failure(error,"Копирование не завершено. Закрой игру и MO2, повтори поиск и попробуй ещё раз.")+" Оригиналы сохранений остаются на месте.";scan=null;return false;}finally{busy=copying=false;RefreshControls();}}
}
