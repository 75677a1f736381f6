using System.Windows;
using System.Windows.Input;

namespace RenriRio.Wpf;

/// <summary>
/// The presentation the import workflow gives its dialogs: the window fits inside its owner (or the
/// work area when it has none), sits centred over it, and is moved by dragging its header.
/// </summary>
internal static class ImportBoqsDialogPresentation
{
    private const double Inset = 24;

    public static bool IsImportOwner(Window? owner) =>
        owner is { IsVisible: true } && owner.WindowState != WindowState.Minimized;

    public static void Attach(Window dialog, FrameworkElement header, double width, double height)
    {
        var area = Area(dialog);
        dialog.Width = Math.Max(1, Math.Min(width, area.Width - Inset));
        dialog.Height = Math.Max(1, Math.Min(height, area.Height - Inset));
        Center(dialog, area, dialog.Width, dialog.Height);
        Drag(dialog, header);
    }

    public static void AttachSurface(Window dialog, FrameworkElement surface, double width, double height) =>
        Attach(dialog, surface, width, height);

    /// <summary>
    /// The window keeps the given width (or less) and its content is told how much height is
    /// available; its own height follows the content.
    /// </summary>
    public static void AttachContentSized(Window dialog, FrameworkElement header, double width, Action<double, double> constrain)
    {
        var area = Area(dialog);
        double fitted = Math.Max(1, Math.Min(width, area.Width - Inset));
        dialog.Width = fitted;
        constrain(fitted, Math.Max(0, area.Height - Inset));
        dialog.UpdateLayout();
        Center(dialog, area, fitted, dialog.ActualHeight);
        Drag(dialog, header);
    }

    private static Rect Area(Window dialog) => dialog.Owner is { IsVisible: true, WindowState: not WindowState.Minimized } owner
        ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
        : SystemParameters.WorkArea;

    private static void Center(Window dialog, Rect area, double width, double height)
    {
        if (dialog.Owner?.WindowState == WindowState.Maximized) area = SystemParameters.WorkArea;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = area.Left + Math.Max(0, (area.Width - width) / 2);
        dialog.Top = area.Top + Math.Max(0, (area.Height - height) / 2);
    }

    private static void Drag(Window dialog, FrameworkElement header) =>
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) dialog.DragMove();
        };
}
