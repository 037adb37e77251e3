/*
 * Tests for CsvIndexFile's import, review and write paths, each run against throwaway CSV files in
 * a temporary folder. ReadWithReport parses a file into rows and a report holding counts,
 * warnings, skipped properties and suggested description fixes. Those fixes reach the rows only
 * when ApplyCorrections runs, and then only for suggestions still marked Apply. Any structural
 * fault rejects the whole file with a FormatException. The template and backup writers are checked
 * by reading their output back.
 */
namespace BacsetEasy.Tests;

public sealed class CsvIndexFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with all its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("csv-index-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Csv(string text)
    {
        // A GUID file name keeps several files written by one test from overwriting each other.
        var path = Path.Combine(folder, Guid.NewGuid() + ".csv");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Import_ReportsWarningsAndCounts_AndAppliesOnlyApprovedCorrections()
    {
        // The input mixes a comment line, a header repeated mid-file and two spellings of the
        // object type. The first data row has an empty Units cell, and the second has a
        // Description of the "Analog Variable n" form; these are the two cases the warnings must
        // name.
        var report = CsvIndexFile.ReadWithReport(Csv(
            "; comment line\n" +
            "Object_Type,Object_Instance,Object_Name,Description,Units\n" +
            "Analog_Value,12,CondTemp,CONDESNER  temp(1),\n" +
            "analog-value,1005,SetP,Analog Variable 5,degrees-celsius\n" +
            "Object_Type,Object_Instance,Object_Name,Description\n" +
            "binary-value,3,FanOn,Fan(2)\n"));

        Assert.False(report.IsFullBacsetExport);
        // The types come back in one hyphenated lower-case form, whatever spelling the file used.
        Assert.Equal(["analog-value", "analog-value", "binary-value"], report.Rows.Select(x => x.ObjectType));
        Assert.Equal(new VariableCounts(12, 5, 3), report.Counts);
        Assert.Contains(report.Warnings, x => x.Contains("blank Units") && x.Contains("CondTemp"));
        Assert.Contains(report.Warnings, x => x.Contains("generic placeholders"));
        // Only descriptions that need fixing get a suggestion, so the three rows give two
        // corrections, in row order. The first correction combines three changes: a spelling fix,
        // collapsing the double space, and adding a space before the parenthesis.
        Assert.Equal(["CONDENSER temp (1)", "Fan (2)"], report.Corrections.Select(x => x.Suggested));
        Assert.Equal("Spelling: CONDESNER → CONDENSER; Remove repeated spaces; Add space before parentheses",
            report.Corrections[0].Reason);

        // Nothing changes until the review applies the approved corrections.
        Assert.Equal("CONDESNER  temp(1)", report.Rows[0].Description);
        // With Apply cleared on the second suggestion, ApplyCorrections writes only the first one,
        // so the third row keeps its imported Description.
        report.Corrections[1].Apply = false;
        CsvIndexFile.ApplyCorrections(report.Corrections);
        Assert.Equal("CONDENSER temp (1)", report.Rows[0].Description);
        Assert.Equal("Fan(2)", report.Rows[2].Description);
    }

    [Fact]
    public void FullExport_KeepsOnlySafeDisplayProperties()
    {
        var report = CsvIndexFile.ReadWithReport(Csv(
            "Object_Type,Object_Instance,Object_Name,Description,Event_Enable,Priority,Units\n" +
            "analog-value,1,T1,Room temperature,TRUE,8,degrees-celsius\n"));

        // The Event_Enable and Priority columns mark the file as a full export. Those columns are
        // dropped and listed in header order, and the row keeps only the display properties, in
        // column order. Object_Type and Object_Instance are held apart from Properties.
        Assert.True(report.IsFullBacsetExport);
        Assert.Equal(["Event_Enable", "Priority"], report.SkippedProperties);
        Assert.Equal(["Object_Name", "Description", "Units"], report.Rows[0].Properties.Keys);
        Assert.Contains(report.Warnings, x => x.StartsWith("2 advanced alarm/command property types"));
    }

    /// <summary>
    /// Each case is a whole file plus a fragment of the error it must raise: a data row before any
    /// header, a row wider than its header, instance 208 and instance -1, an unsupported column,
    /// names that clash once trimmed and compared without case, a 33-character name, and a header
    /// with no rows.
    /// </summary>
    [Theory]
    [InlineData("analog-value,1,A\n", "before a template line")]
    [InlineData("Object_Type,Object_Instance,Object_Name\nanalog-value,1,A,B\n", "expected 3 columns but found 4")]
    [InlineData("Object_Type,Object_Instance,Object_Name\nanalog-value,208,A\n", "CAREL instance range")]
    [InlineData("Object_Type,Object_Instance,Object_Name\nanalog-value,-1,A\n", "invalid Object_Instance")]
    [InlineData("Object_Type,Object_Instance,Setpoint\nanalog-value,1,5\n", "'Setpoint' is not supported")]
    [InlineData("Object_Type,Object_Instance,Object_Name\nanalog-value,1,Fan\nbinary-value,1, FAN\n", "Duplicate Object_Name value(s): Fan")]
    [InlineData("Object_Type,Object_Instance,Object_Name\nanalog-value,1,ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456\n", "32-character limit")]
    [InlineData("; only a comment\nObject_Type,Object_Instance,Object_Name\n", "no BACnet object rows")]
    public void StructuralErrors_RejectTheWholeFile(string text, string message)
    {
        // Any of these faults throws rather than returning a partial report.
        var error = Assert.Throws<FormatException>(() => CsvIndexFile.ReadWithReport(Csv(text)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void TemplateAndBackup_ReadBackUnchanged()
    {
        var template = Path.Combine(folder, "template.csv");
        CsvIndexFile.WriteTemplate(template);
        var rows = CsvIndexFile.Read(template);
        Assert.Equal(["SupplyAirTemp", "UnitEnable"], rows.Select(x => x.ObjectName));
        Assert.Equal("On", rows[1].Properties["Active_Text"]);

        // The comma and double quotes force CSV quoting on Write. The appended row has no
        // properties at all.
        rows[0].Properties["Description"] = "Supply, \"main\" air";
        rows.Add(new IndexRow { ObjectType = "analog-value", ObjectInstance = 2 });
        var backup = Path.Combine(folder, "backup.csv");
        CsvIndexFile.Write(backup, rows);
        // Flat joins type, instance and every property in order into one string, so the comparison
        // also catches reordered, renamed or lost properties.
        static string Flat(IndexRow x) =>
            $"{x.ObjectType}:{x.ObjectInstance} " + string.Join("|", x.Properties.Select(p => p.Key + "=" + p.Value));
        Assert.Equal(rows.Select(Flat), CsvIndexFile.Read(backup).Select(Flat));
    }
}
