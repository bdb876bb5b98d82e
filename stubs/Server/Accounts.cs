// Stand-in for the launcher's server: its accounts and sessions, kept in memory while it runs.
using System.Security.Cryptography;
using System.Text;

namespace BelnorelServer;

public class Account
{
    public required string Username { get; init; }
    public required string Email { get; init; }
    public required string Hwid { get; init; }
    public string PasswordHash { get; set; } = "";
    public bool Verified { get; set; }
    public string? VerifyCode { get; set; }
    public string? ResetCode { get; set; }
    public byte Rank { get; set; }
    /// <summary>0: not muted; -1: muted for good; else Unix ms when the mute ends.</summary>
    public long MutedUntilMs { get; set; }
    public string MuteReason { get; set; } = "";

    public bool IsMuted => MutedUntilMs == -1 || MutedUntilMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void SetPassword(string password) => PasswordHash = Hash(password);
    public bool CheckPassword(string password) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Hash(password)), Encoding.UTF8.GetBytes(PasswordHash));

    string Hash(string password) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(Email.ToLowerInvariant()), 10000, HashAlgorithmName.SHA256, 32));
}

public class AccountStore
{
    readonly object _lock = new();
    readonly List<Account> _accounts = new();
    readonly Dictionary<string, Account> _sessions = new();

    public Account? ByEmail(string email)
    {
        lock (_lock) return _accounts.Find(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    public Account? ByName(string username)
    {
        lock (_lock) return _accounts.Find(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds the account unless its name or e-mail is taken; returns what is taken, or null.</summary>
    public string? TryAdd(Account account)
    {
        lock (_lock)
        {
            if (ByName(account.Username) != null) return "That username is already taken.";
            if (ByEmail(account.Email) != null) return "That e-mail is already registered.";
            _accounts.Add(account);
            return null;
        }
    }

    public string NewSession(Account account)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (_lock) _sessions[token] = account;
        return token;
    }

    public Account? BySession(string token)
    {
        lock (_lock) return _sessions.GetValueOrDefault(token);
    }

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}
