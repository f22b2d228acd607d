// Starts the vendor-server stand-in: `dotnet run --project stubs/VendorServer [http://127.0.0.1:5080/]`.
using VendorServer;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var host = new VendorServerHost(prefix);
Console.WriteLine($"VendorServer listening on {host.BaseUrl}");
await Task.Delay(Timeout.Infinite);
