/*
 * Declares five tones, Information through Error, that classify operational status.
 */
using System.Windows;

namespace RenriRio.Wpf.Services;

public enum OperationalTone
{
    Information,
    Success,
    Processing,
    Warning,
    Error
}
