/*
 * Lets an element invoke a callback by mouse or keyboard. A left press arms a pending open when
 * its click count matches the mode: one click, or two for double-click. Dragging past the system
 * drag distance, or losing mouse capture, disarms it. Release opens only if the press is still
 * armed. Enter or Space with no modifier keys opens at once.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace RenriRio.Wpf.Controls;

internal static class SourceFolderNameInteraction
{
    internal static void Attach(FrameworkElement name, Action<FrameworkElement> open, bool arabic, bool singleClick = false)
    {
        // Each call to Attach gets its own copy of this state, shared by the handlers below.
        Point down = default;
        var pending = false;
        var moved = false;
        name.Focusable = true;
        name.ToolTip = singleClick
            ? (arabic ? "انقر لإدارة ظهور مجلدات المصدر" : "Click to manage source folder visibility")
            : (arabic ? "انقر مرتين لإدارة ظهور مجلدات المصدر" : "Double-click to manage source folder visibility");
        AutomationProperties.SetAutomationId(name, singleClick ? "Breakdown.SourceFolderIcon" : "Breakdown.SourceFolderName");
        name.MouseLeftButtonDown += (_, e) =>
        {
            // In double-click mode the first press, with ClickCount 1, clears pending, so only the
            // second press arms it.
            pending = e.ClickCount == (singleClick ? 1 : 2);
            moved = false;
            down = e.GetPosition(name);
        };
        name.MouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(name) - down;
            if (Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                moved = true;
                pending = false;
            }
        };
        name.MouseLeftButtonUp += (_, e) =>
        {
            // Pending is cleared on every release, so one armed press opens at most once.
            var opened = pending && !moved && Mouse.Captured is null;
            pending = false;
            if (!opened) return;
            open(name);
            e.Handled = true;
        };
        name.LostMouseCapture += (_, _) => pending = false;
        name.KeyDown += (_, e) =>
        {
            if ((e.Key is Key.Enter or Key.Space) && Keyboard.Modifiers == ModifierKeys.None)
            {
                open(name);
                e.Handled = true;
            }
        };
    }
}
