/*
 * Parses a BOQ workbook, in universal or domain form, into one result type.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

public interface IUniversalBoqParser
{
    UniversalBoqParseResult Parse(UniversalBoqWorkbook workbook);
    UniversalBoqParseResult Parse(WorkbookData workbook);
}
