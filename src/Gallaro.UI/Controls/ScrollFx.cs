using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Gallaro.UI.Controls;

/// <summary>
/// Ties a page's scroll viewers to the top bar and the to-top button: the top bar's scrolled state and progress follow the
/// offset of the visible viewer, and the to-top button shows once the page is scrolled far enough.
/// </summary>
public sealed class ScrollFx : AvaloniaObject
{
    /// <summary>
    /// The top bar whose scrolled state and scroll progress follow the scrolling.
    /// </summary>
    public static readonly AttachedProperty<TopBar?> TopBarProperty =
        AvaloniaProperty.RegisterAttached<ScrollFx, Control, TopBar?>("TopBar");

    /// <summary>
    /// The button that scrolls back to the top; it gets the class "visible" once the page is scrolled far enough.
    /// </summary>
    public static readonly AttachedProperty<Button?> ToTopButtonProperty =
        AvaloniaProperty.RegisterAttached<ScrollFx, Control, Button?>("ToTopButton");

    /// <summary>
    /// Hysteresis: the scrolled state turns on above 24 and off below 8. Between the two it keeps
    /// its last value, so small movements near one edge don't make it flicker.
    /// </summary>
    public const double ScrolledEnter = 24;
    public const double ScrolledLeave = 8;

    static ScrollFx()
    {
        // Setting the property also creates the host's group.
        TopBarProperty.Changed.AddClassHandler<Control>((host, _) => GetGroup(host).Refresh());
        ToTopButtonProperty.Changed.AddClassHandler<Control>((host, e) =>
            GetGroup(host).SetButton(e.OldValue as Button, e.NewValue as Button));
    }

    public static TopBar? GetTopBar(Control host) => host.GetValue(TopBarProperty);
    public static void SetTopBar(Control host, TopBar? value) => host.SetValue(TopBarProperty, value);

    public static Button? GetToTopButton(Control host) => host.GetValue(ToTopButtonProperty);
    public static void SetToTopButton(Control host, Button? value) => host.SetValue(ToTopButtonProperty, value);

    /// <summary>
    /// One group per host control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Group> Groups = [];

    /// <summary>
    /// Scrolls the viewer smoothly to the top; a newer request replaces a running one. With reduced motion, without a window,
    /// or when already at the top it jumps there at once.
    /// </summary>
    public static void ScrollToTopSmooth(ScrollViewer viewer)
    {
        // The start is read once. Every frame interpolates from it to 0, regardless of any
        // scrolling in between.
        var start = viewer.Offset;
        var topLevel = TopLevel.GetTopLevel(viewer);
        // start.Y <= 0 covers an offset that is already at the top.
        if (Motion.Reduced || topLevel is null || start.Y <= 0)
        {
            viewer.ScrollToHome();
            return;
        }
        var token = new object();
        // AddOrUpdate replaces the previous request's token, so that request's next Frame finds a
        // mismatch and stops.
        SmoothTokens.AddOrUpdate(viewer, token);
        // Time is counted from the first frame, not from the request.
        TimeSpan? t0 = null;
        topLevel.RequestAnimationFrame(Frame);
        return;

        void Frame(TimeSpan now)
        {
            if (!SmoothTokens.TryGetValue(viewer, out var current) || !ReferenceEquals(current, token)) return;
            t0 ??= now;
            var t = Math.Clamp((now - t0.Value).TotalMilliseconds / 350, 0, 1);
            // Over 350ms: at t = 0.5, eased = 0.875, so starting from 1000px the offset is 125px.
            var eased = 1 - Math.Pow(1 - t, 3); // ease-out cubic
            viewer.Offset = new Vector(viewer.Offset.X, start.Y * (1 - eased));
            // The last frame has eased = 1 and sets the offset to 0 before the token is dropped.
            if (t < 1) topLevel.RequestAnimationFrame(Frame);
            else SmoothTokens.Remove(viewer);
        }
    }

    /// <summary>
    /// The offset beyond which the to-top button shows: 0.8 of the viewport height but at least 480, and at most half of the
    /// scrollable range.
    /// </summary>
    public static double ToTopThreshold(double viewport, double maxOffset) =>
        Math.Min(Math.Max(480, 0.8 * viewport), 0.5 * maxOffset);

    private static Group GetGroup(Control host)
    {
        if (!Groups.TryGetValue(host, out var group))
            Groups.Add(host, group = new Group(host));
        return group;
    }

    /// <summary>
    /// The running smooth scroll per viewer; a newer request replaces the token and so stops the older one.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, object> SmoothTokens = [];

    /// <summary>
    /// The scroll viewers of one host: the first visible one is active, and its offset drives the top bar and the to-top
    /// button. The scrolled state switches on above 24px and off below 8px.
    /// </summary>
    private sealed class Group
    {
        private readonly Control _host;
        /// <summary>
        /// Kept in child order, and the first visible viewer wins.
        /// </summary>
        private readonly List<(ScrollViewer Sv, VisibilityWatcher W)> _viewers = [];
        private ScrollViewer? _active;
        private bool _scrolled;
        private bool _pending;
        private Button? _button;

        public Group(Control host)
        {
            _host = host;
            host.AttachedToVisualTree += (_, _) => Bind();
            host.DetachedFromVisualTree += (_, _) => Unbind();
            if (TopLevel.GetTopLevel(host) is not null) Bind();
        }

        /// <summary>
        /// Reads the state again, e.g. when the top bar changes.
        /// </summary>
        public void Refresh() => Schedule();

        /// <summary>
        /// Moves the click handler from the old button to the new one.
        /// </summary>
        public void SetButton(Button? oldButton, Button? newButton)
        {
            // Without this, the old button would still scroll this host's viewer.
            if (oldButton is not null) oldButton.Click -= OnToTopClick;
            _button = newButton;
            if (newButton is not null) newButton.Click += OnToTopClick;
            Schedule();
        }

        private void OnToTopClick(object? sender, RoutedEventArgs e)
        {
            // With no visible viewer, a click does nothing.
            if (_active is not null) ScrollToTopSmooth(_active);
        }

        private void Bind()
        {
            // Unbind runs first, so a repeated attach does not subscribe twice.
            Unbind();
            // Only the host itself or its direct children count, read at the time of binding.
            IEnumerable<ScrollViewer> viewers = _host switch
            {
                ScrollViewer sv => [sv],
                Panel p => p.Children.OfType<ScrollViewer>(),
                _ => []
            };
            foreach (var sv in viewers)
            {
                sv.ScrollChanged += OnScrollChanged;
                // A viewer turning visible or hidden can change which viewer is active.
                _viewers.Add((sv, new VisibilityWatcher(sv, _ => Schedule())));
            }
            Schedule();
        }

        private void Unbind()
        {
            foreach (var (sv, w) in _viewers)
            {
                sv.ScrollChanged -= OnScrollChanged;
                w.Dispose();
            }
            _viewers.Clear();
        }

        private void OnScrollChanged(object? sender, ScrollChangedEventArgs e) => Schedule();

        /// <summary>
        /// Coalesces all requests into one update per frame.
        /// </summary>
        private void Schedule()
        {
            if (_pending) return;
            _pending = true;
            var topLevel = TopLevel.GetTopLevel(_host);
            if (topLevel is not null)
                topLevel.RequestAnimationFrame(_ => Update());
            else
                Dispatcher.UIThread.Post(Update, DispatcherPriority.Render); // no window: post instead of waiting for a frame
        }

        /// <summary>
        /// The first visible viewer becomes active; its offset sets the scrolled state, the progress and the button's visibility.
        /// </summary>
        private void Update()
        {
            // Reset first, so a request made during this update schedules another one.
            _pending = false;
            ScrollViewer? active = null;
            foreach (var (sv, w) in _viewers)
                if (w.IsVisible) { active = sv; break; }
            if (!ReferenceEquals(active, _active))
            {
                _active = active;
                // On a switch, the state follows the new viewer's offset directly, without
                // hysteresis.
                _scrolled = (active?.Offset.Y ?? 0) > ScrolledEnter;
            }
            else if (!_scrolled && (active?.Offset.Y ?? 0) > ScrolledEnter)
                _scrolled = true;
            else if (_scrolled && (active?.Offset.Y ?? 0) < ScrolledLeave)
                _scrolled = false;

            var offset = active?.Offset.Y ?? 0;
            var viewport = active?.Viewport.Height ?? 0;
            // Clamped, so content shorter than the viewport gives 0 rather than a negative range.
            var maxOffset = active is null ? 0 : Math.Max(0, active.Extent.Height - viewport);

            var bar = GetTopBar(_host);
            if (bar is not null)
            {
                bar.IsScrolled = _scrolled;
                // For offset 300 and range 1200 the progress is 0.25. A zero range gives 0 instead
                // of dividing by zero.
                bar.ScrollProgress = maxOffset > 0 ? offset / maxOffset : 0;
            }

            if (_button is not null)
                _button.Classes.Set("visible", maxOffset > 0 && offset > ToTopThreshold(viewport, maxOffset));
        }
    }
}
