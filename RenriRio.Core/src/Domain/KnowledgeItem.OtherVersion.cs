// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From KnowledgeItem.cs: another
// version of KnowledgeSourceLevel, KnowledgeVerificationStatus and KnowledgeApplicability (ReferenceCatalog,
// Unverified, Excluded). KnowledgeGraph.cs declares the ones the program uses; its KnowledgeRiskLevel is the
// same as the one KnowledgeItem.cs repeated, so that one is not kept here.
namespace RenriRio.Core.Domain;

public enum KnowledgeSourceLevel
{
    CuratedEngineering,
    ReferenceCatalog
}

public enum KnowledgeVerificationStatus
{
    Curated,
    NeedsVerification,
    Unverified
}

public enum KnowledgeApplicability
{
    Included,
    Optional,
    Excluded
}
