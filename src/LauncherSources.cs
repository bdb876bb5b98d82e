/*
 * Keeps a list of saved Microsoft and offline accounts, encrypted on disk with AES under a key
 * derived from a hardware ID, and turns the selected account into an MSession for launching.
 * AccountManager holds one in-memory AccountStore. LoadSaved fills it, migrating plaintext or
 * single-account files, and every change writes the whole store back through DataProtectionHelper.
 * Microsoft sign-in uses a device-code flow, and GetSessionAsync later tries a silent refresh from
 * the MSAL cache before falling back to the stored token. The file also holds the Avalonia App
 * entry and a helper that plays bundled WAV assets through each OS's own player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using XboxAuthNet.Game.Msal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Identity.Client;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

// ============================================================
// 0. DATA PROTECTION (HWID-BASED ENCRYPTION)
// ============================================================
namespace TorbeFen
{
    /// <summary>
    /// Output layout is the IV followed by the ciphertext, and Unprotect expects that layout. Both
    /// methods wrap any failure in CryptographicException with the cause kept as the inner
    /// exception.
    /// </summary>
    public static class DataProtectionHelper
    {
        /// <summary>
        /// The salt is fixed, so the derived key depends only on the string GetSecureHardwareId
        /// returns. If that string changes, data protected earlier can no longer be unprotected.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("TorbeFen_FixedSalt_2026");

        public static byte[] Protect(byte[] userData)
        {
            try
            {
                // The key is derived again on every call, with 10,000 PBKDF2 iterations; nothing
                // is cached between calls.
                byte[] derivedKey = DeriveKey(HardwareIDHelper.GetSecureHardwareId());
                using var aes = Aes.Create();
                aes.Key = derivedKey;
                // Each call gets a fresh random IV, so protecting the same data twice gives
                // different bytes.
                aes.GenerateIV();
                byte[] iv = aes.IV;

                using var ms = new MemoryStream();
                ms.Write(iv, 0, iv.Length); // Write IV at the beginning

                // Disposing the CryptoStream flushes the final padded block, which is why
                // ms.ToArray runs after this block. Example: a 20-byte input is padded to 32 bytes
                // under the default CBC/PKCS7 settings, so 48 bytes are returned, counting the
                // 16-byte IV.
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(userData, 0, userData.Length);
                }
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Failed to protect data.", ex);
            }
        }

        public static byte[] Unprotect(byte[] encryptedData)
        {
            try
            {
                byte[] derivedKey = DeriveKey(HardwareIDHelper.GetSecureHardwareId());
                using var aes = Aes.Create();
                aes.Key = derivedKey;

                // AES BlockSize is 128 bits, so the first 16 bytes are read back as the IV that
                // Protect wrote.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(encryptedData, 0, iv, 0, iv.Length);
                aes.IV = iv;

                using var ms = new MemoryStream();
                // The ciphertext is read from the same array starting just after the IV. A wrong
                // key or altered bytes typically fail the padding check here and surface as the
                // CryptographicException below.
                using (var cs = new CryptoStream(new MemoryStream(encryptedData, iv.Length, encryptedData.Length - iv.Length), aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    cs.CopyTo(ms);
                }
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Failed to unprotect data. Internal HWID might have changed.", ex);
            }
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA256 yields 32 bytes, which selects AES-256 when assigned to aes.Key.
        /// </summary>
        private static byte[] DeriveKey(string password)
        {
            using var deriveBytes = new Rfc2898DeriveBytes(password, Salt, 10000, HashAlgorithmName.SHA256);
            return deriveBytes.GetBytes(32);
        }
    }

    // ============================================================
    // 1. ACCOUNT MANAGEMENT (MICROSOFT + OFFLINE)
    // ============================================================
    public class SavedAccount
    {
        public string Username { get; set; } = "";
        public string UUID { get; set; } = "";
        /// <summary>
        /// For offline accounts this holds the literal "offline"; for Microsoft accounts it holds
        /// the token from the last login or refresh.
        /// </summary>
        public string AccessToken { get; set; } = "";
        public bool IsOffline { get; set; } = true;
    }

    /// <summary>
    /// The whole store is serialized as one JSON document. ActiveIndex -1 means no account is
    /// selected.
    /// </summary>
    public class AccountStore
    {
        public List<SavedAccount> Accounts { get; set; } = new();
        public int ActiveIndex { get; set; } = -1;
    }
    public static class AccountManager
    {
        static readonly string BelnorelDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".belnorel");
        static readonly string AccountFile = Path.Combine(BelnorelDir, "accounts.json");
        /// <summary>
        /// Older single-account format. It is read only when accounts.json is absent, and is then
        /// migrated into the store.
        /// </summary>
        static readonly string LegacyAccountFile = Path.Combine(BelnorelDir, "account.json");

        /// <summary>
        /// Starts empty until LoadSaved runs. Every mutating method below writes it back through
        /// SaveStore.
        /// </summary>
        static AccountStore _store = new();

        const string MsalClientId = "YOUR_AZURE_APP_CLIENT_ID";

        /// <summary>
        /// Both are created lazily by EnsureLoginHandlerAsync and reused for every later login and
        /// refresh.
        /// </summary>
        static Microsoft.Identity.Client.IPublicClientApplication? _msalApp;
        static CmlLib.Core.Auth.Microsoft.JELoginHandler? _loginHandler;

        /// <summary>
        /// Returns null for -1, for any index past the end, and for an empty list.
        /// </summary>
        public static SavedAccount? CurrentAccount
            => _store.ActiveIndex >= 0 && _store.ActiveIndex < _store.Accounts.Count
               ? _store.Accounts[_store.ActiveIndex] : null;

        /// <summary>
        /// A read-only wrapper over the live list, so it shows later additions and removals.
        /// </summary>
        public static IReadOnlyList<SavedAccount> SavedAccounts => _store.Accounts.AsReadOnly();

        /// <summary>
        /// The ??= assignments build each object once. The MSAL app is built with its token cache,
        /// which GetSessionAsync relies on for silent refresh.
        /// </summary>
        static async Task EnsureLoginHandlerAsync()
        {
            _msalApp ??= await XboxAuthNet.Game.Msal.MsalClientHelper.BuildApplicationWithCache(MsalClientId);
            _loginHandler ??= new CmlLib.Core.Auth.Microsoft.JELoginHandlerBuilder()
                .Build();
        }

        /// <summary>
        /// Replaces _store from disk and should run before accounts are read. Any failure not
        /// handled inside, including a failed Unprotect, leaves an empty store.
        /// </summary>
        public static void LoadSaved()
        {
            try
            {
                if (File.Exists(AccountFile))
                {
                    byte[] encryptedData = File.ReadAllBytes(AccountFile);
                    try
                    {
                        // Attempt to read as plaintext first for migration
                        string plaintextJson = Encoding.UTF8.GetString(encryptedData);
                        // Encrypted bytes are not valid JSON, so Deserialize throws and control
                        // moves to the catch branch that decrypts.
                        _store = JsonSerializer.Deserialize<AccountStore>(plaintextJson) ?? new AccountStore();
                        
                        // If it was plaintext (no exception here because it just parsed it!), save it encrypted immediately
                        if (plaintextJson.TrimStart().StartsWith("{"))
                        {
                            SaveStore();
                        }
                    }
                    catch
                    {
                        // Failed to parse as plaintext, try unprotecting as AES byte data
                        byte[] decrypted = DataProtectionHelper.Unprotect(encryptedData);
                        _store = JsonSerializer.Deserialize<AccountStore>(Encoding.UTF8.GetString(decrypted)) ?? new AccountStore();
                    }
                }
                else if (File.Exists(LegacyAccountFile))
                {
                    // The legacy file holds one SavedAccount, which becomes the only entry and is
                    // selected.
                    var old = JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(LegacyAccountFile));
                    if (old != null)
                    {
                        _store.Accounts.Add(old);
                        _store.ActiveIndex = 0;
                        // The old file is deleted only after SaveStore has written the new one. A
                        // failed delete is ignored.
                        if (SaveStore())
                            try { File.Delete(LegacyAccountFile); } catch { }
                    }
                }
            }
            catch { _store = new AccountStore(); }
        }

        /// <summary>
        /// All errors are swallowed; the result tells whether the write happened.
        /// </summary>
        static bool SaveStore()
        {
            try
            {
                if (!Directory.Exists(BelnorelDir)) Directory.CreateDirectory(BelnorelDir);
                // The indented JSON is encrypted as a whole, so the file holds only Protect's
                // IV-plus-ciphertext output.
                string json = JsonSerializer.Serialize(_store, new JsonSerializerOptions { WriteIndented = true });
                byte[] encrypted = DataProtectionHelper.Protect(Encoding.UTF8.GetBytes(json));
                File.WriteAllBytes(AccountFile, encrypted);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Out-of-range indexes are ignored and nothing is saved.
        /// </summary>
        public static void SelectAccount(int index)
        {
            if (index >= 0 && index < _store.Accounts.Count)
            {
                _store.ActiveIndex = index;
                SaveStore();
            }
        }

        public static void RemoveAccount(int index)
        {
            if (index >= 0 && index < _store.Accounts.Count)
            {
                _store.Accounts.RemoveAt(index);
                // Removing an account before the selection shifts it down, so the same account stays
                // selected; an ActiveIndex left past the end is clamped. An empty list gives -1.
                if (index < _store.ActiveIndex) _store.ActiveIndex--;
                // Example: with [A,B,C] and C selected at 2, removing index 2 causes no decrement,
                // but 2 >= 2, so ActiveIndex becomes 1 (B).
                if (_store.ActiveIndex >= _store.Accounts.Count)
                    _store.ActiveIndex = _store.Accounts.Count - 1;
                SaveStore();
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive name among offline accounts only, so a Microsoft
        /// account with the same name is left alone. The match, or the new entry, becomes selected.
        /// </summary>
        public static void SetOffline(string username)
        {
            int existing = _store.Accounts.FindIndex(a => a.IsOffline && a.Username == username);
            // A new random UUID is generated on every call, so re-adding an existing name replaces
            // its UUID. A Guid without hyphens is 32 hex characters.
            var account = new SavedAccount { Username = username, UUID = Guid.NewGuid().ToString().Replace("-", ""), AccessToken = "offline", IsOffline = true };
            if (existing >= 0)
            {
                _store.Accounts[existing] = account;
                _store.ActiveIndex = existing;
            }
            else
            {
                _store.Accounts.Add(account);
                _store.ActiveIndex = _store.Accounts.Count - 1;
            }
            SaveStore();
        }

        /// <param name="copyToClipboard">Async callback to copy text (e.g. device code) to OS clipboard</param>
        public static async Task<string> LoginMicrosoftAsync(Action<string>? onStatus = null, Func<string, Task>? copyToClipboard = null)
        {
            onStatus?.Invoke("Initializing Microsoft login...");
            await EnsureLoginHandlerAsync();

            onStatus?.Invoke("Connecting to Microsoft...");
            // Starts a fresh sign-in rather than reusing an account already in the handler's
            // cache.
            var nested = _loginHandler!.CreateAuthenticatorWithNewAccount();

            // When the device code arrives, it is copied, the verification page opens in the
            // default browser, and the message is reported. Clipboard and browser failures are
            // ignored, so the user can still read the code from onStatus.
            nested.AddMsalOAuth(_msalApp!, msal => msal.DeviceCode(async code =>
            {
                string userCode = code.UserCode ?? "";
                string verificationUrl = code.VerificationUrl ?? "https://www.microsoft.com/link";

                // Auto copy code to clipboard
                if (copyToClipboard != null && !string.IsNullOrEmpty(userCode))
                {
                    try { await copyToClipboard(userCode); } catch { }
                }

                // Opening browser
                try { Process.Start(new ProcessStartInfo { FileName = verificationUrl, UseShellExecute = true }); } catch { }

                string msg = $"Code: {userCode} (copied to clipboard!)\nBrowser opened → {verificationUrl}";
                onStatus?.Invoke(msg);
            }));

            // Authenticators are added in sequence: the Microsoft OAuth token first, then Xbox
            // authentication, then the game authenticator.
            nested.AddXboxAuthForJE(xbox => xbox.Basic());
            nested.AddForceJEAuthenticator();

            CmlLib.Core.Auth.MSession? result;
            try
            {
                result = await nested.ExecuteForLauncherAsync();
            }
            catch (Exception ex)
            {
                // The message gets a prefix, and the original exception is kept as inner for
                // callers that need details.
                throw new Exception($"Authentication failed: {ex.Message}", ex);
            }

            string username = result!.Username ?? "Player";
            string uuid = result.UUID ?? "";
            // Microsoft accounts are matched by UUID, so signing in again with the same account
            // updates its entry instead of adding a duplicate.
            int existing = _store.Accounts.FindIndex(a => !a.IsOffline && a.UUID == uuid);
            var account = new SavedAccount
            {
                Username = username,
                UUID = uuid,
                AccessToken = result.AccessToken ?? "",
                IsOffline = false
            };
            if (existing >= 0)
            {
                _store.Accounts[existing] = account;
                _store.ActiveIndex = existing;
            }
            else
            {
                _store.Accounts.Add(account);
                _store.ActiveIndex = _store.Accounts.Count - 1;
            }
            SaveStore();
            onStatus?.Invoke($"Logged in as {username}");
            return username;
        }

        public static async Task<MSession> GetSessionAsync(Action<string>? onStatus = null)
        {
            if (CurrentAccount is null) throw new Exception("No account selected.");

            // Offline accounts return at once with the "offline" token and never touch the
            // network.
            if (CurrentAccount.IsOffline)
                return new MSession(CurrentAccount.Username, "offline", CurrentAccount.UUID ?? Guid.NewGuid().ToString().Replace("-", ""));

            onStatus?.Invoke("Refreshing Microsoft token...");
            try
            {
                await EnsureLoginHandlerAsync();
                // Searches the login handler's cached accounts for the one whose profile UUID
                // equals the selected account's UUID.
                var accounts = _loginHandler!.AccountManager.GetAccounts();

                XboxAuthNet.Game.Accounts.IXboxGameAccount? jeAccount = null;
                foreach (var acc in accounts)
                {
                    // Match by UUID from saved session
                    if (acc is CmlLib.Core.Auth.Microsoft.Sessions.JEGameAccount jea)
                    {
                        if (jea.Profile?.UUID == CurrentAccount.UUID)
                        {
                            jeAccount = acc;
                            break;
                        }
                    }
                }

                if (jeAccount is not null)
                {
                    var nested = _loginHandler!.CreateAuthenticator(jeAccount);
                    // Silent mode uses cached MSAL tokens and never shows a device code. If it
                    // cannot, the exception lands in the catch below.
                    nested.AddMsalOAuth(_msalApp!, msal => msal.Silent());
                    nested.AddXboxAuthForJE(xbox => xbox.Basic());
                    nested.AddJEAuthenticator();
                    var refreshed = await nested.ExecuteForLauncherAsync();
                    // The refreshed token and name are written back and saved, so GetSession and
                    // the next start see them.
                    CurrentAccount.AccessToken = refreshed.AccessToken ?? "";
                    CurrentAccount.Username = refreshed.Username ?? CurrentAccount.Username;
                    SaveStore();
                    onStatus?.Invoke("Token refreshed successfully.");
                    return refreshed;
                }
                else
                {
                    // No cached account found in MSAL — use saved access token directly
                    onStatus?.Invoke("Using saved token (no cached session found).");
                }
            }
            catch (Exception)
            {
                // Any failure in lookup or refresh still returns a session built from stored
                // values; callers learn of the failure only through onStatus.
                onStatus?.Invoke("Token refresh failed, using saved token...");
            }

            // Fallback: use the saved access token directly
            return new MSession(CurrentAccount.Username, CurrentAccount.AccessToken, CurrentAccount.UUID);
        }

        /// <summary>
        /// Synchronous variant with no refresh: it returns whatever token was last saved.
        /// </summary>
        public static MSession GetSession()
        {
            if (CurrentAccount is null) throw new Exception("No account selected.");
            if (CurrentAccount.IsOffline)
                return new MSession(CurrentAccount.Username, "offline", CurrentAccount.UUID ?? Guid.NewGuid().ToString().Replace("-", ""));
            return new MSession(CurrentAccount.Username, CurrentAccount.AccessToken, CurrentAccount.UUID);
        }

        /// <summary>
        /// Removes the selected account entirely rather than just deselecting it, then selects the
        /// first remaining account, or -1 if none remain.
        /// </summary>
        public static void Logout()
        {
            if (_store.ActiveIndex >= 0 && _store.ActiveIndex < _store.Accounts.Count)
            {
                _store.Accounts.RemoveAt(_store.ActiveIndex);
                _store.ActiveIndex = _store.Accounts.Count > 0 ? 0 : -1;
            }
            else
            {
                _store.ActiveIndex = -1;
            }
            SaveStore();
        }
    }

    public partial class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // MainWindow is created only under the classic desktop lifetime; other lifetimes get
            // no window here.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new MainWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }

    /// <summary>
    /// Each sound is copied from the app's assets to a temp file and handed to a platform player on
    /// a background task; all errors are ignored.
    /// </summary>
    public static class AudioHelper
    {
        /// <summary>
        /// winmm exists only on Windows; PlayResource calls this only after the Windows check.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

        const uint SND_FILENAME = 0x00020000;
        const uint SND_ASYNC = 0x0001;
        const uint SND_NODEFAULT = 0x0002;

        public static void PlayStartup()
        {
            PlayResource("avares://TorbeFen/Assets/startup.wav");
        }

        public static void PlayClick()
        {
            PlayResource("avares://TorbeFen/Assets/click.wav");
        }

        static void PlayResource(string uri)
        {
            // The mute check runs before any task is started, so muted clicks cost nothing.
            if (SettingsManager.Current.IsMuted) return;

            Task.Run(() =>
            {
                try
                {
                    string tempPath = Path.Combine(Path.GetTempPath(), "belnorel_" + Path.GetFileName(uri));
                    using (var stream = Avalonia.Platform.AssetLoader.Open(new Uri(uri)))
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // SND_FILENAME makes PlaySound treat the first argument as a path.
                        // SND_ASYNC makes it return without waiting for playback to end.
                        PlaySound(tempPath, IntPtr.Zero, SND_FILENAME | SND_ASYNC);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // Linux often has paplay or aplay (for wav). 
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "aplay",
                            Arguments = $"-q \"{tempPath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        })?.Dispose();
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // As with aplay on Linux, the Process object is disposed at once; that
                        // only releases the handle, and the player keeps running on its own.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "afplay",
                            Arguments = $"\"{tempPath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        })?.Dispose();
                    }
                }
                catch { /* Silent fail for audio */ }
            });
        }
    }
}
