/*
 * Builds and refreshes the launcher's character, controls and gameplay pages in code, and keeps
 * the user's edits until they are saved or discarded. Key changes are held in pendingControls and
 * mod option changes in pendingPreferences, each keyed by id, while the saved values stay in
 * controlSettings and bridgePreferences. Row builders create the cards, and RenderControlRows
 * records a warning block for each row in controlRowWarnings. UpdateControlWarnings later fills
 * those blocks from ControlWarningMessages. ApplyExtras writes both dictionaries in one
 * FileTransaction.Commit, and DiscardExtras clears them; both then reload the pages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using Forms = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using DataObject = System.Windows.DataObject;
using TextBox = System.Windows.Controls.TextBox;
using Label = System.Windows.Controls.Label;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ProgressBar = System.Windows.Controls.ProgressBar;
using UserControl = System.Windows.Controls.UserControl;
using BinaryReader = System.IO.BinaryReader;
using BinaryWriter = System.IO.BinaryWriter;
using IDictionary = System.Collections.IDictionary;
using WelbeLio;

internal sealed partial class Launcher
{
    /// <summary>
    /// Index 1 shows the text for equipping the real items. Any other index, including -1 when
    /// nothing is selected, shows the appearance-only text.
    /// </summary>
    private void RefreshOutfitModeHelp()
    {
        C<TextBlock>("OutfitModeHelp").Text=C<ComboBox>("OutfitMode").SelectedIndex==1
            ?"Надевает выбранные вещи, если они есть у героя. Защита и зачарования меняются; внешний наряд отключается."
            :"Меняет только вид одежды. Защита и зачарования — от надетых в игре вещей. Для возврата используй кнопку выше.";
    }

    /// <summary>
    /// Only text blocks change here. With no playerData yet the method returns and leaves the
    /// previous texts in place.
    /// </summary>
    private void RefreshCharacterState()
    {
        if(playerData==null)return;
        // When the bridge is off, the request status is replaced by a fixed explanation instead of
        // asking playerData.
        C<TextBlock>("CharacterStatus").Text=playerData.Connected?playerData.RequestStatus(SelectedCharacter):"Мод связи с лаунчером выключен в этом прохождении.";
        C<TextBlock>("OutfitState").Text=playerData.OutfitStatus(SelectedCharacter);
        RefreshOutfitModeHelp();
        // The help text asks the user to load a hero first when none is selected; otherwise it
        // explains where the data comes from.
        C<TextBlock>("CharacterHelp").Text=SelectedCharacter==null
            ?"Загрузи героя через лаунчер, подожди 20 секунд и сохрани игру. После выхода нажми «Обновить сведения»."
            :"Сведения из последнего запуска. Образ применяется только к этому герою; после применения сохрани игру.";
        var selectedLook=C<ListBox>("LookLibrary").SelectedItem as LookRecipe;
        // A selected look with a non-empty description replaces that help. Its problem text is
        // shown first when it is not null, otherwise its description.
        if(selectedLook!=null&&!String.IsNullOrEmpty(selectedLook.description))C<TextBlock>("CharacterHelp").Text=selectedLook.problem??selectedLook.description;
    }

    private void RefreshExtras()
    {
        // The work is skipped while the extras are not built, the page is not shown, or the window
        // is minimized, so hidden controls are not queried.
        if(!extrasReady||!ExtrasPage||window.WindowState==WindowState.Minimized)return;
        // Here idle includes playerData!=null, so later expressions that start with idle&& can
        // read playerData.Connected without a null check.
        var idle=ready&&!busy&&playerData!=null;
        if(currentPage=="Character"){
            foreach(var id in new[]{"SaveLook","CaptureLook"})C<Button>(id).IsEnabled=idle;
            RefreshArmorChoice();
            // This assignment runs after the loop above, so CaptureLook ends up also requiring a
            // selected character.
            C<Button>("CaptureLook").IsEnabled=idle&&SelectedCharacter!=null;
            RefreshDraftActions();
            C<Button>("UndoLook").IsEnabled=idle&&playerData.Connected&&playerData.CanUndo(SelectedCharacter);
            C<Button>("ClearOutfit").IsEnabled=idle&&playerData.Connected&&SelectedCharacter!=null;
            C<Button>("CancelLook").IsEnabled=idle&&SelectedCharacter!=null;
        }
        C<Button>("SaveControls").IsEnabled=idle&&HasExtraChanges;
        C<Button>("SaveGameplay").IsEnabled=idle&&playerData.Connected&&HasExtraChanges;
        // The discard buttons do not depend on idle, so they stay usable whenever there are
        // unsaved changes, even while busy.
        C<Button>("DiscardControls").IsEnabled=HasExtraChanges;
        C<Button>("DiscardGameplay").IsEnabled=HasExtraChanges;
    }

    /// <summary>
    /// Lays out one card: title and help wrap in the stretching left column, and the choice sits in
    /// a fixed 260-pixel right column. When group is given, its caption goes inside the card above
    /// the row. The 12-pixel top gap is used only when host already has children, so the first
    /// group is not pushed down. The row title also becomes the automation name of the choice.
    /// </summary>
    private void AddChoiceRow(StackPanel host,string title,string help,ComboBox choice,string group=null)
    {
        var grid=new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(260)});
        var text=new StackPanel{Margin=new Thickness(0,0,24,0),VerticalAlignment=VerticalAlignment.Center};
        text.Children.Add(new TextBlock{Text=title,FontSize=14,Foreground=Brush("#F0EBE1"),TextWrapping=TextWrapping.Wrap});
        text.Children.Add(new TextBlock{Text=help,FontSize=12,LineHeight=18,Foreground=Brush("#AEBABD"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
        grid.Children.Add(text);
        Grid.SetColumn(choice,1);
        choice.VerticalAlignment=VerticalAlignment.Center;
        grid.Children.Add(choice);
        var body=new StackPanel();
        if(group!=null)body.Children.Add(new TextBlock{Text=group,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=Brush("#D9BC88"),Margin=new Thickness(0,0,0,16)});
        body.Children.Add(grid);
        host.Children.Add(new Border{Child=body,Padding=new Thickness(20,17,20,17),Background=Brush("#171F23"),BorderBrush=Brush("#344044"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Margin=new Thickness(0,group!=null&&host.Children.Count>0?12:0,0,10)});
        AutomationProperties.SetName(choice,title);
    }
    
    /// <summary>
    /// Returns the inner panel that callers fill with rows. The expanded state is kept in
    /// controlGroupsExpanded by group name, so it survives a re-render. A name seen for the first
    /// time opens expanded, except the wheel and quick-loot groups, which start collapsed.
    /// </summary>
    private StackPanel AddControlGroup(StackPanel host,string name,int count)
    {
        var content=new StackPanel();
        var header=new Grid();header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        header.Children.Add(new TextBlock{Text=name,FontSize=16,FontWeight=FontWeights.SemiBold,Foreground=Brush("#F0EBE1")});
        var summary=new TextBlock{Text="Настроек: "+count,FontSize=11,Foreground=Brush("#AEBABD"),Margin=new Thickness(18,3,0,0)};
        Grid.SetColumn(summary,1);header.Children.Add(summary);
        var group=new Expander{Header=header,Content=content,Foreground=Brush("#D9BC88"),IsExpanded=controlGroupsExpanded.ContainsKey(name)?controlGroupsExpanded[name]:(name!="Колесо"&&name!="Быстрый обыск"),Margin=new Thickness(0,0,0,12)};
        group.Expanded+=delegate{controlGroupsExpanded[name]=true;};group.Collapsed+=delegate{controlGroupsExpanded[name]=false;};
        host.Children.Add(group);
        return content;
    }
    
    /// <summary>
    /// Registers a hidden warning block under id in controlRowWarnings for UpdateControlWarnings to
    /// fill. An unavailable row gets a dimmer title. The tooltip is allowed to show on disabled
    /// choices, so the reason a row is unavailable can still be read.
    /// </summary>
    private void AddHotkeyRow(StackPanel host,string id,string title,string help,FrameworkElement choice,bool available)
    {
        var grid=new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(224)});
        var text=new StackPanel{Margin=new Thickness(0,0,20,0),VerticalAlignment=VerticalAlignment.Center};
        text.Children.Add(new TextBlock{Text=title,FontSize=14,Foreground=Brush(available?"#F0EBE1":"#AEBABD"),TextWrapping=TextWrapping.Wrap});
        text.Children.Add(new TextBlock{Text=help,FontSize=12,LineHeight=18,Foreground=Brush("#AEBABD"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
        var warning=new TextBlock{FontSize=11,LineHeight=17,Foreground=Brush("#D9BC88"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,7,0,0),Visibility=Visibility.Collapsed};
        text.Children.Add(warning);controlRowWarnings[id]=warning;
        grid.Children.Add(text);
        choice.VerticalAlignment=VerticalAlignment.Center;
        Grid.SetColumn(choice,1);grid.Children.Add(choice);
        host.Children.Add(new Border{Child=grid,Padding=new Thickness(18,15,18,15),Background=Brush("#171F23"),BorderBrush=Brush("#344044"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Margin=new Thickness(0,0,0,9)});
        AutomationProperties.SetName(choice,title);ToolTipService.SetShowOnDisabled(choice,true);
    }
    
    private void RenderControlRows()
    {
        if(controlSettings==null)return;
        // The warning map is cleared with the panel so the old, detached rows receive no more
        // updates.
        var host=C<StackPanel>("ControlRows");host.Children.Clear();controlRowWarnings.Clear();
        // Sections are ordered hotkeys first, actions second, then the rest. OrderBy is stable, so
        // the remaining groups keep the order of their first binding.
        foreach(var section in ControlSettings.Bindings.GroupBy(b=>b.group).OrderBy(g=>g.Key=="Горячие клавиши"?0:g.Key=="Действия"?1:2)){
            var panel=AddControlGroup(host,section.Key,section.Count());
            foreach(var binding in section){
                var original=controlSettings.Read(binding);var available=controlSettings.Available(binding);
                // The label shows the pending key when one exists, otherwise the key read from the
                // settings.
                int originalCurrent=pendingControls.ContainsKey(binding.id)?pendingControls[binding.id]:original;
                var button=new Button{Content=available?controlSettings.KeyLabel(binding,originalCurrent):"Недоступно",Style=(Style)window.FindResource("Button"),Padding=new Thickness(13,12,13,12),MinHeight=44,IsEnabled=available,Tag=binding.id,ToolTip=available?"Нажми, чтобы назначить клавишу":controlSettings.UnavailableReason(binding)};
                button.Click+=delegate{
                    // The current key is read again on click because pending edits can change
                    // after the row was built.
                    int current=pendingControls.ContainsKey(binding.id)?pendingControls[binding.id]:original;
                    // TryCapture gets two callbacks. The first returns null for a supported code
                    // or a message rejecting it. The second previews warnings on a copy of
                    // pendingControls with the new code, keeping only the lines that mention this
                    // binding. A false result leaves everything unchanged.
                    int value;if(!HotkeyCapture.TryCapture(window,current,binding.title,code=>
                        ControlSettings.Supports(binding,code)?null:
                        "Этот мод не поддерживает выбранную кнопку. Выбери клавишу клавиатуры или другое доступное назначение.",
                        code=>{
                            var candidate=new Dictionary<string,int>(pendingControls);
                            candidate[binding.id]=code;
                            return ControlWarningMessages(candidate,null)
                                .Where(w=>w.IndexOf(binding.title,StringComparison.Ordinal)>=0).ToArray();
                        },out value))return;
                    // Picking the saved key again removes the pending entry, so a round trip back
                    // to the original counts as no change.
                    if(value==original)pendingControls.Remove(binding.id);else pendingControls[binding.id]=value;
                    button.Content=controlSettings.KeyLabel(binding,value);UpdateControlWarnings();RefreshRunState();
                };
                AddHotkeyRow(panel,binding.id,binding.title,available?controlSettings.BindingHelp(binding):controlSettings.UnavailableReason(binding),button,available);
            }
        }
        {
            var panel=AddControlGroup(host,"Быстрый обыск",3);
            foreach(var item in new[]{new[]{"ql-take","Взять предмет"},new[]{"ql-all","Взять всё"},new[]{"ql-transfer","Открыть контейнер"}}){
                // Int32.MinValue from CurrentPreference means no key is set and the game keeps its
                // own choice. These rows are usable only with the bridge connected and
                // QuickLootIE.esp in the plugin list.
                var id=item[0];var title=item[1];var current=CurrentPreference(id);var available=playerData.Connected&&playerData.Plugins.Contains("QuickLootIE.esp");
                var panelButtons=new StackPanel();
                var capture=new Button{Content=current==Int32.MinValue?"Назначить клавишу":ControlSettings.KeyName(current),Style=(Style)window.FindResource("Button"),MinHeight=42,IsEnabled=available,Tag=id};
                var game=new Button{Content="Оставить выбор в игре",Style=(Style)window.FindResource("Nav"),FontSize=11,Margin=new Thickness(0,5,0,0),Padding=new Thickness(8,7,8,7),IsEnabled=available};
                panelButtons.Children.Add(capture);panelButtons.Children.Add(game);
                capture.Click+=delegate{
                    int saved=CurrentPreference(id);
                    // An unset preference is passed as -1. No validator is given, and the preview
                    // overrides only this id in the preferences passed to ControlWarningMessages.
                    int value;if(!HotkeyCapture.TryCapture(window,saved==Int32.MinValue?-1:saved,title,null,code=>{
                        var candidate=new Dictionary<string,int>();
                        candidate[id]=code;
                        return ControlWarningMessages(pendingControls,candidate)
                            .Where(w=>w.IndexOf(title,StringComparison.Ordinal)>=0).ToArray();
                    },out value))return;
                    SetPreference(id,value);capture.Content=ControlSettings.KeyName(value);
                    UpdateControlWarnings();RefreshRunState();
                };
                // Storing Int32.MinValue either removes the pending entry, when nothing was saved
                // before, or records a pending removal of the saved key.
                game.Click+=delegate{SetPreference(id,Int32.MinValue);capture.Content="Назначить клавишу";UpdateControlWarnings();RefreshRunState();};
                AddHotkeyRow(panel,id,title,available?"QuickLoot · только в окне добычи. Модификатор сохраняется. «Оставить выбор в игре» не меняет клавишу игрового меню.":"QuickLoot или связь с лаунчером выключены в этом прохождении.",panelButtons,available);
            }
        }
        host.Children.Add(new TextBlock{Text="Остальные назначения, включая OStim и обычное управление Skyrim, меняются в игре.",FontSize=12,LineHeight=18,Foreground=Brush("#AEBABD"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,16)});
        // Runs after the rebuild so the newly registered warning blocks are filled at once.
        UpdateControlWarnings();
    }

    /// <summary>
    /// A pending value comes first, then the saved bridge value, and Int32.MinValue when neither
    /// exists.
    /// </summary>
    private int CurrentPreference(string id){return pendingPreferences.ContainsKey(id)?pendingPreferences[id]:(bridgePreferences.values.ContainsKey(id)?bridgePreferences.values[id]:Int32.MinValue);}
    private void SetPreference(string id,int value)
    {
        int original=bridgePreferences.values.ContainsKey(id)?bridgePreferences.values[id]:Int32.MinValue;
        // Same round-trip rule as for controls: a value equal to the saved one, including MinValue
        // when nothing is saved, clears the pending entry.
        if(value==original)pendingPreferences.Remove(id);else pendingPreferences[id]=value;
        C<TextBlock>("GameplayStatus").Text=HasExtraChanges?"Есть несохранённые изменения в управлении или настройках модов.":"Выбор сохранён. Применение выполняется после загрузки героя.";
    }
    
    private void RenderGameplayRows()
    {
        if(playerData==null)return;
        var host=C<StackPanel>("GameplayRows");host.Children.Clear();string groupName=null;
        // Options whose id starts with "vl-" come first. The stable sort keeps the rest in source
        // order, so each of the two group captions is met in one run.
        foreach(var option in PlayerData.Choices.OrderBy(o=>o.id.StartsWith("vl-")?0:1)){
            // A choice can be edited only when the bridge is connected and the option's mod is in
            // the plugin list.
            var combo=new ComboBox{IsEnabled=playerData.Connected&&playerData.Plugins.Contains(option.mod),Tag=option.id};
            combo.Items.Add("В игре · не задавать");foreach(string label in option.labels)combo.Items.Add(label);
            // Item 0 is the "leave it to the game" entry, so option values are shifted by one.
            // Example: values {5,10} with a current value of 10 give IndexOf 1 and SelectedIndex
            // 2. An unset or unknown value gives IndexOf -1, which selects item 0. The handler is
            // attached afterwards, so this initial selection records nothing.
            combo.SelectedIndex=Array.IndexOf(option.values,CurrentPreference(option.id))+1;
            // Index 0, or -1, maps back to Int32.MinValue; any other index reads values[index-1].
            combo.SelectionChanged+=delegate{SetPreference(option.id,combo.SelectedIndex<=0?Int32.MinValue:option.values[combo.SelectedIndex-1]);RefreshRunState();};
            string next=option.id.StartsWith("vl-")?"Добивания · VioLens":"Быстрый обыск · QuickLoot";
            // A caption is passed only when the group differs from the previous row's, so each
            // group is labelled once.
            AddChoiceRow(host,option.title,option.help,combo,groupName==next?null:next);
            groupName=next;
        }
        C<TextBlock>("GameplayStatus").Text=playerData.PreferencesStatus();
    }

    /// <summary>
    /// Collects human-readable warnings for a set of key bindings. The preferences argument
    /// overrides single QuickLoot ids for previews, and every other id falls back to
    /// CurrentPreference. QuickLoot checks run only with the bridge connected and the plugin
    /// loaded.
    /// </summary>
    private string[] ControlWarningMessages(Dictionary<string,int> controls,Dictionary<string,int> preferences)
    {
        var warnings=new List<string>(controlSettings.Conflicts(controls));
        if(playerData!=null&&playerData.Connected&&playerData.Plugins.Contains("QuickLootIE.esp")){
            var actions=new Dictionary<int,List<string>>();
            foreach(var item in new[]{new[]{"ql-take","Взять предмет"},new[]{"ql-all","Взять всё"},new[]{"ql-transfer","Открыть контейнер"}}){
                int value=preferences!=null&&preferences.ContainsKey(item[0])?preferences[item[0]]:CurrentPreference(item[0]);
                // Negative values, such as the MinValue sentinel, mean no key and are skipped.
                if(value<0)continue;
                if(!actions.ContainsKey(value))actions[value]=new List<string>();
                actions[value].Add(item[1]);
                string standard=ControlSettings.StandardAction(value);
                // A clash with a standard Skyrim action is reported only for values being changed,
                // either pending or previewed, so keys that were already saved do not warn again.
                if(standard!=null&&(pendingPreferences.ContainsKey(item[0])||(preferences!=null&&preferences.ContainsKey(item[0]))))
                    warnings.Add(item[1]+": в стандартном управлении Skyrim эта клавиша используется для «"+standard+"». QuickLoot работает только в окне добычи.");
            }
            foreach(var pair in actions){
                // For each QuickLoot key this finds the available bindings whose effective key is
                // the same. A binding's effective key comes from controls when present, otherwise
                // from the settings. A warning is added when two QuickLoot actions share a key or
                // any binding uses it.
                var duplicates=ControlSettings.Bindings.Where(controlSettings.Available)
                    .Where(b=>(controls.ContainsKey(b.id)?controls[b.id]:controlSettings.Read(b))==pair.Key)
                    .Select(b=>b.title).ToArray();
                if(pair.Value.Count>1||duplicates.Length>0)
                    warnings.Add(ControlSettings.KeyName(pair.Key)+": "+String.Join(" / ",pair.Value.Concat(duplicates).ToArray())+". Действия QuickLoot работают только в окне добычи.");
            }
        }
        // Distinct drops identical lines, which can come from the conflict list and the QuickLoot
        // checks together.
        return warnings.Distinct().ToArray();
    }
    
    private void UpdateControlWarnings()
    {
        if(controlSettings==null)return;
        var warnings=ControlWarningMessages(pendingControls,null);
        C<TextBlock>("ControlWarnings").Text=warnings.Length==0?"Совпадений среди проверяемых назначений нет. Все клавиши других модов проверить нельзя.":String.Join("\n",warnings)+"\nМожно сохранить: предупреждения не блокируют выбор.";
        foreach(var pair in controlRowWarnings){
            var binding=ControlSettings.Bindings.FirstOrDefault(b=>b.id==pair.Key);
            // QuickLoot ids are not in Bindings, so their titles are mapped here by hand to match
            // the titles used in the messages.
            string title=binding==null?(pair.Key=="ql-take"?"Взять предмет":pair.Key=="ql-all"?"Взять всё":"Открыть контейнер"):binding.title;
            // A row shows every warning whose text contains its title, so matching is by ordinal
            // substring. An empty result collapses the block again.
            string message=String.Join("\n",warnings.Where(w=>w.IndexOf(title,StringComparison.Ordinal)>=0).ToArray());
            pair.Value.Text=message;pair.Value.Visibility=message.Length==0?Visibility.Collapsed:Visibility.Visible;
        }
    }

    private void ApplyExtras()
    {
        // EnsureIdle is checked before planning and again inside the commit callback, just before
        // the files are written.
        SettingsStore.EnsureIdle();
        if(playerData==null)return;
        // Plan turns pending key changes into file changes, and preference edits are appended to
        // the same list so one commit covers both.
        var changes=controlSettings.Plan(pendingControls);
        controlSettings.Validate();
        if(pendingPreferences.Count>0){
            // The JSON round trip makes a separate copy, so bridgePreferences itself is not
            // changed if validation throws.
            var preferences=FileTransaction.Json.Deserialize<BridgePreferences>(FileTransaction.Json.Serialize(bridgePreferences));
            // A pending MinValue deletes the key, so the game's own choice applies again; any
            // other value overwrites it.
            foreach(var pair in pendingPreferences){if(pair.Value==Int32.MinValue)preferences.values.Remove(pair.Key);else preferences.values[pair.Key]=pair.Value;}
            playerData.ValidatePreferences(preferences);
            // Each save gets a new revision: a GUID in "N" format, 32 hex digits with no dashes.
            preferences.revision=Guid.NewGuid().ToString("N");
            changes.Add(new FileChange(playerData.Base+"preferences.json",preferenceBytes,FileTransaction.Bytes(FileTransaction.Json.Serialize(preferences))));
        }
        FileTransaction.Commit(store.Root,changes,"controls",()=>{SettingsStore.EnsureIdle();controlSettings.Validate();},null);
        // Pending edits are cleared only after Commit returns, so a failed commit that throws
        // leaves the user's edits in place.
        pendingControls.Clear();pendingPreferences.Clear();ReloadExtras();ReloadMods();
        Notice("Настройки сохранены с резервной копией. Запусти игру и загрузи героя.");
        RefreshRunState();
    }
    private void DiscardExtras()
    {
        // Dropping both dictionaries and reloading restores the displayed rows to the saved
        // values.
        pendingControls.Clear();pendingPreferences.Clear();ReloadExtras();RefreshRunState();
    }
    
    private void AddComfortPresets(StackPanel host)
    {
        var panel=new StackPanel();
        panel.Children.Add(new TextBlock{Text="БЫСТРАЯ НАСТРОЙКА",FontSize=10,Foreground=Brush("#D9BC88"),Margin=new Thickness(0,0,0,7)});
        panel.Children.Add(new TextBlock{Text="Готовые наборы удобства",FontSize=18,Foreground=Brush("#F0EBE1"),Margin=new Thickness(0,0,0,16)});
        var row=new WrapPanel();
        panel.Children.Add(row);
        // Each preset pairs a button label with a map of setting id to value. The caption below
        // says these values are only filled in and still have to be saved.
        AddComfortButton(row,"Спокойная камера",new Dictionary<string,int>{{"noise",0},{"precision-shake",0},{"precision-hitstop",0},{"dialogue",0},{"smoothing",1}});
        AddComfortButton(row,"Меньше подсказок",new Dictionary<string,int>{{"damage",0},{"compass-enemies",0},{"quest-list",0},{"hud-bosses",0}});
        AddComfortButton(row,"Пауза в меню",new Dictionary<string,int>{{"inventory",0},{"trade",0},{"favorites",0},{"pause-map",0},{"pause-journal",0}});
        panel.Children.Add(new TextBlock{Text="Набор подставляет несколько значений. Проверь их и нажми «Сохранить настройки».",FontSize=12,LineHeight=18,TextWrapping=TextWrapping.Wrap,Foreground=Brush("#AEBABD"),Margin=new Thickness(0,14,0,0)});
        host.Children.Add(new Border{Child=panel,Padding=new Thickness(21),Background=Brush("#202824"),BorderBrush=Brush("#434D43"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Margin=new Thickness(0,0,0,13)});
    }
}
