/*
 * Drives the launcher window through each account flow against the running HttpApi and ChatServer:
 * it types into named controls, presses buttons and waits with Until for a panel or text to
 * appear. Each test takes a fresh name from NewName. The account store keeps every registered user
 * for the whole run, and a repeated name or e-mail would make register answer 409. Codes that
 * would be mailed are fetched with MailedCode. CreateAccount's result is passed to Launcher in the
 * same place a saved session token is passed, so later tests skip the forms.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static TorbeFen.Tests.StandIn;

namespace TorbeFen.Tests;

/// <summary>The launcher's own account: register, verify, log in, forgot and reset, change password.</summary>
public class AccountJobTests
{
    /// <summary>
    /// Full path from an empty launcher. Register stores the account with a verification code and
    /// prints it instead of mailing it. Verify then answers with a session token, after which the
    /// main panel, the chat connection and the mod sync all have to come up.
    /// </summary>
    [AvaloniaFact]
    public async Task Register_Verify_LandsOnMainPanelWithChatConnectedAndModsSynced()
    {
        string name = NewName(), email = name + "@test.example";
        var window = Launcher();
        await Until(() => window.Get<Control>("LoginPanel").IsVisible);

        window.ClickText("Create an account");
        window.Type("RegisterUsernameBox", name);
        window.Type("RegisterEmailBox", email);
        window.Type("RegisterPasswordBox", "password123");
        window.Type("RegisterConfirmPasswordBox", "password123");
        window.Get<Button>("RegisterSubmitButton").Press();
        await Until(() => window.Get<Control>("VerifyPanel").IsVisible);

        // HttpApi only writes codes to its console, in lines naming the e-mail and the words
        // "verification code". MailedCode gets the same e-mail and wording.
        window.Type("VerifyCodeBox", await MailedCode(email, "verification"));
        window.Get<Button>("VerifySubmitButton").Press();
        await Until(() => window.Get<Control>("MainPanel").IsVisible && window.Get<TextBlock>("StatusText").Text == "Connected");
        Assert.Equal(name, window.Get<TextBlock>("ProfileNameText").Text);
        // PlayStatusText is read only once Play is enabled. The regex accepts both the "Updated n
        // mod(s)" and the "All n mod(s)" summary, because an earlier test may already have filled
        // the shared LauncherDir.
        await Until(() => window.Get<Button>("PlayButton").IsEnabled);
        Assert.Matches("(Updated|All) [0-9]+ mod", window.Get<TextBlock>("PlayStatusText").Text);
        // The synced mods land under .belnorel/mods in LauncherDir, the same folder the mod sync
        // test clears.
        Assert.True(File.Exists(Path.Combine(LauncherDir, ".belnorel/mods/Belnorel.jar")));
        Close(window);
    }

    [AvaloniaFact]
    public async Task LogIn_ThenTheSavedSessionSignsInAtTheNextStart()
    {
        string name = NewName(), email = name + "@test.example";
        // Login answers 403 for an account that is not verified, so reaching the main panel relies
        // on CreateAccount leaving the account verified.
        await CreateAccount(name, email);
        var window = Launcher();
        await Until(() => window.Get<Control>("LoginPanel").IsVisible);

        window.Type("LoginEmailBox", email);
        window.Type("LoginPasswordBox", "password123");
        window.Get<Button>("LoginSubmitButton").Press();
        await Until(() => window.Get<Control>("MainPanel").IsVisible);
        Close(window);

        // Login saved its session token in SettingsManager. A new window given that token signs in
        // directly, which works because BySession still knows the token while the server keeps
        // running.
        var restarted = Launcher(SettingsManager.Current.SavedSessionToken);
        await Until(() => restarted.Get<Control>("MainPanel").IsVisible);
        Assert.Equal(name, restarted.Get<TextBlock>("ProfileNameText").Text);
        Close(restarted);

        // Signed out, the login panel opens with the saved e-mail filled in.
        var signedOut = Launcher();
        await Until(() => signedOut.Get<Control>("LoginPanel").IsVisible);
        Assert.Equal(email, signedOut.Get<TextBox>("LoginEmailBox").Text);
        Close(signedOut);
    }

    [AvaloniaFact]
    public async Task ForgotAndResetPassword_ThenLogInWithTheNewOne()
    {
        string name = NewName(), email = name + "@test.example";
        await CreateAccount(name, email);
        var window = Launcher();
        await Until(() => window.Get<Control>("LoginPanel").IsVisible);

        // forgot_password gives the account a new ResetCode and prints it. reset_password accepts
        // only that exact code and then clears it, so a code works once.
        window.ClickText("Forgot password?");
        window.Type("ForgotPasswordEmailBox", email);
        window.Get<Button>("ForgotPasswordSubmitButton").Press();
        await Until(() => window.Get<Control>("ResetPasswordPanel").IsVisible);
        window.Type("ResetPasswordCodeBox", await MailedCode(email, "password reset"));
        window.Type("ResetPasswordNewBox", "new-password1");
        window.Type("ResetPasswordConfirmBox", "new-password1");
        window.Get<Button>("ResetPasswordSubmitButton").Press();
        await Until(() => window.Get<Control>("LoginPanel").IsVisible);

        // After a reset the launcher goes back to sign-in with the e-mail kept, so only the new
        // password is typed.
        Assert.Equal(email, window.Get<TextBox>("LoginEmailBox").Text);
        window.Type("LoginPasswordBox", "new-password1");
        window.Get<Button>("LoginSubmitButton").Press();
        await Until(() => window.Get<Control>("MainPanel").IsVisible);
        Close(window);
    }

    [AvaloniaFact]
    public async Task ChangePassword_FromTheMainScreen()
    {
        string name = NewName(), email = name + "@test.example";
        // The fresh account's token goes straight to Launcher, skipping the login form.
        var window = Launcher(await CreateAccount(name, email));
        await Until(() => window.Get<Control>("MainPanel").IsVisible);

        window.ClickText("Change password");
        window.Type("ChangePasswordOldBox", "password123");
        window.Type("ChangePasswordNewBox", "changed-pass1");
        window.Type("ChangePasswordConfirmBox", "changed-pass1");
        window.Get<Button>("ChangePasswordSubmitButton").Press();
        // change_password checks the session token, then the old password, before SetPassword. The
        // window is expected back on the main panel afterwards.
        await Until(() => window.Get<Control>("MainPanel").IsVisible);
        Close(window);

        using var http = Http();
        // Logging in over HTTP with the new password shows that the server stored the change, not
        // just that the form closed. /api/auth/ calls get 401 unless the Authorization header
        // equals the API key, so this request has to carry it.
        var login = await http.PostAsJsonAsync("/api/auth/login", new { email, password = "changed-pass1" });
        Assert.True(login.IsSuccessStatusCode);
    }

    [AvaloniaFact]
    public async Task FormChecks_StopTheRequest_AndServerRefusalsShowAsSent()
    {
        string name = NewName(), email = name + "@test.example";
        var window = Launcher();
        await Until(() => window.Get<Control>("LoginPanel").IsVisible);
        var registerError = window.Get<TextBlock>("RegisterErrorText");

        window.ClickText("Create an account");
        // Each row breaks one form rule while the e-mail is filled in every time, so only the
        // empty username causes "Please fill in all fields." and "bad name" fails on its space.
        // Each expected text differs from the one before, so every Until waits for a new message
        // rather than seeing the previous one.
        foreach (var (username, password, confirm, expected) in new[]
        {
            ("", "password123", "password123", "Please fill in all fields."),
            ("ab", "password123", "password123", "Username must be at least 3 characters."),
            ("bad name", "password123", "password123", "Username contains invalid characters."),
            (name, "short", "short", "Password must be at least 8 characters."),
            (name, "password123", "password124", "Passwords do not match.")
        })
        {
            window.Type("RegisterUsernameBox", username);
            window.Type("RegisterEmailBox", email);
            window.Type("RegisterPasswordBox", password);
            window.Type("RegisterConfirmPasswordBox", confirm);
            window.Get<Button>("RegisterSubmitButton").Press();
            await Until(() => registerError.Text == expected);
        }
        // Still on the register panel: none of these attempts reached the server, which would have
        // moved the window to the verify panel.
        Assert.True(window.Get<Control>("RegisterPanel").IsVisible);

        window.Type("RegisterPasswordBox", "password123");
        window.Type("RegisterConfirmPasswordBox", "password123");
        window.Get<Button>("RegisterSubmitButton").Press();
        await Until(() => window.Get<Control>("VerifyPanel").IsVisible);
        // Verify compares the typed code with the stored one exactly, so this entry gets HttpApi's
        // "Invalid verification code." refusal.
        window.Type("VerifyCodeBox", "000000x");
        window.Get<Button>("VerifySubmitButton").Press();
        await Until(() => window.Get<TextBlock>("VerifyErrorText").Text == "Invalid verification code.");

        window.ClickText("Back to sign in");
        window.Type("LoginEmailBox", email);
        // The account is still unverified, but login checks the password before the verified flag.
        // A wrong password therefore gets the 401 "Wrong e-mail or password." rather than the 403.
        window.Type("LoginPasswordBox", "wrong-password");
        window.Get<Button>("LoginSubmitButton").Press();
        await Until(() => window.Get<TextBlock>("LoginErrorText").Text == "Wrong e-mail or password.");
        Close(window);
    }
}
