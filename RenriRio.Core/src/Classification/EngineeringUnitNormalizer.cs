/*
 * Maps free-text unit labels to a canonical symbol and physical dimension through a table built
 * once. Every alias, and each symbol itself, is stored under its TextNormalizer.CompactKey, and
 * Normalize looks up the compacted input the same way. A hit returns the canonical symbol, its
 * dimension and a true flag. A miss keeps the trimmed input with Unknown dimension and a false
 * flag.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public static class EngineeringUnitNormalizer
{
    /// <summary>
    /// Filled by Build when the class is first used and only read afterwards; keys are compared
    /// ordinally.
    /// </summary>
    private static readonly Dictionary<string,(string Symbol,EngineeringDimension Dimension)> Units=Build();
    public static EngineeringUnit Normalize(string? original)
    {
        original ??="";
        // On a hit the caller's text is kept as written next to the canonical symbol, so "Lin.M"
        // yields symbol "m", Length, true.
        if(Units.TryGetValue(TextNormalizer.CompactKey(original),out var unit))return new(original,unit.Symbol,unit.Dimension,true);
        return new(original,original.Trim(),EngineeringDimension.Unknown,false);
    }
    static Dictionary<string,(string Symbol,EngineeringDimension Dimension)> Build()
    {
        var result=new Dictionary<string,(string,EngineeringDimension)>(StringComparer.Ordinal);
        // The symbol is appended to its own aliases so the canonical form also resolves.
        // Assignment through the indexer means a later registration silently replaces any earlier
        // one with the same compact key.
        void Reg(string symbol,EngineeringDimension dimension,params string[] aliases){foreach(var alias in aliases.Append(symbol))result[TextNormalizer.CompactKey(alias)]=(symbol,dimension);}
        Reg("m",EngineeringDimension.Length,"LM","L.M.","Lin.M","mt","mt.","linear meter","linear metre","meter","metre","متر","م.ط","م ط");
        Reg("m²",EngineeringDimension.Area,"m2","sq.m","sqm","square metre","square meter","م2","م²","متر مربع");
        Reg("m³",EngineeringDimension.Volume,"m3","cu.m","cum","cubic metre","cubic meter","م3","م³","متر مكعب");
        Reg("no",EngineeringDimension.Count,"no.","nos","number","nr","each","ea","ech","عدد","وحدة");
        Reg("set",EngineeringDimension.Count,"sets","طقم","مجموعة");
        Reg("lot",EngineeringDimension.Commercial,"lots");Reg("item",EngineeringDimension.Commercial,"items","بند");
        Reg("L.S.",EngineeringDimension.Commercial,"LS","L/S","lump sum","مقطوعية","مقطوع","مقطوعيه");
        Reg("kg",EngineeringDimension.Mass,"kilogram","كجم");Reg("t",EngineeringDimension.Mass,"ton","tonne","طن");
        // "L" and "m³" share the Volume dimension but keep separate symbols; no conversion between
        // units is done.
        Reg("L",EngineeringDimension.Volume,"litre","liter","لتر");Reg("kW",EngineeringDimension.Capacity,"kilowatt");
        return result;
    }
}
