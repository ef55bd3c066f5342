// Stand-in for the maker's EvraNix.Drawing package, which no registry serves: only the unit types
// the plug-in uses, each a value with explicit conversions from and to its number type.
namespace EvraNix.Drawing;

/// <summary>A current in amperes.</summary>
public readonly record struct Amps<T>(T Value)
{
    public static explicit operator T(Amps<T> amps) => amps.Value;
    public static explicit operator Amps<T>(T value) => new(value);
}

/// <summary>A voltage in volts.</summary>
public readonly record struct Volts<T>(T Value)
{
    public static explicit operator T(Volts<T> volts) => volts.Value;
    public static explicit operator Volts<T>(T value) => new(value);
}

/// <summary>A speed; the unit is the signal's.</summary>
public readonly record struct Speed<T>(T Value)
{
    public static explicit operator T(Speed<T> speed) => speed.Value;
    public static explicit operator Speed<T>(T value) => new(value);
}
