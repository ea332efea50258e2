namespace GarteRio.Core;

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

public enum LicenseKind { Lifetime, Yearly }

public enum ChequeStatus { Pending, Deposited, Cleared, Bounced, Cancelled }

/// <summary>
/// An unset TaxRegime field takes the first member, GccVat, not None, so appending members is
/// harmless but reordering them changes existing values.
/// </summary>
public enum TaxRegime
{
    GccVat,
    IndiaGst,
    PakistanSalesTax,
    BangladeshVat,
    None
}

/// <summary>
/// What a license key allows.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Values are explicit, so stored tiers keep their meaning; Both (3) numerically equals
    /// DesktopOnly | MobileOnly.
    /// </summary>
    Trial       = 0,
    DesktopOnly = 1,
    MobileOnly  = 2,
    Both        = 3
}

public enum PaymentMethod
{
    Cash,
    Card,
    BankTransfer,
    Cheque,
    Credit,
    Mobile,
    Other
}

public enum SalesDocStatus
{
    /// <summary>
    /// Open comes first so a new document defaults to it.
    /// </summary>
    Open,
    Converted,
    Cancelled
}

public enum StockMovementType
{
    PurchaseIn,
    SaleOut,
    AdjustIn,       // manual adjustment +
    AdjustOut,      // manual adjustment -
    ReturnIn,       // sales return
    ReturnOut,      // purchase return
    OpeningBalance,
    Transfer
}

public enum SyncDecision
{
    InsertNew,      // row not present locally
    ApplyUpdate,    // incoming row newer than local copy
    Skip            // incoming row older or equal — keep local
}
