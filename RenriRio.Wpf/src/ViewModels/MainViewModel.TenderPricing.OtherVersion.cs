/*
 * Confirms a priced scope add-on on a source-backed breakdown item and records it in the
 * commercial audit. The method checks the rate and the processing feature, then applies the add-on
 * through the working-family service only if every precondition holds. It then checks that the
 * service appended exactly what was asked before writing the audit entry.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

// Another version's scope add-on pricing (a positional ScopeAddOn list, BoqItem.ReportingBasis and
// BreakdownVisualVersion, WorkingFamilyService.TryApplyScopeAdd and the commercial audit journal, none of
// which exist in this program). Kept out of the build; MainViewModel.TenderPricing.cs prices the scope through
// ConfirmRecommendedScopeAsync.
public sealed partial class MainViewModel
{
    internal async Task ConfirmTenderScopePriceAsync(
        BoqItem item, ScopeAddOn original, EngineeringCostKind kind,
        decimal quantity, string unit, decimal rate,
        EngineeringEvidenceReference? evidence, string reason)
    {
        // Zero is allowed; only negative rates are refused.
        if (rate < 0) throw new ArgumentException("Rate must be non-negative.");
        // Without the feature, the block is audited first and productive access then decides
        // whether to continue.
        if (!AllowsCommercialFeature(CommercialFeature.NewProcessing))
        {
            CommercialAudit("BLOCKED_NEW_PROCESSING_SCOPE_PRICE");
            RequireProductiveAccess();
        }
        // This value is used only to build the audit text.
        var add = new ScopeAddOn(kind, quantity, unit, rate, evidence);
        var scopes = item.ScopeAddOns;
        // IndexOf returns -1 when the original add-on is no longer in the item's list.
        var i = scopes.IndexOf(original);
        // The checks short-circuit in order: the version is incremented only after the basis,
        // position and evidence checks pass, and an incremented value of zero fails.
        if (item.ReportingBasis != BoqReportingBasis.Explicit
            || i < 0
            || evidence is null
            || ++item.BreakdownVisualVersion == 0
            || !RenriRio.Core.Services.WorkingFamilyService.TryApplyScopeAdd(
                item, kind, quantity, unit, rate, evidence))
        {
            // Every failed precondition ends in this exception, so no audit entry is written.
            if (item.BreakdownVisualVersion > 0) item.BreakdownVisualVersion--;
            throw new InvalidOperationException(
                "Source-backed scope item can no longer be priced safely. Review the Result item instead.");
        }
        // The service is expected to append the add-on at the end. Kind, quantity, rate and unit
        // must match the request exactly; the unit is compared case-sensitively and the evidence
        // is not compared.
        if (item.ScopeAddOns[^1].Kind != kind
            || item.ScopeAddOns[^1].Quantity != quantity
            || item.ScopeAddOns[^1].RatePerUnit != rate
            || item.ScopeAddOns[^1].Unit != unit) throw new InvalidOperationException(
                "Pricing service adjusted or rejected this source-backed scope add-on.");
        // The audit detail joins discipline, kind, quantity, rate and reason with colons.
        // ConfigureAwait(true) resumes on the captured context.
        await AppendCommercialAuditAsync("TENDER_SCOPE_ADD_PRICED",
            $"{item.Discipline}:{add.Kind}:{add.Quantity}:{add.RatePerUnit}:{reason}")
            .ConfigureAwait(true);
    }
}
