namespace GarteRio.Core;

public enum CountryCode { AE, SA, BH, OM, QA, KW, PK, IN, BD }

public enum Language { En, Ar, Ur, Bn }

public enum LedgerEntryType { Invoice, Payment, OpeningBalance, CreditNote, Adjustment }

public enum DocumentStatus { Draft, Posted, Cancelled }

/// <summary>
/// Values are positional; inserting a member in the middle renumbers stored or synced integer
/// values.
/// </summary>
public enum DocumentType
{
    Quote,
    SalesOrder,
    DeliveryNote,
    SalesInvoice,
    SalesReturn,
    PurchaseOrder,
    PurchaseEntry,
    PurchaseReturn,
    PaymentIn,
    PaymentOut,
}

public enum LicenseKind { Perpetual, Subscription }

/// <summary>Document stages: valid for all doc types; outcomes beyond converted-to-invoice apply to quote/so/dn.</summary>
public enum SalesDocStatus
{
    Open,
    ConvertedToOrder,
    ConvertedToDelivery,
    ConvertedToInvoice,
    Expired,
    Cancelled,
}

public enum ChequeStatus { Pending, Deposited, Cleared, Bounced, Cancelled }
