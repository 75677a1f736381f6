/*
 * Adds an IsInRowOrder flag to a read-only list of WorkbookRow values.
 */
namespace RenriRio.Core.Domain;

public interface IPagedWorkbookRows : IReadOnlyList<WorkbookRow>
{
    bool IsInRowOrder { get; }
}
