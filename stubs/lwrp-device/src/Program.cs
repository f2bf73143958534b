// Stand-in LWRP device, for runs only:
//   dotnet run --project stubs/lwrp-device -- --port 9393 --gpi 8 --gpo 8 [--password secret]
using LwrpDeviceStandIn;

int Arg(string name, int fallback) =>
    Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;

var password = Array.IndexOf(args, "--password") is int p and >= 0 && p + 1 < args.Length ? args[p + 1] : null;
await using var device = new LwrpDevice(Arg("--gpi", 8), Arg("--gpo", 8), password);
device.Start(Arg("--port", 9393));
Console.WriteLine($"LWRP stand-in device on 127.0.0.1:{device.Port}");
await Task.Delay(Timeout.Infinite);
