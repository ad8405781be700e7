/*
 * Trades Binance spot. Signed REST calls check the keys, place orders and read balances, while one
 * combined-stream WebSocket carries aggregated trades, a ten-level book and the 24-hour ticker for
 * each subscribed symbol. Subscriptions live in a map from lower-case stream prefix to the
 * caller's spelling. Both the subscribe messages and the routing of incoming frames use this map,
 * and it survives a disconnect so ConnectAsync can reopen the stream. Trade prices are remembered
 * per symbol so GetAccountAsync can value balances, and OrderUpdated is raised once, from
 * PlaceOrderAsync's order response.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;

namespace TaldeTo.Brokers.Binance;

/// <summary>
/// Binance 현물 — 서명 REST(HMAC-SHA256, X-MBX-APIKEY)의 /api/v3/order·/api/v3/account 와
/// 결합 스트림(aggTrade, depth10@100ms, ticker). 연결 값: apikey, secretkey, rest_url, stream_url.
/// 현금은 USDT 가용 잔고, 포지션은 그 밖의 0 아닌 잔고(심볼 = 자산 + USDT).
/// </summary>
public sealed class BinanceBroker : BrokerBase, IMarketData, IOrders, IAccount
{
    /// <summary>
    /// This is the quote asset for cash and for the symbols built from balances, so asset BTC
    /// becomes BTCUSDT.
    /// </summary>
    private const string Quote = "USDT";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _rest, _key, _secret;
    private readonly SnapshotBuilder _builder = new();
    /// <summary>
    /// Maps a lower-case symbol to the caller's spelling, e.g. "btcusdt" to "BTCUSDT"; stream names
    /// are lower case, so OnMessage maps them back through this.
    /// </summary>
    private readonly Dictionary<string, string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last aggTrade price per symbol, used only to value positions in GetAccountAsync.
    /// </summary>
    private readonly Dictionary<string, double> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly WebSocketStream _ws;
    /// <summary>
    /// Interlocked increments this once per SUBSCRIBE or UNSUBSCRIBE message, so concurrent sends
    /// get distinct ids starting at 1.
    /// </summary>
    private int _requestId;

    public BinanceBroker(BrokerSettings settings)
    {
        _key = settings.Get("apikey");
        _secret = settings.Get("secretkey");
        _rest = settings.Get("rest_url", "https://api.binance.com").TrimEnd('/');
        _ws = new WebSocketStream(new Uri(settings.Get("stream_url", "wss://stream.binance.com:9443/stream")), OpenAsync, OnMessage,
            reason => SetState(ConnectionState.Reconnecting, reason), () => SetState(ConnectionState.Connected, "재연결"));
        _http.DefaultRequestHeaders.Add("X-MBX-APIKEY", _key);
    }

    public override string Id => "binance";
    public override string DisplayName => "Binance";
    public override IMarketData MarketData => this;
    public override IOrders Orders => this;
    public override IAccount Account => this;

    public event Action<TickSnapshot>? SnapshotReceived;
    public event Action<OrderUpdate>? OrderUpdated;

    public override async Task ConnectAsync(CancellationToken ct)
    {
        SetState(ConnectionState.Connecting);
        try
        {
            // The signed account call proves both key and secret; a refusal ends in Error with the
            // venue's msg.
            using var res = await SignedAsync(HttpMethod.Get, "/api/v3/account", "", ct);
            if (!res.IsSuccessStatusCode) { SetState(ConnectionState.Error, await Wire.ReasonAsync(res, "msg")); return; }
            // Symbols still held from before a disconnect: the stream opens again and subscribes them.
            bool held;
            lock (_symbols) held = _symbols.Count > 0;
            if (held) await _ws.OpenOnceAsync(ct);
            SetState(ConnectionState.Connected);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { SetState(ConnectionState.Error, ex.Message); }
    }

    /// <summary>A signed call: the query plus timestamp, signed with the secret key (HMAC-SHA256, hex).</summary>
    private Task<HttpResponseMessage> SignedAsync(HttpMethod method, string path, string query, CancellationToken ct = default)
    {
        // The timestamp is appended last and the signature covers exactly this string, so nothing
        // can be added to the query after signing; an empty query signs just the timestamp pair.
        var q = (query.Length > 0 ? query + "&" : "") + "timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The hex HMAC is lower-cased and appended after the signed part.
        var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(q))).ToLowerInvariant();
        return _http.SendAsync(new HttpRequestMessage(method, $"{_rest}{path}?{q}&signature={sig}"), ct);
    }

    private static string[] Streams(string symbol)
    {
        var s = symbol.ToLowerInvariant();
        // Each symbol gets three streams: BTCUSDT gives btcusdt@aggTrade, btcusdt@depth10@100ms
        // and btcusdt@ticker.
        return [s + "@aggTrade", s + "@depth10@100ms", s + "@ticker"];
    }

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        lock (_symbols) foreach (var s in list) _symbols[s.ToLowerInvariant()] = s;
        // If this call opened the stream, OpenAsync has already subscribed the whole map including
        // these; otherwise only the new symbols go out.
        if (!await _ws.OpenOnceAsync(ct)) await Send("SUBSCRIBE", list);
    }

    public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        lock (_symbols) foreach (var s in list) _symbols.Remove(s.ToLowerInvariant());
        // With the stream closed nothing is sent, and the removal alone keeps them out of the next
        // open.
        if (_ws.IsOpen) await Send("UNSUBSCRIBE", list);
    }

    private Task Send(string method, IEnumerable<string> symbols) =>
        _ws.SendAsync(new { method, @params = symbols.SelectMany(Streams).ToArray(), id = Interlocked.Increment(ref _requestId) });

    private Task OpenAsync()
    {
        string[] all;
        lock (_symbols) all = _symbols.Values.ToArray();
        // Runs after each connect and reconnect; an empty map sends nothing.
        return all.Length > 0 ? Send("SUBSCRIBE", all) : Task.CompletedTask;
    }

    private void OnMessage(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Frames without a stream name are skipped.
        if (!root.TryGetProperty("stream", out var streamEl)) return;
        var stream = streamEl.GetString() ?? "";
        string symbol;
        // The part before the first '@' picks the symbol; a stream no longer in the map yields ""
        // and is dropped, so frames arriving after an unsubscribe raise nothing.
        lock (_symbols) symbol = _symbols.GetValueOrDefault(stream[..stream.IndexOf('@')], "");
        if (symbol.Length == 0) return;
        var d = root.GetProperty("data");
        if (stream.EndsWith("@aggTrade"))
        {
            double price = Wire.Num(d, "p");
            // The price is recorded here for GetAccountAsync's valuation.
            lock (_last) _last[symbol] = price;
            // m: the buyer was the maker, so the seller took liquidity.
            int dir = d.GetProperty("m").GetBoolean() ? -1 : 1;
            SnapshotReceived?.Invoke(_builder.Trade(symbol, Ms(d, "T"), price, Wire.Num(d, "q"), dir));
        }
        else if (stream.Contains("@depth"))
        {
            // Each level is a [price, quantity] pair read with Wire.Num, which accepts both
            // numbers and numeric strings.
            static List<BookLevel> Side(JsonElement e) =>
                e.EnumerateArray().Select(l => new BookLevel(Wire.Num(l[0]), Wire.Num(l[1]))).ToList();
            // The book time is the local UTC clock, not a venue time.
            SnapshotReceived?.Invoke(_builder.Book(symbol, DateTime.UtcNow, Side(d.GetProperty("asks")), Side(d.GetProperty("bids"))));
        }
        else if (stream.EndsWith("@ticker"))
        {
            // prev falls back to the open when x is missing or not positive.
            double prev = Wire.Num(d, "x");
            SnapshotReceived?.Invoke(_builder.Day(symbol, Ms(d, "E"), Wire.Num(d, "o"), Wire.Num(d, "h"), Wire.Num(d, "l"),
                prev > 0 ? prev : Wire.Num(d, "o"), Wire.Num(d, "q"), Wire.Num(d, "c")));
        }
    }

    /// <summary>
    /// Reads a millisecond Unix time field; a missing field reads as 0 and gives the Unix epoch.
    /// </summary>
    private static DateTime Ms(JsonElement e, string name) => DateTimeOffset.FromUnixTimeMilliseconds((long)Wire.Num(e, name)).UtcDateTime;

    public async Task PlaceOrderAsync(OrderRequest r)
    {
        // The symbol is upper-cased and escaped, limit orders add timeInForce=GTC and the price
        // while market orders carry neither, and an empty ClientOrderId gets a fresh Guid.
        var q = $"symbol={Uri.EscapeDataString(r.Symbol.ToUpperInvariant())}&side={(r.Side == OrderSide.Buy ? "BUY" : "SELL")}"
            + $"&type={(r.Kind == OrderKind.Market ? "MARKET" : "LIMIT")}&quantity={Wire.Text(r.Quantity)}"
            + (r.Kind == OrderKind.Limit ? $"&timeInForce=GTC&price={Wire.Text(r.Price)}" : "")
            + $"&newClientOrderId={Uri.EscapeDataString(r.ClientOrderId.Length > 0 ? r.ClientOrderId : Guid.NewGuid().ToString("N"))}";
        using var res = await SignedAsync(HttpMethod.Post, "/api/v3/order", q);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException("Binance 주문 거부: " + await Wire.ReasonAsync(res, "msg"));
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        var o = doc.RootElement;
        double executed = Wire.Num(o, "executedQty");
        // EXPIRED counts as Canceled, and any unlisted status, such as NEW, counts as New.
        OrderStatus status = Wire.Str(o, "status") switch
        {
            "FILLED" => OrderStatus.Filled,
            "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
            "CANCELED" or "EXPIRED" => OrderStatus.Canceled,
            "REJECTED" => OrderStatus.Rejected,
            _ => OrderStatus.New,
        };
        // The average fill price is quote spent over quantity executed, so 30000 over 0.5 gives
        // 60000; with nothing executed it is 0.
        OrderUpdated?.Invoke(new OrderUpdate(Wire.Str(o, "clientOrderId"), Wire.Str(o, "orderId"), Wire.Str(o, "symbol"), status,
            executed, executed > 0 ? Wire.Num(o, "cummulativeQuoteQty") / executed : 0,
            Wire.Str(o, "side") == "SELL" ? OrderSide.Sell : OrderSide.Buy, Wire.Num(o, "origQty"), Wire.Num(o, "price"), Wire.Str(o, "status")));
    }

    public async Task<AccountSnapshot> GetAccountAsync()
    {
        using var res = await SignedAsync(HttpMethod.Get, "/api/v3/account", "");
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await Wire.ReasonAsync(res, "msg"));
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        double cash = 0;
        var positions = new List<AccountPosition>();
        foreach (var b in doc.RootElement.GetProperty("balances").EnumerateArray())
        {
            var asset = Wire.Str(b, "asset");
            // Positions count free plus locked, but cash is only the free USDT.
            double qty = Wire.Num(b, "free") + Wire.Num(b, "locked");
            if (asset == Quote) cash = Wire.Num(b, "free");
            else if (qty != 0) positions.Add(new AccountPosition(asset + Quote, qty, 0));
        }
        double held;
        // Equity adds each holding at its last seen trade price, and a symbol with no trade seen
        // counts 0; for example, 100 cash plus 0.5 BTCUSDT last traded at 60000 gives 30100.
        lock (_last) held = positions.Sum(p => p.Quantity * _last.GetValueOrDefault(p.Symbol));
        return new AccountSnapshot(cash, cash + held, positions);
    }

    public override async Task DisconnectAsync()
    {
        // _symbols is kept, so the next ConnectAsync reopens the stream and resubscribes.
        await _ws.CloseAsync();
        if (State != ConnectionState.Disconnected) SetState(ConnectionState.Disconnected);
    }
}
