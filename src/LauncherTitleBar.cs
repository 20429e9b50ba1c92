/*
 * Rewrites a window's existing header so the title text sits above a new row holding a back link,
 * which runs the caller's action, and a launcher version label. It walks a fixed layout shape: the
 * named Border, its Grid, the Grid's first StackPanel, and that panel's second child TextBlock. If
 * any step is missing, it throws InvalidOperationException before changing anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;

internal static class LauncherTitleBar
{
    public static void AttachCollectionsReturn(Window window, Action action)
    {
        // Each cast yields null on a missing or differently typed element, so every mismatch
        // reaches the single throw below instead of causing a cast or index exception.
        var titleBar = window.FindName("TitleBar") as Border;
        var grid = titleBar == null ? null : titleBar.Child as Grid;
        var panel = grid == null || grid.Children.Count == 0 ? null : grid.Children[0] as StackPanel;
        if (panel == null || panel.Children.Count < 2)
            throw new InvalidOperationException("Не найдена шапка WELBELIO.");
        var name = panel.Children[1] as TextBlock;
        if (name == null)
            throw new InvalidOperationException("Не найден заголовок WELBELIO.");

        // The TextBlock must leave its old panel before it is added to the new one, because a WPF
        // element has only one logical parent. The new stack is then inserted at index 1, the
        // title's original slot.
        panel.Children.Remove(name);
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(name);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var back = CollectionUi.Link("←  Все сборки", "#DBC18D");
        back.Height = 23;
        back.FontSize = 10;
        back.Padding = new Thickness();
        back.Margin = new Thickness(0, 4, 0, 0);
        back.Click += (sender, e) => action.Invoke();
        actions.Children.Add(back);

        var version = CollectionUi.Text(
            "Лаунчер " + LauncherSelfUpdate.DisplayVersion(LauncherSelfUpdate.RunningVersion),
            10,
            "#A6B5BF");
        version.Margin = new Thickness(12, 4, 0, 0);
        version.VerticalAlignment = VerticalAlignment.Center;
        version.ToolTip = "Обновления лаунчера — на экране «Все сборки».";
        actions.Children.Add(version);
        identity.Children.Add(actions);

        panel.Children.Insert(1, identity);
    }
}
