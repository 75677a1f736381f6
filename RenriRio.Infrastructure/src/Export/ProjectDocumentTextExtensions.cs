/*
 * Cuts a string to at most the given length; shorter strings pass through unchanged.
 */
namespace RenriRio.Infrastructure.Export;

internal static class ProjectDocumentTextExtensions
{
    public static string Truncate(this string value, int length) => value.Length <= length ? value : value[..length];
}
