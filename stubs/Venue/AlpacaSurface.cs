// Part of the venue stand-in (stubs/Venue, see Program.cs): it replaces the brokers' real venues.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TaldeTo.Venue;

/// <summary>
/// Alpaca's published subset under /alpaca: REST /v2/account, /v2/positions and /v2/orders (key and
/// secret headers required), the trade_updates stream at /alpaca/stream and the market-data stream
/// v2 at /alpaca/v2/iex.
/// </summary>
public static class AlpacaSurface
{
    private const string Account = "alpaca";

    /// <summary>
    /// Any non-empty key and secret pass here, unlike Alpaca, which checks them against a real
    /// account. Stream auth through KeyAndSecret accepts any non-empty pair in the same way.
    /// </summary>
    private static bool Authorized(HttpRequest r) =>
        r.Headers["APCA-API-KEY-ID"].ToString().Length > 0 && r.Headers["APCA-API-SECRET-KEY"].ToString().Length > 0;

    /// <summary>A stream's auth message carries a key and a secret.</summary>
    private static bool KeyAndSecret(JsonElement m) =>
        m.TryGetProperty("key", out var k) && k.GetString()?.Length > 0 && m.TryGetProperty("secret", out var s) && s.GetString()?.Length > 0;

    private static IResult Unauthorized() =>
        Results.Json(new { code = 40110000, message = "request is not authorized" }, statusCode: 401);

    private static object Order(VenueOrder o) => new
    {
        id = o.Id, client_order_id = o.ClientId, symbol = o.Symbol, qty = Market.Text(o.Qty), filled_qty = Market.Text(o.FilledQty),
        filled_avg_price = o.FilledQty > 0 ? Market.Text(o.AvgPrice) : null, side = o.Buy ? "buy" : "sell",
        type = o.Market ? "market" : "limit", limit_price = o.Market ? null : Market.Text(o.Limit),
        status = o.Status == "new" ? "accepted" : o.Status, created_at = o.CreatedUtc.ToString("O"),
    };

    public static void Map(WebApplication app, Market market)
    {
        app.MapGet("/alpaca/v2/account", (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            var a = market.Account(Account);
            // buying_power is just the cash balance here, while Alpaca's own figure allows for
            // margin on margin accounts.
            return Results.Json(new { id = "venue-alpaca", status = "ACTIVE", currency = "USD", cash = Market.Text(a.Cash), equity = Market.Text(market.Equity(Account)), buying_power = Market.Text(a.Cash) });
        });
        app.MapGet("/alpaca/v2/positions", (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            // Every position is reported with side "long", whereas Alpaca reports "short" for a
            // negative quantity.
            return Results.Json(market.Account(Account).Positions.Select(p => new
            {
                symbol = p.Key, qty = Market.Text(p.Value.Qty), avg_entry_price = Market.Text(p.Value.AvgPrice), side = "long",
                market_value = Market.Text(p.Value.Qty * (market.Book(p.Key)?.Last ?? 0)),
            }).ToList());
        });
        app.MapPost("/alpaca/v2/orders", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return Unauthorized();
            using var doc = await JsonDocument.ParseAsync(r.Body);
            var b = doc.RootElement;
            string Str(string n) => b.TryGetProperty(n, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText() : "";
            double Num(string n) => Market.Num(Str(n));
            var o = market.Place(Account, Str("symbol"), Str("side") == "buy", Num("qty"), Str("type") == "market", Num("limit_price"), Str("client_order_id"));
            return o.Status == "rejected"
                ? Results.Json(new { code = 40310000, message = o.Reason }, statusCode: 403)
                : Results.Json(Order(o));
        });

        // trade_updates: auth, listen, then one message per order change, in binary frames as Alpaca's paper stream sends them.
        VenueSocket.Map(app, "/alpaca/stream", async (ws, ctx) =>
        {
            bool authed = false, listening = false;
            void OnOrder(VenueOrder o)
            {
                if (!listening || o.Account != Account) return;
                var ev = o.Status switch { "new" => "new", "filled" => "fill", _ => o.Status };
                ws.Post(new
                {
                    stream = "trade_updates",
                    data = new { @event = ev, timestamp = DateTime.UtcNow.ToString("O"), price = o.FilledQty > 0 ? Market.Text(o.AvgPrice) : null, qty = Market.Text(o.FilledQty), order = Order(o) },
                }, binary: true);
            }
            market.OrderChanged += OnOrder;
            try
            {
                await ws.ReceiveAsync(async text =>
                {
                    using var doc = JsonDocument.Parse(text);
                    var m = doc.RootElement;
                    var action = m.GetProperty("action").GetString();
                    if (action == "auth")
                    {
                        authed = KeyAndSecret(m);
                        await ws.SendAsync(new { stream = "authorization", data = new { action = "authenticate", status = authed ? "authorized" : "unauthorized" } }, true);
                    }
                    else if (action == "listen" && authed)
                    {
                        // The streams named in the listen request are ignored, and this stub
                        // always answers with trade_updates alone.
                        listening = true;
                        await ws.SendAsync(new { stream = "listening", data = new { streams = new[] { "trade_updates" } } }, true);
                    }
                }, ctx.RequestAborted);
            }
            finally { market.OrderChanged -= OnOrder; }
        });

        // Market data v2: connected, auth, subscribe / unsubscribe trades and quotes, then "q" and "t" arrays.
        VenueSocket.Map(app, "/alpaca/v2/iex", async (ws, ctx) =>
        {
            bool authed = false;
            var trades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var quotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void OnTick(TickRow row, SymbolBook book)
            {
                var t = DateTime.UtcNow.ToString("O");
                lock (trades)
                {
                    // Dictionaries, since "T" and "t" cannot both be members of one serialized type.
                    if (quotes.Contains(row.Symbol) && (row.Bids.Length > 0 || row.Asks.Length > 0))
                        ws.Post(new[] { new Dictionary<string, object> { ["T"] = "q", ["S"] = row.Symbol, ["bp"] = book.BestBid, ["bs"] = book.Bids.FirstOrDefault().Qty, ["ap"] = book.BestAsk, ["as"] = book.Asks.FirstOrDefault().Qty, ["t"] = t } });
                    if (trades.Contains(row.Symbol) && row.Size > 0)
                        ws.Post(new[] { new Dictionary<string, object> { ["T"] = "t", ["S"] = row.Symbol, ["p"] = row.Price, ["s"] = row.Size, ["t"] = t } });
                }
            }
            await ws.SendAsync(new[] { new { T = "success", msg = "connected" } });
            market.Ticked += OnTick;
            try
            {
                await ws.ReceiveAsync(async text =>
                {
                    using var doc = JsonDocument.Parse(text);
                    var m = doc.RootElement;
                    var action = m.GetProperty("action").GetString();
                    if (action == "auth")
                    {
                        authed = KeyAndSecret(m);
                        await ws.SendAsync(authed ? new object[] { new { T = "success", msg = "authenticated" } } : [new { T = "error", code = 402, msg = "auth failed" }]);
                        return;
                    }
                    if (!authed) { await ws.SendAsync(new[] { new { T = "error", code = 401, msg = "not authenticated" } }); return; }
                    List<string> Names(string n) => m.TryGetProperty(n, out var a) ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [];
                    lock (trades)
                    {
                        if (action == "subscribe") { trades.UnionWith(Names("trades")); quotes.UnionWith(Names("quotes")); }
                        if (action == "unsubscribe") { trades.ExceptWith(Names("trades")); quotes.ExceptWith(Names("quotes")); }
                    }
                    string[] tr, qu;
                    lock (trades) (tr, qu) = (trades.Order().ToArray(), quotes.Order().ToArray());
                    // bars is always empty because a bars subscription is never stored, unlike
                    // Alpaca, which accepts bars alongside trades and quotes.
                    await ws.SendAsync(new[] { new { T = "subscription", trades = tr, quotes = qu, bars = Array.Empty<string>() } });
                }, ctx.RequestAborted);
            }
            finally { market.Ticked -= OnTick; }
        });
    }
}
