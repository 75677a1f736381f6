/*
 * Models variation orders, each carrying revision history, supporting documents and priced items
 * whose signed values sum into the order's CurrentValue. An item is valued from its detailed cost
 * breakdown, or from quantity times new rate when that breakdown is zero, plus overhead and
 * profit, and omissions are forced negative. VariationOrderCalculator aggregates the non-archived
 * orders into one VariationPosition of additions, omissions, net, submitted, approved, certified
 * and outstanding totals.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed class VariationOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Reference { get; set; } = string.Empty;
    public string InstructionReference { get; set; } = string.Empty;
    public string ClientReference { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Today has local kind, so this default carries the machine's local UTC offset.
    /// </summary>
    public DateTimeOffset Date { get; set; } = new(DateTime.Today);
    public VariationType Type { get; set; } = VariationType.Addition;
    public int Revision { get; set; }
    public MepDiscipline Discipline { get; set; }
    public WorkStage WorkStage { get; set; }
    public VariationStatus Status { get; set; }
    public decimal SubmittedAmount { get; set; }
    public decimal ApprovedAmount { get; set; }
    public decimal CertifiedAmount { get; set; }
    public string TimeImpact { get; set; } = string.Empty;
    public List<VariationItem> Items { get; set; } = [];
    public List<VariationDocument> SupportingDocuments { get; set; } = [];
    public List<VariationRevision> RevisionHistory { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Omission items contribute negative values, so an order whose omissions outweigh its
    /// additions has a negative CurrentValue.
    /// </summary>
    [JsonIgnore]
    public decimal CurrentValue => Items.Sum(item => item.SignedCommercialValue);

    [JsonIgnore] public string DisciplineDisplay => Discipline.ToString();
    [JsonIgnore] public string WorkStageDisplay => WorkStageDisplayNames.English(WorkStage);
}

public sealed class VariationDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Category { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileSha256 { get; set; } = string.Empty;
    public DateTimeOffset AddedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class VariationRevision
{
    public int Revision { get; set; }
    public VariationStatus Status { get; set; }
    public decimal SubmittedAmount { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Notes { get; set; } = string.Empty;
}

public sealed class VariationItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? OriginalBoqItemId { get; set; }
    public string OriginalBoqReference { get; set; } = string.Empty;
    public string OriginalDescription { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ReplacementDescription { get; set; } = string.Empty;
    public VariationType Type { get; set; } = VariationType.Addition;
    public MepDiscipline Discipline { get; set; }
    public WorkStage WorkStage { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal OriginalQuantity { get; set; }
    public decimal ChangedQuantity { get; set; }
    public decimal OriginalRate { get; set; }
    public decimal NewRate { get; set; }
    public decimal MaterialCost { get; set; }
    public decimal LaborCost { get; set; }
    public decimal EquipmentCost { get; set; }
    public decimal SubcontractorCost { get; set; }
    public decimal WasteCost { get; set; }
    public decimal OtherDirectCost { get; set; }
    public decimal OverheadImpact { get; set; }
    public decimal ProfitImpact { get; set; }
    public string RateBuildUpJustification { get; set; } = string.Empty;
    public List<string> QuotationReferences { get; set; } = [];
    public string Notes { get; set; } = string.Empty;

    [JsonIgnore] public decimal BaseValue => ChangedQuantity * NewRate;
    [JsonIgnore] public decimal DetailedDirectCost => MaterialCost + LaborCost + EquipmentCost + SubcontractorCost + WasteCost + OtherDirectCost;
    /// <summary>
    /// When any detailed cost is set, quantity times rate is ignored. For example, material 100,
    /// labour 50, quantity 10, rate 20, overhead 15 and profit 10 give 150+15+10=175. With every
    /// detailed cost at zero, the same item gives 200+25=225.
    /// </summary>
    [JsonIgnore] public decimal UnsignedCommercialValue => (DetailedDirectCost != 0 ? DetailedDirectCost : BaseValue) + OverheadImpact + ProfitImpact;
    /// <summary>
    /// Omissions always become negative whatever sign was entered, so 225 or -225 both yield -225.
    /// Other types keep the sign that was entered.
    /// </summary>
    [JsonIgnore] public decimal SignedCommercialValue => Type == VariationType.Omission ? -Math.Abs(UnsignedCommercialValue) : UnsignedCommercialValue;
}

public sealed record VariationPosition(
    decimal TotalAdditions,
    decimal TotalOmissions,
    decimal NetVariation,
    decimal Submitted,
    decimal Approved,
    decimal Certified,
    decimal Outstanding);

public static class VariationOrderCalculator
{
    public static VariationPosition Calculate(IEnumerable<VariationOrder> source)
    {
        // Archived orders are dropped before every total, including the certified amount.
        var orders = source.Where(order => order.Status != VariationStatus.Archived).ToArray();
        // Non-omission items with a negative value are clamped to zero here, so they lower neither
        // additions nor the net.
        var additions = orders.SelectMany(order => order.Items)
            .Where(item => item.Type != VariationType.Omission)
            .Sum(item => Math.Max(0, item.SignedCommercialValue));
        // Omissions are summed as positive magnitudes and are subtracted only when the net is
        // computed.
        var omissions = orders.SelectMany(order => order.Items)
            .Where(item => item.Type == VariationType.Omission)
            .Sum(item => Math.Abs(item.SignedCommercialValue));
        // An order counts as submitted from Submitted status onward. When its SubmittedAmount is
        // zero, its item-based CurrentValue is used instead.
        var submitted = orders
            .Where(order => order.Status is VariationStatus.Submitted
                or VariationStatus.PendingReview or VariationStatus.Approved
                or VariationStatus.Certified)
            .Sum(order => order.SubmittedAmount != 0 ? order.SubmittedAmount : order.CurrentValue);
        var approved = orders
            .Where(order => order.Status is VariationStatus.Approved or VariationStatus.Certified)
            .Sum(order => order.ApprovedAmount);
        // Certified amounts are summed over all non-archived orders whatever their status, unlike
        // the submitted and approved totals.
        var certified = orders.Sum(order => order.CertifiedAmount);
        // Outstanding is approved minus certified. It goes negative when more is certified than
        // approved, for example approved 500 and certified 600 give -100.
        return new VariationPosition(
            additions,
            omissions,
            additions - omissions,
            submitted,
            approved,
            certified,
            approved - certified);
    }
}
