/*
 * Five named tones for operational status messages, information through error.
 */
namespace RenriRio.Wpf.Services;

public enum OperationalTone
{
    Information,
    Success,
    Processing,
    Warning,
    Error
}
