/*
 * Builds a generic Word request for quotation from the breakdown items the user has selected. The
 * selection is narrowed to exportable specification rows and a save path is asked for. The package
 * is exported on a worker thread and kept in the project state with its file hash and an audit
 * entry, then the project is saved. An empty selection or a cancelled dialog ends the run before
 * anything is written or recorded.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.CommercialAccess;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace RenriRio.Wpf.ViewModels;

// Another version's generic Word RFQ (SelectedBoqItems, ProjectState.BoqItems/Template, RfqPackage,
// TemplateScopeResolver, IUserInteraction.Warn/SaveFile, none of which exist in this program), called by
// nothing. Kept out of the build; RFQs are built in the Quotation Center and by ExportRfqAsync (Automation.cs).
public sealed partial class MainViewModel
{
    private async Task CreateRfqAsync()
    {
        // A set makes the membership test in the next filter constant-time per item.
        var selected = SelectedBoqItems.Select(item => item.Id).ToHashSet();
        // An item must pass the grid filter and be selected, must not come from generated-material
        // sources, and its scope package must be included and not collapsed. Its template must
        // also mark it as both a specification item and an external one.
        var requested = State.BoqItems.Where(item => FilterItem(item) && selected.Contains(item.Id) && item.Source is not IReadOnlyList<GeneratedMaterialSourceReference> && item.ScopePackageIncludedInExport && !item.ScopePackageCollapsed && TemplateScopeResolver.IsSpecificationItem(item, State.Template(item.TemplateId)) && TemplateScopeResolver.IsIncludedExternal(item, State.Template(item.TemplateId))).ToArray();
        // An empty result warns and stops before any file dialog opens.
        if (requested.Length == 0)
        {
            _ui.Warn(L("No included scope package or direct specification item is selected. Operational flow-rate rows and internal takeoff quantities are excluded; generated helper rows are exported only with their owning scope package.", "لم يتم تحديد حزمة أو بند مواصفات فعال داخل الطلب. لا تُدرج صفوف التشغيل أو كميات الحصر الداخلية، كما لا تُدرج البنود المولدة إلا مع حزمتها."), "MEP RalviNo"); return;
        }
        // The suggested name starts with today's date as year, month and day digits. A null path
        // means the dialog was cancelled, so nothing is exported.
        var path = _ui.SaveFile(L("Generic RFQ", "خطاب استعلام عام"), L("Word Document (*.docx)|*.docx", "مستند Word (*.docx)|*.docx"), DateTime.Now.ToString("yyyyMMdd") + "_MEP_RalviNo_" + L("Generic_RFQ", "خطاب_استعلام_عام") + ".docx", State.LastRfqFolder); if (path is null) return;
        // Attachments are taken from the printed drawing sets that belong to the requested items.
        var rfq = new RfqPackage { ScopeIds = requested.Select(i => i.Id).ToArray(), AttachmentPaths = SelectedPrintedDrawingSetAttachments(requested) };
        // The package joins State.Rfqs only after the export returns its SHA-256, so a failed
        // export leaves no package behind.
        var sha256 = await Task.Run(() => _quotationTemplates.ExportRfq(rfq, null, path, false, null)); State.Rfqs.Add(rfq);
        rfq.Exports.Add(new RfqExportRecord { FilePath = path, FileSha256 = sha256 }); rfq.Status = RfqStatus.Exported;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_EXPORTED", Details = $"Generic procurement issue; {Path.GetFileName(path)}; SHA-256: {sha256}" });
        // The folder becomes the next default and is empty when the path has no directory part.
        // The state is saved before the confirmation is shown.
        State.LastRfqFolder = Path.GetDirectoryName(path) ?? string.Empty; await SaveStateAsync(); _ui.Info(L("RFQ generated from the approved master template:\n" + path, "تم إنشاء طلب الأسعار من القالب المعتمد:\n" + path), "MEP RalviNo");
    }
}
