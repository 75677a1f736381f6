/*
 * Maps a free-text primary object name to an MEP discipline and tells whether that object is
 * supporting civil or builders work. Both methods trim the name and compare case-insensitively.
 * Each checks DynamicFamilyCatalog.Default alongside fixed name lists, and neither keeps state of
 * its own, so they can be called in any order.
 */
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

public static class MepPrimaryObjectDiscipline
{
    /// <summary>
    /// Names counted as supporting work even when no catalog definition marks them; lookups ignore
    /// case through the set's comparer.
    /// </summary>
    private static readonly HashSet<string> Supporting = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inspection Chamber",
        "Valve Chamber",
        "Meter Chamber",
        "Pull Pit",
        "Electrical Manhole",
        "Manhole",
        "Duct Bank",
        "Equipment Base",
        "Trench",
        "Excavation",
        "Backfilling",
        "Sleeve",
        "Opening",
        "Builders Work"
    };

    /// <summary>
    /// Catalog definitions take precedence; the fixed lists below apply only when the catalog has
    /// no definition for this name.
    /// </summary>
    public static MepDiscipline Resolve(string primaryObject)
    {
        // A null argument throws here; surrounding spaces are dropped, so " Pipe " matches "Pipe".
        string value = primaryObject.Trim();
        DynamicFamilyDefinition[] definitions = DynamicFamilyCatalog.Default.Definitions
            .Where((DynamicFamilyDefinition d) => d.PrimaryObject.Equals(value, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (definitions.Length != 0)
        {
            string[] disciplines = definitions.Select((DynamicFamilyDefinition d) => d.Discipline).Distinct().ToArray();
            // Distinct uses ordinal, case-sensitive string equality, so catalog entries
            // "Electrical" and "electrical" count as two disciplines and give Unknown, as does any
            // real conflict between definitions.
            if (disciplines.Length != 1)
            {
                return MepDiscipline.Unknown;
            }

            // The catalog's discipline text must exactly match a MepDiscipline member name, since
            // Enum.Parse here is case-sensitive and throws on an unknown name.
            return Enum.Parse<MepDiscipline>(disciplines[0]);
        }

        if (value.Equals("Power Cable", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Cable", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Cable Tray", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Cable Ladder", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Electrical Conduit", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Trunking", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Lighting Fixture", StringComparison.OrdinalIgnoreCase)
            || value.Equals("LED Downlight", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Lighting Outlet", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Lighting Switch", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Push Button", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Socket Outlet", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Isolator", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Electrical Meter", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Electrical Wire", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Distribution Board", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Switchboard", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Circuit Breaker", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Transformer", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Generator", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Smoke Detector", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Fire Alarm Device", StringComparison.OrdinalIgnoreCase)
            || value.Equals("IP Camera", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Communication Outlet", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Intercom Unit", StringComparison.OrdinalIgnoreCase)
            || value.Equals("SMATV Device", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Earthing System", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Lightning Protection", StringComparison.OrdinalIgnoreCase))
        {
            return MepDiscipline.Electrical;
        }

        // Besides the exact names, any name ending in " Pipe", such as "Copper Pipe", is
        // Mechanical; the leading space means "Downpipe" does not match.
        if (value.Equals("Pipe", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith(" Pipe", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Valve", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Butterfly Valve", StringComparison.OrdinalIgnoreCase)
            || value.Equals("FCU", StringComparison.OrdinalIgnoreCase)
            || value.Equals("AHU", StringComparison.OrdinalIgnoreCase)
            || value.Equals("FAHU", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Duct", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Pump", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Tank", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Water Heater", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Sprinkler", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Floor Drain", StringComparison.OrdinalIgnoreCase))
        {
            return MepDiscipline.Mechanical;
        }

        // Supporting names like "Manhole" are in neither fixed list, so they land here unless the
        // catalog defines them.
        return MepDiscipline.Unknown;
    }

    public static bool IsSupporting(string primaryObject)
    {
        string value = primaryObject.Trim();
        // True if the name is in the fixed set or any catalog definition with that primary object
        // has CivilInterface set.
        return Supporting.Contains(value)
            || DynamicFamilyCatalog.Default.Definitions.Any((DynamicFamilyDefinition d) => d.PrimaryObject.Equals(value, StringComparison.OrdinalIgnoreCase) && d.CivilInterface);
    }
}
