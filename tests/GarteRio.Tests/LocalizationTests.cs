/*
 * Exercises the process-wide Loc: lookup that falls back to the key, bilingual print titles, the
 * change event, and right-to-left layout for Arabic and Urdu but not Bengali.
 */
using GarteRio.Core;
using GarteRio.Localization;

namespace GarteRio.Tests;

[Collection("Process-wide state")]
public class LocalizationTests
{
    [Fact]
    public void Loc_TranslatesFallsBackToEnglishThenKey_PairsPrintedTitles_AndMirrorsArabicAndUrdu()
    {
        // Counts LanguageChanged raises; the finally block unsubscribes and restores English so
        // the shared state does not reach other tests.
        var changes = 0;
        Action count = () => changes++;
        Loc.LanguageChanged += count;
        try
        {
            Loc.SetLanguage(Language.En);
            Assert.Equal("TAX INVOICE / فاتورة ضريبية", Loc.Bilingual("doc.tax_invoice"));
            Assert.False(Loc.IsRtl);

            Loc.SetLanguage(Language.Ur);
            // Setting the same language again raises no event.
            Loc.SetLanguage(Language.Ur);
            Assert.Equal(1, changes);
            Assert.Equal("ترتیبات", Loc.T("menu.settings"));
            // In Urdu the printed title is the Urdu text alone, with no pairing.
            Assert.Equal("ٹیکس انوائس", Loc.Bilingual("doc.tax_invoice"));
            Assert.Equal("menu.unknown", Loc.T("menu.unknown"));
            Assert.Equal("RightToLeft", Loc.FlowDirection);

            Loc.SetLanguage(Language.Ar);
            Assert.True(Loc.IsRtl);
            Loc.SetLanguage(Language.Bn);
            Assert.False(Loc.IsRtl);
        }
        finally
        {
            Loc.LanguageChanged -= count;
            Loc.SetLanguage(Language.En);
        }
    }
}
