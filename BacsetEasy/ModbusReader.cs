/*
 * Blocking NModbus helpers, each run on a thread-pool task. Every public method opens its own TCP
 * connection or RTU serial port with 8 data bits, sets timeouts and retries, does its work and
 * disposes everything before returning. Discovery sends one single-item read per unit ID and
 * counts any reply, including a Modbus exception, as a found device. The address scan reads
 * windows of up to 100 and halves a window whenever the device rejects it. ReadAsync reads one
 * block, and WriteAndVerifyAsync writes a single value and then reads the same address back. Each
 * method picks the Modbus function by matching the DataType string exactly.
 */
using System.IO.Ports;
using System.Net.Sockets;
using NModbus;
using NModbus.IO;
using NModbus.Serial;

namespace BacsetEasy;

/// <summary>Reads and writes Modbus registers and coils over RTU serial or TCP.</summary>
public static class ModbusReader
{
    /// <summary>Probes each Modbus unit ID on the selected bus. A valid Modbus exception is still a reply.</summary>
    public static Task<IReadOnlyList<ModbusDevice>> DiscoverAsync(ModbusReadOptions options, byte firstUnit, byte lastUnit, IProgress<(int scanned, int total)>? progress, CancellationToken token = default) => Task.Run<IReadOnlyList<ModbusDevice>>(() =>
    {
        // Unit IDs 1–247 are the addressable Modbus range, so broadcast 0 is excluded. Because
        // lastUnit can be at most 247, the byte loop in Scan cannot wrap past 255.
        if (firstUnit < 1 || lastUnit > 247 || firstUnit > lastUnit)
            throw new ArgumentOutOfRangeException(nameof(firstUnit), "Unit scan range must be 1–247 and start must not exceed end.");

        var found = new List<ModbusDevice>();
        var factory = new ModbusFactory();

        if (options.Tcp)
        {
            using var client = new TcpClient();
            // The linked source cancels the connect after 2000 ms or when the caller cancels.
            // Either way the resulting exception comes out of the returned task.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectTimeout.CancelAfter(2000);
            client.ConnectAsync(options.Host, options.Port, connectTimeout.Token).AsTask().GetAwaiter().GetResult();
            using var stream = new TcpClientAdapter(client);
            using var master = factory.CreateIpMaster(stream);
            ConfigureDiscovery(master);
            Scan(master, options, firstUnit, lastUnit, found, progress, token);
            return found;
        }

        // The short 350 ms serial timeouts make a silent unit fail quickly instead of stalling the
        // scan.
        using var port = new SerialPort(options.ComPort, options.BaudRate, options.Parity, 8, options.StopBits)
        {
            ReadTimeout = 350,
            WriteTimeout = 350
        };
        port.Open();
        using var adapter = new SerialPortAdapter(port);
        using var serialMaster = factory.CreateRtuMaster(adapter);
        ConfigureDiscovery(serialMaster);
        Scan(serialMaster, options, firstUnit, lastUnit, found, progress, token);
        return found;
    }, token);

    private static void ConfigureDiscovery(IModbusMaster master)
    {
        // Setting zero retries means each absent unit costs about one timeout, so scanning 1–247
        // with no replies takes roughly 247 × 0.35 s ≈ 86 s.
        master.Transport.ReadTimeout = 350;
        master.Transport.Retries = 0;
    }

    private static void Scan(IModbusMaster master, ModbusReadOptions options, byte firstUnit, byte lastUnit,
        List<ModbusDevice> found, IProgress<(int scanned, int total)>? progress, CancellationToken token)
    {
        var total = lastUnit - firstUnit + 1;
        var scanned = 0;
        for (var unit = firstUnit; unit <= lastUnit; unit++)
        {
            // Cancellation is checked before each unit, so at most the probe already in progress
            // finishes after a cancel.
            token.ThrowIfCancellationRequested();
            try
            {
                Probe(master, unit, options.DataType, options.StartAddress);
                found.Add(new(unit, $"Unit {unit} — replied"));
            }
            catch (SlaveException ex)
            {
                found.Add(new(unit, $"Unit {unit} — replied ({ex.SlaveExceptionCode})"));
            }
            catch (IOException)
            {
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                // Progress is reported in finally, so silent units are counted too; the
                // pre-increment gives a 1-based count such as (1, 247).
                progress?.Report((++scanned, total));
            }
        }
    }

    private static void Probe(IModbusMaster master, byte unit, string dataType, ushort address)
    {
        // An unrecognised DataType string falls through to a discrete-input read.
        switch (dataType)
        {
            case "Holding Registers": master.ReadHoldingRegisters(unit, address, 1); break;
            case "Input Registers": master.ReadInputRegisters(unit, address, 1); break;
            case "Coils": master.ReadCoils(unit, address, 1); break;
            default: master.ReadInputs(unit, address, 1); break;
        }
    }

    /// <summary>Probes an address window. Missing addresses reply with exceptions and are skipped.</summary>
    public static Task<IReadOnlyList<ModbusValue>> ScanAddressesAsync(ModbusReadOptions options,
        ushort firstAddress, ushort lastAddress, CancellationToken token = default) => Task.Run<IReadOnlyList<ModbusValue>>(() =>
    {
        if (firstAddress > lastAddress)
            throw new ArgumentOutOfRangeException(nameof(firstAddress), "Index scan start cannot exceed the end address.");

        var values = new List<ModbusValue>();
        var factory = new ModbusFactory();

        if (options.Tcp)
        {
            using var client = new TcpClient();
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectTimeout.CancelAfter(2000);
            client.ConnectAsync(options.Host, options.Port, connectTimeout.Token).AsTask().GetAwaiter().GetResult();
            using var stream = new TcpClientAdapter(client);
            using var master = factory.CreateIpMaster(stream);
            Configure(master);
            ScanAddressRange(master, options, firstAddress, lastAddress, values, token);
            // Results are ordered by address before they are returned.
            return values.OrderBy(static x => x.Address).ToList();
        }

        using var port = new SerialPort(options.ComPort, options.BaudRate, options.Parity, 8, options.StopBits)
        {
            ReadTimeout = 800,
            WriteTimeout = 800
        };
        port.Open();
        using var adapter = new SerialPortAdapter(port);
        using var serialMaster = factory.CreateRtuMaster(adapter);
        Configure(serialMaster);
        // On serial, the 800 ms timeout with no retries replaces the 2500 ms and one retry set by
        // Configure; TCP keeps the Configure values.
        serialMaster.Transport.ReadTimeout = 800;
        serialMaster.Transport.Retries = 0;
        ScanAddressRange(serialMaster, options, firstAddress, lastAddress, values, token);
        return values.OrderBy(static x => x.Address).ToList();
    }, token);

    private static void ScanAddressRange(IModbusMaster master, ModbusReadOptions options,
        ushort first, ushort last, List<ModbusValue> values, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The count is computed as an int, so the full range 0–65535 gives 65536 without
        // overflowing a ushort.
        var count = last - first + 1;
        // Windows larger than 100 are cut into blocks of 100 from the start. For 0–249 this gives
        // 0–99, then 100–199 and 200–249.
        if (count > 100)
        {
            var split = (ushort)(first + 99);
            ScanAddressRange(master, options, first, split, values, token);
            ScanAddressRange(master, options, (ushort)(split + 1), last, values, token);
            return;
        }

        try
        {
            // The with expression copies the options record with only this window's start and
            // count changed.
            values.AddRange(Read(master, options with { StartAddress = first, Count = (ushort)count }));
        }
        catch (SlaveException) when (count > 1)
        {
            // A rejected window is halved and each half is retried. For first = 10 and count = 7
            // the split is 10 + 3 − 1 = 12, giving 10–12 and 13–16. Halving continues until single
            // addresses remain.
            var split = (ushort)(first + (count >> 1) - 1);
            ScanAddressRange(master, options, first, split, values, token);
            ScanAddressRange(master, options, (ushort)(split + 1), last, values, token);
        }
        catch (SlaveException) { }
    }

    /// <summary>Reads a block and expands words/bits into reviewable value rows.</summary>
    public static Task<IReadOnlyList<ModbusValue>> ReadAsync(ModbusReadOptions options, CancellationToken token = default) => Task.Run<IReadOnlyList<ModbusValue>>(() =>
    {
        var factory = new ModbusFactory();
        if (options.Tcp)
        {
            using var client = new TcpClient();
            // Unlike the scan methods, this connect has no 2000 ms limit and stops only when the
            // caller's token cancels.
            client.ConnectAsync(options.Host, options.Port, token).AsTask().GetAwaiter().GetResult();
            using var stream = new TcpClientAdapter(client);
            using var master = factory.CreateIpMaster(stream);
            master.Transport.ReadTimeout = 2500;
            master.Transport.Retries = 1;
            return Read(master, options);
        }
        using var port = new SerialPort(options.ComPort, options.BaudRate, options.Parity, 8, options.StopBits)
        {
            ReadTimeout = 2500,
            WriteTimeout = 2500
        };
        port.Open();
        using var adapter = new SerialPortAdapter(port);
        using var serialMaster = factory.CreateRtuMaster(adapter);
        serialMaster.Transport.ReadTimeout = 2500;
        serialMaster.Transport.Retries = 1;
        return Read(serialMaster, options);
    }, token);

    private static IReadOnlyList<ModbusValue> Read(IModbusMaster master, ModbusReadOptions options)
    {
        // Any DataType other than Coils, Discrete Inputs or Holding Registers is read as input
        // registers.
        if (options.DataType is "Coils" or "Discrete Inputs")
        {
            var bits = options.DataType == "Coils"
                ? master.ReadCoils(options.UnitId, options.StartAddress, options.Count)
                : master.ReadInputs(options.UnitId, options.StartAddress, options.Count);
            // Each bit becomes one row at StartAddress + i with the texts "1", "0x0001", "1" (or
            // the zero forms) and two empty strings.
            return bits.Select((value, i) => new ModbusValue((ushort)(options.StartAddress + i), options.DataType,
                value ? "1" : "0", value ? "0x0001" : "0x0000", value ? "1" : "0", "", "")).ToList();
        }
        var words = options.DataType == "Holding Registers"
            ? master.ReadHoldingRegisters(options.UnitId, options.StartAddress, options.Count)
            : master.ReadInputRegisters(options.UnitId, options.StartAddress, options.Count);
        // Each word is shown as unsigned decimal, four-digit hex and a signed reinterpretation;
        // 65535 gives "65535", "0xFFFF" and "-1".
        return words.Select((value, i) => new ModbusValue((ushort)(options.StartAddress + i), options.DataType,
            value.ToString(), $"0x{value:X4}", unchecked((short)value).ToString(), "", "")).ToList();
    }

    /// <summary>Writes one Holding Register or Coil and immediately reads the same address back.</summary>
    public static Task<ModbusValue> WriteAndVerifyAsync(ModbusReadOptions options, ushort address, ushort value,
        CancellationToken token = default) => Task.Run(() =>
    {
        var factory = new ModbusFactory();
        if (options.Tcp)
        {
            using var client = new TcpClient();
            client.ConnectAsync(options.Host, options.Port, token).AsTask().GetAwaiter().GetResult();
            using var stream = new TcpClientAdapter(client);
            using var master = factory.CreateIpMaster(stream);
            Configure(master);
            Write(master, options, address, value);
            return Verify(master, options, address);
        }
        using var port = new SerialPort(options.ComPort, options.BaudRate, options.Parity, 8, options.StopBits)
        {
            ReadTimeout = 2500,
            WriteTimeout = 2500
        };
        port.Open();
        using var adapter = new SerialPortAdapter(port);
        using var serialMaster = factory.CreateRtuMaster(adapter);
        Configure(serialMaster);
        Write(serialMaster, options, address, value);
        return Verify(serialMaster, options, address);
    }, token);

    private static void Configure(IModbusMaster master)
    {
        master.Transport.ReadTimeout = 2500;
        master.Transport.Retries = 1;
    }

    private static void Write(IModbusMaster master, ModbusReadOptions options, ushort address, ushort value)
    {
        // Only Holding Registers and Coils can be written. Other types throw after the connection
        // is already open and before any write is sent.
        if (options.DataType == "Holding Registers")
            master.WriteSingleRegister(options.UnitId, address, value);
        else if (options.DataType == "Coils")
            master.WriteSingleCoil(options.UnitId, address, value != 0);
        else
            throw new InvalidOperationException(options.DataType + " are read-only in Modbus.");
    }

    /// <summary>
    /// Write has already rejected every type except Holding Registers and Coils, so anything that
    /// is not a holding register is read back as a coil.
    /// </summary>
    private static ModbusValue Verify(IModbusMaster master, ModbusReadOptions options, ushort address)
    {
        if (options.DataType == "Holding Registers")
        {
            // The value read back is what the device now holds. It is returned as is, without
            // being compared to the written value.
            var value = master.ReadHoldingRegisters(options.UnitId, address, 1)[0];
            return new ModbusValue(address, options.DataType, value.ToString(), $"0x{value:X4}",
                unchecked((short)value).ToString(), "", "");
        }
        var bit = master.ReadCoils(options.UnitId, address, 1)[0];
        return new ModbusValue(address, options.DataType, bit ? "1" : "0", bit ? "0x0001" : "0x0000",
            bit ? "1" : "0", "", "");
    }
}
