/*
 * Bit flags for BOQ item families; for example, Fcu | Pipe is 1 + 8 = 9.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.UseCases;

/// <summary>Item families are multi-valued.</summary>
[Flags]
public enum ScopeItemFamily
{
    None = 0,
    Fcu = 1 << 0,
    Ahu = 1 << 1,
    Pump = 1 << 2,
    Pipe = 1 << 3,
    Duct = 1 << 4,
    PlumbingFixture = 1 << 5,
    Fire = 1 << 6,
    Luminaire = 1 << 7,
    LightingPoint = 1 << 8,
    Socket = 1 << 9,
    Feeder = 1 << 10,
    Containment = 1 << 11,
    Panel = 1 << 12,
    FireAlarm = 1 << 13,
    Data = 1 << 14,
    Cctv = 1 << 15,
    OtherElv = 1 << 16,
    /// <summary>
    /// (1 &lt;&lt; 17) - 1 is 131071, which sets bits 0 to 16, so it holds all 17 families from Fcu
    /// to OtherElv.
    /// </summary>
    All = (1 << 17) - 1
}
