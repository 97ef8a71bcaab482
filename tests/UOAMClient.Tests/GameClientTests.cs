/*
 * Tests for position tracking, client picking and house message parsing. In the pipe tests the
 * test plays the plugin: it connects to the "ClassicUO_PositionAPI" pipe that the service or
 * reader serves and writes newline-ended "POSITION:x,y" text. Wait.Until then holds the test until
 * that position appears. The other tests call static parsers directly with window titles and
 * message values.
 */
using System.IO.Pipes;
using System.Text;
using UOAMClient.Models;
using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

/// <summary>
/// The game client's side: the position pipe its plugin writes to, picking a client, its title,
/// and the house messages of its assistant.
/// </summary>
public class GameClientTests
{
    [Fact]
    public async Task PositionsFromThePluginPipeAreTracked()
    {
        using var tracking = new PositionTrackingService(new ClientDetectionService());
        var updates = new List<(int x, int y)>();
        // The event handler adds to the list and the test reads it, so both take the same lock and
        // never touch the list at once.
        tracking.PositionUpdated += (_, position) => { lock (updates) updates.Add(position); };
        tracking.StartTracking();
        // The second StartTracking must leave tracking working as before; the exact update list
        // asserted at the end would show a lost or repeated report.
        tracking.StartTracking();

        using var plugin = new NamedPipeClientStream(".", "ClassicUO_PositionAPI", PipeDirection.Out);
        await plugin.ConnectAsync(5000);
        var writer = new StreamWriter(plugin, new UTF8Encoding(false)) { AutoFlush = true };

        // The newline ends the message, and AutoFlush sends it to the pipe as soon as it is
        // written.
        await writer.WriteAsync("POSITION:1500,1200\n");
        await Wait.Until(() => tracking.GetCurrentPosition() == (1500, 1200));
        await writer.WriteAsync("POSITION:0,0\n");
        await Wait.Until(() => { lock (updates) return updates.Contains((0, 0)); });

        // The update event still reported (0, 0), but the current position is now null, so (0, 0)
        // counts as no position.
        Assert.Null(tracking.GetCurrentPosition());
        lock (updates)
            Assert.Equal(new[] { (1500, 1200), (0, 0) }, updates);
        tracking.StopTracking();
        Assert.False(tracking.IsTracking);
    }

    [Fact]
    public async Task PositionReaderServesThePipeAgainAfterStop()
    {
        var reader = new ClassicUOPositionReader();
        try
        {
            Assert.True(await reader.StartAsync());
            // Stopping and starting again must serve the pipe anew; the plugin below connects to
            // the second server.
            reader.Stop();
            Assert.True(await reader.StartAsync());

            using var plugin = new NamedPipeClientStream(".", "ClassicUO_PositionAPI", PipeDirection.Out);
            await plugin.ConnectAsync(5000);
            var writer = new StreamWriter(plugin, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteAsync("POSITION:700,800\n");
            await Wait.Until(() => reader.GetCurrentPosition() == (700, 800));
        }
        finally
        {
            reader.Dispose();
        }
    }

    [Fact]
    public void PickBestClientPrefersExactThenNearestThenFirst()
    {
        // This title lacks the "name (shard)" part that the other two carry.
        var loginScreen = new UOClientInfo { WindowTitle = "ClassicUO - 1.0" };
        var bob = new UOClientInfo { WindowTitle = "UO - Bob (Atlantic) - Razor" };
        var alice = new UOClientInfo { WindowTitle = "UO - Alice (Pacific) - Razor" };
        var clients = new[] { loginScreen, bob, alice };

        // A full title match picks alice, even though bob comes first in the array.
        Assert.Same(alice, PositionTrackingService.PickBestClient(clients, "UO - Alice (Pacific) - Razor"));
        Assert.Same(bob, PositionTrackingService.PickBestClient(clients, "Bob (Atlantic)"));
        // Neither title resembles "Nothing alike", so the first client in the array is chosen;
        // with no clients the result is null.
        Assert.Same(loginScreen, PositionTrackingService.PickBestClient(clients, "Nothing alike"));
        Assert.Null(PositionTrackingService.PickBestClient(Array.Empty<UOClientInfo>(), "Bob"));
    }

    [Fact]
    public void WindowTitleGivesCharacterAndShard()
    {
        Assert.Equal(("Bob the Smith", "Atlantic"), ClientDetectionService.ParseWindowTitle("UO - Bob the Smith (Atlantic) - Razor v1.9"));
        // A title without the "UO - name (shard)" form gives two empty strings, not null.
        Assert.Equal(("", ""), ClientDetectionService.ParseWindowTitle("ClassicUO - 1.0"));
    }

    [Fact]
    public void HousePlacementMessageGivesTheHouseGraphicAndType()
    {
        // A placed house: the graphic as it is.
        var (graphic, isPreview) = MultiDetectionHelper.ParseMultiMessage((nint)0x008C);
        Assert.Equal((0x8C, false), (graphic, isPreview));
        Assert.True(MultiDetectionHelper.IsHouseGraphic(graphic));
        Assert.Equal("patio house", MultiDetectionHelper.ClassifyHouseType("large patio house"));
        // A name with a suffix takes the longest key it holds, not the shorter "sandstone".
        Assert.Equal((24, 24), HouseFootprints.GetFootprint("sandstone keep (east)"));
        Assert.Equal((15, 14), HouseFootprints.GetFootprint("sandstone house with patio (south)"));

        // A placement preview carries the 0x4000 flag.
        Assert.Equal((0x64, true), MultiDetectionHelper.ParseMultiMessage((nint)0x4064));
        // A boat is not a house.
        var boat = MultiDetectionHelper.ParseMultiMessage((nint)0x0005).graphic;
        // Graphic 0x0005 comes back with 0x4000 added, unlike the house graphic 0x008C, which
        // comes back unchanged. IsHouseGraphic rejects it and its rotation is 90 degrees.
        Assert.Equal(0x4005, boat);
        Assert.False(MultiDetectionHelper.IsHouseGraphic(boat));
        Assert.Equal(90.0, MultiDetectionHelper.GetBoatRotationDegrees(boat));
    }
}
