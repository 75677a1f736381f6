namespace RenriRio.Core.Domain;

/// <summary>Version of the scope add-on evaluation; a stored state of another version is evaluated again.</summary>
public static class ScopeAddOns
{
    public const string Version = "1.1-location-coverage";
}
