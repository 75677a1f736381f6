using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace RenriRio.Updates.Presentation;

/// <summary>Distinguishes neutral status from customer-relevant obstacles.</summary>
public enum UpdateMessageTone
{
    /// <summary>General progress or user-action information.</summary>
    Information,

    /// <summary>The customer exposure was reduced or eliminated.</summary>
    Success,

    /// <summary>Package installation will not start until the condition is resolved.</summary>
    Warning,

    /// <summary>An update obstacle or failure occurred.</summary>
    Error
}
