/*
 * Unknown is 0, so an unset dimension reads as Unknown; Commercial is 7.
 */
namespace RenriRio.Core.Domain;

public enum EngineeringDimension
{
    Unknown,
    Length,
    Area,
    Volume,
    Count,
    Mass,
    Capacity,
    Commercial
}
