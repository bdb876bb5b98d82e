/*
 * Builds the launcher's main window. Its constructor hooks up the chat client's events, the
 * sign-in and chat buttons and the settings controls, starts a one-second timer, and then restores
 * a saved session without awaiting it. Screens are switched by hiding every panel and showing one.
 * After a restored session, the mods are synced before Play is enabled. Chat lines become small
 * controls added to ChatMessagesPanel, and each add first sets a flag for that panel's
 * collection-changed handler. The Minecraft account list is rebuilt from AccountManager after each
 * change, and the RAM and play-action settings are written to disk on every change.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorbeFen.Network;

namespace TorbeFen;

public partial class MainWindow : Window
{
    private readonly IrcTcpClient _ircClient = new();
    /// <summary>
    /// HardwareIDHelper caches its hash in a static field, so every window and every other caller
    /// gets the same value.
    /// </summary>
    private readonly string _currentHwid = HardwareIDHelper.GetSecureHardwareId();
    private string _licenseUsername = "";
    /// <summary>
    /// Chooses both the rank title and RankBrush's colour on the profile; it is set only after a
    /// successful connect.
    /// </summary>
    private byte _licenseRankId;
    private string _pendingVerificationEmail = "";
    private string _pendingResetEmail = "";
    /// <summary>
    /// Unix ms when a temporary mute ends; -1 when there is none or the mute is permanent.
    /// </summary>
    private long _muteExpiryMs = -1;
    private string _muteReasonText = "";
    /// <summary>
    /// Unix ms when the chat rate limit ends, and 0 when there is none. UpdateMuteStatusUI sets it
    /// back to 0 once the limit has passed.
    /// </summary>
    private long _rateLimitExpiryMs;
    /// <summary>
    /// Each chat add sets this to true just before adding the child, so the CollectionChanged
    /// handler hooked in the constructor already sees it when the add raises that event.
    /// </summary>
    private bool _autoScrollToBottom;
    private int _ramMb = SettingsManager.Current.RamMb;

    public MainWindow()
    {
        // Must run first, because it loads the XAML that creates every named control used below.
        InitializeComponent();

        _ircClient.OnChatMessage += OnIrcMessageReceived;
        _ircClient.OnUserListUpdated += OnIrcOnlineCountChanged;
        _ircClient.OnChatRefreshRequired += OnIrcHistoryLoaded;
        _ircClient.OnError += OnIrcError;
        _ircClient.OnDisconnected += OnIrcDisconnected;
        _ircClient.OnMuteChanged += OnIrcMuteReceived;
        _ircClient.OnConnected += OnIrcConnected;
        ChatMessagesPanel.Children.CollectionChanged += OnChatMessagesCollectionChanged;

        RegisterSubmitButton.Click += async (s, e) => await RegisterButton_OnClick(s, e);
        VerifySubmitButton.Click += async (s, e) => await VerifyButton_OnClick(s, e);
        ResetPasswordSubmitButton.Click += async (s, e) => await ResetPasswordButton_OnClick(s, e);
        LoginSubmitButton.Click += async (_, _) => await SubmitLoginAsync();
        ForgotPasswordSubmitButton.Click += async (_, _) => await SubmitForgotPasswordAsync();
        ChangePasswordSubmitButton.Click += async (_, _) => await SubmitChangePasswordAsync();
        IrcSendButton.Click += async (_, _) => await SendChatMessageAsync();
        IrcInputBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await SendChatMessageAsync();
        };

        // Set before the handlers are attached, so showing the saved values saves nothing.
        RamBox.Value = _ramMb;
        ActionOnPlayBox.SelectedIndex = (int)SettingsManager.Current.ActionOnPlay;
        RamBox.ValueChanged += RamBox_ValueChanged;
        ActionOnPlayBox.SelectionChanged += ActionOnPlayBox_SelectionChanged;

        // DispatcherTimer ticks on the UI thread, so HandleTimerTick may touch controls directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += HandleTimerTick;
        timer.Start();
        HandleTimerTick(null, EventArgs.Empty);

        UpdateMuteButtonIcon();
        AudioHelper.PlayStartup();
        // Loaded before RestoreSessionAsync starts, so the saved accounts are already there when a
        // restored session reaches ShowMainPanel and RefreshAccountsList.
        AccountManager.LoadSaved();
        // Both tasks are discarded rather than awaited, so the constructor returns at once while
        // the changelog loads and the session is restored.
        _ = LoadChangelogAsync();
        _ = RestoreSessionAsync();
    }

    /// <summary>
    /// A saved session token signs in again; without one, or when it is refused, the login panel
    /// opens with the saved e-mail.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        string token = SettingsManager.Current.SavedSessionToken;
        if (!string.IsNullOrEmpty(token))
        {
            StatusText.Text = "Connecting...";
            var result = await _ircClient.ConnectAsync(token, _currentHwid, SettingsManager.Current.ServerAddress, 6697);
            if (result.Success)
            {
                _licenseUsername = result.Username;
                _licenseRankId = result.RankId;
                // Returns without showing the login panel; SyncModsAndShowMainPanel has already
                // switched to MainPanel in its first step.
                await SyncModsAndShowMainPanel();
                return;
            }
            // A refused or failed token falls through to the login panel, and the saved token is
            // left in the settings.
            StatusText.Text = "Not connected";
        }
        LoginEmailBox.Text = SettingsManager.Current.SavedEmail;
        ShowLoginPanel();
    }

    private void OnIrcConnected()
    {
        // Post queues the change on the UI thread, because Avalonia controls may only be touched
        // there and this event may be raised from elsewhere.
        Dispatcher.UIThread.Post(() =>
        {
            StatusText.Text = "Connected";
            StatusText.Foreground = new SolidColorBrush(Color.Parse("#44CC44"));
        });
    }

    #region Panels

    /// <summary>
    /// UpdateRequiredPanel is left alone: it lies over the others and stays once shown.
    /// </summary>
    private void HideAllPanels()
    {
        foreach (var panel in new Control[] { LoginPanel, RegisterPanel, VerifyPanel, ForgotPasswordPanel, ResetPasswordPanel, ChangePasswordPanel, MainPanel })
            panel.IsVisible = false;
    }

    private void ShowPanel(Control panel)
    {
        // Hiding every panel first leaves exactly one of them visible.
        HideAllPanels();
        panel.IsVisible = true;
    }

    private void ShowLoginPanel() => ShowPanel(LoginPanel);

    private void ShowVerifyPanel() => ShowPanel(VerifyPanel);

    private void ShowMainPanel()
    {
        ProfileNameText.Text = _licenseUsername;
        ProfileRankText.Text = IrcTcpClient.RankTitle(_licenseRankId);
        ProfileRankText.Foreground = RankBrush(_licenseRankId);
        RefreshAccountsList();
        ShowPanel(MainPanel);
    }

    private async Task SyncModsAndShowMainPanel()
    {
        ShowMainPanel();
        // Play stays disabled from here until the sync ends or fails, so the game cannot be
        // started while the mods are being synced.
        PlayButton.IsEnabled = false;
        DownloadProgressBar.Value = 0;
        DownloadProgressBar.IsVisible = true;
        try
        {
            await HttpModUpdater.SyncModsAsync(_licenseUsername, OnDownloadStatusChanged, OnDownloadProgressChanged);
        }
        catch (Exception ex)
        {
            // A failed sync is shown only as a status line; Play is still turned back on below.
            OnDownloadStatusChanged("Mod sync failed: " + ex.Message);
        }
        // Posted after the sync's own status and progress posts, so it runs after them.
        Dispatcher.UIThread.Post(() =>
        {
            DownloadProgressBar.IsVisible = false;
            PlayButton.IsEnabled = true;
        });
    }

    private static bool IsNewerThanLauncher(string? version)
    {
        var current = typeof(MainWindow).Assembly.GetName().Version!;
        return Version.TryParse(version, out var v)
               && new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) > new Version(current.Major, current.Minor, Math.Max(current.Build, 0));
    }

    private void ShowRegister_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        RegisterErrorText.Text = "";
        ShowPanel(RegisterPanel);
    }

    private void ShowForgotPassword_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        ForgotPasswordEmailBox.Text = LoginEmailBox.Text;
        ForgotPasswordErrorText.Text = "";
        ShowPanel(ForgotPasswordPanel);
    }

    private void BackToLogin_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        ShowLoginPanel();
    }

    private void ShowChangePassword_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        ChangePasswordOldBox.Text = "";
        ChangePasswordNewBox.Text = "";
        ChangePasswordConfirmBox.Text = "";
        ChangePasswordErrorText.Text = "";
        ShowPanel(ChangePasswordPanel);
    }

    private void BackToMain_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        ShowMainPanel();
    }

    #endregion

    #region Chat

    private static IBrush RankBrush(byte rankId) => new SolidColorBrush(Color.Parse(rankId switch
    {
        3 => "#FF5555",
        2 => "#55AAFF",
        1 => "#FFAA00",
        _ => "#AAAAAA"
    }));

    private void AddChatMessageToUI(IrcMessage msg)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(new TextBlock { Text = IrcTcpClient.RankTitle(msg.RankId), FontSize = 9, FontWeight = FontWeight.Bold, Foreground = RankBrush(msg.RankId), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock { Text = msg.Sender, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#EEDDDD")) });
        header.Children.Add(new TextBlock { Text = msg.Timestamp, FontSize = 10, Foreground = new SolidColorBrush(Color.Parse("#886666")), VerticalAlignment = VerticalAlignment.Center });

        var row = new StackPanel { Spacing = 2 };
        row.Children.Add(header);
        row.Children.Add(new TextBlock { Text = msg.Content, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#CCCCCC")) });

        _autoScrollToBottom = true;
        ChatMessagesPanel.Children.Add(row);
    }

    private void AddSystemMessageToUI(string text)
    {
        _autoScrollToBottom = true;
        ChatMessagesPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#CC8844"))
        });
    }

    private async Task SendChatMessageAsync()
    {
        // A null box counts as empty, and whitespace-only text sends nothing and leaves the box
        // unchanged.
        string text = IrcInputBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return;
        // The box is cleared before the send, so text that fails to send is lost and only the
        // error appears in the chat.
        IrcInputBox.Text = "";
        try
        {
            await _ircClient.SendChatMessageAsync(text);
        }
        catch (Exception ex)
        {
            AddSystemMessageToUI("Error: " + ex.Message);
        }
    }

    private void UpdateMuteStatusUI()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A mute takes precedence over the rate limit: while muted, neither rate-limit branch is
        // reached.
        if (_ircClient.IsMuted)
        {
            // Only a temporary mute (expiry above 0) can run out here. With -1, the permanent text
            // below is shown on every call.
            if (_muteExpiryMs > 0 && now >= _muteExpiryMs)
            {
                // Its OnMuteChanged event turns the input back on.
                _ircClient.ClearMute();
                return;
            }
            // For example, 90 500 ms left shows "Muted for 00:01:30".
            MuteStatusText.Text = _muteExpiryMs > 0
                ? $"Muted for {TimeSpan.FromMilliseconds(_muteExpiryMs - now):hh\\:mm\\:ss}. Reason: {_muteReasonText}"
                : $"Permanently muted. Reason: {_muteReasonText}";
            MuteStatusText.IsVisible = true;
        }
        else if (_rateLimitExpiryMs > now)
        {
            IrcInputBox.IsEnabled = false;
            IrcSendButton.IsEnabled = false;
            // Seconds are rounded up: 1 500 ms left gives (1500 + 999) / 1000 = 2, and 1 ms gives
            // 1, so "0s" is never shown.
            MuteStatusText.Text = $"Slow down! You can write again in {(_rateLimitExpiryMs - now + 999) / 1000}s.";
            MuteStatusText.IsVisible = true;
        }
        else if (_rateLimitExpiryMs > 0)
        {
            // Runs once after the limit passes; setting 0 makes later calls skip both rate-limit
            // branches.
            _rateLimitExpiryMs = 0;
            IrcInputBox.IsEnabled = true;
            IrcSendButton.IsEnabled = true;
            MuteStatusText.IsVisible = false;
        }
    }

    #endregion

    #region Minecraft accounts and settings

    private void RefreshAccountsList()
    {
        AccountsListPanel.Children.Clear();
        var accounts = AccountManager.SavedAccounts;
        if (accounts.Count == 0)
            AccountsListPanel.Children.Add(new TextBlock { Text = "No Minecraft account yet.", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#886666")) });

        for (int i = 0; i < accounts.Count; i++)
        {
            // Each pass takes its own copy, because otherwise the lambdas would all share i and
            // see accounts.Count by the time they run.
            int index = i;
            var account = accounts[i];
            bool current = account == AccountManager.CurrentAccount;

            var select = new Button
            {
                Content = $"{(current ? "● " : "")}{account.Username} ({(account.IsOffline ? "offline" : "Microsoft")})",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 12,
                FontWeight = current ? FontWeight.Bold : FontWeight.Normal
            };
            select.Classes.Add("ghost");
            select.Click += (_, _) =>
            {
                AudioHelper.PlayClick();
                AccountManager.SelectAccount(index);
                RefreshAccountsList();
            };

            var remove = new Button { Content = "✕", FontSize = 11 };
            remove.Classes.Add("ghost");
            remove.Click += (_, _) =>
            {
                AudioHelper.PlayClick();
                AccountManager.RemoveAccount(index);
                RefreshAccountsList();
            };
            Grid.SetColumn(remove, 2);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,Auto") };
            row.Children.Add(select);
            row.Children.Add(remove);
            AccountsListPanel.Children.Add(row);
        }
    }

    private void AddOffline_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        string name = OfflineNameBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            AccountStatusText.Text = "Enter a name for the offline account.";
            return;
        }
        AccountManager.SetOffline(name);
        OfflineNameBox.Text = "";
        AccountStatusText.Text = $"Offline account {name} added.";
        RefreshAccountsList();
    }

    private async void MicrosoftLogin_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        // Disabled while signing in, so a second click cannot start a second login; it is turned
        // back on below after success or failure.
        MicrosoftLoginButton.IsEnabled = false;
        try
        {
            await AccountManager.LoginMicrosoftAsync(
                status => Dispatcher.UIThread.Post(() => AccountStatusText.Text = status),
                code => Dispatcher.UIThread.InvokeAsync(() => Clipboard?.SetTextAsync(code) ?? Task.CompletedTask));
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => AccountStatusText.Text = ex.Message);
        }
        MicrosoftLoginButton.IsEnabled = true;
        RefreshAccountsList();
    }

    private void RamBox_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box gives null and is ignored, which keeps the last value. The cast drops any
        // fraction, so 4096.7 becomes 4096.
        if (e.NewValue is not { } value) return;
        _ramMb = (int)value;
        SettingsManager.Current.RamMb = _ramMb;
        SettingsManager.Save();
    }

    private void ActionOnPlayBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected. Otherwise it maps to LauncherAction by
        // order: 0 is Close, 1 is Hide, 2 is KeepOpen.
        if (ActionOnPlayBox.SelectedIndex < 0) return;
        SettingsManager.Current.ActionOnPlay = (LauncherAction)ActionOnPlayBox.SelectedIndex;
        SettingsManager.Save();
    }

    #endregion
}
