// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using System;

namespace Mafi;

public static class Log {
    public static void Info(string message) {
        Write("INFO", message);
    }

    public static void Warning(string message) {
        Write("WARNING", message);
    }

    public static void Error(string message) {
        Write("ERROR", message);
    }

    private static void Write(string level, string message) {
        Console.WriteLine($"[{level}] {message}");
    }
}

/// <summary>A whole number of product units.</summary>
public readonly struct Quantity {
    public readonly int Value;

    public Quantity(int value) {
        Value = value;
    }

    public PartialQuantity AsPartial => new PartialQuantity(Value);

    public static Quantity operator *(Quantity quantity, int factor) {
        return new Quantity(quantity.Value * factor);
    }

    public static Quantity operator /(Quantity quantity, int divisor) {
        return new Quantity(quantity.Value / divisor);
    }

    public override string ToString() {
        return Value.ToString();
    }
}

/// <summary>A fractional number of product units.</summary>
public readonly struct PartialQuantity {
    public readonly double Value;

    public PartialQuantity(double value) {
        Value = value;
    }

    public static PartialQuantity operator /(PartialQuantity quantity, int divisor) {
        return new PartialQuantity(quantity.Value / divisor);
    }

    public override string ToString() {
        return Value.ToString();
    }
}

public readonly struct VersionSlim {
}
