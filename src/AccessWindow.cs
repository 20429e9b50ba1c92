using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Access activation dialog. With continueAfterActivation a confirmed activation closes it with
/// DialogResult true so the caller goes on; otherwise it stays and shows the activated state. Every
/// server call goes through services, which defaults to AccessClient.
/// </summary>
internal sealed class AccessWindow : Window
{
    readonly AccessUiServices services;
    readonly bool continueAfterActivation;
    readonly TextBox code;
    readonly Button activate, close, disconnect;
    readonly TextBlock summary, message;
    readonly FrameworkElement entry;
    bool pending;

    internal AccessWindow(bool continueAfterActivation, AccessUiServices services = null)
    {
        this.services = services ?? new AccessUiServices();
        this.continueAfterActivation = continueAfterActivation;
        Title = "WELBELIO · Доступ к сборке"; Width = 630; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = DistributionStyle.Ink("#10181F");
        Foreground = DistributionStyle.Ink("#F1F4F5"); FontFamily = new FontFamily("Segoe UI"); FontSize = 14; UseLayoutRounding = true;
        Icon = Assets.Picture("mark.png");
        StackPanel root = new StackPanel { Margin = new Thickness(28) };
        Content = root;
        root.Children.Add(DistributionStyle.Text("ДОСТУП К СБОРКЕ", 11, "#E7C890"));
        TextBlock title = DistributionStyle.Text(continueAfterActivation ? "Введи код доступа" : "Доступ к сборке", 26, "#F1F4F5");
        title.FontWeight = FontWeights.SemiBold; title.Margin = new Thickness(0, 10, 0, 10);
        root.Children.Add(title);
        TextBlock lead = DistributionStyle.Text("Код нужен, чтобы скачивать и обновлять сборку. Он вводится один раз на этом компьютере; играть можно и без интернета.", 13, "#A6B5BF");
        lead.LineHeight = 20;
        root.Children.Add(lead);
        summary = DistributionStyle.Text("", 13, "#AAC8B8");
        summary.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(summary);

        StackPanel form = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        form.Children.Add(DistributionStyle.Text("КОД ДОСТУПА", 11, "#A6B5BF"));
        code = new TextBox { Height = 42, FontSize = 15, MaxLength = 64, Margin = new Thickness(0, 7, 0, 0), Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center, CharacterCasing = CharacterCasing.Upper,
            Background = DistributionStyle.Ink("#131D24"), Foreground = Foreground, BorderBrush = DistributionStyle.Ink("#303B44"),
            CaretBrush = DistributionStyle.Ink("#E7C890") };
        form.Children.Add(code);
        TextBlock format = DistributionStyle.Text("Формат: VELRELIX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX", 12, "#93A5B2");
        format.Margin = new Thickness(0, 6, 0, 0);
        form.Children.Add(format);
        entry = form;
        root.Children.Add(form);
        message = DistributionStyle.Text("", 12, "#F2B0A0");
        message.Margin = new Thickness(0, 12, 0, 0);
        root.Children.Add(message);

        DockPanel buttons = new DockPanel { Margin = new Thickness(0, 20, 0, 0), LastChildFill = false };
        activate = DistributionStyle.Button("Активировать", true); activate.IsDefault = true; activate.MinWidth = 150;
        close = DistributionStyle.Button(continueAfterActivation ? "Отмена" : "Закрыть", false); close.IsCancel = true; close.MinWidth = 110;
        close.Margin = new Thickness(0, 0, 10, 0);
        disconnect = CollectionUi.Link("Отключить этот компьютер", "#A6B5BF");
        DockPanel.SetDock(activate, Dock.Right); DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(disconnect, Dock.Left);
        buttons.Children.Add(activate); buttons.Children.Add(close); buttons.Children.Add(disconnect);
        root.Children.Add(buttons);
        activate.Click += async delegate { await ActivateEntered(); };
        close.Click += delegate { Close(); };
        disconnect.Click += delegate { Disconnect(); };
        // The device count is asked for only in the state view, once shown; activation never asks.
        Loaded += async delegate
        {
            if (continueAfterActivation || !this.services.Activated()) return;
            try
            {
                AccessDeviceStatus state = await Task.Run(() => this.services.Status(CancellationToken.None));
                summary.Text = this.services.Summary() + "\nПодключено компьютеров: " + state.device_count + " из " + state.device_limit + ".";
            }
            catch (Exception error) { if (!Failure(error)) throw; Say(error.Message, true); }
        };
        ShowState();
    }

    static bool Failure(Exception error)
    {
        return error is IOException || error is System.Net.WebException || error is UnauthorizedAccessException ||
            error is InvalidOperationException || error is System.Security.Cryptography.CryptographicException;
    }
    void Say(string text, bool problem)
    {
        message.Foreground = DistributionStyle.Ink(problem ? "#F2B0A0" : "#AAC8B8");
        message.Text = text;
    }
    void ShowState()
    {
        bool active = !continueAfterActivation && services.Activated();
        summary.Text = services.Summary();
        summary.Visibility = string.IsNullOrEmpty(summary.Text) ? Visibility.Collapsed : Visibility.Visible;
        entry.Visibility = activate.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        disconnect.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A malformed code is refused here without a request and the input is kept. While a request
    /// runs both buttons are locked and a second call returns false. Success counts only once the
    /// device reports itself activated.
    /// </summary>
    internal async Task<bool> ActivateEntered()
    {
        if (pending) return false;
        string value;
        try { value = AccessClient.NormalizeCode(code.Text); }
        catch (IOException error) { Say(error.Message, true); return false; }
        pending = true;
        activate.IsEnabled = close.IsEnabled = code.IsEnabled = false;
        Say("Проверяем код…", false);
        try
        {
            await Task.Run(() => services.Activate(value, CancellationToken.None));
            if (!services.Activated()) throw new IOException("Сервер не подтвердил активацию этого компьютера. Повтори попытку позже.");
            Say("", false);
            // The request is over before the dialog closes, so the close is not held back.
            pending = false;
            if (continueAfterActivation) { DialogResult = true; return true; }
            ShowState();
            return true;
        }
        catch (Exception error)
        {
            if (!Failure(error)) throw;
            Say(error.Message, true);
            return false;
        }
        finally
        {
            pending = false;
            activate.IsEnabled = close.IsEnabled = code.IsEnabled = true;
        }
    }

    async void Disconnect()
    {
        if (pending || MessageBox.Show(this, "Отключить этот компьютер от кода доступа? Для новых загрузок код придётся ввести снова.",
            "WELBELIO", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        pending = true;
        disconnect.IsEnabled = close.IsEnabled = false;
        try { await Task.Run(() => services.Disconnect(CancellationToken.None)); Say("", false); }
        catch (Exception error) { if (!Failure(error)) throw; Say(error.Message, true); }
        finally { pending = false; disconnect.IsEnabled = close.IsEnabled = true; ShowState(); }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A request in flight finishes first, so its result is never lost with the window.
        if (pending) e.Cancel = true;
        base.OnClosing(e);
    }

    /// <summary>
    /// True at once when this computer is already activated; otherwise asks for the code and is
    /// true only after a confirmed activation.
    /// </summary>
    internal static bool Ensure(Window owner, AccessUiServices services)
    {
        services = services ?? new AccessUiServices();
        if (services.Activated()) return true;
        AccessWindow window = new AccessWindow(true, services) { Owner = owner };
        return window.ShowDialog() == true && services.Activated();
    }
}
