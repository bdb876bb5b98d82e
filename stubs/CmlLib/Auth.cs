// Stand-in for the sign-in parts of CmlLib.Core.Auth, CmlLib.Core.Auth.Microsoft, XboxAuthNet.Game and
// XboxAuthNet.Game.Msal: only the members the launcher calls. Microsoft sign-in is not rebuilt: the device
// code flow hands out a fresh code, then completes as if the player had entered it, with a generated
// Minecraft profile. A silent refresh works for the accounts signed in during this run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.Auth.Microsoft.Sessions;
using Microsoft.Identity.Client;
using XboxAuthNet.Game.Accounts;

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public MSession(string? username, string? accessToken, string? uuid)
        {
            Username = username;
            AccessToken = accessToken;
            UUID = uuid;
        }

        public string? Username { get; }
        public string? AccessToken { get; }
        public string? UUID { get; }
    }
}

namespace XboxAuthNet.Game.Accounts
{
    public interface IXboxGameAccount { }
}

namespace CmlLib.Core.Auth.Microsoft.Sessions
{
    public class JEProfile
    {
        public string? Username { get; set; }
        public string? UUID { get; set; }
    }

    public class JEGameAccount : IXboxGameAccount
    {
        public JEProfile? Profile { get; set; }
    }
}

namespace XboxAuthNet.Game.Msal
{
    public static class MsalClientHelper
    {
        /// <summary>
        /// This stub builds the application with no token cache, unlike the library's helper, which
        /// also attaches a token cache kept on disk.
        /// </summary>
        public static Task<IPublicClientApplication> BuildApplicationWithCache(string clientId)
            => Task.FromResult(PublicClientApplicationBuilder.Create(clientId)
                .WithRedirectUri("http://localhost")
                .Build());
    }

    /// <summary>What the device code callback gets: the code to type and where to type it.</summary>
    public class DeviceCodeInfo
    {
        public string? UserCode { get; init; }
        public string? VerificationUrl { get; init; }
    }

    public class MsalOAuthStep
    {
        internal Func<DeviceCodeInfo, Task>? DeviceCodeCallback { get; init; }
    }

    public class MsalOAuthBuilder
    {
        public MsalOAuthStep DeviceCode(Func<DeviceCodeInfo, Task> callback) => new() { DeviceCodeCallback = callback };
        public MsalOAuthStep Silent() => new();
    }
}

namespace XboxAuthNet.Game
{
    using XboxAuthNet.Game.Msal;

    public class XboxAuthStep { }

    public class XboxAuthBuilder
    {
        public XboxAuthStep Basic() => new();
    }

    public class NestedAuthenticator
    {
        readonly JELoginHandler _handler;
        readonly JEGameAccount? _account;
        MsalOAuthStep? _oauth;

        internal NestedAuthenticator(JELoginHandler handler, JEGameAccount? account)
        {
            _handler = handler;
            _account = account;
        }

        /// <summary>
        /// The app argument is ignored in this stub, whereas the library runs the OAuth step
        /// through this MSAL application.
        /// </summary>
        public void AddMsalOAuth(IPublicClientApplication app, Func<MsalOAuthBuilder, MsalOAuthStep> step) => _oauth = step(new MsalOAuthBuilder());
        /// <summary>
        /// Here AddXboxAuthForJE only calls the builder and the two JE authenticator methods do
        /// nothing, so these steps have no effect. In the library, each added step runs in order
        /// during ExecuteForLauncherAsync.
        /// </summary>
        public void AddXboxAuthForJE(Func<XboxAuthBuilder, XboxAuthStep> step) => step(new XboxAuthBuilder());
        public void AddForceJEAuthenticator() { }
        public void AddJEAuthenticator() { }

        public async Task<MSession> ExecuteForLauncherAsync()
        {
            if (_oauth?.DeviceCodeCallback is { } callback)
            {
                await callback(new DeviceCodeInfo { UserCode = RandomCode(9), VerificationUrl = "https://www.microsoft.com/link" });
                var account = new JEGameAccount
                {
                    Profile = new JEProfile { Username = "Player" + RandomNumberGenerator.GetInt32(1000, 10000), UUID = Guid.NewGuid().ToString("N") }
                };
                _handler.Accounts.Add(account);
                return new MSession(account.Profile.Username, RandomCode(32), account.Profile.UUID);
            }
            // Silent: only an account this handler signed in has a cached token.
            if (_account is null || !_handler.Accounts.Contains(_account))
                throw new MsalUiRequiredException(MsalError.NoTokensFoundError, "No token found in the cache for this account.");
            return new MSession(_account.Profile?.Username, RandomCode(32), _account.Profile?.UUID);
        }

        static string RandomCode(int length) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);
    }
}

namespace CmlLib.Core.Auth.Microsoft
{
    using XboxAuthNet.Game;

    public class JELoginHandlerBuilder
    {
        public JELoginHandler Build() => new();
    }

    public class JEAccountManager
    {
        readonly JELoginHandler _handler;
        internal JEAccountManager(JELoginHandler handler) => _handler = handler;
        public IReadOnlyList<IXboxGameAccount> GetAccounts() => _handler.Accounts.ToList();
    }

    public class JELoginHandler
    {
        internal readonly List<JEGameAccount> Accounts = new();

        public JELoginHandler() => AccountManager = new JEAccountManager(this);

        public JEAccountManager AccountManager { get; }
        public NestedAuthenticator CreateAuthenticatorWithNewAccount() => new(this, null);
        public NestedAuthenticator CreateAuthenticator(IXboxGameAccount account) => new(this, account as JEGameAccount);
    }
}
