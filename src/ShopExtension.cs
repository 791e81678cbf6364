/*
 * Connects the desktop app to a browser helper extension through Chrome and Edge native messaging
 * and through named pipes that are created for a single request. Register points both browsers at
 * this executable as a native-messaging host, and when the browser starts it, Relay joins the
 * helper's stdin and stdout to the desktop pipe named in the helper's first message. On the
 * desktop side, Arm, ReadTemplate and DraftStep each create a pipe with a random 64-hex-digit
 * name, hand that name to the helper through a URL or the open callback, and then exchange frames.
 * Every exchange uses ReadFrame and WriteFrame, whose frames are a 4-byte little-endian length
 * followed by that many bytes.
 */
namespace ObtaRix.Desktop;

using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class ShopExtension
{
    /// <summary>
    /// Origin is built from this id, and the id is appended to AllowedOrigins after the store ids,
    /// so it is kept there as long as it passes the same format check.
    /// </summary>
    internal const string LocalId = "fhnafkbdlmlgpamdilggjfhidokpkcje";
    internal const string Origin = "chrome-extension://" + LocalId + "/";
    private const string Host = "com.obtarix.shop";
    internal static readonly string[] AllowedOrigins = typeof(ShopExtension)
        .Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Where(a => a.Key is "ChromeStoreId" or "EdgeStoreId")
        .Select(a => a.Value)
        .Append(LocalId)
        .Where(id => id?.Length == 32 && id.All(c => c is >= 'a' and <= 'p'))
        .Distinct(StringComparer.Ordinal)
        .Select(id => "chrome-extension://" + id + "/")
        .ToArray();

    /// <summary>
    /// Builds a file URI to the packaged helper's index.html and passes its settings in the
    /// fragment. For example, browser "edge" with setup true and no grant gives
    /// "#browser=edge&amp;managed=1&amp;mode=setup&amp;grant=". Only grant is percent-escaped;
    /// browser is inserted as given.
    /// </summary>
    internal static string Launcher(string browser, bool setup, string? grant = null)
    {
        var launcher = new Uri(Path.Combine(ShopExtensionPackage.Root, "shop-extension", "index.html"));
        return launcher.AbsoluteUri
            + "#browser=" + browser
            + "&managed=1"
            + "&mode=" + (setup ? "setup" : "open")
            + "&grant=" + Uri.EscapeDataString(grant ?? "");
    }

    /// <summary>
    /// Can be called repeatedly: the manifest file and the registry values are written only when
    /// they differ from what is already stored.
    /// </summary>
    internal static void Register()
    {
        const string manifestName = Host + ".json";
        string runtimeRoot = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObtaRix", "NativeMessaging")).FullName;
        string manifestPath = Path.Combine(runtimeRoot, manifestName);
        string? executable = Environment.ProcessPath;
        // Under dotnet.exe the process path names the shared host, so the app's own ObtaRix.exe
        // beside the assemblies is registered instead.
        if (executable == null
            || Path.GetFileName(executable).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            executable = Path.Combine(AppContext.BaseDirectory, "ObtaRix.exe");
        }
        string manifest = JsonSerializer.Serialize(new
        {
            name = Host,
            description = "星码 POD 店铺助手",
            path = executable,
            type = "stdio",
            allowed_origins = AllowedOrigins,
        });
        // The content comparison is exact, so any change in the serialized JSON, such as a new
        // allowed origin or a new executable path, triggers a rewrite.
        if (!File.Exists(manifestPath) || File.ReadAllText(manifestPath) != manifest)
        {
            // The manifest is written to a uniquely named sibling file and then moved over the
            // target, so it is replaced in one step rather than rewritten in place.
            string temp = manifestPath + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, manifest);
            File.Move(temp, manifestPath, true);
        }
        foreach (string vendor in new[] { @"Google\Chrome", @"Microsoft\Edge" })
        {
            // Chrome and Edge look up a host's manifest path in the default value of this per-user
            // key. CreateSubKey also opens the key when it already exists.
            using var host = Registry.CurrentUser.CreateSubKey(
                $@"Software\{vendor}\NativeMessagingHosts\{Host}");
            if (!string.Equals(host.GetValue("") as string, manifestPath, StringComparison.OrdinalIgnoreCase))
                host.SetValue("", manifestPath);
        }
    }

    /// <summary>
    /// Lengths below 2 or above the cap throw InvalidDataException; a header with the high bit set
    /// reads as negative and fails the same test. The default cap of 8 KiB suits short control
    /// frames.
    /// </summary>
    internal static async Task<byte[]> ReadFrame(
        Stream stream, CancellationToken stop, int? maxBytes = 8 * 1024)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, stop);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 2 || length > (maxBytes ?? int.MaxValue)) throw new InvalidDataException();
        // With a cap, the whole body is read into a buffer of the declared size. Without a cap,
        // the body is read in chunks of at most 64 KiB, so memory follows the bytes that actually
        // arrive. For example, a length of 150000 is read as 65536, 65536 and 18928 bytes.
        if (maxBytes != null)
        {
            byte[] bytes = new byte[length];
            await stream.ReadExactlyAsync(bytes, stop);
            return bytes;
        }
        using var result = new MemoryStream();
        byte[] chunk = new byte[Math.Min(length, 65536)];
        while (length > 0)
        {
            int read = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, length)), stop);
            // A stream that ends partway through the body throws instead of returning a short
            // frame.
            if (read == 0) throw new EndOfStreamException();
            result.Write(chunk, 0, read);
            length -= read;
        }
        return result.ToArray();
    }

    internal static async Task WriteFrame(Stream stream, byte[] bytes, CancellationToken stop)
    {
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, stop);
        await stream.WriteAsync(bytes, stop);
        // The flush keeps the body from waiting in a buffer while the peer's ReadFrame is blocked
        // on it.
        await stream.FlushAsync(stop);
    }

    /// <summary>
    /// Returns the helper start page URL together with a task that serves the credential pipe once.
    /// The pipe is outbound only, allows one instance, is limited to the current user, and fails to
    /// be created if the name already exists.
    /// </summary>
    internal static (string Url, Task Credentials) Arm(
        bool email, Func<Task<JsonObject?>> readCredentials, CancellationToken stop)
    {
        string name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var pipe = new NamedPipeServerStream(
            "YC.Shop." + name, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        static async Task Serve(
            NamedPipeServerStream pipe, CancellationToken stop,
            Func<Task<JsonObject?>> readCredentials)
        {
            using (pipe)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // The connection wait and the credential write share one budget of five minutes
                // from the call to Arm, which also ends early when stop is cancelled.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                try
                {
                    await pipe.WaitForConnectionAsync(timeout.Token);
                    // readCredentials takes no token, so the token is checked again after it
                    // returns. A timeout that fires during a slow read therefore still prevents
                    // the reply from being sent.
                    timeout.Token.ThrowIfCancellationRequested();
                    var credentials = await readCredentials();
                    timeout.Token.ThrowIfCancellationRequested();
                    byte[] reply = JsonSerializer.SerializeToUtf8Bytes(
                        credentials ?? new JsonObject());
                    try
                    {
                        await WriteFrame(pipe, reply, timeout.Token);
                    }
                    finally
                    {
                        // The serialized credentials are cleared from memory whether or not the
                        // write succeeds.
                        CryptographicOperations.ZeroMemory(reply);
                    }
                }
                catch (Exception e)
                    when (e is IOException or OperationCanceledException
                        or UnauthorizedAccessException or CryptographicException or ShellException)
                {
                }
            }
        }
        // Relay maps a "phone." or "email." name to the YC.Shop pipe and opens it for reading
        // only.
        string prefix = email ? "email." : "phone.";
        return (Origin + "start.html#" + prefix + name, Serve(pipe, stop, readCredentials));
    }


    internal static async Task<string> ReadTemplate(
        string spu, Func<string, Task> open, CancellationToken stop)
    {
        // The SPU must be 1 to 19 digits with no leading zero. For example, "123" passes and
        // "0123" is rejected.
        if (!Regex.IsMatch(spu, "\\A[1-9][0-9]{0,18}\\z"))
            throw new ShellException("template_spu", "请输入有效的商品 SPU。");
        string name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // The pipe must exist before open is called, because the helper connects to it as soon as
        // it is told the name. Apart from stop, nothing limits how long the wait lasts.
        using var pipe = new NamedPipeServerStream(
            "YC.Template." + name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        await open("template." + spu + "." + name);
        await pipe.WaitForConnectionAsync(stop);
        // Two frames are expected in order: first "spu:" plus the SPU, capped at 32 bytes, and
        // then the JSON body with no size cap.
        string pageSpu = Encoding.ASCII.GetString(await ReadFrame(pipe, stop, 32));
        byte[] bytes = await ReadFrame(pipe, stop, null);
        using var json = JsonDocument.Parse(bytes);
        var body = json.RootElement;
        // Because && binds tighter than ||, productId is compared only when it is present. An
        // absent productId passes, but productSkcReqs must always be a non-empty array.
        if (pageSpu != "spu:" + spu || body.ValueKind != JsonValueKind.Object
            || body.TryGetProperty("productId", out var gotSpu) && gotSpu.ToString() != spu
            || !body.TryGetProperty("productSkcReqs", out var skcs)
            || skcs.ValueKind != JsonValueKind.Array || skcs.GetArrayLength() == 0)
        {
            throw new ShellException("template_source", "编辑请求中的 SPU 或款色与本次识别不符。");
        }
        // The acknowledgement is sent only after the checks pass. A mismatch throws before the
        // helper gets any reply.
        await WriteFrame(pipe, "{\"received\":true}"u8.ToArray(), stop);
        return body.GetRawText();
    }

    internal static async Task<JsonObject> DraftStep(
        Func<string, Task> open, string step, string mall, JsonObject body,
        Action beforeSend, CancellationToken stop)
    {
        // The body is embedded as a JSON string in payload, so the helper receives it as text
        // inside the grant object.
        byte[] grant = JsonSerializer.SerializeToUtf8Bytes(
            new { step, mall, payload = body.ToJsonString() });
        NamedPipeServerStream? sending = null;
        DateTime updateDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        // Each attempt uses a fresh pipe name and allows 30 seconds to connect and send a ready
        // frame. An updateRequired reply waits 2 seconds and retries, until 90 seconds have passed
        // since the call. A timeout that does not come from stop is retried only on the first
        // attempt. activation also counts update retries, so after one update wait, any timeout
        // ends the loop.
        for (int activation = 0; sending is null; activation++)
        {
            string name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var offer = new NamedPipeServerStream(
                "YC.Draft." + name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
            try
            {
                // Only the "image" step uses the "material." prefix; every other step uses
                // "draft.". Relay maps both prefixes to the same YC.Draft pipe.
                await open((step == "image" ? "material." : "draft.") + name);
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop);
                cancel.CancelAfter(TimeSpan.FromSeconds(30));
                await offer.WaitForConnectionAsync(cancel.Token);
                var ready = JsonNode.Parse(await ReadFrame(offer, cancel.Token))?.AsObject();
                if (ready?["updateRequired"]?.GetValue<bool>() == true)
                {
                    offer.Dispose();
                    if (DateTime.UtcNow >= updateDeadline)
                    {
                        throw new ShellException(
                            "shop_updating", "店铺助手正在等待当前任务结束以更新，请稍后重试。");
                    }
                    await Task.Delay(2000, stop);
                    continue;
                }
                // The ready frame must contain ready set to true. Relay replaces it with ready set
                // to false when the helper's version is not accepted, which raises shop_version
                // here and no task is sent.
                if (ready?["ready"]?.GetValue<bool>() != true)
                    throw new ShellException("shop_version", "店铺助手版本核验失败，未发送任务。");
                sending = offer;
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
                offer.Dispose();
                if (activation >= 1)
                    throw new ShellException("shop_offline", "店铺助手未响应本次请求，请确认店铺浏览器已打开且助手在线后重试。");
            }
            catch
            {
                offer.Dispose();
                throw;
            }
        }
        using var channel = sending;
        JsonObject? reply;
        try
        {
            // beforeSend runs only once a ready helper is connected, just before the grant goes
            // out.
            beforeSend();
            await WriteFrame(channel, grant, stop);
            // The reply is capped at 16 MiB for the customs step and at 512 KiB for every other
            // step. A reply that is not a JSON object makes AsObject throw
            // InvalidOperationException.
            reply = JsonNode.Parse(await ReadFrame(
                channel, stop,
                maxBytes: step == "customs" ? 16 * 1024 * 1024 : 512 * 1024))?.AsObject();
        }
        catch (Exception e) when (e is IOException or InvalidDataException
            or JsonException or InvalidOperationException)
        {
            // Transport, size and parse failures are all reported as one relay error that names
            // the step.
            throw new ShellException("shop_relay", "与店铺助手的连接中断（" + step + "），请核对店铺后台后重试。");
        }
        // Each entry in httpLogs is written to the session log, and the array is removed before
        // the reply is checked or returned.
        if (reply?["httpLogs"] is JsonArray logs)
        {
            foreach (var log in logs)
                SessionLog.Write("Customs HTTP " + log?.ToJsonString(), true);
            reply.Remove("httpLogs");
        }
        // A reply is accepted only when ok is true and it echoes the same step and mall. The login
        // error for switchShop is recognised even without that echo, while the mall-selection
        // error for session requires it.
        if (reply?["ok"]?.GetValue<bool>() is not true ||
            reply["step"]?.ToString() != step || reply["mall"]?.ToString() != mall)
        {
            if (step == "switchShop"
                && reply?["errorCode"]?.ToString() == "shop_login_required")
            {
                throw new ShellException("shop_login_required", "请先登录该主体的商家中心。");
            }
            if (step == "session" && reply?["step"]?.ToString() == step
                && reply["mall"]?.ToString() == mall
                && reply["errorCode"]?.ToString() == "mall_selection_required")
            {
                throw new ShellException("mall_selection_required", "当前账号关联多个店铺，请绑定要打开的店铺。");
            }
            // The helper's own error text is used when it is present; otherwise a fixed receipt
            // message is used.
            throw new ShellException("draft_receipt", reply?["error"]?.ToString() ?? "平台草稿回执未确认，请核对店铺草稿箱");
        }
        return reply;
    }

    /// <summary>
    /// The native-messaging host. The browser starts the program with the helper's origin, and the
    /// helper's first message, a JSON string, names the desktop pipe to link: a presence handshake
    /// ("binding|..."), "draft."/"material." + name, "template." + spu + "." + name, or
    /// "phone."/"email." + name. From then on stdin frames go to the pipe and the pipe's frames go
    /// to stdout, until either side closes.
    /// </summary>
    internal static async Task Relay(Stream? input = null, Stream? output = null)
    {
        input ??= Console.OpenStandardInput();
        output ??= Console.OpenStandardOutput();
        // The first frame uses the default 8 KiB cap. Only the text before the first '|' chooses
        // the pipe, and the full text is kept for the presence handshake.
        string text = Encoding.UTF8.GetString(Unwrap(await ReadFrame(input, CancellationToken.None)));
        // For example, "template.123.<64 hex>" splits into three parts and its middle part is
        // ignored. A three-part text whose first part is 32 lowercase hex digits selects presence
        // instead.
        string[] target = text.Split('|')[0].Split('.');
        static bool Name(string value, int length) => value.Length == length && value.All(char.IsAsciiHexDigitLower);
        (string pipeName, PipeDirection direction) = target switch
        {
            ["draft" or "material", var name] when Name(name, 64) => ("YC.Draft." + name, PipeDirection.InOut),
            ["template", _, var name] when Name(name, 64) => ("YC.Template." + name, PipeDirection.InOut),
            // The credential pipe is written by the desktop only.
            ["phone" or "email", var name] when Name(name, 64) => ("YC.Shop." + name, PipeDirection.In),
            [var endpoint, _, _] when Name(endpoint, 32) => ("YC.Presence." + endpoint, PipeDirection.InOut),
            _ => throw new InvalidDataException()
        };
        using var pipe = new NamedPipeClientStream(".", pipeName, direction, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // If no desktop pipe accepts the connection within 5 seconds, ConnectAsync throws and the
        // relay ends.
        await pipe.ConnectAsync(5000);
        // The presence listener reads the handshake text itself as its first frame.
        if (pipeName.StartsWith("YC.Presence.", StringComparison.Ordinal))
            await WriteFrame(pipe, Encoding.UTF8.GetBytes(text), CancellationToken.None);
        async Task Forward()
        {
            // first is true only for draft and material pipes, so only their first frame from the
            // helper is checked as a ready frame.
            for (bool first = pipeName.StartsWith("YC.Draft.", StringComparison.Ordinal); ; first = false)
            {
                byte[] frame = Unwrap(await ReadFrame(input, CancellationToken.None, null));
                // On the read-only credential pipe, frames from the helper are read and dropped.
                if (!pipe.CanWrite) continue;
                // A helper whose ready frame reports a version older than the bundled package is
                // passed on as not ready, so the desktop sends it no task.
                if (first && JsonNode.Parse(frame) is JsonObject ready && ready["ready"]?.GetValueKind() == JsonValueKind.True &&
                    !ShopExtensionPackage.AcceptsVersion(ready["version"]?.ToString() ?? ""))
                    frame = "{\"ready\":false}"u8.ToArray();
                await WriteFrame(pipe, frame, CancellationToken.None);
            }
        }
        // The relay returns as soon as either direction stops, which usually happens when a read
        // throws because its side has closed.
        await Task.WhenAny(new Channel { channel = pipe, output = output }.Link(), Forward());
    }

    /// <summary>Text frames arrive from the browser as JSON strings; the pipes take their raw text.</summary>
    private static byte[] Unwrap(byte[] frame) =>
        frame[0] == (byte)'"' ? Encoding.UTF8.GetBytes(JsonSerializer.Deserialize<string>(frame)!) : frame;

    /// <summary>
    /// Carries frames from the desktop pipe to the browser's stdout, which is the opposite
    /// direction to Forward.
    /// </summary>
    private sealed class Channel
    {
        public NamedPipeClientStream? channel;
        public Stream? output;
        public async Task Link()
        {
            // Grants carry a whole task body, so the cap is the browser's 1 MiB limit on one
            // message from a native host, not the 8 KiB handshake default.
            while (true) await ShopExtension.WriteFrame(output!, await ShopExtension.ReadFrame(channel!, CancellationToken.None, 1024 * 1024), CancellationToken.None);
        }
    }
}
