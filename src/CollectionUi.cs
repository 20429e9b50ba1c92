/*
 * Builds the WPF pieces of a borderless launcher window: brushes, text blocks, styled buttons,
 * panels, a custom title bar, layered artwork and a fixed identity block. Configure removes the
 * system caption through WindowChrome, so a window set up with it relies on the grid from Chrome
 * to drag, minimize and close it. Artwork stacks an image under a gradient and hands the image
 * layer to CollectionArtworkMotion and, if asked, CollectionWallpaperSlideshow. No state is shared
 * between calls, and each helper builds new brushes and elements.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

internal static class CollectionUi {
    public const string Gold = "#DBC18D";
    public const string Ice = "#AFCBD9";
    public const string Foreground = "#F5EEE3";
    public const string Muted = "#A6B5BF";
    public const string VelrelixDescription =
        "Сборка в духе оригинального Skyrim с гибкой настройкой геймплея под свой стиль игры.";
    public const string RfadDescription =
        "Сборка на базе Requiem с переработанным геймплеем, упором на билдостроение, новыми локациями и боссами.";

    /// <summary>
    /// Parses a color string into a new brush on every call. Eight-digit forms carry alpha first,
    /// so "#ED101B22" gives a nearly opaque fill and "#C8101B21" a translucent one.
    /// </summary>
    public static Brush Ink(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }
    public static TextBlock Text(string value, double size, string color) {
        // A null value becomes empty text. Wrapping is on by default, so callers that need a
        // single line, such as the byline letters, switch it off.
        return new TextBlock { Text = value ?? "", FontSize = size, Foreground = Ink(color), TextWrapping = TextWrapping.Wrap };
    }
    public static TextBlock Heading(string value, double size) {
        var block = Text(value, size, Foreground);
        block.FontFamily = new FontFamily("Georgia");
        return block;
    }

    /// <summary>
    /// A primary button is filled with the accent and has dark text; a secondary one gets a
    /// translucent dark fill and a gray border. The accent string is also spliced into the XAML
    /// below, so it must be a valid XAML color value or XamlReader.Parse throws.
    /// </summary>
    public static Button Button(string label, string accent, bool primary) {
        // When the system turns client-area animation off, both hover durations become zero and
        // the overlay changes at once.
        bool reduce = !SystemParameters.ClientAreaAnimation;
        string animationTime = reduce ? "0:0:0" : "0:0:0.14";
        var button = new Button {
            Content = label, Height = 48, Padding = new Thickness(18, 0, 18, 0),
            FontSize = 13, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Ink(primary ? "#10212A" : Foreground), Background = Ink(primary ? accent : "#C8101B21"),
            BorderBrush = Ink(primary ? accent : "#60737E"), BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(button, label);
        // The parsed style replaces the whole template. Background, border and padding reach it
        // through TemplateBinding, so later changes such as those in Link still apply. Because
        // FocusVisualStyle is cleared, the keyboard focus cue is the accent ring outset by 3 px.
        // Hover fades a white overlay to 10% opacity, a press dims the surface to 0.82 and a
        // disabled button drops to 0.40.
        button.Style = (Style)XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Button}'>" +
            "<Setter Property='FocusVisualStyle' Value='{x:Null}'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Button}'>" +
            "<Grid><Border x:Name='surface' CornerRadius='5' Background='{TemplateBinding Background}' " +
            "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>" +
            "<Grid><Border x:Name='hover' CornerRadius='4' Background='#FFFFFF' Opacity='0'/>" +
            "<ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' " +
            "VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/>" +
            "</Grid></Border><Border x:Name='focus' CornerRadius='7' Margin='-3' BorderBrush='" + accent +
            "' BorderThickness='1' Opacity='0' IsHitTestVisible='False'/></Grid>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Trigger.EnterActions><BeginStoryboard>" +
            "<Storyboard><DoubleAnimation Storyboard.TargetName='hover' Storyboard.TargetProperty='Opacity' To='0.10' Duration='" +
            animationTime + "'/></Storyboard></BeginStoryboard></Trigger.EnterActions>" +
            "<Trigger.ExitActions><BeginStoryboard><Storyboard><DoubleAnimation Storyboard.TargetName='hover' " +
            "Storyboard.TargetProperty='Opacity' To='0' Duration='" + animationTime + "'/></Storyboard></BeginStoryboard></Trigger.ExitActions></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='focus' Property='Opacity' Value='1'/></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='surface' Property='Opacity' Value='0.82'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.40'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        return button;
    }
    public static Button Link(string label, string accent) {
        // Starts from a secondary button so it keeps the same template, hover overlay and accent
        // focus ring, then strips the fill and border and colors the text with the accent.
        var button = Button(label, accent, false);
        button.Height = 34;
        button.Padding = new Thickness(6, 0, 6, 0);
        // A transparent brush still takes hits, so the whole button area stays clickable.
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Foreground = Ink(accent);
        button.FontSize = 12;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }
    public static Border Panel(UIElement child, string accent) {
        // Has a fixed gray border and a nearly opaque dark fill with 23 px padding.
        return new Border { Child = child, Padding = new Thickness(23), CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1), BorderBrush = Ink("#596C76"), Background = Ink("#ED101B22") };
    }
    public static void Configure(Window window, string title) {
        window.Title = title; window.Width = 1160;
        // Height is capped at 780 or the work area minus 20. For a 728 px work area this gives 708
        // and a MinHeight of 650. For a 600 px work area it gives 580, and MinHeight also becomes
        // 580 so the minimum never exceeds the start size.
        window.Height = Math.Min(780, SystemParameters.WorkArea.Height - 20);
        window.MinWidth = 980;
        window.MinHeight = Math.Min(650, window.Height);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.WindowStyle = WindowStyle.None; window.ResizeMode = ResizeMode.CanResize;
        window.Background = Ink("#0D151A"); window.Foreground = Ink(Foreground);
        window.FontFamily = new FontFamily("Segoe UI"); window.FontSize = 13;
        window.UseLayoutRounding = true; window.SnapsToDevicePixels = true;
        window.Icon = Assets.Picture("mark.png");
        // CaptionHeight 0 leaves no system drag area or caption buttons, while the 6 px resize
        // border keeps the edges resizable.
        var chrome = new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(8), GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false };
        WindowChrome.SetWindowChrome(window, chrome);
    }

    public static Grid Chrome(Window window, string brand, string accent, UIElement navigation,
                              bool transparentMark = false) {
        // Column 0 holds the mark and title, column 1 stretches for the optional navigation, and
        // column 2 holds the window buttons. A bottom line spans all three.
        var chrome = new Grid { Height = 66, Background = Ink("#0D1519") };
        chrome.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        chrome.ColumnDefinitions.Add(new ColumnDefinition());
        chrome.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // DragMove throws InvalidOperationException when the left button is not down, so the state
        // is checked and that exception is swallowed. Clicks on child buttons do not start a drag
        // because Button marks the mouse-down as handled.
        chrome.MouseLeftButtonDown += (s, e) => {
            if (e.ButtonState == MouseButtonState.Pressed) {
                try { window.DragMove(); } catch (InvalidOperationException) { }
            }
        };

        var identity = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(26, 0, 20, 0) };
        identity.Children.Add(new Image {
            Source = transparentMark ? TransparentMark() : Assets.Picture("mark.png"),
            Height = 30, Width = 30, Margin = new Thickness(0, 0, 14, 0)
        });
        var title = Text(brand, 11, accent);
        title.FontFamily = new FontFamily("Georgia"); title.VerticalAlignment = VerticalAlignment.Center;
        // The drawn mark comes with a second line under the title showing the running launcher
        // version. Otherwise the bitmap mark is used with the title alone.
        if (transparentMark) {
            var links = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            links.Children.Add(title);
            var version = Text("Лаунчер " + LauncherSelfUpdate.DisplayVersion(
                LauncherSelfUpdate.RunningVersion), 10, Muted);
            version.Margin = new Thickness(0, 5, 0, 0);
            version.ToolTip = "Обновления лаунчера — на экране «Все сборки».";
            links.Children.Add(version);
            identity.Children.Add(links);
        } else identity.Children.Add(title);
        chrome.Children.Add(identity);
        // A null navigation leaves the middle column empty, and that empty column still lets the
        // bar be dragged.
        if (navigation != null) { Grid.SetColumn(navigation, 1); chrome.Children.Add(navigation); }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(13, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center };
        // Link aligns content left by default, so both glyph buttons get a fixed 35 px width and
        // centered content.
        var minimize = Link("—", Muted); minimize.Width = 35; minimize.HorizontalContentAlignment = HorizontalAlignment.Center;
        // The automation name is set again because Link would otherwise announce only the bare
        // glyph.
        minimize.ToolTip = "Свернуть"; AutomationProperties.SetName(minimize, "Свернуть окно");
        minimize.Click += delegate { window.WindowState = WindowState.Minimized; };
        var close = Link("×", Muted); close.Width = 35; close.FontSize = 23;
        close.HorizontalContentAlignment = HorizontalAlignment.Center;
        close.ToolTip = "Закрыть"; AutomationProperties.SetName(close, "Закрыть окно");
        close.Click += delegate { window.Close(); };
        buttons.Children.Add(minimize); buttons.Children.Add(close);
        Grid.SetColumn(buttons, 2); chrome.Children.Add(buttons);
        var line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = Ink("#304049") };
        Grid.SetColumnSpan(line, 3); chrome.Children.Add(line);
        return chrome;
    }

    static ImageSource TransparentMark() {
        // Four drawings share one coordinate space: a hexagon outline, a filled shape, a light
        // highlight and an underline stroke. The Image it feeds sizes the result down to 30×30.
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(null, new Pen(Ink("#BED7DF"), 9),
            Geometry.Parse("M128,25 L220,78 220,178 128,231 36,178 36,78 Z")));
        drawing.Children.Add(new GeometryDrawing(Ink("#BED7DF"), null,
            Geometry.Parse("M62,175 L128,63 194,175 157,175 128,124 99,175 Z")));
        drawing.Children.Add(new GeometryDrawing(Ink("#F4F6F5"), null,
            Geometry.Parse("M116,86 L128,63 141,86 128,79 Z")));
        drawing.Children.Add(new GeometryDrawing(null, new Pen(Ink("#BED7DF"), 7),
            Geometry.Parse("M94,194 L162,194")));
        // Freezing the drawing and the image makes them read-only, so WPF does not track changes
        // on them and they can be shared.
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    public static Grid Artwork(string resource, bool strong, bool mirror = false, bool slideshow = false) {
        // ClipToBounds keeps anything the image layer renders outside the grid from showing, and
        // the dark background shows wherever the image does not cover.
        var stack = new Grid { ClipToBounds = true, Background = Ink("#0D151A") };
        var image = new Border { Background = new ImageBrush(Assets.Picture(resource)) {
            Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center } };
        // The cast holds because Background was set to an ImageBrush just above. The relative
        // transform flips the picture horizontally around its center, (.5, .5).
        if (mirror) ((ImageBrush)image.Background).RelativeTransform = new ScaleTransform(-1, 1, .5, .5);
        stack.Children.Add(image);
        // Motion is attached before the slideshow, and both get the same image border under the
        // overlay.
        CollectionArtworkMotion.Attach(stack, image);
        if (slideshow) CollectionWallpaperSlideshow.Attach(stack, image);
        // Overlay alpha rises from 15 at the top to 45, or 95 when strong, at 35% of the height,
        // then to 235 at 74% and 255 at the bottom. The picture fades into solid dark near the
        // lower edge.
        var stops = new GradientStopCollection { new GradientStop(Color.FromArgb(15, 7, 16, 21), 0),
            new GradientStop(Color.FromArgb(strong ? (byte)95 : (byte)45, 7, 16, 21), .35),
            new GradientStop(Color.FromArgb(235, 11, 17, 22), .74),
            new GradientStop(Color.FromArgb(255, 11, 17, 22), 1) };
        stack.Children.Add(new Border { IsHitTestVisible = false,
            Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1)) });
        return stack;
    }

    public static FrameworkElement RfadIdentity() {
        // Elements are named so they can be found by name later.
        var stack = new StackPanel { Name = "RfadIdentity", Width = 250 };
        var wordmark = Heading("RFAD", 85); wordmark.Name = "RfadWordmark"; wordmark.LineHeight = 88;
        wordmark.TextAlignment = TextAlignment.Center;
        stack.Children.Add(wordmark);
        // One column per character, 15 in all including spaces, spreads the letters evenly across
        // the 250 px width, about 16.7 px each.
        var byline = new System.Windows.Controls.Primitives.UniformGrid { Name = "RfadAuthorLine", Rows = 1, Columns = "by Quiet Falcon".Length,
            Height = 17, Margin = new Thickness(0, 5, 0, 0) };
        // The grid carries the full text as its automation name, because its children are separate
        // one-letter blocks.
        AutomationProperties.SetName(byline, "by Quiet Falcon");
        foreach (char item in "by Quiet Falcon") {
            var letter = Text(item.ToString(), 12, "#C3D7E0"); letter.TextAlignment = TextAlignment.Center;
            letter.TextWrapping = TextWrapping.NoWrap;
            byline.Children.Add(letter);
        }
        stack.Children.Add(byline);
        // The spacing is written as literal spaces, so this line stays in one text block.
        var pack = Text("H O L L O W   S E T", 9, "#91A8B4"); pack.Name = "RfadPackLine";
        pack.TextAlignment = TextAlignment.Center; pack.Margin = new Thickness(0, 9, 0, 0);
        stack.Children.Add(pack);
        return stack;
    }
    /// <summary>
    /// Null, empty or whitespace-only versions are shown as a dash.
    /// </summary>
    public static string Version(string value) { return String.IsNullOrWhiteSpace(value) ? "—" : value; }
    /// <summary>
    /// A 1 px line with 18 px of space above and below.
    /// </summary>
    public static Border Divider() { return new Border { Height = 1, Background = Ink("#465963"), Margin = new Thickness(0, 18, 0, 18) }; }
}
