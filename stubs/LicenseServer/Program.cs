// Runs the licence-server stand-in on this machine: dotnet run --project stubs/LicenseServer [prefix]
using GalvoFen.Stubs.LicenseServer;

var prefix = args.Length > 0 ? args[0]
    : Environment.GetEnvironmentVariable("GALVOFEN_LICENSE_SERVER") ?? "http://localhost:47615/";
using var server = new LicenseServerStandIn(prefix);
server.Start();
Console.WriteLine("Licence server stand-in (refuses every activation) on " + server.Prefix + " - Enter to stop.");
Console.ReadLine();
