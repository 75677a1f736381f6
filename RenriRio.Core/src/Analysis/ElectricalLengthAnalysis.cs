/*
 * Checks an electrical route network for errors and turns its cable, conductor, containment and
 * accessory resources into per-group quantities with matching formula strings, plus a list of
 * review prompts. Evaluate does the checking and the arithmetic. Review, ExportNotes, Attach and
 * ValidateOwnership all call it, or read the same binding, to report findings, write export lines,
 * add priced components to a unit-rate build-up, or guard how BOQ items share a network. Any
 * breach of a hard rule throws InvalidDataException. Softer gaps are gathered as review text and
 * returned instead.
 */
using RenriRio.Core.Classification;
using System.Text.Json;

namespace RenriRio.Core.Analysis;

public static class ElectricalLengthAnalysis
{
    /// <summary>
    /// Marks component ids that Attach generates, so a later Attach can find and strip them before
    /// rebuilding.
    /// </summary>
    public const string Prefix = "el-route:";
    /// <summary>
    /// Formats with the invariant culture so the formula strings always use a dot as the decimal
    /// separator. G29 drops trailing zeros, so 2.50m becomes "2.5".
    /// </summary>
    private static string N(decimal value) => value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs the hard checks in a fixed order before any arithmetic, and throws on the first one
    /// that fails. Each resource's installed length is (sum of H+V over its routes + slack +
    /// pulling) × parallel count, and the wasted length is installed × (1 + waste fraction). Both
    /// are then split by allocation share and divided by the group's BOQ quantity. Accessories use
    /// ActualCount in place of length.
    /// </summary>
    public static ElectricalLengthResult Evaluate(ElectricalLengthNetwork network)
    {
        static void Need(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
        // Rejects blank ids and ids that repeat under ordinal, case-sensitive comparison.
        static void Unique(IEnumerable<string> values, string kind)
        {
            var items = values.ToArray();
            Need(items.All(ext => !string.IsNullOrWhiteSpace(ext)) && items.Distinct(StringComparer.Ordinal).Count() == items.Length, $"Missing or duplicate {kind} identity.");
        }
        Unique(network.Groups.Select(g => g.Id), "point group");
        Unique(network.Circuits.Select(c => c.Id), "circuit");
        Unique(network.Routes.Select(r => r.Id), "route");
        Unique(network.Resources.Select(r => r.Id), "physical resource");
        Need(network.Id.Length > 0 && network.Revision > 0, "A network identity and positive revision are required.");
        Need(network.Groups.Length > 0, "At least one point group is required.");
        var reviews = new List<string>();
        if (string.IsNullOrWhiteSpace(network.Reference) || string.IsNullOrWhiteSpace(network.Engineer)) reviews.Add("Record the drawing / take-off reference and responsible engineer.");
        // BoqQuantity is later used as a divisor, so it must be strictly positive here.
        foreach (var group in network.Groups) Need(group.BoqQuantity > 0 && group.PhysicalPoints > 0 && !string.IsNullOrWhiteSpace(group.BoqUnit), $"Group {group.Id}: BOQ quantity and physical point count must be positive; record the BOQ unit.");
        foreach (var circuit in network.Circuits)
        {
            Need(Enum.IsDefined(circuit.Topology) && circuit.Origin.Length > 0 && circuit.PointNodes.Length > 0 && circuit.PointNodes.All(p => p.Length > 0) && circuit.PointNodes.Distinct().Count() == circuit.PointNodes.Length, $"Circuit {circuit.Id}: origin, topology and distinct served nodes are required.");
            if (circuit.Reference.Length == 0) reviews.Add($"Circuit {circuit.Id}: confirm topology and served nodes against the circuit schedule.");
        }
        foreach (var route in network.Routes)
        {
            Need(route.From.Length > 0 && route.To.Length > 0 && route.From != route.To && route.HorizontalM >= 0 && route.VerticalM >= 0 && route.HorizontalM + route.VerticalM > 0 && Enum.IsDefined(route.Basis), $"Route {route.Id}: distinct endpoints and positive measured geometry are required.");
            // Lengths taken from 2D drawings, maps or inference, and routes with no reference, are
            // still accepted but raise a verification prompt.
            if (route.Reference.Length == 0 || route.Basis is ElectricalLengthBasis.AutoCad2D or ElectricalLengthBasis.Map or ElectricalLengthBasis.Inferred) reviews.Add($"Route {route.Id}: {route.Basis} length requires project verification ({route.Reference}).");
        }
        // These lookups are safe because the ids were checked as unique above.
        var routes = network.Routes.ToDictionary(r => r.Id);
        var groups = network.Groups.ToDictionary(g => g.Id);
        var circuits = network.Circuits.ToDictionary(c => c.Id);
        var containmentSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The key is the trimmed material plus the route id, compared ignoring case. The same
        // route listed twice for one material fails, even across different containment resources.
        foreach (var containment in network.Resources.Where(r => r.Kind == ElectricalResourceKind.Containment)) foreach (var routeId in containment.RouteIds) Need(containmentSegments.Add(containment.Material.Trim() + "|" + routeId), $"Shared containment segment {routeId} is registered twice for {containment.Material}. Register it once, allocate it across groups, and use parallel count for multiple physical runs.");
        var runIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Two runs clash only when circuit, kind, material, role and the ordered route list all
        // match. Identical runs are expressed through ParallelCount instead.
        foreach (var run in network.Resources.Where(r => r.Kind is ElectricalResourceKind.MulticoreCable or ElectricalResourceKind.SingleCoreConductor)) Need(runIds.Add($"{run.CircuitId}|{run.Kind}|{run.Material.Trim()}|{run.Role.Trim()}|{string.Join(",", run.RouteIds)}"), "Duplicate cable / conductor run. Use the explicit parallel count for identical runs.");
        var quantities = new List<ElectricalLengthQuantity>();
        foreach (var resource in network.Resources)
        {
            Need(resource.Material.Length > 0 && Enum.IsDefined(resource.Kind) && resource.ParallelCount > 0 && resource.CoreCount > 0, $"Resource {resource.Id}: specify material, kind and positive run / core counts.");
            Need(resource.Kind != ElectricalResourceKind.SingleCoreConductor || resource.CoreCount == 1, "Single-core resources must have one core; enter conductor multiplicity as parallel count.");
            Need(resource.SlackM >= 0 && resource.PullingAllowanceM >= 0 && resource.WasteFraction >= 0 && resource.ActualCount >= 0, "Negative resource quantities / allowances are invalid.");
            Need(!resource.AllowancesAlreadyMeasured || (resource.SlackM == 0 && resource.PullingAllowanceM == 0 && resource.WasteFraction == 0), "Allowances already included in measured geometry cannot be added again.");
            // This check makes the later routes[id] lookups in this loop and at the end of the
            // method safe.
            Need(resource.RouteIds.All(routes.ContainsKey) && resource.RouteIds.Distinct().Count() == resource.RouteIds.Length, $"Resource {resource.Id}: unknown or repeated route. Register an explicit distinct return segment.");
            // The decimal sum must equal 1 exactly. Shares of 0.25, 0.25 and 0.5 pass, but three
            // shares of 0.3333 do not.
            Need(resource.Allocations.Length > 0 && resource.Allocations.All(a => groups.ContainsKey(a.GroupId) && a.Share > 0) && resource.Allocations.Select(a => a.GroupId).Distinct().Count() == resource.Allocations.Length && resource.Allocations.Sum(a => a.Share) == 1m, $"Resource {resource.Id}: allocation shares must reference distinct groups and sum exactly to one.");
            if (!resource.Supply.IsDocumented) reviews.Add($"{resource.Id}: confirm supply responsibility with contract evidence.");
            if (!resource.Installation.IsDocumented) reviews.Add($"{resource.Id}: confirm installation responsibility with contract evidence.");
            if ((resource.SlackM > 0 || resource.PullingAllowanceM > 0 || resource.WasteFraction > 0 || resource.Kind == ElectricalResourceKind.Accessory) && resource.AllowanceReference.Length == 0) reviews.Add($"{resource.Id}: record allowance / actual count evidence.");
            if (resource.Kind == ElectricalResourceKind.Accessory) Need(resource.ActualCount > 0 && resource.RouteIds.Length == 0 && resource.SlackM == 0 && resource.PullingAllowanceM == 0 && resource.WasteFraction == 0, "Accessories require a positive explicit count, without route-length allowances.");
            else Need(resource.RouteIds.Length > 0 && resource.ActualCount == 0, "Linear resources require explicit route segments; do not also enter an accessory count.");
            // Walks the routes in the given order, starting at the circuit origin. Each route must
            // touch the current node, and the walk then steps to its other end. With origin DB and
            // routes DB→A then A→B, the visited nodes are {DB, A, B}, and the walk ends at B.
            if (resource.Kind is ElectricalResourceKind.MulticoreCable or ElectricalResourceKind.SingleCoreConductor)
            {
                Need(circuits.ContainsKey(resource.CircuitId), $"Resource {resource.Id}: select a circuit.");
                var circuit = circuits[resource.CircuitId];
                var node = circuit.Origin;
                var nodes = new HashSet<string> { node };
                foreach (var id in resource.RouteIds)
                {
                    var route = routes[id];
                    Need(route.From == node || route.To == node, $"Resource {resource.Id}: route is discontinuous at {id}");
                    node = route.From == node ? route.To : route.From;
                    nodes.Add(node);
                }
                // At least one served node must appear among the nodes visited. It need not be the
                // final node.
                Need(circuit.PointNodes.Any(nodes.Contains), $"Resource {resource.Id}: route does not reach a declared served node.");
                // A ring or loop must end back at its origin, so the return leg has to be listed
                // as explicit routes.
                if (circuit.Topology is ElectricalTopology.Ring or ElectricalTopology.Loop) Need(node == circuit.Origin, $"Ring / loop resource {resource.Id} needs an explicit return path to its origin; length is never automatically doubled.");
                if (resource.Role.Length == 0) reviews.Add($"{resource.Id}: identify phase / neutral / PE / switched / control / data role.");
            }
            var measuredLinear = resource.RouteIds.Sum(id => routes[id].HorizontalM + routes[id].VerticalM);
            // Builds a readable formula from the same figures. Routes R1 (10+2) and R2 (5+0),
            // slack 1, pulling 0.5 and 2 parallel runs give "((10+2)+(5+0)+1+0.5)*2".
            var parts = resource.RouteIds.Length == 0 ? "0" : string.Join("+", resource.RouteIds.Select(id => $"({N(routes[id].HorizontalM)}+{N(routes[id].VerticalM)})"));
            var purchase = resource.Kind == ElectricalResourceKind.Accessory ? N(resource.ActualCount) : $"({parts}+{N(resource.SlackM)}+{N(resource.PullingAllowanceM)})*{resource.ParallelCount}";
            // With the figures above, installed = (17+1+0.5)×2 = 37, and a waste fraction of 0.05
            // makes wasted = 38.85.
            var installed = resource.Kind == ElectricalResourceKind.Accessory ? resource.ActualCount : (measuredLinear + resource.SlackM + resource.PullingAllowanceM) * resource.ParallelCount;
            var wasted = installed * (1m + resource.WasteFraction);
            // One quantity is added per allocation. A share of 0.5 with a BOQ of 10 gives 18.5 and
            // 1.85 per BOQ unit for installed, and 19.425 and 1.9425 for wasted.
            foreach (var allocation in resource.Allocations)
            {
                var boq = groups[allocation.GroupId].BoqQuantity;
                // The formula string mirrors that division, for example
                // "(((10+2)+(5+0)+1+0.5)*2)*0.5/10". The waste factor is appended separately in
                // the next argument.
                var column = $"({purchase})*{N(allocation.Share)}/{N(boq)}";
                quantities.Add(new(resource.Id, allocation.GroupId, measuredLinear, installed, wasted, installed * allocation.Share, wasted * allocation.Share, installed * allocation.Share / boq, wasted * allocation.Share / boq, column, $"({column})*(1+{N(resource.WasteFraction)})"));
            }
        }
        if (network.Resources.Length == 0) reviews.Add("No physical resources have been entered.");
        // A served point counts as reached if any route of any resource on that circuit has it as
        // an endpoint. This check does not rely on the walk order.
        foreach (var circuit in network.Circuits) foreach (var point in circuit.PointNodes)
                if (!network.Resources.Where(r => r.CircuitId == circuit.Id).SelectMany(r => r.RouteIds).Select(id => routes[id]).Any(r => r.From == point || r.To == point))
                    reviews.Add($"{circuit.Id}: served point {point} has no explicit cable path.");
        // Distinct drops repeated prompts, such as the same route verification raised more than
        // once.
        return new(quantities.ToArray(), reviews.Distinct().ToArray());
    }

    /// <summary>
    /// Returns only messages, never throws for an invalid network. It returns nothing when the
    /// template has no electrical profile, or when the measurement is neither Included, missing nor
    /// RouteNetwork.
    /// </summary>
    public static string[] Review(AnalysisTemplateVersion template)
    {
        if (template.ElectricalProfileId.Length == 0) return [];
        var binding = template.ElectricalLength;
        // A missing binding is treated like Included. It prompts for a measurement choice only
        // when electrical length applies.
        if (binding?.Measurement is null or ElectricalMeasurement.Included)
            return template.ElectricalLengthApplicable
                ? ["Confirm point wiring measurement: route network, documented manual per-unit take-off, device-only, or separately measured BOQ work."]
                : [];
        if (!Enum.IsDefined(binding.Measurement) || binding.Reference.Trim().Length == 0) return ["Document the Electrical measurement decision."];
        if (binding.Measurement != ElectricalMeasurement.RouteNetwork) return [];
        if (binding.Network is null) return ["Route network is missing."];
        try
        {
            // Evaluate runs before the group check, so network errors are reported first. Its
            // exception is returned as a single message.
            var result = Evaluate(binding.Network);
            if (!binding.Network.Groups.Any(g => g.Id == binding.GroupId)) return ["Selected point group does not exist."];
            // Under a SupplyOnly scope the installation-responsibility prompts are hidden, and
            // under InstallationOnly the supply prompts are. Matching is by substring of the
            // message text.
            return result.Reviews.Where(r => (template.BuildUp?.Scope != "SupplyOnly" || !r.Contains(": confirm installation responsibility")) && (template.BuildUp?.Scope != "InstallationOnly" || !r.Contains(": confirm supply responsibility"))).ToArray();
        }
        catch (InvalidDataException e) { return [e.Message]; }
    }

    /// <summary>
    /// Lists the measurement, then the network's groups, circuits and routes, then four lines per
    /// resource allocated to the bound group, then all review prompts. Evaluate is not wrapped
    /// here, so an invalid network throws to the caller. It runs whenever a network is present,
    /// whatever the measurement type.
    /// </summary>
    public static string[] ExportNotes(AnalysisTemplateVersion template, bool arabic)
    {
        if (template.ElectricalLength is not { } binding) return [];
        var lines = new List<string> { (arabic ? "قياس التمديدات: " : "Wiring measurement: ") + binding.Measurement + " · " + binding.Reference };
        if (binding.Network is not { } network) return lines.ToArray();
        var result = Evaluate(network);
        lines.Add((arabic ? "الشبكة / الإصدار / المجموعة: " : "Network / revision / group: ") + network.Id + " / " + network.Revision + " / " + binding.GroupId);
        foreach (var group in network.Groups) lines.Add($"{group.Id} · {group.Name} · {group.Building}/{group.Floor}/{group.Zone} · BOQ={N(group.BoqQuantity)} {group.BoqUnit} · points={group.PhysicalPoints}");
        foreach (var circuit in network.Circuits) lines.Add($"{circuit.Id} · {circuit.Topology} · {circuit.Origin} → {string.Join(",", circuit.PointNodes)} · {circuit.Reference}");
        foreach (var route in network.Routes) lines.Add($"{route.Id}: {route.From} → {route.To} · H={N(route.HorizontalM)} m + V={N(route.VerticalM)} m · {route.Basis} · {route.Reference}");
        foreach (var point in result.Quantities.Where(q => q.GroupId == binding.GroupId))
        {
            // Single works here because Evaluate has already enforced unique resource ids.
            var r = network.Resources.Single(r => r.Id == point.ResourceId);
            lines.Add($"{r.Id} · {r.Material} · {r.Role} · {r.ParallelCount} runs · {r.CoreCount} cores · {string.Join(",", r.RouteIds)}");
            lines.Add($"{r.Id}: slack={N(r.SlackM)} m; pulling={N(r.PullingAllowanceM)} m; waste={N(r.WasteFraction)} · {r.AllowanceReference}");
            lines.Add($"{r.Id}: total purchased={N(point.PurchasedQuantity)}, installed={N(point.InstalledQuantity)}; allocated purchased={N(point.AllocatedPurchased)}, installed={N(point.AllocatedInstalled)}; per BOQ={N(point.PurchasedPerBoq)} / {N(point.InstalledPerBoq)}");
            lines.Add($"{r.Id}: supply={r.Supply.Responsibility} ({r.Supply.Reference}); installation={r.Installation.Responsibility} ({r.Installation.Reference})");
        }
        lines.AddRange(result.Reviews);
        return lines.ToArray();
    }

    /// <summary>
    /// Rebuilds the mode from its source template. It first removes earlier route components, ELH
    /// hour drivers and the formulas for those components' cells, so repeated calls do not pile up.
    /// For RouteNetwork it then adds supply, labour and equipment components for each resource
    /// allocated to the bound group. Hour values the user entered earlier are carried over by
    /// component id.
    /// </summary>
    public static UnitRateMode Attach(UnitRateMode mode, ElectricalLengthBinding binding, string currency)
    {
        if (mode.SourceTemplate.ElectricalProfileId.Length == 0) throw new InvalidDataException("Length analysis requires an Electrical methodology profile.");
        var t = mode.SourceTemplate;
        var baseComponents = t.Components.Where(c => !c.Id.StartsWith(Prefix)).ToList();
        var ownedCells = t.Components.Where(c => c.Id.StartsWith(Prefix)).SelectMany(c => new[] { c.QuantityCell, c.RateCell, c.CostCell }).ToHashSet();
        var drivers = t.Drivers.Where(d => !d.Cell.StartsWith("ELH")).ToList();
        var formulas = t.Formulas.Where(f => !ownedCells.Contains(f.Cell)).ToList();
        // BuildUp is cleared, so the new build-up comes only from these components, drivers and
        // formulas.
        var source = t with { BuildUp = null, ElectricalLength = binding, Components = baseComponents, Drivers = drivers, Formulas = formulas };
        // Driver values and confirmations are kept only for drivers that survived the stripping.
        var inputs = mode.SourceInputs with { Drivers = mode.SourceInputs.Drivers.Where(p => drivers.Any(d => d.Cell == p.Key)).ToDictionary(), ConfirmedDrivers = mode.SourceInputs.ConfirmedDrivers.Where(c => drivers.Any(d => d.Cell == c)).ToList() };
        var decisions = new Dictionary<string, ElectricalScopeDecision>(inputs.ElectricalResponsibilities);
        if (binding.Measurement == ElectricalMeasurement.RouteNetwork)
        {
            var network = binding.Network ?? throw new InvalidDataException("A route network is required.");
            var result = Evaluate(network);
            if (!network.Groups.Any(g => g.Id == binding.GroupId)) throw new InvalidDataException("Select a valid point group.");
            var index = 0;
            // Shares one counter across all components. For the first resource, supply gets
            // ELQ/ELR/ELC10000, and labour and equipment get 10001 and 10002. Each cost cell is
            // its quantity cell multiplied by its rate cell.
            void Add(ElectricalLengthQuantity q, string role, ComponentCostBucket bucket, string unit, string expression, ElectricalScopeDecision decision, UnitRateCostScope scope)
            {
                var r = network.Resources.Single(r => r.Id == q.ResourceId);
                var component = $"{Prefix}{r.Id}:{role}";
                var number = index++;
                var (qId, rateId, costId) = ($"ELQ{10000 + number}", $"ELR{10000 + number}", $"ELC{10000 + number}");
                baseComponents.Add(new(component, new(r.Material + " — " + role, r.Material + " — " + (role == "supply" ? "توريد" : role == "labor" ? "مصنعية" : "معدات")), "Electrical route take-off", bucket, unit, qId, rateId, costId, AnalysisQuantityKind.Calculated, 0m, expression, false, true) { Electrical = true, RequiresScopeDecision = true, CommercialScope = scope });
                formulas.Add(new(qId, expression));
                formulas.Add(new(costId, qId + "*" + rateId));
                // The component's responsibility decision is replaced by the resource's supply or
                // installation decision.
                decisions[component] = decision;
            }
            foreach (var point in result.Quantities.Where(q => q.GroupId == binding.GroupId))
            {
                var r = network.Resources.Single(r => r.Id == point.ResourceId);
                Add(point, "supply", r.Kind == ElectricalResourceKind.Accessory ? ComponentCostBucket.Accessories : ComponentCostBucket.Material, r.Kind == ElectricalResourceKind.Accessory ? "each" : "m", point.PurchasedFormula, r.Supply, UnitRateCostScope.Supply);
                foreach (var role in new[] { "labor", "equipment" })
                {
                    // This is read before Add increments the counter, so the hours cell shares its
                    // suffix with the component's quantity cell, for example ELH10001 with
                    // ELQ10001.
                    var hours = $"ELH{10000 + index}";
                    drivers.Add(new(hours, new(r.Material + " " + role + " hours per installed " + (r.Kind == ElectricalResourceKind.Accessory ? "item" : "metre"), r.Material + " ساعات " + (role == "labor" ? "مصنعية" : "معدات") + " لكل وحدة منفذة"), "h/unit", 0m, 0m));
                    Add(point, role, role == "labor" ? ComponentCostBucket.InstallationLabour : ComponentCostBucket.Equipment, "h", "(" + point.InstalledFormula + ")*" + hours, r.Installation, UnitRateCostScope.Installation);
                }
            }
        }
        var ids = baseComponents.Select(c => c.Id).ToHashSet();
        // Quantities for route components are dropped because they are calculated from formulas.
        // Rates are kept for any component id that still exists, including regenerated route ids.
        inputs = inputs with { Rates = inputs.Rates.Where(p => ids.Contains(p.Key)).ToDictionary(), Quantities = inputs.Quantities.Where(p => ids.Contains(p.Key) && !p.Key.StartsWith(Prefix)).ToDictionary(), ElectricalResponsibilities = decisions };
        // Cell numbers can change between calls. Each new hours driver is therefore matched to its
        // component, then to the earlier component with the same id and the old ELH cell its
        // formula ended with, provided the unit matches. If found, the old value and confirmation
        // are copied across.
        foreach (var driver in drivers.Where(d => d.Cell.StartsWith("ELH")))
        {
            var component = baseComponents.Single(c => c.Id.StartsWith(Prefix) && c.QuantityFormula.EndsWith("*" + driver.Cell, StringComparison.Ordinal));
            var previousComponent = t.Components.FirstOrDefault(c => c.Id == component.Id);
            var old = t.Drivers.FirstOrDefault(x => x.Cell.StartsWith("ELH") && previousComponent?.QuantityFormula.EndsWith("*" + x.Cell, StringComparison.Ordinal) == true && x.Unit == driver.Unit);
            if (old is not null && mode.SourceInputs.Drivers.TryGetValue(old.Cell, out var value))
            {
                inputs.Drivers[driver.Cell] = value;
                if (mode.SourceInputs.ConfirmedDrivers.Contains(old.Cell)) inputs.ConfirmedDrivers.Add(driver.Cell);
            }
        }
        var built = UnitRateBuildUpService.Create(source, inputs, currency);
        // Regenerated route entries come from the new build. Other entries keep the mode's
        // existing entry when one has the same id.
        return built with { Entries = built.Entries.Select(e => e.Id.StartsWith(Prefix) ? e : mode.Entries.FirstOrDefault(p => p.Id == e.Id) ?? e).ToList() };
    }
    /// <summary>
    /// Applies only to RouteNetwork bindings that carry a network. The bound group's BOQ quantity
    /// must equal the item's, and the units must match after normalisation. Across other saved
    /// items using the same network id, no two may bind the same group, and their network snapshots
    /// must serialise to identical JSON.
    /// </summary>
    public static void ValidateOwnership(IEnumerable<(Guid ItemId, AnalysisTemplateVersion Analysis)> saved, Guid itemId, AnalysisTemplateVersion proposed, decimal boqQuantity, string boqUnit)
    {
        var binding = proposed.ElectricalLength;
        if (binding?.Measurement != ElectricalMeasurement.RouteNetwork || binding.Network is null) return;
        // Single throws when the bound group id is missing from the network.
        var group = binding.Network.Groups.Single(g => g.Id == binding.GroupId);
        if (group.BoqQuantity != boqQuantity || RenriRio.Core.Classification.CostTechnicalNormalizer.NormalizeUnit(group.BoqUnit) != RenriRio.Core.Classification.CostTechnicalNormalizer.NormalizeUnit(boqUnit))
            throw new InvalidDataException("Point group denominator / unit differs from this BOQ item; revise the take-off before saving.");
        // The item being saved is skipped, so re-saving it does not conflict with its own earlier
        // version.
        foreach (var item in saved.Where(s => s.ItemId != itemId))
        {
            var other = item.Analysis.ElectricalLength;
            if (other?.Network?.Id != binding.Network.Id) continue;
            if (other.GroupId == binding.GroupId) throw new InvalidDataException("This network point group already belongs to another BOQ item.");
            if (JsonSerializer.Serialize(other.Network) != JsonSerializer.Serialize(binding.Network)) throw new InvalidDataException("Shared route snapshots differ. Reconcile the network revision across affected BOQ items before saving.");
        }
    }
}
