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
