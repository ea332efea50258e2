namespace GarteRio.Core;

/// <summary>
/// One line's calculated amounts: net, tax and the total for the line.
/// </summary>
public readonly record struct LineResult(decimal Net, decimal Tax, decimal Total);
