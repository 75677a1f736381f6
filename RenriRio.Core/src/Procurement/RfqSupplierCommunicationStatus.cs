/*
 * States of RFQ communication with one supplier, from draft to completion.
 */
namespace RenriRio.Core.Procurement;

public enum RfqSupplierCommunicationStatus { Draft, Ready, Sent, SendFailed, WaitingForQuotation, QuotationReceived, UnderReview, Completed, Cancelled, DeliveryUnconfirmed, Failed, SendResultUnknown, SendUncertain }
