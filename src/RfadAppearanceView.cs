/*
 * Builds a page with two radio cards in a scrolling area and an Apply button fixed below it. Load
 * takes a snapshot and shows its mode; ticking a card only changes a local draft. Apply raises
 * ApplyRequested with the chosen mode and the same snapshot object. The blocked flag and the
 * snapshot gate every control through RefreshControls, which runs after each state change. The
 * page starts blocked with no snapshot and needs SetBlocked(false) plus Load before anything can
 * be chosen.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;

internal sealed class RfadAppearanceView:Grid {
    /// <summary>
    /// Backing delegate for ApplyRequested.
    /// </summary>
    private Action<string,RfadAppearanceSnapshot> applied;
    private readonly RadioButton pelvarix,rfad;
    private readonly Button apply;
    private readonly TextBlock feedback;
    private RfadAppearanceSnapshot snapshot;
    /// <summary>
    /// While loading is set, the Checked handlers skip DraftChanged, so Load does not report a user
    /// draft.
    /// </summary>
    private bool blocked,loading;
    /// <summary>
    /// Each accessor builds the combined delegate and swaps it in with CompareExchange; if another
    /// thread changed the field meanwhile, it retries with the newer value, so no handler is lost.
    /// </summary>
    public event Action<string,RfadAppearanceSnapshot> ApplyRequested { add { var handler=applied; while(true){var prior=handler; var next=(Action<string,RfadAppearanceSnapshot>)Delegate.Combine(prior,value); handler=System.Threading.Interlocked.CompareExchange(ref applied,next,prior); if(handler==prior)break;}} remove { var handler=applied; while(true){var prior=handler; var next=(Action<string,RfadAppearanceSnapshot>)Delegate.Remove(prior,value); handler=System.Threading.Interlocked.CompareExchange(ref applied,next,prior); if(handler==prior)break;}} }
    public bool HasSnapshot { get { return snapshot!=null; } }
    public RfadAppearanceView() {
        // Row 0 takes the remaining height for the scrolling body, and the Auto row 1 holds the
        // footer, so Apply stays visible however long the body is.
        RowDefinitions.Add(new RowDefinition()); RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        StackPanel body=new StackPanel{Margin=new Thickness(0,16,10,4),MaxWidth=850,HorizontalAlignment=HorizontalAlignment.Left};
        // Disabling horizontal scrolling makes the body take the viewport width, so long texts
        // wrap instead of widening the page.
        ScrollViewer scroll=new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}; DistributionStyle.Scrollbars(scroll); Children.Add(scroll);
        body.Children.Add(CollectionUi.Heading("Внешний вид окружения",25));
        TextBlock hint=CollectionUi.Text("Выбери текстуры и модели окружения. Города, игровые дополнения, персонажи и анимации остаются с тобой.",14,"#A6B5BF"); hint.LineHeight=23; hint.Margin=new Thickness(0,10,0,14); body.Children.Add(hint);
        // Pelvarix is checked first so the page starts with a defined choice before any snapshot
        // is loaded.
        pelvarix=Choice(body,"Графика Pelvarix","Наш набор текстур и моделей окружения в одном моде."); rfad=Choice(body,"Без дополнительного пака","Отключает этот набор окружения. Вместо него используются нижележащие ресурсы RFAD и нужные ресурсы ваших городов и игровых модов."); pelvarix.IsChecked=true;
        // Checked fires only for the card that becomes checked, so one switch produces one
        // DraftChanged call.
        pelvarix.Checked+=delegate{DraftChanged();}; rfad.Checked+=delegate{DraftChanged();};
        TextBlock note=CollectionUi.Text("Качество теней, дальность, разрешение и ENB настраиваются отдельно во вкладке «Графика».",13,"#A6B5BF"); note.LineHeight=21; note.Margin=new Thickness(0,8,0,0); body.Children.Add(note);
        apply=CollectionUi.Button("Применить","#AFCBD9",true); apply.Width=200; apply.Height=46; apply.HorizontalAlignment=HorizontalAlignment.Left; AutomationProperties.SetName(apply,"Применить оформление окружения RFAD");
        // Repeats the enabled conditions because Click can be raised on a disabled button; it also
        // needs a handler and a snapshot.
        apply.Click+=delegate{if(!blocked && snapshot!=null && apply.IsEnabled && applied!=null)applied(Chosen,snapshot);};
        StackPanel footer=new StackPanel{Margin=new Thickness(0,16,10,0)}; Grid.SetRow(footer,1); Children.Add(footer); footer.Children.Add(apply);
        feedback=CollectionUi.Text("Открой установленную RFAD, чтобы выбрать оформление.",13,"#A6B5BF"); feedback.LineHeight=22; feedback.Margin=new Thickness(0,12,0,0); footer.Children.Add(feedback);
        SetBlocked(true);
    }
    private RadioButton Choice(Panel body,string title,string hint) {
        StackPanel panel=new StackPanel(); panel.Children.Add(CollectionUi.Text(title,16,"#F5EEE3")); TextBlock text=CollectionUi.Text(hint,13,"#A6B5BF"); text.LineHeight=21; text.Margin=new Thickness(0,6,0,0); panel.Children.Add(text);
        RadioButton button=new RadioButton{Content=panel,GroupName="RfadAppearance",HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,0,0,8)}; AutomationProperties.SetName(button,title); AutomationProperties.SetHelpText(button,hint);
        // When checked, the template shows the inner dot and highlights the card; keyboard focus
        // thickens the border; a disabled card drops to half opacity.
        button.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>\n<Border x:Name='Card' Background='#14222B' BorderBrush='#3B505C' BorderThickness='1' CornerRadius='6' Padding='18,12'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='32'/><ColumnDefinition/></Grid.ColumnDefinitions><Grid Width='18' Height='18' VerticalAlignment='Top' Margin='0,3,0,0' HorizontalAlignment='Left'><Ellipse Stroke='#7F98A6' StrokeThickness='1.5'/><Ellipse x:Name='Selected' Width='8' Height='8' Fill='#C3E2EF' Visibility='Collapsed'/></Grid><ContentPresenter Grid.Column='1'/></Grid></Border>\n<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Selected' Property='Visibility' Value='Visible'/><Setter TargetName='Card' Property='Background' Value='#223843'/><Setter TargetName='Card' Property='BorderBrush' Value='#9FC6D9'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#B9D8E8'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#E7F5FC'/><Setter TargetName='Card' Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        body.Children.Add(button); return button;
    }
    /// <summary>
    /// Any state other than rfad checked, including neither checked, counts as pelvarix.
    /// </summary>
    private string Chosen { get { return rfad.IsChecked==true ? "rfad" : "pelvarix"; } }
    /// <summary>
    /// The feedback null test covers Checked firing before the constructor has created feedback;
    /// because Apply is created before feedback, RefreshControls never sees a missing button.
    /// </summary>
    private void DraftChanged() { if(loading || feedback==null) return; feedback.Text="Выбор подготовлен. Нажми «Применить»."; RefreshControls(); }
    /// <summary>
    /// Any mode other than "rfad" is shown as pelvarix. Loading sets the flag so the draft handler
    /// stays silent.
    /// </summary>
    public void Load(RfadAppearanceSnapshot value) { if(value==null) throw new ArgumentNullException("value"); loading=true; snapshot=value; pelvarix.IsChecked=value.Mode!="rfad"; rfad.IsChecked=value.Mode=="rfad"; feedback.Text=value.Status; loading=false; RefreshControls(); }
    /// <summary>
    /// Clears the snapshot and blocks the page; a caller must Load again and unblock before any
    /// choice can be applied.
    /// </summary>
    public void Invalidate() { snapshot=null; feedback.Text="Открой «Окружение», чтобы прочитать настройки выбранной сборки."; SetBlocked(true); }
    public void SetBlocked(bool value) { blocked=value; RefreshControls(); }
    /// <summary>
    /// Cards need an unblocked page with a ready snapshot. Apply also needs a first choice, a
    /// pending or reconcile flag, or a draft that differs from the mode. Example: mode "rfad",
    /// HasChoice true, no flags and rfad ticked give false; ticking pelvarix gives true.
    /// </summary>
    private void RefreshControls() { bool ready=!blocked && snapshot!=null && snapshot.Ready; pelvarix.IsEnabled=ready; rfad.IsEnabled=ready; apply.IsEnabled=ready && (!snapshot.HasChoice || snapshot.Pending || snapshot.NeedsReconcile || Chosen!=snapshot.Mode); }
    /// <summary>
    /// Changes only the feedback text; enabled states stay as they are.
    /// </summary>
    public void Message(string text) { feedback.Text=text; }
}
