using System.Net;
using System.Net.Sockets;
using UOAMClient.Models;
using UOAMClient.Services;
using UOAMServer;
using Xunit;

namespace UOAMClient.Tests;

/// <summary>
/// The link client against the stand-in server on 127.0.0.1.
/// </summary>
public class UOAMClientServiceTests : IDisposable
{
    private const string Password = "secret";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<UOAMClientService> _clients = new();

    public UOAMClientServiceTests()
    {
        _listener.Start();
        // The accept loop runs in the background until Dispose stops the listener.
        _ = new LinkServer(Password).RunAsync(_listener);
    }

    public void Dispose()
    {
        foreach (var client in _clients)
            client.Dispose();
        _listener.Stop();
    }

    private UOAMServerSettings SettingsFor(string name, string password = Password) => new()
    {
        Host = "127.0.0.1",
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port,
        Password = password,
        PlayerName = name,
        PlayerColor = "0481",
        UpdateInterval = 0
    };

    private async Task<UOAMClientService> ConnectAsync(string name)
    {
        var client = new UOAMClientService();
        // The client is recorded before connecting, so a failed client is disposed too.
        _clients.Add(client);
        Assert.True(await client.ConnectAsync(SettingsFor(name)));
        return client;
    }

    [Fact]
    public async Task LinkedPlayersSeeEachOthersMoves()
    {
        var alice = await ConnectAsync("Alice");
        var bob = await ConnectAsync("Bob");
        int aliceListChanges = 0;
        alice.PlayersListChanged += (_, _) => Interlocked.Increment(ref aliceListChanges);

        bob.ReportPosition(1500, 1200);
        alice.ReportPosition(300, 400);

        await Wait.Until(() => alice.Players.TryGetValue("Bob", out var b) && b.X == 1500 && b.Y == 1200);
        await Wait.Until(() => bob.Players.TryGetValue("Alice", out var a) && a.X == 300 && a.Y == 400);
        Assert.True(aliceListChanges > 0);
        Assert.Equal("0481", alice.Players["Bob"].Color);
        // Alice connected first, so the server made her the owner.
        Assert.True(alice.IsOwner);
        Assert.False(bob.IsOwner);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var client = new UOAMClientService();
        _clients.Add(client);
        Exception? error = null;
        client.ErrorOccurred += (_, ex) => error = ex;

        // The server answers a wrong password with a bye carrying "Wrong password.". The client
        // reports it through ErrorOccurred, whose message must mention the password.
        Assert.False(await client.ConnectAsync(SettingsFor("Mallory", "wrong")));
        Assert.False(client.IsConnected);
        Assert.Contains("password", error?.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task ChatReachesTheOthersWithItsHueButNotTheSender()
    {
        var alice = await ConnectAsync("Alice");
        var bob = await ConnectAsync("Bob");
        var aliceHeard = new List<string>();
        (string From, string Text, ushort Hue)? bobHeard = null;
        alice.ChatMessageReceived += (_, from, text, _) => aliceHeard.Add(text);
        bob.ChatMessageReceived += (_, from, text, hue) => bobHeard = (from, text, hue);

        // The server relays chat to everyone except the sender, so only Bob hears it. The hue goes
        // out as an int and arrives as a ushort.
        alice.SendChat("hello", 1153);

        await Wait.Until(() => bobHeard != null);
        Assert.Equal(("Alice", "hello", (ushort)1153), bobHeard);
        Assert.Empty(aliceHeard);
    }

    [Fact]
    public async Task BannedPlayerIsDroppedListedAndKeptOutUntilUnbanned()
    {
        var owner = await ConnectAsync("Owner");
        var bob = await ConnectAsync("Bob");
        // Wait until Bob is in the owner's list, so that his serial can be read.
        await Wait.Until(() => owner.Players.ContainsKey("Bob"));
        List<BannedPlayer>? bans = null;
        owner.BanListReceived += (_, list) => bans = list;

        owner.SendBan("Bob", owner.Players["Bob"].Serial);
        await Wait.Until(() => !bob.IsConnected);
        await Wait.Until(() => !owner.Players.ContainsKey("Bob"));
        owner.RequestBanList();
        await Wait.Until(() => bans != null);
        Assert.Equal("Bob", Assert.Single(bans!).Name);

        // The same client object reconnects under the same name and is refused while the ban
        // holds.
        Assert.False(await bob.ConnectAsync(SettingsFor("Bob")));

        // With serial 0 the server's match checks the name only, so the ban recorded under "Bob"
        // is lifted.
        owner.SendUnban("Bob", 0);
        // Clear the old list first, so the wait below sees only the reply to this request.
        bans = null;
        owner.RequestBanList();
        await Wait.Until(() => bans != null);
        Assert.Empty(bans!);
        Assert.True(await bob.ConnectAsync(SettingsFor("Bob")));
    }

    [Fact]
    public async Task OnlyTheOwnerMayKick()
    {
        var owner = await ConnectAsync("Owner");
        var bob = await ConnectAsync("Bob");
        string? refusal = null;
        // The server's refusal reads "Only the owner can kick."; the handler keeps the first
        // message containing "owner".
        bob.SystemMessageReceived += (_, text) => refusal ??= text.Contains("owner") ? text : null;

        bob.SendKick("Owner", 0);

        await Wait.Until(() => refusal != null);
        // The owner still being connected shows the kick was refused.
        Assert.True(owner.IsConnected);

        owner.SendKick("Bob", 0);
        await Wait.Until(() => !bob.IsConnected);
    }

    [Fact]
    public async Task TransferringOwnershipTellsBothSides()
    {
        var owner = await ConnectAsync("Owner");
        var bob = await ConnectAsync("Bob");
        bool? ownerSide = null, bobSide = null;
        owner.OwnershipChanged += (_, isOwner) => ownerSide = isOwner;
        bob.OwnershipChanged += (_, isOwner) => bobSide = isOwner;

        owner.SendTransferOwnership("Bob", 0);

        await Wait.Until(() => ownerSide == false && bobSide == true);
        Assert.True(bob.IsOwner);
        Assert.False(owner.IsOwner);
    }

    [Fact]
    public async Task DisconnectEmptiesPlayers()
    {
        var alice = await ConnectAsync("Alice");
        // The server's player broadcast includes the joiner, so Alice's own entry shows up in her
        // list.
        await Wait.Until(() => alice.Players.ContainsKey("Alice"));
        bool listChanged = false;
        alice.PlayersListChanged += (_, _) => listChanged = true;

        // Disconnecting must empty Players and raise PlayersListChanged.
        await alice.DisconnectAsync();

        Assert.Empty(alice.Players);
        Assert.True(listChanged);
        Assert.False(alice.IsConnected);
    }
}
