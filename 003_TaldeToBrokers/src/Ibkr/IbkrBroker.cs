/*
 * Connects an application to the Interactive Brokers local gateway through two channels: REST
 * calls, which all pass through ReadAsync so that an error body or a failed status raises ApiError
 * and then throws, and one WebSocket stream that carries order and market-data pushes.
 * ConnectAsync must run first: it checks the session, picks the account that the order and
 * portfolio paths embed, opens the stream and starts the keep-alive. Pushes enter OnMessage, which
 * hands order topics to OnOrder and market-data topics to IbkrMarketData. IbkrMarketData resolves
 * symbols to contract ids through the broker's GetAsync and keeps the subscribed set, which
 * OpenAsync sends again over each opened stream. It also folds field updates into snapshots and
 * trade ticks.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;

namespace TaldeTo.Brokers.Ibkr;

/// <summary>
/// IBKR Client Portal Web API — 로컬 게이트웨이의 REST 와 /ws WebSocket. 연결 값: url(기본
/// https://localhost:5000/v1/api), account(기본 게이트웨이가 알려 주는 첫 계좌). 세션은 약 1분마다
/// /tickle 로 유지한다. 게이트웨이가 돌려주는 모든 오류는 ApiError 로 올린다.
/// </summary>
public sealed class IbkrBroker : BrokerBase, IOrders, IAccount
{
    private readonly HttpClient _http;
    private readonly string _url, _wantedAccount;
    private readonly IbkrMarketData _marketData;
    /// <summary>
    /// Set by ConnectAsync and embedded in the order and portfolio paths, so those calls need a
    /// prior connect.
    /// </summary>
    private string _account = "";
    private WebSocketStream? _ws;
    private CancellationTokenSource? _tickle;

    public IbkrBroker(BrokerSettings settings)
    {
        _url = settings.Get("url", "https://localhost:5000/v1/api").TrimEnd('/');
        _wantedAccount = settings.Get("account");
        // The gateway runs on this machine with its own self-signed certificate.
        var host = new Uri(_url).Host;
        var handler = new HttpClientHandler();
        if (host is "localhost" or "127.0.0.1")
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        _marketData = new IbkrMarketData(this);
    }

    public override string Id => "ibkr";
    public override string DisplayName => "Interactive Brokers";
    public override IMarketData MarketData => _marketData;
    public override IOrders Orders => this;
    public override IAccount Account => this;

    public event Action<OrderUpdate>? OrderUpdated;

    /// <summary>An error the gateway returned, in its own words.</summary>
    public event Action<string>? ApiError;

    /// <summary>
    /// Shared by ReadAsync, the WebSocket handler, the keep-alive and IbkrMarketData, so gateway
    /// errors from all of them surface through the one ApiError event.
    /// </summary>
    internal void RaiseApiError(string message) => ApiError?.Invoke(message);

    public override async Task ConnectAsync(CancellationToken ct)
    {
        SetState(ConnectionState.Connecting);
        try
        {
            using var status = JsonDocument.Parse(await GetAsync("/iserver/auth/status", ct));
            var s = status.RootElement;
            // Both flags must be JSON true; a missing flag or any other value counts as not logged
            // in, and the state ends as Error with the gateway's message appended when it gave
            // one.
            if (!Flag(s, "authenticated") || !Flag(s, "connected"))
            {
                var msg = Wire.Str(s, "message");
                SetState(ConnectionState.Error, "게이트웨이 로그인이 필요합니다" + (msg.Length > 0 ? $" ({msg})" : ""));
                return;
            }
            using var accounts = JsonDocument.Parse(await GetAsync("/iserver/accounts", ct));
            // A configured account wins; otherwise the first entry of the 'accounts' array is
            // used, and an empty array leaves _account empty.
            _account = _wantedAccount.Length > 0 ? _wantedAccount
                : accounts.RootElement.GetProperty("accounts").EnumerateArray().Select(a => a.GetString() ?? "").FirstOrDefault() ?? "";
            var wsUrl = new UriBuilder(_url + "/ws");
            wsUrl.Scheme = wsUrl.Scheme == "https" ? "wss" : "ws";
            // A connect while connected replaces the stream and the keep-alive, so each fill arrives once.
            _tickle?.Cancel();
            if (_ws != null) await _ws.CloseAsync();
            // The stream is handed OpenAsync to send subscriptions, OnMessage for incoming text,
            // and two callbacks that move the state to Reconnecting with a reason and back to
            // Connected.
            _ws = new WebSocketStream(wsUrl.Uri, OpenAsync, OnMessage,
                reason => SetState(ConnectionState.Reconnecting, reason), () => SetState(ConnectionState.Connected, "재연결"));
            await _ws.ConnectAsync(ct);
            // The keep-alive starts only after the stream connects and runs detached until its
            // token is canceled by the next connect or by DisconnectAsync.
            _tickle = new CancellationTokenSource();
            _ = TickleAsync(_tickle.Token);
            SetState(ConnectionState.Connected);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { SetState(ConnectionState.Error, ex.Message); }
    }

    private static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Keeps the gateway session, about once a minute.</summary>
    private async Task TickleAsync(CancellationToken ct)
    {
        // The first tickle goes out after one 55 s period, not at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(55));
        try
        {
            // A failed post raises ApiError and the loop goes on; only an
            // OperationCanceledException, from cancellation or a request timeout, ends it.
            while (await timer.WaitForNextTickAsync(ct))
                try { (await _http.PostAsync(_url + "/tickle", null, ct)).Dispose(); }
                catch (HttpRequestException ex) { RaiseApiError("tickle: " + ex.Message); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The body of a successful call; an error body raises ApiError and throws.</summary>
    internal async Task<string> GetAsync(string path, CancellationToken ct = default) =>
        await ReadAsync(await _http.GetAsync(_url + path, ct));

    /// <summary>
    /// Unlike GetAsync it takes no cancellation token, so only the 10 s client timeout bounds it.
    /// </summary>
    internal async Task<string> PostAsync(string path, object body) =>
        await ReadAsync(await _http.PostAsJsonAsync(_url + path, body));

    /// <summary>
    /// Takes ownership of the response and disposes it; the body is read in full before any status
    /// check so an error message inside a failed response is still found.
    /// </summary>
    private async Task<string> ReadAsync(HttpResponseMessage res)
    {
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync();
            string error = "";
            try
            {
                using var doc = JsonDocument.Parse(text);
                // An array reply is judged by its first element, e.g. [{"error":"x"}] yields 'x';
                // an empty array or a scalar is kept as is and, being no object, gives no error.
                var root = doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0 ? doc.RootElement[0] : doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object) error = Wire.Str(root, "error");
            }
            catch (JsonException) { }
            // A body that is not JSON or lacks 'error' still fails on a non-success status, e.g. a
            // 401 becomes 'HTTP 401 Unauthorized'.
            if (error.Length == 0 && !res.IsSuccessStatusCode) error = $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}";
            // An 'error' field fails the call even under a 2xx status; listeners get ApiError
            // before the exception reaches the caller.
            if (error.Length > 0)
            {
                RaiseApiError(error);
                throw new InvalidOperationException(error);
            }
            return text;
        }
    }

    /// <summary>
    /// Without a stream the text is not sent and a completed task is returned; the subscription is
    /// still recorded in IbkrMarketData, whose Topics OpenAsync sends.
    /// </summary>
    internal Task SendAsync(string text) => _ws?.SendTextAsync(text) ?? Task.CompletedTask;

    private async Task OpenAsync()
    {
        // 'sor+{}' requests order pushes before the market-data topics are replayed, so an opened
        // stream carries both without callers subscribing again.
        await _ws!.SendTextAsync("sor+{}");
        foreach (var topic in _marketData.Topics()) await _ws.SendTextAsync(topic);
    }

    private void OnMessage(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var m = doc.RootElement;
        // A frame that is not a JSON object is ignored, and one with an 'error' field goes only to
        // ApiError.
        if (m.ValueKind != JsonValueKind.Object) return;
        var error = Wire.Str(m, "error");
        if (error.Length > 0) { RaiseApiError(error); return; }
        var topic = Wire.Str(m, "topic");
        // Topics starting 'smd+' are market data for one contract id; 'sor' carries order updates
        // in 'args', each raised separately.
        if (topic.StartsWith("smd+")) _marketData.OnUpdate(m);
        else if (topic == "sor" && m.TryGetProperty("args", out var args))
            foreach (var o in args.EnumerateArray()) OnOrder(o);
    }

    private void OnOrder(JsonElement o)
    {
        double filled = Wire.Num(o, "filledQuantity"), total = Wire.Num(o, "totalSize");
        // Named statuses map directly; any other status is inferred from quantities, e.g. 30
        // filled of 100 gives PartiallyFilled while 0 or 100 of 100 gives New.
        OrderStatus status = Wire.Str(o, "status") switch
        {
            "Filled" => OrderStatus.Filled,
            "Cancelled" => OrderStatus.Canceled,
            "Inactive" or "Rejected" => OrderStatus.Rejected,
            _ => filled > 0 && filled < total ? OrderStatus.PartiallyFilled : OrderStatus.New,
        };
        // Any side other than 'SELL' reads as Buy, and the gateway's raw status string is passed
        // as the last argument.
        OrderUpdated?.Invoke(new OrderUpdate(Wire.Str(o, "order_ref"), Wire.Str(o, "orderId"), Wire.Str(o, "ticker"), status,
            filled, Wire.Num(o, "avgPrice"), Wire.Str(o, "side") == "SELL" ? OrderSide.Sell : OrderSide.Buy, total, Wire.Num(o, "price"),
            Wire.Str(o, "status")));
    }

    public async Task PlaceOrderAsync(OrderRequest r)
    {
        // An unknown symbol has already raised ApiError inside ConidAsync; the throw stops the
        // order before anything is posted.
        var conid = await _marketData.ConidAsync(r.Symbol) ?? throw new InvalidOperationException("알 수 없는 종목: " + r.Symbol);
        // Market orders send 'MKT' with no price, limit orders 'LMT' with the price added below;
        // time in force is upper-cased ('gtc' becomes 'GTC'), and an empty client id gets a fresh
        // 32-hex-digit GUID as cOID.
        var order = new Dictionary<string, object>
        {
            ["conid"] = conid, ["orderType"] = r.Kind == OrderKind.Market ? "MKT" : "LMT",
            ["side"] = r.Side == OrderSide.Buy ? "BUY" : "SELL", ["quantity"] = r.Quantity, ["tif"] = r.TimeInForce.ToUpperInvariant(),
            ["cOID"] = r.ClientOrderId.Length > 0 ? r.ClientOrderId : Guid.NewGuid().ToString("N"),
        };
        if (r.Kind == OrderKind.Limit) order["price"] = r.Price;
        var reply = await PostAsync($"/iserver/account/{_account}/orders", new { orders = new[] { order } });
        // The gateway may ask questions about the order; each is answered yes until it places it.
        for (int i = 0; i < 5; i++)
        {
            // A first element with 'order_id' means placed; one with only 'id' is a question,
            // answered with confirmed=true and checked on the next pass; a first element with
            // neither, or running out of passes, leads to the error below.
            using var doc = JsonDocument.Parse(reply);
            var first = doc.RootElement[0];
            if (first.TryGetProperty("order_id", out _)) return;
            var id = Wire.Str(first, "id");
            if (id.Length == 0) break;
            reply = await PostAsync("/iserver/reply/" + Uri.EscapeDataString(id), new { confirmed = true });
        }
        // The last reply text goes into ApiError so the gateway's wording is visible, while the
        // exception carries only a fixed message.
        RaiseApiError("주문이 접수되지 않았습니다: " + reply);
        throw new InvalidOperationException("IBKR 주문이 접수되지 않았습니다");
    }

    public async Task<AccountSnapshot> GetAccountAsync()
    {
        using var summary = JsonDocument.Parse(await GetAsync($"/portfolio/{_account}/summary"));
        using var positions = JsonDocument.Parse(await GetAsync($"/portfolio/{_account}/positions/0"));
        // Each summary key holds an object whose 'amount' is read; a missing key counts as 0.
        double Amount(string key) => summary.RootElement.TryGetProperty(key, out var v) ? Wire.Num(v, "amount") : 0;
        // A position without a ticker falls back to its 'contractDesc'.
        return new AccountSnapshot(Amount("totalcashvalue"), Amount("netliquidation"),
            positions.RootElement.EnumerateArray()
                .Select(p => new AccountPosition(Wire.Str(p, "ticker") is { Length: > 0 } t ? t : Wire.Str(p, "contractDesc"),
                    Wire.Num(p, "position"), Wire.Num(p, "avgPrice")))
                .ToList());
    }

    public override async Task DisconnectAsync()
    {
        _tickle?.Cancel();
        if (_ws != null) await _ws.CloseAsync();
        _ws = null;
        // Disconnected is set only when the state differs, so repeated calls do not set it again.
        if (State != ConnectionState.Disconnected) SetState(ConnectionState.Disconnected);
    }
}

/// <summary>
/// 종목별 contract id(/iserver/secdef/search, 주식)로 /ws 에 smd 구독·umd 해지. 갱신된 필드는 공용
/// SnapshotBuilder 로 접고, 체결가나 체결량이 바뀌면 TradeTicked(호가 어느 쪽에서 체결됐는지로 방향)를 낸다.
/// </summary>
public sealed class IbkrMarketData : IMarketData
{
    // Last price, last size, bid, bid size, ask, ask size, open, high, low, change %, volume.
    private const string Fields = "{\"fields\":[\"31\",\"7059\",\"84\",\"88\",\"86\",\"85\",\"7295\",\"70\",\"71\",\"83\",\"7762\"]}";
    private readonly IbkrBroker _broker;
    private readonly SnapshotBuilder _builder = new();
    /// <summary>
    /// Symbol to contract id cache, case-insensitive so 'aapl' and 'AAPL' share an entry; entries
    /// are added and never removed here.
    /// </summary>
    private readonly Dictionary<string, string> _conids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by contract id; each entry keeps the symbol and the last parsed value of every numeric
    /// field, which OnUpdate compares against.
    /// </summary>
    private readonly Dictionary<string, (string Symbol, Dictionary<string, double> Fields)> _subscribed = new();

    internal IbkrMarketData(IbkrBroker broker) => _broker = broker;

    public event Action<TickSnapshot>? SnapshotReceived;

    /// <summary>(code, price, qty, dir) when the last price or size changes.</summary>
    public event Action<string, double, double, int>? TradeTicked;

    /// <summary>The stock contract id of <paramref name="symbol"/>, or null (after ApiError) when the gateway knows none.</summary>
    internal async Task<string?> ConidAsync(string symbol)
    {
        // The lock covers only the lookup and the store, not the request, so two concurrent
        // lookups of a new symbol can both query and the later store wins.
        lock (_conids) if (_conids.TryGetValue(symbol, out var known)) return known;
        string text;
        // A failed search has already raised ApiError in ReadAsync, so null is returned without a
        // second message.
        try { text = await _broker.GetAsync("/iserver/secdef/search?symbol=" + Uri.EscapeDataString(symbol) + "&secType=STK"); }
        catch (InvalidOperationException) { return null; }
        using var doc = JsonDocument.Parse(text);
        // The first result with a non-empty conid wins; a non-array reply counts as no match.
        var conid = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().Select(c => Wire.Str(c, "conid")).FirstOrDefault(c => c.Length > 0)
            : null;
        if (conid == null) { _broker.RaiseApiError("종목을 찾을 수 없습니다: " + symbol); return null; }
        lock (_conids) _conids[symbol] = conid;
        return conid;
    }

    internal IEnumerable<string> Topics()
    {
        // The list is built inside the lock so OpenAsync can send it while subscriptions change.
        lock (_subscribed) return _subscribed.Keys.Select(c => $"smd+{c}+{Fields}").ToList();
    }

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        foreach (var symbol in symbols)
        {
            var conid = await ConidAsync(symbol);
            if (conid == null) continue;
            // A fresh field map restarts change detection for the contract; symbols without a
            // contract id were skipped above, their error already sent through ApiError.
            lock (_subscribed) _subscribed[conid] = (symbol, new Dictionary<string, double>());
            await _broker.SendAsync($"smd+{conid}+{Fields}");
        }
    }

    public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        foreach (var symbol in symbols)
        {
            string? conid;
            // Only symbols whose contract id was resolved earlier are unsubscribed; others are
            // skipped.
            lock (_conids) conid = _conids.GetValueOrDefault(symbol);
            if (conid == null) continue;
            lock (_subscribed) _subscribed.Remove(conid);
            // The doubled braces give a literal '{}', e.g. 'umd+123+{}'.
            await _broker.SendAsync($"umd+{conid}+{{}}");
        }
    }

    /// <summary>Field values arrive as strings, sometimes led by a market-state letter ("C190.00").</summary>
    private static double Field(JsonElement v)
    {
        // Leading 'C' or 'H' letters and thousands commas are stripped, e.g. 'C1,190.50' parses as
        // 1190.5; non-string values use their raw JSON text and anything unparseable becomes 0.
        var s = v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").TrimStart('C', 'H').Replace(",", "") : v.GetRawText();
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    internal void OnUpdate(JsonElement m)
    {
        // 'smd+' is four characters, so the rest is the contract id; updates for ids no longer
        // subscribed are dropped.
        var conid = Wire.Str(m, "topic")[4..];
        (string Symbol, Dictionary<string, double> Fields) sub;
        lock (_subscribed) if (!_subscribed.TryGetValue(conid, out sub)) return;
        var f = sub.Fields;
        var changed = new HashSet<string>();
        // Only properties whose names start with a digit are field values; others such as 'topic'
        // or '_updated' are skipped.
        foreach (var p in m.EnumerateObject())
            if (char.IsDigit(p.Name[0]))
            {
                double v = Field(p.Value);
                // A missing entry reads as 0, so a first value of 0 is not marked changed.
                if (f.GetValueOrDefault(p.Name) != v) changed.Add(p.Name);
                f[p.Name] = v;
            }
        // '_updated' is taken as Unix milliseconds; without it the local UTC clock stamps the
        // update.
        var now = m.TryGetProperty("_updated", out var u) ? DateTimeOffset.FromUnixTimeMilliseconds((long)Wire.Num(u)).UtcDateTime : DateTime.UtcNow;
        double F(string k) => f.GetValueOrDefault(k);
        // Each snapshot kind goes out only when one of its own fields changed, but is built from
        // the latest cached value of each of them, so one changed field still carries the cached
        // others.
        if (changed.Overlaps(["84", "88", "86", "85"]))
            SnapshotReceived?.Invoke(_builder.Quote(sub.Symbol, now, F("84"), F("88"), F("86"), F("85")));
        // The previous close is derived from last price and change percent: last 110 with 10 gives
        // 110 / 1.1 = 100; without a last price it is 0.
        if (changed.Overlaps(["7295", "70", "71", "83"]))
            SnapshotReceived?.Invoke(_builder.Day(sub.Symbol, now, F("7295"), F("70"), F("71"), F("31") > 0 ? F("31") / (1 + F("83") / 100) : 0, 0));
        // A trade needs both last price and size above zero and fires when either changed, so a
        // repeat trade at the same price with a new size still counts.
        if ((changed.Contains("31") || changed.Contains("7059")) && F("31") > 0 && F("7059") > 0)
        {
            // The same direction from the builder goes into the trade snapshot and TradeTicked.
            int dir = _builder.Side(sub.Symbol, F("31"));
            SnapshotReceived?.Invoke(_builder.Trade(sub.Symbol, now, F("31"), F("7059"), dir));
            TradeTicked?.Invoke(sub.Symbol, F("31"), F("7059"), dir);
        }
    }
}
