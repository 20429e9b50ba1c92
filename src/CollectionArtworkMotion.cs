/*
 * Drives a small pointer-following zoom and pan on a photograph layer inside a Grid, plus a helper
 * that reports whether a hub window is closing and a self-check routine for the motion.
 * CollectionArtworkMotion turns load, visibility, window-state, rendering-tier and
 * system-parameter events into calls to RefreshPolicy. RefreshPolicy either hooks the host's mouse
 * events or unhooks them and snaps the photograph back to scale 1 with zero offset. Pointer
 * positions become a clamped Frame through Calculate, and Apply writes it into one shared
 * ScaleTransform and TranslateTransform, optionally as a 200 ms eased animation. The check routine
 * hosts the Grid in an offscreen HwndSource and pumps the dispatcher so the animation clocks
 * actually advance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

// Window lifetime for the separate collection window.
internal sealed class CollectionWindowLifetime {
  private readonly Window hub;
  /// <summary>
  /// Holds the latest Closing arguments rather than a flag, so IsClosing reads Cancel when queried
  /// and a close that another handler cancelled does not count as closing.
  /// </summary>
  private CancelEventArgs closeRequest;
  private bool closed;
  /// <summary>
  /// Set only by BeginShutdown and never cleared.
  /// </summary>
  private bool shutdown;

  internal CollectionWindowLifetime(Window owner) {
    if (owner == null) throw new ArgumentNullException("owner");
    hub = owner;
    // Both handlers are anonymous and never removed, so they stay attached for the hub's whole
    // lifetime.
    hub.Closing += delegate(object sender, CancelEventArgs args) {
      closeRequest = args;
    };
    hub.Closed += delegate { closed = true; };
  }

  /// <summary>
  /// True as soon as any source reports the end: an explicit shutdown, a finished close, a pending
  /// uncancelled close, or a dispatcher that is shutting down.
  /// </summary>
  internal bool IsClosing {
    get {
      return shutdown || closed || (closeRequest != null && !closeRequest.Cancel) ||
        hub.Dispatcher.HasShutdownStarted || hub.Dispatcher.HasShutdownFinished;
    }
  }

  internal void BeginShutdown() { shutdown = true; }

  /// <summary>
  /// Returns false without calling Show or Activate when the hub is closing or closed.
  /// </summary>
  internal bool TryReturnToHub() {
    if (IsClosing) return false;
    hub.Show();
    hub.Activate();
    return true;
  }
}

// Small, clamped pointer-target motion applied to an enlarged photograph.
// Shade and text layers do not move; clipping reveals no edge.
internal sealed class CollectionArtworkMotion {
  /// <summary>
  /// The photograph extends 10 px past each host edge; at scale 1 this already exceeds the largest
  /// 8 px shift, so even mid-animation frames cover the host.
  /// </summary>
  internal const double Overscan = 10.0;
  internal const double MaximumScale = 1.035;
  internal const double MaximumX = 6.0, MaximumY = 8.0;
  /// <summary>
  /// Storing the instance on the Grid lets For find it later and keeps it reachable as long as the
  /// Grid is.
  /// </summary>
  private static readonly DependencyProperty MotionProperty = DependencyProperty.RegisterAttached(
    "ArtworkMotion", typeof(CollectionArtworkMotion), typeof(CollectionArtworkMotion));

  /// <summary>
  /// One scale is applied to both axes; X and Y are offsets in device-independent pixels.
  /// </summary>
  internal struct Frame {
    public double Scale, X, Y;
    public Frame(double scale, double x, double y) { Scale = scale; X = x; Y = y; }
  }

  private readonly Grid host;
  private readonly Border photograph;
  /// <summary>
  /// When non-null, this replaces the whole policy test in AllowedNow after the loaded check;
  /// Attach passes null, the check routine injects one.
  /// </summary>
  private readonly Func<bool> environment;
  private readonly ScaleTransform scale = new ScaleTransform(1, 1);
  private readonly TranslateTransform pan = new TranslateTransform();
  /// <summary>
  /// Last applied frame; MoveTo compares new frames against it to skip tiny moves.
  /// </summary>
  private Frame target = new Frame(1, 0, 0);
  private Window owner;
  /// <summary>
  /// loaded blocks a second Loaded from subscribing twice, listening tracks the mouse handlers,
  /// lifetime tracks the window and global subscriptions made in OnLoaded.
  /// </summary>
  private bool loaded, listening, lifetime;

  public static void Attach(Grid host, Border photograph) {
    host.SetValue(MotionProperty, new CollectionArtworkMotion(host, photograph, null));
  }
  internal static CollectionArtworkMotion For(Grid host) {
    return (CollectionArtworkMotion)host.GetValue(MotionProperty);
  }

  internal CollectionArtworkMotion(Grid host, Border photograph, Func<bool> environment) {
    this.host = host; this.photograph = photograph; this.environment = environment;
    // Bounded overscan keeps the edges covered at the maximum transform.
    photograph.Margin = new Thickness(-Overscan);
    // Pointer hits then go to the host and not to the moving photograph, whose transformed bounds
    // differ from the host's.
    photograph.IsHitTestVisible = false;
    // Centre origin makes scaling grow the image equally on every side.
    photograph.RenderTransformOrigin = new Point(0.5, 0.5);
    // Scale comes before translate, so the pan offsets are in host pixels and are not multiplied
    // by the scale.
    TransformGroup movable = new TransformGroup();
    movable.Children.Add(scale);
    movable.Children.Add(pan);
    photograph.RenderTransform = movable;
    // These two handlers are never removed, which is what lets a later Loaded re-enable motion
    // after an unload.
    host.Loaded += OnLoaded;
    host.Unloaded += OnUnloaded;
  }

  internal bool IsListening { get { return listening; } }
  internal bool HasLifetimeSubscriptions { get { return lifetime; } }
  internal bool HasAnimations { get { return scale.HasAnimatedProperties || pan.HasAnimatedProperties; } }
  internal Frame Target { get { return target; } }
  internal Border Photograph { get { return photograph; } }
  /// <summary>
  /// Pure form of the policy; tier 0 means software rendering, so at least tier 1 is required.
  /// </summary>
  internal static bool Allowed(bool loaded, bool visible, bool clientAnimation, int renderingTier, bool minimized) {
    return loaded && visible && clientAnimation && renderingTier >= 1 && !minimized;
  }

  private bool AllowedNow() {
    if (!loaded) return false;
    if (environment != null) return environment();
    // RenderCapability.Tier keeps the tier in its high word, hence the shift. With no owning
    // Window only host visibility counts and the minimized test is false.
    return Allowed(loaded, host.IsVisible && (owner == null || owner.IsVisible),
      SystemParameters.ClientAreaAnimation, RenderCapability.Tier >> 16,
      owner != null && owner.WindowState == WindowState.Minimized);
  }

  private void OnLoaded(object sender, RoutedEventArgs e) {
    // Loaded can be raised more than once; the flag guards the subscriptions, and owner is
    // captured once so Detach unhooks the same window.
    if (loaded) return; loaded = true; owner = Window.GetWindow(host);
    host.IsVisibleChanged += OnVisibilityChanged;
    // Static events keep a reference to this instance until Detach removes them.
    SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
    RenderCapability.TierChanged += OnEnvironmentChanged;
    if (owner != null) {
      owner.StateChanged += OnEnvironmentChanged;
      owner.IsVisibleChanged += OnVisibilityChanged;
      // A closing owner detaches even if Unloaded is never raised.
      owner.Closed += OnOwnerClosed;
    }
    // lifetime is set before RefreshPolicy so the subscriptions are recorded even if the policy
    // then disallows motion.
    lifetime = true; RefreshPolicy();
  }
  private void OnUnloaded(object sender, RoutedEventArgs e) { Detach(); }
  private void OnOwnerClosed(object sender, EventArgs e) { Detach(); }
  /// <summary>
  /// Clearing loaded first makes RefreshPolicy see motion as disallowed, so it unhooks the mouse
  /// and snaps to 1/0/0; a repeated call only repeats that reset.
  /// </summary>
  private void Detach() {
    loaded = false;
    if (lifetime) {
      host.IsVisibleChanged -= OnVisibilityChanged;
      SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
      RenderCapability.TierChanged -= OnEnvironmentChanged;
      if (owner != null) {
        owner.StateChanged -= OnEnvironmentChanged;
        owner.IsVisibleChanged -= OnVisibilityChanged;
        owner.Closed -= OnOwnerClosed;
      }
      // owner is cleared so the next Loaded looks up the current window.
      lifetime = false; owner = null;
    }
    RefreshPolicy();
  }
  private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { RefreshPolicy(); }
  private void OnEnvironmentChanged(object sender, EventArgs e) { RefreshPolicy(); }
  private void OnSystemParametersChanged(object sender, PropertyChangedEventArgs e) {
    // A null or empty name means every property changed, so it must also refresh.
    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "ClientAreaAnimation") RefreshPolicy();
  }

  /// <summary>
  /// Allowed while already listening changes nothing; disallowed always snaps to 1/0/0 without
  /// animation, which also stops any running animation.
  /// </summary>
  internal void RefreshPolicy() {
    bool allowed = AllowedNow();
    if (allowed && !listening) {
      host.MouseEnter += OnEnter;
      host.MouseMove += OnMove;
      host.MouseLeave += OnLeave;
      listening = true;
    } else if (!allowed) {
      if (listening) {
        host.MouseEnter -= OnEnter;
        host.MouseMove -= OnMove;
        host.MouseLeave -= OnLeave;
        listening = false;
      }
      Apply(new Frame(1, 0, 0), false);
    }
  }
  private void OnEnter(object sender, MouseEventArgs e) { MoveTo(e.GetPosition(host)); }
  private void OnMove(object sender, MouseEventArgs e) { MoveTo(e.GetPosition(host)); }
  private void OnLeave(object sender, MouseEventArgs e) { ReturnToCenter(); }

  private static double Clamp(double value) { return Math.Max(-1, Math.Min(1, value)); }
  /// <summary>
  /// Maps each axis to -1..1 and scales it. Example, width 490: X 367.5 gives 2*0.75-1 = 0.5, so
  /// pan X is 3.0; pointer (490,584) on a 490x584 host gives 6/8; points outside clamp. Any finite
  /// pointer, even the centre, yields scale 1.035; bad size or non-finite input gives 1/0/0.
  /// </summary>
  internal static Frame Calculate(Point pointer, double width, double height) {
    if (width <= 0 || height <= 0 || double.IsNaN(pointer.X) || double.IsNaN(pointer.Y) ||
        double.IsInfinity(pointer.X) || double.IsInfinity(pointer.Y)) return new Frame(1, 0, 0);
    return new Frame(MaximumScale, Clamp(2 * pointer.X / width - 1) * MaximumX,
      Clamp(2 * pointer.Y / height - 1) * MaximumY);
  }
  /// <summary>
  /// A disallowed call goes through RefreshPolicy so handlers are removed and the frame reset.
  /// Moves under 0.06 px are skipped, but the scale comparison means the first move from rest
  /// always applies.
  /// </summary>
  internal void MoveTo(Point pointer) {
    if (!AllowedNow()) { RefreshPolicy(); return; }
    Frame next = Calculate(pointer, host.ActualWidth, host.ActualHeight);
    if (Math.Abs(next.X - target.X) < 0.06 && Math.Abs(next.Y - target.Y) < 0.06 && next.Scale == target.Scale) return;
    Apply(next, true);
  }
  /// <summary>
  /// Animates back only while motion is allowed; otherwise it snaps.
  /// </summary>
  internal void ReturnToCenter() { Apply(new Frame(1, 0, 0), AllowedNow()); }

  private void Apply(Frame next, bool animate) {
    target = next;
    Animate(scale, ScaleTransform.ScaleXProperty, next.Scale, animate);
    Animate(scale, ScaleTransform.ScaleYProperty, next.Scale, animate);
    Animate(pan, TranslateTransform.XProperty, next.X, animate);
    Animate(pan, TranslateTransform.YProperty, next.Y, animate);
  }
  // Always clear/snap first: an immediate GetValue after a changed animation
  // otherwise reports the old base value instead of the exact final target.
  private static void Animate(Animatable value, DependencyProperty property, double next, bool animate) {
    // Read before clearing, this is the value currently shown, so a redirected animation starts
    // where the photograph visibly is.
    double from = (double)value.GetValue(property);
    value.BeginAnimation(property, null);
    value.SetValue(property, next);
    // The base value is already final, so no animation is needed when disabled or when the change
    // is negligible.
    if (!animate || Math.Abs(from - next) < 0.0001) return;
    // FillBehavior.Stop lets the set base value take over after 200 ms, so the resting value
    // equals next exactly.
    value.BeginAnimation(property, new DoubleAnimation(from, next, TimeSpan.FromMilliseconds(200)) {
      EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
      FillBehavior = FillBehavior.Stop
    }, HandoffBehavior.SnapshotAndReplace);
  }
}

// QA-only method exposed for deterministic immediate/animated transform tests.
internal static class CollectionArtworkMotionTests {
  /// <summary>
  /// Throws on the first failed condition; Run does not catch, so the run stops there.
  /// </summary>
  private static void Check(bool result, string message) { if (!result) throw new System.IO.IOException(message); }
  private static bool Near(double left, double right) { return Math.Abs(left - right) < 0.0001; }
  /// <summary>
  /// Invariant culture keeps the decimal separator fixed in scale/x/y strings.
  /// </summary>
  private static string Describe(CollectionArtworkMotion.Frame frame) {
    return frame.Scale.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "/" +
      frame.X.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "/" +
      frame.Y.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Appended to failure messages to show sampled frames and whether the host was really connected
  /// to a presentation source.
  /// </summary>
  private static string Diagnostics(
    Grid host,
    CollectionArtworkMotion.Frame initial,
    CollectionArtworkMotion.Frame requested,
    CollectionArtworkMotion.Frame end,
    IList<string> samples) {
    return " initial=" + Describe(initial) +
      " immediate=" + Describe(requested) +
      " end=" + Describe(end) +
      " samples=[" + string.Join(", ", samples) +
      "] IsLoaded=" + host.IsLoaded +
      " IsVisible=" + host.IsVisible +
      " PresentationSource=" + (PresentationSource.FromVisual(host) != null);
  }
  /// <summary>
  /// Runs a nested dispatcher loop for about the given time; the Background-priority tick lets
  /// higher-priority render and animation work run first.
  /// </summary>
  private static void Pump(int milliseconds) {
    DispatcherFrame frame = new DispatcherFrame();
    DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
    EventHandler stop = delegate { frame.Continue = false; };
    timer.Tick += stop;
    try {
      timer.Start();
      Dispatcher.PushFrame(frame);
    } finally {
      timer.Stop();
      // Removed in finally so a throwing frame leaves no handler on the timer.
      timer.Tick -= stop;
    }
  }
  /// <summary>
  /// Relies on the constructor's group layout: index 0 is the scale, index 1 the translation.
  /// </summary>
  private static CollectionArtworkMotion.Frame Current(Border photo) {
    TransformGroup group = (TransformGroup)photo.RenderTransform;
    ScaleTransform scale = (ScaleTransform)group.Children[0];
    TranslateTransform pan = (TranslateTransform)group.Children[1];
    Check(Near(scale.ScaleX, scale.ScaleY), "Photograph scale became non-uniform.");
    return new CollectionArtworkMotion.Frame(scale.ScaleX, pan.X, pan.Y);
  }
  /// <summary>
  /// Checks the numeric limits and then the geometry: the photograph's full rectangle, mapped into
  /// host coordinates, must cover the host within 0.01 px.
  /// </summary>
  private static void CheckCoverage(Grid host, Border photo) {
    CollectionArtworkMotion.Frame frame = Current(photo);
    Check(frame.Scale >= 0.9999 && frame.Scale <= CollectionArtworkMotion.MaximumScale + 0.0001
      && Math.Abs(frame.X) <= CollectionArtworkMotion.MaximumX + 0.0001
      && Math.Abs(frame.Y) <= CollectionArtworkMotion.MaximumY + 0.0001,
      "Artwork exceeded transform limits.");
    // RenderSize includes the negative margin, and TransformToAncestor adds both the -10 px layout
    // offset and the render transform.
    Rect bounds = photo.TransformToAncestor(host).TransformBounds(new Rect(new Point(0, 0), photo.RenderSize));
    Check(bounds.Left <= 0.01 && bounds.Top <= 0.01 &&
      bounds.Right >= host.ActualWidth - 0.01 && bounds.Bottom >= host.ActualHeight - 0.01,
      "Moving photograph exposes an uncovered edge.");
  }

  /// <summary>
  /// Tests the pure policy and Calculate first, then the live transforms, redirects, policy changes
  /// and unload cleanup.
  /// </summary>
  internal static void Run(IList<string> lines) {
    Check(CollectionArtworkMotion.Allowed(true, true, true, 2, false), "Normal artwork policy is disabled.");
    Check(!CollectionArtworkMotion.Allowed(false, true, true, 2, false)
      && !CollectionArtworkMotion.Allowed(true, false, true, 2, false)
      && !CollectionArtworkMotion.Allowed(true, true, false, 2, false)
      && !CollectionArtworkMotion.Allowed(true, true, true, 0, false)
      && !CollectionArtworkMotion.Allowed(true, true, true, 2, true),
      "Unloaded/hidden/reduced-motion/software/minimized artwork policy was allowed.");
    // Four viewport sizes, each with a pointer far top-left, far bottom-right and at the centre.
    foreach (Size viewport in new[] { new Size(490, 584), new Size(580, 714), new Size(980, 584), new Size(1160, 714) })
      foreach (Point pointer in new[] { new Point(-100, -100), new Point(viewport.Width + 100, viewport.Height + 100), new Point(viewport.Width / 2, viewport.Height / 2) }) {
        CollectionArtworkMotion.Frame target = CollectionArtworkMotion.Calculate(pointer, viewport.Width, viewport.Height);
        Check(Near(target.Scale, CollectionArtworkMotion.MaximumScale) &&
          Math.Abs(target.X) <= CollectionArtworkMotion.MaximumX &&
          Math.Abs(target.Y) <= CollectionArtworkMotion.MaximumY, "Pointer target is not clamped.");
      }
    Check(Near(CollectionArtworkMotion.Calculate(new Point(double.NaN, 0), 980, 650).Scale, 1), "Non-finite input created a transform.");

    // ClipToBounds hides the overscan, so only uncovered edges could become visible.
    Grid host = new Grid { Width = 490, Height = 584, ClipToBounds = true, Background = Brushes.Black };
    Border photo = new Border { Background = new ImageBrush(Assets.Picture("collections-rfad.png")) { Stretch = Stretch.UniformToFill } };
    host.Children.Add(photo);
    // Shade and text sit above the photograph and serve as layers that must not move.
    Border shade = new Border { Background = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), IsHitTestVisible = false }; host.Children.Add(shade);
    TextBlock text = new TextBlock { Text = "Неподвижный текст", Margin = new Thickness(32), VerticalAlignment = VerticalAlignment.Center }; host.Children.Add(text);
    // Captured by the injected delegate; flipping it and calling RefreshPolicy simulates reduced
    // motion or a hidden window.
    bool allowed = true;
    CollectionArtworkMotion motion = new CollectionArtworkMotion(host, photo, delegate { return allowed; });
    // The non-activating top-level HwndSource at (-32000,-32000) keeps the
    // Grid's PresentationSource and clock alive. Every return path disconnects
    // the RootVisual and disposes the source.
    HwndSourceParameters hwnd = new HwndSourceParameters("Collection artwork motion QA") {
      PositionX = -32000, PositionY = -32000,
      Width = (int)Math.Ceiling(host.Width), Height = (int)Math.Ceiling(host.Height),
      WindowStyle = unchecked((int)0x90000000), // WS_POPUP | WS_VISIBLE
      ExtendedWindowStyle = 0x08000000 | 0x00000080 // WS_EX_NOACTIVATE | TOOLWINDOW
    };
    HwndSource offscreenSource = new HwndSource(hwnd);
    try {
      try {
        offscreenSource.RootVisual = host;
        // Explicit layout gives the host its ActualWidth and ActualHeight before Calculate reads
        // them.
        host.Measure(new Size(host.Width, host.Height));
        host.Arrange(new Rect(0, 0, host.Width, host.Height));
        host.UpdateLayout();
        Pump(35);
        // Raised by hand; the loaded flag keeps an earlier framework-raised Loaded from doubling
        // the subscriptions.
        host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
        Check(motion.IsListening && motion.HasLifetimeSubscriptions, "Loaded artwork did not attach once.");
        Point before = text.TranslatePoint(new Point(0, 0), host);
        CollectionArtworkMotion.Frame initial = Current(photo);

        // A bounded pump after the move samples coverage and checks that the
        // text does not participate.
        motion.MoveTo(new Point(host.Width, host.Height));
        // Captured straight after MoveTo for the diagnostics only.
        CollectionArtworkMotion.Frame requested = Current(photo);
        bool changed = false, intermediate = false;
        List<string> hoverSamples = new List<string>();
        // Eight 35 ms pumps, about 280 ms, outlast the 200 ms animation, so later samples should
        // rest on the target while earlier ones can catch an intermediate scale.
        for (int sample = 0; sample < 8; sample++) {
          Pump(35);
          CheckCoverage(host, photo);
          CollectionArtworkMotion.Frame frame = Current(photo);
          hoverSamples.Add(Describe(frame));
          if (frame.Scale > initial.Scale + 0.0001) changed = true;
          if (frame.Scale > initial.Scale + 0.0001 && frame.Scale < CollectionArtworkMotion.MaximumScale - 0.0001)
            intermediate = true;
          Check(text.TranslatePoint(new Point(0, 0), host) == before && shade.RenderTransform.Value.IsIdentity, "Artwork motion moved text or the darkening layer.");
        }
        var hoverEnd = Current(photo);
        // For pointer (490,584) on a 490x584 host the target is 1.035/6/8.
        Check(changed && intermediate &&
          Near(hoverEnd.Scale, CollectionArtworkMotion.MaximumScale) &&
          Near(hoverEnd.X, CollectionArtworkMotion.MaximumX) &&
          Near(hoverEnd.Y, CollectionArtworkMotion.MaximumY),
          "Attached WPF artwork animation did not advance through an intermediate frame to the hover target." +
          Diagnostics(host, initial, requested, hoverEnd, hoverSamples));
        motion.ReturnToCenter();
        requested = Current(photo);
        bool returned = false; intermediate = false;
        List<string> returnSamples = new List<string>();
        for (int sample = 0; sample < 8; sample++) {
          Pump(35);
          CheckCoverage(host, photo);
          CollectionArtworkMotion.Frame frame = Current(photo);
          returnSamples.Add(Describe(frame));
          if (frame.Scale < hoverEnd.Scale - 0.0001) returned = true;
          if (frame.Scale < hoverEnd.Scale - 0.0001 && frame.Scale > 1.0001) intermediate = true;
        }
        var returnEnd = Current(photo);
        Check(returned && intermediate && Near(returnEnd.Scale, 1) && Near(returnEnd.X, 0) && Near(returnEnd.Y, 0),
          "Artwork did not return through an intermediate frame to center." + Diagnostics(host, hoverEnd, requested, returnEnd, returnSamples));

        // Reduced motion and hidden-window events immediately restore exact 1/0/0.
        motion.MoveTo(new Point(-100, -100));
        // The move toward -6/-8 is still animating 40 ms later when the policy is switched off, so
        // RefreshPolicy must drop a live animation.
        Pump(40); allowed = false; motion.RefreshPolicy();
        Check(!motion.IsListening && !motion.HasAnimations && Near(Current(photo).Scale, 1), "Reduced-motion/hidden policy left input or animation active.");
        // MoveTo while disallowed must go through RefreshPolicy and start nothing.
        motion.MoveTo(new Point(host.Width, host.Height));
        Check(!motion.HasAnimations && Near(Current(photo).Scale, 1), "Disabled artwork restarted animation.");
        // Re-enabling and moving leaves a live animation that Unloaded must clean up.
        allowed = true; motion.RefreshPolicy(); motion.MoveTo(new Point(host.Width, host.Height));
        Pump(35);
        host.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        Check(!motion.IsListening && !motion.HasLifetimeSubscriptions && !motion.HasAnimations && Near(Current(photo).Scale, 1),
          "Unloaded artwork retained global/window/input subscriptions or animation.");
        // Detach cleared loaded, so a new Loaded subscribes again.
        host.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
        Check(motion.IsListening && motion.HasLifetimeSubscriptions, "Reload did not restore artwork motion.");
        host.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        Check(!motion.IsListening && !motion.HasLifetimeSubscriptions && !motion.HasAnimations, "Repeated load/unload leaked motion.");
      } finally {
        // Raised again in finally so handlers are removed even when a check threw; Detach
        // tolerates the repeat.
        host.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        offscreenSource.RootVisual = null;
      }
    } finally {
      if (offscreenSource != null) offscreenSource.Dispose();
    }
    lines.Add("PASS photograph motion: offscreen non-activating HwndSource advances finite production animation clocks through intermediate frames, bounded 1.035/6px/8px motion and smooth return; no exposed edges in sampled frames, stationary shade/text; reduced-motion/hidden/minimized/tier policy and unload/reload cleanup. Environment policy is injected for clock QA; physical mouse/display appearance is not exercised.");
  }
}
