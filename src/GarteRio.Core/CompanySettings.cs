namespace GarteRio.Core;

/// <summary>
/// Singleton configuration row — one per install. Drives document headers and
/// the tax defaults that get stamped onto new invoices/bills.
/// </summary>
public class CompanySettings : SyncEntity
{
    public string CompanyName { get; set; } = "My Company";
    /// <summary>TRN / VAT registration number printed on invoices.</summary>
    public string? TaxRegistrationNumber { get; set; }
    public string? AddressLine { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>Default VAT rate (5, 15, ...). 0 = out of scope / exempt.</summary>
    public decimal TaxRate { get; set; } = 5m;
    /// <summary>When true, product prices are tax-inclusive by default.</summary>
    public bool PricesIncludeTax { get; set; } = true;
    public string CurrencyCode { get; set; } = "AED";
    /// <summary>
    /// This is separate from the Decimals of the chosen CountryProfile, so changing Country does
    /// not update it here.
    /// </summary>
    public int CurrencyDecimals { get; set; } = 2;
    public string? PrinterName { get; set; }
    /// <summary>Bluetooth MAC address of the chosen thermal receipt printer, or null/empty if none chosen. See also <see cref="ReceiptPrinterName"/>.</summary>
    public string? ReceiptPrinterMac { get; set; }
    /// <summary>Display name of the chosen thermal receipt printer, kept for showing in the UI; the printer is identified by <see cref="ReceiptPrinterMac"/>.</summary>
    public string? ReceiptPrinterName { get; set; }
    /// <summary>
    /// Only 58 or 80 are expected, but nothing here enforces that.
    /// </summary>
    public int ReceiptPaperWidth { get; set; } = 80; // 58 or 80 mm
    public string? BankDetails { get; set; }
    public string? InvoiceFooter { get; set; } = "Thank you for your business";
    /// <summary>Which invoice layout documents are printed with.</summary>
    public int InvoiceTemplate { get; set; } = 1;
    /// <summary>Whether section headings (TO / SHIP TO / etc.) are printed bilingually.</summary>
    public bool PrintBilingualHeadings { get; set; } = true;
    /// <summary>The market this install is set up for.</summary>
    public CountryCode Country { get; set; }
    public Language Language { get; set; }
    /// <summary>
    /// The default is Fifo, the first enum value.
    /// </summary>
    public ValuationMethod Valuation { get; set; }

    // Sync configuration (all optional; when empty the app runs locally only)
    public bool SyncEnabled { get; set; }
    public string? SyncServerUrl { get; set; }
    public string? SyncTenantId { get; set; }
    /// <summary>Key sent to the sync server. Null/empty sends none.</summary>
    public string? SyncApiKey { get; set; }
    /// <summary>
    /// This property is a string for free-form storage; its format is not parsed in this class.
    /// </summary>
    public string? UnitsCsv { get; set; }
}
