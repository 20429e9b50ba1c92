/*
 * Builds a WPF window that lets the user pick between two collections, shown as side-by-side cards
 * under a header with the launcher's version, status, update button and peer-sharing link. The
 * constructor lays out the header and both cards, then calls Refresh so the cards show text at
 * once. Later calls to Refresh and SetLauncherUpdate rewrite the text in place. The window never
 * opens, updates or selects anything itself; buttons only raise the public events, and the card
 * buttons pass the id of whatever state the card holds at click time.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

internal sealed class CollectionHubWindow : Window
{
    /// <summary>
    /// Holds the controls that RefreshCard rewrites, plus the state last given to the card, so
    /// click handlers and refreshes share one object per card.
    /// </summary>
    private sealed class Card
    {
        /// <summary>
        /// Stays null while the card is unavailable; the folder and open buttons then raise
        /// nothing.
        /// </summary>
        public CollectionCardState State;
        public TextBlock Status;
        public TextBlock Version;
        public TextBlock Path;
        public Button Folder;
    }

    /// <summary>
    /// Raised with the Id of the clicked card's current state, never with a null state.
    /// </summary>
    public event Action<string> OpenCollection;
    public event Action<string> SelectFolder;
    public event Action LauncherUpdateRequested;
    public event Action PeerSharingRequested;

    /// <summary>
    /// The left card always shows the first constructor or Refresh argument (velrelix) and the
    /// right card the second (rfad).
    /// </summary>
    private readonly Card left;
    private readonly Card right;
    private readonly TextBlock launcherVersion;
    private readonly TextBlock launcherStatus;
    private readonly Button launcherUpdate;

    /// <summary>
    /// velrelix fills the left card and rfad the right; either may be null, which shows the card as
    /// unavailable.
    /// </summary>
    public CollectionHubWindow(CollectionCardState velrelix, CollectionCardState rfad)
    {
        CollectionUi.Configure(this, "VELRELIX · RFAD — Выбор сборки");
        Grid root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        Content = root;

        StackPanel actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        StackPanel launcherText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 330
        };
        // Starts from the running version; SetLauncherUpdate later replaces it with
        // status.CurrentVersion.
        launcherVersion = CollectionUi.Text("Лаунчер " + LauncherSelfUpdate.DisplayVersion(
            LauncherSelfUpdate.RunningVersion), 12, "#F5EEE3");
        launcherVersion.Name = "CommonLauncherVersion";
        launcherStatus = CollectionUi.Text("Обновляется отдельно от сборок", 11, "#A6B5BF");
        launcherStatus.Name = "CommonLauncherStatus";
        // Keeps the status on one line within the panel's 330 width; SetLauncherUpdate copies the
        // full text into the tooltip so trimmed text can still be read.
        launcherStatus.TextWrapping = TextWrapping.NoWrap;
        launcherStatus.TextTrimming = TextTrimming.CharacterEllipsis;
        launcherStatus.Margin = new Thickness(0, 4, 0, 0);
        launcherText.Children.Add(launcherVersion);
        launcherText.Children.Add(launcherStatus);
        actions.Children.Add(launcherText);

        launcherUpdate = CollectionUi.Button("Проверить", "#DBC18D", false);
        launcherUpdate.Name = "CommonLauncherUpdate";
        launcherUpdate.Height = 34;
        launcherUpdate.MinWidth = 106;
        launcherUpdate.Margin = new Thickness(15, 0, 0, 0);
        launcherUpdate.Click += delegate
        {
            // The null check means a click with no subscriber does nothing.
            if (LauncherUpdateRequested != null) LauncherUpdateRequested();
        };
        actions.Children.Add(launcherUpdate);
        Button peerSharing = CollectionUi.Link("Обмен с игроками", "#A6B5BF");
        peerSharing.Name = "CommonPeerSharing";
        peerSharing.Margin = new Thickness(16, 0, 0, 0);
        peerSharing.Click += delegate
        {
            if (PeerSharingRequested != null) PeerSharingRequested();
        };
        actions.Children.Add(peerSharing);

        root.Children.Add(CollectionUi.Chrome(this, "VELRELIX  /  RFAD", "#DBC18D", actions, false));

        Grid cards = new Grid();
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(cards, 1);
        root.Children.Add(cards);
        // The third argument mirrors the card: true right-aligns its mark, text, meta row and
        // button.
        left = BuildCard(cards, 0, false);
        right = BuildCard(cards, 1, true);

        // The divider spans both columns and is centred, so it sits on the boundary between the
        // cards; with hit testing off it never takes clicks meant for the artwork under it.
        Border divider = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 32, 0, 32),
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Color.FromArgb(130, 198, 212, 219), 0.5),
                new GradientStop(Colors.Transparent, 1)
            }, new Point(0, 0), new Point(0, 1)),
            IsHitTestVisible = false
        };
        Grid.SetColumnSpan(divider, 2);
        cards.Children.Add(divider);

        // Must run after left and right are built, because RefreshCard writes into their text
        // blocks.
        Refresh(velrelix, rfad);
    }

    /// <summary>
    /// The artwork grid serves as the card itself: the index and edition labels sit at its top, and
    /// a bottom-aligned stack holds the title or mark, description, status and version row, folder
    /// link and open button.
    /// </summary>
    private Card BuildCard(Grid parent, int column, bool rfad)
    {
        string accent = rfad ? "#AFCBD9" : "#DBC18D";
        Card card = new Card();
        Grid artwork = rfad
            ? CollectionUi.Artwork("collections-rfad-moon-portrait.png", false, false, false)
            : CollectionUi.Artwork("collections-velrelix-refined.png", false, true, false);
        Grid.SetColumn(artwork, column);
        parent.Children.Add(artwork);
        TextBlock index = CollectionUi.Text(rfad ? "02 / RFAD" : "01 / VELRELIX", 10, "#E1E8EB");
        index.Margin = new Thickness(42, 31, 42, 0);
        index.VerticalAlignment = VerticalAlignment.Top;
        artwork.Children.Add(index);
        TextBlock edition = CollectionUi.Text(
            rfad ? "SKYRIM SPECIAL EDITION" : "SKYRIM ANNIVERSARY EDITION", 9, "#C2CFD6");
        edition.HorizontalAlignment = HorizontalAlignment.Right;
        edition.VerticalAlignment = VerticalAlignment.Top;
        edition.Margin = new Thickness(42, 33, 42, 0);
        artwork.Children.Add(edition);
        StackPanel content = new StackPanel
        {
            Margin = new Thickness(42, 0, 42, 33),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        artwork.Children.Add(content);
        // The RFAD card uses an identity mark in place of the text heading the VELRELIX card gets.
        if (rfad)
        {
            FrameworkElement mark = CollectionUi.RfadIdentity();
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.Margin = new Thickness(0, 0, 0, 18);
            content.Children.Add(mark);
        }
        else
        {
            TextBlock title = CollectionUi.Heading("VELRELIX\nEDITION", 61);
            title.LineHeight = 61;
            title.Margin = new Thickness(0, 0, 0, 16);
            content.Children.Add(title);
        }
        TextBlock description = CollectionUi.Text(rfad
            ? "Сборка на базе Requiem с переработанным геймплеем, упором на билдостроение, новыми локациями и боссами."
            : "Сборка в духе оригинального Skyrim с гибкой настройкой геймплея под свой стиль игры.",
            14, "#D4DEE2");
        description.LineHeight = 21;
        description.Margin = new Thickness(0, 0, 0, 25);
        content.Children.Add(description);
        if (rfad) description.TextAlignment = TextAlignment.Right;
        Grid meta = new Grid();
        meta.ColumnDefinitions.Add(new ColumnDefinition());
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.Status = CollectionUi.Text("", 12, "#CCD9D0");
        card.Status.TextTrimming = TextTrimming.CharacterEllipsis;
        card.Status.TextWrapping = TextWrapping.NoWrap;
        card.Status.Margin = new Thickness(0, 0, 12, 0);
        meta.Children.Add(card.Status);
        card.Version = CollectionUi.Text("", 12, "#D6DDE0");
        Grid.SetColumn(card.Version, 1);
        meta.Children.Add(card.Version);
        content.Children.Add(meta);
        // With both meta columns Auto and the grid right-aligned, status and version hug the right
        // edge; otherwise the star-sized status column would fill the width and push the version
        // to the far side.
        if (rfad)
        {
            meta.ColumnDefinitions[0].Width = GridLength.Auto;
            meta.HorizontalAlignment = HorizontalAlignment.Right;
            card.Status.TextAlignment = TextAlignment.Right;
        }
        card.Folder = CollectionUi.Link("", accent);
        card.Folder.Margin = new Thickness(0, 7, 0, 16);
        card.Folder.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        card.Path = CollectionUi.Text("", 11, "#AABAC4");
        card.Path.TextTrimming = TextTrimming.CharacterEllipsis;
        card.Path.TextWrapping = TextWrapping.NoWrap;
        card.Folder.Content = card.Path;
        if (rfad) card.Path.TextAlignment = TextAlignment.Right;
        // Reads card.State when clicked rather than when wired, so a later Refresh changes the
        // target id without rewiring handlers.
        card.Folder.Click += delegate
        {
            if (card.State != null && SelectFolder != null) SelectFolder(card.State.Id);
        };
        content.Children.Add(card.Folder);
        Button start = CollectionUi.Button("Открыть сборку  →", accent, true);
        start.Height = 48;
        start.Width = 232;
        start.HorizontalAlignment = rfad ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        start.HorizontalContentAlignment = HorizontalAlignment.Center;
        start.Click += delegate
        {
            if (card.State != null && OpenCollection != null) OpenCollection(card.State.Id);
        };
        content.Children.Add(start);
        return card;
    }

    /// <summary>
    /// Either argument may be null, which puts that card into its unavailable state.
    /// </summary>
    public void Refresh(CollectionCardState velrelix, CollectionCardState rfad)
    {
        RefreshCard(left, velrelix);
        RefreshCard(right, rfad);
    }

    /// <summary>
    /// The status line follows a fixed priority: updating, then checking, then a non-empty message,
    /// then up-to-date text, then the available version. For example, with checking true and
    /// message "x", the status reads the checking text and the message is ignored. While updating,
    /// only a null message falls back to the default text.
    /// </summary>
    public void SetLauncherUpdate(LauncherUpdateStatus status, bool checking,
        bool updating, string message, bool canUpdate)
    {
        launcherVersion.Text = "Лаунчер " + LauncherSelfUpdate.DisplayVersion(status.CurrentVersion);
        bool available = status.UpdateAvailable;
        launcherStatus.Text = updating ? (message ?? "Обновляем лаунчер…")
            : checking ? "Проверяем обновления лаунчера…"
            : !string.IsNullOrEmpty(message) ? message
            : !available ? (status.CheckedOnline
                ? "Актуальная версия · отдельно от сборок"
                : status.Notice ?? "Обновляется отдельно от сборок")
            : "Доступна версия " + LauncherSelfUpdate.DisplayVersion(status.AvailableVersion);
        launcherStatus.ToolTip = launcherStatus.Text;
        launcherUpdate.Content = updating ? "Обновляем…"
            : available ? "Обновить лаунчер" : "Проверить";
        // The button is clickable only when no check or update is running and the caller allows
        // it; the tooltip below explains the disabled case.
        launcherUpdate.IsEnabled = !checking && !updating && canUpdate;
        launcherUpdate.ToolTip = canUpdate
            ? "Обновляется только лаунчер. Установленные сборки сохраняются."
            : "Закрой игру и инструменты настройки перед обновлением лаунчера.";
        // Gives screen readers a name that tells checking apart from updating, since the visible
        // label alone is short.
        AutomationProperties.SetName(launcherUpdate, available
            ? "Обновить только лаунчер" : "Проверить обновления лаунчера");
    }

    /// <summary>
    /// With a null state, RefreshCard writes placeholder texts and returns before touching the
    /// tooltips or the automation name.
    /// </summary>
    private static void RefreshCard(Card card, CollectionCardState state)
    {
        card.State = state;
        if (state == null)
        {
            card.Status.Text = "Сборка недоступна";
            card.Version.Text = "—";
            card.Path.Text = "Папка не выбрана";
            return;
        }
        // A blank Status falls back to text chosen by Installed; a non-blank one is shown as given
        // after the bullet.
        card.Status.Text = "●  " + (string.IsNullOrWhiteSpace(state.Status)
            ? (state.Installed ? "Готово к игре" : "Ещё не установлена") : state.Status);
        // Installed cards show the installed version and uninstalled ones the available version,
        // with a tooltip saying which of the two is shown.
        card.Version.Text = CollectionUi.Version(state.Installed
            ? state.InstalledVersion : state.AvailableVersion);
        card.Version.ToolTip = state.Installed ? "Установленная версия" : "Доступная версия";
        // A blank Root turns the link into a prompt to choose a folder; otherwise it shows the
        // path, trimmed with an ellipsis and given in full in the tooltip.
        card.Path.Text = string.IsNullOrWhiteSpace(state.Root)
            ? "▱  Выбрать папку сборки" : "▱  " + state.Root;
        card.Folder.ToolTip = string.IsNullOrWhiteSpace(state.Root)
            ? "Выбрать папку сборки" : state.Root;
        AutomationProperties.SetName(card.Folder, "Выбрать папку " + state.Title);
    }
}
