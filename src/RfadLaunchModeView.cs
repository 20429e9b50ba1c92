/*
 * A WPF grid that lets the user choose community or Steam launch mode as a draft and raises
 * ApplyRequested only on an explicit Apply click. Load stores a snapshot and updates the radio
 * buttons and feedback text to match it. RefreshControls works out which controls are enabled from
 * the blocked flag, whether a snapshot is present, and how the draft compares with the saved and
 * installed modes. Invalidate drops the snapshot and blocks the view, while SetBlocked changes
 * blocking and leaves the snapshot in place. Nothing becomes editable until Load has been called
 * with a snapshot and the view is unblocked.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

internal sealed class RfadLaunchModeView : Grid
{
    /// <summary>
    /// Carries the chosen mode string and the snapshot object held at the moment of the click.
    /// </summary>
    public event Action<string, RfadLaunchModeSnapshot> ApplyRequested;
    private readonly RadioButton community, steam;
    private readonly Button apply;
    private readonly TextBlock feedback;
    private RfadLaunchModeSnapshot snapshot;
    /// <summary>
    /// loading mutes DraftChanged while Load sets the radio buttons from the snapshot.
    /// </summary>
    private bool blocked, loading;

    public bool HasSnapshot { get { return snapshot != null; } }

    public RfadLaunchModeView()
    {
        RowDefinitions.Add(new RowDefinition());
        // Row 0 takes the remaining height for the scrolling choices, and the auto-sized row 1
        // keeps Apply and feedback below it, so they stay visible when the view is short.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StackPanel body = new StackPanel { Margin = new Thickness(0, 16, 10, 4), MaxWidth = 800,
            HorizontalAlignment = HorizontalAlignment.Left };
        // Horizontal scrolling is disabled, so the body is limited to the viewport width.
        ScrollViewer scroll = new ScrollViewer { Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        DistributionStyle.Scrollbars(scroll); Children.Add(scroll);
        body.Children.Add(CollectionUi.Heading("Версия игры", 25));
        TextBlock hint = CollectionUi.Text("Выбери, как запускать RFAD. Выбор сохраняется после обновлений сборки.", 14, "#A6B5BF");
        hint.LineHeight = 23; hint.Margin = new Thickness(0, 10, 0, 12); body.Children.Add(hint);
        community = Choice(body, "Народная версия", "Запуск без Steam. Используется по умолчанию.");
        steam = Choice(body, "Лицензия / Steam", "Для купленной Skyrim Special Edition в твоём аккаунте Steam.");
        // The Checked handlers are attached after this line, so this initial default does not
        // count as a draft change.
        community.IsChecked = true;
        community.Checked += (sender, e) => DraftChanged();
        steam.Checked += (sender, e) => DraftChanged();
        apply = CollectionUi.Button("Применить", "#AFCBD9", true); apply.Width = 200; apply.Height = 46;
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(apply, "Применить режим запуска RFAD");
        // These guards repeat the state that RefreshControls uses, so raised Click events do
        // nothing while the view is blocked, has no snapshot, or has Apply disabled.
        apply.Click += (sender, e) => { if (!blocked && snapshot != null && apply.IsEnabled && ApplyRequested != null) ApplyRequested(Chosen, snapshot); };
        StackPanel footer = new StackPanel { Margin = new Thickness(0, 16, 10, 0) };
        Grid.SetRow(footer, 1); Children.Add(footer);
        footer.Children.Add(apply);
        feedback = CollectionUi.Text("Открой установленную RFAD, чтобы выбрать версию игры.", 13, "#A6B5BF");
        feedback.LineHeight = 22; feedback.Margin = new Thickness(0, 13, 0, 0);
        footer.Children.Add(feedback);
        // The view starts blocked and has no snapshot, so every control is disabled until Load and
        // unblocking.
        SetBlocked(true);
    }

    private RadioButton Choice(Panel body, string title, string hint)
    {
        StackPanel content = new StackPanel();
        content.Children.Add(CollectionUi.Text(title, 16, "#F5EEE3"));
        TextBlock help = CollectionUi.Text(hint, 13, "#A6B5BF"); help.LineHeight = 21;
        help.Margin = new Thickness(0, 6, 0, 0); content.Children.Add(help);
        // The shared GroupName makes checking one card uncheck the other.
        RadioButton button = new RadioButton { Content = content, GroupName = "RfadLaunchVersion",
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(button, title); AutomationProperties.SetHelpText(button, hint);
        // The template replaces the default look: it shows the inner dot and highlights the card
        // when checked, brightens the border on hover and keyboard focus, and halves the opacity
        // when disabled.
        button.Template = (ControlTemplate)XamlReader.Parse(
@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>
<Border x:Name='Card' Background='#14222B' BorderBrush='#3B505C' BorderThickness='1' CornerRadius='6' Padding='18,12'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='32'/><ColumnDefinition/></Grid.ColumnDefinitions><Grid Width='18' Height='18' VerticalAlignment='Top' Margin='0,3,0,0' HorizontalAlignment='Left'><Ellipse Stroke='#7F98A6' StrokeThickness='1.5'/><Ellipse x:Name='Selected' Width='8' Height='8' Fill='#C3E2EF' Visibility='Collapsed'/></Grid><ContentPresenter Grid.Column='1'/></Grid></Border>
<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Selected' Property='Visibility' Value='Visible'/><Setter TargetName='Card' Property='Background' Value='#223843'/><Setter TargetName='Card' Property='BorderBrush' Value='#9FC6D9'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#B9D8E8'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Card' Property='BorderBrush' Value='#E7F5FC'/><Setter TargetName='Card' Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        body.Children.Add(button); return button;
    }

    /// <summary>
    /// Any state other than Steam checked, including neither button checked, counts as community.
    /// </summary>
    private string Chosen { get { return steam.IsChecked == true ? "steam" : "community"; } }

    private void DraftChanged()
    {
        // Skips updates during Load and during construction, when feedback is not yet assigned.
        if (loading || feedback == null) return;
        feedback.Text = "Выбор подготовлен. Нажми «Применить».";
        RefreshControls();
    }

    public void Load(RfadLaunchModeSnapshot value)
    {
        if (value == null) throw new ArgumentNullException("value");
        loading = true; snapshot = value;
        // A Mode other than these two strings leaves both buttons unchecked, and Chosen then
        // reports community.
        community.IsChecked = value.Mode == "community"; steam.IsChecked = value.Mode == "steam";
        // Priority of messages: pending preparation first, then an implicit choice (mode matching
        // installed or not), then an explicit choice that differs from installed, then a saved and
        // settled choice.
        if (value.Pending) feedback.Text = "Подготовка версии ещё не завершена. Нажми «Применить», чтобы продолжить.";
        else if (!value.HasExplicitChoice) feedback.Text = value.Mode == value.InstalledMode
            ? "По умолчанию: народная версия. Можно запускать игру."
            : "По умолчанию выбрана народная версия. Она будет подготовлена перед запуском игры.";
        else if (value.Mode != value.InstalledMode) feedback.Text = "Выбранная версия будет восстановлена перед запуском игры.";
        else feedback.Text = "Сохранено: " + RfadLaunchMode.Label(value.Mode) + ".";
        loading = false; RefreshControls();
    }

    public void Invalidate()
    {
        snapshot = null;
        feedback.Text = "Открой «Запуск игры», чтобы прочитать настройки выбранной сборки.";
        SetBlocked(true);
    }

    public void SetBlocked(bool value) { blocked = value; RefreshControls(); }

    private void RefreshControls()
    {
        // The && stops before snapshot is read when it is null. Example: saved steam, installed
        // steam, draft steam gives disabled; changing the draft to community makes Chosen differ
        // from Mode, so Apply is enabled.
        bool enabled = !blocked && snapshot != null;
        community.IsEnabled = enabled; steam.IsEnabled = enabled;
        apply.IsEnabled = enabled && (!snapshot.HasExplicitChoice || snapshot.Pending ||
            Chosen != snapshot.Mode || Chosen != snapshot.InstalledMode);
    }

    /// <summary>
    /// Replaces only the feedback text; it leaves the snapshot and control state unchanged.
    /// </summary>
    public void Message(string text) { feedback.Text = text; }
}
