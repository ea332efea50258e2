namespace GarteRio.Core;

/// <summary>
/// Direction decides which ledger a cheque settles.
/// </summary>
public enum ChequeDirection { Receivable, Payable }   // received from customer vs issued to supplier
