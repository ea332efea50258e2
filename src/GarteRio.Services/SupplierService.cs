/*
 * Lists, adds and updates suppliers and works out a supplier's balance from its ledger entries.
 * Add saves the supplier first, then posts an opening-balance ledger entry in a second save when
 * the opening balance is not zero.
 */
using GarteRio.Core;
using GarteRio.Data;

namespace GarteRio.Services;

public class SupplierService
{
    private readonly GarteRioContext _ctx;
    private readonly string _deviceId;
    public SupplierService(GarteRioContext ctx, string deviceId = "local") { _ctx = ctx; _deviceId = deviceId; }

    /// <summary>
    /// When activeOnly is false every supplier is returned, sorted by name.
    /// </summary>
    public List<Supplier> All(bool activeOnly = false)
        => _ctx.Suppliers.Where(s => !activeOnly || s.IsActive).OrderBy(s => s.Name).ToList();

    public Supplier Add(Supplier s)
    {
        s.DeviceId = _deviceId;
        _ctx.Suppliers.Add(s);
        _ctx.SaveChanges();
        // An opening balance of 500 becomes credit 500 and debit 0, and one of -200 becomes debit
        // 200 and credit 0.
        if (s.OpeningBalance != 0)
        {
            // supplier opening balance is a payable: +ve owed => credit in debit-positive convention
            _ctx.SupplierLedger.Add(new SupplierLedgerEntry { SupplierId = s.Id, Type = LedgerEntryType.OpeningBalance,
                Credit = s.OpeningBalance > 0 ? s.OpeningBalance : 0, Debit = s.OpeningBalance < 0 ? -s.OpeningBalance : 0,
                Reference = "Opening", DeviceId = _deviceId });
            _ctx.SaveChanges();
        }
        return s;
    }

    /// <summary>
    /// Only works for a supplier this context already tracks, since it just marks the change and
    /// saves.
    /// </summary>
    public void Update(Supplier s) { s.Touch(_deviceId); _ctx.SaveChanges(); }

    public decimal Balance(Guid supplierId)
        => SupplierLedgerCalculator.Balance(_ctx.SupplierLedger.Where(e => e.SupplierId == supplierId).ToList());
}
