// Stand-in for the launcher's server, chat side: TLS on 127.0.0.1:6697, framed as the launcher's
// IrcTcpClient writes and reads (4-byte big-endian length, VarInt packet id, body).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorbeFen.Network;

namespace BelnorelServer;

public class ChatServer
{
    static readonly byte[] SharedSecret = Encoding.UTF8.GetBytes("YOUR_SHARED_SECRET");
    const int HistorySize = 50, RateLimitCount = 5, RateLimitWindowMs = 5000;
    const string Usage = "Usage: say <text> | mute <user> <minutes> <reason> | unmute <user> | clear | purge <user> | rank <user> <0-3>";

    readonly AccountStore _accounts;
    readonly X509Certificate2 _certificate;
    readonly List<Client> _clients = new();
    readonly List<(string Sender, string Text, string Time, byte Rank)> _history = new();

    public ChatServer(AccountStore accounts, X509Certificate2 certificate)
    {
        _accounts = accounts;
        _certificate = certificate;
    }

    class Client
    {
        public required SslStream Stream { get; init; }
        public required Account Account { get; init; }
        public readonly Queue<long> SentAtMs = new();

        public void Send(int id, Action<MemoryStream> write)
        {
            var frame = Frame(id, write);
            try
            {
                lock (this) Stream.Write(frame);
            }
            catch (Exception) { }
        }
    }

    public async Task RunAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 6697);
        listener.Start();
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    async Task ServeAsync(TcpClient tcp)
    {
        Client? client = null;
        using var stream = new SslStream(tcp.GetStream());
        try
        {
            await stream.AuthenticateAsServerAsync(_certificate);
            var (id, body) = await ReadFrameAsync(stream);
            string refusal = "Sign in first.";
            var account = id == 0 ? SignIn(body, out refusal) : null;
            if (account == null)
            {
                await stream.WriteAsync(Frame(1, b => { b.WriteByte(0); NettyStreamHelper.WriteUtf(b, refusal); }));
                return;
            }
            client = new Client { Stream = stream, Account = account };
            client.Send(1, b => { b.WriteByte(1); b.WriteByte(account.Rank); NettyStreamHelper.WriteUtf(b, account.Username); });
            lock (_clients)
            {
                foreach (var message in _history) client.Send(3, b => WriteMessage(b, message));
                _clients.Add(client);
            }
            if (account.IsMuted) client.Send(4, b => WriteServerData(b, 2, MuteText(account)));
            Console.WriteLine($"[chat] {account.Username} joined");
            BroadcastOnlineList();
            using var keepAlive = new Timer(_ => client.Send(2, b =>
            {
                var longs = new byte[16];
                BinaryPrimitives.WriteInt64BigEndian(longs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                BinaryPrimitives.WriteInt64BigEndian(longs.AsSpan(8), Random.Shared.NextInt64());
                b.Write(longs);
            }), null, 15000, 15000);

            while (true)
            {
                (id, body) = await ReadFrameAsync(stream);
                if (id == 3) OnChat(client, body);
            }
        }
        catch (Exception) { }
        finally
        {
            tcp.Dispose();
            if (client != null)
            {
                lock (_clients) _clients.Remove(client);
                Console.WriteLine($"[chat] {client.Account.Username} left");
                BroadcastOnlineList();
            }
        }
    }

    Account? SignIn(byte[] body, out string refusal)
    {
        using var ms = new MemoryStream(body);
        string token = NettyStreamHelper.ReadUtf(ms);
        var time = new byte[8];
        ms.ReadExactly(time);
        long sentAt = BinaryPrimitives.ReadInt64BigEndian(time);
        byte[] signature = NettyStreamHelper.ReadByteArray(ms);

        byte[] expected = HMACSHA256.HashData(SharedSecret, Encoding.UTF8.GetBytes($"{token}:{sentAt}"));
        refusal = "Invalid signature.";
        if (!CryptographicOperations.FixedTimeEquals(signature, expected)) return null;
        refusal = "Sign-in request expired.";
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentAt) > 60_000) return null;
        refusal = "Invalid session. Please log in again.";
        return _accounts.BySession(token);
    }

    void OnChat(Client client, byte[] body)
    {
        using var ms = new MemoryStream(body);
        NettyStreamHelper.ReadUtf(ms);
        string text = NettyStreamHelper.ReadUtf(ms).Trim();
        if (text.Length == 0 || client.Account.IsMuted) return;

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (client.SentAtMs)
        {
            while (client.SentAtMs.Count > 0 && now - client.SentAtMs.Peek() >= RateLimitWindowMs) client.SentAtMs.Dequeue();
            if (client.SentAtMs.Count >= RateLimitCount)
            {
                long wait = (client.SentAtMs.Peek() + RateLimitWindowMs - now + 999) / 1000;
                client.Send(4, b => WriteServerData(b, 1, $"RATE_LIMIT:{wait}"));
                return;
            }
            client.SentAtMs.Enqueue(now);
        }
        Broadcast(client.Account.Username, text, client.Account.Rank);
    }

    void Broadcast(string sender, string text, byte rank)
    {
        var message = (sender, text, DateTime.Now.ToString("HH:mm"), rank);
        lock (_clients)
        {
            _history.Add(message);
            if (_history.Count > HistorySize) _history.RemoveAt(0);
            foreach (var c in _clients) c.Send(3, b => WriteMessage(b, message));
        }
    }

    void SendToAll(byte type, string content, Func<Client, bool>? only = null)
    {
        lock (_clients)
            foreach (var c in _clients.Where(c => only == null || only(c)))
                c.Send(4, b => WriteServerData(b, type, content));
    }

    void BroadcastOnlineList()
    {
        string list;
        lock (_clients)
            list = string.Join(",", _clients.Select(c => c.Account).Distinct().Select(a => $"{a.Username}:{a.Rank}"));
        SendToAll(4, list);
    }

    static string MuteText(Account account) =>
        account.MutedUntilMs == -1 ? $"permanent||{account.MuteReason}" : $"temp|{account.MutedUntilMs}|{account.MuteReason}";

    /// <summary>The stand-in's console: say, mute, unmute, clear, purge, rank.</summary>
    public string Command(string line)
    {
        var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        if (words[0] == "say" && words.Length > 1)
        {
            Broadcast("CONSOLE", line.Trim()[4..].Trim(), 3);
            return "Said.";
        }
        if (words[0] == "clear")
        {
            lock (_clients) _history.Clear();
            SendToAll(5, "");
            return "Chat cleared.";
        }
        var account = words.Length > 1 ? _accounts.ByName(words[1]) : null;
        if (account == null) return Usage;
        bool IsUser(Client c) => c.Account == account;
        switch (words[0])
        {
            case "mute" when words.Length > 2 && double.TryParse(words[2], CultureInfo.InvariantCulture, out double minutes) && minutes >= 0:
                account.MutedUntilMs = minutes == 0 ? -1 : DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds();
                account.MuteReason = words.Length > 3 ? words[3] : "No reason given";
                SendToAll(2, MuteText(account), IsUser);
                return $"{account.Username} muted.";
            case "unmute":
                account.MutedUntilMs = 0;
                SendToAll(3, "", IsUser);
                return $"{account.Username} unmuted.";
            case "purge":
                lock (_clients) _history.RemoveAll(m => m.Sender.Equals(account.Username, StringComparison.OrdinalIgnoreCase));
                SendToAll(7, account.Username);
                return $"Messages of {account.Username} purged.";
            case "rank" when words.Length > 2 && byte.TryParse(words[2], out byte rank) && rank <= 3:
                account.Rank = rank;
                BroadcastOnlineList();
                return $"{account.Username} is now rank {rank}.";
        }
        return Usage;
    }

    static void WriteMessage(MemoryStream body, (string Sender, string Text, string Time, byte Rank) message)
    {
        NettyStreamHelper.WriteUtf(body, message.Sender);
        NettyStreamHelper.WriteUtf(body, message.Text);
        NettyStreamHelper.WriteUtf(body, message.Time);
        body.WriteByte(message.Rank);
    }

    static void WriteServerData(MemoryStream body, byte type, string content)
    {
        body.WriteByte(type);
        NettyStreamHelper.WriteUtf(body, content);
    }

    static byte[] Frame(int id, Action<MemoryStream> write)
    {
        using var body = new MemoryStream();
        NettyStreamHelper.WriteVarInt(body, id);
        write(body);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, (int)body.Length);
        body.ToArray().CopyTo(frame, 4);
        return frame;
    }

    static async Task<(int, byte[])> ReadFrameAsync(Stream stream)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length);
        var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
        await stream.ReadExactlyAsync(frame);
        using var ms = new MemoryStream(frame);
        int id = NettyStreamHelper.ReadVarInt(ms);
        return (id, frame[(int)ms.Position..]);
    }
}
