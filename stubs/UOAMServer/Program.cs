// Stand-in for the group server, which is another program that cannot be had here. It speaks the
// client's protocol (one JSON object per line over TCP, described in
// src/Services/UOAMClientService.cs) so the link can be used and tested.
// Usage: UOAMServer [port=2002] [password=""] [bind address=127.0.0.1]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace UOAMServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 2002;
        string password = args.Length > 1 ? args[1] : string.Empty;
        var address = IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1");

        var listener = new TcpListener(address, port);
        listener.Start();
        Console.WriteLine($"UOAM stand-in server listening on {address}:{port}");
        await new LinkServer(password).RunAsync(listener);
    }
}

/// <summary>
/// One linked player's connection.
/// </summary>
public sealed class Session
{
    private readonly StreamWriter _writer;
    public TcpClient Client { get; }
    public uint Serial { get; init; }
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }

    public Session(TcpClient client)
    {
        Client = client;
        _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Send(JsonObject message)
    {
        try
        {
            lock (_writer)
                _writer.WriteLine(message.ToJsonString());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Send to {Name} failed: {ex.Message}");
        }
    }

    public JsonObject PlayerMessage() => new()
    {
        ["type"] = "player", ["serial"] = Serial, ["name"] = Name, ["x"] = X, ["y"] = Y, ["color"] = Color
    };
}

/// <summary>
/// Checks the password and bans, makes the first player the owner (then the earliest remaining
/// one), relays positions and chat, and lets only the owner kick, ban, unban and hand over
/// ownership. Bans are kept in memory and match a name or a non-zero serial.
/// </summary>
public sealed class LinkServer
{
    private readonly string _password;
    private readonly object _lock = new();
    private readonly List<Session> _sessions = new();
    private readonly List<(string Name, uint Serial, DateTime BannedAt)> _bans = new();
    private Session? _owner;
    private uint _nextSerial = 1;

    public LinkServer(string password) => _password = password;

    /// <summary>
    /// Serves every connection the started listener accepts, until the listener is stopped.
    /// </summary>
    public async Task RunAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = ServeAsync(client);
        }
    }

    public async Task ServeAsync(TcpClient client)
    {
        Session? session = null;
        try
        {
            using var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var message = JsonNode.Parse(line)!.AsObject();
                var type = (string?)message["type"];
                if (session == null)
                {
                    session = type == "hello" ? Join(client, message) : null;
                    if (session == null)
                        return;
                    continue;
                }
                Handle(session, type, message);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Connection error: {ex.Message}");
        }
        finally
        {
            if (session != null)
                Leave(session);
            client.Close();
        }
    }

    private Session? Join(TcpClient client, JsonObject hello)
    {
        var name = ((string?)hello["name"])?.Trim() ?? string.Empty;
        uint serial = (uint?)hello["serial"] ?? 0;
        string? refusal = null;
        Session? session = null;
        lock (_lock)
        {
            if ((string?)hello["password"] != _password)
                refusal = "Wrong password.";
            else if (name.Length == 0)
                refusal = "A player name is required.";
            else if (IsBanned(name, serial))
                refusal = "You are banned from this server.";
            else if (_sessions.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                refusal = "That name is already linked.";
            else
            {
                session = new Session(client) { Serial = _nextSerial++, Name = name, Color = (string?)hello["color"] ?? string.Empty };
                _sessions.Add(session);
                _owner ??= session;
            }
        }

        if (session == null)
        {
            new Session(client).Send(new JsonObject { ["type"] = "bye", ["reason"] = refusal });
            Console.WriteLine($"Refused {name}: {refusal}");
            return null;
        }

        session.Send(new JsonObject { ["type"] = "welcome", ["serial"] = session.Serial, ["owner"] = session == _owner });
        foreach (var other in Snapshot().Where(s => s != session))
            session.Send(other.PlayerMessage());
        Broadcast(session.PlayerMessage(), null);
        Broadcast(new JsonObject { ["type"] = "system", ["text"] = $"{name} joined." }, session);
        Console.WriteLine($"{name} joined (serial {session.Serial})");
        return session;
    }

    private void Leave(Session session)
    {
        Session? newOwner = null;
        lock (_lock)
        {
            if (!_sessions.Remove(session))
                return;
            if (_owner == session)
                newOwner = _owner = _sessions.FirstOrDefault();
        }
        Broadcast(new JsonObject { ["type"] = "left", ["name"] = session.Name }, null);
        newOwner?.Send(new JsonObject { ["type"] = "owner", ["owner"] = true });
        Console.WriteLine($"{session.Name} left");
    }

    private void Handle(Session session, string? type, JsonObject message)
    {
        switch (type)
        {
            case "position":
                session.X = (int?)message["x"] ?? session.X;
                session.Y = (int?)message["y"] ?? session.Y;
                Broadcast(session.PlayerMessage(), null);
                break;
            case "chat":
                Broadcast(new JsonObject { ["type"] = "chat", ["name"] = session.Name, ["text"] = (string?)message["text"], ["hue"] = (int?)message["hue"] ?? 0 }, session);
                break;
            case "banlist":
                JsonArray bans;
                lock (_lock)
                    bans = new JsonArray(_bans.Select(b => (JsonNode)new JsonObject { ["serial"] = b.Serial, ["name"] = b.Name, ["bannedAt"] = b.BannedAt }).ToArray());
                session.Send(new JsonObject { ["type"] = "banlist", ["bans"] = bans });
                break;
            case "kick" or "ban" or "unban" or "transfer":
                if (session != _owner)
                {
                    session.Send(new JsonObject { ["type"] = "system", ["text"] = $"Only the owner can {type}." });
                    break;
                }
                OwnerCommand(session, type, (string?)message["name"] ?? string.Empty, (uint?)message["serial"] ?? 0);
                break;
        }
    }

    private void OwnerCommand(Session owner, string type, string name, uint serial)
    {
        if (type == "unban")
        {
            lock (_lock)
                _bans.RemoveAll(b => Matches(b.Name, b.Serial, name, serial));
            owner.Send(new JsonObject { ["type"] = "system", ["text"] = $"Ban on {name} lifted." });
            return;
        }

        Session? target;
        lock (_lock)
            target = _sessions.FirstOrDefault(s => Matches(s.Name, s.Serial, name, serial));
        if (type == "ban")
        {
            lock (_lock)
                _bans.Add((target?.Name ?? name, target?.Serial ?? serial, DateTime.UtcNow));
        }
        if (target == null)
        {
            owner.Send(new JsonObject { ["type"] = "system", ["text"] = $"{name} is not linked." });
            return;
        }

        if (type == "transfer")
        {
            lock (_lock)
                _owner = target;
            owner.Send(new JsonObject { ["type"] = "owner", ["owner"] = false });
            target.Send(new JsonObject { ["type"] = "owner", ["owner"] = true });
            Broadcast(new JsonObject { ["type"] = "system", ["text"] = $"{target.Name} now owns the link." }, null);
            return;
        }

        target.Send(new JsonObject { ["type"] = "bye", ["reason"] = type == "ban" ? "You have been banned." : "You have been kicked." });
        target.Client.Close();
        Broadcast(new JsonObject { ["type"] = "system", ["text"] = $"{target.Name} was {(type == "ban" ? "banned" : "kicked")}." }, target);
    }

    private bool IsBanned(string name, uint serial) => _bans.Any(b => Matches(b.Name, b.Serial, name, serial));

    private static bool Matches(string name, uint serial, string wantedName, uint wantedSerial) =>
        (wantedSerial != 0 && serial == wantedSerial) || name.Equals(wantedName, StringComparison.OrdinalIgnoreCase);

    private List<Session> Snapshot()
    {
        lock (_lock)
            return _sessions.ToList();
    }

    private void Broadcast(JsonObject message, Session? except)
    {
        foreach (var session in Snapshot().Where(s => s != except))
            session.Send((JsonObject)message.DeepClone());
    }
}
