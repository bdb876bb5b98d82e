/*
 * A chat client that speaks length-prefixed binary frames over TLS. ConnectAsync retries
 * AttemptConnectAsync, which opens TCP and TLS, sends an HMAC-signed auth frame (ID 0) and waits
 * for the auth response (ID 1). On success a background read loop takes over the stream and
 * dispatches keep-alive (2), chat (3) and server-data (4) frames into the message history, the
 * online list and the events. Every write goes through SendFrameAsync, which serializes frames
 * under one lock; the two lists are locked on themselves, and readers get copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace TorbeFen.Network;

public class IrcTcpClient : IDisposable
{
    private TcpClient? _client;
    private SslStream? _sslStream;
    /// <summary>
    /// Created per successful connection; cancelling it stops the read loop at its next frame
    /// boundary.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Used in keep-alive replies and reset to 0 by Disconnect and when the read loop ends.
    /// </summary>
    private long _sessionToken;
    private int _onlineCount;
    /// <summary>
    /// Serializes whole frame writes so a keep-alive reply and a chat send cannot interleave bytes
    /// on the TLS stream.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds at most 500 messages, oldest first; locked on the list itself, not on _lock.
    /// </summary>
    private readonly List<IrcMessage> _messages = new();
    private readonly List<string> _onlineUsers = new();
    private string _username = "";
    private bool _muted;
    private string _muteReason = "";

    /// <summary>
    /// HMAC key for the auth signature; the server must use the same bytes to verify it.
    /// </summary>
    private static readonly byte[] SharedSecret = Encoding.UTF8.GetBytes("YOUR_SHARED_SECRET");

    /// <summary>
    /// Raised on the thread-pool thread running the read loop, so UI handlers must switch to their
    /// own thread.
    /// </summary>
    public event Action<IrcMessage>? OnChatMessage;
    public event Action<string>? OnError;
    public event Action<List<string>, int>? OnUserListUpdated;
    public event Action? OnChatRefreshRequired;
    public event Action<bool, string>? OnMuteChanged;
    public event Action? OnDisconnected;
    public event Action? OnConnected;

    public string Username => _username;
    public int OnlineCount => _onlineCount;
    public bool IsMuted => _muted;
    public string MuteReason => _muteReason;

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, so this can stay true until a read
    /// or write fails.
    /// </summary>
    public bool IsConnected => _sslStream != null && _client?.Connected == true;

    /// <summary>
    /// Changes only local state and raises the event; nothing is sent to the server.
    /// </summary>
    public void ClearMute()
    {
        _muted = false;
        _muteReason = "";
        OnMuteChanged?.Invoke(false, "");
    }

    public List<IrcMessage> GetMessages()
    {
        // Returns a copy so callers can enumerate while the read loop keeps adding.
        lock (_messages) { return new List<IrcMessage>(_messages); }
    }

    public List<string> GetOnlineUsers()
    {
        lock (_onlineUsers) { return new List<string>(_onlineUsers); }
    }

    /// <summary>
    /// Makes up to 3 attempts, waiting 2 s before the second and 4 s before the third. Only errors
    /// that begin with "Failed to connect" (timeouts and exceptions) are retried; a server
    /// rejection or a missing auth response returns at once.
    /// </summary>
    public async Task<AuthResult> ConnectAsync(string sessionToken, string hwid = "", string ip = "203.0.113.10", int port = 6697)
    {
        Exception? lastEx = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(2000 * attempt);

            try
            {
                var result = await AttemptConnectAsync(sessionToken, hwid, ip, port);
                if (result.Success || !result.ErrorMessage.StartsWith("Failed to connect"))
                    return result;

                lastEx = new Exception(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }
        // RawHwid carries the session token here, as it does in every result this class builds.
        return new AuthResult { Success = false, ErrorMessage = lastEx?.Message ?? "Connection failed after 3 attempts.", RawHwid = sessionToken };
    }

    private async Task<AuthResult> AttemptConnectAsync(string sessionToken, string hwid, string ip, int port)
    {
        try
        {
            // Tears down any earlier connection and its read loop before a new socket is made.
            Disconnect();

            _client = new TcpClient(AddressFamily.InterNetwork)
            {
                SendTimeout = 5000,
                ReceiveTimeout = 30000
            };
            var connectTask = _client.ConnectAsync(ip, port);
            var timeout = Task.Delay(8000);
            // The 8-second limit is enforced with WhenAny because the connect call itself has no
            // timeout argument.
            if (await Task.WhenAny(connectTask, timeout) != connectTask)
                return new AuthResult { Success = false, ErrorMessage = "Failed to connect: Connection timeout (8s).", RawHwid = sessionToken };
            // Awaited again so a failed connect rethrows its exception here and is caught below.
            await connectTask;

            var stream = _client.GetStream();
            stream.ReadTimeout = 30000;
            stream.WriteTimeout = 5000;
            // false means disposing the SslStream also closes the network stream under it.
            _sslStream = new SslStream(stream, false);

            var options = new SslClientAuthenticationOptions
            {
                TargetHost = ip,
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    // A certificate that fails normal validation is accepted only when its hash
                    // string equals the one fixed value below.
                    if (sslPolicyErrors == SslPolicyErrors.None) return true;
                    if (certificate == null) return false;
                    var constHash = certificate.GetCertHashString();
                    return constHash == "18706F42419C7DA4F1FB4D102AC7F621082E5485";
                },
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            };

            await _sslStream.AuthenticateAsClientAsync(options);

            // Handshake: send Auth packet
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The signature covers "token:timestamp" in Unix milliseconds, which ties it to this
            // token and this moment.
            using var hmac = new HMACSHA256(SharedSecret);
            var parts = $"{sessionToken}:{ts}";
            var sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(parts));

            // Body order: token string, 8-byte big-endian timestamp, signature byte array, empty
            // byte array, a true byte, HWID string.
            using var packetStream = new MemoryStream();
            NettyStreamHelper.WriteUtf(packetStream, sessionToken);
            var tsBytes = BitConverter.GetBytes(ts);
            // BitConverter follows machine byte order, so the bytes are reversed to put the value
            // on the wire big-endian.
            if (BitConverter.IsLittleEndian) Array.Reverse(tsBytes);
            packetStream.Write(tsBytes, 0, 8);
            NettyStreamHelper.WriteByteArray(packetStream, sig);
            NettyStreamHelper.WriteByteArray(packetStream, Array.Empty<byte>());
            packetStream.WriteByte(1); // someBool = true
            NettyStreamHelper.WriteUtf(packetStream, hwid);

            var bodyBytes = packetStream.ToArray();
            await SendFrameAsync(0, bodyBytes);

            // Keep reading frames until we get the AuthResponse (ID 1),
            // skipping non-matching packets.
            const int MaxWaitFrames = 10;
            byte[] respBody = null!;
            // Frames with other IDs are discarded; if ten arrive without an ID 1, respBody stays
            // null and the attempt fails without a retry.
            for (int i = 0; i < MaxWaitFrames; i++)
            {
                var (respId, frameBody) = await ReadFrameAsync();
                if (respId == 1)
                {
                    respBody = frameBody;
                    break;
                }
            }

            if (respBody == null)
                return new AuthResult { Success = false, ErrorMessage = "Server failed to send AuthResponse.", RawHwid = sessionToken };

            using var ms = new MemoryStream(respBody);
            // A nonzero first byte means the server accepted the login.
            int success = ms.ReadByte();
            if (success == -1) throw new EndOfStreamException();

            if (success != 0)
            {
                int pRankId = ms.ReadByte();
                if (pRankId == -1) throw new EndOfStreamException();

                _username = NettyStreamHelper.ReadUtf(ms);

                // Start background read loop
                _cts = new CancellationTokenSource();
                // Started only after the handshake, so from here the loop is the only reader of
                // the stream.
                _ = Task.Run(() => ReadLoopAsync(_cts.Token));

                OnConnected?.Invoke();

                return new AuthResult { Success = true, Username = _username, RawHwid = sessionToken, RankId = (byte)pRankId };
            }
            else
            {
                string errorMsg = NettyStreamHelper.ReadUtf(ms);
                // The server's own reason is returned; because it does not carry the retry prefix,
                // ConnectAsync returns it without retrying.
                Disconnect();
                return new AuthResult { Success = false, ErrorMessage = errorMsg, RawHwid = sessionToken };
            }
        }
        catch (Exception ex)
        {
            // This prefix is what makes ConnectAsync retry.
            return new AuthResult { Success = false, ErrorMessage = "Failed to connect: " + ex.Message, RawHwid = sessionToken };
        }
    }

    /// <summary>
    /// Ends on cancellation, on a null stream or on any exception, including end of stream and
    /// parse errors; a pending read ends when Disconnect disposes the stream. Unknown frame IDs are
    /// skipped. OnDisconnected fires on every exit, including a deliberate Disconnect.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _sslStream != null)
            {
                var (id, frameBody) = await ReadFrameAsync();
                using var ms = new MemoryStream(frameBody);
                switch (id)
                {
                    case 2:
                        HandleKeepAlive(ms);
                        break;
                    case 3:
                        HandleChatMessage(ms);
                        break;
                    case 4:
                        HandleServerData(ms);
                        break;
                }
            }
        }
        catch (Exception)
        {
            // Connection closed or error
        }
        finally
        {
            _sessionToken = 0;
            OnDisconnected?.Invoke();
        }
    }

    /// <summary>
    /// The body holds two big-endian 64-bit values, a timestamp then a token. The reply sends
    /// _sessionToken and the received token XOR _sessionToken; while _sessionToken is 0 that second
    /// value equals the received one.
    /// </summary>
    private void HandleKeepAlive(MemoryStream ms)
    {
        var tsBytes = new byte[8];
        var stokenBytes = new byte[8];
        ms.Read(tsBytes, 0, 8);
        ms.Read(stokenBytes, 0, 8);
        if (BitConverter.IsLittleEndian) { Array.Reverse(tsBytes); Array.Reverse(stokenBytes); }

        long receivedStoken = BitConverter.ToInt64(stokenBytes, 0);
        long replyStoken = receivedStoken ^ _sessionToken;

        using var reply = new MemoryStream();
        var r1 = BitConverter.GetBytes(_sessionToken);
        var r2 = BitConverter.GetBytes(replyStoken);
        if (BitConverter.IsLittleEndian) { Array.Reverse(r1); Array.Reverse(r2); }
        reply.Write(r1, 0, 8);
        reply.Write(r2, 0, 8);
        // SendFrameAsync writes synchronously under the lock, so the reply is fully written before
        // this returns; a write error throws into the read loop and ends it.
        _ = SendFrameAsync(2, reply.ToArray());
    }

    private void HandleChatMessage(MemoryStream ms)
    {
        var sender = NettyStreamHelper.ReadUtf(ms);
        var content = NettyStreamHelper.ReadUtf(ms);
        var timestamp = NettyStreamHelper.ReadUtf(ms);
        // At end of body ReadByte returns -1, which this cast turns into 255.
        byte rankId = (byte)ms.ReadByte();

        var msg = new IrcMessage { Sender = sender, Content = content, Timestamp = timestamp, RankId = rankId };
        lock (_messages)
        {
            _messages.Add(msg);
            // Dropping the first entry keeps the history at 500, oldest out first.
            if (_messages.Count > 500) _messages.RemoveAt(0);
        }
        // Raised after the lock is released, so handlers can call GetMessages without blocking.
        OnChatMessage?.Invoke(msg);
    }

    private void HandleServerData(MemoryStream ms)
    {
        // Every type carries a string after the type byte, even types that do not use it; unknown
        // types are read and ignored.
        int rawType = ms.ReadByte();
        string content = NettyStreamHelper.ReadUtf(ms);
        switch (rawType)
        {
            case 1:
                OnError?.Invoke(content);
                break;
            case 2:
                _muted = true;
                _muteReason = content;
                OnMuteChanged?.Invoke(true, content);
                break;
            case 3:
                _muted = false;
                _muteReason = "";
                OnMuteChanged?.Invoke(false, "");
                break;
            case 4:
            case 6:
                UpdateOnlineUsers(content);
                break;
            case 5:
                lock (_messages)
                {
                    _messages.Clear();
                }
                OnChatRefreshRequired?.Invoke();
                break;
            case 7:
                lock (_messages)
                {
                    // Type 7 removes every stored message whose sender matches the given name, in
                    // any letter case.
                    _messages.RemoveAll(m => m.Sender.Equals(content, StringComparison.OrdinalIgnoreCase));
                }
                OnChatRefreshRequired?.Invoke();
                break;
        }
    }

    private void UpdateOnlineUsers(string content)
    {
        // Example: "alice:2,bob" gives "[STAFF] alice" and "bob", and a count of 2; entries
        // without a valid rank are kept as sent.
        var usersRaw = content.Split(',', StringSplitOptions.RemoveEmptyEntries);
        _onlineCount = usersRaw.Length;
        
        var parsedUsers = new List<string>();
        foreach (var u in usersRaw)
        {
            var parts = u.Split(':');
            if (parts.Length == 2 && byte.TryParse(parts[1], out byte rank))
            {
                parsedUsers.Add($"[{RankTitle(rank)}] {parts[0]}");
            }
            else
            {
                parsedUsers.Add(u);
            }
        }

        lock (_onlineUsers)
        {
            _onlineUsers.Clear();
            _onlineUsers.AddRange(parsedUsers);
        }
        // Handlers receive the local list, not the stored one, so changing it does not affect
        // GetOnlineUsers.
        OnUserListUpdated?.Invoke(parsedUsers, _onlineCount);
    }

    /// <summary>
    /// Only 1, 2 and 3 have titles; every other value, including 0 and 255, shows as FREE.
    /// </summary>
    public static string RankTitle(byte rank)
    {
        string title = "FREE";
        if (rank == 3) title = "CONSOLE";
        else if (rank == 2) title = "STAFF";
        else if (rank == 1) title = "ELITE";
        return title;
    }

    /// <summary>
    /// Silently sends nothing when disconnected, empty, or longer than 256 characters after
    /// trimming; the length check runs before filtering.
    /// </summary>
    public async Task SendChatMessageAsync(string message)
    {
        if (!IsConnected) return;

        message = message.Trim();
        if (string.IsNullOrEmpty(message) || message.Length > 256) return;

        // Allow ASCII and Polish characters
        var sb = new StringBuilder();
        foreach (char c in message)
        {
            // Only printable ASCII and the listed letters are kept; for example "Cześć 😀" becomes
            // "Cześć" after the emoji is dropped and the space trimmed.
            bool isAscii = c >= 0x20 && c <= 0x7e;
            bool isPolish = "ĄąĆćĘęŁłŃńÓóŚśŹźŻż".Contains(c);
            if (isAscii || isPolish)
            {
                sb.Append(c);
            }
        }
        message = sb.ToString().Trim();
        if (string.IsNullOrEmpty(message)) return;

        // ID: 3
        using var body = new MemoryStream();
        // Same layout as incoming chat frames, with sender and timestamp left empty and a channel
        // byte in place of the rank.
        NettyStreamHelper.WriteUtf(body, "");
        NettyStreamHelper.WriteUtf(body, message);
        NettyStreamHelper.WriteUtf(body, "");
        body.WriteByte(0); // msgChannel = 0 (chat)

        await SendFrameAsync(3, body.ToArray());
    }

    /// <summary>
    /// Frame: 4-byte big-endian length, packet ID as VarInt, body. The length counts one byte for
    /// the ID, which holds for IDs 0 to 127; a 10-byte body gives 11. When disconnected the frame
    /// is dropped.
    /// </summary>
    private Task SendFrameAsync(int packetId, byte[] body)
    {
        var stream = _sslStream;
        if (stream == null) return Task.CompletedTask;

        using var frameStream = new MemoryStream();

        // Netty frame: 4 bytes length + VarInt(packetId) + body
        var lenBytes = BitConverter.GetBytes(1 + body.Length);
        if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
        frameStream.Write(lenBytes, 0, 4);
        NettyStreamHelper.WriteVarInt(frameStream, packetId);
        frameStream.Write(body, 0, body.Length);

        var frame = frameStream.ToArray();
        // The write is synchronous, so a failure throws straight to the caller instead of into the
        // returned task.
        lock (_lock)
        {
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
        return Task.CompletedTask;
    }

    private async Task<(int, byte[])> ReadFrameAsync()
    {
        var stream = _sslStream ?? throw new InvalidOperationException("Not connected");

        var lenBuf = new byte[4];
        // The length counts the packet ID and the body, not the 4 length bytes themselves.
        await ReadExactAsync(stream, lenBuf, 4);
        if (BitConverter.IsLittleEndian) Array.Reverse(lenBuf);
        int frameLen = BitConverter.ToInt32(lenBuf, 0);

        var frameBody = new byte[frameLen];
        await ReadExactAsync(stream, frameBody, frameLen);

        // Parse: first byte = VarInt(packetId)
        using var ms = new MemoryStream(frameBody);
        int packetId = NettyStreamHelper.ReadVarInt(ms);
        // Taken from the stream position after the ID, so an ID longer than one byte still leaves
        // the right body length.
        int bodyLen = frameLen - (int)ms.Position;
        var body = new byte[bodyLen];
        ms.Read(body, 0, bodyLen);

        return (packetId, body);
    }

    private async static Task ReadExactAsync(Stream stream, byte[] buffer, int count)
    {
        int offset = 0;
        while (offset < count)
        {
            // ReadAsync may return fewer bytes than asked; 0 means the peer closed the connection.
            int read = await stream.ReadAsync(buffer, offset, count - offset);
            if (read <= 0)
            {
                throw new EndOfStreamException("Connection closed while reading data.");
            }
            offset += read;
        }
    }

    /// <summary>
    /// Can be called repeatedly; dispose errors are ignored. OnDisconnected is not raised here but
    /// by the read loop's finally block once its pending read fails.
    /// </summary>
    public void Disconnect()
    {
        _cts?.Cancel();
        _sessionToken = 0;
        try { _sslStream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
        _sslStream = null;
        _client = null;
    }

    public void Dispose() => Disconnect();
}
