using System.Text.Json;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

// Another version's "duplicate selected extract" (ManualItemManagement.CopyItemsAfter and
// BoqItem.QuantityRowIndex exist nowhere), called by nothing. Kept out of the build; manual items are
// added through ApplyManualItemBatchAsync.
public sealed partial class MainViewModel
{
    private void DuplicateManualExtract(IReadOnlyList<BoqItem> selected, MepDiscipline discipline) =>
        _ = RunBusyAsync(
            discipline == MepDiscipline.Mechanical
                ? L("Duplicating selected mechanical extract", "جاري تكرار البند الميكانيكي")
                : L("Duplicating selected electrical extract", "جاري تكرار البند الكهربائي"),
            async token => await ApplyManualBatchAsync(ManualItemManagement.CopyItemsAfter(
                selected.Select(item => item.Id), discipline,
                selected.Min(item => item.QuantityRowIndex),
                L($"{(discipline==MepDiscipline.Mechanical?"Mechanical":"Electrical")} copy after selected",$"نسخة {(discipline==MepDiscipline.Mechanical?"ميكانيكية":"كهربائية")}"), "manual"), token), false);
}
