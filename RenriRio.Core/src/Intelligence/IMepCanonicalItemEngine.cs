/*
 * Declares a string fingerprint and a canonical identity for one input, and a report consolidating
 * many inputs.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepCanonicalItemEngine
{
    string SourceFingerprint(MepCanonicalizationInput input);

    MepCanonicalIdentity CanonicalIdentity(MepCanonicalizationInput input);

    MepCanonicalizationReport Consolidate(IEnumerable<MepCanonicalizationInput> inputs);
}
