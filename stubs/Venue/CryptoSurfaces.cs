// Part of the venue stand-in (stubs/Venue, see Program.cs): it replaces the brokers' real venues.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TaldeTo.Venue;

/// <summary>
/// Binance spot's published subset under /binance: signed REST /api/v3/order and /api/v3/account (the
/// key header and signature are checked for presence, not cryptographically) and the combined stream
/// at /binance/stream with SUBSCRIBE / UNSUBSCRIBE of aggTrade, depth10@100ms and ticker.
/// </summary>
public static class BinanceSurface
{
    private const string Account = "binance", Quote = "USDT";

    private static IResult? Refused(HttpRequest r) =>
        r.Headers["X-MBX-APIKEY"].ToString().Length == 0
            ? Results.Json(new { code = -2015, msg = "Invalid API-key, IP, or permissions for action." }, statusCode: 401)
            : r.Query["signature"].ToString().Length == 0 || r.Query["timestamp"].ToString().Length == 0
                ? Results.Json(new { code = -1102, msg = "Mandatory parameter 'signature' was not sent, was empty/null, or malformed." }, statusCode: 400)
                : null;

    private static long Ms() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Map(WebApplication app, Market market)
    {
        app.MapGet("/binance/api/v3/account", (HttpRequest r) =>
        {
            if (Refused(r) is { } no) return no;
            var a = market.Account(Account);
            var balances = new List<object> { new { asset = Quote, free = Market.Text(a.Cash), locked = "0" } };
            balances.AddRange(a.Positions.Select(p => new { asset = p.Key.EndsWith(Quote) ? p.Key[..^Quote.Length] : p.Key, free = Market.Text(p.Value.Qty), locked = "0" }));
            return Results.Json(new { accountType = "SPOT", canTrade = true, balances });
        });
        app.MapPost("/binance/api/v3/order", (HttpRequest r) =>
        {
            if (Refused(r) is { } no) return no;
            string Q(string n) => r.Query[n].ToString();
            var o = market.Place(Account, Q("symbol"), Q("side") == "BUY", Market.Num(Q("quantity")), Q("type") == "MARKET", Market.Num(Q("price")), Q("newClientOrderId"));
            if (o.Status == "rejected") return Results.Json(new { code = -2010, msg = o.Reason }, statusCode: 400);
            return Results.Json(new
            {
                symbol = o.Symbol, orderId = long.Parse(o.Id), clientOrderId = o.ClientId, transactTime = Ms(),
                price = Market.Text(o.Limit), origQty = Market.Text(o.Qty), executedQty = Market.Text(o.FilledQty),
                cummulativeQuoteQty = Market.Text(o.FilledQty * o.AvgPrice), status = o.Status == "filled" ? "FILLED" : "NEW",
                timeInForce = "GTC", type = o.Market ? "MARKET" : "LIMIT", side = o.Buy ? "BUY" : "SELL",
            });
        });

        VenueSocket.Map(app, "/binance/stream", async (ws, ctx) =>
        {
            var streams = new HashSet<string>();
            long seq = 0;
            void OnTick(TickRow row, SymbolBook b)
            {
                var s = row.Symbol.ToLowerInvariant();
                lock (streams)
                {
                    // The book goes first, so a trade lands on the book it printed on.
                    if (streams.Contains(s + "@depth10@100ms"))
                        ws.Post(new { stream = s + "@depth10@100ms", data = new
                        {
                            lastUpdateId = ++seq,
                            bids = b.Bids.Select(l => new[] { Market.Text(l.Price), Market.Text(l.Qty) }),
                            asks = b.Asks.Select(l => new[] { Market.Text(l.Price), Market.Text(l.Qty) }),
                        } });
                    if (streams.Contains(s + "@aggTrade") && row.Size > 0)
                        ws.Post(new { stream = s + "@aggTrade", data = new Dictionary<string, object>
                        {
                            ["e"] = "aggTrade", ["E"] = Ms(), ["s"] = row.Symbol, ["a"] = ++seq, ["p"] = Market.Text(row.Price),
                            ["q"] = Market.Text(row.Size), ["T"] = Ms(), ["m"] = row.Side < 0,
                        } });
                    if (streams.Contains(s + "@ticker") && row.Size > 0)
                        ws.Post(new { stream = s + "@ticker", data = new Dictionary<string, object>
                        {
                            ["e"] = "24hrTicker", ["E"] = Ms(), ["s"] = row.Symbol, ["P"] = Market.Text(b.ChangePct), ["x"] = Market.Text(b.PrevClose),
                            ["c"] = Market.Text(b.Last), ["o"] = Market.Text(b.Open), ["h"] = Market.Text(b.High), ["l"] = Market.Text(b.Low),
                            ["v"] = Market.Text(b.Volume), ["q"] = Market.Text(b.Turnover), ["b"] = Market.Text(b.BestBid), ["a"] = Market.Text(b.BestAsk),
                        } });
                }
            }
            market.Ticked += OnTick;
            try
            {
                await ws.ReceiveAsync(async text =>
                {
                    using var doc = JsonDocument.Parse(text);
                    var m = doc.RootElement;
                    var names = m.GetProperty("params").EnumerateArray().Select(p => p.GetString() ?? "").ToList();
                    // Every method other than SUBSCRIBE is taken as UNSUBSCRIBE. Binance also has
                    // LIST_SUBSCRIPTIONS, which returns the current stream names instead.
                    lock (streams)
                        if (m.GetProperty("method").GetString() == "SUBSCRIBE") streams.UnionWith(names);
                        else streams.ExceptWith(names);
                    await ws.SendAsync(new { result = (object?)null, id = m.GetProperty("id").GetInt64() });
                }, ctx.RequestAborted);
            }
            finally { market.Ticked -= OnTick; }
        });
    }
}

/// <summary>
/// Coinbase Advanced Trade's published subset under /coinbase: REST /api/v3/brokerage/orders,
/// /orders/historical/{id} and /accounts (the bearer token is checked for presence, not
/// cryptographically) and the WebSocket at /coinbase/ws with the ticker, level2 and market_trades channels.
/// </summary>
public static class CoinbaseSurface
{
    private const string Account = "coinbase";

    private static IResult? Refused(HttpRequest r) =>
        r.Headers.Authorization.ToString().StartsWith("Bearer ") && r.Headers.Authorization.ToString().Length > 7
            ? null
            : Results.Json(new { error = "UNAUTHENTICATED", message = "missing bearer token" }, statusCode: 401);

    private static object Order(VenueOrder o) => new
    {
        order_id = o.Id, product_id = o.Symbol, side = o.Buy ? "BUY" : "SELL", client_order_id = o.ClientId,
        status = o.Status == "filled" ? "FILLED" : o.Status == "rejected" ? "FAILED" : "OPEN",
        filled_size = Market.Text(o.FilledQty), average_filled_price = Market.Text(o.AvgPrice),
    };

    public static void Map(WebApplication app, Market market)
    {
        var orders = new Dictionary<string, VenueOrder>();
        app.MapGet("/coinbase/api/v3/brokerage/accounts", (HttpRequest r) =>
        {
            if (Refused(r) is { } no) return no;
            var a = market.Account(Account);
            object Balance(string currency, double value) =>
                new { uuid = currency, name = currency + " Wallet", currency, available_balance = new { value = Market.Text(value), currency } };
            var accounts = new List<object> { Balance("USD", a.Cash) };
            accounts.AddRange(a.Positions.Select(p => Balance(p.Key.Split('-')[0], p.Value.Qty)));
            return Results.Json(new { accounts, has_next = false, cursor = "", size = accounts.Count });
        });
        app.MapPost("/coinbase/api/v3/brokerage/orders", async (HttpRequest r) =>
        {
            if (Refused(r) is { } no) return no;
            using var doc = await JsonDocument.ParseAsync(r.Body);
            var b = doc.RootElement;
            var cfg = b.GetProperty("order_configuration");
            bool isMarket = cfg.TryGetProperty("market_market_ioc", out var mk);
            // Only the market_market_ioc and limit_limit_gtc configurations are read. Coinbase
            // accepts others, such as limit_limit_gtd and the stop-limit types, which this stub
            // does not read.
            var c = isMarket ? mk : cfg.GetProperty("limit_limit_gtc");
            string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
            var o = market.Place(Account, Str(b, "product_id"), Str(b, "side") == "BUY", Market.Num(Str(c, "base_size")), isMarket,
                Market.Num(Str(c, "limit_price")), Str(b, "client_order_id"));
            lock (orders) orders[o.Id] = o;
            // Every rejection is labelled INSUFFICIENT_FUND whatever its reason, whereas Coinbase
            // returns an error code that matches the cause.
            return o.Status == "rejected"
                ? Results.Json(new { success = false, error_response = new { error = "INSUFFICIENT_FUND", message = o.Reason } })
                : Results.Json(new { success = true, success_response = new { order_id = o.Id, product_id = o.Symbol, side = o.Buy ? "BUY" : "SELL", client_order_id = o.ClientId } });
        });
        app.MapGet("/coinbase/api/v3/brokerage/orders/historical/{id}", (string id, HttpRequest r) =>
        {
            if (Refused(r) is { } no) return no;
            lock (orders) return orders.TryGetValue(id, out var o) ? Results.Json(new { order = Order(o) }) : Results.NotFound(new { error = "NOT_FOUND", message = "order not found" });
        });

        VenueSocket.Map(app, "/coinbase/ws", async (ws, ctx) =>
        {
            var subs = new HashSet<(string Channel, string Product)>();
            long seq = 0;
            void OnTick(TickRow row, SymbolBook b)
            {
                var now = DateTime.UtcNow.ToString("O");
                lock (subs)
                {
                    if (subs.Contains(("ticker", row.Symbol)))
                        ws.Post(new { channel = "ticker", timestamp = now, sequence_num = ++seq, events = new[] { new { type = "update", tickers = new[] { new
                        {
                            type = "ticker", product_id = row.Symbol, price = Market.Text(b.Last), volume_24_h = Market.Text(b.Volume),
                            low_24_h = Market.Text(b.Low), high_24_h = Market.Text(b.High), price_percent_chg_24_h = Market.Text(b.ChangePct),
                            best_bid = Market.Text(b.BestBid), best_bid_quantity = Market.Text(b.Bids.FirstOrDefault().Qty),
                            best_ask = Market.Text(b.BestAsk), best_ask_quantity = Market.Text(b.Asks.FirstOrDefault().Qty),
                        } } } } });
                    if (subs.Contains(("level2", row.Symbol)))
                        ws.Post(new { channel = "l2_data", timestamp = now, sequence_num = ++seq, events = new[] { new
                        {
                            // A full snapshot goes out on every tick, unlike Coinbase, which sends
                            // one snapshot after subscribing and then update events holding only
                            // the changed levels.
                            type = "snapshot", product_id = row.Symbol,
                            updates = b.Bids.Select(l => ("bid", l)).Concat(b.Asks.Select(l => ("offer", l))).Select(x => new
                            {
                                side = x.Item1, event_time = now, price_level = Market.Text(x.l.Price), new_quantity = Market.Text(x.l.Qty),
                            }),
                        } } });
                    if (subs.Contains(("market_trades", row.Symbol)) && row.Size > 0)
                        ws.Post(new { channel = "market_trades", timestamp = now, sequence_num = ++seq, events = new[] { new { type = "update", trades = new[] { new
                        {
                            trade_id = seq.ToString(), product_id = row.Symbol, price = Market.Text(row.Price), size = Market.Text(row.Size),
                            side = row.Side < 0 ? "SELL" : "BUY", time = now,
                        } } } } });
                }
            }
            market.Ticked += OnTick;
            try
            {
                await ws.ReceiveAsync(async text =>
                {
                    using var doc = JsonDocument.Parse(text);
                    var m = doc.RootElement;
                    var channel = m.GetProperty("channel").GetString() ?? "";
                    var products = m.GetProperty("product_ids").EnumerateArray().Select(p => (channel, p.GetString() ?? "")).ToList();
                    lock (subs)
                        if (m.GetProperty("type").GetString() == "subscribe") subs.UnionWith(products);
                        else subs.ExceptWith(products);
                    // The reply names only this message's channel and products, while Coinbase's
                    // subscriptions message lists every current subscription.
                    await ws.SendAsync(new { channel = "subscriptions", timestamp = DateTime.UtcNow.ToString("O"), events = new[] { new { subscriptions = new Dictionary<string, string[]> { [channel] = products.Select(p => p.Item2).ToArray() } } } });
                }, ctx.RequestAborted);
            }
            finally { market.Ticked -= OnTick; }
        });
    }
}
