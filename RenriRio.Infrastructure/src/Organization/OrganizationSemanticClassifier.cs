/*
 * Classifies a project document by first applying a fixed rule for bills of quantities, then, if
 * enabled, asking a shared local resolver, whose answer is kept only when it is grounded in the
 * document text. The constructor keeps only the resolver and the local-use flag.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Organization;

public sealed class OrganizationSemanticClassifier
{
    readonly ISharedLocalIntelligence? resolver;
    readonly bool useLocal;

    // The retired arguments below remain for source compatibility with callers that still construct this
    // class explicitly. They are intentionally ignored.
    public OrganizationSemanticClassifier(object? unused = null, bool unusedFlag = false, ISharedLocalIntelligence? resolver = null, bool useLocal = false)
    { this.resolver = resolver; this.useLocal = useLocal; }
    public async Task<OrganizationDocumentDecision> AnalyzeAsync(OrganizationDocumentContext context, CancellationToken cancellationToken = default)
    {
        string evidence = string.Join(" ", context.Filename, context.Title, string.Join(" ", context.Headings),
            string.Join(" ", context.TableHeaders), context.Text);
        // All three phrases must appear somewhere in the filename, title, headings, table headers
        // or text, and this rule wins before any resolver call.
        if (evidence.Contains("BILL OF QUANTITIES", StringComparison.OrdinalIgnoreCase) &&
            evidence.Contains("Quantity", StringComparison.OrdinalIgnoreCase) &&
            evidence.Contains("Rate", StringComparison.OrdinalIgnoreCase))
        {
            return new OrganizationDocumentDecision("BOQ and Pricing", "", "", "", "Tender",
                "BOQ and Pricing", 0.95m, ["Bill of quantities with quantity and rate columns"], "", false,
                "", "", "", "", "");
        }
        OrganizationDocumentDecision fallback = new("Unknown", "", "", "", "", "", 0.35m,
            ["Insufficient deterministic document evidence"], "", false,
            "No grounded classification", "", "", "", "");
        // Without local use enabled and a configured resolver, the low-confidence Unknown fallback
        // is returned as it is.
        if (!useLocal || resolver is not { IsConfigured: true }) return fallback;
        // This deliberately calls the shared resolver only once.
        var suggestion = await resolver.ResolveDocumentAsync(context, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        // A suggestion is accepted only if its evidence quote is non-empty, appears in the body
        // text itself (ignoring case, and not the filename or title), and its confidence is at
        // least 0.70.
        if (suggestion is not null && suggestion.EvidenceQuote.Length > 0 &&
            context.Text.Contains(suggestion.EvidenceQuote, StringComparison.OrdinalIgnoreCase) &&
            suggestion.Confidence >= 0.70m)
        {
            return new(suggestion.DocumentType, suggestion.Discipline, "", "",
                suggestion.ProjectStage, suggestion.SuggestedFolder, suggestion.Confidence,
                [suggestion.EvidenceQuote], suggestion.Runtime, true, "", suggestion.System,
                suggestion.Supplier, suggestion.Building, suggestion.SuggestedSubfolder, true);
        }
        // A null or rejected suggestion still marks the model as attempted and records the reason.
        return fallback with { ModelAttempted = true, FallbackReason = "Local result rejected: ungrounded or low confidence" };
    }
}
