// Stand-in for a CAREL BACnet card: command-line entry point.
// dotnet run --project stubs/CarelBacnetCard -- --ip 127.0.0.2 [--instance 77000] [--password 1234]
// dotnet run --project stubs/CarelBacnetCard -- --mstp /tmp/card --baud 38400 --station 1 [--instance 77000]
using System.IO.BACnet;
using CarelBacnetCard;

var options = args.Chunk(2).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
uint instance = uint.Parse(options.GetValueOrDefault("--instance", "77000"));
int baud = int.Parse(options.GetValueOrDefault("--baud", "38400"));
byte station = byte.Parse(options.GetValueOrDefault("--station", "1"));
string link = options.TryGetValue("--ip", out var ip) ? ip + ":47808" : options["--mstp"];
IBacnetTransport transport = ip is not null
    ? new BacnetIpUdpProtocolTransport(47808, true, false, 1472, ip, BacnetMaxAdpu.MAX_APDU1476)
    : SerialTransport.Mstp(link, baud, station, 127, 1);
using var card = new CarelCard(transport, instance, station, baud, options.GetValueOrDefault("--password", "1234"));
card.Start();
Console.WriteLine($"CAREL BACnet card, device {instance}, on {link}. Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
