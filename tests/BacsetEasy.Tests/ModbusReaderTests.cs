/*
 * Tests that run ModbusReader and CarelModbusMap against a CarelController simulator on a loopback
 * TCP port. One further test reads over RTU through a pseudo-terminal pair. Tcp builds read
 * options for the simulator's endpoint, and each test varies the table, start address, count or
 * unit. Writes are checked both by the value the call returns and by a separate read.
 */
using System.IO.Ports;
using System.Net;
using CarelModbusDevice;

namespace BacsetEasy.Tests;

[CollectionDefinition(nameof(ModbusAlone), DisableParallelization = true)]
public sealed class ModbusAlone;

/// <summary>The Modbus tab's jobs through ModbusReader and CarelModbusMap, against the CAREL stand-in
/// (standard map unless named: A n at register n, I n at n + 208, D n at coil n; registers hold their
/// address, odd coils are ON). Discovery's probe timeout is short, so these run apart from the other tests.</summary>
[Collection(nameof(ModbusAlone))]
public sealed class ModbusReaderTests : IDisposable
{
    /// <summary>
    /// The simulator is unit 1 with the standard map, and a fresh one starts for every test.
    /// </summary>
    private readonly CarelController device = new(1, extended: false);
    private readonly IPEndPoint endPoint;

    /// <summary>
    /// Port 0 lets the operating system choose a free port; StartTcp returns the bound endpoint,
    /// which Tcp then uses.
    /// </summary>
    public ModbusReaderTests() => endPoint = device.StartTcp(new IPEndPoint(IPAddress.Loopback, 0));

    public void Dispose() => device.Dispose();

    /// <summary>
    /// The leading true selects TCP; the serial fields are given empty or default values.
    /// </summary>
    private ModbusReadOptions Tcp(string dataType, ushort start = 1, ushort count = 1, byte unit = 1) =>
        new(true, endPoint.Address.ToString(), endPoint.Port, "", 0, Parity.None, StopBits.One, unit, dataType, start, count);

    /// <summary>
    /// Probe address 1 is a readable register and gets a normal reply. Probe address 0 draws a
    /// Modbus exception with code 2 (illegal data address), which discovery still lists, with the
    /// code in the description.
    /// </summary>
    [Theory]
    [InlineData(1, "Unit 1 — replied")]
    [InlineData(0, "Unit 1 — replied (2)")]
    public async Task Discover_lists_the_answering_unit_and_counts_an_exception_reply_as_an_answer(ushort probeAddress, string description)
    {
        // Units 1 to 3 are scanned and progress is reported once per unit, whether or not that
        // unit answers.
        var progress = new List<int>();
        var found = await ModbusReader.DiscoverAsync(Tcp("Holding Registers", probeAddress), 1, 3,
            new SyncProgress<(int scanned, int total)>(p => progress.Add(p.scanned)));

        Assert.Equal([new ModbusDevice(1, description)], found);
        Assert.Equal([1, 2, 3], progress);
    }

    [Theory]
    [InlineData("Holding Registers", 5, "5,6,7")]
    [InlineData("Coils", 1, "1,0,1")]
    public async Task Read_returns_one_row_per_address(string dataType, ushort start, string expected)
    {
        // Registers hold their own address, so a read starting at 5 gives 5,6,7. Odd coils are ON,
        // so coils 1 to 3 read 1,0,1.
        var values = await ModbusReader.ReadAsync(Tcp(dataType, start, 3));

        Assert.Equal(expected, string.Join(",", values.Select(v => v.Decimal)));
        Assert.Equal([start, (ushort)(start + 1), (ushort)(start + 2)], values.Select(v => v.Address));
    }

    [Theory]
    [InlineData("Analog", 207, "Holding Registers", 207)]
    [InlineData("Integer", 3, "Holding Registers", 211)]
    [InlineData("Digital", 7, "Coils", 7)]
    public async Task Carel_index_reads_the_mapped_table_and_address(string carelType, int index, string type, int address)
    {
        // Profile 0 is the standard map. Analog 207 stays at register 207, Integer 3 moves to 3 +
        // 208 = 211, and Digital 7 is coil 7.
        var map = CarelModbusMap.Resolve(CarelModbusMap.Profiles[0], carelType, index);
        var value = Assert.Single(await ModbusReader.ReadAsync(Tcp(map.Type, map.Address)));

        Assert.Equal((type, (ushort)address), map);
        Assert.Equal(type == "Coils" ? "1" : address.ToString(), value.Decimal);
        // Label is the type's first letter followed by the index, for example A207.
        Assert.Equal($"{carelType[0]}{index}", CarelModbusMap.Label(carelType, index));
    }

    [Theory]
    [InlineData(null, "Holding Registers", 10, 1234)]
    [InlineData(null, "Coils", 2, 1)]
    [InlineData("Digital", "Coils", 3, 0)]
    public async Task Write_changes_the_point_and_reads_it_back(string? carelType, string dataType, int index, ushort value)
    {
        // Raw writes use the index as the address. The Digital case resolves to coil 3, which
        // starts ON because it is odd, and writes 0 to it.
        var address = carelType is null ? (ushort)index : CarelModbusMap.Resolve(CarelModbusMap.Profiles[0], carelType, index).Address;

        var verified = await ModbusReader.WriteAndVerifyAsync(Tcp(dataType, address), address, value);

        Assert.Equal(value.ToString(), verified.Decimal);
        Assert.Equal(value.ToString(), (await ModbusReader.ReadAsync(Tcp(dataType, address))).Single().Decimal);
    }

    [Fact]
    public async Task Address_scan_splits_around_addresses_answered_with_an_exception()
    {
        // 208 sits between the analog and integer tables; 416 is past the integers.
        var values = await ModbusReader.ScanAddressesAsync(Tcp("Holding Registers"), 205, 417);

        // Range(209, 207) gives 209 through 415, so neither 208 nor any address from 416 up
        // appears in the result.
        Assert.Equal([205, 206, 207, .. Enumerable.Range(209, 207)], values.Select(v => (int)v.Address));
    }

    [Fact]
    public async Task Discovery_refuses_unit_zero_before_any_traffic()
    {
        // Unit 0 is the Modbus broadcast address, which discovery rejects with an exception.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ModbusReader.DiscoverAsync(Tcp("Coils"), 0, 5, null));
    }

    [Fact]
    public async Task Write_to_a_read_only_type_is_refused_and_leaves_the_device_unchanged()
    {
        // Input registers are read-only in Modbus, so the write throws. Holding register 10 still
        // reads 10, its own address.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ModbusReader.WriteAndVerifyAsync(Tcp("Input Registers", 10), 10, 99));

        Assert.Equal("10", (await ModbusReader.ReadAsync(Tcp("Holding Registers", 10))).Single().Decimal);
    }

    [Fact]
    public void Carel_index_past_the_profile_limit_for_its_type_is_refused()
    {
        // Profile 1 is the extended map. Analog 2049 maps straight to register 2049, Digital 2049
        // is past that profile's digital limit, and Integer 0 is below the first index.
        var extended = CarelModbusMap.Profiles[1];

        Assert.Equal(("Holding Registers", (ushort)2049), CarelModbusMap.Resolve(extended, "Analog", 2049));
        Assert.Throws<ArgumentOutOfRangeException>(() => CarelModbusMap.Resolve(extended, "Digital", 2049));
        Assert.Throws<ArgumentOutOfRangeException>(() => CarelModbusMap.Resolve(extended, "Integer", 0));
    }

    [Fact]
    public Task Rtu_read_over_a_pseudo_terminal_pair() => SerialLine.RunAsync(async (computer, line) =>
    {
        // Unit 7 uses the extended map, where registers 5002 and 5003 read back their own
        // addresses.
        using var rtuDevice = new CarelController(7, extended: true);
        rtuDevice.StartRtu(line, 19200);

        // The leading false selects the serial RTU path: host and port are left blank, and the
        // computer's end of the pair is used at 19200 baud.
        var values = await ModbusReader.ReadAsync(new ModbusReadOptions(false, "", 0, computer, 19200,
            Parity.None, StopBits.One, 7, "Holding Registers", 5002, 2));

        Assert.Equal(["5002", "5003"], values.Select(v => v.Decimal));
    });

    /// <summary>Reports on the caller's thread, so every report has landed when the scan returns.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
