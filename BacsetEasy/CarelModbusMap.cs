namespace BacsetEasy;

/// <summary>
/// One CAREL supervisory Modbus map: the highest A, I and D index it carries and the register
/// offset of the integer table (integer n sits at register n + IntegerOffset).
/// </summary>
public sealed record CarelModbusProfile(string Name, int MaxAnalog, int MaxInteger, int MaxDigital, int IntegerOffset)
{
    /// <summary>The profile box lists profiles by name.</summary>
    public override string ToString() => Name;
}

/// <summary>Converts CAREL A/I/D index numbers to the Modbus table and frame address they are served at.</summary>
public static class CarelModbusMap
{
    /// <summary>Standard first, extended second; the window selects the extended map by default.</summary>
    public static IReadOnlyList<CarelModbusProfile> Profiles { get; } =
    [
        new("Standard (207 A / 207 I / 207 D)", 207, 207, 207, 208),
        new("Extended (5000 A / 5000 I / 2048 D)", 5000, 5000, 2048, 5001)
    ];

    /// <summary>
    /// Analog index n is holding register n, integer n is holding register n + IntegerOffset and
    /// digital n is coil n. Throws for an index outside 1 to the profile's limit for the type.
    /// </summary>
    public static (string Type, ushort Address) Resolve(CarelModbusProfile profile, string carelType, int index)
    {
        var (type, limit, offset) = carelType switch
        {
            "Analog" => ("Holding Registers", profile.MaxAnalog, 0),
            "Integer" => ("Holding Registers", profile.MaxInteger, profile.IntegerOffset),
            "Digital" => ("Coils", profile.MaxDigital, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(carelType), $"Unknown CAREL type {carelType}.")
        };
        if (index < 1 || index > limit)
            throw new ArgumentOutOfRangeException(nameof(index), $"CAREL {carelType} index must be 1–{limit:N0} in {profile.Name}.");
        return (type, (ushort)(index + offset));
    }

    /// <summary>The CAREL point name: the type's initial and the index, e.g. A12, I5, D3.</summary>
    public static string Label(string carelType, int index) => $"{carelType[0]}{index}";
}
