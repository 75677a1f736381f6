using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf;

// Kept out of the build. Moved here from .5, .15 and .18:
// - StageManualInsertAsync of another version (a ManualInsertModal picker with a licence runtime
//   this program does not have, returning a draft shape ManualInsertDraft does not have); the
//   workspace builds the staged-row version (the fr session in .15), which ManualItemWorkspaceDialog fits.
// - fq: the source tree's open/double-click closure; OpenItemLocation (.5) holds the same behaviour.
// - ii: a work-stage selector closure with no fields and no creator.
public sealed partial class ComplexBreakdownWorkspaceControl
{
    /// <summary>
    /// Shows the source picker and returns a draft, or null when nothing should be staged. When the
    /// picker returns no items, the checks run in this order: no project, then expired licence,
    /// then a prompt to select items.
    /// </summary>
    public async Task<ManualInsertDraft?> StageManualInsertAsync(RenriRio.Core.UseCases.ManualSourceIndex index)
    {
        // ALL tender packages are exposed to the picker — unfiltered. The old
        // "hide ParkingHVAC/OtherMEP unless an item there resolves to a Dalvitec
        // category" filter only tested SourceSystem and ItemNumber, so it
        // hid whole packages (e.g. the bundled "BOQ3" Water Fire A+ package)
        // whose sheets were destroyed by pre-extraction XLSX compaction — the
        // discipline never appeared in the family picker at all. The picker
        // preserves each source's own columns, so there is no destructive
        // scope decision here to guard and nothing to hide. Destructive
        // action safety lives in the required family selection and the
        // mandatory "Compare all options" preview before anything is staged.
        var isArabic = _vm.CurrentState.IsArabic;
        var localize = (string english, string arabic) => isArabic ? arabic : english;
        var buildTitle = localize("Build total scope", "بناء الإجمالي الكلي");
        var buildMessage = localize("No source schedule is currently loaded. Open or import a BOQ source package first, then add one or more extra line items from those sources.", "لا يوجد جدول مصدر محمّل حاليًا. افتح حزمة مصدر BOQ أو استوردها أولًا، ثم أضف بند أو أكثر من تلك المصادر.");
        var clarifyTitle = localize("Clarify selection", "توضيح الاختيار");
        var addMessage = localize("Select one or more extra items from source documents first.", "حدّد بندًا واحدًا أو أكثر من المستندات المصدرية أولًا.");
        var preserveTitle = localize("Preserve discipline", "الحفاظ على الاختصاص");
        var preserveMessage = localize("These rows have no explicit HVAC, Fire Fighting or Extra Works family. Their original package totals are preserved; transparent attribution families are available for reconciliation.", "هذه الصفوف لا تحتوي عائلة HVAC أو Fire Fighting أو Extra Works صريحة. يتم الحفاظ على إجمالي الحزمة الأصلي، وتتوفر عائلات إسناد شفافة للمطابقة.");
        var (items, targetFamily, license) = ManualInsertModal.ShowFromSources(
            _vm,
            index,
            Window.GetWindow(this),
            _arabic);
        if (items.Count == 0)
        {
            if (_vm.CurrentState.CurrentProject is null)
            {
                MessageBox.Show(Window.GetWindow(this), buildMessage, buildTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            if (license.State == LicenseRuntimeState.Expired)
            {
                MessageBox.Show(Window.GetWindow(this), license.Message, localize("Activation expired", "انتهت صلاحية التفعيل"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            MessageBox.Show(Window.GetWindow(this), addMessage, clarifyTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // Even with items picked, the count must pass the licence limit, or nothing is staged.
        if (!_vm.CanAddManualItem(items.Count))
        {
            MessageBox.Show(Window.GetWindow(this), license.Message, localize("Activation expired", "انتهت صلاحية التفعيل"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // When the target is one of the two manual-add families and any picked row carries a
        // different family, the user is told that the package totals are kept. The draft is still
        // returned.
        if (targetFamily.Name is "Dalvitec HVAC - Manual Add"
                or "Dalvitec Fire Fighting - Manual Add"
            && items.Any(item => !string.Equals(item.Family, targetFamily.Name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(Window.GetWindow(this), preserveMessage, preserveTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        return new ManualInsertDraft(targetFamily, items);
    }

    private sealed partial class fq
    {
        internal void fco()
        {
            if (tree.SelectedItem is TreeViewItem item && item.Tag is SourceOccurrence occurrence)
            {
                new SourceOccurrenceWindow(occurrence, fcm._arabic)
                {
                    Owner = Window.GetWindow(tree)
                }.Show();
            }
        }

        internal void fcp(object sender, System.Windows.RoutedEventArgs e)
        {
            fco();
        }

        internal void fcq(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only source occurrence nodes take the double click, so other nodes keep their
            // default expand and collapse behaviour.
            if (tree.SelectedItem is TreeViewItem item && item.Tag is SourceOccurrence)
            {
                fco();
                e.Handled = true;
            }
        }
    }

    private sealed partial class ii
    {
 /// <summary>
 /// Reselecting the item's current stage does nothing, so no override is recorded.
 /// </summary>
 internal async void OnWorkStageChanged(object? sender, SelectionChangedEventArgs e){if(stages.SelectedValue is not WorkStage value||value==item.WorkStage)return;await fmv.Run(()=>fmv._vm.ApplyEngineeringOverrideAsync(item,EngineeringOverrideField.WorkStage,value.ToString(),"Engineer work stage correction",false));}}
}
