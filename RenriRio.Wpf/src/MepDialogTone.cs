/*
 * Declares six dialog tones, from information and success to confirmation and destructive, and
 * aliases the WPF window and message-box types.
 */
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Window = System.Windows.Window;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace RenriRio.Wpf;

public enum MepDialogTone
{
    Information,
    Warning,
    Error,
    Success,
    Confirmation,
    Destructive
}
