/*
 * Handles the window's network-driven screens: the IRC mute state, the changelog list fetched from
 * the configured server, and the login, change-password and forgot-password forms. The three form
 * handlers follow one pattern. They validate input, disable the submit button, show a grey
 * progress message, POST JSON to the server on port 8081, and re-enable the button in a finally
 * block. Results and errors go back into each form's error text. Login also stores the returned
 * session token and connects IRC. Change password sends that stored token. Forgot password records
 * the email and switches to the reset panel.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorbeFen.Network;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.ProcessBuilder;
using XboxAuthNet.Game;

namespace TorbeFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Applies a mute or unmute pushed by the IRC client, updating the input controls and the mute
    /// fields that UpdateMuteStatusUI reads.
    /// </summary>
    private void OnIrcMuteReceived(bool muted, string content)
    {
        // Post queues the body onto the UI thread, where the controls may be touched, and returns
        // without waiting for it.
        Dispatcher.UIThread.Post(() =>
        {
            if (muted)
            {
                // Format: "type|expiry|reason"
                var parts = content.Split('|', 3);
                // Split always returns at least one element, so content with no '|' becomes the
                // whole mute type. Example: "temp|12345|spam" gives type "temp", expiry "12345"
                // and reason "spam".
                string muteType = parts.Length > 0 ? parts[0] : "permanent";
                // With fewer than three parts the reason falls back to the entire raw content,
                // separators included.
                string reason = parts.Length > 2 ? parts[2] : content;

                IrcInputBox.IsEnabled = false;
                IrcSendButton.IsEnabled = false;
                IrcInputBox.Watermark = $"You are muted.";

                // Only a "temp" mute whose second field parses as a long stores an expiry. A
                // "temp" mute with a non-numeric expiry is handled like any other mute type.
                if (muteType == "temp" && parts.Length > 1 && long.TryParse(parts[1], out long expiryMs))
                {
                    _muteExpiryMs = expiryMs;
                    _muteReasonText = reason;
                }
                else
                {
                    // Any mute without a parsed expiry stores -1, the same value the unmute branch
                    // writes.
                    _muteExpiryMs = -1;
                    _muteReasonText = reason;
                }
                UpdateMuteStatusUI();
            }
            else
            {
                _muteExpiryMs = -1;
                //  Unmuted
                IrcInputBox.IsEnabled = true;
                IrcSendButton.IsEnabled = true;
                IrcInputBox.Watermark = "Type a message...";
                // Unmuting only hides the status text. _muteReasonText keeps its last value.
                if (MuteStatusText != null) MuteStatusText.IsVisible = false;
            }
        });
    }

    /// <summary>
    /// Fetches the changelog JSON with a 5-second timeout and rebuilds ChangelogListPanel with one
    /// bordered card per entry. Any failure, including a failed build step, replaces the list with
    /// a single error line.
    /// </summary>
    private async Task LoadChangelogAsync()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ChangelogListPanel.Children.Clear();
            ChangelogListPanel.Children.Add(new TextBlock
            {
                Text = "Loading updates...",
                Foreground = new SolidColorBrush(Color.Parse("#888888"))
            });
        });

        try
        {
            using var httpClient = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
            // GetStringAsync throws on a non-success status or timeout, and the exception is shown
            // by the catch below.
            var json = await httpClient.GetStringAsync($"https://{SettingsManager.Current.ServerAddress}:8081/client_changelog.json");

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            
            // Awaited so the document is still alive while the UI thread reads it.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ChangelogListPanel.Children.Clear();

                // A root that is not an array clears the list and shows only the format error; no
                // entries are built.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    ChangelogListPanel.Children.Add(new TextBlock
                    {
                        Text = "Invalid format from server.",
                        Foreground = new SolidColorBrush(Color.Parse("#FF4444"))
                    });
                    return;
                }

                // Iterate over entries array
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    var pill = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#08FFFFFF")),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        BorderBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF")),
                        BorderThickness = new Thickness(1)
                    };

                    var stack = new StackPanel { Spacing = 10 };

                    // The version takes the remaining width, and the date sits at its natural
                    // width in the right column.
                    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    // GetString returns null for a JSON null, which makes the heading read
                    // "Version " with nothing after it.
                    var verText = entry.TryGetProperty("version", out var verEl) ? verEl.GetString() : "Unknown";
                    // Each entry is checked on its own, so ShowUpdateRequired can run once for
                    // every entry that IsNewerThanLauncher reports as newer.
                    if (IsNewerThanLauncher(verText)) ShowUpdateRequired();
                    var versionText = new TextBlock
                    {
                        Text = $"Version {verText}",
                        FontSize = 18,
                        FontWeight = FontWeight.Black,
                        Foreground = new SolidColorBrush(Color.Parse("#FF5555"))
                    };
                    Grid.SetColumn(versionText, 0);

                    // A missing date yields an empty header cell. A non-string value makes
                    // GetString throw, which faults the awaited InvokeAsync and reaches the outer
                    // catch.
                    var dateStr = entry.TryGetProperty("date", out var dateEl) ? dateEl.GetString() : "";
                    var dateText = new TextBlock
                    {
                        Text = dateStr,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.Parse("#AA8888")),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(dateText, 1);

                    header.Children.Add(versionText);
                    header.Children.Add(dateText);
                    stack.Children.Add(header);

                    // Summary component
                    var sumStr = entry.TryGetProperty("summary", out var sumEl) ? sumEl.GetString() : "";
                    var summaryText = new TextBlock
                    {
                        Text = sumStr,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.Parse("#CCCCCC"))
                    };
                    stack.Children.Add(summaryText);

                    // Individual change rows
                    if (entry.TryGetProperty("changes", out var changesEl) && changesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        // A missing or non-array "changes" value leaves the card with only its
                        // header and summary.
                        foreach (var change in changesEl.EnumerateArray())
                        {
                            string type = change.TryGetProperty("type", out var tEl) ? (tEl.GetString() ?? "") : "";
                            string text = change.TryGetProperty("text", out var txEl) ? (txEl.GetString() ?? "") : "";

                            // Type matching is exact and case-sensitive, so "add" or any unknown
                            // type gets the grey badge.
                            Color badgeColor = Color.Parse("#888888");
                            if (type == "ADD") badgeColor = Color.Parse("#44CC44");
                            else if (type == "CHANGE") badgeColor = Color.Parse("#CC8844");
                            else if (type == "FIX") badgeColor = Color.Parse("#55AAFF");
                            else if (type == "REMOVE") badgeColor = Color.Parse("#CC4444");

                            var row = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                Margin = new Thickness(0, 4, 0, 0)
                            };

                            var tag = new Border
                            {
                                Background = new SolidColorBrush(Color.FromArgb(40, badgeColor.R, badgeColor.G, badgeColor.B)),
                                CornerRadius = new CornerRadius(4),
                                Padding = new Thickness(6, 2),
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 10, 0),
                                Child = new TextBlock
                                {
                                    Text = type,
                                    FontSize = 9,
                                    FontWeight = FontWeight.Bold,
                                    Foreground = new SolidColorBrush(badgeColor)
                                }
                            };

                            var txtBlock = new TextBlock
                            {
                                Text = text,
                                FontSize = 13,
                                Foreground = new SolidColorBrush(Color.Parse("#DDDDDD")),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap
                            };

                            Grid.SetColumn(tag, 0);
                            Grid.SetColumn(txtBlock, 1);

                            row.Children.Add(tag);
                            row.Children.Add(txtBlock);
                            stack.Children.Add(row);
                        }
                    }

                    pill.Child = stack;
                    // Cards are appended in array order, so the server's ordering is the display
                    // order.
                    ChangelogListPanel.Children.Add(pill);
                }
            });
        }
        catch (Exception ex)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Clearing here also removes any cards already added before an exception in the
                // build loop.
                ChangelogListPanel.Children.Clear();
                ChangelogListPanel.Children.Add(new TextBlock
                {
                    Text = $"Failed to load changelog structure: {ex.Message}",
                    Foreground = new SolidColorBrush(Color.Parse("#FF4444"))
                });
            });
        }
    }

    // ── Change password ─────────────────────────────────────────────────────

    private async Task SubmitChangePasswordAsync()
    {
        // Null box text is treated as empty so the checks below need no null handling.
        string oldPw = ChangePasswordOldBox.Text ?? "";
        string newPw = ChangePasswordNewBox.Text ?? "";
        string confirm = ChangePasswordConfirmBox.Text ?? "";

        // An empty confirmation is not tested here. It still fails at the mismatch check, because
        // the new password is non-empty by then.
        if (string.IsNullOrEmpty(oldPw) || string.IsNullOrEmpty(newPw))
        {
            ChangePasswordErrorText.Text = "Please fill in all fields.";
            ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            return;
        }
        // The length check counts UTF-16 code units, so "abcdefgh" passes at exactly 8.
        if (newPw.Length < 8)
        {
            ChangePasswordErrorText.Text = "New password must be at least 8 characters.";
            ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            return;
        }
        if (newPw != confirm)
        {
            ChangePasswordErrorText.Text = "Passwords do not match.";
            ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            return;
        }

        AudioHelper.PlayClick();
        // Validation returns before this point, so the button is disabled only when a request is
        // actually sent; finally re-enables it on success, error and exception.
        ChangePasswordSubmitButton.IsEnabled = false;
        ChangePasswordErrorText.Text = "Updating password...";
        ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

        try
        {
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                token = SettingsManager.Current.SavedSessionToken,
                oldPassword = oldPw,
                newPassword = newPw
            });
            var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/change_password", content);
            var result = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                ShowMainPanel();
            }
            else
            {
                // On a failure status the raw response body is shown as the error, or a generic
                // message if the body is blank.
                ChangePasswordErrorText.Text = string.IsNullOrWhiteSpace(result) ? "Change password failed." : result;
                ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
        }
        catch (Exception ex)
        {
            ChangePasswordErrorText.Text = "Network error: " + ex.Message;
            ChangePasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
        }
        finally
        {
            ChangePasswordSubmitButton.IsEnabled = true;
        }
    }

    // ── Forgot password ─────────────────────────────────────────────────────

    private async Task SubmitForgotPasswordAsync()
    {
        // The email is trimmed before use. An empty result returns silently with no message and no
        // request.
        var email = ForgotPasswordEmailBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(email)) return;
        AudioHelper.PlayClick();
        ForgotPasswordSubmitButton.IsEnabled = false;
        ForgotPasswordErrorText.Text = "Sending reset code...";
        ForgotPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

        try
        {
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");
            // The anonymous object serialises with the property name "email".
            var payload = System.Text.Json.JsonSerializer.Serialize(new { email });
            var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/forgot_password", content);

            // Only the status is checked; the response body is never read.
            if (response.IsSuccessStatusCode)
            {
                // Records which address the code went to, and clears the reset form so values from
                // an earlier attempt do not carry over.
                _pendingResetEmail = email;
                ResetPasswordCodeBox.Text = "";
                ResetPasswordNewBox.Text = "";
                ResetPasswordConfirmBox.Text = "";
                ResetPasswordErrorText.Text = "";
                // The reset panel is shown after HideAllPanels, so it ends up as the only visible
                // panel.
                HideAllPanels();
                if (ResetPasswordPanel != null) ResetPasswordPanel.IsVisible = true;
            }
            else
            {
                ForgotPasswordErrorText.Text = "Failed to send reset code.";
                ForgotPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
        }
        catch (Exception ex)
        {
            ForgotPasswordErrorText.Text = "Network error: " + ex.Message;
            ForgotPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
        }
        finally
        {
            ForgotPasswordSubmitButton.IsEnabled = true;
        }
    }

    // ── Login ───────────────────────────────────────────────────────────────

    private async Task SubmitLoginAsync()
    {
        // Login validates both fields, posts the credentials, persists the returned token and
        // email, and then needs an IRC connection to succeed before syncing mods and showing the
        // main panel.
        var email = LoginEmailBox.Text?.Trim() ?? "";
        var password = LoginPasswordBox.Text ?? "";
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            LoginErrorText.Text = "Please fill in all fields.";
            LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            return;
        }

        AudioHelper.PlayClick();
        LoginSubmitButton.IsEnabled = false;
        LoginErrorText.Text = "Connecting...";
        LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

        try
        {
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");
            var payload = System.Text.Json.JsonSerializer.Serialize(new { email, password });
            var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/login", content);
            var result = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // A success body without a "token" property makes GetProperty throw, and that
                // error surfaces as a "Network error" message.
                using var doc = System.Text.Json.JsonDocument.Parse(result);
                var token = doc.RootElement.GetProperty("token").GetString() ?? "";
                // The token and email are saved before IRC connects, so they remain stored even if
                // the IRC step below fails.
                SettingsManager.Current.SavedSessionToken = token;
                SettingsManager.Current.SavedEmail = email;
                SettingsManager.Save();

                // The IRC connection uses the new token, this machine's HWID and the same server
                // address on port 6697.
                var ircResult = await _ircClient.ConnectAsync(token, _currentHwid, SettingsManager.Current.ServerAddress, 6697);
                if (ircResult.Success)
                {
                    // The license username and rank are set only after a successful IRC handshake,
                    // before the mod sync runs.
                    _licenseUsername = ircResult.Username;
                    _licenseRankId = ircResult.RankId;
                    await SyncModsAndShowMainPanel();
                }
                else
                {
                    LoginErrorText.Text = "IRC connection failed: " + ircResult.ErrorMessage;
                    LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                }
            }
            else
            {
                // As with change password, a failure response body is shown verbatim when it is
                // not blank.
                LoginErrorText.Text = string.IsNullOrWhiteSpace(result) ? "Login failed." : result;
                LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
        }
        catch (Exception ex)
        {
            LoginErrorText.Text = "Network error: " + ex.Message;
            LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
        }
        finally
        {
            LoginSubmitButton.IsEnabled = true;
        }
    }
}
