/*
 * Manages per-project analyses attached to BoqItem records by mutating the ProjectState lists
 * QsAnalyses, QsAnalysisMatches and QsAnalysisAudit in place. An engineer first approves a match,
 * which is stamped with the current profile fingerprint. Create then turns that approved match
 * into an analysis instance. Save and Reset store edited inputs with a revision number and audit
 * entries, and the restore methods reattach earlier snapshots to items. Profile fingerprints and
 * variant keys hash the country/code profile so that a profile change made while an analysis is
 * open is caught before saving. ReuseKey decides when one record can be shared by several items.
 */
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace RenriRio.Core.Analysis;

public static class QsProfileResolver
{
	/// <summary>
	/// Each entry holds a country code with its English and Arabic names; "INT" is a generic
	/// international entry rather than a single country.
	/// </summary>
	public static readonly (string Code, string En, string Ar)[] Countries = [("EG", "Egypt", "مصر"), ("SA", "Saudi Arabia", "السعودية"), ("AE", "United Arab Emirates", "الإمارات"), ("KW", "Kuwait", "الكويت"), ("US", "United States", "الولايات المتحدة"), ("QA", "Qatar", "قطر"), ("BH", "Bahrain", "البحرين"), ("OM", "Oman", "عمان"), ("INT", "Generic International", "دولي عام")];

	/// <summary>
	/// Resolves the context without a BoqItem, unlike Create, and keeps only the template inputs,
	/// dropping the context fingerprint and engineering basis.
	/// </summary>
	public static ProjectAnalysisOverride Defaults(AnalysisTemplateVersion template, QsProjectProfile profile, string? currency = null) => GlobalMepPricingContextEngine.ResolveSourceTemplate(template, profile, currency).TemplateInputs;
}

public static class QsProjectAnalysisService
{
	/// <summary>
	/// Builds the fingerprint in two layers, country/code fields first and dynamic settings second.
	/// </summary>
	public static string ProfileFingerprint(ProjectState project)
	{
		// Rules and market are hashed through their JSON form, and the pricing date uses an
		// invariant yyyy-MM-dd format so the culture cannot change the hash.
		var country = QsAnalysisMatcher.Hash(string.Join("|", project.QsProfile.Country, project.QsProfile.CountryProfileVersion, project.QsProfile.CodeProfile, project.QsProfile.CodeEdition, JsonSerializer.Serialize(project.QsProfile.CountryRules), project.QsProfile.PricingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), project.QsProfile.UnitSystem, project.QsProfile.ProjectType, project.QsProfile.ContractPricingType, JsonSerializer.Serialize(project.QsProfile.Market)));
		var dynamic = JsonSerializer.Serialize(project.QsProfile.Dynamic);
		// If the dynamic settings serialize the same as a fresh DynamicProjectSettings, only the
		// country hash is returned, so default dynamic settings leave fingerprints unchanged; any
		// non-default setting yields a different hash.
		return dynamic == JsonSerializer.Serialize(new DynamicProjectSettings()) ? country : QsAnalysisMatcher.Hash(country + "|" + dynamic);
	}
	/// <summary>
	/// Any change to a profile field changes the fingerprint and therefore every variant key built
	/// from it.
	/// </summary>
	static string VariantKey(ProjectState project, string variant, string version) => QsAnalysisMatcher.Hash(string.Join("|", variant, version, ProfileFingerprint(project)));

	public static ProjectAnalysisInstance Create(ProjectState project, BoqItem item, AnalysisMatch match, AnalysisTemplateVersion template)
	{
		// Create works only from an approved match whose canonical id and discipline agree with
		// the template and the item.
		if (match.State != AnalysisMatchState.Approved || match.CanonicalItemId != template.TemplateId || item.Discipline != template.Item.Discipline) throw new InvalidOperationException("An approved matching analysis in the same discipline is required.");
		var context = GlobalMepPricingContextEngine.ResolveSourceTemplate(template, project.QsProfile, project.PricingCurrency, item);
		var variant = VariantKey(project, match.VariantKey, template.Version);
		// Only the first instance that lists this item is considered.
		var existing = project.QsAnalyses.FirstOrDefault(a => a.SourceBoqIds.Contains(item.Id));
		if (existing is not null)
		{
			// Same input, template and variant: only context-derived fields, language and currency
			// are refreshed, while the engineer's Overrides and Revision are kept.
			if (existing.InputFingerprint == match.InputFingerprint && existing.CanonicalItemId == template.TemplateId && existing.VariantKey == variant) return existing with { PricingContextFingerprint = context.Fingerprint, EngineeringBasisSnapshot = context.EngineeringBasis.ToList(), Language = project.QsProfile.Language, Currency = project.PricingCurrency };
			// When the identity changed, the match must name an approving engineer and carry the
			// current profile fingerprint.
			if (match.ApprovedBy.Length == 0 || match.ProfileFingerprint != ProfileFingerprint(project)) throw new InvalidOperationException("The saved project analysis needs review after its identity or profile changed.");
			// Same template id and version: the instance is rebound to the new variant and input,
			// and ProjectDefaults is refreshed, but Overrides is left as saved.
			if (existing.CanonicalItemId == template.TemplateId && existing.TemplateVersion == template.Version) return existing with { PricingContextFingerprint = context.Fingerprint, EngineeringBasisSnapshot = context.EngineeringBasis.ToList(), ProjectDefaults = context.TemplateInputs, VariantKey = variant, InputFingerprint = match.InputFingerprint, CountryProfileVersion = project.QsProfile.CountryProfileVersion, Language = project.QsProfile.Language, Currency = project.PricingCurrency };
		}
		// Otherwise a new instance starts with Overrides equal to the resolved defaults.
		var defaults = context.TemplateInputs;
		return new()
		{
			PricingContextFingerprint = context.Fingerprint,
			EngineeringBasisSnapshot = context.EngineeringBasis.ToList(),
			ProjectId = project.ProjectId,
			CanonicalItemId = template.TemplateId,
			TemplateVersion = template.Version,
			VariantKey = variant,
			Overrides = defaults,
			ProjectDefaults = defaults,
			Discipline = item.Discipline,
			Section = item.Section,
			Family = item.Family,
			CountryProfileVersion = project.QsProfile.CountryProfileVersion,
			Language = project.QsProfile.Language,
			Currency = project.PricingCurrency,
			InputFingerprint = match.InputFingerprint,
			SourceBoqIds = [item.Id]
		};
	}

	public static ProjectAnalysisInstance Save(ProjectState project, BoqItem item, ProjectAnalysisInstance draft, AnalysisTemplateVersion template, ProjectAnalysisOverride inputs, string engineer, bool preserveShared = false)
	{
		if (string.IsNullOrWhiteSpace(engineer)) throw new InvalidDataException("Engineer identity is required for project overrides.");
		if (draft.ProjectId != project.ProjectId || draft.Discipline != item.Discipline || template.Item.Discipline != item.Discipline || draft.CanonicalItemId != template.TemplateId || draft.TemplateVersion != template.Version) throw new InvalidDataException("Analysis identity or project version mismatch.");
		// Recomputes the key Save expects for the draft's canonical id and input fingerprint under
		// the current profile; a mismatch means the profile changed after Create.
		if (draft.VariantKey != VariantKey(project, QsAnalysisMatcher.Hash(draft.CanonicalItemId + "|" + draft.InputFingerprint), draft.TemplateVersion)) throw new InvalidOperationException("The country/code profile changed while this analysis was open. Review the match before saving.");
		// The calculation and both identity checks run before any list is changed, so a throw here
		// leaves the project untouched.
		var calculation = QsAnalysisCalculator.Calculate(template, inputs);
		// Rematching against this template alone exposes a change to the item's engineering
		// identity.
		var currentMatch = new QsAnalysisMatcher([template.Item]).Match(item, null, template.TemplateId);
		if (currentMatch.InputFingerprint != draft.InputFingerprint) throw new InvalidOperationException("The item engineering identity changed while this analysis was open. Review it before saving.");
		var previous = project.QsAnalyses.FirstOrDefault(a => a.SourceBoqIds.Contains(item.Id));
		// The revision check applies only when the draft replaces the same record; a stale
		// revision is rejected.
		if (previous?.Id == draft.Id && previous.Revision != draft.Revision) throw new InvalidOperationException("This analysis was edited by another operation. Reload it before saving.");
		// Example: previous record X is shared by items A and B and is saved for A without
		// preserveShared. The result gets a new Guid and sources [A]. With preserveShared it keeps
		// X's id and both sources.
		var copies = draft with { Id = !preserveShared && previous is { SourceBoqIds.Count: > 1 } ? Guid.NewGuid() : draft.Id, SourceBoqIds = preserveShared && previous is not null ? [.. previous.SourceBoqIds] : [item.Id] };
		// Revision continues from the record being replaced, so a first save gets 1 and replacing
		// revision 3 gives 4.
		var saved = copies with { Overrides = inputs with { Engineer = engineer, SavedAtUtc = DateTimeOffset.UtcNow }, CalculatedAtUtc = calculation.AtUtc, Revision = (previous?.Revision ?? 0) + 1 };
		if (previous is not null)
		{
			// The replaced record is audited as full JSON before removal so it can be restored
			// later.
			project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, previous.Id, "Previous project analysis", engineer, JsonSerializer.Serialize(previous), DateTimeOffset.UtcNow));
			project.QsAnalyses.Remove(previous);
			// In the split case, B keeps the old record, including its id and revision, without A.
			if (!preserveShared && previous.SourceBoqIds.Count > 1) project.QsAnalyses.Add(previous with { SourceBoqIds = [.. previous.SourceBoqIds.Where(x => x != item.Id)] });
		}
		project.QsAnalyses.Add(saved);
		project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, copies.Id, "Save project override", engineer, item.Id.ToString(), DateTimeOffset.UtcNow));
		return saved;
	}

	public static ProjectAnalysisInstance Reset(ProjectState project, BoqItem item, ProjectAnalysisInstance current, AnalysisTemplateVersion template, string engineer)
	{
		// Reset saves ProjectDefaults without preserveShared, so a shared record is split off for
		// this item, and it adds one more audit entry after Save's own.
		var reset = Save(project, item, current, template, current.ProjectDefaults, engineer);
		project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, reset.Id, "Reset to project default", engineer, item.Id.ToString(), DateTimeOffset.UtcNow));
		return reset;
	}

	public static AnalysisMatch Approve(ProjectState project, BoqItem item, AnalysisMatch match, AnalysisTemplateVersion template, string engineer)
	{
		if (template.Item.Discipline != item.Discipline) throw new InvalidDataException("Cross-discipline analysis is prohibited.");
		if (string.IsNullOrWhiteSpace(engineer)) throw new InvalidDataException("Engineer identity is required.");
		// The approval is built from a fresh match of the item against this template, not from the
		// fields of the match argument.
		var current = new QsAnalysisMatcher([template.Item]).Match(item, null, template.TemplateId);
		if (current.State == AnalysisMatchState.Blocked) throw new InvalidDataException(current.Reason);
		var approved = current with { State = AnalysisMatchState.Approved, ApprovedBy = engineer, Reason = "Engineer approved canonical match.", ProfileFingerprint = ProfileFingerprint(project) };
		// Removing every earlier match for the item keeps at most one stored match per BoqItem.
		project.QsAnalysisMatches.RemoveAll(m => m.BoqId == item.Id);
		project.QsAnalysisMatches.Add(approved);
		project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, null, "Approve analysis match", engineer, template.TemplateId + " / " + item.Id, DateTimeOffset.UtcNow));
		return approved;
	}

	/// <summary>
	/// Detaches the item from every analysis, then reattaches it to the given snapshots.
	/// </summary>
	public static void RestoreOccurrence(ProjectState project, Guid itemId, IReadOnlyList<ProjectAnalysisInstance> desired, string engineer)
	{
		// ToArray takes a copy because the loop removes from and adds to QsAnalyses.
		foreach (var old in project.QsAnalyses.Where(a => a.SourceBoqIds.Contains(itemId)).ToArray())
		{
			project.QsAnalyses.Remove(old);
			// A record shared with other items shrinks; one owned only by this item is dropped.
			if (old.SourceBoqIds.Count > 1) project.QsAnalyses.Add(old with { SourceBoqIds = [.. old.SourceBoqIds.Where(x => x != itemId)] });
		}
		foreach (var snapshot in desired)
		{
			var existing = project.QsAnalyses.FirstOrDefault(a => a.Id == snapshot.Id);
			// A record is reused only when the id matches and ReuseKey shows identical content.
			// Otherwise the snapshot is added for this item alone, under a new Guid if its id is
			// already taken by different content.
			if (existing is not null && ReuseKey(existing) == ReuseKey(snapshot))
			{
				project.QsAnalyses.Remove(existing);
				// Distinct stops the item id from being listed twice.
				project.QsAnalyses.Add(existing with { SourceBoqIds = [.. existing.SourceBoqIds.Append(itemId).Distinct()] });
			}
			else project.QsAnalyses.Add(snapshot with { Id = existing is null ? snapshot.Id : Guid.NewGuid(), SourceBoqIds = [itemId] });
		}
		project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, null, "Restore analysis history", engineer, itemId.ToString(), DateTimeOffset.UtcNow));
	}

	public static void RestoreOccurrences(ProjectState project, IReadOnlyCollection<Guid> itemIds, IReadOnlyList<ProjectAnalysisInstance> desired, string engineer)
	{
		var ids = itemIds.ToHashSet();
		// Works like RestoreOccurrence, but for a set of items; records left with no items are
		// dropped.
		foreach (var old in project.QsAnalyses.Where(a => a.SourceBoqIds.Any(ids.Contains)).ToArray())
		{
			project.QsAnalyses.Remove(old);
			var remaining = old.SourceBoqIds.Where(id => !ids.Contains(id)).ToList();
			if (remaining.Count > 0) project.QsAnalyses.Add(old with { SourceBoqIds = remaining });
		}
		foreach (var snapshot in desired)
		{
			// Example: a snapshot listing A, B and C restored for {A, C} is attached to [A, C];
			// one listing only D is skipped.
			var validIds = snapshot.SourceBoqIds.Where(ids.Contains).ToList();
			if (validIds.Count == 0) continue;
			var existing = project.QsAnalyses.FirstOrDefault(a => a.Id == snapshot.Id);
			if (existing is not null && ReuseKey(existing) == ReuseKey(snapshot))
			{
				project.QsAnalyses.Remove(existing);
				project.QsAnalyses.Add(existing with { SourceBoqIds = [.. existing.SourceBoqIds.Concat(validIds).Distinct()] });
			}
			else project.QsAnalyses.Add(snapshot with { Id = existing is null ? snapshot.Id : Guid.NewGuid(), SourceBoqIds = validIds });
		}
		project.QsAnalysisAudit.Add(new(Guid.NewGuid(), project.ProjectId, null, "Restore shared analysis history", engineer, string.Join(",", ids), DateTimeOffset.UtcNow));
	}

	/// <summary>
	/// The key covers identity and override values but leaves out engineer, timestamps, revision,
	/// language, currency and source items, so content-equal instances match.
	/// </summary>
	public static string ReuseKey(ProjectAnalysisInstance instance) => QsAnalysisMatcher.Hash(string.Join("|", instance.ProjectId, instance.CanonicalItemId, instance.TemplateVersion, instance.VariantKey, instance.CountryProfileVersion,
		Sorted(instance.Overrides.Drivers), Sorted(instance.Overrides.Rates), Sorted(instance.Overrides.Quantities),
		string.Join(",", instance.Overrides.IncludedRecommendations.Order(StringComparer.Ordinal))));
	/// <summary>
	/// Ordinal key sorting makes the string independent of dictionary order; decimals print
	/// invariantly, and since decimal keeps its scale, 1.0 and 1.00 produce different keys.
	/// </summary>
	static string Sorted(Dictionary<string, decimal> values) => string.Join(";", values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));
}

public sealed record SharedAnalysisPreview(string Fingerprint, IReadOnlyList<(BoqItem Item, AnalysisApprovalPreview Preview)> Items)
{
	/// <summary>
	/// An empty preview cannot be applied; otherwise every item's preview must allow it.
	/// </summary>
	public bool CanApply => Items.Count > 0 && Items.All(p => p.Preview.CanApply);
}
