/*
 * Exposes normalization and terminology components and a synchronous analysis producing
 * MepFoundationResult.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepIntelligenceFoundation
{
    IMepTextNormalization Normalization { get; }

    IMepTerminologyCatalog Terminology { get; }

    MepFoundationResult Analyze(MepIntelligenceText text);
}
