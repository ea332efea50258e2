/*
 * Holds every UI string in a static in-memory table, keyed first by language and then by a dotted
 * key, and tracks which language is active. Callers switch languages with SetLanguage, which
 * raises LanguageChanged so views can re-read text through T or Bilingual and layout direction
 * through IsRtl and FlowDirection. Lookups fall back from the current language to English and
 * finally to the key itself.
 */
using System;
using System.Collections.Generic;
using GarteRio.Core;

namespace GarteRio.Localization;

public static class Loc
{
    /// <summary>
    /// The English table is the fallback for every lookup, so a key added elsewhere should also be
    /// added here; a key missing from both the current language and English is shown to the user as
    /// the raw key.
    /// </summary>
    private static readonly Dictionary<Language, Dictionary<string, string>> _strings = new()
    {
        // English (LTR)
        [Language.En] = new Dictionary<string, string>
        {
            ["app.title"] = "Mizan",
            ["menu.home"] = "Home", ["menu.sales"] = "Sales", ["menu.purchase"] = "Purchase",
            ["menu.expenses"] = "Expenses", ["menu.inventory"] = "Inventory", ["menu.cheque"] = "Cheque",
            ["menu.reports"] = "Reports", ["menu.settings"] = "Settings",
            ["settings.company"] = "Company", ["settings.country"] = "Country", ["settings.tax"] = "Tax",
            ["settings.currency"] = "Currency", ["settings.printer"] = "Printer", ["settings.invoice"] = "Invoice",
            ["settings.language"] = "Language",
            ["doc.tax_invoice"] = "TAX INVOICE",
            ["common.save"] = "Save", ["common.cancel"] = "Cancel"
        },
        // Arabic (RTL)
        [Language.Ar] = new Dictionary<string, string>
        {
            ["app.title"] = "ميزان",
            ["menu.home"] = "الرئيسية", ["menu.sales"] = "المبيعات", ["menu.purchase"] = "المشتريات",
            ["menu.expenses"] = "المصروفات", ["menu.inventory"] = "المخزون", ["menu.cheque"] = "الشيكات",
            ["menu.reports"] = "التقارير", ["menu.settings"] = "الإعدادات",
            ["settings.company"] = "الشركة", ["settings.country"] = "الدولة", ["settings.tax"] = "الضريبة",
            ["settings.currency"] = "العملة", ["settings.printer"] = "الطابعة", ["settings.invoice"] = "الفاتورة",
            ["settings.language"] = "اللغة",
            ["doc.tax_invoice"] = "فاتورة ضريبية",
            ["common.save"] = "حفظ", ["common.cancel"] = "إلغاء"
        },
        // Urdu (RTL)
        [Language.Ur] = new Dictionary<string, string>
        {
            ["app.title"] = "میزان",
            ["menu.home"] = "ہوم", ["menu.sales"] = "فروخت", ["menu.purchase"] = "خریداری",
            ["menu.expenses"] = "اخراجات", ["menu.inventory"] = "انوینٹری", ["menu.cheque"] = "چیک",
            ["menu.reports"] = "رپورٹس", ["menu.settings"] = "ترتیبات",
            ["settings.company"] = "کمپنی", ["settings.country"] = "ملک", ["settings.tax"] = "ٹیکس",
            ["settings.currency"] = "کرنسی", ["settings.printer"] = "پرنٹر", ["settings.invoice"] = "انوائس",
            ["settings.language"] = "زبان",
            ["doc.tax_invoice"] = "ٹیکس انوائس",
            ["common.save"] = "محفوظ کریں", ["common.cancel"] = "منسوخ کریں"
        },
        // Bangla
        [Language.Bn] = new Dictionary<string, string>
        {
            ["app.title"] = "মিজান",
            ["menu.home"] = "হোম", ["menu.sales"] = "বিক্রয়", ["menu.purchase"] = "ক্রয়",
            ["menu.expenses"] = "খরচ", ["menu.inventory"] = "ইনভেন্টরি", ["menu.cheque"] = "চেক",
            ["menu.reports"] = "রিপোর্ট", ["menu.settings"] = "সেটিংস",
            ["settings.company"] = "কোম্পানি", ["settings.country"] = "দেশ", ["settings.tax"] = "কর",
            ["settings.currency"] = "মুদ্রা", ["settings.printer"] = "প্রিন্টার", ["settings.invoice"] = "চালান",
            ["settings.language"] = "ভাষা",
            ["doc.tax_invoice"] = "কর চালান",
            ["common.save"] = "সংরক্ষণ", ["common.cancel"] = "বাতিল"
        }
    };

    /// <summary>
    /// Starts as English and changes only through SetLanguage, so T resolves against English until
    /// a caller picks another language.
    /// </summary>
    public static Language Current { get; private set; } = Language.En;

    /// <summary>
    /// Carries no arguments; handlers read Current, which is already updated when the event fires.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Only Urdu and Arabic count as right-to-left; English and Bangla, like any other value, give
    /// false.
    /// </summary>
    public static bool IsRtl => Current is Language.Ur or Language.Ar;
    /// <summary>
    /// Exposed as a plain string rather than an enum value, derived from IsRtl.
    /// </summary>
    public static string FlowDirection => IsRtl ? "RightToLeft" : "LeftToRight";

    public static void SetLanguage(Language lang)
    {
        // Choosing the language already in use returns early, so handlers never run for a change
        // that did not happen.
        if (lang == Current) return;
        Current = lang;
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Never returns null: for example, with Urdu active, T("menu.sales") gives the Urdu entry,
    /// while an unknown key "x.y" falls through English and comes back as "x.y".
    /// </summary>
    public static string T(string key)
    {
        if (_strings.TryGetValue(Current, out var dict) && dict.TryGetValue(key, out var val))
            return val;
        // The indexer relies on the English table always being present, which the initializer
        // guarantees.
        return _strings[Language.En].TryGetValue(key, out var en) ? en : key;
    }

    /// <summary>Bi-lingual string: in English, shows English + Arabic for printed docs.</summary>
    public static string Bilingual(string key)
    {
        var local = T(key);
        // With English active, Bilingual("doc.tax_invoice") yields "TAX INVOICE / " followed by
        // the Arabic text; in any other language, or when Arabic lacks the key, only T's result is
        // returned.
        if (Current == Language.En && _strings[Language.Ar].TryGetValue(key, out var ar))
            return $"{local} / {ar}";
        return local;
    }
}
