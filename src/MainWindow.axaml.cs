/*
 * The main window's code-behind handles its own title-bar dragging and buttons, a persisted mute
 * toggle, and events raised by an IRC chat client and a game/download manager. Most event handlers
 * run off the UI thread, so they wrap their control updates in Dispatcher.UIThread.Post. Mute and
 * rate-limit state is held in the fields _muteExpiryMs, _rateLimitExpiryMs and _muteReasonText,
 * and UpdateMuteStatusUI reads them. HandleTimerTick calls UpdateMuteStatusUI on every tick so
 * that countdowns refresh. Chat auto-scroll is a one-shot flag that the next collection change
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorbeFen.Network;
using Avalonia.Threading;
using CmlLib.Core;
using CmlLib.Core.Auth.Microsoft;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace TorbeFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves to a ".belnorel/mods" folder under the user's roaming application-data directory.
    /// </summary>
    private static readonly string BelnorelModsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ".belnorel", "mods");
    /// <summary>
    /// The flag is cleared after a single scroll, so only the first change after it is set jumps to
    /// the bottom. Later messages leave the user's scroll position alone until something sets the
    /// flag again.
    /// </summary>
    private void OnChatMessagesCollectionChanged(object? s, EventArgs e)
    {
        if (_autoScrollToBottom)
        {
            _autoScrollToBottom = false;
            ChatScrollViewer.ScrollToEnd();
        }
    }

    #region Custom Window Buttons

    private void TopBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag, and BeginMoveDrag lets the platform move the
        // window.
        var props = e.GetCurrentPoint(this).Properties;
        if (props.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void Root_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicking anywhere other than a text field drops keyboard focus. TextPresenter is
        // excluded too, because a click inside a TextBox's text area can report the presenter as
        // its source.
        if (e.Source is not TextBox && e.Source is not TextPresenter)
        {
            TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
        }
    }

    private void Minimize_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        this.WindowState = WindowState.Minimized;
    }

	private void Close_Click(object? sender, RoutedEventArgs e)
	{
		AudioHelper.PlayClick();
		this.Close();
	}
	private void ShowUpdateRequired()
	{
		HideAllPanels();
		UpdateRequiredPanel.IsVisible = true;
	}

	private void OpenWebsite_Click(object? sender, RoutedEventArgs e)
	{
		AudioHelper.PlayClick();
		try
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = "https://website.example/",
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	private void OpenDiscord_Click(object? sender, RoutedEventArgs e)
	{
		AudioHelper.PlayClick();
		try
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = "https://invite.example/community",
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	private void Mute_Click(object? sender, RoutedEventArgs e)
	{
		// The flipped value is saved before the icon is refreshed, so the icon always reflects the
		// persisted setting.
		SettingsManager.Current.IsMuted = !SettingsManager.Current.IsMuted;
		SettingsManager.Save();
		UpdateMuteButtonIcon();
		AudioHelper.PlayClick();
	}

    private void UpdateMuteButtonIcon()
    {
        if (MuteButton != null)
            MuteButton.Content = SettingsManager.Current.IsMuted ? "🔇" : "🔊";
    }

    #endregion

    private void HandleTimerTick(object? s, EventArgs e)
    {
        // The format puts two spaces between the date and the 24-hour time.
        if (DateText != null) DateText.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm");
        UpdateMuteStatusUI();
    }

    #region IRC Event Handlers (entry points from background threads)

    private void OnIrcMessageReceived(IrcMessage msg)
    {
        Dispatcher.UIThread.Post(() => { AddChatMessageToUI(msg); });
    }

    private void OnIrcOnlineCountChanged(List<string>? users, int count)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IrcOnlineCountText.Text = $"{count} online";
            if (users != null && users.Count > 0)
            {
                // Each user name appears on its own line in the badge tooltip.
                ToolTip.SetTip(IrcOnlineBadge, string.Join("\n", users));
            }
            else
            {
                ToolTip.SetTip(IrcOnlineBadge, "No users online");
            }
        });
    }

    private void OnIrcHistoryLoaded()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The panel is cleared before the full history is replayed, so messages already shown
            // are not duplicated.
            ChatMessagesPanel.Children.Clear();
            foreach (var msg in _ircClient.GetMessages())
            {
                AddChatMessageToUI(msg);
            }
        });
    }

    private void OnIrcError(string error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // "RATE_LIMIT:" is 11 characters long, so Substring(11) is the seconds count. For
            // example, "RATE_LIMIT:5" sets the expiry to now plus 5000 ms. A non-numeric suffix
            // falls through to the generic error branch.
            if (error.StartsWith("RATE_LIMIT:") && int.TryParse(error.Substring(11), out int remaining))
            {
                _rateLimitExpiryMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (remaining * 1000);
                UpdateMuteStatusUI();
            }
            else if (error == "You are sending messages too fast. Slow down!")
            {
                // This plain-text server warning carries no duration, so a fixed 3-second cooldown
                // is applied.
                _rateLimitExpiryMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3000L;
                UpdateMuteStatusUI();
            }
            else
            {
                AddSystemMessageToUI("Error: " + error);
            }
        });
    }

    private void OnIrcMuteStatus(bool muted, string content)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (muted)
            {
                // Content is pipe-separated as type|expiry|reason. For example, "temp|<unix
                // ms>|spam" gives a timed mute with reason "spam". With fewer than three parts,
                // the whole content is used as the reason.
                string[] parts = content.Split('|');
                string type = parts.Length > 0 ? parts[0] : "permanent";
                string reason = parts.Length > 2 ? parts[2] : content;
                IrcInputBox.IsEnabled = false;
                IrcSendButton.IsEnabled = false;
                IrcInputBox.Watermark = $"You are muted.";
                if (type == "temp" && parts.Length > 1)
                {
                    // If a temp mute's expiry fails to parse, the previous expiry and reason stay
                    // as they were, while input remains disabled.
                    if (long.TryParse(parts[1], out long expiresAt))
                    {
                        _muteExpiryMs = expiresAt;
                        _muteReasonText = reason;
                    }
                }
                else
                {
                    _muteExpiryMs = -1; // permanent
                    _muteReasonText = reason;
                }
                UpdateMuteStatusUI();
            }
            else
            {
                // Unmuting resets the expiry to -1, hides the status line and re-enables input.
                _muteExpiryMs = -1;
                IrcInputBox.IsEnabled = true;
                IrcSendButton.IsEnabled = true;
                IrcInputBox.Watermark = "Type a message...";
                if (MuteStatusText != null) MuteStatusText.IsVisible = false;
            }
        });
    }

    private void OnIrcDisconnected()
    {
        Dispatcher.UIThread.Post(() =>
        {
            StatusText.Text = "Disconnected";
            // A red foreground marks the lost connection.
            StatusText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#CC4444"));
            AddSystemMessageToUI("Connection lost.");
        });
    }

    #endregion

    #region GameManager Event Handlers

    private void OnGameManagerStatusChanged(string progressText)
    {
        Dispatcher.UIThread.Post(() =>
        {
            PlayStatusText.Text = progressText;
        });
    }

    private void OnGameManagerProgressChanged(double progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            DownloadProgressBar.Value = progress;
        });
    }

    /// <summary>
    /// Unlike the neighbouring handlers, this writes the bar directly without posting, so it must
    /// be raised on the UI thread.
    /// </summary>
    private void OnGameManagerProgressReset()
    {
        DownloadProgressBar.Value = 0;
    }

    private void OnDownloadStatusChanged(string status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            PlayStatusText.Text = status;
        });
    }

    private void OnDownloadProgressChanged(double progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            DownloadProgressBar.Value = progress;
        });
    }

    /// <summary>
    /// Re-shows the launcher window and re-enables Play once the game process ends.
    /// </summary>
    private void OnGameProcessExited(object? s, EventArgs ev)
    {
        Dispatcher.UIThread.Post(() =>
        {
            this.Show();
            PlayButton.IsEnabled = true;
            PlayStatusText.Text = "Game closed.";
        });
    }

    /// <summary>
    /// This overload also skips the dispatcher, so its caller must already be on the UI thread.
    /// </summary>
    private void OnGameProcessExited()
    {
        this.Show();
        PlayButton.IsEnabled = true;
        PlayStatusText.Text = "Game closed.";
    }

    #endregion
}
