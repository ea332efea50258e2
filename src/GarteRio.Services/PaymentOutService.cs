/*
 * Records money paid to a supplier. Pay rejects a zero or negative amount, then creates a numbered
 * PaymentOut and a matching supplier-ledger entry, and commits both with one SaveChanges.
 */
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class PaymentOutService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public PaymentOutService(GarteRioContext ctx, string deviceId = "local")
    {
        _ctx = ctx; _deviceId = deviceId;
    }

    /// <summary>
    /// The sequence is the count of saved payments plus one, so with 4 payments stored the next
    /// number is formatted from 5.
    /// </summary>
    private string NextNumber() => _numbering.Format(DocumentType.PaymentOut, _ctx.PaymentsOut.Count() + 1);

    public PaymentOut Pay(Supplier supplier, decimal amount, PaymentMethod method, string? note = null)
    {
        if (amount <= 0) throw new ArgumentException("Amount must be positive");
        var pay = new PaymentOut
        {
            Number = NextNumber(), SupplierId = supplier.Id, SupplierName = supplier.Name,
            Amount = amount, Method = method, Note = note, DeviceId = _deviceId,
        };
        _ctx.PaymentsOut.Add(pay);
        // A Debit of the same amount lowers the supplier's balance and points back to the payment
        // by its number.
        _ctx.SupplierLedger.Add(new SupplierLedgerEntry
        {
            SupplierId = supplier.Id, Type = LedgerEntryType.Payment, Debit = amount,
            Reference = pay.Number, DeviceId = _deviceId,
        });
        _ctx.SaveChanges();
        return pay;
    }
}
