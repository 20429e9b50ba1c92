/*
 * Shows a WPF panel for choosing between two experience modes and passes the choice back to its
 * host. Load fills the two radio cards from a snapshot and shows the snapshot's status. When the
 * user checks a card, DraftChanged updates the feedback line. RefreshControls decides, from the
 * blocked flag and the snapshot, whether the cards and the apply button are enabled. Clicking
 * apply raises ApplyRequested with "base" or "alternative" and the loaded snapshot. The view
 * starts blocked, so the host must call Load and SetBlocked(false) before anything can be chosen.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

internal sealed class RfadExperienceView : Grid
{
    /// <summary>
    /// Raised with the chosen mode string and the snapshot loaded by the last Load call.
    /// </summary>
    public event Action<string,RfadExperienceSnapshot> ApplyRequested;
    private readonly RadioButton baseMode, alternative;
    private readonly Button apply;
    private readonly TextBlock feedback;
    private RfadExperienceSnapshot snapshot;
    /// <summary>
    /// blocked is set only through SetBlocked and Invalidate. loading is true only while Load sets
    /// the radios, so their Checked events do not replace the snapshot's status text.
    /// </summary>
    private bool blocked,loading;
    public bool HasSnapshot{get{return snapshot!=null;}}
    public RfadExperienceView()
    {
        RowDefinitions.Add(new RowDefinition());
        RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        StackPanel body=new StackPanel{Margin=new Thickness(0,16,10,4),MaxWidth=850,HorizontalAlignment=HorizontalAlignment.Left};
        ScrollViewer scroll=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        DistributionStyle.Scrollbars(scroll);
        Children.Add(scroll);
        TextBlock intro=CollectionUi.Text("Выбери, как растёт уровень героя. Распределение опыта в навыки сохраняется в обоих режимах.",13,"#A6B5BF");
        intro.LineHeight=21;intro.Margin=new Thickness(0,4,0,8);body.Children.Add(intro);
        baseMode=Choice(body,"Базовый опыт RFAD","Уровень героя растёт, когда ты повышаешь навыки за накопленный опыт.");
        alternative=Choice(body,"Альтернативный опыт","Уровень героя растёт от полученного опыта независимо от повышения навыков. Используется штатный мод Exp из RFAD.");
        // The default is checked before the Checked handlers are attached, so it triggers no
        // DraftChanged.
        baseMode.IsChecked=true;
        baseMode.Checked+=delegate{DraftChanged();};
        alternative.Checked+=delegate{DraftChanged();};
        TextBlock support=CollectionUi.Text("Применится при следующем запуске. Прогресс не пересчитывается. Для текущего героя сохрани отдельную копию: перенос между режимами не проверен.",13,"#A6B5BF");
        support.LineHeight=19;support.Margin=new Thickness(0,4,0,0);body.Children.Add(support);
        apply=CollectionUi.Button("Применить","#AFCBD9",true);apply.Width=200;apply.Height=46;apply.HorizontalAlignment=HorizontalAlignment.Left;
        AutomationProperties.SetName(apply,"Применить режим опыта RFAD");
        // Rechecks every condition even though the button is normally disabled when they fail.
        apply.Click+=delegate{if(!blocked&&snapshot!=null&&apply.IsEnabled&&ApplyRequested!=null)ApplyRequested(Chosen,snapshot);};
        StackPanel footer=new StackPanel{Margin=new Thickness(0,16,10,0)};Grid.SetRow(footer,1);Children.Add(footer);
        footer.Children.Add(apply);
        feedback=CollectionUi.Text("Открой установленную RFAD, чтобы выбрать режим опыта.",13,"#A6B5BF");
        feedback.LineHeight=22;feedback.Margin=new Thickness(0,12,0,0);footer.Children.Add(feedback);
        // Disables both cards and the button until the host unblocks the view and loads a
        // snapshot.
        SetBlocked(true);
    }
    /// <summary>
    /// Builds a card-styled radio button with a title and a hint, and adds it to body. The shared
    /// group name lets only one card be checked at a time.
    /// </summary>
    private RadioButton Choice(Panel body,string title,string hint)
    {
        StackPanel text=new StackPanel();text.Children.Add(CollectionUi.Text(title,16,"#F5EEE3"));
        TextBlock subtitle=CollectionUi.Text(hint,13,"#A6B5BF");subtitle.LineHeight=21;subtitle.Margin=new Thickness(0,6,0,0);text.Children.Add(subtitle);
        RadioButton r=new RadioButton{Content=text,GroupName="RfadExperience",HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,0,0,8)};
        AutomationProperties.SetName(r,title);AutomationProperties.SetHelpText(r,hint);
        r.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>\r\n"
            +"<Border x:Name='Card' Background='#14222B' BorderBrush='#3B505C' BorderThickness='1' CornerRadius='6' Padding='16,8'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='32'/><ColumnDefinition/></Grid.ColumnDefinitions><Grid Width='18' Height='18' VerticalAlignment='Top' Margin='0,3,0,0' HorizontalAlignment='Left'><Ellipse Stroke='#7F98A6' StrokeThickness='1.5'/><Ellipse x:Name='Selected' Width='8' Height='8' Fill='#C3E2EF' Visibility='Collapsed'/></Grid><ContentPresenter Grid.Column='1'/></Grid></Border>\r\n"
            +"<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Selected' Property='Visibility' Value='Visible'/><Setter TargetName='Card' Property='Background' Value='#223843'/><Setter TargetName='Card' Property='BorderBrush' Value='#9FC6D9'/></Trigger>"
            +"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#B9D8E8'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#E7F5FC'/><Setter TargetName='Card' Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        body.Children.Add(r);return r;
    }
    /// <summary>
    /// Anything other than true, including false or null, counts as base.
    /// </summary>
    private string Chosen{get{return alternative.IsChecked==true?"alternative":"base";}}
    /// <summary>
    /// The null check guards against Checked events raised before feedback is created.
    /// </summary>
    private void DraftChanged(){if(loading||feedback==null)return;feedback.Text="Выбор подготовлен. Нажми «Применить».";RefreshControls();}
    public void Load(RfadExperienceSnapshot value)
    {
        if(value==null)throw new ArgumentNullException("value");
        // Any mode other than "alternative", including null, selects the base card.
        loading=true;snapshot=value;baseMode.IsChecked=value.Mode!="alternative";alternative.IsChecked=value.Mode=="alternative";
        feedback.Text=value.Status;
        loading=false;RefreshControls();
    }
    /// <summary>
    /// Drops the snapshot and blocks, so the controls stay disabled until Load runs again.
    /// </summary>
    public void Invalidate(){snapshot=null;feedback.Text="Открой «Опыт», чтобы прочитать настройки выбранной сборки.";SetBlocked(true);}
    public void SetBlocked(bool value){blocked=value;RefreshControls();}
    private void RefreshControls()
    {
        bool ready=!blocked&&snapshot!=null&&snapshot.Ready;
        baseMode.IsEnabled=ready;alternative.IsEnabled=ready;
        // The ready flag short-circuits first, so snapshot is never null here. Apply is enabled
        // when no choice is stored, a change is pending, a reconcile is needed, or the selection
        // differs from the stored mode. Example: Mode is "base" with HasChoice true and the other
        // flags false, so the button is disabled; checking the alternative card enables it.
        apply.IsEnabled=ready&&(!snapshot.HasChoice||snapshot.Pending||snapshot.NeedsReconcile||Chosen!=snapshot.Mode);
    }
    /// <summary>
    /// Replaces only the text and leaves the enabled state unchanged.
    /// </summary>
    public void Message(string text){feedback.Text=text;}
}
