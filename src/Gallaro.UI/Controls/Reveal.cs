using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Gallaro.UI.Controls;

/// <summary>
/// Reveals the controls of a scrolling surface as they come into view. A control below the entry line is held hidden until it
/// reaches the line, then it slides up into place. Set <c>Reveal.IsEnabled="True"</c> on the scroll content. Every control
/// directly inside it goes through the same motion, in cascade.
/// </summary>
public sealed class Reveal : AvaloniaObject
{
    /// <summary>
    /// Only a change to true creates a host, and a control gets at most one.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Reveal, Control, bool>("IsEnabled");

    // The entry line, as a fraction of the viewport height measured from the viewer's top
    private const double EnterAt = 0.92;
    /// <summary>
    /// Cascade spacing: the n-th control entering in one pass waits n steps, capped at MaxSteps, so
    /// the longest wait is 6 × 70 = 420ms.
    /// </summary>
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(70);
    private const int MaxSteps = 6;

    /// <summary>
    /// The starting position of a held control: a little lower and a little smaller.
    /// </summary>
    private static readonly ITransform HiddenTransform = TransformOperations.Parse("translateY(28px) scale(0.97)");

    static Reveal()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            // ConditionalWeakTable.Add throws on an existing key, so a control set to true again
            // keeps its first host.
            if (e.NewValue is true && !Hosts.TryGetValue(control, out _))
                Hosts.Add(control, new Host(control));
        });
    }

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Whether the control is currently held hidden by the reveal scope of its scroll viewer.
    /// </summary>
    internal static bool IsHidden(Control control)
    {
        // The nearest scroll viewer is the one Host.Attach registered the control with, so this
        // lookup reaches the same scope.
        var viewer = control.FindAncestorOfType<ScrollViewer>();
        return viewer is not null && Scopes.TryGetValue(viewer, out var scope) && scope.IsHidden(control);
    }

    /// <summary>
    /// Classifies and reveals at once, for a control inside a scroll viewer or for the viewer itself.
    /// </summary>
    internal static void Flush(Control? inside)
    {
        // Run is called directly here. A pass already posted by Schedule still runs afterwards.
        var viewer = inside as ScrollViewer ?? inside?.FindAncestorOfType<ScrollViewer>();
        if (viewer is not null && Scopes.TryGetValue(viewer, out var scope))
            scope.Run();
    }

    // One host per attached control, one scope per scroll viewer - shared between hosts in the same scrolling surface
    private static readonly ConditionalWeakTable<Control, Host> Hosts = [];
    /// <summary>
    /// The keys are weak, so an entry never keeps a viewer or control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, Scope> Scopes = [];

    private static Scope GetScope(ScrollViewer viewer)
    {
        if (!Scopes.TryGetValue(viewer, out var scope))
            Scopes.Add(viewer, scope = new Scope(viewer));
        return scope;
    }

    /// <summary>
    /// Follows an attached control: its children or realized containers, and its attachment to a scroll viewer.
    /// </summary>
    private sealed class Host
    {
        private readonly Control _control;
        private Scope? _scope;

        public Host(Control control)
        {
            _control = control;
            control.AttachedToVisualTree += (_, _) => Attach();
            control.DetachedFromVisualTree += (_, _) => Detach();
            if (control is ItemsControl items)
            {
                // With virtualization, containers come and go while scrolling. Before attachment
                // _scope is null and these events are ignored; Attach then picks up whatever is
                // realized at that point.
                items.ContainerPrepared += (_, e) => _scope?.Add(e.Container);
                items.ContainerClearing += (_, e) => _scope?.Remove(e.Container);
            }
            else if (control is Panel panel)
                panel.Children.CollectionChanged += OnChildrenChanged;
            // For a control already in a window when enabled, AttachedToVisualTree has already
            // fired, so it attaches now.
            if (TopLevel.GetTopLevel(control) is not null)
                Attach();
        }

        private IEnumerable<Control> Targets => _control switch
        {
            ItemsControl items => items.GetRealizedContainers(),
            Panel panel => panel.Children,
            _ => []
        };

        private void Attach()
        {
            var viewer = _control.FindAncestorOfType<ScrollViewer>();
            // Without a scroll viewer ancestor nothing is tracked. Adding targets that are already
            // registered does nothing, since Scope.Add ignores duplicates.
            if (viewer is null) return;
            _scope = GetScope(viewer);
            foreach (var target in Targets) _scope.Add(target);
        }

        private void Detach()
        {
            if (_scope is null) return;
            // Remove resets held and entering controls, so none stays hidden once detached.
            foreach (var target in Targets) _scope.Remove(target);
            _scope = null;
        }

        private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_scope is null) return;
            // Old items go first, so a control in both lists is registered again as shown and
            // classified anew.
            if (e.OldItems is not null) foreach (Control item in e.OldItems) _scope.Remove(item);
            if (e.NewItems is not null) foreach (Control item in e.NewItems) _scope.Add(item);
        }
    }

    /// <summary>
    /// One scrolling surface: the registered controls, their state and the viewer's visibility. A control is classified by
    /// comparing its top with the entry line.
    /// </summary>
    private sealed class Scope
    {
        private readonly ScrollViewer _viewer;
        private readonly VisibilityWatcher _watcher;

        /// <summary>
        /// Hidden means held at the hidden position, Entering means playing the entry motion, and
        /// Shown carries no hold.
        /// </summary>
        private enum State { Shown, Hidden, Entering }

        private readonly Dictionary<Control, State> _targets = [];
        private readonly HashSet<Control> _toClassify = [];
        private bool _pending;

        public Scope(ScrollViewer viewer)
        {
            _viewer = viewer;
            // Scrolling and changes of extent or viewport bring hidden controls up to the entry line
            _viewer.ScrollChanged += (_, _) => Schedule();
            // When the viewer becomes visible again, its shown controls are classified anew
            _watcher = new VisibilityWatcher(viewer, visible =>
            {
                if (!visible) return;
                foreach (var (target, state) in _targets)
                    if (state == State.Shown) _toClassify.Add(target);
                Schedule();
            });
        }

        public bool IsHidden(Control target) => _targets.TryGetValue(target, out var state) && state == State.Hidden;

        public void Add(Control target)
        {
            // An already registered control keeps its state and is not queued again.
            if (_targets.TryAdd(target, State.Shown))
            {
                _toClassify.Add(target);
                Schedule();
            }
        }

        public void Remove(Control target)
        {
            if (!_targets.Remove(target, out var state)) return;
            _toClassify.Remove(target);
            // Shown controls carry no hold, so only the others need a reset. An entering control's
            // completion callback checks registration before it writes a state.
            if (state != State.Shown) FxPlayer.Reset(target);
        }

        // Coalesces all requests into one pass after layout
        private void Schedule()
        {
            if (_pending) return;
            _pending = true;
            // Loaded priority runs after layout, so Bounds and TranslatePoint reflect the current
            // arrangement.
            Dispatcher.UIThread.Post(Run, DispatcherPriority.Loaded);
        }

        public void Run()
        {
            // Cleared first, so a Schedule call during this pass posts a new one.
            _pending = false;
            var viewport = _viewer.Viewport.Height;
            // When the viewer is invisible or not yet measured, _toClassify is kept. Queued
            // controls are then classified on a later pass, such as the one the visibility
            // callback schedules.
            if (Motion.Reduced || !_watcher.IsVisible || viewport <= 0)
            {
                if (Motion.Reduced) ShowAllNow();
                return;
            }
            // For a 600px viewport the line lies 552px below the viewer's top.
            var line = EnterAt * viewport;

            // Classify new controls: a visible, shown control whose top lies below the entry line is held hidden at once.
            // A control whose top cannot be measured yet stays shown.
            int shift = 0;
            foreach (var target in _toClassify)
            {
                if (_targets.TryGetValue(target, out var state) && state == State.Shown && target.IsVisible &&
                    TopOf(target) is { } top && top > line)
                {
                    _targets[target] = State.Hidden;
                    FxPlayer.Hold(target, 0, HiddenTransform);
                }
            }
            _toClassify.Clear();

            // Hidden controls, from the top down: one that lies entirely above the viewer is shown without motion,
            // one above the entry line enters, in cascade.
            foreach (var (target, tops) in _targets
                         .Where(t => t.Value == State.Hidden)
                         .Select(t => (target: t.Key, top: TopOf(t.Key)))
                         .Where(t => t.top.HasValue)
                         .OrderBy(t => t.top)
                         .ToList())
            {
                // The list is built before the loop, so the state changes below leave the walked
                // sequence alone. Controls whose top can't be measured are skipped and stay hidden
                // until a later pass.
                var top = tops!.Value;
                // Its bottom is above the viewer's top, e.g. top -300 with height 200. It has been
                // scrolled past, so it is shown at rest.
                if (top + target.Bounds.Height < 0)
                {
                    _targets[target] = State.Shown;
                    FxPlayer.Reset(target);
                }
                else if (top < line)
                {
                    _targets[target] = State.Entering;
                    // Each further control starts one step later, up to the maximum delay
                    var delay = Step * Math.Min(shift++, MaxSteps);
                    FxPlayer.Play(target, delay, TimeSpan.FromMilliseconds(500),
                        FxPlayer.Ease, TimeSpan.FromMilliseconds(700), FxPlayer.RevealBounce, null,
                        () =>
                        {
                            // Only mark it shown if the control is still registered
                            if (_targets.ContainsKey(target)) _targets[target] = State.Shown;
                        });
                }
            }
        }

        // With reduced motion every held control is shown in its resting position
        private void ShowAllNow()
        {
            // The keys are copied because values change during the loop.
            foreach (var target in _targets.Keys.ToList())
            {
                if (_targets[target] == State.Shown) continue;
                _targets[target] = State.Shown;
                FxPlayer.Reset(target);
            }
            _toClassify.Clear();
        }

        /// <summary>
        /// The top of the control in the viewer's coordinates, mapped from its visual parent. Null while the control has no
        /// visual parent or cannot be mapped to the viewer.
        /// </summary>
        private double? TopOf(Control target)
        {
            if (target.GetVisualParent() is not { } layoutRoot) return null;
            // Bounds.Y is the layout position inside the parent and does not include a render
            // transform.
            var point = layoutRoot.TranslatePoint(new Point(0, target.Bounds.Y), _viewer);
            // TranslatePoint yields null when the two visuals share no tree.
            return point?.Y;
        }
    }
}
