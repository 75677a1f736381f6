namespace RenriRio.Core.Domain;

/// <summary>
/// The first member, ProjectApproved, is the default level.
/// </summary>
public enum KnowledgeSourceLevel { ProjectApproved, Manufacturer, Standard, CuratedEngineering, Inferred }
public enum KnowledgeApplicability { Included, Conditional, NotApplicable, Verify }
public enum KnowledgeVerificationStatus { Verified, Curated, Indicative, NeedsReview }
public enum KnowledgeLinkStatus { Pending, Analyzing, Ready, Review, Limited }
public enum KnowledgeMatchConfidence { None, Low, Medium, High, Exact, Manual }
public enum KnowledgeRiskLevel { Low, Medium, High }
