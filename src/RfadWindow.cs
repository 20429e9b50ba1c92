using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
/// The RFAD window: home, settings, maintenance and update history. It only raises events and
/// shows what CollectionApplication reports back; it never touches the game folder itself.
/// </summary>
internal sealed class RfadWindow : Window
{
    public event Action BackRequested, ChooseFolderRequested, InstallRequested, PlayRequested, VerifyRequested,
        PauseRequested, RecoverProfileRequested, CheckUpdatesRequested, SettingsRequested,
        LaunchModeSettingsRequested, AppearanceSettingsRequested, ExperienceSettingsRequested,
        OrganizerRequested, OpenFolderRequested, ReportRequested, KnowledgeRequested, PeerSharingRequested;
    public event Action<string, FrameworkElement> QuickSettingsRequested;
    public event Action<string> ToolRequested;
    public event Action<string> CommunityRequested;

    public RfadGraphicsView Graphics { get; } = new RfadGraphicsView();
    public RfadLaunchModeView LaunchMode { get; } = new RfadLaunchModeView();
    public RfadAppearanceView Appearance { get; } = new RfadAppearanceView();
    public RfadExperienceView Experience { get; } = new RfadExperienceView();
    public bool IsWorking { get { return working; } }

    private Grid home, settings, service, history;
    private Border quickFooter, errorPanel, progressPanel;
    private StackPanel messages, errorActions, historyItems, historyFallback;
    private Button primary, verify, back, pause, recover, updateCheck, navHome, navSettings, navService;
    private Button graphicsTab, appearanceTab, experienceTab, launchModeTab;
    private readonly List<Button> toolButtons = new List<Button>();
    private readonly List<Button> quickButtons = new List<Button>();
    private readonly List<TextBlock> quickValues = new List<TextBlock>();
    // Buttons that change the folder or start programs; a running game or an operation blocks them.
    private readonly List<Button> guarded = new List<Button>();
    private TextBlock homeStatus, versionText, folderText, errorText, progressText, progressCount;
    private TextBlock patchText, newsDetail, newsState, availableText, newsChecked, historyIntro, fallbackText;
    private ProgressBar progress;
    private string root, installed, available, status, activity, action, historyKey;
    private bool working, resumable, pauseSent, canPlay = true;
    private RfadUpdateNewsState news;

    public RfadWindow(string root)
    {
        // Stored before any SetState, so a first call with the same folder keeps the views'
        // snapshots.
        this.root = root;
        CollectionUi.Configure(this, "RFAD — Pelvarix pack");
        Closing += OnCloseRequested;
        Grid layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = layout;

        StackPanel nav = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        navHome = Nav(nav, "Главная", delegate { ShowPage(home); });
        navSettings = Nav(nav, "Настройки", OpenGraphics);
        navService = Nav(nav, "Обслуживание", delegate { ShowPage(service); });
        Button peerSharing = Nav(nav, "Обмен с игроками", delegate { Raise(PeerSharingRequested); });
        peerSharing.Name = "RfadPeerSharing";
        back = Nav(nav, "←  Все сборки", delegate { Raise(BackRequested); });
        layout.Children.Add(CollectionUi.Chrome(this, "RFAD  /  PELVARIX PACK", CollectionUi.Ice, nav));

        Grid pages = new Grid();
        Grid.SetRow(pages, 1);
        layout.Children.Add(pages);
        pages.Children.Add(home = BuildHome());
        pages.Children.Add(settings = BuildSettings());
        pages.Children.Add(service = BuildService());
        pages.Children.Add(history = BuildHistory());

        messages = new StackPanel();
        Grid.SetRow(messages, 2);
        layout.Children.Add(messages);
        messages.Children.Add(errorPanel = BuildError());
        messages.Children.Add(progressPanel = BuildProgress());

        quickFooter = BuildFooter();
        Grid.SetRow(quickFooter, 3);
        layout.Children.Add(quickFooter);

        // These calls touch every page, both message panels and the footer, so they run only after
        // all are built.
        ApplyNews();
        ShowPage(home);
        ShowTab(Graphics);
        UpdateMessages();
        Update();
    }

    private Grid BuildHome()
    {
        Grid page = CollectionUi.Artwork("collections-rfad-moon.jpg", true);
        Grid body = new Grid { Margin = new Thickness(40, 26, 40, 22) };
        body.ColumnDefinitions.Add(new ColumnDefinition());
        // The side column is fixed at 350 px; the hero takes the rest of the width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });
        page.Children.Add(body);

        StackPanel hero = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 28, 0) };
        body.Children.Add(Scroll(hero));
        FrameworkElement identity = CollectionUi.RfadIdentity();
        identity.HorizontalAlignment = HorizontalAlignment.Left;
        identity.Margin = new Thickness(0, 0, 0, 16);
        hero.Children.Add(identity);
        TextBlock description = CollectionUi.Text(CollectionUi.RfadDescription, 14, "#D4DEE2");
        description.LineHeight = 21;
        description.MaxWidth = 520;
        description.HorizontalAlignment = HorizontalAlignment.Left;
        description.Margin = new Thickness(0, 0, 0, 18);
        hero.Children.Add(description);
        homeStatus = CollectionUi.Text("", 13, "#CCD9D0");
        hero.Children.Add(homeStatus);
        versionText = CollectionUi.Text("", 12, CollectionUi.Muted);
        versionText.Margin = new Thickness(0, 5, 0, 0);
        hero.Children.Add(versionText);
        // The path button chooses and changes the folder, as on the collections hub.
        folderText = CollectionUi.Text("", 11, "#AABAC4");
        folderText.TextTrimming = TextTrimming.CharacterEllipsis;
        folderText.TextWrapping = TextWrapping.NoWrap;
        // Changing the folder is guarded, so an operation or a running game blocks it.
        Button folder = On(CollectionUi.Link("", CollectionUi.Ice), delegate { Raise(ChooseFolderRequested); });
        guarded.Add(folder);
        folder.Content = folderText;
        folder.HorizontalAlignment = HorizontalAlignment.Left;
        folder.Margin = new Thickness(-6, 4, 0, 12);
        AutomationProperties.SetName(folder, "Выбрать папку RFAD");
        hero.Children.Add(folder);

        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
        primary = CollectionUi.Button("Играть", CollectionUi.Ice, true);
        primary.MinWidth = 220;
        On(primary, delegate
        {
            // The home action decides the click: a folder to choose, an install or update to run,
            // or the game to start.
            if (action == RfadHomeAction.Folder) Raise(ChooseFolderRequested);
            else if (RfadHomeAction.Installs(action)) Raise(InstallRequested);
            else Raise(PlayRequested);
        });
        actions.Children.Add(primary);
        verify = On(CollectionUi.Button("Проверить файлы", CollectionUi.Ice, false), delegate { Raise(VerifyRequested); });
        verify.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(verify);
        hero.Children.Add(actions);

        WrapPanel links = new WrapPanel { Margin = new Thickness(-6, 12, 0, 0) };
        foreach (string[] link in new[] { new[] { "discord", "Discord" }, new[] { "telegram", "Telegram" }, new[] { "boosty", "Boosty" } })
        {
            string id = link[0];
            links.Children.Add(On(CollectionUi.Link(link[1], CollectionUi.Muted), delegate { if (CommunityRequested != null) CommunityRequested(id); }));
        }
        links.Children.Add(On(CollectionUi.Link("Гайд по сборке", CollectionUi.Muted), delegate { Raise(KnowledgeRequested); }));
        hero.Children.Add(links);

        // Tools come first in the side column, so longer news never pushes them out of view.
        StackPanel side = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        ScrollViewer sideScroll = Scroll(side);
        Grid.SetColumn(sideScroll, 1);
        body.Children.Add(sideScroll);
        StackPanel tools = new StackPanel();
        tools.Children.Add(Caption("ИНСТРУМЕНТЫ"));
        UniformGrid toolGrid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 4, -8, 0) };
        foreach (string[] tool in new[] { new[] { "mo2", "Mod Organizer" }, new[] { "nemesis", "Nemesis" },
            new[] { "bodyslide", "BodySlide" }, new[] { "bethini", "BethINI" } })
        {
            string id = tool[0];
            Button button = On(CollectionUi.Button(tool[1], CollectionUi.Ice, false), delegate { if (ToolRequested != null) ToolRequested(id); });
            button.Height = 36;
            button.Margin = new Thickness(0, 8, 8, 0);
            toolButtons.Add(button);
            toolGrid.Children.Add(button);
        }
        tools.Children.Add(toolGrid);
        Border toolCard = DistributionStyle.Card(tools);
        toolCard.Padding = new Thickness(16, 14, 16, 14);
        toolCard.Margin = new Thickness(0, 0, 0, 12);
        side.Children.Add(toolCard);

        StackPanel newsBody = new StackPanel();
        newsBody.Children.Add(Caption("ОБНОВЛЕНИЯ"));
        patchText = CollectionUi.Text("", 14, CollectionUi.Foreground);
        patchText.FontWeight = FontWeights.SemiBold;
        patchText.Margin = new Thickness(0, 6, 0, 0);
        newsBody.Children.Add(patchText);
        newsDetail = CollectionUi.Text("", 12, CollectionUi.Muted);
        newsDetail.Margin = new Thickness(0, 3, 0, 0);
        newsBody.Children.Add(newsDetail);
        newsState = CollectionUi.Text("", 14, CollectionUi.Foreground);
        newsState.FontWeight = FontWeights.SemiBold;
        newsState.Margin = new Thickness(0, 10, 0, 0);
        newsBody.Children.Add(newsState);
        availableText = CollectionUi.Text("", 12, CollectionUi.Muted);
        availableText.Margin = new Thickness(0, 3, 0, 0);
        newsBody.Children.Add(availableText);
        newsChecked = CollectionUi.Text("", 11, "#7F939E");
        newsChecked.Margin = new Thickness(0, 10, 0, 0);
        newsBody.Children.Add(newsChecked);
        WrapPanel newsLinks = new WrapPanel { Margin = new Thickness(-6, 6, 0, 0) };
        updateCheck = On(CollectionUi.Link("↻  Проверить обновления", CollectionUi.Ice), delegate { Raise(CheckUpdatesRequested); });
        newsLinks.Children.Add(updateCheck);
        newsLinks.Children.Add(On(CollectionUi.Link("История обновлений  →", CollectionUi.Ice), delegate { ShowPage(history); }));
        newsBody.Children.Add(newsLinks);
        Border newsCard = DistributionStyle.Card(newsBody);
        newsCard.Padding = new Thickness(16, 14, 16, 10);
        side.Children.Add(newsCard);
        return page;
    }

    private Grid BuildSettings()
    {
        Grid page = new Grid { Margin = new Thickness(40, 18, 40, 16) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal };
        page.Children.Add(tabs);
        graphicsTab = Tab(tabs, "Графика", OpenGraphics);
        appearanceTab = Tab(tabs, "Окружение", delegate { ShowTab(Appearance); Raise(AppearanceSettingsRequested); });
        experienceTab = Tab(tabs, "Опыт", delegate { ShowTab(Experience); Raise(ExperienceSettingsRequested); });
        launchModeTab = Tab(tabs, "Запуск игры", delegate { ShowTab(LaunchMode); Raise(LaunchModeSettingsRequested); });
        Grid views = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        Grid.SetRow(views, 1);
        page.Children.Add(views);
        views.Children.Add(Graphics);
        views.Children.Add(Appearance);
        views.Children.Add(Experience);
        views.Children.Add(LaunchMode);
        return page;
    }

    private Grid BuildService()
    {
        TextBlock intro;
        Grid page = Page("Обслуживание", "Папка сборки, Mod Organizer, отчёт и восстановление профиля.", out intro);
        UniformGrid items = new UniformGrid { Columns = 2, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        ScrollViewer scroll = Scroll(items);
        Grid.SetRow(scroll, 1);
        page.Children.Add(scroll);
        // Opening the folder, the report and the guide are left out of guarded, so they stay
        // usable while a game runs.
        guarded.Add(ServiceItem(items, "Mod Organizer", "Открыть профиль RFAD - Pelvarix pack для ручной настройки модов.", delegate { Raise(OrganizerRequested); }));
        ServiceItem(items, "Папка сборки", "Открыть папку RFAD в проводнике.", delegate { Raise(OpenFolderRequested); });
        guarded.Add(ServiceItem(items, "Сменить папку", "Выбрать другую установленную RFAD или пустую папку для новой установки.", delegate { Raise(ChooseFolderRequested); }));
        guarded.Add(ServiceItem(items, "Восстановить рабочий список плагинов", "Вернуть последний проверенный список плагинов, если профиль был сброшен.", delegate { Raise(RecoverProfileRequested); }));
        ServiceItem(items, "Отчёт для автора", "Сохранить сведения об установке и последних действиях в файл.", delegate { Raise(ReportRequested); });
        ServiceItem(items, "Гайд по сборке", "Открыть руководство по RFAD в браузере.", delegate { Raise(KnowledgeRequested); });
        return page;
    }

    private Grid BuildHistory()
    {
        Grid page = Page("История обновлений", "", out historyIntro);
        StackPanel list = new StackPanel { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 0) };
        historyItems = new StackPanel();
        historyFallback = new StackPanel();
        fallbackText = CollectionUi.Text("", 13, "#C9D3D8");
        fallbackText.LineHeight = 22;
        historyFallback.Children.Add(fallbackText);
        list.Children.Add(historyItems);
        list.Children.Add(historyFallback);
        ScrollViewer scroll = Scroll(list);
        Grid.SetRow(scroll, 1);
        page.Children.Add(scroll);
        return page;
    }

    private Border BuildError()
    {
        Grid body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        errorText = CollectionUi.Text("", 13, "#F3D9D6");
        errorText.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(errorText);
        errorActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(errorActions, 1);
        body.Children.Add(errorActions);
        // The recovery button joins the panel only for a reset profile; see ShowError.
        recover = On(CollectionUi.Button("Восстановить рабочий список плагинов", CollectionUi.Ice, false), delegate { Raise(RecoverProfileRequested); });
        recover.Height = 34;
        recover.Margin = new Thickness(0, 0, 8, 0);
        errorActions.Children.Add(On(CollectionUi.Link("Закрыть", CollectionUi.Muted), ClearError));
        return new Border
        {
            Child = body, Padding = new Thickness(16, 9, 10, 9), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = CollectionUi.Ink("#8A4A4A"),
            Background = CollectionUi.Ink("#3A1A1C"), Visibility = Visibility.Collapsed
        };
    }

    private Border BuildProgress()
    {
        Grid body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel bar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(bar);
        Grid line = new Grid();
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        progressText = CollectionUi.Text("", 13, CollectionUi.Foreground);
        progressText.TextTrimming = TextTrimming.CharacterEllipsis;
        progressText.TextWrapping = TextWrapping.NoWrap;
        line.Children.Add(progressText);
        progressCount = CollectionUi.Text("", 12, CollectionUi.Muted);
        progressCount.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(progressCount, 1);
        line.Children.Add(progressCount);
        bar.Children.Add(line);
        // The bar runs from 0 to 1, so Value is the done fraction.
        progress = DistributionStyle.Meter(6);
        progress.Maximum = 1;
        progress.Margin = new Thickness(0, 8, 0, 0);
        bar.Children.Add(progress);
        pause = On(CollectionUi.Button("Пауза", CollectionUi.Ice, false), delegate
        {
            // Single-shot: the operation stops on its own, so a second click has nothing to do.
            pauseSent = true;
            // Disabled at once rather than at the next Update, which would disable it anyway
            // through pauseSent.
            pause.IsEnabled = false;
            Raise(PauseRequested);
        });
        pause.Height = 34;
        pause.Margin = new Thickness(14, 0, 0, 0);
        pause.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(pause, "Приостановить установку RFAD");
        Grid.SetColumn(pause, 1);
        body.Children.Add(pause);
        return new Border
        {
            Child = body, Padding = new Thickness(16, 10, 10, 10), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = CollectionUi.Ink("#33424D"),
            Background = CollectionUi.Ink("#17222C"), Visibility = Visibility.Collapsed
        };
    }

    private Border BuildFooter()
    {
        Grid body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        TextBlock caption = Caption("БЫСТРЫЕ\nНАСТРОЙКИ");
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Margin = new Thickness(0, 0, 10, 0);
        body.Children.Add(caption);
        UniformGrid row = new UniformGrid { Rows = 1 };
        Grid.SetColumn(row, 1);
        body.Children.Add(row);
        foreach (string[] quick in new[] { new[] { "preset", "Качество" }, new[] { "resolution", "Разрешение" },
            new[] { "fps", "Ограничение кадров" }, new[] { "fg", "Генерация кадров" } })
        {
            string key = quick[0];
            Button button = CollectionUi.Button(quick[1], CollectionUi.Ice, false);
            On(button, delegate { if (QuickSettingsRequested != null) QuickSettingsRequested(key, button); });
            button.Height = 44;
            button.Margin = new Thickness(8, 0, 0, 0);
            button.Padding = new Thickness(12, 0, 12, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            StackPanel content = new StackPanel();
            content.Children.Add(CollectionUi.Text(quick[1], 10, CollectionUi.Muted));
            TextBlock value = CollectionUi.Text("—", 13, CollectionUi.Foreground);
            value.TextWrapping = TextWrapping.NoWrap;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            content.Children.Add(value);
            button.Content = content;
            quickButtons.Add(button);
            quickValues.Add(value);
            row.Children.Add(button);
        }
        return new Border
        {
            Child = body, Padding = new Thickness(40, 10, 40, 10), Background = CollectionUi.Ink("#0D1519"),
            BorderBrush = CollectionUi.Ink("#304049"), BorderThickness = new Thickness(0, 1, 0, 0)
        };
    }

    /// <summary>
    /// A page with a heading, an intro line and a star row for its content.
    /// </summary>
    private static Grid Page(string title, string intro, out TextBlock text)
    {
        Grid page = new Grid { Margin = new Thickness(40, 22, 40, 16) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        StackPanel header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(CollectionUi.Heading(title, 25));
        text = CollectionUi.Text(intro, 13, CollectionUi.Muted);
        text.Margin = new Thickness(0, 8, 0, 0);
        header.Children.Add(text);
        page.Children.Add(header);
        return page;
    }

    private Button ServiceItem(Panel host, string title, string description, Action work)
    {
        Button button = On(CollectionUi.Button(title, CollectionUi.Ice, false), work);
        // NaN makes the height automatic, so the wrapped description sets the button's height.
        button.Height = double.NaN;
        button.Padding = new Thickness(16, 13, 16, 13);
        button.Margin = new Thickness(0, 0, 10, 10);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        StackPanel content = new StackPanel();
        TextBlock header = CollectionUi.Text(title, 15, CollectionUi.Foreground);
        header.FontWeight = FontWeights.SemiBold;
        content.Children.Add(header);
        TextBlock body = CollectionUi.Text(description, 12, CollectionUi.Muted);
        body.Margin = new Thickness(0, 5, 0, 0);
        content.Children.Add(body);
        button.Content = content;
        host.Children.Add(button);
        return button;
    }

    private Button Nav(Panel host, string label, Action work)
    {
        Button button = On(CollectionUi.Link(label, CollectionUi.Muted), work);
        button.Margin = new Thickness(4, 0, 0, 0);
        host.Children.Add(button);
        return button;
    }

    private Button Tab(Panel host, string label, Action work)
    {
        Button button = On(CollectionUi.Button(label, CollectionUi.Ice, false), work);
        button.Height = 36;
        button.Margin = new Thickness(0, 0, 8, 0);
        host.Children.Add(button);
        return button;
    }

    private static TextBlock Caption(string text)
    {
        TextBlock caption = CollectionUi.Text(text, 10, "#91A8B4");
        caption.FontWeight = FontWeights.SemiBold;
        return caption;
    }

    private static ScrollViewer Scroll(UIElement content)
    {
        ScrollViewer scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        DistributionStyle.Scrollbars(scroll);
        return scroll;
    }

    /// <summary>
    /// A raised Click reaches the handler even on a disabled button, so the handler runs only while
    /// the button is enabled; Update keeps IsEnabled in step with the state.
    /// </summary>
    private static Button On(Button button, Action work)
    {
        button.Click += delegate { if (button.IsEnabled) work(); };
        return button;
    }

    private static void Raise(Action handler) { if (handler != null) handler(); }

    private bool Blocked { get { return working || activity != null; } }

    private void ShowPage(Grid page)
    {
        foreach (Grid item in new[] { home, settings, service, history })
            item.Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
        // The quick-settings footer appears only on the home page.
        quickFooter.Visibility = page == home ? Visibility.Visible : Visibility.Collapsed;
        // The history page is reached from the home news card, so Home stays highlighted there.
        navHome.Foreground = CollectionUi.Ink(page == home || page == history ? CollectionUi.Ice : CollectionUi.Muted);
        navSettings.Foreground = CollectionUi.Ink(page == settings ? CollectionUi.Ice : CollectionUi.Muted);
        navService.Foreground = CollectionUi.Ink(page == service ? CollectionUi.Ice : CollectionUi.Muted);
    }

    private void ShowSettings()
    {
        ShowPage(settings);
        ShowTab(Graphics);
    }

    private void ShowTab(FrameworkElement view)
    {
        FrameworkElement[] views = { Graphics, Appearance, Experience, LaunchMode };
        Button[] tabs = { graphicsTab, appearanceTab, experienceTab, launchModeTab };
        for (int index = 0; index < views.Length; index++)
        {
            bool selected = views[index] == view;
            views[index].Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            tabs[index].Background = CollectionUi.Ink(selected ? "#2A4350" : "#C8101B21");
            tabs[index].BorderBrush = CollectionUi.Ink(selected ? CollectionUi.Ice : "#60737E");
        }
    }

    /// <summary>
    /// The settings page opens on graphics; the read is requested only while nothing blocks it.
    /// </summary>
    private void OpenGraphics()
    {
        ShowSettings();
        if (!Blocked) Raise(SettingsRequested);
    }

    private void OnCloseRequested(object sender, CancelEventArgs e)
    {
        // An operation must not lose its window; CollectionApplication ends it first.
        if (working) e.Cancel = true;
    }

    public void SetState(string root, string installed, string available, bool working, string status)
    {
        // Snapshots and news read for another folder must not be applied to this one.
        if (!string.Equals(this.root ?? "", root ?? "", StringComparison.OrdinalIgnoreCase))
        {
            Graphics.Invalidate();
            LaunchMode.Invalidate();
            Appearance.Invalidate();
            Experience.Invalidate();
            // Clearing the summary here keeps the footer from showing the old folder's values.
            SetGraphicsSummary(null);
            // Dropping news resets the side card and the history to their defaults.
            news = null;
            ApplyNews();
        }
        // The root is stored only after the comparison above, which needs the previous one; null
        // and empty count as the same folder and case is ignored.
        this.root = root;
        this.installed = installed;
        this.available = available;
        this.status = status;
        this.working = working;
        // Only a finished operation hides the progress and clears pauseSent, so the next operation
        // starts with Pause enabled.
        if (!working)
        {
            progressPanel.Visibility = Visibility.Collapsed;
            pauseSent = false;
            UpdateMessages();
        }
        Update();
    }

    public void SetCanPlay(bool value) { canPlay = value; Update(); }
    public void SetResumeAvailable(bool value) { resumable = value; Update(); }
    /// <summary>
    /// Only visibility is set here; whether Pause is enabled follows Update.
    /// </summary>
    public void SetCanPause(bool value) { pause.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// A running game or tool blocks launching, checks and settings; null lifts the block and
    /// brings back the last status.
    /// </summary>
    public void SetGameActivity(string value)
    {
        // An empty string counts as no activity.
        activity = string.IsNullOrEmpty(value) ? null : value;
        Update();
    }

    public void SetUpdateNews(RfadUpdateNewsState value)
    {
        news = value;
        ApplyNews();
        Update();
    }

    public void SetGraphicsSummary(RfadGraphicsSnapshot value)
    {
        RfadGraphicsOptions options = value == null ? null : value.Options;
        // Without a snapshot or options every quick value falls back to a dash and the tooltip is
        // dropped.
        if (options == null)
        {
            foreach (TextBlock text in quickValues) text.Text = "—";
            quickFooter.ToolTip = null;
            return;
        }
        // A preset outside the list, such as -1, shows as custom settings.
        quickValues[0].Text = options.Preset >= 0 && options.Preset < RfadGraphics.PresetNames.Length
            ? RfadGraphics.PresetNames[options.Preset] : "Свои настройки";
        // "1920x1080" shows as "1920 × 1080"; a null resolution shows a dash.
        quickValues[1].Text = (options.Resolution ?? "—").Replace("x", " × ");
        // A limit of 0 means no limit.
        quickValues[2].Text = options.FpsLimit == 0 ? "Без ограничения" : options.FpsLimit + " FPS";
        // A snapshot without capabilities shows frame generation as unavailable.
        quickValues[3].Text = value.Capabilities == null || !value.Capabilities.FrameGeneration ? "Недоступна"
            : options.FrameGeneration ? "Включена" : "Выключена";
        quickFooter.ToolTip = value.Summary;
    }

    public void SetProgress(string phase, long done, long total)
    {
        // For done 3 and total 4 this shows "75 %"; the fraction is clamped, so done 5 of total 4
        // shows "100 %".
        ShowProgress(phase, done, total, total > 0 ? (int)(Fraction(done, total) * 100) + " %" : "");
    }

    public void SetProgress(DistributionProgress state)
    {
        // A null state is ignored and leaves the panel as it was.
        if (state == null) return;
        // Unit "files" shows done and total as counts; any other unit shows them as sizes.
        ShowProgress(state.Phase, state.Done, state.Total, state.Total <= 0 ? ""
            : state.Unit == "files" ? state.Done.ToString("N0") + " из " + state.Total.ToString("N0") + " файлов"
            : DistributionProgressView.Size(state.Done) + " из " + DistributionProgressView.Size(state.Total));
    }

    public void ShowError(string message, bool profileReset)
    {
        errorText.Text = message ?? "";
        // Removing first means a repeated ShowError never adds the button twice; when inserted it
        // goes before the Close link.
        errorActions.Children.Remove(recover);
        if (profileReset) errorActions.Children.Insert(0, recover);
        errorPanel.Visibility = Visibility.Visible;
        UpdateMessages();
    }

    public void ClearError()
    {
        errorPanel.Visibility = Visibility.Collapsed;
        UpdateMessages();
    }

    /// <summary>
    /// Called only with total above zero; the result is clamped to the range 0 to 1.
    /// </summary>
    private static double Fraction(long done, long total) { return Math.Max(0, Math.Min(1, (double)done / total)); }

    /// <summary>
    /// A total of zero or less is unknown, so the bar runs indeterminate.
    /// </summary>
    private void ShowProgress(string phase, long done, long total, string count)
    {
        progressText.Text = phase ?? "";
        progress.IsIndeterminate = total <= 0;
        progress.Value = total <= 0 ? 0 : Fraction(done, total);
        progressCount.Text = count;
        progressPanel.Visibility = Visibility.Visible;
        UpdateMessages();
    }

    /// <summary>
    /// Hidden messages take no room, so the artwork meets the footer; visible ones keep 16 px above
    /// the footer and 9 px between the error and the progress.
    /// </summary>
    private void UpdateMessages()
    {
        bool error = errorPanel.Visibility == Visibility.Visible;
        bool running = progressPanel.Visibility == Visibility.Visible;
        progressPanel.Margin = new Thickness(0, error && running ? 9 : 0, 0, 0);
        messages.Margin = new Thickness(40, error || running ? 12 : 0, 40, error || running ? 16 : 0);
    }

    private void Update()
    {
        // A null news state passes null, so the choice is made without knowing whether a package
        // update exists.
        action = RfadHomeAction.Choose(root, installed, available, resumable, canPlay,
            news == null ? (bool?)null : news.PackageUpdateAvailable);
        string label = RfadHomeAction.Label(action);
        primary.Content = label;
        AutomationProperties.SetName(primary, label);
        primary.IsEnabled = !Blocked;
        verify.IsEnabled = !Blocked;
        // Back is blocked only by an operation; a running game still lets the user leave for the
        // collections list.
        back.IsEnabled = !working;
        // Pause works only during an operation and only until it has been sent once.
        pause.IsEnabled = working && !pauseSent;
        // Tools, quick settings and guarded buttons stay disabled while an operation or a game is
        // running.
        foreach (Button button in toolButtons.Concat(quickButtons).Concat(guarded)) button.IsEnabled = !Blocked;
        foreach (Button tab in new[] { graphicsTab, appearanceTab, experienceTab, launchModeTab }) tab.IsEnabled = !Blocked;
        // Update checks wait for a running game or a check already under way, but not for an
        // operation.
        updateCheck.IsEnabled = activity == null && (news == null || !news.Checking);
        Graphics.SetBlocked(Blocked);
        LaunchMode.SetBlocked(Blocked);
        Appearance.SetBlocked(Blocked);
        Experience.SetBlocked(Blocked);
        // The activity text replaces the status while it lasts; once activity is null the stored
        // status shows again.
        string shown = activity ?? status;
        homeStatus.Text = string.IsNullOrWhiteSpace(shown) ? "" : "●  " + shown;
        versionText.Text = "Установлена: " + CollectionUi.Version(installed) + "   ·   Доступна: " + CollectionUi.Version(available);
        folderText.Text = string.IsNullOrWhiteSpace(root) ? "▱  Выбрать папку RFAD" : "▱  " + root;
        // The full path goes in the tooltip because the text is cut with an ellipsis.
        folderText.ToolTip = root;
        // The fallback lists what is known locally while there is no structured history.
        fallbackText.Text = "Сведения о выпусках ещё не получены.\nУстановленная версия: " + CollectionUi.Version(installed)
            + "\nДоступная версия: " + CollectionUi.Version(available)
            + "\nПапка: " + (string.IsNullOrWhiteSpace(root) ? "не выбрана" : root);
    }

    /// <summary>
    /// Shows the news texts and rebuilds the history rows only when their data changed, so a
    /// routine refresh keeps the rows and their scroll position.
    /// </summary>
    private void ApplyNews()
    {
        // With news present, a missing text shows as empty instead of the defaults.
        patchText.Text = news == null ? "Обновления RFAD" : news.AuthorTitle ?? "";
        newsDetail.Text = news == null ? "Сведения авторов ещё не запрошены." : news.AuthorDetail ?? "";
        newsState.Text = news == null ? "Pelvarix pack" : news.PackTitle ?? "";
        availableText.Text = news == null ? "Нажми «Проверить обновления», чтобы узнать о новых выпусках." : news.PackDetail ?? "";
        newsChecked.Text = news == null ? "Ещё не проверено" : news.CheckedText ?? "";
        patchText.Foreground = CollectionUi.Ink(news != null && news.Attention ? CollectionUi.Gold : CollectionUi.Foreground);
        // A stale state swaps the intro for a warning that the last check failed.
        historyIntro.Text = news != null && news.Stale
            ? "Последняя проверка не удалась: сведения могут быть устаревшими."
            : "Выпуски авторов RFAD и нашего Pelvarix pack.";
        // A missing history counts as empty, which shows the fallback instead.
        RfadUpdateNewsItem[] items = news == null || news.History == null ? new RfadUpdateNewsItem[0] : news.History;
        // Fields of a row are joined with one control character and rows with another, so the key
        // changes whenever any shown field or change line does.
        string key = string.Join("\u0001", items.Select(item => string.Join("\u0002", new[] { item.Channel, item.Version,
            item.Date, item.Title, item.Status }.Concat(item.Changes ?? new string[0]))));
        historyFallback.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The count check rebuilds the rows whenever they no longer match the item count, even if
        // the key is equal.
        if (key == historyKey && historyItems.Children.Count == items.Length) return;
        historyKey = key;
        historyItems.Children.Clear();
        foreach (RfadUpdateNewsItem item in items) historyItems.Children.Add(HistoryRow(item));
    }

    private static Border HistoryRow(RfadUpdateNewsItem item)
    {
        StackPanel body = new StackPanel();
        // Blank parts are dropped, so a row with only a channel and a version shows two parts and
        // one separator.
        string meta = string.Join("  ·  ", new[] { item.Channel, item.Version, item.Date }.Where(x => !string.IsNullOrWhiteSpace(x)));
        body.Children.Add(CollectionUi.Text(meta, 11, CollectionUi.Ice));
        TextBlock title = CollectionUi.Text(item.Title, 15, CollectionUi.Foreground);
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new Thickness(0, 5, 0, 0);
        body.Children.Add(title);
        TextBlock state = CollectionUi.Text(item.Status, 12, CollectionUi.Gold);
        state.Margin = new Thickness(0, 3, 0, 6);
        body.Children.Add(state);
        // Null changes add no lines.
        foreach (string change in item.Changes ?? new string[0])
        {
            TextBlock line = CollectionUi.Text("•  " + change, 13, "#C9D3D8");
            line.LineHeight = 20;
            body.Children.Add(line);
        }
        Border row = DistributionStyle.Card(body);
        row.Margin = new Thickness(0, 0, 0, 10);
        return row;
    }
}
