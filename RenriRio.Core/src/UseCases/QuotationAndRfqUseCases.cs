/*
 * RFQ enums for selection, preparation, send mode, classification and vendor fallback.
 */
using System.Net.Mail;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Core.UseCases
{
    public enum RfqSelectionAction { SelectVisible, SelectAll, InvertVisible, Clear, ClearDiscipline }
}

namespace RenriRio.Core.Procurement
{
    public enum RfqPreparationStatus { Empty, Preparing, GeneratingAttachment, Ready, Failed, BuildingAttachment, Current, Idle, Stale, TooLarge }
    /// <summary>
    /// SupplierBatch, ManualDirect and TestToSelf take 0 to 2; Manual is 4, so Supplier and Test
    /// become 5 and 6, and 3 has no name.
    /// </summary>
    public enum RfqSendMode { SupplierBatch, ManualDirect, TestToSelf, Manual = 4, Supplier, Test }
    public enum RfqRecipientEntryMode { Supplier, Manual }
    public enum RfqClassificationSource { MANUAL_OVERRIDE, CANONICAL_RULES, EXISTING_VALID_MAPPING, CONTROLLED_FALLBACK }
    public enum RfqClassificationConfidence { LOW, MEDIUM, HIGH, INSUFFICIENT }
    /// <summary>
    /// Levels run from 1 to 5, from EXACT_FAMILY to PACKAGE_SUPPLIER; 0 has no name.
    /// </summary>
    public enum RfqVendorFallbackLevel
    {
        EXACT_FAMILY = 1,
        SUBFAMILY = 2,
        PARENT_CATEGORY = 3,
        SYSTEM_SPECIALIST = 4,
        PACKAGE_SUPPLIER = 5,
    }
}
