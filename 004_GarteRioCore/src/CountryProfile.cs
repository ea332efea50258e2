namespace GarteRio.Core;

/// <summary>
/// A market the app can be set up for — drives the defaults held in <see cref="CountryProfile"/>.
/// </summary>
public enum CountryCode
{
    /// <summary>
    /// AE must stay first because default(CountryCode) is the first member, and
    /// CompanySettings.Country relies on that default.
    /// </summary>
    AE, // United Arab Emirates (default)
    BD, // Bangladesh
    IN, // India
    PK, // Pakistan
    BH, // Bahrain
    /// <summary>Qatar.</summary>
    QA,
    /// <summary>Saudi Arabia.</summary>
    SA,
    /// <summary>Kuwait.</summary>
    KW,
    /// <summary>Oman.</summary>
    OM,
}

/// <summary>
/// The tax regime a country's rules run under — kept separate from <see cref="CountryCode"/> since several
/// countries share one regime.
/// </summary>
public enum TaxRegime
{
    /// <summary>GCC VAT — one rate, inclusive-or-exclusive pricing, TRN/VAT-number based.</summary>
    GccVat,
    PakistanSalesTax,
    IndiaGst,
    BangladeshVat,
}

/// <summary>
/// Display/runtime language. <see cref="En"/> is the default.
/// </summary>
public enum Language
{
    /// <summary>
    /// En must stay first because default(Language) is the first member.
    /// </summary>
    En,
    Ar,
    Ur,
    Bn,
}

/// <summary>Inventory valuation method. FIFO is the default.</summary>
public enum ValuationMethod
{
    /// <summary>
    /// Fifo must stay first because default(ValuationMethod) is the first member.
    /// </summary>
    Fifo,
    WeightedAverage,
}
