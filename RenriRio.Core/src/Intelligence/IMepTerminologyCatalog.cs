/*
 * Versioned MEP terminology list that matches normalized text into an evidence set.
 */
using System.Collections.Immutable;

namespace RenriRio.Core.Intelligence;

public interface IMepTerminologyCatalog
{
    string Version { get; }
    IReadOnlyList<MepTerminologyEntry> Entries { get; }
    MepEvidenceSet Match(MepNormalizedText text);
}
