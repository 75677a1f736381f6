/*
 * Result of comparing project identities; NotApplicable is the zero default.
 */
namespace RenriRio.Core.UseCases;

public enum ProjectIdentityAgreement { NotApplicable, Unknown, Match, Mismatch }
