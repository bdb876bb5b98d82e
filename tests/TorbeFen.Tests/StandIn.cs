using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TorbeFen.Network;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TorbeFen.Tests.StandIn))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeFen.Tests;

/// <summary>
/// The launcher's data in a fresh temporary folder, the server setting at 127.0.0.1, and the stand-in
/// server from stubs/ running on a copy of its data, its console read and written by the tests.
/// </summary>
public static class StandIn
{
    public static readonly string Root = FindRoot();
    public static readonly string CertDir = Path.Combine(Root, "stubs/Server/certs");
    /// <summary>
    /// The GUID suffix gives each run its own server data and launcher folders.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "belnorel-server-" + Guid.NewGuid().ToString("N"));
    public static readonly string LauncherDir = Path.Combine(Path.GetTempPath(), "belnorel-launcher-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Lines are appended from the process's output thread, hence the lock; the list is never
    /// cleared, so patterns must be unique to match the line they mean.
    /// </summary>
    static readonly List<string> Output = new();
    static Process? _server;

    /// <summary>
    /// Runs when the test assembly loads, before any test touches the launcher's folders.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepLauncherDataOutOfHome()
    {
        // ApplicationData resolves to "" while its folder does not exist.
        Directory.CreateDirectory(LauncherDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", LauncherDir);
    }

    /// <summary>
    /// Lazy makes the settings and the server start happen once, however many callers reach Ready.
    /// </summary>
    static readonly Lazy<bool> Started = new(() =>
    {
        SettingsManager.Current.ServerAddress = "127.0.0.1";
        SettingsManager.Current.IsMuted = true;
        StartServer();
        return true;
    });

    public static void Ready() => _ = Started.Value;

    /// <summary>
    /// Avalonia's headless test support calls this on the type named in the assembly attribute, so
    /// the server is up before any UI test.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        Ready();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TorbeFen.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    static void StartServer()
    {
        // The data is copied with its layout intact, so the server's writes never touch the files
        // under stubs.
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/Server/data"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(DataDir, Path.GetRelativePath(Path.Combine(Root, "stubs/Server/data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // For output such as bin/Debug/net10.0, this yields "Debug", so the server build of the
        // same configuration is run.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(Root, "stubs/Server/bin", configuration, "net10.0/BelnorelServerStandIn.dll"), DataDir, CertDir })
            start.ArgumentList.Add(arg);
        _server = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine so no early line is missed.
        _server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        _server.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _server.Kill();
        // Blocks until the server reports it is ready.
        WaitForLine("Stand-in server ready").Wait();
    }

    public static async Task<string> WaitForLine(string pattern)
    {
        // 400 polls of 50 ms give about 20 seconds; old lines match too.
        for (int i = 0; i < 400; i++)
        {
            lock (Output)
                foreach (var line in Output)
                    if (Regex.Match(line, pattern) is { Success: true } match)
                        return match.Groups.Count > 1 ? match.Groups[1].Value : line;
            await Task.Delay(50);
        }
        throw new TimeoutException("The stand-in server never printed " + pattern);
    }

    /// <summary>
    /// Captures the six-digit code; the escaped email keeps dots and similar characters literal.
    /// </summary>
    public static Task<string> MailedCode(string email, string kind) => WaitForLine($"to {Regex.Escape(email)}: {kind} code (\\d{{6}})");

    public static void Console(string command) => _server!.StandardInput.WriteLine(command);

    public static HttpClient Http()
    {
        var http = new HttpClient { BaseAddress = new Uri("https://127.0.0.1:8081") };
        http.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");
        return http;
    }

    /// <summary>A verified account on the stand-in; returns its session token.</summary>
    public static async Task<string> CreateAccount(string username, string email, string password = "password123")
    {
        using var http = Http();
        (await http.PostAsJsonAsync("/api/auth/register", new { username, email, password, hwid = "test" })).EnsureSuccessStatusCode();
        // Verification uses the code the server prints for that email.
        var verified = await http.PostAsJsonAsync("/api/auth/verify", new { email, code = await MailedCode(email, "verification") });
        return JsonDocument.Parse(await verified.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>
    /// "u" plus 10 hex digits, 11 characters in all.
    /// </summary>
    public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>A launcher window; without a token it opens signed out, with one it signs in at start.</summary>
    public static MainWindow Launcher(string token = "")
    {
        // Set before construction so the new window sees the token at start.
        SettingsManager.Current.SavedSessionToken = token;
        var window = new MainWindow();
        window.Show();
        return window;
    }

    public static void Close(MainWindow window)
    {
        ((IrcTcpClient)typeof(MainWindow).GetField("_ircClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!).Disconnect();
        window.Close();
    }

    public static T Get<T>(this Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises Click directly, with no pointer input.
    /// </summary>
    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void ClickText(this Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && Equals(b.Content, content)).Press();

    public static void Type(this Window window, string box, string text) => window.Get<TextBox>(box).Text = text;

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // Checks the condition, runs dispatcher jobs, throws once the deadline passes, and
        // otherwise waits 50 ms before checking again.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time.");
        }
    }

    /// <summary>
    /// Joins the text of every TextBlock below the control, in logical tree order.
    /// </summary>
    public static string Texts(Control control) =>
        string.Join("\n", control.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
}
