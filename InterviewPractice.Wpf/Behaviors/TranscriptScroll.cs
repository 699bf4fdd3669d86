/*
 * Adds an attached property that keeps a list scrolled to its newest item. Once it is set to true
 * on an ItemsControl, the control subscribes to change notifications from its items collection,
 * waiting until the control has loaded. Each change queues a ScrollToEnd on the nearest
 * ScrollViewer at or above the control. A private attached flag limits each control to one
 * subscription.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InterviewPractice.Wpf.Behaviors;

/// <summary>
/// Auto-scrolls an <see cref="ItemsControl"/>'s host <see cref="ScrollViewer"/> whenever its
/// items collection changes. WPF has no built-in "scroll to end" property.
/// </summary>
public static class TranscriptScroll
{
    public static readonly DependencyProperty FollowLatestProperty =
        DependencyProperty.RegisterAttached(
            "FollowLatest",
            typeof(bool),
            typeof(TranscriptScroll),
            new PropertyMetadata(false, OnFollowLatestChanged));

    public static void SetFollowLatest(DependencyObject element, bool value) =>
        element.SetValue(FollowLatestProperty, value);

    public static bool GetFollowLatest(DependencyObject element) =>
        (bool)element.GetValue(FollowLatestProperty);

    /// <summary>
    /// Marks a control as already subscribed, so a repeated Loaded event or a direct call after
    /// Loaded does not add a second handler.
    /// </summary>
    private static readonly DependencyProperty WatchingProperty =
        DependencyProperty.RegisterAttached("Watching", typeof(bool), typeof(TranscriptScroll));

    private static void OnFollowLatestChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // Only a true value set on an ItemsControl starts watching.
        if (sender is not ItemsControl items || args.NewValue is not true)
        {
            return;
        }

        // This handler is never removed, and Loaded can fire again; the Watching flag turns those
        // later calls into no-ops.
        items.Loaded += (_, _) => Watch(items);
        // An element that has already loaded may not raise Loaded again, so it is watched right
        // away.
        if (items.IsLoaded)
        {
            Watch(items);
        }
    }

    private static void Watch(ItemsControl items)
    {
        if (items.GetValue(WatchingProperty) is true || items.Items is not INotifyCollectionChanged source)
        {
            return;
        }

        items.SetValue(WatchingProperty, true);
        source.CollectionChanged += (_, _) =>
            items.Dispatcher.BeginInvoke(() => FindScrollViewer(items)?.ScrollToEnd());
    }

    /// <summary>
    /// Starts at the given element itself and walks up through its visual parents, returning null
    /// if it reaches the root without finding a ScrollViewer.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject current)
    {
        while (current is not null)
        {
            if (current is ScrollViewer scroll)
            {
                return scroll;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
