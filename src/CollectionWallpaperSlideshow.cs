/*
 * Shows a cycling photo background behind a WPF grid, where the slide index is derived from a
 * clock that only counts time while some view is visible. Attach stores one instance per host grid
 * in an attached property. The constructor moves the photograph's brush into a two-layer grid so
 * that a new picture can fade in over the old one. Loaded subscribes to visibility, window-state,
 * system-parameter and rendering-tier changes, and each of these calls RefreshPolicy.
 * RefreshPolicy starts or pauses the shared clock and schedules a timer for the next 90-second
 * boundary; Unloaded, owner Closed and Dispose remove those subscriptions again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

internal sealed class CollectionWallpaperSlideshow {
    internal const int SlideSeconds = 90;
    internal const int FadeMilliseconds = 650;
    private static readonly string[] Resources = new string[] { "collections-rfad-portrait.png", "collections-rfad.png", "collections-rfad-moon.jpg", "collections-rfad-embers.png" };
    /// <summary>
    /// Attached to the host grid, so a second Attach call for the same host finds the instance that
    /// is already running.
    /// </summary>
    private static readonly DependencyProperty SlideshowProperty = DependencyProperty.RegisterAttached("WallpaperSlideshow", typeof(CollectionWallpaperSlideshow), typeof(CollectionWallpaperSlideshow));
    /// <summary>
    /// One clock shared by every attached instance, so several hosts visible at once show the same
    /// slide and count overlapping time once.
    /// </summary>
    private static readonly PlaybackClock SessionClock = new PlaybackClock(null);
    private readonly Grid host;
    private readonly Border photograph;
    private readonly Border currentLayer = new Border { IsHitTestVisible = false };
    private readonly Border nextLayer = new Border { IsHitTestVisible = false, Opacity = 0 };
    private readonly PlaybackClock clock;
    private readonly Func<string, ImageSource> picture;
    private readonly Func<bool> visibleEnvironment;
    private readonly Func<bool> animationEnvironment;
    private readonly DispatcherTimer timer;
    private Window owner;
    private bool loaded;
    private bool lifetime;
    private bool active;
    private bool disposed;
    /// <summary>
    /// -1 means no slide has been applied yet, and the original photograph brush is still showing.
    /// </summary>
    private int currentIndex = -1;
    private bool transitioning;
    /// <summary>
    /// Bumped on every start and finish, so a Completed callback from an older fade can tell that
    /// it no longer applies.
    /// </summary>
    private int transitionGeneration;
    private int pendingIndex = -1;

    /// <summary>
    /// Accumulates time only while at least one viewer has entered, so hidden periods never advance
    /// the playlist.
    /// </summary>
    internal sealed class PlaybackClock {
        private readonly Func<TimeSpan> timestamp;
        private TimeSpan accumulated;
        private TimeSpan started;
        private int viewers;
        /// <summary>
        /// With no injected source, Stopwatch ticks are converted to a TimeSpan.
        /// </summary>
        internal PlaybackClock(Func<TimeSpan> timestamp) { this.timestamp = timestamp ?? delegate { return TimeSpan.FromSeconds(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency); }; }
        internal int Viewers { get { return viewers; } }
        internal TimeSpan Elapsed { get { return accumulated + (viewers > 0 ? SinceStart() : TimeSpan.Zero); } }
        /// <summary>
        /// Clamped at zero, so a timestamp that goes backwards cannot subtract from the accumulated
        /// total.
        /// </summary>
        private TimeSpan SinceStart() { TimeSpan now = timestamp(); TimeSpan value = now - started; return value < TimeSpan.Zero ? TimeSpan.Zero : value; }
        /// <summary>
        /// Only the first viewer records the start; later viewers share the running span.
        /// </summary>
        internal void Enter() { if (viewers++ == 0) { started = timestamp(); } }
        /// <summary>
        /// Extra calls at zero viewers are ignored. When the last viewer leaves, the running span
        /// is folded into the accumulated total.
        /// </summary>
        internal void Leave() { if (viewers <= 0) { return; } if (viewers == 1) { accumulated += SinceStart(); } viewers--; }
    }

    internal bool IsTimerRunning { get { return timer.IsEnabled; } }
    internal bool HasLifetimeSubscriptions { get { return lifetime; } }
    internal bool HasAnimations { get { return nextLayer.HasAnimatedProperties; } }
    /// <summary>
    /// While a fade is running this already reports the incoming slide, so ShowSlide ignores a
    /// repeat request for it.
    /// </summary>
    internal int CurrentIndex { get { return transitioning ? pendingIndex : currentIndex; } }
    internal string CurrentResource { get { return CurrentIndex >= 0 ? Resources[CurrentIndex] : ""; } }
    internal double TransitionOpacity { get { return nextLayer.Opacity; } }
    internal Brush CurrentBackground { get { return currentLayer.Background; } }
    internal Border Photograph { get { return photograph; } }

    public static void Attach(Grid host, Border photograph) {
        if (host == null) { throw new ArgumentNullException("host"); }
        if (photograph == null) { throw new ArgumentNullException("photograph"); }
        CollectionWallpaperSlideshow existing = For(host);
        // Re-attaching the same photograph is a no-op, and a different photograph replaces the old
        // instance after disposing it.
        if (existing != null) { if (object.ReferenceEquals(existing.photograph, photograph)) { return; } existing.Dispose(); }
        host.SetValue(SlideshowProperty, new CollectionWallpaperSlideshow(host, photograph, SessionClock, null, null, null));
    }
    internal static CollectionWallpaperSlideshow For(Grid host) { return (CollectionWallpaperSlideshow)host.GetValue(SlideshowProperty); }
    internal static string ResourceAt(int index) { return Resources[index]; }
    /// <summary>
    /// Divides elapsed time into 90-second slots and wraps over the four resources; for example 200
    /// s gives slot 2 and index 2, while 380 s gives slot 4 and wraps to index 0. Negative time
    /// counts as zero.
    /// </summary>
    internal static int IndexAt(TimeSpan elapsed) { long ticks = SlideSeconds * TimeSpan.TicksPerSecond; long value = Math.Max(0L, elapsed.Ticks); return (int)((value / ticks) % Resources.Length); }
    /// <summary>
    /// Returns the time left to the next boundary. 200 s leaves 20 s into the slot, so the delay is
    /// 70 s; exactly on a boundary the delay is a full 90 s, never zero.
    /// </summary>
    internal static TimeSpan DelayAt(TimeSpan elapsed) { long ticks = SlideSeconds * TimeSpan.TicksPerSecond; return TimeSpan.FromTicks(ticks - (Math.Max(0L, elapsed.Ticks) % ticks)); }
    internal static bool Allowed(bool loaded, bool visible, bool minimized) { return loaded && visible && !minimized; }
    internal static bool FadeAllowed(bool clientAnimation, int renderingTier) { return clientAnimation && renderingTier >= 1; }

    internal CollectionWallpaperSlideshow(Grid host, Border photograph, PlaybackClock clock, Func<string, ImageSource> picture, Func<bool> visibleEnvironment, Func<bool> animationEnvironment) {
        this.host = host; this.photograph = photograph; this.clock = clock; this.picture = picture ?? delegate(string name) { return Assets.Picture(name); }; this.visibleEnvironment = visibleEnvironment; this.animationEnvironment = animationEnvironment;
        // The photograph's Child is replaced with the layer grid below, so any existing content is
        // rejected rather than lost.
        if (photograph.Child != null) { throw new ArgumentException("Wallpaper photograph must not contain UI content.", "photograph"); }
        currentLayer.Background = photograph.Background;
        photograph.Background = null;
        photograph.IsHitTestVisible = false;
        Grid layers = new Grid { IsHitTestVisible = false };
        layers.Children.Add(currentLayer);
        layers.Children.Add(nextLayer);
        photograph.Child = layers;
        timer = new DispatcherTimer(DispatcherPriority.Background, host.Dispatcher);
        timer.Tick += OnTick;
        host.Loaded += OnLoaded;
        host.Unloaded += OnUnloaded;
        // Runs before Loaded, when AnimateNow is false, so the first slide is set without a fade.
        // If that picture cannot be read, the original brush stays in place.
        ShowSlide(IndexAt(clock.Elapsed), false);
        // Covers a host that was already loaded before the instance was attached, since its Loaded
        // event has already fired.
        if (host.IsLoaded) { OnLoaded(host, new RoutedEventArgs()); }
    }

    private bool VisibleNow() {
        if (!loaded || disposed) { return false; }
        // Injected delegates replace the window checks. Otherwise the host and any owner window
        // must be visible, and the owner must not be minimized.
        return visibleEnvironment != null ? visibleEnvironment() : Allowed(loaded, host.IsVisible && (owner == null || owner.IsVisible), owner != null && owner.WindowState == WindowState.Minimized);
    }
    private bool AnimateNow() {
        if (!VisibleNow()) { return false; }
        // RenderCapability.Tier is shifted right by 16 before FadeAllowed compares it with 1.
        return animationEnvironment != null ? animationEnvironment() : FadeAllowed(SystemParameters.ClientAreaAnimation, RenderCapability.Tier >> 16);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        // Guards against a repeated Loaded event adding a second set of handlers and entering the
        // clock twice.
        if (loaded || disposed) { return; }
        loaded = true; owner = Window.GetWindow(host);
        host.IsVisibleChanged += OnVisibilityChanged;
        // These are static events, and they hold this instance until Detach removes the handlers
        // again.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        RenderCapability.TierChanged += OnEnvironmentChanged;
        if (owner != null) {
            owner.StateChanged += OnEnvironmentChanged;
            owner.IsVisibleChanged += OnVisibilityChanged;
            owner.Closed += OnOwnerClosed;
        }
        lifetime = true;
        RefreshPolicy();
    }
    private void OnUnloaded(object sender, RoutedEventArgs e) { Detach(); }
    private void OnOwnerClosed(object sender, EventArgs e) { Dispose(); }
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { RefreshPolicy(); }
    private void OnEnvironmentChanged(object sender, EventArgs e) { RefreshPolicy(); }
    private void OnSystemParametersChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // A null or empty property name signals that many parameters may have changed, so the
        // policy is rechecked for it too.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "ClientAreaAnimation") { RefreshPolicy(); }
    }
    private void Detach() {
        // Clearing loaded first makes VisibleNow false, and Pause then stops the timer, leaves the
        // clock and commits any fade.
        loaded = false; Pause();
        if (!lifetime) { return; }
        host.IsVisibleChanged -= OnVisibilityChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        RenderCapability.TierChanged -= OnEnvironmentChanged;
        if (owner != null) { owner.StateChanged -= OnEnvironmentChanged; owner.IsVisibleChanged -= OnVisibilityChanged; owner.Closed -= OnOwnerClosed; }
        lifetime = false; owner = null;
    }
    internal void Dispose() {
        if (disposed) { return; }
        disposed = true; Detach();
        // Removing the Loaded handler means that a later Loaded event cannot reactivate a disposed
        // instance.
        host.Loaded -= OnLoaded; host.Unloaded -= OnUnloaded; timer.Tick -= OnTick;
    }
    /// <summary>
    /// FinishTransition commits a fade that is still running, so the incoming slide remains visible
    /// while paused.
    /// </summary>
    private void Pause() { timer.Stop(); if (active) { clock.Leave(); active = false; } FinishTransition(); }
    internal void RefreshPolicy() {
        if (!VisibleNow()) { Pause(); return; }
        // On resume, the view jumps without a fade straight to the slide for the clock's current
        // phase.
        if (!active) { clock.Enter(); active = true; ShowSlide(IndexAt(clock.Elapsed), false); }
        if (!AnimateNow()) { FinishTransition(); }
        Schedule();
    }
    private void Schedule() {
        timer.Stop();
        if (!active) { return; }
        // Each tick is aimed exactly at the next boundary rather than repeating a fixed 90
        // seconds, so drift from late ticks does not add up.
        timer.Interval = DelayAt(clock.Elapsed);
        timer.Start();
    }
    private void OnTick(object sender, EventArgs e) {
        timer.Stop();
        // If visibility was lost without any event arriving, RefreshPolicy pauses instead of
        // advancing the slide.
        if (!VisibleNow()) { RefreshPolicy(); return; }
        ShowSlide(IndexAt(clock.Elapsed), true);
        Schedule();
    }
    private ImageSource ReadPicture(string resource) {
        // The listed failures return null, so ShowSlide keeps the current picture; any other
        // exception propagates to the caller.
        try { return picture(resource); }
        catch (System.IO.IOException) { return null; } catch (NotSupportedException) { return null; } catch (FormatException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
    }
    private static ImageBrush PhotoBrush(ImageSource image, string resource) {
        // Fills the area and crops the overflow; two of the resources are anchored to the left
        // edge instead of the centre.
        ImageBrush brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center, AlignmentX = (resource == "collections-rfad-moon.jpg" || resource == "collections-rfad-embers.png") ? AlignmentX.Left : AlignmentX.Center };
        if (brush.CanFreeze) { brush.Freeze(); }
        return brush;
    }
    internal void ShowSlide(int index, bool animate) {
        // An index outside the resource list throws even after disposal; only valid requests reach
        // the guards below.
        if (index < 0 || index >= Resources.Length) { throw new ArgumentOutOfRangeException("index"); }
        if (disposed || index == CurrentIndex) { return; }
        ImageSource source = ReadPicture(Resources[index]);
        if (source == null) { return; }
        ImageBrush target = PhotoBrush(source, Resources[index]);
        // Commits any running fade first, so the outgoing picture is always on the current layer
        // before a new one starts.
        FinishTransition();
        // Switches instantly when animation is off or there is no base picture to fade from.
        if (!animate || !AnimateNow() || currentLayer.Background == null) { currentLayer.Background = target; currentIndex = index; return; }
        pendingIndex = index;
        nextLayer.Background = target; nextLayer.Opacity = 0; transitioning = true; int generation = transitionGeneration = transitionGeneration + 1;
        // FillBehavior.Stop drops the animated value at the end; the Completed handler then moves
        // the brush down to the current layer.
        DoubleAnimation fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(FadeMilliseconds)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }, FillBehavior = FillBehavior.Stop };
        fade.Completed += delegate { if (transitioning && transitionGeneration == generation) { FinishTransition(); } };
        nextLayer.BeginAnimation(UIElement.OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
    }
    /// <summary>
    /// Raising the generation counter first invalidates any pending Completed callback. Clearing
    /// the top layer's animation and brush leaves only one picture held.
    /// </summary>
    private void FinishTransition() { transitionGeneration++; if (transitioning) { currentLayer.Background = nextLayer.Background; currentIndex = pendingIndex; } transitioning = false; pendingIndex = -1; nextLayer.BeginAnimation(UIElement.OpacityProperty, null); nextLayer.Opacity = 0; nextLayer.Background = null; }
}
