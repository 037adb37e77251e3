/*
 * Plain data types for the app. They cover a device's identity, one row per object with its
 * properties in a case-insensitive dictionary, a CSV import report, description corrections the
 * user can approve or reject, and records for card settings and variable counts.
 */
using System.ComponentModel;
using System.Linq;

namespace BacsetEasy;

public sealed class DeviceInfo
{
    public string Name { get; set; } = "CAREL controller";
    public string Address { get; set; } = "192.168.1.1";
    public uint DeviceInstance { get; set; } = 77000;
    public string Status { get; set; } = "Ready";
}

public sealed class IndexRow
{
    public bool Selected { get; set; } = true;
    public string ObjectType { get; set; } = "analog-value";
    public uint ObjectInstance { get; set; }
    public string ObjectName { get; set; } = "";
    /// <summary>
    /// Reads the "Description" entry from Properties, in any letter case because the dictionary
    /// ignores case, and returns "" when the entry is absent.
    /// </summary>
    public string Description => Properties.GetValueOrDefault("Description", "");
    /// <summary>
    /// Joins every property name except Object_Name in the dictionary's enumeration order; for keys
    /// Object_Name, Description and Units this gives "Description, Units".
    /// </summary>
    public string PropertySummary => string.Join(", ", Properties.Keys.Where(x => !x.Equals("Object_Name", StringComparison.OrdinalIgnoreCase)));
    public string CurrentName { get; set; } = "Not reviewed";
    public string CurrentDescription { get; set; } = "Not reviewed";
    public string Units { get; set; } = "";
    public string Result { get; set; } = "Pending";
    public string ReviewDetails { get; set; } = "Not reviewed";
    /// <summary>
    /// Lookups ignore letter case only while the dictionary keeps this comparer; assigning a
    /// dictionary built without it makes Description and the Object_Name filter case-sensitive.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
/// <summary>CSV import result with a consistent interpretation of imported points.</summary>
public sealed class CsvImportReport
{
    public required List<IndexRow> Rows { get; init; }
    public bool IsFullBacsetExport { get; init; }
    public IReadOnlyList<string> SkippedProperties { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<DescriptionCorrection> Corrections { get; init; } = [];
    /// <summary>
    /// Recomputed from Rows with a false argument on every access and never cached, so it follows
    /// any later edits to the list.
    /// </summary>
    public VariableCounts Counts => CsvIndexFile.InferVariableCounts(Rows, false);
}

/// <summary>Reviewable prefix/description normalization that is not sent until <see cref="Apply"/> is approved.</summary>
public sealed class DescriptionCorrection : INotifyPropertyChanged
{
    bool apply = true;
    public required IndexRow Row { get; init; }
    public required string Original { get; init; }
    public required string Suggested { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, so bound views are not notified
    /// for repeated assignments; it starts true, so a correction is approved unless the user clears
    /// it.
    /// </summary>
    public bool Apply { get => apply; set { if (apply != value) { apply = value; PropertyChanged?.Invoke(this, new(nameof(Apply))); } } }
    /// <summary>
    /// Two spaces separate the name from the type and instance, for example "Fan speed
    /// (analog-value:3)".
    /// </summary>
    public string ObjectLabel => $"{Row.ObjectName}  ({Row.ObjectType}:{Row.ObjectInstance})";
    public event PropertyChangedEventHandler? PropertyChanged;
}
public sealed record CardSettings(uint DeviceInstance, byte StationAddress, byte MaxMaster, byte MaxInfoFrames, int BaudRate, ushort MaxAnalogVariables, ushort MaxIntegerVariables, ushort MaxDigitalVariables);
public sealed record VariableCounts(ushort Analog, ushort Integer, ushort Digital)
{
    /// <summary>
    /// Adds in int, so large counts do not wrap a ushort: 40000 + 30000 + 0 gives 70000.
    /// </summary>
    public int Total => Analog + Integer + Digital;
}
