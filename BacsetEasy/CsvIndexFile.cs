/*
 * Reads and writes the CSV index files that describe BACnet value objects, checks them against
 * fixed CAREL instance ranges and property lists, and works out point counts from the rows.
 * ReadWithReport parses a file in which each header line governs the rows after it. It builds
 * IndexRow objects, rejects structural errors with FormatException, and returns warnings and
 * suggested Description fixes, which the review window lets a user accept before ApplyCorrections
 * writes them into the rows. Write emits one header per group of rows that share the same property
 * keys, giving the layout ReadWithReport expects, and WriteTemplate writes a small sample in that
 * layout.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BacsetEasy;

public static class CsvIndexFile
{
    /// <summary>
    /// ValidateProperty accepts these names or "#" followed by digits. Any other column name aborts
    /// the import.
    /// </summary>
    private static readonly HashSet<string> SupportedProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "Object_Name", "Description", "Present_Value", "Units", "Inactive_Text",
        "Active_Text", "Number_Of_States", "State_Text", "Relinquish_Default",
        "Notification_Class", "Time_Delay", "High_Limit", "Low_Limit", "Deadband",
        "Alarm_Value", "Notify_Type"
    };
    /// <summary>
    /// When a header block counts as a full export, only these columns are kept and every other
    /// column name is recorded as skipped.
    /// </summary>
    private static readonly HashSet<string> SafeFullExportProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "Object_Name", "Description", "Units", "Inactive_Text", "Active_Text"
    };
    /// <summary>
    /// If any of these appears among a header's property columns, that header's rows are read in
    /// full-export mode.
    /// </summary>
    private static readonly HashSet<string> FullExportMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Event_Enable", "Issue_Confirmed_Notifications", "Ack_Required", "Priority",
        "Limit_Enable", "COV_Increment", "ReadWriteCommandable", "Alarm_Custom",
        "Alarm_Property", "Alarm_OutOfRange", "Alarm_Normal", "Alarm_Fault",
        "Alarm_HighLimit", "Alarm_LowLimit", "Alarm_ChangeofState", "Alarm_OffNormal"
    };

    /// <summary>
    /// Each count is the highest instance in its range, not the number of rows. For example,
    /// analog-value 5 and 1003 plus multi-state-value 1010 give A:5, I:10, D:0. DefaultIfEmpty
    /// makes a missing range 0, and the values fit ushort because they are at most 207.
    /// </summary>
    public static VariableCounts InferVariableCounts(IEnumerable<IndexRow> source, bool selectedOnly = true)
    {
        // Rows without a name never count, and passing selectedOnly as false includes unselected
        // rows as well.
        var rows = source.Where(x => (!selectedOnly || x.Selected) && !string.IsNullOrWhiteSpace(x.ObjectName)).ToList();
        ushort analog = (ushort)rows
            .Where(x => x.ObjectType.Equals("analog-value", StringComparison.OrdinalIgnoreCase) && x.ObjectInstance is >= 1 and <= 207)
            .Select(x => x.ObjectInstance)
            .DefaultIfEmpty().Max();
        ushort integer = (ushort)rows
            .Where(x => (x.ObjectType.Equals("analog-value", StringComparison.OrdinalIgnoreCase) || x.ObjectType.Equals("multi-state-value", StringComparison.OrdinalIgnoreCase)) && x.ObjectInstance is >= 1001 and <= 1207)
            .Select(x => x.ObjectInstance - 1000)
            .DefaultIfEmpty().Max();
        ushort digital = (ushort)rows
            .Where(x => x.ObjectType.Equals("binary-value", StringComparison.OrdinalIgnoreCase) && x.ObjectInstance is >= 1 and <= 207)
            .Select(x => x.ObjectInstance)
            .DefaultIfEmpty().Max();
        return new VariableCounts(analog, integer, digital);
    }

    /// <summary>
    /// Names are compared trimmed and case-insensitively, so "Pump" and " pump " clash. Each group
    /// reports its first trimmed spelling, and the result is sorted.
    /// </summary>
    public static IReadOnlyList<string> FindDuplicateNames(IEnumerable<IndexRow> source) =>
        source.Where(x => !string.IsNullOrWhiteSpace(x.ObjectName)).GroupBy(x => x.ObjectName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).OrderBy(x => x).ToList();

    /// <summary>
    /// Same parsing and the same exceptions as ReadWithReport, but the warnings and corrections are
    /// dropped.
    /// </summary>
    public static List<IndexRow> Read(string path) => ReadWithReport(path).Rows;

    /// <summary>
    /// A file may hold several header lines, and each one sets the columns for the rows that follow
    /// it until the next header.
    /// </summary>
    public static CsvImportReport ReadWithReport(string path)
    {
        using var parser = new TextFieldParser(path) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");

        var rows = new List<IndexRow>();
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blankUnitObjects = new List<string>();
        string[]? header = null;
        bool treatUnknownAsFullBacsetColumns = false;
        bool isFullBacsetExport = false;
        // This counts records returned by the parser, so it can differ from the physical line when
        // a quoted field spans lines.
        int lineNumber = 0;

        while (!parser.EndOfData)
        {
            lineNumber++;
            string[] fields = parser.ReadFields() ?? [];
            // A row whose first cell is blank is skipped silently, as are comment rows starting
            // with ';', such as the first line Write emits.
            if (fields.Length == 0 || string.IsNullOrWhiteSpace(fields[0]) || fields[0].TrimStart().StartsWith(';')) continue;

            if (fields[0].Trim().Equals("Object_Type", StringComparison.OrdinalIgnoreCase))
            {
                if (fields.Length < 3 || !fields[1].Trim().Equals("Object_Instance", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Line {lineNumber}: template must begin Object_Type,Object_Instance and include at least one property.");
                header = fields.Select(x => x.Trim()).ToArray();
                // The mode is reset for every header, so a later plain header turns it off for its
                // own rows. isFullBacsetExport stays true once any header has set it.
                treatUnknownAsFullBacsetColumns = header.Skip(2).Any(FullExportMarkers.Contains);
                isFullBacsetExport |= treatUnknownAsFullBacsetColumns;
                continue;
            }

            if (header is null) throw new FormatException($"Line {lineNumber}: object row appears before a template line.");
            if (fields.Length != header.Length) throw new FormatException($"Line {lineNumber}: expected {header.Length} columns but found {fields.Length}.");

            // NumberStyles.None accepts digits only, so "-1", "+5" and " 5" (after trimming, inner
            // spaces) all fail.
            if (!uint.TryParse(fields[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out uint instance))
                throw new FormatException($"Line {lineNumber}: invalid Object_Instance.");

            string type = NormalizeType(fields[0]);
            ValidateInstance(type, instance, lineNumber);

            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < header.Length; i++)
            {
                string property = header[i];
                if (string.IsNullOrWhiteSpace(property)) continue;
                // Skipped columns bypass ValidateProperty, so unsupported names in a full export
                // do not throw.
                if (treatUnknownAsFullBacsetColumns && !SafeFullExportProperties.Contains(property))
                {
                    skipped.Add(property);
                    continue;
                }
                ValidateProperty(property, lineNumber);
                string value = fields[i];
                // A blank cell is left out of the dictionary, so that property stays unchanged.
                // The label only includes Object_Name if that column comes before Units, because
                // properties are filled in column order.
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (property.Equals("Units", StringComparison.OrdinalIgnoreCase))
                        blankUnitObjects.Add(ObjectLabel(type, instance, properties.GetValueOrDefault("Object_Name", "")));
                }
                else properties[property] = value;
            }

            properties.TryGetValue("Object_Name", out string? name);
            properties.TryGetValue("Units", out string? units);
            properties.TryGetValue("Description", out string? description);
            // The limits count UTF-16 characters of the untrimmed cell.
            if (name?.Length > 32)
                throw new FormatException($"Line {lineNumber}: Object_Name is longer than CAREL's 32-character limit.");
            if (description?.Length > 64)
                throw new FormatException($"Line {lineNumber}: Description is longer than CAREL's 64-character limit.");
            rows.Add(new IndexRow { ObjectType = type, ObjectInstance = instance, ObjectName = name ?? "", Units = units ?? "", Properties = properties });
        }

        // Duplicate names reject the whole file, and the message lists at most ten of them.
        if (rows.Count == 0) throw new FormatException("The file contains no BACnet object rows.");
        var duplicates = FindDuplicateNames(rows);
        if (duplicates.Count > 0)
            throw new FormatException("Duplicate Object_Name value(s): " + string.Join(", ", duplicates.Take(10)) +
                ". BACnet names must be unique.");
        var warnings = BuildWarnings(rows, blankUnitObjects, skipped);
        return new CsvImportReport
        {
            Rows = rows,
            IsFullBacsetExport = isFullBacsetExport,
            SkippedProperties = skipped.OrderBy(x => x).ToList(),
            Warnings = warnings,
            Corrections = FindDescriptionCorrections(rows)
        };
    }

    /// <summary>
    /// Only entries with Apply set are used. The suggested text overwrites the row's Description
    /// entry in Properties.
    /// </summary>
    public static void ApplyCorrections(IEnumerable<DescriptionCorrection> corrections)
    {
        foreach (var correction in corrections.Where(x => x.Apply))
            correction.Row.Properties["Description"] = correction.Suggested;
    }

    /// <summary>
    /// Each kind of warning is added at most once. The blank-unit list shows six labels and then an
    /// ellipsis.
    /// </summary>
    private static List<string> BuildWarnings(List<IndexRow> rows, List<string> blankUnitObjects, HashSet<string> skippedProperties)
    {
        var warnings = new List<string>();
        if (skippedProperties.Count > 0)
            warnings.Add($"{skippedProperties.Count} advanced alarm/command property types will be left unchanged. FieldLink imports index display metadata only.");
        if (blankUnitObjects.Count > 0)
            warnings.Add($"{blankUnitObjects.Count} point(s) have a blank Units cell; that unit will be left unchanged: {string.Join(", ", blankUnitObjects.Take(6))}{(blankUnitObjects.Count > 6 ? "…" : "")}");

        // Matches whole descriptions such as "Integer variable 3" in any case. Anything with extra
        // text before or after does not match.
        var generic = rows.Where(x => Regex.IsMatch(x.Description, @"^(Analog|Integer|Digital) Variable \d+$", RegexOptions.IgnoreCase)).ToList();
        if (generic.Count > 0) warnings.Add($"{generic.Count} description(s) are generic placeholders (for example, {generic[0].ObjectName}: {generic[0].Description}). Review them before programming.");

        // Descriptions are grouped trimmed and case-insensitively. At most four groups are listed,
        // each written as its names joined by "/" followed by the description.
        var duplicateDescriptions = rows.Where(x => !string.IsNullOrWhiteSpace(x.Description))
            .GroupBy(x => x.Description.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
        if (duplicateDescriptions.Count > 0)
            warnings.Add($"{duplicateDescriptions.Count} description(s) are used by more than one point. Confirm these are intentional: {string.Join("; ", duplicateDescriptions.Take(4).Select(g => string.Join("/", g.Select(x => x.ObjectName)) + ": " + g.Key))}");

        // Only the first matching row is reported.
        var suspect = rows.FirstOrDefault(x => x.Description.Contains("DEHUMIDIFICATION DISABLE TEMPERATURE", StringComparison.OrdinalIgnoreCase));
        if (suspect is not null)
            warnings.Add($"Review {suspect.ObjectName}: '{suspect.Description}'. 'Disable temperature' may be intentional, so FieldLink will not change it automatically.");
        return warnings;
    }

    /// <summary>
    /// Three fixes run in order, each on the output of the one before, and a reason is only
    /// recorded when its step changed the text. For example, "CONDESNER  FAN(1)" becomes "CONDENSER
    /// FAN(1)", then "CONDENSER FAN(1)", then "CONDENSER FAN (1)", with all three reasons.
    /// </summary>
    private static List<DescriptionCorrection> FindDescriptionCorrections(IEnumerable<IndexRow> rows)
    {
        var corrections = new List<DescriptionCorrection>();
        foreach (var row in rows.Where(x => !string.IsNullOrWhiteSpace(x.Description)))
        {
            string original = row.Description, suggested = original;
            var reasons = new List<string>();
            string corrected = Regex.Replace(suggested, @"\bCONDESNER\b", "CONDENSER", RegexOptions.IgnoreCase);
            if (!corrected.Equals(suggested, StringComparison.Ordinal)) { suggested = corrected; reasons.Add("Spelling: CONDESNER → CONDENSER"); }
            // Runs of two or more spaces or tabs, mixed or not, become one space. A single tab is
            // left as it is.
            corrected = Regex.Replace(suggested, @"[ \t]{2,}", " ");
            if (!corrected.Equals(suggested, StringComparison.Ordinal)) { suggested = corrected; reasons.Add("Remove repeated spaces"); }
            // A space is only inserted when a letter or digit comes right before "(", so text that
            // already has " (" is not touched.
            corrected = Regex.Replace(suggested, @"(?<=[A-Za-z0-9])\(", " (");
            if (!corrected.Equals(suggested, StringComparison.Ordinal)) { suggested = corrected; reasons.Add("Add space before parentheses"); }
            // Steps with no net change yield no correction, so the review grid lists only rows
            // that really differ.
            if (!suggested.Equals(original, StringComparison.Ordinal))
                corrections.Add(new DescriptionCorrection { Row = row, Original = original, Suggested = suggested, Reason = string.Join("; ", reasons) });
        }
        return corrections;
    }

    /// <summary>
    /// Without a name the label becomes type and instance, for example "analog-value:5".
    /// </summary>
    private static string ObjectLabel(string type, uint instance, string name) => string.IsNullOrWhiteSpace(name) ? $"{type}:{instance}" : name;

    /// <summary>
    /// Rows are grouped by their property keys in dictionary order, joined and compared
    /// case-insensitively. Each group gets its own header line, in the order the groups first
    /// appear, and the rows inside a group keep their source order.
    /// </summary>
    public static void Write(string path, IEnumerable<IndexRow> source)
    {
        var sb = new StringBuilder("; FieldLink Configurator backup\r\n");
        foreach (var group in source.GroupBy(x => string.Join("|", x.Properties.Keys), StringComparer.OrdinalIgnoreCase))
        {
            // A row with no properties gets a blank column, which the reader skips, so the header
            // still has the three columns it needs.
            var properties = group.First().Properties.Keys.DefaultIfEmpty("").ToList();
            sb.AppendLine(ToCsv(["Object_Type", "Object_Instance", .. properties]));
            foreach (var row in group)
                sb.AppendLine(ToCsv([row.ObjectType, row.ObjectInstance.ToString(CultureInfo.InvariantCulture), .. properties.Select(k => row.Properties.GetValueOrDefault(k, ""))]));
        }
        // The encoding writes a UTF-8 byte order mark. AppendLine ends lines with
        // Environment.NewLine, while the first line uses "\r\n".
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Two header blocks, one for analog values and one for binary values, each with one row. Both
    /// pass ReadWithReport's instance and property checks.
    /// </summary>
    public static void WriteTemplate(string path)
    {
        File.WriteAllText(path,
            "; BACset-compatible starter file\r\n" +
            "Object_Type,Object_Instance,Object_Name,Description,Units\r\n" +
            "analog-value,1,SupplyAirTemp,Supply Air Temperature,degrees-celsius\r\n" +
            "Object_Type,Object_Instance,Object_Name,Description,Inactive_Text,Active_Text\r\n" +
            "binary-value,1,UnitEnable,Unit enable command,Off,On\r\n", new UTF8Encoding(true));
    }

    /// <summary>
    /// For example, " Analog_Value " becomes "analog-value", which is the form ValidateInstance and
    /// InferVariableCounts compare against.
    /// </summary>
    private static string NormalizeType(string value) => value.Trim().Replace('_', '-').ToLowerInvariant();

    /// <summary>
    /// analog-value is allowed in both 1–207 and 1001–1207, the ranges InferVariableCounts reads as
    /// analog and integer points. Any type not listed here, such as analog-input, is rejected.
    /// </summary>
    private static void ValidateInstance(string type, uint instance, int line)
    {
        bool valid = type switch
        {
            "analog-value" => instance is >= 1 and <= 207 || instance is >= 1001 and <= 1207,
            "binary-value" => instance is >= 1 and <= 207,
            "multi-state-value" => instance is >= 1001 and <= 1207,
            "notification-class" => instance is >= 1 and <= 16,
            _ => false
        };
        if (!valid) throw new FormatException($"Line {line}: unsupported type or CAREL instance range: {type}:{instance}.");
    }

    /// <summary>
    /// Numbered columns such as "#85" are accepted. A bare "#" fails because the empty remainder
    /// does not parse.
    /// </summary>
    private static void ValidateProperty(string property, int line)
    {
        if (SupportedProperties.Contains(property) || (property.StartsWith('#') && uint.TryParse(property[1..], out _)))
            return;
        throw new FormatException($"Line {line}: property '{property}' is not supported yet.");
    }

    /// <summary>
    /// Values containing a comma, quote, CR or LF are wrapped in quotes with inner quotes doubled,
    /// so He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string ToCsv(IEnumerable<string> values) =>
        string.Join(',', values.Select(v => v.ContainsAny(',', '"', '\r', '\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v));
    private static bool ContainsAny(this string value, params char[] chars) => value.IndexOfAny(chars) >= 0;
}
