/*
 * Enumerates three launch states: unpackaged, packaged and unknown.
 */
using RenriRio.Platform;

namespace RenriRio.Platform
{
    public enum StandaloneLaunchState
    {
        Unpackaged,
        Packaged,
        Unknown
    }
}
