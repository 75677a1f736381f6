/*
 * How a manual match was made: exact, normalized or technical suggestion.
 */
namespace RenriRio.Core.UseCases;

public enum ManualMatchKind { Exact, Normalized, TechnicalSuggestion }
