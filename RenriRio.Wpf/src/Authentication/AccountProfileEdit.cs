using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RenriRio.Wpf.Authentication;

// Editable account/profile fields only. Mutations require a fresh UI-supplied
// authenticated account id and profile revision; never derived from local JWTs.
public sealed record AccountProfileEdit(
    string FullName, string CompanyName, string JobTitle,
    string CompanyPhone, string CompanyAddress, long Revision)
{
    public string AccountId { get; init; } = "";
    /// <summary>
    /// Returns a new normalised copy; the original edit is left untouched and AccountId is carried
    /// over unchanged.
    /// </summary>
    public AccountProfileEdit Validate()
    {
        // Revision 0 = uninitialized profile. Positive values are optimistic
        // concurrency; invalid/negative edits never reach the backend.
        if (Revision < 0) throw new AuthenticationUiException("profile_invalid", false);
        return new AccountProfileEdit(Field(FullName, 120, required: true), Field(CompanyName, 160, required: true), Field(JobTitle, 120), Field(CompanyPhone, 50), Field(CompanyAddress, 400), Revision) { AccountId = AccountId };
    }
    internal static string Field(string value, int max, bool required = false)
    {
        value = value.Trim();
        // Length counts Unicode scalars, so a surrogate pair counts once; control, format and line
        // or paragraph separator characters are rejected even inside the text.
        if ((required && value.Length == 0) || value.EnumerateRunes().Count() > max || Regex.IsMatch(value, @"[\p{Cc}\p{Cf}\p{Zl}\p{Zp}]")) throw new AuthenticationUiException("profile_invalid", false);
        return value;
    }
    /// <summary>
    /// A user with no profile revision maps to 0, the uninitialised value that Validate accepts.
    /// </summary>
    public static AccountProfileEdit From(AuthenticatedUser user) => new(user.FullName, user.CompanyName, user.JobTitle, user.CompanyPhone, user.CompanyAddress, user.ProfileRevision ?? 0) { AccountId = user.Id };
}
