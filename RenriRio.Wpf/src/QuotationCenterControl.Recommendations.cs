/*
 * Builds the action panel shown for selected quotation rows and assembles the vendor
 * recommendations for procurement scopes. Each panel button is wired to an async handler that
 * edits, groups, merges, moves or reassigns the selected rows. The reset and family handlers
 * change override lists in the view model's procurement state, then save and refresh.
 * Recommendations combine engine output with engineer-selected vendors for the scopes that hold at
 * least one included BOQ item. Dismissed vendors are then filtered out, duplicates per vendor and
 * family removed, and the result capped at the recommendation limit.
 */
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Expects at least one row, since several handlers and filters read rows[0]; an empty array
    /// would throw while building the panel or on click.
    /// </summary>
    private StackPanel BuildRowActionPanel(
        QuotationScopeRow[] rows,
        ProcurementScope[] scopes,
        (string Id, string Name, MepDiscipline Discipline)[] families)
    {
        // Only the first distinct discipline is used later, so a selection mixing disciplines is
        // offered families of whichever discipline appears first in row order.
        var disciplines = rows
            .Select(r => r.Line.Discipline)
            .Distinct()
            .ToArray();

        var actionPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical
        };
        var headerText = new TextBlock
        {
            Text = "Actions",
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.DarkSlateGray)
        };
        actionPanel.Children.Add(headerText);
        // Edit selected and group actions
        var btnEdit = new Button
        {
            Content = "Edit Selected",
            Margin = new Thickness(2),
            Width = 120
        };
        btnEdit.Click += async (_, _) => await EditRfqItemFieldsAsync(rows);
        actionPanel.Children.Add(btnEdit);

        var btnCreateGroup = new Button
        {
            Content = "Create Group",
            Margin = new Thickness(2),
            Width = 120
        };
        btnCreateGroup.Click += async (_, _) =>
            await SetManualGroupAsync(rows, true);
        actionPanel.Children.Add(btnCreateGroup);

        var btnRename = new Button
        {
            Content = "Rename Group",
            Margin = new Thickness(2),
            Width = 120
        };
        // Rename acts on the first selected row only, whatever else is selected.
        btnRename.Click += async (_, _) =>
            await RenameManualGroupAsync(rows[0]);
        actionPanel.Children.Add(btnRename);

        var btnMerge = new Button
        {
            Content = "Merge Compatible",
            Margin = new Thickness(2),
            Width = 120
        };
        btnMerge.Click += async (_, _) =>
        {
            await MergeCompatibleGroupsAsync(rows);
        };
        actionPanel.Children.Add(btnMerge);

        // Move the selected rows into another compatible group
        var targets = scopes.Where(s =>
            s.Discipline == rows[0].Line.Discipline &&
            s.FamilyId == rows[0].Line.FamilyId &&
            CompatibleForManualMerge(s.Lines[0], rows[0].Line));
        // Targets match the first row's discipline and family and are checked against each scope's
        // first line, so every scope here is assumed to have at least one line.
        foreach (var target in targets)
        {
            var btnMove = new Button
            {
                Content = target.Name,
                Margin = new Thickness(2),
                Width = 120
            };
            // The foreach variable is fresh per iteration, so each button's closure moves the rows
            // into its own target scope.
            btnMove.Click += async (_, _) =>
                await MoveToManualGroupAsync(rows, target);
            actionPanel.Children.Add(btnMove);
        }

        // Drop manual family and item overrides for the selected rows
        var btnReset = new Button
        {
            Content = "Reset Grouping",
            Margin = new Thickness(2),
            Width = 120
        };
        btnReset.Click += async (_, _) =>
        {
            // A set of BOQ item ids, so duplicates collapse and each override is tested with a
            // hash lookup.
            var ids = rows.Select(r => r.Line.BoqItemId).ToHashSet();
            _viewModel.State.Procurement.RfqFamilyOverrides.RemoveAll(o =>
                ids.Contains(o.BoqItemId));
            _viewModel.State.Procurement.RfqItemOverrides.RemoveAll(o =>
                ids.Contains(o.BoqItemId));
            await SaveRfqOverridesAndRefreshAsync();
        };
        actionPanel.Children.Add(btnReset);

        // Reassign the selected rows to another family of the same discipline
        foreach (var family in families.Where(f => f.Discipline == disciplines[0]))
        {
            var btnFamily = new Button
            {
                Content = family.Name,
                Margin = new Thickness(2),
                Width = 120
            };
            btnFamily.Click += async (_, _) =>
            {
                foreach (var row in rows)
                {
                    // Upsert keyed by BOQ item id: a new override is added when none exists,
                    // otherwise the first matching override is repointed and timestamped.
                    var existing = _viewModel.State.Procurement.RfqFamilyOverrides
                        .FirstOrDefault(o => o.BoqItemId == row.Line.BoqItemId);
                    if (existing is null)
                    {
                        _viewModel.State.Procurement.RfqFamilyOverrides.Add(
                            new RfqFamilyOverride
                            {
                                BoqItemId = row.Line.BoqItemId,
                                FamilyId = family.Id
                            });
                    }
                    else
                    {
                        existing.FamilyId = family.Id;
                        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;
                    }
                }

                // Saves only after every selected row has been updated, so one click produces a
                // single save and refresh.
                await _viewModel.SaveStateAsync();
                _procurementRefreshKey = "";
                await RefreshProcurementAsync();
            };
            actionPanel.Children.Add(btnFamily);
        }

        return actionPanel;
    }

    /// <summary>
    /// Returns engine and engineer-selected recommendations for visible scopes, deduplicated and
    /// capped; the query stays lazy until the final collection expression runs it.
    /// </summary>
    private VendorRecommendation[] LoadRecommendations(
        Guid project,
        string market,
        ProcurementScope[] scopes,
        HashSet<Guid> included,
        ProjectState state,
        CancellationToken token)
    {
        var service = new CountryAwareManufacturerVendorEngine(state.Vendors, state.Procurement.Intelligence);

        // A scope is visible when any of its lines has an included BOQ item id; a scope whose
        // lines are all excluded gets no recommendations.
        var visibleScopes = scopes
            .Where(s => s.Lines.Any(l => included.Contains(l.BoqItemId)))
            .ToArray();

        // Engine recommendations are asked for the visible scopes only, like the
        // engineer-selected additions below.
        var recommended = visibleScopes.SelectMany(scope =>
            service.Recommend(scope, market, project,
                state.Procurement.IncludeInternational, token));

        // Engineer-selected vendors for the scopes that are shown
        var availableVendors = state.Vendors
            .Concat(_sessionVendors)
            .Where(v => v.IsActive)
            .DistinctBy(v => v.Id)
            .ToArray();
        // Session capabilities are appended after stored ones, so FirstOrDefault below prefers a
        // stored capability for the same vendor and family.
        var capabilities = state.Procurement.Intelligence.Capabilities
            .Concat(_sessionCapabilities).ToArray();

        // A vendor qualifies when the key "vendorId:familyId" is selected and the market matches.
        // For a vendor with id g and a scope with family F1, the key is "g:F1". The market matches
        // when the normalized country equals the normalized market, or a coverage market
        // normalizes to it, or international vendors are included.
        Func<ProcurementScope, IEnumerable<VendorRecommendation>> makeRecs = scope => availableVendors
            .Where(vendor =>
                state.Procurement.SelectedVendorFamilyKeys
                    .Contains(vendor.Id.ToString() + ":" + scope.FamilyId) &&
                (ProcurementMarkets.Normalize(vendor.Country) ==
                    ProcurementMarkets.Normalize(market) ||
                 vendor.CoverageMarkets
                     .Select(ProcurementMarkets.Normalize)
                     .Contains(ProcurementMarkets.Normalize(market)) ||
                 state.Procurement.IncludeInternational))
            .Select(vendor =>
            {
                // Contacts with no family ids serve every family; if no contact passes all checks,
                // primary is null.
                var primary = vendor.Contacts.FirstOrDefault(c =>
                    c.IsActive &&
                    !c.RemovedByUser &&
                    !c.DoNotContact &&
                    CountryAwareManufacturerVendorEngine.UsableEmail(c.Email) &&
                    (c.FamilyIds.Count == 0 ||
                     c.FamilyIds.Contains(
                         scope.FamilyId,
                         StringComparer.Ordinal)));

                // Family-specific capability evidence wins; otherwise the vendor's own evidence is
                // used.
                var evidence = capabilities.FirstOrDefault(c =>
                    c.VendorId == vendor.Id &&
                    c.FamilyId == scope.FamilyId)?.Evidence
                    ?? vendor.Evidence;

                // Engineer-selected entries carry a fixed reason text and take the scope name as
                // their RFQ family name.
                return new VendorRecommendation(
                    vendor,
                    null,
                    primary,
                    market,
                    scope.FamilyId,
                    false, false, false, false,
                    ["Engineer-selected supplier for manual routing"],
                    evidence)
                {
                    RfqFamilyName = scope.Name
                };
            });

        // Engine results come first in the concatenation, so DistinctBy keeps an engine entry over
        // an engineer-selected one for the same vendor and family. Dismissed vendors are removed
        // before Take, so they never use up slots under the limit.
        return [.. recommended
            .Concat(visibleScopes.SelectMany(makeRecs))
            .Where(r => !state.Procurement.DismissedVendorIds.Contains(r.Vendor.Id))
            .DistinctBy(r => (r.Vendor.Id, r.FamilyId))
            .Take(_recommendationLimit)];
    }
}
