using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;
using Xunit;

namespace RenriRio.Tests;

/// <summary>Values that one part sets and another reads under the same enum member.</summary>
public sealed class JoinTests
{
    [Fact]
    public void A_variation_order_put_to_pending_review_still_counts_as_submitted()
    {
        // The Pending button of the variation register sets PendingReview.
        var order = new VariationOrder { Status = VariationStatus.PendingReview, SubmittedAmount = 250m };
        var position = VariationOrderCalculator.Calculate([order]);
        Assert.Equal(250m, position.Submitted);
        Assert.Equal(0m, position.Approved);
    }

    [Fact]
    public void An_engineer_edited_contact_of_unknown_class_is_routed_only_where_the_market_allows_it()
    {
        // Editing a contact in the Quotation Center resets its class to unknown.
        var contact = new VendorContact { ContactClassification = VendorContactClassification.UNKNOWN_CONTACT };
        var vendor = new VendorRecord();
        Assert.False(VendorContactPolicy.CanAutoRoute(vendor, contact, new CountryComplianceProfile { AllowUnknownVerifiedDefault = false }));
        Assert.True(VendorContactPolicy.CanAutoRoute(vendor, contact, new CountryComplianceProfile { AllowUnknownVerifiedDefault = true }));
    }

    [Fact]
    public void A_new_project_from_the_option2_default_template_exports_through_the_option2_layout()
    {
        var root = Directory.CreateTempSubdirectory("renririo-join-").FullName;
        try
        {
            var store = new ApplicationSettingsStore(root);
            store.Save(new ApplicationPreferences(DefaultTemplate: "option2"));
            Assert.True(Template2WorkbookExporter.Selected(store.NewProject()));
            store.Save(new ApplicationPreferences(DefaultTemplate: "default"));
            Assert.False(Template2WorkbookExporter.Selected(store.NewProject()));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Price_list_ocr_is_open_to_the_material_price_list_import_the_cost_database_runs_and_closed_to_other_purposes()
    {
        RenriRio.Infrastructure.Import.PriceListOcrAccessGuard.Demand(DocumentIngestionPurpose.MaterialPriceList);
        Assert.Throws<UnauthorizedAccessException>(() => RenriRio.Infrastructure.Import.PriceListOcrAccessGuard.Demand(DocumentIngestionPurpose.MechanicalBoq));
    }
}
