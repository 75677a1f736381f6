/*
 * Lifecycle states an archived RFQ can take, from draft to superseded.
 */
namespace RenriRio.Core.Procurement;
public enum RfqArchiveStatus { Draft, Attached, Sent, Revised, Superseded }
