/*
 * Finds the BOQ tables inside one universal sheet and returns them as a list.
 */
using System.Collections.Immutable;

namespace RenriRio.Core.Intelligence;

public interface IUniversalBoqTableDetector
{
    IReadOnlyList<UniversalBoqTable> Detect(UniversalBoqSheet sheet);
}
