/*
 * Self-checks for the wallpaper slideshow that throw an IOException carrying a message on the
 * first failure and append PASS lines to the caller's list. Pure timing maths and the
 * PlaybackClock are tested with a manual timestamp. Then an instance is built over a solid-colour
 * test host with injected picture, visibility and animation delegates, hosted in an HwndSource,
 * and driven through Loaded, timer ticks, fades, read failures, hiding, unloading and disposal.
 * Pump runs the dispatcher so that animations and layout actually progress between checks. A final
 * instance inside a Window checks that closing the window releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal static class CollectionWallpaperSlideshowTests {
    private static void Check(bool result, string message) { if (!result) { throw new IOException(message); } }
    /// <summary>
    /// Runs a nested dispatcher frame until a Background-priority timer fires, so queued rendering
    /// and animation work can proceed for about that long.
    /// </summary>
    private static void Pump(int milliseconds) {
        DispatcherFrame frame = new DispatcherFrame();
        DispatcherTimer tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        EventHandler stop = delegate { frame.Continue = false; };
        tick.Tick += stop;
        try { tick.Start(); Dispatcher.PushFrame(frame); }
        finally { tick.Stop(); tick.Tick -= stop; }
    }
    /// <summary>
    /// A frozen 1600×900 solid colour gives each test slide a distinct, easily compared
    /// ImageSource.
    /// </summary>
    private static ImageSource Image(Color color) {
        GeometryDrawing drawing = new GeometryDrawing(new SolidColorBrush(color), null, new RectangleGeometry(new Rect(0, 0, 1600, 900)));
        drawing.Freeze(); DrawingImage image = new DrawingImage(drawing); image.Freeze(); return image;
    }
    internal static void Run(IList<string> lines) {
        Check(CollectionWallpaperSlideshow.SlideSeconds == 90 && CollectionWallpaperSlideshow.FadeMilliseconds == 650, "Production wallpaper schedule changed.");
        // 899999999 ticks is 89.9999999 s, just short of the first boundary, so it must still map
        // to slide 0.
        TimeSpan[] firstPhase = { TimeSpan.FromSeconds(-1), TimeSpan.Zero, TimeSpan.FromTicks(899999999L) };
        foreach (TimeSpan value in firstPhase) { Check(CollectionWallpaperSlideshow.IndexAt(value) == 0, "First wallpaper interval boundary is wrong."); }
        // Twelve boundaries cover three full wraps of the four slides, and one tick before each
        // boundary must leave exactly one tick of delay.
        for (int slide = 1; slide <= 12; slide++) {
            TimeSpan boundary = TimeSpan.FromSeconds(slide * 90);
            Check(CollectionWallpaperSlideshow.IndexAt(boundary) == (slide % 4) && CollectionWallpaperSlideshow.DelayAt(boundary) == TimeSpan.FromSeconds(90), "Wallpaper boundary/wrap interval is wrong.");
            Check(CollectionWallpaperSlideshow.DelayAt(boundary - TimeSpan.FromTicks(1)) == TimeSpan.FromTicks(1), "Wallpaper boundary is postponed.");
        }
        Check(CollectionWallpaperSlideshow.Allowed(true, true, false) && !CollectionWallpaperSlideshow.Allowed(false, true, false) && !CollectionWallpaperSlideshow.Allowed(true, false, false) && !CollectionWallpaperSlideshow.Allowed(true, true, true), "Hidden/minimized/unloaded wallpapers can run.");
        Check(CollectionWallpaperSlideshow.FadeAllowed(true, 2) && !CollectionWallpaperSlideshow.FadeAllowed(false, 2) && !CollectionWallpaperSlideshow.FadeAllowed(true, 0), "Reduced-motion/software rendering policy is wrong.");

        TimeSpan now = TimeSpan.Zero;
        CollectionWallpaperSlideshow.PlaybackClock clock = new CollectionWallpaperSlideshow.PlaybackClock(delegate { return now; });
        // One viewer from 0 to 37 s, two from 37 to 50 s, and one from 50 to 70 s. Counting
        // overlap once gives 70 s, not 83 s.
        clock.Enter(); now += TimeSpan.FromSeconds(37); clock.Enter(); now += TimeSpan.FromSeconds(13); clock.Leave(); now += TimeSpan.FromSeconds(20); clock.Leave();
        Check(clock.Elapsed == TimeSpan.FromSeconds(70) && clock.Viewers == 0, "Overlapping views double-counted visible time.");
        now += TimeSpan.FromHours(1); Check(clock.Elapsed == TimeSpan.FromSeconds(70), "Hidden wallpaper clock kept advancing.");
        // 20 more visible seconds bring the total to 90 s. The second Leave happens at zero
        // viewers and must not drive the count negative.
        clock.Enter(); now += TimeSpan.FromSeconds(20); clock.Leave(); clock.Leave();
        Check(clock.Elapsed == TimeSpan.FromSeconds(90) && clock.Viewers == 0, "Resume lost the shared wallpaper phase or underflowed viewers.");
        lines.Add("PASS wallpaper timing: exact 90-second boundaries/four-slide wrap, shared visible-time clock, overlapping hub/home views counted once, hidden time excluded, resume retained; fade respects reduced motion/rendering tier.");

        for (int index = 0; index < 4; index++) {
            BitmapImage bitmap = Assets.Picture(CollectionWallpaperSlideshow.ResourceAt(index));
            Check(bitmap.IsFrozen && bitmap.PixelWidth >= 1280 && bitmap.PixelHeight >= 720, "Wallpaper asset missing, unfrozen or too small: " + index);
        }
        ImageSource[] images = new ImageSource[] { Image(Colors.SlateBlue), Image(Colors.DarkCyan), Image(Colors.MidnightBlue), Image(Colors.DarkOrange) };
        Grid host = new Grid { Width = 580, Height = 714, ClipToBounds = true };
        // The scale transform stands in for a transform owned by other code, which the slideshow
        // must keep by reference.
        Border photograph = new Border { Background = new ImageBrush(images[0]), RenderTransform = new ScaleTransform(1.035, 1.035) };
        host.Children.Add(photograph);
        Border baseShade = new Border { Background = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), IsHitTestVisible = false };
        host.Children.Add(baseShade);
        TextBlock text = new TextBlock { Text = "RFAD", Margin = new Thickness(42), VerticalAlignment = VerticalAlignment.Bottom };
        host.Children.Add(text);

        now = TimeSpan.Zero;
        clock = new CollectionWallpaperSlideshow.PlaybackClock(delegate { return now; });
        bool visible = true, animate = true, fail = false;
        int reads = 0;
        // Counts decodes, throws a FileNotFoundException (an IOException that ReadPicture catches)
        // while fail is set, and rejects unknown names.
        CollectionWallpaperSlideshow slideshow = new CollectionWallpaperSlideshow(host, photograph, clock, delegate(string name) {
            reads++;
            if (fail) { throw new FileNotFoundException("Deliberate optional image failure"); }
            for (int index = 0; index < 4; index++) if (name == CollectionWallpaperSlideshow.ResourceAt(index)) return images[index];
            throw new IOException("Unexpected wallpaper request");
        }, delegate { return visible; }, delegate { return animate; });
        // Before Loaded, only the initial slide may be decoded, and no timer or subscriptions may
        // exist.
        Check(reads == 1 && slideshow.CurrentIndex == 0 && !slideshow.IsTimerRunning && !slideshow.HasLifetimeSubscriptions, "Unloaded artwork preloaded the playlist or started its timer.");
        HwndSourceParameters parameters = new HwndSourceParameters("Collection wallpaper QA") { PositionX = -32000, PositionY = -32000, Width = 580, Height = 714, WindowStyle = unchecked((int)0x90000000), ExtendedWindowStyle = 0x08000080 };
        using (HwndSource source = new HwndSource(parameters)) {
            try {
                source.RootVisual = host; host.Measure(new Size(580, 714)); host.Arrange(new Rect(0, 0, 580, 714)); host.UpdateLayout(); Pump(35);
                // Loaded is raised by hand so that activation timing is under the test's control;
                // the second raise checks that a repeat is ignored.
                host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                Check(slideshow.IsTimerRunning && slideshow.HasLifetimeSubscriptions && clock.Viewers == 1, "Visible wallpaper did not activate exactly once.");
                host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent)); Check(clock.Viewers == 1, "Repeated Loaded double-registered wallpaper.");
                Point beforeText = text.TranslatePoint(new Point(0, 0), host); Transform photoTransform = photograph.RenderTransform;
                now = TimeSpan.FromSeconds(90);
                // The private tick handler is invoked through reflection with the clock at 90 s,
                // so it should pick slide 1 and start a fade.
                typeof(CollectionWallpaperSlideshow).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(slideshow, new object[] { null, EventArgs.Empty });
                Check(slideshow.CurrentIndex == 1 && slideshow.IsTimerRunning, "The production timer callback did not select/reschedule the next wallpaper.");
                bool sampledIntermediateOpacity = false;
                // 22 pumps of 35 ms span about 770 ms, longer than the 650 ms fade, so at least
                // one partial-opacity sample is expected and the fade should have finished.
                for (int frame = 0; frame < 22; frame++) {
                    Pump(35); double opacity = slideshow.TransitionOpacity;
                    if (opacity > 0.001 && opacity < 0.999) { sampledIntermediateOpacity = true; }
                    Check(object.ReferenceEquals(photoTransform, photograph.RenderTransform) && text.TranslatePoint(new Point(0, 0), host) == beforeText && baseShade.RenderTransform.Value.IsIdentity, "Wallpaper transition moved text/shade or replaced pointer-motion transform.");
                }
                Check(sampledIntermediateOpacity && !slideshow.HasAnimations && slideshow.CurrentIndex == 1 && object.ReferenceEquals(((ImageBrush)slideshow.CurrentBackground).ImageSource, images[1]), "Crossfade did not advance and settle on the requested wallpaper.");
                Check(((Grid)photograph.Child).Children.Count == 2 && ((Border)((Grid)photograph.Child).Children[1]).Background == null, "Finished transition retained its second decoded image.");
                // A failed read must leave the current brush and index untouched.
                fail = true; Brush current = slideshow.CurrentBackground; slideshow.ShowSlide(2, true); fail = false;
                Check(object.ReferenceEquals(current, slideshow.CurrentBackground) && slideshow.CurrentIndex == 1 && !slideshow.HasAnimations, "Missing optional wallpaper blanked/replaced current photograph.");
                // With animation disabled, the slide switches at once to index 2, which is one of
                // the two left-anchored resources.
                animate = false; slideshow.ShowSlide(2, true);
                Check(slideshow.CurrentIndex == 2 && !slideshow.HasAnimations && ((ImageBrush)slideshow.CurrentBackground).AlignmentX == AlignmentX.Left, "Reduced-motion image switch animated or cropped the moon character.");
                // Hiding partway through a fade must commit slide 3. The clock leaves at 127 s.
                animate = true; slideshow.ShowSlide(3, true); Pump(35); visible = false; now = TimeSpan.FromSeconds(127); slideshow.RefreshPolicy();
                Check(!slideshow.IsTimerRunning && !slideshow.HasAnimations && clock.Viewers == 0 && slideshow.CurrentIndex == 3 && ((ImageBrush)slideshow.CurrentBackground).AlignmentX == AlignmentX.Left, "Hidden artwork retained timer/transition or fire portrait framing was lost.");
                // Only 127 visible seconds have passed, and 127 / 90 gives slot 1, so resuming at
                // 290 s must show slide 1, not the slide for 290 s.
                now = TimeSpan.FromSeconds(290); visible = true; slideshow.RefreshPolicy();
                Check(slideshow.CurrentIndex == 1 && clock.Elapsed == TimeSpan.FromSeconds(127) && clock.Viewers == 1, "Resume advanced the shared playlist during hidden time.");
                host.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
                Check(!slideshow.IsTimerRunning && !slideshow.HasLifetimeSubscriptions && !slideshow.HasAnimations && clock.Viewers == 0, "Unloaded wallpaper retained lifetime hooks or playback.");
                now += TimeSpan.FromHours(1); host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                Check(slideshow.IsTimerRunning && slideshow.HasLifetimeSubscriptions && clock.Viewers == 1, "Reload failed to resume wallpaper.");
                // Loaded after Dispose must not restart anything, because that handler has been
                // removed.
                slideshow.Dispose(); host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                Check(!slideshow.IsTimerRunning && !slideshow.HasLifetimeSubscriptions && !slideshow.HasAnimations && clock.Viewers == 0, "Disposed wallpaper reactivated or retained subscriptions.");
            } finally { slideshow.Dispose(); source.RootVisual = null; }
        }

        Grid windowHost = new Grid(); Border windowPhoto = new Border { Background = Brushes.Black }; windowHost.Children.Add(windowPhoto);
        Window window = new Window { Content = windowHost };
        clock = new CollectionWallpaperSlideshow.PlaybackClock(delegate { return now; });
        // Animation is disabled here, so the window case checks only the lifecycle and not fades.
        CollectionWallpaperSlideshow closeSlideshow = new CollectionWallpaperSlideshow(windowHost, windowPhoto, clock, delegate { return images[0]; }, delegate { return true; }, delegate { return false; });
        // Closing the owner window must, through its Closed event, release the timer, the
        // subscriptions and the clock viewer.
        windowHost.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent)); window.Close();
        Check(!closeSlideshow.IsTimerRunning && !closeSlideshow.HasLifetimeSubscriptions && clock.Viewers == 0, "Closing window did not release wallpaper lifecycle.");
        lines.Add("PASS wallpaper lifecycle: embedded four-image validation, one image loaded initially, real finite WPF crossfade through intermediate opacity, image-only transition, released second layer, optional-image fallback, left framing for moon/fire, pause/reload/dispose/window-close cleanup. No game or network actions.");
    }
}
