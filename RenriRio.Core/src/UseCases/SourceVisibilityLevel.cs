/*
 * Levels at which a source is shown: folder, workbook, sheet or file.
 */
namespace RenriRio.Core.UseCases;

public enum SourceVisibilityLevel { Folder, Workbook, Sheet, File }
