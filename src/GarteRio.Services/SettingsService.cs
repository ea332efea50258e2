using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

/// <summary>
/// Holds the single CompanySettings record and applies a country profile's
/// defaults (currency, decimals, tax).
/// </summary>
public class SettingsService
{
    private readonly GarteRioContext _ctx;

    public SettingsService(GarteRioContext ctx) => _ctx = ctx;

    /// <summary>Loads settings, creating the single record on first run.</summary>
    public CompanySettings Load()
    {
        var s = _ctx.CompanySettings.FirstOrDefault();
        if (s is null)
        {
            s = new CompanySettings();
            // The first record gets the currency, decimals and tax rate of its own default
            // country.
            ApplyCountry(s, s.Country);
            _ctx.CompanySettings.Add(s);
            _ctx.SaveChanges();
        }
        return s;
    }

    public void Save(CompanySettings s)
    {
        // The settings are stamped through Touch(null) and then saved.
        s.Touch(null);
        _ctx.SaveChanges();
    }

    /// <summary>Apply defaults from a country profile (currency, decimals, tax).</summary>
    public void ApplyCountry(CompanySettings s, CountryCode code)
    {
        var p = CountryProfile.Get(code);
        s.Country = code;
        // This overwrites currency, decimals and tax rate, so any custom values set earlier are
        // lost.
        s.CurrencyCode = p.Currency.CurrencyCode;
        s.CurrencyDecimals = p.Currency.Decimals;
        s.TaxRate = p.DefaultTaxRate;
    }
}
