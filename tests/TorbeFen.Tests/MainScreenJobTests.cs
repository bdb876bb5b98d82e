/*
 * Checks what the launcher does on its main screen: changelog rows and the update panel, and chat
 * between two clients with mute, rate limit, clear and purge. It also covers which files the mod
 * sync downloads, Minecraft account handling, starting the game with its log, calls to outside
 * tools, and settings that persist. Four tests start from SignedIn. The server is steered through
 * its data folder or through StandIn.Console, whose lines use ChatServer.Command's syntax.
 * changelog.json, PATH and the mute flag are put back in finally blocks so later tests see the
 * usual setup.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media;
using TorbeFen.Network;
using Xunit;
using static TorbeFen.Tests.StandIn;

namespace TorbeFen.Tests;

/// <summary>What the signed-in launcher does: changelog, chat, mods, Minecraft accounts, settings, Play.</summary>
public class MainScreenJobTests
{
    /// <summary>
    /// Opens the launcher on a fresh account's token and returns once the main panel shows and Play
    /// is enabled. This is the same point at which the register test finds the mods synced.
    /// </summary>
    static async Task<MainWindow> SignedIn()
    {
        string name = NewName();
        var window = Launcher(await CreateAccount(name, name + "@test.example"));
        await Until(() => window.Get<Control>("MainPanel").IsVisible && window.Get<Button>("PlayButton").IsEnabled);
        return window;
    }

    [AvaloniaFact]
    public async Task Changelog_ShowsColouredRows_AndANewerVersionKeepsTheUpdatePanel()
    {
        var window = Launcher();
        var list = window.Get<StackPanel>("ChangelogListPanel");
        // Waits for the rows built from DataDir's changelog.json. With the file unchanged, the
        // update panel is expected to stay hidden.
        await Until(() => list.Children.Count == 3);
        Assert.Contains("Version 1.4.2", Texts(list));
        var add = list.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "ADD");
        Assert.Equal(Color.Parse("#44CC44"), ((ISolidColorBrush)add.Foreground!).Color);
        Assert.False(window.Get<Control>("UpdateRequiredPanel").IsVisible);
        Close(window);

        string file = Path.Combine(DataDir, "changelog.json"), original = File.ReadAllText(file);
        // Dropping the first character of the trimmed file removes its opening "[", so the new
        // 1.5.0 object becomes the first array element, e.g. "[{A}]" turns into "[{1.5.0},{A}]".
        // This needs the file to be a non-empty JSON array.
        File.WriteAllText(file, "[{\"version\":\"1.5.0\",\"date\":\"2026-09-01\",\"summary\":\"\",\"changes\":[]}," + original.TrimStart()[1..]);
        try
        {
            string name = NewName();
            var outdated = Launcher(await CreateAccount(name, name + "@test.example"));
            // The panel stays once the sign-in has synced the mods, whichever of the two ends first.
            await Until(() => outdated.Get<Control>("UpdateRequiredPanel").IsVisible
                && outdated.Get<TextBlock>("PlayStatusText").Text is { } status && (status.EndsWith("up to date.") || status.EndsWith("already current.")));
            Close(outdated);
        }
        finally
        {
            // Restored even when a wait fails, since every later Launcher reads the same file.
            File.WriteAllText(file, original);
        }
    }

    [AvaloniaFact]
    public async Task Chat_BetweenTwoClients()
    {
        var window = await SignedIn();
        string a = window.Get<TextBlock>("ProfileNameText").Text!, b = NewName();
        // A second client, using the launcher's own IrcTcpClient type, joins with another fresh
        // account. The list is locked because the test reads it while that client may still be
        // adding messages.
        using var other = new IrcTcpClient();
        var received = new List<IrcMessage>();
        other.OnChatMessage += m => { lock (received) received.Add(m); };
        Assert.True((await other.ConnectAsync(await CreateAccount(b, b + "@test.example"), "hwid", "127.0.0.1")).Success);
        var badge = window.Get<Control>("IrcOnlineBadge");
        // ChatServer rebroadcasts the online list as name:rank pairs whenever a client joins or
        // leaves. The tooltip shows both new accounts labelled [FREE].
        await Until(() => ToolTip.GetTip(badge) is string tip && tip.Contains($"[FREE] {a}") && tip.Contains($"[FREE] {b}"));

        var chat = window.Get<StackPanel>("ChatMessagesPanel");
        await other.SendChatMessageAsync("hello from b");
        await Until(() => Texts(chat).Contains("hello from b"));

        var input = window.Get<TextBox>("IrcInputBox");
        // Sets the input text and raises Enter on it, the way the window sends a line. The box is
        // expected to be empty afterwards.
        void Send(string text)
        {
            input.Text = text;
            input.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        }
        Send("hi from a");
        await Until(() => { lock (received) return received.Any(m => m.Sender == a && m.Content == "hi from a"); });
        Assert.Equal("", input.Text);

        var status = window.Get<TextBlock>("MuteStatusText");
        // In Command's syntax, 0.05 minutes is 3 seconds, so the countdown reads 00:00:0x and ends
        // on its own; "brief" is the reason. The following 5-minute mute reads 00:04:ss just after
        // it starts, with "spamming" at the end of the status.
        StandIn.Console($"mute {a} 0.05 brief");
        await Until(() => !input.IsEnabled && status.Text!.StartsWith("Muted for 00:00:0"));
        await Until(() => input.IsEnabled && !status.IsVisible);
        StandIn.Console($"mute {a} 5 spamming");
        await Until(() => !input.IsEnabled && status.Text!.StartsWith("Muted for 00:04:") && status.Text.EndsWith("spamming"));
        // unmute sets MutedUntilMs to 0 and sends type 3 only to that user's connections, which
        // re-enables the input.
        StandIn.Console($"unmute {a}");
        await Until(() => input.IsEnabled && !status.IsVisible);

        // OnChat lets 5 messages through per 5000 ms. The sixth gets RATE_LIMIT with whole seconds
        // to wait, rounded up: sent 100 ms after the first, (5000 − 100 + 999) / 1000 gives 5.
        for (int i = 0; i < 6; i++) Send("spam " + i);
        await Until(() => !input.IsEnabled && status.Text!.StartsWith("Slow down!"));

        // clear empties the history and sends type 5 to everyone. purge drops the user's history
        // lines, matching the name case-insensitively, and sends type 7 with the name so open
        // windows remove them too.
        StandIn.Console("clear");
        await Until(() => chat.Children.Count == 0);
        await other.SendChatMessageAsync("to be purged");
        await Until(() => Texts(chat).Contains("to be purged"));
        StandIn.Console($"purge {b}");
        await Until(() => !Texts(chat).Contains("to be purged"));

        // Disconnecting ends that client's read loop on the server, whose finally removes it and
        // rebroadcasts the list without it.
        other.Disconnect();
        await Until(() => ToolTip.GetTip(badge) is string tip && !tip.Contains(b));
        Close(window);
    }

    /// <summary>
    /// Runs HttpModUpdater without any window. Clearing the local mods folder and sync_meta.json
    /// makes the first sync fetch all 3 files that ListMods reports.
    /// </summary>
    [Fact]
    public async Task ModSync_DownloadsNewAndChangedMods_SkipsCurrentOnes_AndWatermarksBelnorelJar()
    {
        Ready();
        string mods = Path.Combine(LauncherDir, ".belnorel/mods"), meta = Path.Combine(LauncherDir, ".belnorel/sync_meta.json");
        if (Directory.Exists(mods)) Directory.Delete(mods, true);
        if (File.Exists(meta)) File.Delete(meta);
        var statuses = new List<string>();

        await HttpModUpdater.SyncModsAsync("Tester", statuses.Add);
        Assert.Equal("Updated 3 mod(s), 0 already current.", statuses[^1]);
        // The first sync must have written an icons_id into Belnorel.jar's
        // assets/belnorel/fonts/icons.json for the name passed in.
        using (var jar = ZipFile.OpenRead(Path.Combine(mods, "Belnorel.jar")))
        using (var icons = new StreamReader(jar.GetEntry("assets/belnorel/fonts/icons.json")!.Open()))
            Assert.Equal("VGVzdGVy", JsonDocument.Parse(icons.ReadToEnd()).RootElement.GetProperty("icons_id").GetString());

        // Nothing has changed on either side, so the second sync fetches nothing.
        await HttpModUpdater.SyncModsAsync("Tester", statuses.Add);
        Assert.Equal("All 3 mod(s) are up to date.", statuses[^1]);

        string changed = Path.Combine(DataDir, "mods/belnorel-servers.cfg");
        // ListMods hashes every file on each request, so the appended line changes only this
        // file's sha256 and only it is fetched again.
        File.AppendAllText(changed, "server.1.name=Second\n");
        await HttpModUpdater.SyncModsAsync("Tester", statuses.Add);
        Assert.Equal("Updated 1 mod(s), 2 already current.", statuses[^1]);
        Assert.Equal(File.ReadAllText(changed), File.ReadAllText(Path.Combine(mods, "belnorel-servers.cfg")));
    }

    [AvaloniaFact]
    public async Task MinecraftAccounts_AddOffline_SignInWithMicrosoft_Select_Remove()
    {
        var window = await SignedIn();
        var status = window.Get<TextBlock>("AccountStatusText");
        var list = window.Get<StackPanel>("AccountsListPanel");
        // Row counts from the end of the list, so 0 is the newest account; the second index picks
        // a button within that row.
        Button Row(int fromEnd, int button) => list.Children.OfType<Grid>().Reverse().ElementAt(fromEnd).Children.OfType<Button>().ElementAt(button);

        // Pressed with an empty name it only shows a prompt; with a name filled in it adds the
        // offline account and selects it.
        window.Get<Button>("AddOfflineButton").Press();
        Assert.Equal("Enter a name for the offline account.", status.Text);
        window.Type("OfflineNameBox", "Steve");
        window.Get<Button>("AddOfflineButton").Press();
        Assert.Equal("Steve", AccountManager.CurrentAccount!.Username);

        // The Microsoft sign-in is expected to finish as Player with a 32-digit lowercase hex UUID
        // and to leave a 9-character text on the clipboard.
        window.Get<Button>("MicrosoftLoginButton").Press();
        await Until(() => status.Text?.StartsWith("Logged in as Player") == true);
        var microsoft = AccountManager.CurrentAccount!;
        Assert.False(microsoft.IsOffline);
        Assert.Matches("^[0-9a-f]{32}$", microsoft.UUID);
        Assert.Equal(9, (await window.Clipboard!.TryGetTextAsync())!.Length);
        Assert.Equal($"● {microsoft.Username} (Microsoft)", Row(0, 0).Content);

        // The first button of the older row makes Steve current, and the ● mark moves to that row.
        Row(1, 0).Press();
        Assert.Equal("Steve", AccountManager.CurrentAccount!.Username);
        Assert.Equal("● Steve (offline)", Row(1, 0).Content);

        // The file is encrypted with this machine's id and reads back after a restart.
        Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(Path.Combine(LauncherDir, ".belnorel/accounts.json"))));
        AccountManager.LoadSaved();
        Assert.Equal("Steve", AccountManager.CurrentAccount!.Username);

        // The second button of Steve's row leaves the Microsoft account current. Asking for its
        // session then gives the same UUID with a new access token.
        Row(1, 1).Press();
        Assert.Equal(microsoft.UUID, AccountManager.CurrentAccount!.UUID);
        var refreshed = await AccountManager.GetSessionAsync();
        Assert.Equal(microsoft.UUID, refreshed.UUID);
        Assert.NotEqual(microsoft.AccessToken, refreshed.AccessToken);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Play_WithAnOfflineAccount_StartsTheGameWithTheChosenRam_AndShowsItsLog()
    {
        var window = await SignedIn();
        window.Type("OfflineNameBox", "Alex");
        window.Get<Button>("AddOfflineButton").Press();
        window.Get<NumericUpDown>("RamBox").Value = 1536;
        window.Get<ComboBox>("ActionOnPlayBox").SelectedIndex = (int)LauncherAction.Hide;
        window.Get<CheckBox>("ShowLogsCheckBox").IsChecked = true;
        LogWindow? log = null;
        // Catches the LogWindow the launcher opens. Disposing the subscription at the end of the
        // test removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<LogWindow>((w, _) => log = w);

        window.Get<Button>("PlayButton").Press();
        // With Hide chosen, the main window is expected to vanish while the game runs. The 60
        // passed to Until allows more time for the start and the exit.
        await Until(() => log != null && !window.IsVisible, 60);
        var text = log!.Get<TextBox>("LogTextBox");
        await Until(() => log!.Get<TextBlock>("ExitCodeText").Text == "Exit code: 0" && text.Text!.Contains("Stopping!"), 60);
        // The log must keep multi-line entries, such as the warning followed by its indented
        // exception line, mark stderr lines with [ERR], and show the 1536 MB heap as -Xmx1536M.
        foreach (var expected in new[]
        {
            "[Render thread/INFO]: Setting user: Alex", "maximum heap -Xmx1536M", "Found mod file Belnorel.jar", "Launcher token passed",
            "[Render thread/WARN]: Failed to load the realms news feed\n    java.lang.IllegalStateException", "[ERR] OpenGL"
        })
            Assert.Contains(expected, text.Text);
        Assert.DoesNotContain("log4j", text.Text);

        // After the game exits with code 0 the main window comes back and reports that the game
        // closed.
        await Until(() => window.IsVisible && window.Get<TextBlock>("PlayStatusText").Text == "Game closed.");
        log!.Close();
        Close(window);
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task StartupSoundPlays_AndTheWebButtonsOpenTheBrowser_AFailureDoingNothing()
    {
        // Fake aplay and xdg-open shell scripts append their name and arguments to the calls file.
        // Putting their folder first on PATH makes the launcher run them. This relies on Unix file
        // modes, so the test does not run on Windows.
        string bin = Directory.CreateTempSubdirectory().FullName, calls = Path.Combine(bin, "calls");
        foreach (var tool in new[] { "aplay", "xdg-open" })
        {
            File.WriteAllText(Path.Combine(bin, tool), $"#!/bin/sh\necho {tool} \"$@\" >> {calls}\n");
            File.SetUnixFileMode(Path.Combine(bin, tool), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // Unmuted before SignedIn so the startup sound goes through aplay, then muted again so
        // nothing else plays.
        SettingsManager.Current.IsMuted = false;
        try
        {
            var window = await SignedIn();
            SettingsManager.Current.IsMuted = true;
            window.ClickText("Website");
            window.ClickText("Community");
            // Three calls: the sound plus one per button. Order sorts them because the launches
            // may finish in any order; sorted, aplay comes first and the community link comes
            // before the website.
            await Until(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 3);
            Assert.Equal(new[]
            {
                "aplay -q " + Path.Combine(Path.GetTempPath(), "belnorel_startup.wav"),
                "xdg-open https://invite.example/community", "xdg-open https://website.example/"
            }, File.ReadAllLines(calls).Order());

            // With PATH pointing at a missing folder, xdg-open cannot be found, and clicking must
            // leave the window open.
            Environment.SetEnvironmentVariable("PATH", bin + "/none");
            window.ClickText("Website");
            Assert.True(window.IsVisible);
            Close(window);
        }
        finally
        {
            // PATH and the mute flag are restored so later tests use the real tools and stay
            // silent.
            Environment.SetEnvironmentVariable("PATH", path);
            SettingsManager.Current.IsMuted = true;
        }
    }

    [AvaloniaFact]
    public void MuteAndSettings_SurviveARestart()
    {
        var window = Launcher();
        // Needs no sign-in: the date label starts with today's date.
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), window.Get<TextBlock>("DateText").Text);
        var mute = window.Get<Button>("MuteButton");
        // Starting muted, the first press unmutes and the second mutes again. Load reads the saved
        // settings each time, showing every press is saved at once.
        mute.Press();
        Assert.False(SettingsManager.Load().IsMuted);
        Assert.Equal("🔊", mute.Content);
        mute.Press();
        Assert.True(SettingsManager.Load().IsMuted);

        // Changing the RAM and the action on Play is saved right away, while the server address
        // keeps the value the tests rely on.
        window.Get<NumericUpDown>("RamBox").Value = 3072;
        window.Get<ComboBox>("ActionOnPlayBox").SelectedIndex = (int)LauncherAction.KeepOpen;
        var saved = SettingsManager.Load();
        Assert.Equal((3072, LauncherAction.KeepOpen, "127.0.0.1"), (saved.RamMb, saved.ActionOnPlay, saved.ServerAddress));
        Close(window);
    }
}
