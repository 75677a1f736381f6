/*
 * Builds a fixed catalog of MEP quantity rules. Each rule pairs case-insensitive regex match and
 * reject patterns over an item's text with a list of required evidence inputs and a decimal
 * formula. Create registers every rule through the local Add helper, directly or through
 * AddMeasured and AddAverage, and each rule becomes a FormulaRule. FormulaRule first filters items
 * by discipline and text in CanApply, then tightens evidence for measured rules, and finally
 * computes the quantity with an audit sentence and assumption notes chosen from substrings of the
 * rule id. Calculate expects every required input to be present; the Num lookup throws
 * InvalidOperationException when one is not.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Complete project-scale formula register. Generic typical lengths were removed.
/// Extraction supplies the measured/count evidence; the formulas below only execute it.
/// </summary>
public static class EngineeringRuleCatalog
{
    public const string Version = "1.0-project-evidence";

    /// <summary>
    /// Returns a new list on each call, with rules in registration order. Priorities are 200 for
    /// measured routes, 100 for topology or geometry formulas, 60 for averages, 50 for equipment
    /// labour and 40 for equipment counts.
    /// </summary>
    public static IReadOnlyList<IEngineeringEstimationRule> Create()
    {
        // Differs from Count only in the third argument, 1 instead of 0. It is used for
        // multipliers such as Parallel runs, Pipe legs and Circuit pipe legs.
        static EngineeringRequiredInput PositiveN(string key)
        {
            return new EngineeringRequiredInput(key, "count", 1m, true);
        }

        // The local functions declared after the return statement capture this list, so every Add
        // call appends to it.
        var rules = new List<IEngineeringEstimationRule>();

        // Each measured and average pair shares the same match and reject patterns, so any item
        // that matches one also matches the other. The reject list keeps dedicated equipment
        // circuits out of the lighting and socket rules.
        AddMeasured("elec.lighting.measured", "Measured lighting circuit routes", MepDiscipline.Electrical, "Lighting", @"\b(lighting|luminaire)\b", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b",
            "Lighting practical route");
        AddAverage("elec.lighting.average", "Lighting points and project route average", MepDiscipline.Electrical, "Lighting", @"\b(lighting|luminaire)\b", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b",
            "Lighting points", "Average lighting practical route",
            CalculationDriver.PointCountTimesAverageRun);
        AddMeasured("elec.sockets.measured", "Measured socket circuit routes", MepDiscipline.Electrical, "Small power", @"\b(socket|power outlet|receptacle)\b", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b",
            "Socket practical route");
        AddAverage("elec.sockets.average", "Socket points and project route average", MepDiscipline.Electrical, "Small power", @"\b(socket|power outlet|receptacle)\b", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b",
            "Socket points", "Average socket practical route",
            CalculationDriver.PointCountTimesAverageRun);

        // The match combines two alternations, so "mdb" alone is enough. Containment words are
        // rejected. Example: horizontal 40, vertical 6, terminations 2 and parallel runs 2 give
        // (40 + 6 + 2) × 2 = 96 m.
        Add("elec.feeder.route", "Panel-to-load feeder route", MepDiscipline.Electrical, "Power", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b|\b(final circuit|mdb|smdb)\b", @"\b(conduit|tray|trunking)\b",
            CalculationDriver.PanelToLoadDistance, "m",
            "(Feeder horizontal + Feeder vertical + Feeder terminations) × Parallel runs",
            [Length("Feeder horizontal"), Length("Feeder vertical"), Length("Feeder terminations"), PositiveN("Parallel runs")],
            c => Sum(c, "Feeder horizontal", "Feeder vertical", "Feeder terminations") * Num(c, "Parallel runs"),
            priority: 100);
        // This match lacks the final circuit/mdb/smdb alternation, so an item naming only an MDB
        // matches the route rule but not this average.
        AddAverage("elec.feeder.average", "Dedicated equipment and project feeder average", MepDiscipline.Electrical, "Power", @"\b(feeder|dedicated|isolator|water heater|pump supply|fcu supply|kitchen equipment)\b", @"\b(conduit|tray|trunking)\b",
            "Dedicated equipment", "Average dedicated feeder route",
            CalculationDriver.EquipmentCountTimesAverageRun);
        // An empty reject string means no reject regex is built. Text naming both conduit and tray
        // matches this rule and the next one.
        AddMeasured("elec.conduit.route", "Independent conduit route", MepDiscipline.Electrical, "Containment", @"\bconduit\b", string.Empty,
            "Conduit route");
        AddMeasured("elec.containment.network", "Shared tray or trunking network", MepDiscipline.Electrical, "Containment", @"\b(tray|trunking|basket)\b", string.Empty,
            "Unique containment route");
        // A plain sum of four loop segments. Example: 120 + 45 + 18 + 30 = 213 m.
        Add("elec.firealarm.loop", "Fire alarm loop topology", MepDiscipline.Electrical, "Fire alarm",
            @"\b(fire alarm|detector|sounder|manual call point|mcp)\b", string.Empty,
            CalculationDriver.NetworkTopology, "m", "Loop backbone + Loop spurs + Loop risers + Loop return",
            [Length("Loop backbone"), Length("Loop spurs"), Length("Loop risers"), Length("Loop return")],
            c => Sum(c, "Loop backbone", "Loop spurs", "Loop risers", "Loop return"),
            priority: 100);

        // Each tuple yields one measured and one average rule. The fourth item appears only in the
        // rule name. The pattern "cat ?[5678]" accepts both "cat6" and "cat 6".
        foreach (var network in new[]
        {
            ("data", "Data", @"\b(data|structured cabling|cat ?[5678])\b", "IDF"),
            ("cctv", "CCTV", @"\b(cctv|camera)\b", "rack"),
            ("telephone", "Telephone", @"\b(telephone|voice outlet)\b", "telecom distributor"),
            ("access", "Access control", @"\b(access control|card reader)\b", "controller"),
            ("intercom", "Intercom", @"\bintercom\b", "master station"),
            ("smatv", "SMATV", @"\b(smatv|matv|satellite television)\b", "tap or multiswitch")
        })
        {
            // The id has no ".measured", but AddMeasured sets the DrawingMeasuredLength driver, so
            // the stricter evidence check still applies.
            AddMeasured($"elec.{network.Item1}.route", $"{network.Item2} terminal-to-{network.Item4} routes", MepDiscipline.Electrical,
                network.Item2, network.Item3, string.Empty,
                $"{network.Item2} terminal routes");
            // The id contains "average", so Calculate adds the project-average assumption.
            AddAverage($"elec.{network.Item1}.average", $"{network.Item2} project terminal routes", MepDiscipline.Electrical,
                network.Item2, network.Item3, string.Empty,
                $"{network.Item2} terminals", $"Average {network.Item2} terminal route",
                CalculationDriver.TerminalCount);
        }

        // Input keys are built from the display name, for example "Public address backbone". The
        // "network" id suffix triggers the non-overlapping-segments assumption.
        foreach (var network in new[] { ("pa", "Public address", @"\b(public address|speaker|voice evacuation)\b"), ("bms", "BMS", @"\b(bms|building management)\b") })
        {
            Add($"elec.{network.Item1}.network", $"{network.Item2} backbone and branches", MepDiscipline.Electrical, network.Item2, network.Item3, string.Empty,
                CalculationDriver.NetworkTopology, "m",
                $"{network.Item2} backbone + {network.Item2} branches + {network.Item2} risers",
                [Length($"{network.Item2} backbone"), Length($"{network.Item2} branches"), Length($"{network.Item2} risers")],
                c => Sum(c, $"{network.Item2} backbone", $"{network.Item2} branches", $"{network.Item2} risers"),
                priority: 100);
        }
        // "topology" in the id adds the same network assumption as the network rules.
        Add("elec.earthing.topology", "Earth ring, bonding and risers", MepDiscipline.Electrical, "Earthing",
            @"\b(earthing|earth ring|bonding|earth conductor)\b", string.Empty,
            CalculationDriver.NetworkTopology, "m", "Earth ring + Equipment bonding + Earth risers",
            [Length("Earth ring"), Length("Equipment bonding"), Length("Earth risers")],
            c => Sum(c, "Earth ring", "Equipment bonding", "Earth risers"),
            priority: 100);
        // The id holds none of the trigger substrings, so only assumptions carried by the inputs
        // themselves are reported.
        Add("elec.earthing.electrodes", "Confirmed earth electrodes", MepDiscipline.Electrical, "Earthing",
            @"\b(earth rod|earth electrode|ground rod)\b", string.Empty,
            CalculationDriver.ScheduleCount, "count", "Earth electrodes",
            [Count("Earth electrodes")],
            c => Num(c, "Earth electrodes"),
            priority: 100);
        // Horizontal modelspace distances are not route lengths: vertical drops,
        // practical equipment-room detours and route rises must be measured separately.
        Add("mech.split.measured", "Split AC indoor-to-outdoor pipe runs", MepDiscipline.Mechanical, "Refrigerant", @"\b(refrigerant|copper pipe|split ac|dx pipe)\b",
            @"\b(vrf|vrv|branch selector|refrigerant header)\b",
            CalculationDriver.IndoorToOutdoorUnitDistance, "m",
            "Indoor-outdoor practical route × Pipe legs",
            [Length("Indoor-outdoor practical route"), PositiveN("Pipe legs")],
            c => Num(c, "Indoor-outdoor practical route") * Num(c, "Pipe legs"),
            priority: 200);
        // Example: 8 indoor units × 12 m average × 2 legs = 192 m. Both split rules reject VRF
        // terms, so those items fall to the VRF network rule instead.
        Add("mech.split.average", "Split AC project indoor-to-outdoor average", MepDiscipline.Mechanical, "Refrigerant", @"\b(refrigerant|copper pipe|split ac|dx pipe)\b",
            @"\b(vrf|vrv|branch selector|refrigerant header)\b",
            CalculationDriver.EquipmentCountTimesAverageRun, "m",
            "Indoor units × Average indoor-outdoor route × Pipe legs",
            [Count("Indoor units"), Length("Average indoor-outdoor route"), PositiveN("Pipe legs")],
            c => Num(c, "Indoor units") * Num(c, "Average indoor-outdoor route") * Num(c, "Pipe legs"),
            priority: 60);
        // Summed without a leg multiplier, unlike the split and CHW rules.
        Add("mech.vrf.network", "VRF branch and header pipe network", MepDiscipline.Mechanical, "VRF",
            @"\b(vrf|vrv|branch selector|refrigerant header)\b", string.Empty,
            CalculationDriver.NetworkTopology, "m",
            "VRF main pipe + VRF branch pipe + VRF riser pipe",
            [Length("VRF main pipe"), Length("VRF branch pipe"), Length("VRF riser pipe")],
            c => Sum(c, "VRF main pipe", "VRF branch pipe", "VRF riser pipe"),
            priority: 100);

        // The gravity drainage rule rejects "condensate", so condensate items reach only this
        // pair.
        AddMeasured("mech.condensate.route", "Equipment-to-drain practical routes", MepDiscipline.Mechanical, "Condensate", @"\bcondensate\b", string.Empty,
            "Equipment-to-drain route");
        AddAverage("mech.condensate.average", "Condensate equipment and project drain routes", MepDiscipline.Mechanical, "Condensate", @"\bcondensate\b", string.Empty,
            "Drained equipment", "Average equipment-to-drain route",
            CalculationDriver.EquipmentCountTimesAverageRun);
        // Pump sets, chillers and valves are rejected here; chiller items can still match the
        // mechanical equipment rules. The exact id match in Calculate adds the pipe-legs
        // assumption.
        Add("mech.chw.network", "CHW supply and return network", MepDiscipline.Mechanical, "Chilled water", @"\b(chw|chilled water)\b", @"\b(pump set|chiller|valve)\b",
            CalculationDriver.NetworkTopology, "m",
            "(CHW main route + CHW branch route + CHW riser route) × Circuit pipe legs",
            [Length("CHW main route"), Length("CHW branch route"), Length("CHW riser route"), PositiveN("Circuit pipe legs")],
            // CHW quantities and valve/pump scope are defined separately per leg;
            // do not add an always-on spare leg quantity.
            c => Sum(c, "CHW main route", "CHW branch route", "CHW riser route") * Num(c, "Circuit pipe legs"),
            priority: 100);
        // Rejects round terms, so a round duct matches only the circular rule. Example: 2 × (0.6 +
        // 0.4) × 25 = 50 m2.
        Add("mech.duct.rectangular", "Rectangular duct developed surface", MepDiscipline.Mechanical, "Ductwork", @"\b(duct|ductwork)\b", @"\b(round|circular|spiral)\b",
            CalculationDriver.RouteGeometry, "m2",
            "2 × (Duct width + Duct height) × Duct length",
            [new EngineeringRequiredInput("Duct width", "m", 0.001m, false), new EngineeringRequiredInput("Duct height", "m", 0.001m, false), Length("Duct length")],
            c => 2m * (Num(c, "Duct width") + Num(c, "Duct height")) * Num(c, "Duct length"),
            priority: 100);
        // Requires both a round term and "duct" in either order. Example: π × 0.3 × 20 ≈ 18.85 m2,
        // with Math.PI converted to decimal.
        Add("mech.duct.circular", "Circular duct developed surface", MepDiscipline.Mechanical, "Ductwork",
            @"\b(round|circular|spiral)\b.*\bduct|\bduct.*\b(round|circular|spiral)\b", string.Empty,
            CalculationDriver.RouteGeometry, "m2",
            "π × Duct diameter × Duct length",
            [new EngineeringRequiredInput("Duct diameter", "m", 0.001m, false), Length("Duct length")],
            c => (decimal)Math.PI * Num(c, "Duct diameter") * Num(c, "Duct length"),
            priority: 100);

        // Heaters, tanks and pumps are rejected, so that equipment goes to the equipment rules.
        Add("mech.water.network", "Domestic water backbone, branches and risers", MepDiscipline.Mechanical, "Domestic water",
            @"\b(domestic|cold water|hot water|dhw|dcw|potable)\b", @"\b(heater|tank|pump)\b",
            CalculationDriver.NetworkTopology, "m",
            "Water backbone pipe + Water terminal branches + Water riser pipe",
            [Length("Water backbone pipe"), Length("Water terminal branches"), Length("Water riser pipe")],
            c => Sum(c, "Water backbone pipe", "Water terminal branches", "Water riser pipe"),
            priority: 100);
        // Horizontal length is scaled to the sloped pipe length by √(1 + g²), computed in double
        // and cast back. Example: 50 m at gradient 0.02 gives about 50.01 m, before stacks and
        // vents are added.
        Add("mech.drainage.gravity", "Gravity branches and vertical stacks", MepDiscipline.Mechanical, "Drainage",
            @"\b(drainage|soil pipe|waste pipe|rainwater|vent pipe)\b", @"\bcondensate\b",
            CalculationDriver.NetworkTopology, "m",
            "Horizontal drainage × √(1 + Gradient²) + Drainage stacks + Vent pipe",
            [Length("Horizontal drainage"), new EngineeringRequiredInput("Gradient", "ratio", 0.0001m, false), Length("Drainage stacks"), Length("Vent pipe")],
            c => Num(c, "Horizontal drainage") * (decimal)Math.Sqrt(1 + Math.Pow((double)Num(c, "Gradient"), 2)) + Sum(c, "Drainage stacks", "Vent pipe"),
            priority: 100);
        // Pump and tank items are rejected here and left to the equipment rules.
        Add("mech.fire.network", "Fire protection shared mains, branches, drops and risers", MepDiscipline.Mechanical, "Fire protection",
            @"\b(sprinkler|fire fighting|fire protection|fire riser|hydrant|hose reel|landing valve)\b", @"\b(pump|tank)\b",
            CalculationDriver.NetworkTopology, "m",
            "Fire mains + Fire branches + Fire drops + Fire risers",
            [Length("Fire mains"), Length("Fire branches"), Length("Fire drops"), Length("Fire risers")],
            c => Sum(c, "Fire mains", "Fire branches", "Fire drops", "Fire risers"),
            priority: 100);

        // Two tuples each produce a labour rule and a count rule, four in total. Route terms such
        // as pipe or cable are rejected, so route items stay with the route rules.
        foreach (var equipment in new[]
        {
            (MepDiscipline.Mechanical, @"\b(fcu|ahu|fahu|chiller|pump|fan|water heater|tank|heat exchanger|split ac|vrf unit)\b", "mech"),
            (MepDiscipline.Electrical, @"\b(mdb|smdb|db|mcc|ats|ups|generator|transformer|panel)\b", "elec")
        })
        {
            // Example: 6 units × 4.5 h = 27 h. The ids become "mech.equipment.labour" and
            // "elec.equipment.labour".
            Add($"{equipment.Item3}.equipment.labour", "Equipment installation labour", equipment.Item1, "Equipment",
                equipment.Item2, @"\b(pipe|piping|cable|feeder|conduit|ductwork)\b",
                CalculationDriver.EquipmentCount, "h",
                "Equipment count × Labour hours per equipment",
                [Count("Equipment count"), new EngineeringRequiredInput("Labour hours per equipment", "h", 0m, false)],
                c => Num(c, "Equipment count") * Num(c, "Labour hours per equipment"),
                priority: 50);
            // Matches exactly the same items as the labour rule but at the lowest priority, 40.
            Add($"{equipment.Item3}.equipment.count", "Confirmed physical equipment count", equipment.Item1, "Equipment",
                equipment.Item2, @"\b(pipe|piping|cable|feeder|conduit|ductwork)\b",
                CalculationDriver.ScheduleCount, "count", "Equipment count",
                [Count("Equipment count")],
                c => Num(c, "Equipment count"),
                priority: 40);
        }

        return rules;

        // Constructing the FormulaRule compiles its regexes, so an invalid pattern throws when
        // Create runs rather than when an item is matched.
        void Add(
            string id,
            string name,
            MepDiscipline discipline,
            string system,
            string pattern,
            string reject,
            CalculationDriver driver,
            string unit,
            string formula,
            EngineeringRequiredInput[] inputs,
            Func<EngineeringRuleContext, decimal> calculate,
            int priority = 100)
        {
            rules.Add(new FormulaRule(id, name, discipline, system, pattern, reject, driver, unit, formula, inputs, calculate, priority));
        }

        // The key serves as both the formula text and the single length input, and the rule gets
        // priority 200.
        void AddMeasured(string id, string name, MepDiscipline discipline, string system, string pattern, string reject, string key)
        {
            Add(id, name, discipline, system, pattern, reject, CalculationDriver.DrawingMeasuredLength, "m",
                key, [Length(key)], c => Num(c, key), 200);
        }

        // Produces formula text like "Lighting points × Average lighting practical route" at
        // priority 60.
        void AddAverage(string id, string name, MepDiscipline discipline, string system, string pattern, string reject, string count, string average, CalculationDriver driver)
        {
            Add(id, name, discipline, system, pattern, reject, driver,
                "m", $"{count} × {average}", [Count(count), Length(average)], c => Num(c, count) * Num(c, average), 60);
        }
    }

    // Explicit evidence requirements make every project-scale formula auditable.
    internal static EngineeringRequiredInput Length(string key)
    {
        // A length input with minimum argument 0 and the flag false.
        return new EngineeringRequiredInput(key, "m", 0m, false);
    }

    internal static EngineeringRequiredInput Count(string key)
    {
        // Same as Length but with unit "count" and the flag true.
        return new EngineeringRequiredInput(key, "count", 0m, true);
    }

    /// <summary>
    /// Shared by every formula lambda; the lookup goes through the context by key.
    /// </summary>
    internal static decimal Num(EngineeringRuleContext context, string key)
    {
        var input = context.Input(key);
        // Throws with the key name when the lookup yields no value, so a missing input stops the
        // calculation.
        return input?.Value ?? throw new InvalidOperationException($"Missing input: {key}");
    }

    /// <summary>
    /// Each key is resolved through Num, so any missing key throws. An empty key list yields 0.
    /// </summary>
    internal static decimal Sum(EngineeringRuleContext context, params string[] keys) => keys.Sum(key => Num(context, key));

    /// <summary>
    /// Holds one catalog entry. Matching, evidence and formula execution are all driven by the
    /// constructor arguments.
    /// </summary>
    private sealed class FormulaRule : EngineeringEstimationRule
    {
        /// <summary>
        /// Shared across every rule and used only when an item carries no Engineering data.
        /// </summary>
        private static readonly MEPItemSemanticNormalizer Normalizer = new();
        private readonly Regex _match;
        /// <summary>
        /// Null when the rule has no reject pattern.
        /// </summary>
        private readonly Regex? _reject;
        private readonly Func<EngineeringRuleContext, decimal> _calculate;
        private readonly string _unit;
        private readonly string _formula;

        public override string RuleId { get; }
        public override string Name { get; }
        public override MepDiscipline Discipline { get; }
        public override string System { get; }
        public override int Priority { get; }
        public override CalculationDriver Driver { get; }
        public override IReadOnlyList<EngineeringRequiredInput> RequiredEvidence { get; }

        public FormulaRule(
            string id,
            string name,
            MepDiscipline discipline,
            string system,
            string pattern,
            string reject,
            CalculationDriver driver,
            string unit,
            string formula,
            EngineeringRequiredInput[] inputs,
            Func<EngineeringRuleContext, decimal> calculate,
            int priority)
        {
            RuleId = id;
            Name = name;
            Discipline = discipline;
            System = system;
            Driver = driver;
            _unit = unit;
            _formula = formula;
            RequiredEvidence = inputs;
            _calculate = calculate;
            Priority = priority;

            // A match that runs longer than 100 ms throws RegexMatchTimeoutException instead of
            // blocking.
            _match = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            if (reject.Length > 0) _reject = new Regex(reject, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }

        public override bool CanApply(EngineeringRuleContext context)
        {
            // The discipline check runs first, so mechanical and electrical rules never see each
            // other's items.
            if (context.Item.Discipline != Discipline) return false;
            var engineering = context.Item.Engineering ?? Normalizer.Normalize(context.Item);
            // Underscores in Family and System become spaces, so "chilled_water" matches
            // "\bchilled water\b". Subsystem is used as it stands.
            var text = $"{context.Item.Description} {engineering.Family.Replace('_', ' ')} {engineering.System.Replace('_', ' ')} {engineering.Subsystem}";
            // An item applies only when the match pattern hits and the reject pattern, if one
            // exists, does not.
            return _match.IsMatch(text) && !(_reject?.IsMatch(text) ?? false);
        }

        public override EngineeringRuleEvidence EvaluateEvidence(EngineeringRuleContext context)
        {
            // Takes the base evaluation and, for measured rules, only ever narrows it.
            var evidence = base.EvaluateEvidence(context);
            // Measured geometry remains auditable evidence, not a substitute for
            // scale, route method or engineer validation.
            if (Driver == CalculationDriver.DrawingMeasuredLength ||
                RuleId.Contains(".measured", StringComparison.Ordinal))
            {
                // Covers DrawingMeasuredLength rules and also mech.split.measured, whose driver
                // differs but whose id contains ".measured". A single input that is not direct
                // project evidence, or not engineer validated, makes the rule ineligible.
                if (evidence.Inputs.Any(input => input.Evidence.Level != EngineeringEvidenceLevel.DirectProject ||
                        !input.Evidence.EngineerValidated))
                {
                    // The with expression copies the evidence and appends the reason to Missing,
                    // leaving the original value unchanged.
                    return evidence with
                    {
                        Eligible = false,
                        Missing = evidence.Missing.Append("Measured geometry requires validated direct drawing evidence, including scale and selected route.").ToArray()
                    };
                }
            }

            // Rules that are not measured return the base result as it is.
            return evidence;
        }

        public override EngineeringRuleCalculation Calculate(EngineeringRuleContext context)
        {
            // The null-forgiving operator assumes every required input exists. Input order follows
            // RequiredEvidence, which sets the order of the audit text.
            var inputs = RequiredEvidence.Select(required => context.Input(required.Key)!).ToArray();
            // Values are formatted with up to three decimals, for example "Feeder horizontal: 40
            // m".
            var evidence = string.Join(", ", inputs.Select(input => $"{input.Key}: {input.Value:0.###} {input.Unit}"));
            // Lists at most two distinct source file names.
            var source = string.Join(", ", inputs.Select(input => Path.GetFileName(input.Evidence.DocumentPath)).Distinct().Take(2));
            // Starts from the non-empty, distinct assumptions carried by the inputs; id-based
            // notes are appended after them.
            var assumptions = inputs.Select(input => input.Assumption).Where(value => value.Length > 0).Distinct().ToList();
            // Matches every AddAverage id and also mech.split.average.
            if (RuleId.Contains("average", StringComparison.Ordinal))
                assumptions.Add("The average route is project-specific and includes practical routing and level changes; waste is excluded.");
            // Catches the network ids, elec.earthing.topology and elec.fire alarm loop.
            if (RuleId.Contains("network", StringComparison.Ordinal) ||
                RuleId.Contains("topology", StringComparison.Ordinal) ||
                RuleId.Contains("loop", StringComparison.Ordinal))
                assumptions.Add("Network inputs represent non-overlapping physical segments; shared mains and branches must be counted once and diameter groups priced separately.");
            if (RuleId.StartsWith("mech.split", StringComparison.Ordinal) ||
                RuleId == "mech.chw.network")
                assumptions.Add("Pipe legs must match the BOQ scope: gas/liquid or supply/return as applicable; do not multiply a quantity already expressed as physical pipe length.");
            if (RuleId.StartsWith("mech.duct", StringComparison.Ordinal))
                assumptions.Add("Apply this geometry to one duct size group. Fittings, seams and procurement waste are separate.");
            // The formula runs here, so a missing input surfaces as the InvalidOperationException
            // thrown by Num.
            return new EngineeringRuleCalculation(_calculate(context), _unit, _formula,
                $"{Name} uses {evidence}, from {source}.", assumptions);
        }
    }
}
