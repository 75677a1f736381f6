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
            string[][] lines = [["Nile Pipes price list 2026"], ["Description", "Unit", "Unit Price"], ["Gate valve brass 50 mm", "No", "1200.00"], ["Copper cable 4x16 mm2", "m", "310.00"]];
            for (int row = 0; row < lines.Length; row++)
                for (int column = 0; column < lines[row].Length; column++)
                    page.AddText(lines[row][column], 10, new UglyToad.PdfPig.Core.PdfPoint(50 + column * 220, 750 - row * 20), font);
            string pdf = Path.Combine(root, "prices.pdf");
            File.WriteAllBytes(pdf, builder.Build());
            // The document services as App.OnStartup builds them, less the Windows OCR provider (Windows only).
            var models = new RenriRio.Infrastructure.Import.LocalModelManager(root);
            var documents = new RenriRio.Infrastructure.Import.PriceListDocumentIntelligenceService([new RenriRio.Infrastructure.Import.PaddleOcrProvider(models, root)], root,
                new RenriRio.Core.Classification.EmbeddedLocalDocumentIntelligence(), new RenriRio.Infrastructure.Import.QwenLocalDocumentProvider(models, root));

            var preview = await new RenriRio.Infrastructure.Import.CostImportPreviewService(new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService(), documents).BuildPreviewAsync(pdf, CostSourceType.PriceList);

            Assert.Equal(["1200.00", "310.00"], preview.Rows.Select(r => r.Values["Rate"]));
            Assert.Throws<UnauthorizedAccessException>(() => RenriRio.Infrastructure.Import.PriceListOcrAccessGuard.Demand(DocumentIngestionPurpose.MechanicalBoq));
        }
        finally { Directory.Delete(root, true); }
    }
}
