/*
 * Tests the pipes that carry shop steps between the desktop, a browser helper page and the
 * native-messaging relay. A frame is a four-byte length followed by the body, and ReadFrame and
 * WriteFrame handle it. DraftStep and ReadTemplate pass a grant to an opener callback and then
 * serve a named pipe derived from that grant. Helper plays a page that connects to that pipe
 * directly, while Browser runs Relay in-process, so frames pass through stdin and stdout. Arm
 * returns a URL whose fragment names the credentials pipe, and every wait is bounded by a
 * ten-second token.
 */
using System.IO.Pipes;
using Pipe = System.IO.Pipelines.Pipe;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ObtaRix.Desktop;

public class ShopExtensionTests : IDisposable
{
    /// <summary>
    /// Cancels after ten seconds, so a stuck pipe fails the test instead of hanging; Dispose
    /// cancels it to end any background work.
    /// </summary>
    private readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
    private CancellationToken Stop => timeout.Token;

    public void Dispose()
    {
        timeout.Cancel();
        timeout.Dispose();
    }

    /// <summary>
    /// Relay's first frame is a JSON string, so names and grants are sent serialized with quotes.
    /// </summary>
    private static string Quote(string text) => JsonSerializer.Serialize(text);

    private static string Ready(string version) => $$"""{"ready":true,"version":"{{version}}"}""";

    private static Task Send(Stream stream, string json, CancellationToken stop) =>
        ShopExtension.WriteFrame(stream, Encoding.UTF8.GetBytes(json), stop);

    /// <summary>
    /// Passes null as the limit, so long replies are read whole.
    /// </summary>
    private static async Task<string> Receive(Stream stream, CancellationToken stop) =>
        Encoding.UTF8.GetString(await ShopExtension.ReadFrame(stream, stop, null));

    /// <summary>
    /// Writes a length prefix in host byte order followed by the given number of zero bytes, so the
    /// declared length and the real one can differ.
    /// </summary>
    private static MemoryStream Framed(int length, int bytes)
    {
        var stream = new MemoryStream();
        stream.Write(BitConverter.GetBytes(length));
        stream.Write(new byte[bytes]);
        stream.Position = 0;
        return stream;
    }

    /// <summary>The helper's side of a desktop pipe.</summary>
    private async Task Helper(string pipeName, Func<Stream, Task> exchange)
    {
        // Connects as a client to the pipe the desktop side serves, then runs the exchange on it.
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(Stop);
        await exchange(pipe);
    }

    /// <summary>The browser's side of a native-messaging host: frames in on stdin, frames out on stdout.</summary>
    private sealed class Browser
    {
        /// <summary>
        /// Two in-memory pipes act as stdin and stdout: the test writes stdin and reads stdout,
        /// while Relay reads stdin and writes stdout.
        /// </summary>
        private readonly Pipe stdin = new(), stdout = new();
        private readonly Stream input, output;
        internal readonly Task Relay;

        internal Browser()
        {
            input = stdin.Writer.AsStream();
            output = stdout.Reader.AsStream();
            // Relay runs on the thread pool so the test can talk to it meanwhile, and the Relay
            // task is awaited to see it finish.
            Relay = Task.Run(() => ShopExtension.Relay(stdin.Reader.AsStream(), stdout.Writer.AsStream()));
        }

        internal Task Send(string json, CancellationToken stop) => ShopExtensionTests.Send(input, json, stop);
        internal Task<string> Receive(CancellationToken stop) => ShopExtensionTests.Receive(output, stop);
        /// <summary>
        /// Completing the stdin writer is the end of input that Relay sees.
        /// </summary>
        internal Task Close() => stdin.Writer.CompleteAsync().AsTask();
    }

    [Fact]
    public async Task ReadFrameHoldsItsLimitsAndReadsAnUncappedFrameWhole()
    {
        // Under the default limit, a one-byte frame and one over 8 KB are refused, and a frame
        // that declares 100 bytes but has 10 runs out. With no limit, even int.MaxValue is not
        // refused up front but runs out of data.
        await Assert.ThrowsAsync<InvalidDataException>(() => ShopExtension.ReadFrame(Framed(1, 1), Stop));
        await Assert.ThrowsAsync<InvalidDataException>(() => ShopExtension.ReadFrame(Framed(8 * 1024 + 1, 8 * 1024 + 1), Stop));
        await Assert.ThrowsAsync<EndOfStreamException>(() => ShopExtension.ReadFrame(Framed(100, 10), Stop));
        await Assert.ThrowsAsync<EndOfStreamException>(() => ShopExtension.ReadFrame(Framed(int.MaxValue, 10), Stop, null));
        // 200,000 random bytes, far above the default limit, make the round trip intact.
        var large = RandomNumberGenerator.GetBytes(200_000);
        var stream = new MemoryStream();
        await ShopExtension.WriteFrame(stream, large, Stop);
        stream.Position = 0;
        Assert.Equal(large, await ShopExtension.ReadFrame(stream, Stop, null));
    }

    [Theory]
    [InlineData("pricing", "draft.")]
    [InlineData("image", "material.")]
    public async Task DraftStepHandsTheGrantToTheReadyHelperAndReturnsItsReceipt(string step, string kind)
    {
        var opened = new List<string>();
        JsonNode? sent = null;
        Task? helper = null;
        // The opener gets the grant, and the helper connects to YC.Draft. plus the grant without
        // its kind prefix, says it is ready, reads the request and answers.
        var reply = await ShopExtension.DraftStep(grant =>
        {
            opened.Add(grant);
            helper = Helper("YC.Draft." + grant[kind.Length..], async pipe =>
            {
                await Send(pipe, """{"ready":true}""", Stop);
                sent = JsonNode.Parse(await ShopExtension.ReadFrame(pipe, Stop));
                // The reply echoes the request's step and mall and adds httpLogs, which are gone
                // from what DraftStep returns.
                await Send(pipe, $$"""{"ok":true,"step":"{{sent!["step"]}}","mall":"{{sent["mall"]}}","httpLogs":[{"status":200}],"price":5}""", Stop);
            });
            return Task.CompletedTask;
        }, step, "1234", new JsonObject { ["sku"] = "A1" }, () => { }, Stop);
        await helper!;
        // Pricing gets a draft. grant and image gets a material. grant, each followed by 64
        // lowercase hex digits, and both connect through YC.Draft.
        Assert.Matches("^" + kind.Replace(".", "\\.") + "[0-9a-f]{64}$", Assert.Single(opened));
        // The payload travels as a JSON string, not as a nested object.
        Assert.Equal("""{"sku":"A1"}""", sent!["payload"]!.GetValue<string>());
        Assert.Equal($$"""{"ok":true,"step":"{{step}}","mall":"1234","price":5}""", reply.ToJsonString());
    }

    [Fact]
    public async Task DraftStepWaitsForAHelperThatIsUpdatingAndTriesAgain()
    {
        var helpers = new List<Task>();
        var reply = await ShopExtension.DraftStep(grant =>
        {
            // grant[6..] drops the six-character draft. prefix.
            bool first = helpers.Count == 0;
            helpers.Add(Helper("YC.Draft." + grant[6..], async pipe =>
            {
                // The first helper reports updateRequired and closes, so DraftStep opens a second
                // grant, and that helper completes the card step.
                await Send(pipe, first ? """{"updateRequired":true}""" : """{"ready":true}""", Stop);
                if (first) return;
                await ShopExtension.ReadFrame(pipe, Stop);
                await Send(pipe, """{"ok":true,"step":"card","mall":"","shopId":"1234"}""", Stop);
            }));
            return Task.CompletedTask;
        }, "card", "", new JsonObject(), () => { }, Stop);
        await Task.WhenAll(helpers);
        Assert.Equal(2, helpers.Count);
        Assert.Equal("1234", reply["shopId"]!.GetValue<string>());
    }

    /// <summary>
    /// A ready of false gives shop_version, a ready helper that closes without replying gives
    /// shop_relay, a receipt for mall 999 instead of 1234 gives draft_receipt, and a helper's
    /// errorCode is passed through as the code.
    /// </summary>
    [Theory]
    [InlineData("pricing", """{"ready":false}""", null, "shop_version")]
    [InlineData("pricing", """{"ready":true}""", null, "shop_relay")]
    [InlineData("pricing", """{"ready":true}""", """{"ok":true,"step":"pricing","mall":"999"}""", "draft_receipt")]
    [InlineData("switchShop", """{"ready":true}""", """{"ok":false,"errorCode":"shop_login_required"}""", "shop_login_required")]
    [InlineData("session", """{"ready":true}""", """{"ok":false,"step":"session","mall":"1234","errorCode":"mall_selection_required"}""", "mall_selection_required")]
    public async Task DraftStepRefusesAHelperThatIsNotReadyOrDoesNotConfirm(string step, string ready, string? reply, string code)
    {
        Task? helper = null;
        var error = await Assert.ThrowsAsync<ShellException>(() => ShopExtension.DraftStep(grant =>
        {
            helper = Helper("YC.Draft." + grant[6..], async pipe =>
            {
                await Send(pipe, ready, Stop);
                if (reply is null) return;
                await ShopExtension.ReadFrame(pipe, Stop);
                await Send(pipe, reply, Stop);
            });
            return Task.CompletedTask;
        }, step, "1234", new JsonObject(), () => { }, Stop));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task ReadTemplateReturnsTheBodyForItsSpuAndAcknowledgesIt()
    {
        const string body = """{"productId":123,"productSkcReqs":[{"skc":1}]}""";
        string? grant = null, acknowledgement = null;
        Task? helper = null;
        var template = await ShopExtension.ReadTemplate("123", opened =>
        {
            grant = opened;
            // The grant has the form template.<spu>.<hex>, and the pipe is named after its third
            // part.
            helper = Helper("YC.Template." + opened.Split('.')[2], async pipe =>
            {
                // The helper first names the SPU it read, then sends the body, then waits for the
                // acknowledgement.
                await Send(pipe, "spu:123", Stop);
                await Send(pipe, body, Stop);
                acknowledgement = await Receive(pipe, Stop);
            });
            return Task.CompletedTask;
        }, Stop);
        await helper!;
        Assert.Matches("^template\\.123\\.[0-9a-f]{64}$", grant);
        Assert.Equal(body, template);
        Assert.Equal("""{"received":true}""", acknowledgement);
    }

    /// <summary>
    /// A tag for another SPU or a body with no productSkcReqs gives template_source, and an SPU
    /// with a leading zero gives template_spu.
    /// </summary>
    [Theory]
    [InlineData("123", "spu:124", """{"productSkcReqs":[{"skc":1}]}""", "template_source")]
    [InlineData("123", "spu:123", """{"productSkcReqs":[]}""", "template_source")]
    [InlineData("0123", "spu:0123", """{"productSkcReqs":[{"skc":1}]}""", "template_spu")]
    public async Task ReadTemplateRefusesAnotherSpuOrAnEmptyRequest(string spu, string tag, string body, string code)
    {
        var error = await Assert.ThrowsAsync<ShellException>(() => ShopExtension.ReadTemplate(spu, opened =>
        {
            _ = Helper("YC.Template." + opened.Split('.')[2], async pipe =>
            {
                await Send(pipe, tag, Stop);
                await Send(pipe, body, Stop);
            });
            return Task.CompletedTask;
        }, Stop));
        Assert.Equal(code, error.Code);
    }

    [Theory]
    [InlineData(false, "phone.")]
    [InlineData(true, "email.")]
    public async Task ArmWritesTheCredentialsToThePipeNamedInTheUrl(bool email, string kind)
    {
        // Arm writes the callback's credentials to its pipe, and done completes once that exchange
        // ends.
        var (url, done) = ShopExtension.Arm(email,
            () => Task.FromResult<JsonObject?>(new JsonObject { ["login"] = "13800000000", ["password"] = "pw" }), Stop);
        Assert.StartsWith(ShopExtension.Origin + "start.html#" + kind, url);
        // The pipe name is YC.Shop. plus the URL fragment without its kind prefix, and it is
        // opened for reading only.
        using var pipe = new NamedPipeClientStream(".", "YC.Shop." + url.Split('#')[1][kind.Length..],
            PipeDirection.In, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(Stop);
        Assert.Equal("""{"login":"13800000000","password":"pw"}""", await Receive(pipe, Stop));
        await done.WaitAsync(Stop);
    }

    [Fact]
    public async Task RelayCarriesAShopStepFromPresenceDispatchToTheHelperAndBack()
    {
        // A ShopPresence over its own directory lets a background page receive the grant
        // dispatched for shop 7.
        var directory = Directory.CreateTempSubdirectory("obtarix-relay-");
        try
        {
            var presence = new ShopPresence(directory.FullName);
            _ = presence.Listen(() => { }, Stop);
            var background = new Browser();
            // The background page joins with shop 7's binding and a background suffix, and it is
            // told that it is online.
            await background.Send(Quote(presence.Binding(7) + "|background"), Stop);
            Assert.Equal("""{"online":true}""", await background.Receive(Stop));
            var step = ShopExtension.DraftStep(grant => presence.Dispatch(7, grant, Stop),
                "card", "1234", new JsonObject { ["checkIp"] = false }, () => { }, Stop);
            var helper = new Browser();
            // A second relay opens the grant that reached the background page, and its frames then
            // carry the step.
            await helper.Send(Quote(JsonNode.Parse(await background.Receive(Stop))!["grant"]!.GetValue<string>()), Stop);
            Assert.Contains(7, presence.Connected);
            // The helper reports the package's required version, so the relay passes it on as
            // ready.
            await helper.Send(Ready(ShopExtensionPackage.RequiredVersion.ToString()), Stop);
            Assert.Equal("""{"checkIp":false}""", JsonNode.Parse(await helper.Receive(Stop))!["payload"]!.GetValue<string>());
            await helper.Send("""{"ok":true,"step":"card","mall":"1234","shopId":"1234"}""", Stop);
            Assert.Equal("1234", (await step)["shopId"]!.GetValue<string>());
            // Both relays end: the helper's after the step, and the background's once its stdin is
            // closed.
            await helper.Relay.WaitAsync(Stop);
            await background.Close();
            await background.Relay.WaitAsync(Stop);
        }
        finally
        {
            // Cancelling here stops the presence listener before its directory is deleted.
            timeout.Cancel();
            directory.Delete(true);
        }
    }

    [Fact]
    public async Task RelayCarriesAGrantWithAFullTaskBody()
    {
        // A title of 100,000 characters is far over the 8 KB default frame limit, yet the relay
        // carries the whole body to the helper.
        var body = new JsonObject { ["title"] = new string('x', 100_000) };
        var opened = new TaskCompletionSource<Browser>();
        var step = ShopExtension.DraftStep(async grant =>
        {
            var browser = new Browser();
            await browser.Send(Quote(grant), Stop);
            await browser.Send(Ready(ShopExtensionPackage.RequiredVersion.ToString()), Stop);
            opened.SetResult(browser);
        }, "pricing", "1234", body, () => { }, Stop);
        var helper = await opened.Task.WaitAsync(Stop);
        Assert.Equal(body.ToJsonString(), JsonNode.Parse(await helper.Receive(Stop))!["payload"]!.GetValue<string>());
        await helper.Send("""{"ok":true,"step":"pricing","mall":"1234"}""", Stop);
        await step;
    }

    [Fact]
    public async Task RelayPassesAnOlderHelperOnAsNotReady()
    {
        var error = await Assert.ThrowsAsync<ShellException>(() => ShopExtension.DraftStep(async grant =>
        {
            var helper = new Browser();
            await helper.Send(Quote(grant), Stop);
            // Version 0.9.9 reaches DraftStep as not ready, and it fails with shop_version.
            await helper.Send(Ready("0.9.9"), Stop);
        }, "pricing", "1234", new JsonObject(), () => { }, Stop));
        Assert.Equal("shop_version", error.Code);
    }

    [Fact]
    public async Task RelayCarriesATemplateRequest()
    {
        const string body = """{"productSkcReqs":[{"skc":1}]}""";
        Browser? helper = null;
        var template = await ShopExtension.ReadTemplate("123", async grant =>
        {
            helper = new Browser();
            await helper.Send(Quote(grant), Stop);
            // The SPU tag goes as a JSON string like the relay's other text frames, and the body
            // follows as raw JSON.
            await helper.Send(Quote("spu:123"), Stop);
            await helper.Send(body, Stop);
        }, Stop);
        Assert.Equal(body, template);
        // The acknowledgement comes back through the relay's stdout.
        Assert.Equal("""{"received":true}""", await helper!.Receive(Stop));
        await helper.Relay.WaitAsync(Stop);
    }

    [Fact]
    public async Task RelayCarriesTheCredentialsAndEndsWhenTheDesktopCloses()
    {
        var (url, done) = ShopExtension.Arm(false,
            () => Task.FromResult<JsonObject?>(new JsonObject { ["login"] = "13800000000" }), Stop);
        var helper = new Browser();
        // The armed URL's fragment is the relay's first frame, and the relay then copies the
        // credentials out and ends.
        await helper.Send(Quote(url.Split('#')[1]), Stop);
        Assert.Equal("""{"login":"13800000000"}""", await helper.Receive(Stop));
        await helper.Relay.WaitAsync(Stop);
        await done.WaitAsync(Stop);
    }

    [Fact]
    public async Task RelayRefusesAPipeNameItDoesNotServe()
    {
        var input = new MemoryStream();
        // A grant-shaped name made of 64 uppercase A's, for which no desktop pipe was created,
        // makes Relay throw InvalidDataException.
        await Send(input, Quote("draft." + new string('A', 64)), Stop);
        input.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => ShopExtension.Relay(input, new MemoryStream()));
    }
}
