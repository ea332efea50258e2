/*
 * Keeps a register of cheques and moves each cheque through its statuses, writing ledger entries
 * when a status change clears a cheque or undoes a clearing. ChangeStatus asks ChequeRules whether
 * a move is allowed and whether it posts or reverses. The LedgerPosted flag stops a cheque from
 * posting twice or reversing without an earlier post. PostClearing adds the entry to the customer
 * or supplier ledger by direction, and ChangeStatus saves that entry with the new status in one
 * SaveChanges call.
 */
using Microsoft.EntityFrameworkCore;
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class ChequeService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;

    public ChequeService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    public List<Cheque> List(ChequeDirection direction) =>
        _ctx.Cheques.Where(c => c.Direction == direction).OrderBy(c => c.DueDate).ToList();

    /// <summary>
    /// Lists cheques still open, meaning pending or deposited, with the earliest due first.
    /// </summary>
    public List<Cheque> DueRegister() =>
        _ctx.Cheques.Where(c => c.Status == ChequeStatus.Pending || c.Status == ChequeStatus.Deposited)
                    .OrderBy(c => c.DueDate).ToList();

    public Cheque Add(Cheque cheque)
    {
        cheque.DeviceId = _deviceId;
        // A new cheque always starts as Pending, whatever status the caller set.
        cheque.Status = ChequeStatus.Pending;
        _ctx.Cheques.Add(cheque);
        _ctx.SaveChanges();
        return cheque;
    }

    public void ChangeStatus(Cheque cheque, ChequeStatus newStatus)
    {
        var previous = cheque.Status;
        // Setting the current status again does nothing: there is no rule check, no touch and no
        // save.
        if (previous == newStatus) return;
        if (!ChequeRules.CanTransition(previous, newStatus))
            throw new InvalidOperationException($"Cannot change cheque from {previous} to {newStatus}");

        // A post runs only when the cheque is not yet posted, and a reversal only when it is. For
        // a cheque with no party, PostClearing adds nothing but the flag still flips.
        if (ChequeRules.CausesLedgerPost(previous, newStatus) && !cheque.LedgerPosted)
        {
            PostClearing(cheque, reverse: false);
            cheque.LedgerPosted = true;
        }
        else if (ChequeRules.CausesLedgerReversal(previous, newStatus) && cheque.LedgerPosted)
        {
            PostClearing(cheque, reverse: true);
            cheque.LedgerPosted = false;
        }

        cheque.Status = newStatus;
        cheque.Touch(_deviceId);
        _ctx.SaveChanges();
    }

    private void PostClearing(Cheque cheque, bool reverse)
    {
        // Without a party there is no ledger to write to, so no entry is added.
        if (!cheque.PartyId.HasValue) return;
        // A receivable cheque credits the customer, and its reversal debits the same amount back
        // with " (bounced)" on the reference. A payable cheque mirrors this on the supplier side:
        // for example, Amount 500 debits the supplier 500, and a reversal credits 500.
        if (cheque.Direction == ChequeDirection.Receivable)
        {
            _ctx.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = cheque.PartyId.Value,
                Type = LedgerEntryType.Payment,
                Credit = reverse ? 0 : cheque.Amount,
                Debit = reverse ? cheque.Amount : 0,
                Reference = "CHQ " + cheque.ChequeNumber + (reverse ? " (bounced)" : ""),
                DeviceId = _deviceId
            });
        }
        else
        {
            _ctx.SupplierLedger.Add(new SupplierLedgerEntry
            {
                SupplierId = cheque.PartyId.Value,
                Type = LedgerEntryType.Payment,
                Debit = reverse ? 0 : cheque.Amount,
                Credit = reverse ? cheque.Amount : 0,
                Reference = "CHQ " + cheque.ChequeNumber + (reverse ? " (bounced)" : ""),
                DeviceId = _deviceId
            });
        }
    }
}
