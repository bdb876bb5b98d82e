namespace TorbeFen.Network;

/// <summary>
/// One chat line as the server sends it; Timestamp is the server's own text ("HH:mm").
/// </summary>
public class IrcMessage
{
    public string Sender { get; set; } = "";
    public string Content { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public byte RankId { get; set; }
}

/// <summary>
/// The outcome of a chat sign-in. ErrorMessage is never null.
/// </summary>
public class AuthResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string Username { get; set; } = "";
    public byte RankId { get; set; }
    public string RawHwid { get; set; } = "";
}
