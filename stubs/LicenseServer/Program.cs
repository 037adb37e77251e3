// Stand-in for the license server (the API behind LicenseConfiguration.ApiBaseUrl): listens on a loopback
// address and refuses every request with the API's JSON refusal, so no key, date or setting passes a license check.
// Usage: dotnet run --project stubs/LicenseServer -- [address] [port]   (default 127.0.0.1 8085)
using System.Net;
using TellaNex.LicenseServer;

var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
var port = args.Length > 1 ? int.Parse(args[1]) : 8085;
using var server = new RefusingLicenseServer(address, port);
Console.WriteLine($"License server stand-in refusing every request on http://{address}:{port}/ (Ctrl+C stops it).");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
