using System;

namespace RenriRio.Core.Domain;

/// <summary>Destination of one manually created BOQ line, stored by stable workbook identity.</summary>
public sealed record ManualBoqDestination(
    string File,
    string Sheet,
    int AnchorRow,
    bool After,
    string PackageId,
    string Package,
    string Building,
    string Section,
    int DescriptionColumn,
    int UnitColumn,
    int QuantityColumn,
    int RateColumn,
    int AmountColumn = 0,
    string SourceFileFingerprint = "",
    string AnchorDescription = "");

/// <summary>A reviewable add-line decision.</summary>
public sealed record ManualBoqAddition(Guid Id, Guid ItemId, ManualBoqDestination Destination, DateTimeOffset CreatedAtUtc, string Engineer, int Version = 1);

/// <summary>Base-scope object attachment: one item becomes one line in a selected family.</summary>
public sealed record ManualItemPlacement(string FamilyId, string FamilyTitle, string FamilyDescription, string System, Guid? AnchorId = null, bool After = true, string RelativeFamilyId = "", bool AfterFamily = true);
