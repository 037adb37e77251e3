// Stand-in for a CAREL controller's Modbus slave side: command-line entry point.
// dotnet run --project stubs/CarelModbusDevice -- [--tcp 127.0.0.1:5020] [--rtu /tmp/modbus-b] [--baud 19200] [--unit 1] [--profile standard|extended]
using System.Net;
using CarelModbusDevice;

var options = args.Chunk(2).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
var unit = byte.Parse(options.GetValueOrDefault("--unit", "1"));
var extended = options.GetValueOrDefault("--profile", "extended") == "extended";
using var device = new CarelController(unit, extended);
if (options.TryGetValue("--tcp", out var tcp))
    Console.WriteLine($"Modbus TCP on {device.StartTcp(IPEndPoint.Parse(tcp))}");
if (options.TryGetValue("--rtu", out var rtu))
{
    device.StartRtu(rtu, int.Parse(options.GetValueOrDefault("--baud", "19200")));
    Console.WriteLine($"Modbus RTU on {rtu}");
}
Console.WriteLine($"Unit {unit}, {(extended ? "extended" : "standard")} CAREL map. Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
