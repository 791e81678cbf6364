/*
 * Tests ShopPresence, which serves a presence pipe that helper pages join with a binding for one
 * shop. Each test builds a presence over a temp directory and starts Listen with a callback that
 * counts changes to the connected set. A binding has three dot-separated parts: the first names
 * the YC.Presence. pipe, the second is the shop id, and the third is tied to that id. A suffix
 * after | asks for a background connection or files a card report.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace ObtaRix.Desktop;

public class ShopPresenceTests : IDisposable
{
    private const string Online = """{"online":true}""";
    private readonly DirectoryInfo directory = Directory.CreateTempSubdirectory("obtarix-presence-");
    private readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
    private readonly ShopPresence presence;
    /// <summary>
    /// Updated with Interlocked from the listener callback, and Until polls it.
    /// </summary>
    private int changes;

    public ShopPresenceTests()
    {
        presence = new ShopPresence(directory.FullName);
        _ = presence.Listen(() => Interlocked.Increment(ref changes), timeout.Token);
    }

    public void Dispose()
    {
        timeout.Cancel();
        timeout.Dispose();
        directory.Delete(true);
    }

    private async Task<NamedPipeClientStream> Connect(string handshake)
    {
        // Every binding has the same first part, so binding 1's pipe name serves connections for
        // any shop.
        var pipe = new NamedPipeClientStream(".", "YC.Presence." + presence.Binding(1).Split('.')[0],
            PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        await ShopExtension.WriteFrame(pipe, Encoding.ASCII.GetBytes(handshake), timeout.Token);
        return pipe;
    }

    private async Task<string> Receive(Stream pipe) =>
        Encoding.ASCII.GetString(await ShopExtension.ReadFrame(pipe, timeout.Token));

    /// <summary>
    /// Polls every 20 ms until the condition holds, bounded by the test timeout.
    /// </summary>
    private async Task Until(Func<bool> condition)
    {
        while (!condition()) await Task.Delay(20, timeout.Token);
    }

    [Fact]
    public async Task AHelperIsOnlineWhileItsPresencePipeIsOpen()
    {
        // Two presences over the same directory give shop 7 the same binding.
        Assert.Equal(presence.Binding(7), new ShopPresence(directory.FullName).Binding(7));
        using (var pipe = await Connect(presence.Binding(7)))
        {
            Assert.Equal(Online, await Receive(pipe));
            await Until(() => presence.Connected.Contains(7));
            // A plain connection is online but is not a background connection.
            Assert.False(presence.HasBackground(7));
        }
        // Connecting and disconnecting each fire the callback, so changes reaches 2 once shop 7
        // goes offline.
        await Until(() => presence.Connected.Length == 0 && changes == 2);
    }

    [Fact]
    public async Task ABackgroundHelperReceivesTheDispatchedGrant()
    {
        using var pipe = await Connect(presence.Binding(7) + "|background");
        Assert.Equal(Online, await Receive(pipe));
        // After Dispatch, the background connection gets the grant as a JSON frame.
        await presence.Dispatch(7, "draft.abc", timeout.Token);
        Assert.True(presence.HasBackground(7));
        Assert.Equal("""{"grant":"draft.abc"}""", await Receive(pipe));
    }

    [Fact]
    public async Task ACardReportIsFreshOnlyForAConnectedShopWithAMatchingMall()
    {
        // A card report for shop 8, which is not connected, is answered with {} but does not count
        // as fresh.
        using (var unconnected = await Connect(presence.Binding(8) + "|card|1234|127.0.0.1|1234"))
            Assert.Equal("{}", await Receive(unconnected));
        using var pipe = await Connect(presence.Binding(7));
        Assert.Equal(Online, await Receive(pipe));
        await Until(() => presence.Connected.Contains(7));
        // With shop 7 online, a card whose last field differs from its first gets no reply and its
        // pipe closes.
        using (var mismatched = await Connect(presence.Binding(7) + "|card|1234|127.0.0.1|999"))
            await Assert.ThrowsAsync<EndOfStreamException>(() => Receive(mismatched));
        Assert.Empty(presence.Cards);
        using (var card = await Connect(presence.Binding(7) + "|card|1234|127.0.0.1|1234"))
            Assert.Equal("{}", await Receive(card));
        // The matching card for connected shop 7 is then the only fresh card.
        var fresh = Assert.Single(presence.FreshCards);
        Assert.Equal(7, fresh.Key);
        Assert.Equal(new ShopPresence.Card("1234", "127.0.0.1", "1234"), fresh.Value.card);
    }

    [Theory]
    [InlineData("hmac")]
    [InlineData("padded")]
    [InlineData("zero")]
    public async Task AForgedBindingGetsNoReplyAndStaysOffline(string forgery)
    {
        // The three forgeries are shop 7 with shop 8's third part, the id written as 007, and shop
        // 0's own binding.
        string[] real = presence.Binding(7).Split('.');
        string binding = forgery switch
        {
            "hmac" => $"{real[0]}.7.{presence.Binding(8).Split('.')[2]}",
            "padded" => $"{real[0]}.007.{real[2]}",
            _ => presence.Binding(0),
        };
        using var pipe = await Connect(binding);
        // Each forgery gets no reply and leaves every shop offline.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Receive(pipe));
        Assert.Empty(presence.Connected);
    }
}
