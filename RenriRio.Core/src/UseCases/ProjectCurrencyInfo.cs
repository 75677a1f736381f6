/*
 * Holds a currency's code, name and country; DisplayName joins code and name.
 */
namespace RenriRio.Core.UseCases;

public sealed record ProjectCurrencyInfo(string Code, string Name, string Country)
{
    public string DisplayName => $"{Code} — {Name}";
}
