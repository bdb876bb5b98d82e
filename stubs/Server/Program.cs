// Stand-in for the launcher's own server, which can't be had here: HTTPS on 127.0.0.1:8081 (accounts,
// changelog, mods) and TLS chat on 127.0.0.1:6697. Accounts live in memory while it runs.
// Usage: BelnorelServerStandIn [dataDir (changelog.json, mods/)] [certDir (server.crt, server.key)]
// Console commands drive the chat: say, mute, unmute, clear, purge, rank.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using BelnorelServer;

string dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
string certDir = Path.GetFullPath(args.Length > 1 ? args[1] : "certs");

// Each folder in mods/ is served as a jar of the same name, made at start.
string modsDir = Path.Combine(dataDir, "mods");
foreach (var folder in Directory.GetDirectories(modsDir))
{
    File.Delete(folder + ".jar");
    ZipFile.CreateFromDirectory(folder, folder + ".jar");
}

var accounts = new AccountStore();
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
var chat = new ChatServer(accounts, certificate);
var http = new HttpApi(accounts, dataDir);
await http.StartAsync(certificate);
_ = Task.Run(chat.RunAsync).ContinueWith(t => Console.WriteLine("Chat stopped: " + t.Exception?.GetBaseException().Message));
Console.WriteLine($"Stand-in server ready: https://127.0.0.1:8081 and chat on 127.0.0.1:6697 (data: {dataDir})");

while (Console.ReadLine() is { } line)
    if (chat.Command(line) is { Length: > 0 } answer) Console.WriteLine(answer);
// Without a console (started in the background) it keeps serving.
await Task.Delay(Timeout.Infinite);
