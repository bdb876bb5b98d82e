/*
 * Handles the main window's account forms and the Play button. Register, verify and reset each
 * check their input locally first. Each then disables its submit button, posts JSON to the
 * server's HTTPS API on port 8081, shows the server's reply text if the request fails, and turns
 * the button back on in finally. Registration saves the email in _pendingVerificationEmail for the
 * verify step, and the reset step reads _pendingResetEmail. A successful verify that returns a
 * token saves the session and connects the IRC client. Play syncs mods before it launches the
 * game.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TorbeFen.Network;
using CmlLib.Core.Auth.Microsoft;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorbeFen
{
    public partial class MainWindow : Window
    {
        private async Task RegisterButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Username and email are trimmed, but the passwords are not, so leading or trailing
            // spaces count as part of the password.
            var username = RegisterUsernameBox.Text?.Trim() ?? "";
            var email = RegisterEmailBox.Text?.Trim() ?? "";
            var password = RegisterPasswordBox.Text ?? "";
            var confirm = RegisterConfirmPasswordBox.Text ?? "";

            // The confirm box is not checked here; if it is empty while the password is not, the
            // mismatch check below catches it.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                RegisterErrorText.Text = "Please fill in all fields.";
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            // The checks run in order and the first failure wins. For example, "ab" stops at this
            // length check, while "a b" passes it (length 3) and then fails the character check.
            if (username.Length < 3)
            {
                RegisterErrorText.Text = "Username must be at least 3 characters.";
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            // Only ASCII letters, digits and underscore are allowed, so a name with a space,
            // hyphen or accented letter is rejected.
            if (!Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$"))
            {
                RegisterErrorText.Text = "Username contains invalid characters.";
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            // Length counts UTF-16 chars, not bytes, so eight of any characters pass.
            if (password.Length < 8)
            {
                RegisterErrorText.Text = "Password must be at least 8 characters.";
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            if (password != confirm)
            {
                RegisterErrorText.Text = "Passwords do not match.";
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            // The button stays disabled while the request is awaited, so a second click can't send
            // a duplicate request. The finally block turns it back on whether the request
            // succeeds, fails or throws.
            AudioHelper.PlayClick();
            RegisterSubmitButton.IsEnabled = false;
            RegisterErrorText.Text = "Creating account...";
            RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

            try
            {
                // A new HttpClient is created for each click and disposed when the try block ends.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");

                // The anonymous object's property names become the JSON keys username, email,
                // password and hwid.
                var reqBody = new { username, email, password, hwid = _currentHwid };
                var content = new StringContent(JsonSerializer.Serialize(reqBody), Encoding.UTF8, "application/json");

                // The host comes from the ServerAddress setting, with the scheme and port fixed,
                // so the setting must hold a bare host name with no scheme or port.
                var response = await client.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/register", content);
                var body = await response.Content.ReadAsStringAsync();

                // Any 2xx status counts as success; the body is read first so it can be shown on
                // failure.
                if (response.IsSuccessStatusCode)
                {
                    // The verify panel has no email field, so VerifyButton_OnClick sends this
                    // stored email with the code.
                    _pendingVerificationEmail = email;
                    VerifyCodeBox.Text = "";
                    VerifyErrorText.Text = "";
                    ShowVerifyPanel();
                }
                else
                {
                    // The server's raw response body is shown as the error message, and an empty
                    // or whitespace-only body falls back to a generic text.
                    RegisterErrorText.Text = string.IsNullOrWhiteSpace(body) ? "Registration failed." : body;
                    RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the HTTP call, such as DNS, TLS or timeout failures, end up
                // here, and their messages are shown to the user.
                RegisterErrorText.Text = "Network error: " + ex.Message;
                RegisterErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
            finally
            {
                RegisterSubmitButton.IsEnabled = true;
            }
        }

        private async Task VerifyButton_OnClick(object? sender, RoutedEventArgs e)
        {
            var code = VerifyCodeBox.Text?.Trim() ?? "";
            // An empty code returns with no message and no click sound.
            if (string.IsNullOrEmpty(code)) return;

            AudioHelper.PlayClick();
            VerifySubmitButton.IsEnabled = false;
            VerifyErrorText.Text = "Verifying...";
            VerifyErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");

                // The email is the one stored by RegisterButton_OnClick, not text the user typed
                // on this panel.
                var reqBody = new { email = _pendingVerificationEmail, code };
                var content = new StringContent(JsonSerializer.Serialize(reqBody), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/verify", content);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // A success body that is not valid JSON makes Parse throw, and the catch below
                    // then shows it as a network error.
                    using var doc = JsonDocument.Parse(body);
                    // A token in the reply means the server logged the user in straight away.
                    // Without one, the account is verified but the user is sent to log in by hand.
                    if (doc.RootElement.TryGetProperty("token", out var tokenElement))
                    {
                        string token = tokenElement.GetString() ?? "";
                        // The token and email are saved before the IRC connection is tried, so the
                        // saved session is kept even if that connection fails.
                        SettingsManager.Current.SavedSessionToken = token;
                        SettingsManager.Current.SavedEmail = _pendingVerificationEmail;
                        SettingsManager.Save();

                        // Username and RankId from a successful result are stored, and
                        // _licenseUsername is later passed to the mod sync in PlayButton_OnClick.
                        var authResult = await _ircClient.ConnectAsync(token, _currentHwid, SettingsManager.Current.ServerAddress, 6697);
                        if (authResult.Success)
                        {
                            _licenseUsername = authResult.Username;
                            _licenseRankId = authResult.RankId;
                            await SyncModsAndShowMainPanel();
                        }
                        else
                        {
                            // The IRC failure is shown on the login panel, not the verify panel,
                            // since the user is moved there.
                            LoginErrorText.Text = "IRC connection failed: " + authResult.ErrorMessage;
                            LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                            ShowLoginPanel();
                        }
                    }
                    else
                    {
                        // The login form is pre-filled with the verified email and the password
                        // box is cleared.
                        LoginEmailBox.Text = _pendingVerificationEmail;
                        LoginPasswordBox.Text = "";
                        LoginErrorText.Text = "Account verified! Please log in.";
                        LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#44CC44"));
                        ShowLoginPanel();
                    }
                }
                else
                {
                    VerifyErrorText.Text = string.IsNullOrWhiteSpace(body) ? "Verification failed." : body;
                    VerifyErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                }
            }
            catch (Exception ex)
            {
                VerifyErrorText.Text = "Network error: " + ex.Message;
                VerifyErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
            finally
            {
                VerifySubmitButton.IsEnabled = true;
            }
        }

        private async Task ResetPasswordButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // As in registration, only the code is trimmed, not the passwords.
            var code = ResetPasswordCodeBox.Text?.Trim() ?? "";
            var newPassword = ResetPasswordNewBox.Text ?? "";
            var confirm = ResetPasswordConfirmBox.Text ?? "";

            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(newPassword))
            {
                ResetPasswordErrorText.Text = "Please fill in all fields.";
                ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            if (newPassword.Length < 8)
            {
                ResetPasswordErrorText.Text = "Password must be at least 8 characters.";
                ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            if (newPassword != confirm)
            {
                ResetPasswordErrorText.Text = "Passwords do not match.";
                ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                return;
            }

            AudioHelper.PlayClick();
            ResetPasswordSubmitButton.IsEnabled = false;
            ResetPasswordErrorText.Text = "Resetting password...";
            ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));

            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "YOUR_API_KEY");

                // The server expects the snake_case key new_password, and the email comes from
                // _pendingResetEmail.
                var reqBody = new { email = _pendingResetEmail, code, new_password = newPassword };
                var content = new StringContent(JsonSerializer.Serialize(reqBody), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"https://{SettingsManager.Current.ServerAddress}:8081/api/auth/reset_password", content);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // On success the user goes back to the login panel with the email filled in
                    // and a green confirmation message.
                    LoginEmailBox.Text = _pendingResetEmail;
                    LoginPasswordBox.Text = "";
                    LoginErrorText.Text = "Password reset successfully! Please log in.";
                    LoginErrorText.Foreground = new SolidColorBrush(Color.Parse("#44CC44"));
                    ShowLoginPanel();
                }
                else
                {
                    ResetPasswordErrorText.Text = string.IsNullOrWhiteSpace(body) ? "Reset failed." : body;
                    ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
                }
            }
            catch (Exception ex)
            {
                ResetPasswordErrorText.Text = "Network error: " + ex.Message;
                ResetPasswordErrorText.Foreground = new SolidColorBrush(Color.Parse("#FF5555"));
            }
            finally
            {
                ResetPasswordSubmitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// This is async void because it is an event handler; failures from the awaited sync and
        /// launch calls are handled by the catch below.
        /// </summary>
        private async void PlayButton_OnClick(object? sender, RoutedEventArgs e)
        {
            AudioHelper.PlayClick();
            
            // Nothing is downloaded or launched until an account is selected.
            if (AccountManager.CurrentAccount == null)
            {
                PlayStatusText.Text = "Please select an account first.";
                return;
            }

            PlayButton.IsEnabled = false;
            // The checkbox is read once before any await, so changing it during the download has
            // no effect on this launch.
            bool showLogs = ShowLogsCheckBox.IsChecked == true;

            try
            {
                DownloadProgressBar.Value = 0;
                DownloadProgressBar.IsVisible = true;

                // Mods are synced before launch for the licensed username. Each callback posts to
                // the UI dispatcher, because controls may only be touched on the UI thread and the
                // callbacks may run on any thread.
                await TorbeFen.Network.HttpModUpdater.SyncModsAsync(
                    _licenseUsername,
                    onStatus: (status) => {
                        Dispatcher.UIThread.Post(() => {
                            PlayStatusText.Text = status;
                        });
                    },
                    onProgress: (progress) => {
                        Dispatcher.UIThread.Post(() => {
                            DownloadProgressBar.Value = progress;
                        });
                    });

                // Resetting the bar through the dispatcher queues it after the sync's pending
                // progress posts, so the launch phase starts from 0.
                Dispatcher.UIThread.Post(() => {
                    DownloadProgressBar.Value = 0;
                });

                // The RAM size, log choice and saved session token are passed in; the result is
                // the game Process, used below for logs and exit tracking.
                var process = await GameLauncher.LaunchAsync(
                    _ramMb,
                    showLogs,
                    SettingsManager.Current.SavedSessionToken,
                    onStatus: (status) => {
                        Dispatcher.UIThread.Post(() => {
                            PlayStatusText.Text = status;
                        });
                    },
                    onProgress: (progress) => {
                        Dispatcher.UIThread.Post(() => {
                            DownloadProgressBar.Value = progress;
                        });
                    });

                // The handler is back on the UI thread after the await, so the bar can be set
                // directly here.
                DownloadProgressBar.IsVisible = false;

                if (showLogs)
                {
                    var log = new LogWindow();
                    log.Show();
                    // The log window is shown and then attached to the running game process.
                    log.AttachToProcess(process);
                }

                // Handle launcher action on play
                var action = SettingsManager.Current.ActionOnPlay;
                if (action == LauncherAction.Close)
                {
                    // With Close, the Play button is left disabled because the window is closing.
                    Close();
                }
                else if (action == LauncherAction.Hide)
                {
                    Hide();
                    // Process only raises Exited when EnableRaisingEvents is true. The event fires
                    // off the UI thread, so the window is restored through the dispatcher.
                    process.EnableRaisingEvents = true;
                    process.Exited += (s, ev) =>
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            Show();
                            PlayButton.IsEnabled = true;
                            PlayStatusText.Text = "Game closed.";
                        });
                    };
                }
                else
                {
                    // For any other action the window stays open and Play can be used again right
                    // away.
                    PlayButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // On failure the button is turned back on and the progress bar hidden, so the user
                // can try again.
                PlayStatusText.Text = $"Error: {ex.Message}";
                PlayButton.IsEnabled = true;
                DownloadProgressBar.IsVisible = false;
            }
        }
    }
}
