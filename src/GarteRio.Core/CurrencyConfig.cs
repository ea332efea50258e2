using System.Globalization;

namespace GarteRio.Core;

/// <summary>
/// Display formatting for a currency: which symbol, how many decimals, and
/// whether the symbol sits before or after the amount.
///
/// This is a <b>formatting</b> convention, not a live FX conversion: every
/// amount is denominated in whatever <see cref="CurrencyCode"/> is configured.
/// </summary>
public sealed class CurrencyConfig
{
    /// <summary>ISO 4217 currency code — the stable, unambiguous counterpart to
    /// <see cref="Symbol"/> (which is purely presentational).</summary>
    public string CurrencyCode { get; init; } = "AED";
    /// <summary>
    /// The default mirrors CurrencyCode, so an unconfigured instance prints "AED".
    /// </summary>
    public string Symbol { get; init; } = "AED";
    /// <summary>
    /// This feeds the "N" format, so it must be zero or more. Example: 3 formats 1234.5 as
    /// "1,234.500".
    /// </summary>
    public int Decimals { get; init; } = 2;
    /// <summary>True for e.g. "SAR 1,234.50" (symbol first); false for e.g.
    /// "1,234.50 SAR" (symbol last).</summary>
    public bool SymbolBeforeAmount { get; init; } = true;

    /// <summary>Formats <paramref name="amount"/> using this currency's symbol,
    /// decimal places and symbol-placement preference — invariant culture, so
    /// the thousands separator is always a comma and the decimal separator a
    /// period.</summary>
    public string Format(decimal amount)
    {
        // The value is rounded to Decimals for display only and the stored amount is unchanged. A
        // negative amount keeps its minus sign after the symbol, as in "AED -5.00".
        var number = amount.ToString("N" + Decimals, CultureInfo.InvariantCulture);
        return SymbolBeforeAmount
            ? $"{Symbol} {number}"
            : $"{number} {Symbol}";
    }
}

/// <summary>
/// A market's setup: display name, currency, tax regime, default tax rate,
/// tax labels and the languages commonly used there.
/// </summary>
public sealed class CountryProfile
{
    public CountryCode Code { get; init; }
    public string DisplayName { get; init; } = "";
    public CurrencyConfig Currency { get; init; } = new();
    public TaxRegime TaxRegime { get; init; }
    public decimal DefaultTaxRate { get; init; }
    public string TaxLabel { get; init; } = "VAT";
    public string TaxIdLabel { get; init; } = "TRN";
    /// <summary>
    /// The first language is English in every profile listed below.
    /// </summary>
    public Language[] CommonLanguages { get; init; } = [Language.En];

    /// <summary>
    /// Each profile here carries its own currency decimals, so amounts show 3 places for BHD, OMR
    /// and KWD and 2 for the rest. Qatar and Kuwait have a default rate of 0 while still being
    /// labelled VAT under the GCC regime. Symbols can differ from codes: PKR shows "Rs", INR "₹"
    /// and BDT "Tk".
    /// </summary>
    public static readonly IReadOnlyList<CountryProfile> All =
    [
        new CountryProfile { Code = CountryCode.AE, DisplayName = "United Arab Emirates",
            Currency = new CurrencyConfig { CurrencyCode = "AED", Symbol = "AED", Decimals = 2 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 5, TaxLabel = "VAT", TaxIdLabel = "TRN",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.SA, DisplayName = "Saudi Arabia",
            Currency = new CurrencyConfig { CurrencyCode = "SAR", Symbol = "SAR", Decimals = 2 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 15, TaxLabel = "VAT", TaxIdLabel = "VAT No",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.BH, DisplayName = "Bahrain",
            Currency = new CurrencyConfig { CurrencyCode = "BHD", Symbol = "BHD", Decimals = 3 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 10, TaxLabel = "VAT", TaxIdLabel = "VAT No",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.OM, DisplayName = "Oman",
            Currency = new CurrencyConfig { CurrencyCode = "OMR", Symbol = "OMR", Decimals = 3 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 5, TaxLabel = "VAT", TaxIdLabel = "VAT No",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.QA, DisplayName = "Qatar",
            Currency = new CurrencyConfig { CurrencyCode = "QAR", Symbol = "QAR", Decimals = 2 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 0, TaxLabel = "VAT", TaxIdLabel = "TIN",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.KW, DisplayName = "Kuwait",
            Currency = new CurrencyConfig { CurrencyCode = "KWD", Symbol = "KWD", Decimals = 3 },
            TaxRegime = TaxRegime.GccVat, DefaultTaxRate = 0, TaxLabel = "VAT", TaxIdLabel = "TIN",
            CommonLanguages = [Language.En, Language.Ar] },
        new CountryProfile { Code = CountryCode.PK, DisplayName = "Pakistan",
            Currency = new CurrencyConfig { CurrencyCode = "PKR", Symbol = "Rs", Decimals = 2 },
            TaxRegime = TaxRegime.PakistanSalesTax, DefaultTaxRate = 18, TaxLabel = "Sales Tax", TaxIdLabel = "NTN",
            CommonLanguages = [Language.En, Language.Ur] },
        new CountryProfile { Code = CountryCode.IN, DisplayName = "India",
            Currency = new CurrencyConfig { CurrencyCode = "INR", Symbol = "₹", Decimals = 2 },
            TaxRegime = TaxRegime.IndiaGst, DefaultTaxRate = 18, TaxLabel = "GST", TaxIdLabel = "GSTIN",
            CommonLanguages = [Language.En] },
        new CountryProfile { Code = CountryCode.BD, DisplayName = "Bangladesh",
            Currency = new CurrencyConfig { CurrencyCode = "BDT", Symbol = "Tk", Decimals = 2 },
            TaxRegime = TaxRegime.BangladeshVat, DefaultTaxRate = 15, TaxLabel = "VAT", TaxIdLabel = "BIN",
            CommonLanguages = [Language.En, Language.Bn] },
    ];

    /// <summary>
    /// Throws InvalidOperationException if a code has no profile in All. Every current CountryCode
    /// value has one.
    /// </summary>
    public static CountryProfile Get(CountryCode code) => All.First(c => c.Code == code);
}
