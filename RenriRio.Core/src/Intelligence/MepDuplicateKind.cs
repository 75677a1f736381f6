/*
 * Separates duplicates from one physical source from equivalent alternate representations.
 */
using System.Collections.Immutable;

namespace RenriRio.Core.Intelligence;

public enum MepDuplicateKind
{
    SamePhysicalSource,
    EquivalentAlternateRepresentation
}
