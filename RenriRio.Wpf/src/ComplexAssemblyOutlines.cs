/*
 * A fixed catalogue of assembly templates for breaking down complex cost items. Each entry pairs a
 * discipline with an English title, an Arabic title and an ordered list of cost lines, and each
 * line is a name, a cost kind and a unit. The three small helpers fill in the kind and a default
 * unit for material, accessory and labour lines. Testing, commissioning and plant lines are
 * written out in full with the same three values.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

internal static class ComplexAssemblyOutlines
{
    /// <summary>
    /// Builds a material line whose unit defaults to "No.", so M("Cover") yields ("Cover",
    /// Material, "No.").
    /// </summary>
    static (string, EngineeringCostKind, string) M(string name, string unit = "No.") => (name, EngineeringCostKind.Material, unit);
    /// <summary>
    /// Builds an accessory line whose unit defaults to "Set"; callers pass "m", "m²" and so on
    /// where the quantity is measured rather than counted.
    /// </summary>
    static (string, EngineeringCostKind, string) A(string name, string unit = "Set") => (name, EngineeringCostKind.Accessories, unit);
    /// <summary>
    /// Builds a labour line whose unit is always "h". Only the name can change, so the manhole
    /// entry can hold two separate labour lines, one for excavation and one for backfill.
    /// </summary>
    static (string, EngineeringCostKind, string) L(string name = "Installation labour") => (name, EngineeringCostKind.Labour, "h");

    /// <summary>
    /// Holds the templates in a shared static array whose elements can be reassigned by any code
    /// that reads it. The lump sum entry uses MepDiscipline.Unknown, so it is the only one not tied
    /// to a mechanical or electrical discipline.
    /// </summary>
    public static readonly ComplexAssemblyOutline[] All =
    [
        new(MepDiscipline.Mechanical, "FCU / AHU", "وحدة مناولة / ملف مروحة",
        [M("Equipment"), A("Control valve"), A("Isolation valves"), A("Strainer"), A("Flexible connection"),
         A("Condensate drain"), A("Controls"), A("Supports"), L(), new("Testing", EngineeringCostKind.Testing, "Set"),
         new("Commissioning", EngineeringCostKind.Commissioning, "Set")]),
        new(MepDiscipline.Mechanical, "WC / fixture", "أداة صحية",
        [M("Fixture"), A("Cistern"), A("Flush mechanism"), A("Angle valve"), A("Flexible connector"),
         A("Waste connector"), A("Sealant"), A("Fixing kit"), L(), new("Testing", EngineeringCostKind.Testing, "Set")]),
        new(MepDiscipline.Mechanical, "Ductwork", "مجاري الهواء",
        [M("GI duct", "m²"), A("Insulation", "m²"), A("Cladding", "m²"), A("Flanges", "Set"), A("Supports", "Set"),
         A("Sealant", "Set"), L(), new("Lifting equipment", EngineeringCostKind.Plant, "h")]),
        new(MepDiscipline.Mechanical, "Pipework", "المواسير",
        [M("Pipe", "m"), A("Fittings", "Set"), A("Jointing materials", "Set"), A("Supports", "Set"),
         A("Insulation", "m"), L(), new("Testing", EngineeringCostKind.Testing, "Set")]),
        new(MepDiscipline.Mechanical, "Fire fighting", "مكافحة الحريق",
        [M("Pipe / equipment"), A("Valves", "Set"), A("Sprinklers", "Set"), A("Hose reels / cabinets", "Set"),
         A("Supports", "Set"), L(), new("Testing", EngineeringCostKind.Testing, "Set"), new("Commissioning", EngineeringCostKind.Commissioning, "Set")]),
        new(MepDiscipline.Mechanical, "Manhole / drainage", "غرفة تفتيش / صرف",
        [L("Excavation crew"), M("Concrete", "m³"), M("Precast / blockwork", "m²"), A("Benching"),
         A("Waterproofing", "m²"), M("Cover"), A("Connections"), L("Backfill crew"), new("Excavator", EngineeringCostKind.Plant, "h")]),
        new(MepDiscipline.Electrical, "MDB / SMDB / DB / MCC", "لوحات التوزيع والتحكم",
        [M("Enclosure"), M("Busbar system"), M("Main breaker"), M("Outgoing breakers"), A("Metering & CTs", "Set"),
         A("Surge protection", "Set"), A("Internal wiring", "Set"), A("Glands & terminations", "Set"), L(),
         new("Factory testing", EngineeringCostKind.Testing, "Set"), new("Site testing", EngineeringCostKind.Testing, "Set"),
         new("Lifting equipment", EngineeringCostKind.Plant, "h")]),
        new(MepDiscipline.Electrical, "Electrical point", "نقطة كهرباء",
        [M("Socket / point"), A("Back box"), M("Cable", "m"), A("Conduit", "m"), A("Accessories"),
         A("Termination"), L(), new("Testing", EngineeringCostKind.Testing, "Set")]),
        new(MepDiscipline.Electrical, "Cable & containment", "كابلات وحوامل",
        [M("Cable / containment", "m"), A("Supports"), A("Fixings"), A("Glands / lugs"), L(),
         new("Installation equipment", EngineeringCostKind.Plant, "h"), new("Testing", EngineeringCostKind.Testing, "Set")]),
        new(MepDiscipline.Unknown, "Lump sum assembly", "تحليل بند مقطوعية",
        [M("Materials", "Set"), A("Accessories"), L("Labour crew"), new("Equipment", EngineeringCostKind.Plant, "h"),
         new("Testing / commissioning", EngineeringCostKind.Testing, "Set")]),
    ];
}
