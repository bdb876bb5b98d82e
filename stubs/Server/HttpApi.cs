// Stand-in for the launcher's server, HTTPS side on 127.0.0.1:8081: accounts, the changelog and the mods.
// Mail can't be had here, so the codes it would e-mail are printed on its console.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BelnorelServer;

public class HttpApi
{
    const string ApiKey = "YOUR_API_KEY";
    const string ApiSecret = "YOUR_API_SECRET";

    readonly AccountStore _accounts;
    readonly string _dataDir;
    readonly string _modsDir;

    public HttpApi(AccountStore accounts, string dataDir)
    {
        _accounts = accounts;
        _dataDir = dataDir;
        _modsDir = Path.Combine(dataDir, "mods");
    }

    /// <summary>Listens with the chat's certificate; returns once it is listening.</summary>
    public async Task StartAsync(X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 8081, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(HandleAsync);
        await app.StartAsync();
    }

    async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = request.Path.Value ?? "";
            string key = request.Headers.Authorization.ToString();
            (int status, string type, byte[] body) result;
            if (request.Method == "GET" && path == "/client_changelog.json")
                result = (200, "application/json", await File.ReadAllBytesAsync(Path.Combine(_dataDir, "changelog.json")));
            else if (path.StartsWith("/api/mods/") && key != ApiSecret || path.StartsWith("/api/auth/") && key != ApiKey)
                result = Text(401, "Unauthorized.");
            else if (request.Method == "GET" && path == "/api/mods/list")
                result = Json(200, ListMods());
            else if (request.Method == "GET" && path == "/api/mods/download")
                result = Download(request.Query["file"].ToString());
            else if (request.Method == "POST" && path.StartsWith("/api/auth/"))
            {
                using var reader = new StreamReader(request.Body, Encoding.UTF8);
                using var json = JsonDocument.Parse(await reader.ReadToEndAsync());
                result = Auth(path["/api/auth/".Length..], json.RootElement);
            }
            else
                result = Text(404, "Not found.");

            response.StatusCode = result.status;
            response.ContentType = result.type;
            await response.Body.WriteAsync(result.body);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            response.StatusCode = 400;
            await response.Body.WriteAsync(Encoding.UTF8.GetBytes("Bad request."));
        }
    }

    (int, string, byte[]) Auth(string action, JsonElement body)
    {
        string Field(string name) => body.GetProperty(name).GetString() ?? throw new KeyNotFoundException(name);

        switch (action)
        {
            case "register":
            {
                var account = new Account { Username = Field("username"), Email = Field("email"), Hwid = Field("hwid"), VerifyCode = AccountStore.NewCode() };
                account.SetPassword(Field("password"));
                if (_accounts.TryAdd(account) is { } taken) return Text(409, taken);
                Console.WriteLine($"[mail] to {account.Email}: verification code {account.VerifyCode}");
                return Json(200, new { message = "Verification code sent." });
            }
            case "verify":
            {
                var account = _accounts.ByEmail(Field("email"));
                if (account?.VerifyCode == null || account.VerifyCode != Field("code")) return Text(400, "Invalid verification code.");
                account.Verified = true;
                account.VerifyCode = null;
                return Json(200, new { token = _accounts.NewSession(account) });
            }
            case "login":
            {
                var account = _accounts.ByEmail(Field("email"));
                if (account == null || !account.CheckPassword(Field("password"))) return Text(401, "Wrong e-mail or password.");
                if (!account.Verified) return Text(403, "Please verify your e-mail first.");
                return Json(200, new { token = _accounts.NewSession(account) });
            }
            case "forgot_password":
            {
                var account = _accounts.ByEmail(Field("email"));
                if (account == null) return Text(404, "No account with that e-mail.");
                account.ResetCode = AccountStore.NewCode();
                Console.WriteLine($"[mail] to {account.Email}: password reset code {account.ResetCode}");
                return Json(200, new { message = "Reset code sent." });
            }
            case "reset_password":
            {
                var account = _accounts.ByEmail(Field("email"));
                if (account?.ResetCode == null || account.ResetCode != Field("code")) return Text(400, "Invalid reset code.");
                account.SetPassword(Field("new_password"));
                account.ResetCode = null;
                return Json(200, new { message = "Password changed." });
            }
            case "change_password":
            {
                var account = _accounts.BySession(Field("token"));
                if (account == null) return Text(401, "Your session has expired. Please log in again.");
                if (!account.CheckPassword(Field("oldPassword"))) return Text(400, "The current password is wrong.");
                account.SetPassword(Field("newPassword"));
                return Json(200, new { message = "Password changed." });
            }
            default:
                return Text(404, "Not found.");
        }
    }

    object ListMods() => Directory.GetFiles(_modsDir).Order().Select(file =>
    {
        byte[] bytes = File.ReadAllBytes(file);
        return new { name = Path.GetFileName(file), size = bytes.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }).ToList();

    (int, string, byte[]) Download(string name)
    {
        string file = Path.Combine(_modsDir, name);
        if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(file)) return Text(404, "No such mod.");
        return (200, "application/java-archive", File.ReadAllBytes(file));
    }

    static (int, string, byte[]) Text(int status, string text) => (status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
    static (int, string, byte[]) Json(int status, object value) => (status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
}
