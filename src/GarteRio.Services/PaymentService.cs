/*
 * Records payments received from customers. Receive adds a Payment and a matching ledger credit,
 * then saves both in one SaveChanges call. The payment number comes from NumberingService, using
 * the count of payments plus one.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class PaymentService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;
    private readonly NumberingService _numbering = new();

    public PaymentService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    /// <summary>
    /// For example, 12 payments in the table give NumberingService the value 13.
    /// </summary>
    private string NextNumber() => _numbering.Format(DocumentType.PaymentIn, _ctx.Payments.Count() + 1);

    /// <summary>
    /// Record a payment received from a customer. Optionally allocated to a specific invoice.
    /// </summary>
    public Payment Receive(Customer customer, decimal amount, PaymentMethod method, Guid? invoiceId = null, string? note = null)
    {
        // Zero and negative amounts are rejected before anything is added.
        if (amount <= 0) throw new ArgumentException("Amount must be positive");

        var payment = new Payment
        {
            Number = NextNumber(),
            CustomerId = customer.Id,
            CustomerName = customer.Name,
            Amount = amount,
            Method = method,
            AllocatedInvoiceId = invoiceId,
            Note = note,
            DeviceId = _deviceId,
        };
        _ctx.Payments.Add(payment);

        // The credit lowers the customer's debit-minus-credit balance by the amount, and the
        // payment number as reference ties the entry to the payment. The allocated invoice is not
        // changed here.
        _ctx.CustomerLedger.Add(new CustomerLedgerEntry
        {
            CustomerId = customer.Id,
            Type = LedgerEntryType.Payment,
            Credit = amount,
            Reference = payment.Number,
            DeviceId = _deviceId,
        });

        _ctx.SaveChanges();
        return payment;
    }
}
