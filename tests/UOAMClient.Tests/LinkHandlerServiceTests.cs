/*
 * Starts the handler's pipe server and sends a link through the static sender, which a second copy
 * of the app would use. The DeepLinkReceived event must then give back the same string, query and
 * all.
 */
using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

public class LinkHandlerServiceTests
{
    [Fact]
    public async Task LinkSentToTheRunningCopyArrivesUnchanged()
    {
        var handler = new LinkHandlerService();
        // TrySetResult keeps the first link and ignores any later one.
        var received = new TaskCompletionSource<string>();
        handler.DeepLinkReceived += (_, link) => received.TrySetResult(link);
        handler.StartIpcServer();
        try
        {
            const string link = "uoam://go?x=1500&y=1200";
            bool sent = false;
            // The server may still be starting its pipe.
            for (int i = 0; i < 20 && !sent; i++)
                sent = LinkHandlerService.SendToRunningInstance(link);

            Assert.True(sent);
            Assert.Equal(link, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            handler.StopIpcServer();
        }
    }
}
