/*
 * Enumerations for bit ordering, register signedness and signal direction.
 */
namespace EvraNix.Evnotro.Eip.Signals;

public enum BitOrder
{
    LsbFirst = 0,
    MsbFirst = 1,
}

public enum RegKind
{
    Unsigned = 0,
    Signed = 1,
}

public enum SignalDirection
{
    Input = 0,
    Output = 1,
}
