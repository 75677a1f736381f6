using System.Diagnostics;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Import;

/// <summary>
/// Prepares the tender automation setup before it is shown: the analyzer's scope recommendation for
/// the source summary (project scope, pricing method, work stage, systems) is applied to a copy of
/// the current setup. A source whose context the user already confirmed keeps its setup.
/// Recommendations are cached per source fingerprint for the life of this instance; a failed request
/// is held back for 30 seconds and the setup is returned unchanged. This is the form of
/// TenderScopePreparation.cs (which reads per-row BOQ entries and scope lists) on Core's types.
/// </summary>
public sealed class TenderScopePreparation(IBoqSemanticAnalyzer analyzer)
{
    private readonly Dictionary<string, TenderScopeRecommendation> cache = new();
    private readonly Dictionary<string, DateTimeOffset> retryAfter = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock = TimeProvider.System;

    public TenderScopePreparation(IBoqSemanticAnalyzer analyzer, TimeProvider clock) : this(analyzer) => this.clock = clock;

    public int Requests { get; private set; }
    public double Milliseconds { get; private set; }

    public async Task<TenderAutomationConfiguration> PrepareAsync(
        TenderSourceSummary? summary,
        TenderAutomationConfiguration current,
        ConfirmedTenderContext? confirmed,
        CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        var prepared = current.Clone();
        Requests = 0;
        try
        {
            if (summary is null || string.IsNullOrWhiteSpace(summary.Text) || confirmed?.SourceFingerprint == summary.Fingerprint) return prepared;
            var key = summary.Fingerprint;
            if (!cache.TryGetValue(key, out var recommendation))
            {
                if (retryAfter.TryGetValue(key, out var hold) && hold > clock.GetUtcNow()) return prepared;
                await gate.WaitAsync(token);
                try
                {
                    // The analysis is capped at 60 seconds, on top of the caller's token, and no
                    // request is sent until 1.1 seconds have passed since a context was confirmed.
                    using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                    cancellation.CancelAfter(TimeSpan.FromSeconds(60));
                    while (confirmed is not null && clock.GetUtcNow() - confirmed.ConfirmedAtUtc < TimeSpan.FromMilliseconds(1100))
                        await Task.Delay(50, cancellation.Token);
                    Requests++;
                    recommendation = await analyzer.RecommendScopeAsync(new TenderScopeInput(key, summary.Text), cancellation.Token).ConfigureAwait(false);
                    cache[key] = recommendation;
                    retryAfter.Remove(key);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    retryAfter[key] = clock.GetUtcNow().AddSeconds(30);
                    return prepared;
                }
                finally
                {
                    gate.Release();
                }
            }

            if (Enum.TryParse<PackageMode>(recommendation.ProjectScope, true, out var scope)) prepared.ProjectScope = scope;
            if (Enum.TryParse<TenderMode>(recommendation.PricingMethod, true, out var method))
                prepared.ApplyPricingDetection(method, recommendation.Confidence, "Semantic scope recommendation");
            if (Enum.TryParse<WorkStage>(recommendation.WorkStage, true, out var stage) && AutomationWorkStageCatalog.All.Contains(stage))
                prepared.SelectedWorkStages = [stage];
            if (recommendation.IncludedSystems?.Where(MepAutomationSystemCatalog.IsSupported).ToList() is { Count: > 0 } systems)
                prepared.IncludedSystems = systems;
            return prepared;
        }
        finally
        {
            Milliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }
    }
}
