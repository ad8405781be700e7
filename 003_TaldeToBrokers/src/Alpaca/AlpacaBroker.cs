/*
 * Connects a trading account on Alpaca. AlpacaBroker checks the keys with a REST account call,
 * then keeps a trade_updates WebSocket whose order events become OrderUpdated; orders and account
 * snapshots go over REST. AlpacaMarketData holds a separate quote-and-trade stream, which opens on
 * the first subscription or on ConnectAsync when symbols are still held, and turns each message
 * into snapshots. Both streams re-send their auth and subscriptions from their open callbacks
 * after every reconnect, and report drops and recoveries through the broker's state.
 * DisconnectAsync closes both streams but keeps the subscribed symbols for the next connect.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;

namespace TaldeTo.Brokers.Alpaca;

/// <summary>
/// Alpaca — 거래 REST(/v2/account, /v2/positions, /v2/orders)와 trade_updates 스트림, 시세는 AlpacaMarketData.
/// 연결 값: apikey, secretkey, trade_url(기본 페이퍼), data_url(기본 IEX 시세 스트림).
/// </summary>
public sealed class AlpacaBroker : BrokerBase, IOrders, IAccount
{
    /// <summary>
    /// Every REST call goes through this client, so the key headers added in the constructor travel
    /// with each request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _tradeUrl, _key, _secret;
    private readonly AlpacaMarketData _marketData;
    private WebSocketStream? _updates;

    public AlpacaBroker(BrokerSettings settings)
    {
        _key = settings.Get("apikey");
        _secret = settings.Get("secretkey");
        // The trade URL defaults to paper trading, and a trailing slash is trimmed so paths such
        // as /v2/orders join cleanly.
        _tradeUrl = settings.Get("trade_url", "https://paper-api.alpaca.markets").TrimEnd('/');
        _http.DefaultRequestHeaders.Add("APCA-API-KEY-ID", _key);
        _http.DefaultRequestHeaders.Add("APCA-API-SECRET-KEY", _secret);
        // The market-data stream shares the keys and reports through this broker's SetState, so
        // its drops and errors show up as the broker's state.
        _marketData = new AlpacaMarketData(new Uri(settings.Get("data_url", "wss://stream.data.alpaca.markets/v2/iex")),
            _key, _secret, SetState);
    }

    public override string Id => "alpaca";
    public override string DisplayName => "Alpaca";
    public override IMarketData MarketData => _marketData;
    public override IOrders Orders => this;
    public override IAccount Account => this;

    public event Action<OrderUpdate>? OrderUpdated;

    public override async Task ConnectAsync(CancellationToken ct)
    {
        SetState(ConnectionState.Connecting);
        try
        {
            // The account call proves the keys before any stream opens; a refusal ends in Error
            // with the venue's message and leaves any existing stream as it was.
            using (var res = await _http.GetAsync(_tradeUrl + "/v2/account", ct))
                if (!res.IsSuccessStatusCode) { SetState(ConnectionState.Error, await Wire.ReasonAsync(res, "message")); return; }
            var streamUrl = new UriBuilder(_tradeUrl + "/stream");
            streamUrl.Scheme = streamUrl.Scheme == "https" ? "wss" : "ws";
            // A connect while connected replaces the trade_updates stream, so each fill arrives once.
            if (_updates != null) await _updates.CloseAsync();
            // OpenUpdatesAsync reads _updates, so the field has to be set before ConnectAsync
            // opens the socket and calls it.
            _updates = new WebSocketStream(streamUrl.Uri, OpenUpdatesAsync, OnUpdate,
                reason => SetState(ConnectionState.Reconnecting, reason), () => SetState(ConnectionState.Connected, "재연결"));
            await _updates.ConnectAsync(ct);
            // Market data opens here only if symbols are held; otherwise it waits for the first
            // SubscribeAsync.
            await _marketData.ResumeAsync(ct);
            SetState(ConnectionState.Connected);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { SetState(ConnectionState.Error, ex.Message); }
    }

    /// <summary>
    /// Runs after each connect and reconnect of the trade stream: it authenticates first, then
    /// listens to trade_updates.
    /// </summary>
    private async Task OpenUpdatesAsync()
    {
        await _updates!.SendAsync(new { action = "auth", key = _key, secret = _secret });
        await _updates.SendAsync(new { action = "listen", data = new { streams = new[] { "trade_updates" } } });
    }

    private void OnUpdate(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var stream = Wire.Str(root, "stream");
        var data = root.GetProperty("data");
        // A failed authorization reply puts the broker in Error; the message then stops at the
        // stream check below.
        if (stream == "authorization" && Wire.Str(data, "status") != "authorized")
            SetState(ConnectionState.Error, "trade_updates 인증 실패");
        if (stream != "trade_updates") return;
        // Only these five events reach OrderUpdated; any other event name is dropped.
        OrderStatus? status = Wire.Str(data, "event") switch
        {
            "new" => OrderStatus.New,
            "partial_fill" => OrderStatus.PartiallyFilled,
            "fill" => OrderStatus.Filled,
            "canceled" => OrderStatus.Canceled,
            "rejected" => OrderStatus.Rejected,
            _ => null,
        };
        if (status is null) return;
        var o = data.GetProperty("order");
        // Missing fields read as empty or zero, so a missing or null limit_price reports price 0;
        // Message is the raw event name.
        OrderUpdated?.Invoke(new OrderUpdate(Wire.Str(o, "client_order_id"), Wire.Str(o, "id"), Wire.Str(o, "symbol"),
            status.Value, Wire.Num(o, "filled_qty"), Wire.Num(o, "filled_avg_price"),
            Wire.Str(o, "side") == "sell" ? OrderSide.Sell : OrderSide.Buy, Wire.Num(o, "qty"), Wire.Num(o, "limit_price"),
            Wire.Str(data, "event")));
    }

    public async Task PlaceOrderAsync(OrderRequest r)
    {
        // Quantity and price go as invariant-culture strings, time in force goes in lower case
        // ("GTC" becomes "gtc"), and an empty ClientOrderId gets a new 32-hex-digit Guid.
        var body = new Dictionary<string, object>
        {
            ["symbol"] = r.Symbol,
            ["qty"] = Wire.Text(r.Quantity),
            ["side"] = r.Side == OrderSide.Buy ? "buy" : "sell",
            ["type"] = r.Kind == OrderKind.Market ? "market" : "limit",
            ["time_in_force"] = r.TimeInForce.ToLowerInvariant(),
            ["client_order_id"] = r.ClientOrderId.Length > 0 ? r.ClientOrderId : Guid.NewGuid().ToString("N"),
        };
        // Only limit orders carry a price; a market request's Price is never sent.
        if (r.Kind == OrderKind.Limit) body["limit_price"] = Wire.Text(r.Price);
        using var res = await _http.PostAsJsonAsync(_tradeUrl + "/v2/orders", body);
        // A success raises nothing here; the order's status reaches OrderUpdated only through
        // OnUpdate on the trade_updates stream.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException("Alpaca 주문 거부: " + await Wire.ReasonAsync(res, "message"));
    }

    public async Task<AccountSnapshot> GetAccountAsync()
    {
        // The two GETs run in sequence, and GetStringAsync throws on a non-success status, so a
        // refusal surfaces as an exception rather than as an empty snapshot.
        using var account = JsonDocument.Parse(await _http.GetStringAsync(_tradeUrl + "/v2/account"));
        using var positions = JsonDocument.Parse(await _http.GetStringAsync(_tradeUrl + "/v2/positions"));
        // Cash and equity are the venue's own figures, and each position keeps its average entry
        // price.
        return new AccountSnapshot(Wire.Num(account.RootElement, "cash"), Wire.Num(account.RootElement, "equity"),
            positions.RootElement.EnumerateArray()
                .Select(p => new AccountPosition(Wire.Str(p, "symbol"), Wire.Num(p, "qty"), Wire.Num(p, "avg_entry_price")))
                .ToList());
    }

    public override async Task DisconnectAsync()
    {
        // The trade stream is closed and dropped; ConnectAsync builds a new one.
        if (_updates != null) await _updates.CloseAsync();
        _updates = null;
        // Closing market data keeps _symbols, so the next ConnectAsync resubscribes them through
        // ResumeAsync.
        await _marketData.CloseAsync();
        // State is set only when it differs, so a second disconnect does not set Disconnected
        // again.
        if (State != ConnectionState.Disconnected) SetState(ConnectionState.Disconnected);
    }
}

/// <summary>
/// Alpaca 시세 스트림 v2 — 첫 구독 때 연결·인증하고 trades/quotes 를 구독한다. "q"·"t" 메시지는
/// 공용 SnapshotBuilder 를 거쳐 SnapshotReceived 로, 체결은 TradeTicked 로도 나간다.
/// </summary>
public sealed class AlpacaMarketData : IMarketData
{
    private readonly string _key, _secret;
    private readonly Action<ConnectionState, string> _setState;
    private readonly SnapshotBuilder _builder = new();
    /// <summary>
    /// This set holds every symbol currently wanted, compared without regard to case; OpenAsync
    /// resubscribes all of them after each reconnect, and the set outlives CloseAsync.
    /// </summary>
    private readonly HashSet<string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private readonly WebSocketStream _ws;

    internal AlpacaMarketData(Uri uri, string key, string secret, Action<ConnectionState, string> setState)
    {
        (_key, _secret) = (key, secret);
        // Stream drops and recoveries reach the broker's state as Reconnecting and Connected.
        _ws = new WebSocketStream(uri, OpenAsync, OnMessage,
            reason => setState(ConnectionState.Reconnecting, reason), () => setState(ConnectionState.Connected, "재연결"));
        _setState = setState;
    }

    public event Action<TickSnapshot>? SnapshotReceived;

    /// <summary>(code, price, qty, dir) for each trade; dir +1 at or above the ask, -1 at or below the bid.</summary>
    public event Action<string, double, double, int>? TradeTicked;

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        // Symbols join the set before the stream opens, so if this call opens it, OpenAsync has
        // already subscribed them and nothing more is sent; on an open stream only this list is
        // sent.
        lock (_symbols) _symbols.UnionWith(list);
        if (!await _ws.OpenOnceAsync(ct)) await _ws.SendAsync(new { action = "subscribe", trades = list, quotes = list });
    }

    public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        lock (_symbols) _symbols.ExceptWith(list);
        // When the stream is closed nothing is sent; the symbols simply leave the set that the
        // next open subscribes.
        if (_ws.IsOpen) await _ws.SendAsync(new { action = "unsubscribe", trades = list, quotes = list });
    }

    private async Task OpenAsync()
    {
        // Auth goes first; the whole set is then copied under the lock and subscribed for trades
        // and quotes, and an empty set sends only auth.
        await _ws.SendAsync(new { action = "auth", key = _key, secret = _secret });
        string[] all;
        lock (_symbols) all = _symbols.ToArray();
        if (all.Length > 0) await _ws.SendAsync(new { action = "subscribe", trades = all, quotes = all });
    }

    private void OnMessage(string text)
    {
        using var doc = JsonDocument.Parse(text);
        // Each frame is a JSON array of messages, and each message is dispatched by its T type;
        // any other type is ignored.
        foreach (var m in doc.RootElement.EnumerateArray())
        {
            var sym = Wire.Str(m, "S");
            switch (Wire.Str(m, "T"))
            {
                case "error":
                    // An error message from the feed puts the broker in Error but leaves the
                    // stream open.
                    _setState(ConnectionState.Error, "Alpaca 시세: " + Wire.Str(m, "msg"));
                    break;
                case "q":
                    SnapshotReceived?.Invoke(_builder.Quote(sym, Wire.Time(Wire.Str(m, "t")),
                        Wire.Num(m, "bp"), Wire.Num(m, "bs"), Wire.Num(m, "ap"), Wire.Num(m, "as")));
                    break;
                case "t":
                    double price = Wire.Num(m, "p"), qty = Wire.Num(m, "s");
                    // The direction is taken from the builder before this trade is added, and the
                    // same price, size and direction go to both SnapshotReceived and TradeTicked.
                    int dir = _builder.Side(sym, price);
                    SnapshotReceived?.Invoke(_builder.Trade(sym, Wire.Time(Wire.Str(m, "t")), price, qty, dir));
                    TradeTicked?.Invoke(sym, price, qty, dir);
                    break;
            }
        }
    }

    /// <summary>Opens the stream again for the symbols still held from before a disconnect.</summary>
    internal async Task ResumeAsync(CancellationToken ct)
    {
        // Called from the broker's ConnectAsync; with no symbols held, the stream stays closed
        // until a subscription.
        bool held;
        lock (_symbols) held = _symbols.Count > 0;
        if (held) await _ws.OpenOnceAsync(ct);
    }

    internal Task CloseAsync() => _ws.CloseAsync();
}
