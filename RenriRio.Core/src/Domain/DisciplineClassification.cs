/*
 * DisciplineTheme defaults to Neutral, while the other two enums start at 1. In confidence, Low
 * (5) sits numerically above High (3).
 */
namespace RenriRio.Core.Domain;

public enum DisciplineTheme { Neutral, HvacMechanical, Plumbing, Electrical, MixedMep }
public enum DisciplineClassificationDecision { Accepted = 1, SecondaryValidation, NeedsReview, PrimaryAccepted }
public enum DocumentExtractionConfidence { NeedsReview = 1, Medium, High, HighConfidenceNative, Low, MediumNeedsReview, Unreadable }
