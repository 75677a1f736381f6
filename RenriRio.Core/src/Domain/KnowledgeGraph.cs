/*
 * Enumerates knowledge source levels, applicability, verification, link status, match confidence
 * and risk. None has explicit values, so each defaults to its first member.
 */
namespace RenriRio.Core.Domain;

public enum KnowledgeSourceLevel { ProjectApproved, Manufacturer, Standard, CuratedEngineering, Inferred, InferredFromContext, Specification }
public enum KnowledgeApplicability { Included, Conditional, NotApplicable, Verify, Optional, Required }
public enum KnowledgeVerificationStatus { Verified, Curated, Indicative, NeedsReview, NeedsVerification, NotEngineerVerified, Provisional, RequiresProject }
public enum KnowledgeLinkStatus { Pending, Analyzing, Ready, Review, Limited, AmbiguousMatch, Enriching, Linked, Linking, Matched, NeedsReview, NoMatch, NotChecked, NotMatched }
/// <summary>
/// None (0), NoMatch (10) and Unknown (12) are separate members, as are Manual (5) and
/// ManualOverride (8).
/// </summary>
public enum KnowledgeMatchConfidence { None, Low, Medium, High, Exact, Manual, Ambiguous, DeterministicAutoLinked, ManualOverride, ManualSelected, NoMatch, Suggested, Unknown, WeakFallback }
public enum KnowledgeRiskLevel { Low, Medium, High }
