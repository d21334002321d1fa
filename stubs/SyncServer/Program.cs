// Stand-in for the Daily List account and sync server (https://sync.example/dailylist/sync/endpoint.php),
// which is not on these machines. Usage: dotnet run --project stubs/SyncServer [-- URL [PEM]];
// by default it serves https://127.0.0.1:443 and writes its self-signed certificate for
// sync.example to sync.example.pem in the temporary folder.
using DailyList.SyncServer;

var url = args.Length > 0 ? args[0] : "https://127.0.0.1:443";
var pemPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "sync.example.pem");
var certificate = SyncServerApp.CreateCertificate();
File.WriteAllText(pemPath, certificate.ExportCertificatePem());
Console.WriteLine($"Certificate for sync.example written to {pemPath}");
await SyncServerApp.Build(url, certificate).RunAsync();
