using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TorbeFen.Network;
using Xunit;
using static TorbeFen.Tests.StandIn;

namespace TorbeFen.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void DataProtection_RefusesDataCutShort()
    {
        // The payload is shaped like an empty accounts file, the kind of data Protect is used for.
        byte[] data = Encoding.UTF8.GetBytes("{\"Accounts\":[]}");
        byte[] protectedData = DataProtectionHelper.Protect(data);
        Assert.Equal(data, DataProtectionHelper.Unprotect(protectedData));
        // A blob cut to its first 10 bytes, or with its last 5 bytes dropped, must throw
        // CryptographicException rather than return partial plaintext.
        Assert.Throws<CryptographicException>(() => DataProtectionHelper.Unprotect(protectedData[..10]));
        Assert.Throws<CryptographicException>(() => DataProtectionHelper.Unprotect(protectedData[..^5]));
    }

    [Fact]
    public void AccountManager_MigratesOldFiles_ReplacesASameNamedOfflineAccount_AndMovesTheSelectionOnRemove()
    {
        // The .belnorel folder sits under LauncherDir, which StandIn sets as XDG_CONFIG_HOME
        // before any test runs.
        string dir = Path.Combine(LauncherDir, ".belnorel"), file = Path.Combine(dir, "accounts.json"), legacy = Path.Combine(dir, "account.json");
        Directory.CreateDirectory(dir);
        // Loading an empty store first clears whatever accounts earlier tests left in
        // AccountManager.
        File.WriteAllText(file, "{\"Accounts\":[],\"ActiveIndex\":-1}");
        AccountManager.LoadSaved();
        // With accounts.json gone and only account.json present, LoadSaved takes the migration
        // path.
        File.Delete(file);
        File.WriteAllText(legacy, "{\"Username\":\"Old\",\"UUID\":\"abc\",\"AccessToken\":\"offline\"}");
        // While the new file can't be written, the old one is kept.
        Directory.CreateDirectory(file);
        AccountManager.LoadSaved();
        Assert.True(File.Exists(legacy));
        // Once the directory is removed the new file can be written, so this load completes the
        // migration.
        Directory.Delete(file);
        AccountManager.LoadSaved();
        // The legacy AccessToken "offline" comes back as an offline account.
        Assert.Equal(("Old", true), (AccountManager.CurrentAccount!.Username, AccountManager.CurrentAccount.IsOffline));
        // A completed migration removes the legacy file.
        Assert.False(File.Exists(legacy));

        // Four accounts A, B, C and D with index 2 active, so C is selected.
        string plain = "{\"Accounts\":[{\"Username\":\"A\"},{\"Username\":\"B\"},{\"Username\":\"C\"},{\"Username\":\"D\"}],\"ActiveIndex\":2}";
        File.WriteAllText(file, plain);
        AccountManager.LoadSaved();
        // LoadSaved rewrites the plain JSON in protected form, so the file no longer starts with
        // '{'.
        Assert.NotEqual((byte)'{', File.ReadAllBytes(file)[0]);
        // Removing A shifts the list to B, C, D; the selection follows C to its new index rather
        // than staying at index 2.
        AccountManager.RemoveAccount(0);
        Assert.Equal("C", AccountManager.CurrentAccount!.Username);
        // Index 1 is now the selected C itself; the selection moves to D, which takes that index.
        AccountManager.RemoveAccount(1);
        Assert.Equal("D", AccountManager.CurrentAccount!.Username);
        // B already exists, so it is replaced in place rather than added: the list stays B, D and
        // B becomes current.
        AccountManager.SetOffline("B");
        Assert.Equal(new[] { "B", "D" }, AccountManager.SavedAccounts.Select(a => a.Username));
        Assert.Equal("B", AccountManager.CurrentAccount!.Username);

        // A file sealed with another machine's key loads as no accounts.
        using var other = Aes.Create();
        // The blob mimics a sealed file, a 16-byte IV followed by AES-CBC ciphertext, but under a
        // freshly generated key, so it cannot be unsealed here.
        File.WriteAllBytes(file, other.IV.Concat(other.EncryptCbc(Encoding.UTF8.GetBytes(plain), other.IV)).ToArray());
        AccountManager.LoadSaved();
        Assert.Empty(AccountManager.SavedAccounts);
    }

    [Fact]
    public async Task ModSync_SkipsNamesThatLeaveTheModsFolder_AndFilesThatDoNotMatchTheirHash_AndRaisesServerErrors()
    {
        // A server of the test's own on another loopback address sends what the stand-in never would.
        using var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(CertDir, "server.crt"), Path.Combine(CertDir, "server.key"));
        var fake = new TcpListener(IPAddress.Parse("127.0.0.2"), 8081);
        fake.Start();
        // Exactly three connections are answered in order: the mod list, one file body, then a
        // 500.
        var serve = Task.Run(async () =>
        {
            // Both entries declare size 4, which matches the body "data", but the hash "00" can
            // never equal a SHA-256 digest, so altered.jar fails its check.
            string list = "[{\"name\":\"../escaped.jar\",\"size\":4,\"sha256\":\"00\"},{\"name\":\"altered.jar\",\"size\":4,\"sha256\":\"00\"}]";
            // The escaped name is skipped before any download, so the first sync uses two
            // connections and the second sync receives the 500.
            foreach (var (status, body) in new[] { (200, list), (200, "data"), (500, "database down") })
            {
                using var client = await fake.AcceptTcpClientAsync();
                using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                var request = new StreamReader(tls);
                // Reads header lines up to the empty line that ends them; requests carry no body
                // here.
                while (await request.ReadLineAsync() is { Length: > 0 }) { }
                // Content-Length uses the character count, which equals the byte count because the
                // bodies are ASCII; Connection: close makes the next request open a new
                // connection.
                await tls.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 {status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        SettingsManager.Current.ServerAddress = "127.0.0.2";
        try
        {
            var statuses = new List<string>();
            // statuses.Add collects every status message the sync reports.
            await HttpModUpdater.SyncModsAsync("Tester", statuses.Add);
            Assert.Contains("Invalid mod name ../escaped.jar, skipping...", statuses);
            Assert.False(File.Exists(Path.Combine(LauncherDir, ".belnorel/escaped.jar")));
            Assert.Contains("altered.jar does not match its hash, skipping...", statuses);
            Assert.False(File.Exists(Path.Combine(LauncherDir, ".belnorel/mods/altered.jar")));
            // The message carries the HttpStatusCode name and the response body.
            var error = await Assert.ThrowsAsync<Exception>(() => HttpModUpdater.SyncModsAsync("Tester"));
            Assert.Equal("Server returned InternalServerError: database down", error.Message);
            // Awaiting the server task surfaces any failure that happened inside it.
            await serve;
        }
        finally
        {
            SettingsManager.Current.ServerAddress = "127.0.0.1";
            fake.Stop();
        }
    }

    [Fact]
    public void VarInt_RoundTripsAtItsEdges_AndATooLongOneIsRefused()
    {
        // VarInts carry 7 bits per byte: 127 fits in 1 byte, 128 needs 2, 16384 (2^14) needs 3,
        // and int.MaxValue and -1 (all 32 bits set) need 5.
        foreach (var (value, length) in new[] { (0, 1), (127, 1), (128, 2), (16384, 3), (int.MaxValue, 5), (-1, 5) })
        {
            using var stream = new MemoryStream();
            NettyStreamHelper.WriteVarInt(stream, value);
            Assert.Equal(length, stream.Length);
            stream.Position = 0;
            Assert.Equal(value, NettyStreamHelper.ReadVarInt(stream));
        }
        // Five continuation bytes followed by a sixth byte exceed the 5-byte limit.
        var tooLong = new MemoryStream(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 });
        Assert.Equal("VarInt too big", Assert.Throws<Exception>(() => NettyStreamHelper.ReadVarInt(tooLong)).Message);
    }

    [AvaloniaFact]
    public async Task LogWindow_FoldsAnEventWithItsThrowable_DropsATruncatedOne_SwallowsAStrayClosingTag_AndShowsTheEndOfAGameThatDiesMidEvent()
    {
        // The INFO event opens and is never closed before the next event starts, so it is dropped.
        var log = new LogWindow();
        foreach (var line in new[]
        {
            "<log4j:Event logger=\"a\" timestamp=\"1\" level=\"INFO\" thread=\"main\">",
            "<log4j:Event logger=\"a\" timestamp=\"2\" level=\"ERROR\" thread=\"Worker\">",
            "  <log4j:Message><![CDATA[Crashed]]></log4j:Message>",
            "  <log4j:Throwable><![CDATA[java.lang.Error: boom",
            "\tat A.b(A.java:1)",
            "]]></log4j:Throwable>",
            "</log4j:Event>",
            "</log4j:Event>",
            "plain line"
        })
            log.AppendLog(line);
        // Processes pending dispatcher work so the controls show the appended lines before the
        // asserts.
        Dispatcher.UIThread.RunJobs();
        // The ERROR event becomes "[thread/level]: message" with throwable lines indented by four
        // spaces; the stray closing tag adds nothing.
        Assert.Equal("[Worker/ERROR]: Crashed\n    java.lang.Error: boom\n    \tat A.b(A.java:1)\nplain line\n", log.Get<TextBox>("LogTextBox").Text);
        // The folded event and the plain line count as 2 entries, although the text spans 4 lines.
        Assert.Equal("2 lines", log.Get<TextBlock>("LineCountText").Text);

        var crashed = new LogWindow();
        // The script opens an event it never closes, writes boom to stderr, then exits with code
        // 3.
        var game = new ProcessStartInfo("sh", ["-c", "echo '<log4j:Event level=\"INFO\" thread=\"main\">'; sleep 0.3; echo boom >&2; exit 3"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        crashed.AttachToProcess(Process.Start(game)!);
        // The error line and the exit notice show although the event never ended.
        await Until(() => crashed.Get<TextBox>("LogTextBox").Text is { } text && text.Contains("[ERR] boom\n") && text.Contains("=== Game process exited with code 3 ==="), 5);
    }

    [AvaloniaFact]
    public async Task IrcErrors_RateLimitTextsSetTheWait_OtherTextShowsAsAnError()
    {
        var window = Launcher();
        // OnIrcError is private, so it is reached through reflection.
        var onIrcError = typeof(MainWindow).GetMethod("OnIrcError", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var input = window.Get<TextBox>("IrcInputBox");
        var status = window.Get<TextBlock>("MuteStatusText");
        // Each call is followed by RunJobs so its UI changes are visible to the next assert.
        void Error(string text)
        {
            onIrcError.Invoke(window, new object[] { text });
            Dispatcher.UIThread.RunJobs();
        }

        // A numeric RATE_LIMIT suffix sets the wait to 7 seconds and disables the input box.
        Error("RATE_LIMIT:7");
        Assert.Equal((false, "Slow down! You can write again in 7s."), (input.IsEnabled, status.Text));
        // The plain too-fast text sets a 3-second wait in place of the earlier one.
        Error("You are sending messages too fast. Slow down!");
        Assert.Equal("Slow down! You can write again in 3s.", status.Text);
        // Within 6 seconds the 3-second wait must lapse, re-enabling input and hiding the status.
        await Until(() => input.IsEnabled && !status.IsVisible, 6);

        // A non-numeric suffix is not treated as a rate limit; it shows in chat as an error and
        // leaves input enabled.
        Error("RATE_LIMIT:soon");
        Assert.Contains("Error: RATE_LIMIT:soon", Texts(window.Get<StackPanel>("ChatMessagesPanel")));
        Assert.True(input.IsEnabled);
        Close(window);
    }
}
