/*
 * Immutable value records: one holds an item's source location, text context, neighbours and
 * disciplines; the other names a sheet cell with its discipline and cached decimal rate.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// Omitted trailing arguments leave the disciplines Unknown and the lock false.
/// </summary>
public sealed record DisciplineItemContext(
    string SourceFile,
    string WorkbookName,
    string SheetName,
    string ParentSection,
    string ParentDescription,
    string Description,
    string ItemCode,
    string Unit,
    IReadOnlyList<string> NeighboringItems,
    MepDiscipline WorkbookDiscipline,
    MepDiscipline RequestedImportDiscipline = MepDiscipline.Unknown,
    Guid ImportSessionId = default,
    MepDiscipline AuthoritativeDiscipline = MepDiscipline.Unknown,
    bool DisciplineLocked = false);

public sealed record CustomTemplateRateTarget(
    string SheetName,
    string CellReference,
    MepDiscipline Discipline,
    decimal CachedRate);
