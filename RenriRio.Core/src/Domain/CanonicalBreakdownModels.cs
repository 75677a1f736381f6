/*
 * Immutable records describe a breakdown tree, whose root nodes each nest child nodes recursively
 * and may link to an item.
 */
using System;

namespace RenriRio.Core.Domain
{
    /// <summary>
    /// Record equality compares the Children and OriginalDescriptionVariants arrays by reference,
    /// so nodes holding equal contents in separate arrays are unequal.
    /// </summary>
    public sealed record CanonicalBreakdownNode(
        BreakdownRowRole Role,
        string Key,
        string Label,
        CanonicalBreakdownNode[] Children,
        Guid? ItemId = null,
        string[]? OriginalDescriptionVariants = null,
        string GroupKey = "",
        string Number = "");

    public sealed record CanonicalBreakdownTree(
        string Version,
        string Fingerprint,
        CanonicalBreakdownNode[] Roots,
        int ItemCount);
}
