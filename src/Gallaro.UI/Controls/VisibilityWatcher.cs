using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Gallaro.UI.Controls;

/// <summary>
/// Visual.IsVisible only covers the visual itself: a control on an unselected tab stays in the visual tree while an ancestor
/// is hidden. This watcher subscribes to IsVisible along the whole ancestor chain and to attachment to a window, and calls
/// back when the effective visibility changes.
/// </summary>
internal sealed class VisibilityWatcher : IDisposable
{
    private readonly Visual _target;
    private readonly Action<bool> _changed;
    private readonly List<Visual> _chain = [];
    /// <summary>
    /// Starts false, so the first check calls back only if the target is visible.
    /// </summary>
    private bool _visible;
    private bool _disposed;

    public VisibilityWatcher(Visual target, Action<bool> changed)
    {
        _target = target;
        _changed = changed;
        _target.AttachedToVisualTree += OnTreeChanged;
        _target.DetachedFromVisualTree += OnTreeChanged;
        Rebuild();
    }

    public bool IsVisible => _visible;

    private void OnTreeChanged(object? sender, VisualTreeAttachmentEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Unsubscribe();
        // Ancestors change with attachment, so the chain is rebuilt, and the old subscriptions are
        // dropped first.
        for (Visual? node = _target; node is not null; node = node.GetVisualParent())
        {
            node.PropertyChanged += OnPropertyChanged;
            _chain.Add(node);
        }
        Check();
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty) Check();
    }

    private void Check()
    {
        // Ignores visibility changes that arrive after Dispose.
        if (_disposed) return;
        // Outside a window the target counts as hidden, whatever the chain says.
        var visible = TopLevel.GetTopLevel(_target) is not null;
        if (visible)
            foreach (var node in _chain)
                if (!node.IsVisible) { visible = false; break; }
        // Calls back only on a change, never twice with the same value.
        if (visible == _visible) return;
        _visible = visible;
        _changed(visible);
    }

    private void Unsubscribe()
    {
        foreach (var node in _chain) node.PropertyChanged -= OnPropertyChanged;
        _chain.Clear();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        Unsubscribe();
        _target.AttachedToVisualTree -= OnTreeChanged;
        _target.DetachedFromVisualTree -= OnTreeChanged;
    }
}
