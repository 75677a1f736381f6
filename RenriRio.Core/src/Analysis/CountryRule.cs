/*
 * Record for one country rule: keyed value or formula, unit, source, effective date and approval.
 */
namespace RenriRio.Core.Analysis;

public sealed record CountryRule(
    string CountryCode,
    string RuleKey,
    decimal Value,
    string Formula,
    string Unit,
    string SourceReference,
    string CodeEdition,
    DateOnly EffectiveDate,
    string Version,
    RuleApprovalState Approval,
    string ApprovedBy);
