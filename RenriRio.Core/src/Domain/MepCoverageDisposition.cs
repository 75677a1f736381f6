/*
 * There are six dispositions, and the default is ExistingDetector (0); Recovered (5) differs from
 * RecoveredByFallback (1).
 */
namespace RenriRio.Core.Domain;

public enum MepCoverageDisposition { ExistingDetector, RecoveredByFallback, Rejected, HiddenExcluded, Captured, Recovered }
