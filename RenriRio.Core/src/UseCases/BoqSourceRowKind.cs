/*
 * Kinds of BOQ source rows: headers, items, totals, notes and others.
 */
namespace RenriRio.Core.UseCases;

public enum BoqSourceRowKind { EmptyRow, SectionHeader, SystemHeader, SubsystemHeader, ItemDescription, SizeVariant, InformationalRow, Subtotal, Total, Note, CommercialClause, GrandTotal, HeadingText, Unknown }
