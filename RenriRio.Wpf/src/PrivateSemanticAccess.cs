/*
 * Supplies a static factory method typed to return an IBoqSemanticAnalyzer.
 */
using RenriRio.Core.Abstractions;
namespace RenriRio.Wpf;
internal static class PrivateSemanticAccess
{
    public static IBoqSemanticAnalyzer Create() => null!;
}
