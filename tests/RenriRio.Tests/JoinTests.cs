using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using Xunit;

namespace RenriRio.Tests;

/// <summary>Values that one part sets and another reads under the same enum member.</summary>
public sealed class JoinTests
{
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
    public async Task A_pdf_price_list_with_a_text_layer_passes_the_ocr_guard_under_the_price_list_choice_and_other_purposes_do_not()
    {
        var root = Directory.CreateTempSubdirectory("renririo-join-").FullName;
        try
        {
            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            string[][] lines = [["Nile Pipes price list 2026"], ["Description", "Unit", "Unit Price"], ["Gate valve brass 50 mm", "No", "1200.00"], ["Copper cable 4x16 mm2", "m", "310.00"], ["PPR elbow 25 mm", "No", "18.50"]];
            for (int row = 0; row < lines.Length; row++)
                for (int column = 0; column < lines[row].Length; column++)
                    page.AddText(lines[row][column], 10, new UglyToad.PdfPig.Core.PdfPoint(50 + column * 220, 750 - row * 20), font);
            string pdf = Path.Combine(root, "prices.pdf");
            File.WriteAllBytes(pdf, builder.Build());
            // The document services as App.OnStartup builds them, less the Windows OCR provider (Windows only).
            var models = new RenriRio.Infrastructure.Import.LocalModelManager(root);
            var documents = new RenriRio.Infrastructure.Import.PriceListDocumentIntelligenceService([new RenriRio.Infrastructure.Import.PaddleOcrProvider(models, root)], root,
                new RenriRio.Core.Classification.EmbeddedLocalDocumentIntelligence(), new RenriRio.Infrastructure.Import.QwenLocalDocumentProvider(models, root));

            var previews = new RenriRio.Infrastructure.Import.CostImportPreviewService(new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService(), documents);
            var preview = await previews.BuildPreviewAsync(pdf, CostSourceType.PriceList);

            // "Unit" in "Unit Price" is no second Unit column: the short price keeps its row, each row its unit.
            Assert.Equal(["1200.00 ea", "310.00 m", "18.50 ea"], preview.Rows.Select(r => r.Values["Rate"] + " " + r.Values["Unit"]));
            // The folder route (CostSourceLoadingWindow) maps NetRate, which the review dialog's Confirm reads.
            var batch = await new RenriRio.Infrastructure.Import.CommercialCostBatchReader(previews, root)
                .ReadAsync((await RenriRio.Infrastructure.Import.CommercialSourceIntake.DiscoverAsync([pdf], root)).Files, new());
            Assert.Contains(batch[0].Preview!.SuggestedMappings, m => m.Field == "NetRate");
            Assert.Throws<UnauthorizedAccessException>(() => RenriRio.Infrastructure.Import.PriceListOcrAccessGuard.Demand(DocumentIngestionPurpose.MechanicalBoq));
        }
        finally { Directory.Delete(root, true); }
    }
}
