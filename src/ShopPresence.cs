/*
 * Tracks which shop helpers are connected over a current-user named pipe and passes grants to
 * them. A 32-byte key kept in the given directory yields the pipe name and a per-shop binding that
 * each connecting helper must present. Listen accepts connections and hands each one to Track.
 * Track checks the binding, then stores a card, asks openTemplate to open a template, or records
 * presence. A background connection also gets a job channel that Dispatch writes into and Track
 * relays as grant frames. All dictionaries and the peer list are guarded by locking connections,
 * and a shop keeps its presence and card until its last pipe closes.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace ObtaRix.Desktop;

internal sealed class ShopPresence
{
    /// <summary>
    /// shopId is decimal digits and may be empty, ip is empty or a parsable address, and
    /// browserMall is empty or equal to shopId.
    /// </summary>
    internal record Card(string shopId, string ip, string browserMall = "");
    /// <summary>
    /// One per open background connection; Jobs holds grants until Track writes them to that pipe.
    /// </summary>
    private sealed record Peer(int Shop, Channel<string> Jobs);

    /// <summary>
    /// Number of open presence pipes per shop. Its lock also guards cards, checkedAt and
    /// backgroundPeers.
    /// </summary>
    private readonly Dictionary<int, int> connections = [];
    private readonly byte[] key;
    private readonly string endpoint;
    private readonly List<Peer> backgroundPeers = [];
    private readonly Dictionary<int, Card> cards = [];
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the last card report; a card counts as fresh for
    /// 120 000 ms.
    /// </summary>
    private readonly Dictionary<int, long> checkedAt = [];

    internal ShopPresence(string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "extension-presence.key");
        if (!File.Exists(path))
        {
            // The key is written under a unique temporary name and then moved into place. If
            // another process created it first, that key is kept and the temporary file is
            // deleted, so every process reads the same key.
            string temporary = $"{path}.{Guid.NewGuid():N}";
            try { File.WriteAllBytes(temporary, RandomNumberGenerator.GetBytes(32)); try { File.Move(temporary, path); } catch (IOException) when (File.Exists(path)) { } }
            finally { File.Delete(temporary); }
        }
        key = File.ReadAllBytes(path);

        if (key.Length != 32)
        {
            throw new InvalidDataException("店铺连接标识损坏。");
        }

        // The first 32 lowercase hex characters (16 bytes) of the key's SHA-256 name the pipe and
        // prefix every binding.
        endpoint = Convert.ToHexStringLower(SHA256.HashData(key))[..32];
    }

    internal string Binding(int id)
    {
        string shop = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Shop 7 gives "<endpoint>.7.<64 hex characters of HMAC-SHA256(key, "7")>"; Track rebuilds
        // this value from the claimed shop number and compares.
        return $"{endpoint}.{shop}.{Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(shop)))}";
    }

    internal bool HasBackground(int shop)
    {
        lock (connections)
        {
            return backgroundPeers.Any(p => p.Shop == shop);
        }
    }

    /// <summary>
    /// Polls every 500 ms for up to 25 s, because a background helper may connect after the grant
    /// is issued; cancellation throws at once.
    /// </summary>
    internal async Task Dispatch(int shop, string grant, CancellationToken stop)
    {
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(25);
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            lock (connections)
            {
                // The newest background peer of the shop takes the grant, and an unbounded channel
                // accepts it immediately.
                if (backgroundPeers.LastOrDefault(p => p.Shop == shop)?.Jobs.Writer.TryWrite(grant) == true) break;
            }
            if (DateTime.UtcNow >= deadline)
                throw new ShellException("shop_offline", "店铺助手未连接：请打开该店铺浏览器并等待助手连接后重试。");
            await Task.Delay(500, stop).ConfigureAwait(false);
        }
    }

    internal Dictionary<int, (Card card, long checkedAt)> FreshCards
    {
        // Drops cards with an empty shopId or a report at least 120 s old, and returns each
        // remaining card with its report tick.
        get { lock (connections) return cards.Where(c => c.Value.shopId.Length > 0 && Environment.TickCount64 - checkedAt[c.Key] < 120_000).ToDictionary(c => c.Key, c => (c.Value, checkedAt[c.Key])); }
    }

    internal Dictionary<int, Card> Cards
    {
        // Copies under the lock so callers can enumerate without holding it.
        get { lock (connections) return new(cards); }
    }

    internal int[] Connected
    {
        get
        {
            lock (connections)
            {
                // Shops with at least one open presence pipe; card-only connections are never
                // counted.
                return [.. connections.Keys];
            }
        }
    }

    /// <summary>
    /// Start accepting helper presence. Each connection is tracked in its own
    /// task, so a stale pipe never stops this listener.
    /// </summary>
    internal async Task Listen(Action changed, CancellationToken stop, Func<int, string, Task<bool>>? openTemplate = null)
    {
        // A new server instance waits for each client; once connected, Track owns the pipe and
        // waiting is cleared so finally does not dispose it.
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? waiting = null;
            try
            {
                waiting = new NamedPipeServerStream("YC.Presence." + endpoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await waiting.WaitForConnectionAsync(stop).ConfigureAwait(false);
                // Not awaited, so a slow or stalled client never blocks the next accept.
                _ = Track(waiting, changed, stop, openTemplate);
                waiting = null;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception)
            {
                // Any other failure waits 500 ms before listening again, so an error that keeps
                // repeating does not spin.
                if (stop.IsCancellationRequested) break;
                // A malformed helper must not stop the always-on listener.
                try { await Task.Delay(500, stop).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
            finally { waiting?.Dispose(); }
        }
    }

    private async Task Track(NamedPipeServerStream pipe, Action changed, CancellationToken stop, Func<int, string, Task<bool>>? openTemplate)
    {
        int id = 0;
        Peer? peer = null;
        using (pipe)
        {
            try
            {
                using CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // The five-second limit covers the first frame and the single reply; background
                // frames later use stop instead.
                handshake.CancelAfter(TimeSpan.FromSeconds(5));
                // A frame of at most 8192 bytes, split on '|': the binding first, then the fields
                // of the request.
                string[] parts = Encoding.ASCII.GetString(await ShopExtension.ReadFrame(pipe, handshake.Token, 8192).ConfigureAwait(false)).Split('|');
                string binding = parts[0];
                string[] segments = binding.Split('.');

                // The shop part must be an unsigned positive decimal, and the whole binding must
                // equal Binding(shop), compared in constant time. Any mismatch closes the pipe
                // without a reply.
                if (segments.Length != 3 || !int.TryParse(segments[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int shop) || shop <= 0 ||
                    !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Binding(shop)), Encoding.ASCII.GetBytes(binding)))
                {
                    return;
                }
                // binding|card|shopId|ip with an optional fifth field. shopId is at most 19
                // digits, ip empty or parsable, and the fifth field empty or equal to shopId
                // without leading zeros.
                if (parts is [_, "card", _, _] or [_, "card", _, _, _])
                {
                    string bridgedMall = parts.Length == 5 ? parts[4] : "";
                    if (parts[2].Length > 19 || !parts[2].All(char.IsAsciiDigit) || parts[3].Length > 0 && !IPAddress.TryParse(parts[3], out _) ||
                        bridgedMall.Length > 0 && (bridgedMall != parts[2] || !Regex.IsMatch(bridgedMall, @"\A[1-9]\d{0,18}\z"))) return;
                    Card card = new(parts[2], parts[3], bridgedMall);
                    bool changedCard = false;
                    lock (connections)
                    {
                        // A card is stored only while the shop has an open presence pipe; a card
                        // message does not register presence itself.
                        if (connections.ContainsKey(shop))
                        {
                            // Record equality compares all three fields, so changed fires for new
                            // content or when the previous report is over 120 s old.
                            changedCard = cards.GetValueOrDefault(shop) != card || !checkedAt.TryGetValue(shop, out long last) || Environment.TickCount64 - last >= 120_000;
                            cards[shop] = card;
                            checkedAt[shop] = Environment.TickCount64;
                        }
                    }
                    if (changedCard) changed();
                    await ShopExtension.WriteFrame(pipe, [(byte)'{', (byte)'}'], handshake.Token);
                    return;
                }
                bool background = parts is [_, "background"];
                if (parts is not [_] && !background)
                {
                    // Any other two-field message is binding|templateId, a positive number without
                    // leading zeros; otherwise the pipe closes without a reply.
                    if (parts is not [_, { } templateId] || openTemplate is null || !Regex.IsMatch(templateId, @"\A[1-9][0-9]{0,18}\z")) return;
                    bool opened = await openTemplate(shop, templateId);
                    await ShopExtension.WriteFrame(pipe, opened ? Encoding.ASCII.GetBytes("{\"opened\":true}") : [(byte)'{', (byte)'}'], handshake.Token);
                    return;
                }

                // Both extension protocol versions announce presence. Resolving the
                // optional background event must not leave a current profile offline.
                await ShopExtension.WriteFrame(pipe, Encoding.ASCII.GetBytes("{\"online\":true}"), handshake.Token).ConfigureAwait(false);
                id = shop;
                bool reported;
                lock (connections)
                {
                    int previous = connections.GetValueOrDefault(id);
                    connections[id] = previous + 1;
                    // changed fires only when the shop moves from zero to one open pipe.
                    reported = previous == 0;
                    if (background) { peer = new(id, Channel.CreateUnbounded<string>()); backgroundPeers.Add(peer); }
                }
                if (reported) changed();
                if (peer is null)
                {
                    // A plain presence pipe stays counted until the helper closes it or sends any
                    // byte.
                    await pipe.ReadAsync(new byte[1], stop).ConfigureAwait(false);
                    return;
                }
                while (!stop.IsCancellationRequested)
                {
                    using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    idle.CancelAfter(TimeSpan.FromSeconds(5));
                    byte[] response;
                    // Waits up to five seconds for a grant and sends {"grant":...}; on timeout
                    // sends {"ping":true} instead. A failed write ends the loop through the catch
                    // below.
                    try { response = JsonSerializer.SerializeToUtf8Bytes(new { grant = await peer.Jobs.Reader.ReadAsync(idle.Token).ConfigureAwait(false) }); }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested) { response = Encoding.ASCII.GetBytes("{\"ping\":true}"); }
                    await ShopExtension.WriteFrame(pipe, response, stop).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                // id is set only after the binding is verified and a presence reply is sent, so
                // rejected, card and template connections never change the counts.
                if (id > 0)
                {
                    bool empty;
                    lock (connections)
                    {
                        if (peer is not null) backgroundPeers.Remove(peer);
                        // The last pipe of a shop also removes its card and report time, and
                        // changed fires.
                        if (connections[id] == 1)
                        {
                            connections.Remove(id); cards.Remove(id); checkedAt.Remove(id); empty = true;
                        }
                        else
                        {
                            connections[id]--; empty = false;
                        }
                    }
                    if (empty) changed();
                }
            }
        }
    }
}
