/*
 * Exercises the procurement steps behind the quotation screens by calling Core and Infrastructure
 * types directly. Each test builds its own in-memory ProjectState, vendor records or mail records,
 * and no state is shared between tests. The flow runs from choosing BOQ items for an RFQ, through
 * filtering vendors and collecting recipient addresses from an imported supplier evidence pack, to
 * matching supplier replies to sent RFQ mail and writing a confirmed quotation rate back onto the
 * linked BOQ item.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Persistence;
using Xunit;

namespace RenriRio.Tests;

/// <summary>The Core and Infrastructure calls the Quotation Center handlers reach (RFQ scope, vendor list, recipients).</summary>
public sealed class QuotationCenterTests
{
    // Job 29: OnCreateScopeAndRfq builds the RFQ from the items marked for RFQ.
    [Fact]
    public void RfqScopeTakesTheItemsMarkedForRfqAndRefusesAnEmptySelection()
    {
        var state = new ProjectState { ProjectName = "Tower A" };
        var builder = new RfqScopeBuilder();
        // With no BOQ items at all, nothing is selected, and Build must throw before any RFQ is
        // produced.
        Assert.Throws<InvalidOperationException>(() => builder.Build(state, MepDiscipline.Mechanical, "HVAC", "usd"));

        state.MechanicalItems.Add(new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Fan coil unit 600 CFM", Unit = "No", Quantity = 4, SelectedForRfq = true });
        state.MechanicalItems.Add(new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Duct insulation", Unit = "m2", Quantity = 30 });
        // Only the first item has SelectedForRfq set. The package is passed with surrounding
        // spaces and the currency in lower case, and the asserts show them come back trimmed and
        // upper-cased, so "usd" becomes "USD".
        var rfq = builder.Build(state, MepDiscipline.Mechanical, " HVAC ", "usd");

        Assert.Equal("HVAC", rfq.Package);
        Assert.Equal("USD", rfq.Currency);
        Assert.Equal(MepDiscipline.Mechanical, rfq.Discipline);
        Assert.NotEmpty(rfq.Items);
    }

    // Job 33: the vendor-list export takes only the records matching the chosen filters.
    [Fact]
    public void VendorListFilterMatchesDisciplineAndActiveState()
    {
        var vendors = new[]
        {
            new VendorRecord { SupplierName = "Cool Air", Discipline = MepDiscipline.Mechanical, PackageScope = "HVAC chillers", IsActive = true },
            new VendorRecord { SupplierName = "Old Air", Discipline = MepDiscipline.Mechanical, PackageScope = "HVAC", IsActive = false },
            new VendorRecord { SupplierName = "Bright Cables", Discipline = MepDiscipline.Electrical, PackageScope = "Cables", IsActive = true },
        };
        // The package filter "hvac" matches the scope "HVAC chillers", so matching ignores case
        // and does not need the whole string. The inactive mechanical vendor is dropped by
        // IsActive and the electrical one by Discipline, which leaves one record.
        var selected = QuotationTemplateExporter.ApplyFilter(vendors, new VendorExportFilter { Discipline = MepDiscipline.Mechanical, Package = "hvac", IsActive = true });
        Assert.Equal(["Cool Air"], selected.Select(v => v.SupplierName));
        Assert.Equal(3, QuotationTemplateExporter.ApplyFilter(vendors, new VendorExportFilter()).Count);
    }

    // Job 31: the supplier directory (official evidence pack → SupplierDirectoryIndex) offers each
    // RFQ-ready supplier's address, which is added to To/CC/BCC once; an unusable one is refused.
    [Fact]
    public void RecipientIsAppendedOnceAndInvalidAddressesAreRefused()
    {
        // Local factory for one evidence entry per supplier: every URL is built from the site
        // name, all entries share one category code, and the last argument places the evidence ten
        // days in the past.
        SupplierEvidencePipeline.Entry Entry(string name, string site, string email) => new(name, "EG", "Cairo", $"https://{site}", $"https://{site}/eg", $"https://{site}/pipes",
            ["M-PIPE"], email, $"https://{site}/contact", "+20 100 000 0000", $"https://{site}/contact", DateTimeOffset.UtcNow.AddDays(-10));
        // The allowed-code set holds the same code the entries carry, and only the Registry part
        // of the import result is used.
        var pack = SupplierEvidencePipeline.Import(System.Text.Json.JsonSerializer.Serialize(new[] { Entry("Cool Air", "coolair.com", "sales@coolair.com"),
            Entry("Bright Cables", "brightcables.com", "projects@brightcables.com") }), new HashSet<string> { "M-PIPE" }).Registry;
        var directory = new SupplierDirectoryIndex(pack.Vendors, pack.Intelligence).Entries;
        Assert.Equal(2, directory.Count(entry => entry.Ready));

        // Appending to an empty string yields the address alone, and the second append joins with
        // a semicolon and a space.
        var to = RfqMailDraftPolicy.AppendRecipient("", directory.Single(e => e.Name == "Cool Air").Email);
        to = RfqMailDraftPolicy.AppendRecipient(to, directory.Single(e => e.Name == "Bright Cables").Email);
        Assert.Equal("sales@coolair.com; projects@brightcables.com", to);
        // An address that differs only in case counts as already present, so the list comes back
        // unchanged instead of growing a third entry.
        Assert.Equal(to, RfqMailDraftPolicy.AppendRecipient(to, "SALES@coolair.com"));
        Assert.Throws<InvalidOperationException>(() => RfqMailDraftPolicy.AppendRecipient(to, "not an address"));
    }

    // Job 34: applying the compared supplier rate writes the normalized rate to the linked BOQ
    // item only with engineer confirmation and in the project currency.
    [Fact]
    public void SupplierRateIsAppliedOnlyWhenConfirmedAndInProjectCurrency()
    {
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Fan coil unit", Unit = "No", Quantity = 4 };
        var rfqItem = new RfqItemRecord { BoqItemIds = [item.Id], ExportDescription = "Fan coil unit", Unit = "No", Quantity = 4 };
        var rfq = new RfqRecord { Discipline = MepDiscipline.Mechanical, Items = [rfqItem] };
        // The quotation currency is lower-case "egp" while the project uses "EGP". The line's
        // original rate of 1000 with a -50 adjustment gives the 950 asserted below.
        var quotation = new SupplierQuotationRecord { RfqId = rfq.Id, SupplierName = "Cool Air", Currency = "egp", QuotationReference = "Q-1",
            Lines = [new SupplierQuotationLine { RfqItemId = rfqItem.Id, Quantity = 4, OriginalUnitRate = 1000, Adjustments = [new SupplierQuotationAdjustment { Amount = -50, Reason = "Commercial normalization" }] }] };
        var state = new ProjectState { PricingCurrency = "EGP", MechanicalItems = [item], Rfqs = [rfq], SupplierQuotations = [quotation] };
        var service = new QuotationRateApplicationService();

        Assert.Throws<InvalidOperationException>(() => service.Apply(state, quotation.Id, rfqItem.Id, false));
        // Once confirmed, one item is updated: 1000 - 50 = 950 becomes its material supply rate,
        // and the supplier name is recorded as the price source.
        var applied = service.Apply(state, quotation.Id, rfqItem.Id, true, "Engineer");
        Assert.Single(applied);
        Assert.Equal(950m, item.MaterialSupplyRate);
        Assert.Equal("Cool Air", item.PriceSourceVendor);

        // USD no longer matches the EGP project currency, so even a confirmed apply is refused.
        quotation.Currency = "USD";
        Assert.Throws<InvalidOperationException>(() => service.Apply(state, quotation.Id, rfqItem.Id, true));
    }

    // Job 32: a supplier reply is tied to the sent RFQ mail it references, only from one of its
    // recipients and not before it was sent.
    [Fact]
    public void SupplierReplyMatchesTheReferencedRfqMailFromItsRecipient()
    {
        var sentAt = DateTimeOffset.UtcNow.AddHours(-1);
        // The tracked mail lists two recipients separated by a semicolon and carries the message
        // id that the replies below reference.
        var rfqMail = new TrackedRfqMail(Guid.NewGuid(), Guid.NewGuid(), "RFQ-001", "c1", "sales@cool.example; ops@cool.example", sentAt, "<rfq-1@mail>");
        var other = new TrackedRfqMail(Guid.NewGuid(), Guid.NewGuid(), "RFQ-002", "c2", "sales@cool.example", sentAt, "<rfq-2@mail>");
        // Every reply built here points back to the first mail through its In-Reply-To header;
        // only the sender and the received time vary.
        MailEnvelope Reply(string sender, DateTimeOffset received) =>
            new("id", "<reply@mail>", "", sender, "", "", received, new() { ["In-Reply-To"] = "<rfq-1@mail>" });

        // An upper-case sender that matches the second recipient still resolves to the first mail,
        // so any listed recipient counts and case is ignored.
        Assert.Same(rfqMail, SupplierReplyMatcher.Match(Reply("OPS@cool.example", sentAt.AddMinutes(5)), [rfqMail, other]));
        Assert.Null(SupplierReplyMatcher.Match(Reply("someone@else.example", sentAt.AddMinutes(5)), [rfqMail, other]));
        // A reply received five minutes before the mail was sent is rejected, even though the
        // sender and the header match.
        Assert.Null(SupplierReplyMatcher.Match(Reply("ops@cool.example", sentAt.AddMinutes(-5)), [rfqMail, other]));
    }
}
