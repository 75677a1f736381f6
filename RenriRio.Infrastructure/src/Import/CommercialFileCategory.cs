/*
 * Enumerates commercial file categories: document kinds plus Duplicate, NeedsReview and
 * Unsupported outcomes.
 */
using System.Collections.Concurrent;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Import;

public enum CommercialFileCategory { PriceList, SupplierQuotation, FinancialOffer, ProductCatalogue, TechnicalCatalogue, EngineeringHandbook, SupplierDatabase, TechnicalDocument, ImageAttachment, Duplicate, NeedsReview, Unsupported }
