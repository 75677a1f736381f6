using System;
using System.Linq;
using System.Threading;

using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Net.Mail;
using System.Runtime.InteropServices;

namespace RenriRio.Core.Domain;

/// <summary>
/// Identity visibly attributed to an engineering decision and evidence bundle.
/// </summary>
public sealed record EngineerIdentity
{
    /// <summary>Empty unverified identity used before onboarding is confirmed.</summary>
    public static EngineerIdentity Empty { get; } = new(string.Empty, string.Empty, false);

    /// <summary>
    /// Public construction always validates, so any instance built here has a non-empty name and
    /// company after cleaning.
    /// </summary>
    public EngineerIdentity(string fullName, string companyName)
        : this(fullName, companyName, true)
    {
    }

    /// <summary>
    /// Only the Empty instance skips validation; it is the one way to hold blank name and company.
    /// </summary>
    private EngineerIdentity(string fullName, string companyName, bool validate)
    {
        // Cleaning runs before the checks, so whitespace or control-character-only input counts as
        // empty and throws.
        FullName = Clean(fullName);
        CompanyName = Clean(companyName);
        // Name is checked before company, so when both are blank the error names fullName.
        if (validate && FullName.Length == 0) throw new ArgumentException("Full Name is required.", nameof(fullName));
        if (validate && CompanyName.Length == 0) throw new ArgumentException("Company Name is required.", nameof(companyName));
    }

    /// <summary>Written into saved decisions, returns and exports.</summary>
    public string FullName { get; }

    /// <summary>Organization responsible for the saved evidence.</summary>
    public string CompanyName { get; }

    /// <summary>Optional engineering role or discipline.</summary>
    public string JobTitle { get; init; } = "";

    /// <summary>Optional working contact number.</summary>
    public string CompanyPhone { get; init; } = "";

    /// <summary>Optional office or responsible business location.</summary>
    public string CompanyAddress { get; init; } = "";

    /// <summary>Optional responsible engineer email; no mail ownership verification is implied.</summary>
    public string Email { get; init; } = "";

    /// <summary>Name and company are mandatory; correctness remains engineer responsibility.</summary>
    public bool IsComplete => FullName.Length > 0 && CompanyName.Length > 0;

    /// <summary>Ready-to-pin compact attribution line.</summary>
    public string DisplayLine => IsComplete ? FullName + " · " + CompanyName : string.Empty;

    /// <summary>Trims user input and removes control characters except horizontal tabs.</summary>
    private static string Clean(string? value) => new((value ?? string.Empty).Trim().Where(character => !char.IsControl(character) || character == '\t').ToArray());
}

/// <summary>
/// Observable live state for the active engineering profile.
/// </summary>
public sealed class EngineerIdentityContext : IEngineerIdentityProvider, INotifyPropertyChanged
{
    /// <summary>
    /// Written with Interlocked.Exchange and read with Volatile.Read so a profile replaced on one
    /// thread is seen whole on another.
    /// </summary>
    private EngineerIdentity _current;

    public EngineerIdentityContext(EngineerIdentity current)
    {
        // A null profile is refused here and in Replace, so Current never returns null.
        _current = current ?? throw new ArgumentNullException(nameof(current));
    }

    /// <summary>Returns the current responsible-engineer profile.</summary>
    public EngineerIdentity Current => Volatile.Read(ref _current);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Atomically replaces the responsible-engineer profile and notifies on actual changes.</summary>
    public void Replace(EngineerIdentity profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The check is by reference, not record equality: replacing with an equal but distinct
        // instance still raises PropertyChanged.
        if (Interlocked.Exchange(ref _current, profile) != profile)
        {
            // Raised on the replacing thread after the swap, so handlers reading Current may
            // already see a later profile.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        }
    }
}
