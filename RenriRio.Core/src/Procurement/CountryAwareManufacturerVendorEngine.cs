/*
 * Ranks the active vendors that can supply a procurement scope in a given market, and picks the
 * contact to route each one to. Recommend checks each vendor against its market, its family
 * capabilities, its distribution channels, project approvals and any required brands. It gives
 * each one a priority score and reasons, then sorts the results and caches them per scope, market,
 * project and international flag. ResolveContact filters a vendor's contacts by country compliance
 * profile, evidence freshness, family and market, then orders them. Every evidence check is
 * measured against one clock value fixed when the engine is built.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// RFQ item → family/market/vendor/manufacturer/current contact.
/// </summary>
public sealed class CountryAwareManufacturerVendorEngine
{
    private readonly VendorIntelligenceData data;
    /// <summary>
    /// Active, non-deleted vendors keyed by Id; if an Id appears more than once, the first record
    /// in input order is kept.
    /// </summary>
    private readonly Dictionary<Guid, VendorRecord> vendors;
    private readonly Dictionary<Guid, ManufacturerRecord> manufacturers;
    /// <summary>
    /// Capabilities grouped by family id with ordinal comparison, so each fallback route's family
    /// can be looked up directly.
    /// </summary>
    private readonly ILookup<string, VendorCapability> capabilities;
    private readonly ILookup<Guid, VendorCapability> vendorCapabilities;
    /// <summary>
    /// Fixed at construction, so every freshness and retention check within one engine instance
    /// uses the same instant.
    /// </summary>
    private readonly DateTimeOffset now;
    /// <summary>
    /// Holds finished recommendation lists by composite key; a repeated call with the same
    /// arguments returns the stored array without re-evaluating the data.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<VendorRecommendation>> cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the lookup tables once; inactive manufacturers are dropped, so a capability or
    /// channel that points at one resolves to no manufacturer.
    /// </summary>
    public CountryAwareManufacturerVendorEngine(
        IEnumerable<VendorRecord> vendors,
        VendorIntelligenceData data,
        DateTimeOffset? now = null)
    {
        this.data = data;
        this.vendors = vendors.Where(v => v.IsActive && v.DeletedAtUtc is null)
            .GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.First());
        manufacturers = data.Manufacturers.Where(m => m.IsActive)
            .GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        capabilities = data.Capabilities.ToLookup(c => c.FamilyId, StringComparer.Ordinal);
        vendorCapabilities = data.Capabilities.ToLookup(c => c.VendorId);
        this.now = now ?? DateTimeOffset.UtcNow;
    }

    public IReadOnlyList<VendorRecommendation> Recommend(
        ProcurementScope scope, string market, Guid projectId,
        bool includeInternational = false, CancellationToken token = default)
    {
        // Ineligible scopes return an empty list before anything is cached.
        if (!scope.VendorRecommendationEligible) return [];
        market = ProcurementMarkets.Normalize(market);
        // The market is normalized before the key is built, so differently written forms of the
        // same market share one cache entry.
        string cacheKey = $"{scope.Key}|{market}|{projectId}|{includeInternational}";
        if (cache.TryGetValue(cacheKey, out var cached)) return cached;

        // With no configured routes, a single exact-family route on the scope's own family is
        // used.
        var routes = scope.VendorRoutes.Count > 0
            ? scope.VendorRoutes
            : [new RfqVendorFamilyRoute(scope.FamilyId, RfqVendorFallbackLevel.EXACT_FAMILY, "Exact RFQ canonical family")];
        {
            var ordered = routes.OrderBy(r => r.Level).ToArray();
            var results = new List<(VendorRecommendation item, int score)>();
            foreach (var vendor in vendors.Values)
            {
                token.ThrowIfCancellationRequested();
                bool vendorMarket = ProcurementMarkets.Normalize(vendor.Country) == market;
                bool coverage = vendor.CoverageMarkets.Select(ProcurementMarkets.Normalize).Contains(market)
                    && Current(vendor.Evidence);
                // A vendor qualifies when based in the market, or when it lists the market as
                // covered with current evidence; includeInternational admits every other vendor
                // too.
                if (!vendorMarket && !coverage && !includeInternational) continue;

                // Picks this vendor's best capability across all routes: lowest fallback level
                // first, then capabilities with current evidence first. A capability with an empty
                // market applies to every market. When nothing matches, the tuple is default and
                // both fields are null.
                var matched = ordered.SelectMany(route => capabilities[route.FamilyId]
                        .Where(c => c.VendorId == vendor.Id)
                        .Select(c => (Capability: c, Route: route)))
                    .Where(x => (x.Capability.Market.Length == 0
                             || ProcurementMarkets.Normalize(x.Capability.Market) == market)
                        && Traceable(x.Capability.Evidence)
                        && MaterialCompatible(x.Capability, scope))
                    .OrderBy(x => x.Route.Level)
                    .ThenByDescending(x => Current(x.Capability.Evidence))
                    .FirstOrDefault();
                // With no matched capability, channels and contacts are searched under the scope's
                // own family.
                string matchedFamily = matched.Capability?.FamilyId ?? scope.FamilyId;
                // Picks the most recently verified active, current channel for this vendor, family
                // and market.
                var channel = data.Channels.Where(c => c.IsActive && c.VendorId == vendor.Id
                        && c.FamilyIds.Contains(matchedFamily)
                        && ProcurementMarkets.Normalize(c.Market) == market
                        && Current(c.Evidence))
                    .OrderByDescending(c => c.Evidence.LastVerifiedAtUtc).ToArray()
                    .FirstOrDefault();
                // Project approvals are gathered for both the requested and the matched family, so
                // an approval recorded under either one counts.
                var approvals = data.ProjectApprovals.Where(a => a.ProjectId == projectId
                        && (a.FamilyId == scope.FamilyId || a.FamilyId == matchedFamily)
                        && (a.Market.Length == 0 || ProcurementMarkets.Normalize(a.Market) == market)
                        && Current(a.Evidence))
                    .ToArray();
                var vendorApproval = approvals.FirstOrDefault(a => a.VendorId == vendor.Id);
                // A vendor is kept only if at least one of capability, channel or vendor approval
                // exists; the evidence fallback at construction relies on this.
                if (matched.Capability is null && channel is null && vendorApproval is null) continue;

                // A channel's manufacturer takes precedence over the capability's manufacturer.
                Guid? effectiveManufacturerId = channel?.ManufacturerId ?? matched.Capability?.ManufacturerId;
                var manufacturer = effectiveManufacturerId is Guid mid ? manufacturers.GetValueOrDefault(mid) : null;
                // Any line attribute whose key mentions manufacturer or brand becomes a required
                // brand, trimmed and de-duplicated case-insensitively.
                var requiredBrands = scope.Lines.SelectMany(l => l.Attributes)
                    .Where(a => a.Key.Contains("manufacturer", StringComparison.OrdinalIgnoreCase)
                        || a.Key.Contains("brand", StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Value.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Every required brand must equal one of the manufacturer's brands or its name,
                // ignoring case. For example, required brands A and B with a manufacturer whose
                // brands are only A exclude the vendor. Any required brand also excludes a vendor
                // that has no manufacturer.
                if (requiredBrands.Length > 0 && (manufacturer is null
                    || requiredBrands.Any(required => !(manufacturer.Brands.Append(manufacturer.Name)
                        .Any(name => name.Equals(required, StringComparison.OrdinalIgnoreCase))))))
                { continue; }
                var manufacturerApproval = manufacturer is null ? null : approvals.FirstOrDefault(a => a.ManufacturerId == manufacturer.Id);
                bool strongFamily = Current(matched.Capability?.Evidence) || channel is not null || vendorApproval is not null;
                var contact = ResolveContact(vendor, [scope.FamilyId, matchedFamily], market,
                    null, manufacturer?.Brands);
                var reasons = new List<string> { matched.Route?.Reason ?? "Exact RFQ canonical family" };
                // Lower is better. The base is 700 plus 1000 times the fallback level's numeric
                // value. The largest deduction is 700 and the only addition is 50, so a score
                // stays between 1000×level and 1000×level+750, and the fallback level always
                // dominates. For example, level 1 with a project-approved vendor gives 1000, and
                // level 1 with a cross-border channel gives 1350.
                int priority = 700 + (int)(matched.Route?.Level ?? RfqVendorFallbackLevel.EXACT_FAMILY) * 1000;
                // Only the first matching branch applies: vendor approval, then manufacturer
                // approval or specification, then channel, then an earlier quotation on this
                // project, then any verified earlier quotation.
                if (vendorApproval is not null) { priority -= 700; reasons.Add("PROJECT APPROVED VENDOR"); }
                else if (manufacturerApproval is not null)
                {
                    priority -= manufacturerApproval.IsSpecification ? 500 : 600;
                    reasons.Add(manufacturerApproval.IsSpecification ? "SPECIFIED IN PROJECT SPECS" : "PROJECT APPROVED MANUFACTURER");
                }
                else if (channel is not null) { priority -= 400; reasons.Add(channel.Relationship + " — " + market); }
                else if (matched.Capability is { Evidence.SourceType: "Previous project quotation", ProjectId: var capProjectId }
                    && capProjectId == projectId) { priority -= 300; reasons.Add("PREVIOUSLY USED ON THIS PROJECT"); }
                else if (matched.Capability?.Evidence.Status == ContactVerification.VerifiedPreviousQuotation)
                { priority -= 200; reasons.Add("PREVIOUS VERIFIED QUOTATION"); }
                else if (matched.Capability?.Evidence.SourceType == "Official manufacturer directory")
                { reasons.Add("MANUFACTURER DIRECTORY — " + scope.Name); reasons.Add("CONFIRM PRODUCT / LOCAL AVAILABILITY"); }
                else if (strongFamily) reasons.Add("VERIFIED FAMILY MATCH — " + scope.Name);
                else reasons.Add("NEEDS VERIFICATION — " + scope.Name);
                // The cross-border penalty applies whenever the vendor's own country differs from
                // the market, even if the vendor covers that market.
                if (!vendorMarket) { priority += 50; reasons.Add("INTERNATIONAL / CROSS-BORDER"); }
                if (contact is not null)
                    reasons.Add((contact.Department.Length > 0 ? contact.Department : "Sales") + " contact available");
                else reasons.Add("NO VERIFIED PUBLIC BUSINESS EMAIL");

                // The first available evidence is reported: capability, then channel, then vendor
                // approval.
                results.Add((new VendorRecommendation(vendor, manufacturer, contact, market, scope.FamilyId,
                    !vendorMarket, strongFamily,
                    channel?.Relationship.Contains("Authorized", StringComparison.OrdinalIgnoreCase) == true,
                    vendorApproval is not null, reasons.ToArray(),
                    matched.Capability?.Evidence ?? channel?.Evidence ?? vendorApproval!.Evidence)
                { MatchedFamilyId = matchedFamily, FallbackLevel = matched.Route?.Level ?? RfqVendorFallbackLevel.EXACT_FAMILY, RfqFamilyName = scope.Name }, priority));
            }

            // Ties on score favour vendors with a resolved contact, then sort by supplier name
            // ignoring case.
            var result = results.OrderBy(r => r.score).ThenByDescending(r => r.item.Contact is not null)
                .ThenBy(r => r.item.Vendor.SupplierName, StringComparer.OrdinalIgnoreCase)
                .Select(r => r.item).ToArray();
            // The cache is bounded by clearing it completely once it reaches 128 entries.
            if (cache.Count >= 128) cache.Clear();
            cache[cacheKey] = result;
            return result;
        }
    }

    /// <summary>
    /// Public single-family entry point; the family list then has one element, so the
    /// secondary-family rank tier cannot apply.
    /// </summary>
    public VendorContact? ResolveContact(VendorRecord vendor, string family, string market,
        Guid? explicitContactId = null, IEnumerable<string>? brands = null)
        => ResolveContact(vendor, [family], market, explicitContactId, brands);

    private VendorContact? ResolveContact(VendorRecord vendor, IReadOnlyList<string> families, string market,
        Guid? explicitContactId, IEnumerable<string>? brands)
    {
        market = ProcurementMarkets.Normalize(market);
        var family = families[0];
        // Without a matching compliance profile, a default profile carrying only the market name
        // is used.
        var profile = data.CountryComplianceProfiles.FirstOrDefault(p => ProcurementMarkets.Normalize(p.Country) == market)
            ?? new CountryComplianceProfile { Country = market };
        // A contact must pass the vendor's auto-routing policy for this profile, have current
        // evidence and an exactly formed email address.
        var candidates = vendor.Contacts
            .Where(c => VendorContactPolicy.CanAutoRoute(vendor, c, profile) && Current(c.Evidence)
                && UsableEmail(c.Email))
            .Where(c => !c.Evidence.LastVerifiedAtUtc.HasValue || now - c.Evidence.LastVerifiedAtUtc.Value <= TimeSpan.FromDays(profile.ContactRetentionDays))
            .Where(c => c.FamilyIds.Intersect(families, StringComparer.Ordinal)
                .Any() || c.FamilyIds.Count == 0 && GeneralDepartment(c.Department))
            .Where(c => ProcurementMarkets.Normalize(c.Country.Length > 0 ? c.Country : vendor.Country) == market
                || c.CoverageMarkets.Select(ProcurementMarkets.Normalize).Contains(market) || c.IsGlobal)
            .ToArray();
        // An explicit contact id is honoured only if that contact survived every filter above;
        // otherwise the result is null.
        if (explicitContactId is Guid id) return candidates.FirstOrDefault(c => c.Id == id);
        var desiredBrands = brands ?? [];
        // Business contacts come first. In-market contacts then rank by ContactPriority for the
        // primary family, plus 20 for another listed family or plus 40 for none; out-of-market
        // contacts rank 5, or 6 when global. Remaining ties go to brand overlap, newest
        // verification, primary flag, then Id.
        return candidates.OrderBy(c => c.ContactClassification == VendorContactClassification.BUSINESS_CONTACT ? 0 : 1)
            .ThenBy(c => ProcurementMarkets.Normalize(c.Country.Length > 0 ? c.Country : vendor.Country) == market ? (c.FamilyIds.Contains(family) ? VendorIdentityFactory.ContactPriority(c) : (c.FamilyIds.Intersect(families.Skip(1), StringComparer.Ordinal).Any() ? 20 + VendorIdentityFactory.ContactPriority(c) : 40 + VendorIdentityFactory.ContactPriority(c))) : (c.IsGlobal ? 6 : 5))
            .ThenByDescending(c => c.Brands.Intersect(desiredBrands, StringComparer.OrdinalIgnoreCase).Any())
            .ThenByDescending(c => c.Evidence.LastVerifiedAtUtc).ThenByDescending(c => c.IsPrimary).ThenBy(c => c.Id).FirstOrDefault();
    }

    /// <summary>
    /// A capability with no material list accepts everything. Otherwise every "material" attribute
    /// value in the scope must be listed, ignoring case; a scope with no material attributes
    /// passes.
    /// </summary>
    private static bool MaterialCompatible(VendorCapability capability, ProcurementScope scope)
        => capability.SupportedMaterials.Count == 0 || scope.Lines.SelectMany(l => l.Attributes)
            .Where(a => a.Key == "material").Select(a => a.Value)
            .All(m => capability.SupportedMaterials.Contains(m, StringComparer.OrdinalIgnoreCase));

    private static bool SameBranch(string familyId, ProcurementScope scope)
    {
        if (scope.Discipline == MepDiscipline.Mechanical && !familyId.StartsWith("M-", StringComparison.Ordinal)) return false;
        if (scope.Discipline == MepDiscipline.Electrical && !familyId.StartsWith("E-", StringComparison.Ordinal)) return false;
        var p = scope.Package.ToLowerInvariant();
        if (scope.Discipline == MepDiscipline.Mechanical)
        {
            if (p.Contains("hvac")) return familyId is "M-AHU" or "M-FCU" or "M-VRF" or "M-FAN" or "M-CHILLER" or "M-DX" or "M-EXHAUST-FAN" or "M-DAMPER" or "M-DIFFUSER" or "M-HVAC-CONTROL" or "M-INSULATION" or "M-PUMP";
            if (p.Contains("fire")) return familyId.StartsWith("M-FIRE-", StringComparison.Ordinal) || familyId is "M-SPRINKLER" or "M-GROOVED" or "M-EXTINGUISHER";
            return familyId is "M-PIPE" or "M-TANK" or "M-PIPE-PPR" or "M-SANITARY" or "M-CLEANOUT" or "M-PPR-FITTINGS" or "M-WATER-HEATER" or "M-PEX" or "M-VALVE" or "M-FLOOR-DRAIN" or "M-INTERCEPTOR" or "M-CATCH-BASIN";
        }
        if (p.Contains("contain")) return familyId is "E-TRAY" or "E-LADDER" or "E-CONDUIT" or "E-DUCT-BANK";
        if (p.Contains("light")) return familyId is "E-LIGHTING" or "E-EMERGENCY" or "E-LIGHT-CONTROL";
        if (p.Contains("elv")) return familyId is "E-FIRE-ALARM" or "E-CCTV" or "E-ACCESS" or "E-DATA-OUTLET" or "E-ELV-CENTRAL" or "E-BMS" or "E-PA" or "E-SMATV";
        return familyId is "E-DB" or "E-MCC" or "E-DISCONNECT" or "E-BUSDUCT" or "E-SOCKET" or "E-LV-CABLE" or "E-WIRE" or "E-TRANSFORMER";
    }

    /// <summary>
    /// Compares the trimmed, lower-cased department; an empty or whitespace department counts as
    /// general.
    /// </summary>
    private static bool GeneralDepartment(string department)
        => department.Trim().ToLowerInvariant() is "sales" or "general sales" or "project sales" or "projects"
            or "mep sales" or "regional sales" or "global sales" or "مبيعات" or "مبيعات عامة" or "مبيعات المشروعات" or "";

    // A usable address is syntactically exact: no header characters and the full input is the address.
    public static bool UsableEmail(string? value)
    {
        // The exact-match check rejects display-name forms and surrounding whitespace, because the
        // parsed Address must equal the whole input.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\r') || value.Contains('\n')) return false;
        return System.Net.Mail.MailAddress.TryCreate(value, out var address)
            && address.Address == value && value.Contains('@');
    }

    /// <summary>
    /// Evidence is traceable when it has either a source reference or a source URL that is not
    /// blank.
    /// </summary>
    private static bool Traceable(VerificationEvidence evidence)
        => !string.IsNullOrWhiteSpace(evidence.SourceReference) || !string.IsNullOrWhiteSpace(evidence.SourceUrl);

    /// <summary>
    /// Null evidence is never current; otherwise the evidence must be traceable and pass its own
    /// currency check at the engine's fixed instant.
    /// </summary>
    private bool Current(VerificationEvidence? evidence)
        => evidence is not null && Traceable(evidence) && evidence.IsCurrent(now);
}
