/*
 * Groups run counts and amounts as ints, so integer division of 499 by 40 runs yields 12, not
 * 12.475.
 */
namespace RenriRio.Core.Domain;

public static class LaunchCommercialPolicy
{
    public const int TrialRuns = 4;
    public const int PaidCycleRuns = 40;
    public const int TopUpRuns = 10;
    public const int MonthlyAmountMinor = 499;
    public const int ReferenceMonthlyAmountMinor = 1299;
    public const int TopUpAmountMinor = 199;
}
