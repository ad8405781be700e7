/*
 * Trades on Coinbase Advanced Trade. Each REST request carries its own freshly signed ES256 JWT
 * and is used to check the key, place orders and read balances, while one WebSocket carries the
 * ticker, level-2 and market-trade channels for the subscribed products. Level-2 data is folded
 * into sorted books per product, whose best ten levels become book snapshots; tickers become day
 * snapshots, and trades become trade snapshots and TradeTicked. Trade prices are remembered per
 * product to value balances. PlaceOrderAsync posts the order, then reads it back to raise one
 * OrderUpdated, and the product set survives a disconnect so ConnectAsync can resubscribe.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;

namespace TaldeTo.Brokers.Coinbase;

/// <summary>
/// Coinbase Advanced Trade — ES256 JWT 베어러 REST(/api/v3/brokerage/orders, /accounts)와
/// WebSocket 의 ticker·level2·market_trades 채널. 연결 값: apikey(키 이름), privatekey(EC PEM),
/// rest_url, stream_url. 현금은 USD 잔고, 포지션은 그 밖의 0 아닌 잔고(심볼 = 통화-USD).
/// </summary>
public sealed class CoinbaseBroker : BrokerBase, IMarketData, IOrders, IAccount
{
    /// <summary>
    /// Every subscribe or unsubscribe goes out once per channel in this list.
    /// </summary>
    private static readonly string[] Channels = ["ticker", "level2", "market_trades"];
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _rest, _keyName, _privateKey;
    private readonly SnapshotBuilder _builder = new();
    /// <summary>
    /// Holds the product ids wanted, compared without regard to case; OpenAsync resubscribes all of
    /// them after each reconnect, and the set outlives DisconnectAsync.
    /// </summary>
    private readonly HashSet<string> _products = new(StringComparer.OrdinalIgnoreCase);
    // Level-2 books per product (price -> size) as the snapshot and its updates leave them.
    private readonly Dictionary<string, (SortedDictionary<double, double> Bids, SortedDictionary<double, double> Asks)> _books = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last market_trades price per product, read by GetAccountAsync.
    /// </summary>
    private readonly Dictionary<string, double> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly WebSocketStream _ws;

    public CoinbaseBroker(BrokerSettings settings)
    {
        _keyName = settings.Get("apikey");
        // A PEM stored on one line with literal \n sequences gets real line breaks here before it
        // is imported.
        _privateKey = settings.Get("privatekey").Replace("\\n", "\n");
        _rest = settings.Get("rest_url", "https://api.coinbase.com").TrimEnd('/');
        _ws = new WebSocketStream(new Uri(settings.Get("stream_url", "wss://advanced-trade-ws.coinbase.com")), OpenAsync, OnMessage,
            reason => SetState(ConnectionState.Reconnecting, reason), () => SetState(ConnectionState.Connected, "재연결"));
    }

    public override string Id => "coinbase";
    public override string DisplayName => "Coinbase";
    public override IMarketData MarketData => this;
    public override IOrders Orders => this;
    public override IAccount Account => this;

    public event Action<TickSnapshot>? SnapshotReceived;
    public event Action<OrderUpdate>? OrderUpdated;

    /// <summary>(code, price, qty, dir) for each market trade; dir +1 for a BUY, -1 for a SELL.</summary>
    public event Action<string, double, double, int>? TradeTicked;

    public override async Task ConnectAsync(CancellationToken ct)
    {
        SetState(ConnectionState.Connecting);
        try
        {
            // The signed accounts call proves the key name and private key together; a refusal
            // ends in Error with the venue's message.
            using var res = await SendAsync(HttpMethod.Get, "/api/v3/brokerage/accounts", null, ct);
            if (!res.IsSuccessStatusCode) { SetState(ConnectionState.Error, await Wire.ReasonAsync(res, "message")); return; }
            // Products still held from before a disconnect: the stream opens again and subscribes them.
            bool held;
            lock (_products) held = _products.Count > 0;
            if (held) await _ws.OpenOnceAsync(ct);
            SetState(ConnectionState.Connected);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { SetState(ConnectionState.Error, ex.Message); }
    }

    /// <summary>
    /// The bearer token: a JWT (ES256, kid and sub the key name, iss "cdp", two minutes of life) whose
    /// uri claim names this one request, signed with the key's EC private key.
    /// </summary>
    private string Jwt(HttpMethod method, Uri uri)
    {
        // Encodes base64url without padding, the form JWT parts use.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static string Part(object o) => B64(JsonSerializer.SerializeToUtf8Bytes(o));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A new 16-byte random nonce, 32 hex characters, goes into every token.
        var head = Part(new { alg = "ES256", kid = _keyName, nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), typ = "JWT" });
        // exp is nbf plus 120 seconds, and uri is the method, host and path without the query,
        // e.g. "GET api.coinbase.com/api/v3/brokerage/accounts" for the default rest_url.
        var body = Part(new { sub = _keyName, iss = "cdp", nbf = now, exp = now + 120, uri = $"{method} {uri.Authority}{uri.AbsolutePath}" });
        // The key is imported again on each call, so each request signs with a new ECDsa instance.
        using var ec = ECDsa.Create();
        ec.ImportFromPem(_privateKey);
        // P1363 gives the raw r||s pair that JWS ES256 expects, not the DER form.
        var sig = ec.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return head + "." + body + "." + B64(sig);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(method, _rest + path);
        // The token is built from this request's own URI, so it names exactly this method and
        // path.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Jwt(method, req.RequestUri!));
        if (body != null) req.Content = JsonContent.Create(body);
        return _http.SendAsync(req, ct);
    }

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        lock (_products) _products.UnionWith(list);
        // If this call opened the stream, OpenAsync has already subscribed the whole set;
        // otherwise only the new products are sent.
        if (!await _ws.OpenOnceAsync(ct)) await Send("subscribe", list);
    }

    public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var list = symbols.ToList();
        lock (_products) _products.ExceptWith(list);
        if (_ws.IsOpen) await Send("unsubscribe", list);
    }

    /// <summary>One message per channel, as the feed takes them.</summary>
    private async Task Send(string type, IReadOnlyCollection<string> products)
    {
        // For example, subscribing two products sends three messages, each listing both products
        // with one channel.
        foreach (var channel in Channels) await _ws.SendAsync(new { type, product_ids = products, channel });
    }

    private Task OpenAsync()
    {
        string[] all;
        lock (_products) all = _products.ToArray();
        // Runs after each connect and reconnect; an empty set sends nothing.
        return all.Length > 0 ? Send("subscribe", all) : Task.CompletedTask;
    }

    private void OnMessage(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var channel = Wire.Str(root, "channel");
        // Frames without events are ignored.
        if (!root.TryGetProperty("events", out var events)) return;
        // Ticker and book snapshots take the envelope timestamp, or the local clock when it is
        // absent; trades use their own time.
        var time = root.TryGetProperty("timestamp", out var ts) ? Wire.Time(ts.GetString() ?? "") : DateTime.UtcNow;
        foreach (var ev in events.EnumerateArray())
            switch (channel)
            {
                case "ticker":
                    foreach (var t in ev.GetProperty("tickers").EnumerateArray())
                    {
                        var p = Wire.Str(t, "product_id");
                        double price = Wire.Num(t, "price"), pct = Wire.Num(t, "price_percent_chg_24_h");
                        // The result of Quote is not raised; only the Day snapshot that follows
                        // is.
                        _builder.Quote(p, time, Wire.Num(t, "best_bid"), Wire.Num(t, "best_bid_quantity"), Wire.Num(t, "best_ask"), Wire.Num(t, "best_ask_quantity"));
                        // The previous price is backed out of the 24-hour change, so price 105
                        // with pct 5 gives 105 / 1.05 = 100; open and volume go as 0.
                        SnapshotReceived?.Invoke(_builder.Day(p, time, 0, Wire.Num(t, "high_24_h"), Wire.Num(t, "low_24_h"), price / (1 + pct / 100), 0, price));
                    }
                    break;
                // Level-2 data arrives on the l2_data channel, not under the subscribed name
                // level2.
                case "l2_data":
                {
                    var p = Wire.Str(ev, "product_id");
                    // A type of "snapshot" rebuilds the book; anything else is applied on top of
                    // it.
                    SnapshotReceived?.Invoke(Level2(p, time, Wire.Str(ev, "type") == "snapshot", ev.GetProperty("updates")));
                    break;
                }
                case "market_trades":
                    foreach (var t in ev.GetProperty("trades").EnumerateArray())
                    {
                        var p = Wire.Str(t, "product_id");
                        double price = Wire.Num(t, "price"), size = Wire.Num(t, "size");
                        // Any side other than SELL counts as a buy.
                        int dir = Wire.Str(t, "side") == "SELL" ? -1 : 1;
                        lock (_last) _last[p] = price;
                        SnapshotReceived?.Invoke(_builder.Trade(p, Wire.Time(Wire.Str(t, "time")), price, size, dir));
                        TradeTicked?.Invoke(p, price, size, dir);
                    }
                    break;
            }
    }

    /// <summary>Applies a level-2 snapshot (replace) or update (a zero size removes the level); the best ten a side go to the builder.</summary>
    private TickSnapshot Level2(string product, DateTime time, bool snapshot, JsonElement updates)
    {
        lock (_books)
        {
            // A snapshot, or an update for a product with no book yet, starts fresh: bids sort
            // high to low through the reversed comparer and asks sort low to high, so the first
            // entries on each side are the best.
            if (snapshot || !_books.TryGetValue(product, out var book))
                _books[product] = book = (new SortedDictionary<double, double>(Comparer<double>.Create((a, b) => b.CompareTo(a))), new SortedDictionary<double, double>());
            foreach (var u in updates.EnumerateArray())
            {
                // Any side other than "bid" is applied to the asks.
                var side = Wire.Str(u, "side") == "bid" ? book.Bids : book.Asks;
                double price = Wire.Num(u, "price_level"), qty = Wire.Num(u, "new_quantity");
                // For example, a bid at 100 with new_quantity 0 removes the 100 level, while a
                // positive size sets or replaces it.
                if (qty > 0) side[price] = qty; else side.Remove(price);
            }
            // Asks are passed before bids.
            return _builder.Book(product, time, book.Asks.Take(10).Select(l => new BookLevel(l.Key, l.Value)).ToList(),
                book.Bids.Take(10).Select(l => new BookLevel(l.Key, l.Value)).ToList());
        }
    }

    public async Task PlaceOrderAsync(OrderRequest r)
    {
        var clientId = r.ClientOrderId.Length > 0 ? r.ClientOrderId : Guid.NewGuid().ToString("N");
        // Market orders go as immediate-or-cancel by base size, and limits as good-till-cancelled
        // and not post-only; r.TimeInForce is not read.
        object config = r.Kind == OrderKind.Market
            ? new { market_market_ioc = new { base_size = Wire.Text(r.Quantity) } }
            : new { limit_limit_gtc = new { base_size = Wire.Text(r.Quantity), limit_price = Wire.Text(r.Price), post_only = false } };
        using var res = await SendAsync(HttpMethod.Post, "/api/v3/brokerage/orders", new
        {
            client_order_id = clientId, product_id = r.Symbol, side = r.Side == OrderSide.Buy ? "BUY" : "SELL", order_configuration = config,
        });
        // The body is parsed before the status check, because the refusal reason comes from it.
        using var placed = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        // A refusal is either a non-success status or a missing or false success flag; its message
        // comes from error_response when present, else from the root.
        if (!res.IsSuccessStatusCode || !placed.RootElement.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException("Coinbase 주문 거부: " + Wire.Str(placed.RootElement.TryGetProperty("error_response", out var er) ? er : placed.RootElement, "message"));
        var orderId = Wire.Str(placed.RootElement.GetProperty("success_response"), "order_id");

        // Its status comes from the order itself.
        using var st = await SendAsync(HttpMethod.Get, "/api/v3/brokerage/orders/historical/" + Uri.EscapeDataString(orderId), null);
        using var doc = JsonDocument.Parse(await st.Content.ReadAsStringAsync());
        var o = doc.RootElement.GetProperty("order");
        // Any status outside the three named ones, such as OPEN, becomes PartiallyFilled once
        // anything has filled, else New.
        OrderStatus status = Wire.Str(o, "status") switch
        {
            "FILLED" => OrderStatus.Filled,
            "CANCELLED" or "EXPIRED" => OrderStatus.Canceled,
            "FAILED" => OrderStatus.Rejected,
            _ => Wire.Num(o, "filled_size") > 0 ? OrderStatus.PartiallyFilled : OrderStatus.New,
        };
        // Symbol, side, quantity and price are echoed from the request; only the status, filled
        // size, average price and status word come from the venue.
        OrderUpdated?.Invoke(new OrderUpdate(clientId, orderId, r.Symbol, status, Wire.Num(o, "filled_size"),
            Wire.Num(o, "average_filled_price"), r.Side, r.Quantity, r.Price, Wire.Str(o, "status")));
    }

    public async Task<AccountSnapshot> GetAccountAsync()
    {
        using var res = await SendAsync(HttpMethod.Get, "/api/v3/brokerage/accounts", null);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await Wire.ReasonAsync(res, "message"));
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        double cash = 0;
        var positions = new List<AccountPosition>();
        foreach (var a in doc.RootElement.GetProperty("accounts").EnumerateArray())
        {
            var currency = Wire.Str(a, "currency");
            // Only the available balance is read.
            double qty = Wire.Num(a.GetProperty("available_balance"), "value");
            // Non-USD balances become product-style symbols, so ETH becomes ETH-USD, with no
            // average price.
            if (currency == "USD") cash = qty;
            else if (qty != 0) positions.Add(new AccountPosition(currency + "-USD", qty, 0));
        }
        double held;
        // Each holding is valued at its last market trade, and products with no trade seen add 0;
        // for example, 500 USD plus 2 ETH-USD last traded at 3000 gives equity 6500.
        lock (_last) held = positions.Sum(p => p.Quantity * _last.GetValueOrDefault(p.Symbol));
        return new AccountSnapshot(cash, cash + held, positions);
    }

    public override async Task DisconnectAsync()
    {
        // Closing keeps _products, _books and _last, and the next ConnectAsync reopens the stream
        // if products are held.
        await _ws.CloseAsync();
        if (State != ConnectionState.Disconnected) SetState(ConnectionState.Disconnected);
    }
}
