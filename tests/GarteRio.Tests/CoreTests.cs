/*
 * Checks the Core calculators and rule tables with fixed inputs: invoice line and total
 * arithmetic, FIFO cost draws, debt ageing, cheque status moves, document conversion, amounts in
 * words, currency formatting and tax returns, all compared as exact decimals.
 */
using GarteRio.Core;

namespace GarteRio.Tests;

public class CoreTests
{
    [Fact]
    public void InvoiceLine_BacksTaxOutOfInclusivePrices_AddsItToExclusive_AndClampsDiscount()
    {
        // 52.5 × 2 = 105 gross, which at 5% splits into 100 net and 5 tax.
        Assert.Equal(new LineResult(100m, 5m, 105m), InvoiceCalculator.Line(52.5m, 2, 0, 5, pricesIncludeTax: true));
        // 50 × 2 = 100, less the whole-line discount of 10, gives 90 net; 5% on top adds 4.5.
        Assert.Equal(new LineResult(90m, 4.5m, 94.5m), InvoiceCalculator.Line(50m, 2, 10, 5, pricesIncludeTax: false));
        // A discount of 15 on a line worth 10 yields zeros, not a negative line.
        Assert.Equal(new LineResult(0m, 0m, 0m), InvoiceCalculator.Line(10m, 1, 15, 5, pricesIncludeTax: true));

        var totals = InvoiceCalculator.Totals(new[] { new LineResult(100m, 5m, 105m), new LineResult(90m, 4.5m, 94.5m) });
        Assert.Equal(new InvoiceTotals(190m, 9.5m, 199.5m), totals);
    }

    [Fact]
    public void Fifo_DrawsOldestLayersFirst_SkipsEmptyOnes_AndRefusesNonPositiveQuantity()
    {
        var empty = new CostLayer { RemainingQty = 0, UnitCost = 1 };
        var first = new CostLayer { RemainingQty = 3, UnitCost = 10 };
        var second = new CostLayer { RemainingQty = 5, UnitCost = 12 };

        var steps = FifoCalculator.Consume(new[] { empty, first, second }, 4);

        // The empty layer yields no step; 3 units come from the first layer and 1 from the second.
        Assert.Equal(new[] { (first.Id, 3m), (second.Id, 1m) }, steps.Select(s => (s.LayerId, s.QtyTaken)));
        Assert.Equal(42m, FifoCalculator.TotalCost(steps));
        // Asking for 20 yields only the 8 held, with no error; getting 3 + 5 also shows the
        // earlier call left both layers unchanged.
        Assert.Equal(8m, FifoCalculator.Consume(new[] { first, second }, 20).Sum(s => s.QtyTaken));
        Assert.Throws<ArgumentException>(() => FifoCalculator.Consume(new[] { first }, 0));
    }

    [Fact]
    public void Ageing_SettlesOldestChargesFirst_AndBucketsTheRestByInclusiveBounds()
    {
        var asOf = new DateTime(2026, 6, 30);
        var charges = new[]
        {
            new Charge(asOf.AddDays(-120), 100m),
            new Charge(asOf.AddDays(-91), 40m),
            new Charge(asOf.AddDays(-61), 30m),
            new Charge(asOf.AddDays(-31), 20m),
            new Charge(asOf.AddDays(-30), 10m),
            new Charge(asOf.AddDays(-5), -50m),
        };

        // The charges add up to 150; paying 120 settles the 100 and then 20 of the 40, oldest
        // first.
        var a = AgeingCalculator.Age(charges, 120m, asOf);

        // The 20 left of the 40 is 91 days old; the charges at 61, 31 and 30 days show that each
        // bucket holds both of its bounds.
        Assert.Equal(20m, a.Days90Plus);
        Assert.Equal(30m, a.Days61_90);
        Assert.Equal(20m, a.Days31_60);
        // The buckets sum to 80, so the 50 credit from day 5 sits in none of them.
        Assert.Equal(10m, a.Days0_30);
        // Overpaying leaves a total of 0, not a negative figure.
        Assert.Equal(0m, AgeingCalculator.Age(charges, 500m, asOf).Total);
    }

    [Fact]
    public void ChequeRules_AllowOnlyListedMoves_PostIntoClearedAndReverseOutOfIt()
    {
        // A bounced cheque may be deposited again; moving back from Cleared, or staying in the
        // same status, is not an allowed move.
        Assert.True(ChequeRules.CanTransition(ChequeStatus.Pending, ChequeStatus.Cleared));
        Assert.True(ChequeRules.CanTransition(ChequeStatus.Bounced, ChequeStatus.Deposited));
        Assert.False(ChequeRules.CanTransition(ChequeStatus.Cleared, ChequeStatus.Pending));
        Assert.False(ChequeRules.CanTransition(ChequeStatus.Pending, ChequeStatus.Pending));
        Assert.Empty(ChequeRules.AllowedNext(ChequeStatus.Cancelled));

        // Only a move into Cleared posts, and only a move out of Cleared reverses; bouncing a
        // cheque that was only deposited reverses nothing.
        Assert.True(ChequeRules.CausesLedgerPost(ChequeStatus.Deposited, ChequeStatus.Cleared));
        Assert.False(ChequeRules.CausesLedgerPost(ChequeStatus.Pending, ChequeStatus.Deposited));
        Assert.True(ChequeRules.CausesLedgerReversal(ChequeStatus.Cleared, ChequeStatus.Bounced));
        Assert.False(ChequeRules.CausesLedgerReversal(ChequeStatus.Deposited, ChequeStatus.Bounced));

        var today = new DateTime(2026, 6, 30);
        // Being past due makes a deposited cheque overdue, but not a cleared one.
        Assert.True(ChequeRules.IsOverdue(today.AddDays(-1), ChequeStatus.Deposited, today));
        Assert.False(ChequeRules.IsOverdue(today.AddDays(-1), ChequeStatus.Cleared, today));
        Assert.True(ChequeRules.IsDueWithin(today.AddDays(7), today, 7));
        Assert.False(ChequeRules.IsDueWithin(today.AddDays(8), today, 7));
    }

    [Fact]
    public void DocumentFlow_MovesForwardOnly_ConvertsOpenDocuments_AndOnlyDeliveryIssuesStock()
    {
        Assert.Equal(new[] { DocumentType.SalesOrder, DocumentType.DeliveryNote, DocumentType.SalesInvoice },
            DocumentFlow.AllowedNext(DocumentType.Quote));
        Assert.False(DocumentFlow.IsValidConversion(DocumentType.DeliveryNote, DocumentType.SalesOrder));
        Assert.Empty(DocumentFlow.AllowedNext(DocumentType.SalesInvoice));
        Assert.True(DocumentFlow.CanConvert(SalesDocStatus.Open));
        Assert.False(DocumentFlow.CanConvert(SalesDocStatus.Converted));
        Assert.True(DocumentFlow.TargetIssuesStock(DocumentType.DeliveryNote));
        Assert.False(DocumentFlow.TargetIssuesStock(DocumentType.SalesInvoice));
    }

    [Fact]
    public void MoneyWords_SpellsMajorAndMinorUnits()
    {
        Assert.Equal("UAE Dirhams Five Hundred and Fils Twenty only", MoneyWords.ToWords(500.20m, "AED"));
        Assert.Equal("Saudi Riyals One Million Two Hundred Fifty Thousand Fifteen only", MoneyWords.ToWords(1_250_015m, "SAR"));
        // OMR has three minor digits, so 0.5 reads as five hundred baisa.
        Assert.Equal("Omani Rials Zero and Baisa Five Hundred only", MoneyWords.ToWords(0.5m, "OMR"));
    }

    [Fact]
    public void CountryProfiles_FormatTheirCurrencyWithOwnSymbolAndDecimals()
    {
        Assert.Equal("BHD 1,234.500", CountryProfile.Get(CountryCode.BH).Currency.Format(1234.5m));
        Assert.Equal("Rs 1,234.50", CountryProfile.Get(CountryCode.PK).Currency.Format(1234.5m));
        // A negative amount keeps the symbol first, followed by the minus sign.
        Assert.Equal("₹ -5.00", CountryProfile.Get(CountryCode.IN).Currency.Format(-5m));
        Assert.Equal("1,234.50 SAR", new CurrencyConfig { Symbol = "SAR", SymbolBeforeAmount = false }.Format(1234.5m));
        Assert.Equal("GST", CountryProfile.Get(CountryCode.IN).TaxLabel);
    }

    [Fact]
    public void TaxReturns_NetReturnsAgainstTheirSide_AndTaxOnlyIncomeAboveTheThreshold()
    {
        // Each side nets its own returns: 500 less 50 is 450, 300 less 20 is 280, and 450 − 280 =
        // 170.
        var vat = TaxReturnCalculator.Build(10_000m, 500m, 0m, 1_000m, 50m, 6_000m, 300m, 400m, 20m);
        Assert.Equal(450m, vat.NetOutputTax);
        Assert.Equal(280m, vat.NetInputTax);
        Assert.Equal(170m, vat.NetPayable);

        // 600,000 less 150,000 and 50,000 leaves 400,000; only the 25,000 above the 375,000
        // threshold is taxed, and 9% of it is 2,250.
        var ct = CorporateTaxCalculator.Build(600_000m, 150_000m, 50_000m, 375_000m, 9m);
        Assert.Equal(400_000m, ct.TaxableIncome);
        Assert.Equal(2_250m, ct.TaxDue);
        // A loss gives zero tax, not a negative amount.
        Assert.Equal(0m, CorporateTaxCalculator.Build(100m, 200m, 0m, 375_000m, 9m).TaxDue);
    }
}
