namespace RenriRio.Core.Domain;

/// <summary>Values of BoqItem.QsViewportKind, the row kind a breakdown viewport gives an item; 0 is an ordinary BOQ item row.</summary>
public static class QsViewportKind
{
    public const int Boq = 0;
}
