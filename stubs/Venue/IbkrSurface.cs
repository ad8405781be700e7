// Part of the venue stand-in (stubs/Venue, see Program.cs): it replaces the brokers' real venues.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace TaldeTo.Venue;

/// <summary>
/// The IBKR Client Portal gateway's published subset under /ibkr/v1/api (plain http): auth status,
/// accounts, tickle, stock secdef search, the /ws topics (smd / umd market data, sor orders), orders
/// with one confirmation question through /iserver/reply, and portfolio summary and positions.
/// </summary>
public static class IbkrSurface
{
    private const string Account = "ibkr", AccountId = "DU0000001", Base = "/ibkr/v1/api";

    public static void Map(WebApplication app, Market market)
    {
        // Contract ids: one per CSV symbol.
        var conids = market.Symbols.Select((s, i) => (s, Id: (1000 + i).ToString())).ToDictionary(x => x.s, x => x.Id, StringComparer.OrdinalIgnoreCase);
        var symbolOf = conids.ToDictionary(kv => kv.Value, kv => kv.Key);
        var pending = new Dictionary<string, Func<VenueOrder>>();

        app.MapGet(Base + "/iserver/auth/status", () => Results.Json(new { authenticated = true, connected = true, competing = false, message = "" }));
        app.MapGet(Base + "/iserver/accounts", () => Results.Json(new { accounts = new[] { AccountId }, selectedAccount = AccountId }));
        app.MapPost(Base + "/tickle", () => Results.Json(new { session = "venue", iserver = new { authStatus = new { authenticated = true, connected = true } } }));
        app.MapGet(Base + "/iserver/secdef/search", (string symbol) =>
            conids.TryGetValue(symbol, out var id)
                ? Results.Json(new[] { new { conid = id, symbol = symbol.ToUpperInvariant(), companyName = symbol.ToUpperInvariant(), description = "VENUE", sections = new[] { new { secType = "STK" } } } })
                : Results.Json(new { error = "No symbol found: " + symbol }, statusCode: 400));

        // Only the first entry of orders is placed, and the account in the path is ignored; the
        // real gateway places for the path's account and takes several orders, such as a bracket,
        // in one request.
        app.MapPost(Base + "/iserver/account/{account}/orders", async (string account, HttpRequest r) =>
        {
            using var doc = await JsonDocument.ParseAsync(r.Body);
            var o = doc.RootElement.GetProperty("orders")[0];
            string Str(string n) => o.TryGetProperty(n, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText() : "";
            if (!symbolOf.TryGetValue(Str("conid"), out var symbol)) return Results.Json(new { error = "invalid conid " + Str("conid") }, statusCode: 400);
            var replyId = Guid.NewGuid().ToString("N");
            // Read now: the request body is gone by the time the question is answered.
            var (buy, qty, isMarket, price, cOid) = (Str("side") == "BUY", Market.Num(Str("quantity")), Str("orderType") == "MKT", Market.Num(Str("price")), Str("cOID"));
            lock (pending) pending[replyId] = () => market.Place(Account, symbol, buy, qty, isMarket, price, cOid);
            // Every order gets one confirmation question here. The real gateway asks only when an
            // order raises a warning, and otherwise answers at once with the order id.
            return Results.Json(new[] { new { id = replyId, message = new[] { $"You are about to submit a {Str("orderType")} order for {symbol}. Are you sure?" }, isSuppressed = false, messageIds = new[] { "o10151" } } });
        });
        app.MapPost(Base + "/iserver/reply/{id}", async (string id, HttpRequest r) =>
        {
            using var doc = await JsonDocument.ParseAsync(r.Body);
            Func<VenueOrder>? place;
            lock (pending) if (!pending.Remove(id, out place)) return Results.Json(new { error = "reply id not found" }, statusCode: 400);
            if (!doc.RootElement.GetProperty("confirmed").GetBoolean()) return Results.Json(new { error = "order not confirmed" }, statusCode: 400);
            var o = place!();
            return o.Status == "rejected"
                ? Results.Json(new { error = o.Reason }, statusCode: 400)
                : Results.Json(new[] { new { order_id = o.Id, order_status = o.Status == "filled" ? "Filled" : "Submitted", encrypt_message = "1" } });
        });
        app.MapGet(Base + "/portfolio/{account}/summary", (string account) => Results.Json(new
        {
            totalcashvalue = new { amount = market.Account(Account).Cash, currency = "USD" },
            netliquidation = new { amount = market.Equity(Account), currency = "USD" },
        }));
        // The account and page arguments are ignored, so every position of the one account comes
        // back on any page; the real gateway pages its results.
        app.MapGet(Base + "/portfolio/{account}/positions/{page}", (string account, int page) =>
            Results.Json(market.Account(Account).Positions.Select(p => new
            {
                acctId = AccountId, conid = conids.GetValueOrDefault(p.Key), contractDesc = p.Key, ticker = p.Key,
                position = p.Value.Qty, avgPrice = p.Value.AvgPrice, avgCost = p.Value.AvgPrice, mktPrice = market.Book(p.Key)?.Last ?? 0,
            }).ToList()));

        VenueSocket.Map(app, Base + "/ws", async (ws, ctx) =>
        {
            var subscribed = new HashSet<string>();
            bool orders = false;
            void OnTick(TickRow row, SymbolBook b)
            {
                var conid = conids[row.Symbol];
                lock (subscribed) if (!subscribed.Contains(conid)) return;
                var m = new Dictionary<string, object>
                {
                    ["topic"] = "smd+" + conid, ["conid"] = long.Parse(conid), ["_updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["84"] = Market.Text(b.BestBid), ["88"] = Market.Text(b.Bids.FirstOrDefault().Qty),
                    ["86"] = Market.Text(b.BestAsk), ["85"] = Market.Text(b.Asks.FirstOrDefault().Qty),
                    ["7295"] = Market.Text(b.Open), ["70"] = Market.Text(b.High), ["71"] = Market.Text(b.Low), ["83"] = Market.Text(b.ChangePct),
                    ["7762"] = Market.Text(b.Volume),
                };
                if (row.Size > 0) { m["31"] = Market.Text(row.Price); m["7059"] = Market.Text(row.Size); }
                ws.Post(m);
            }
            void OnOrder(VenueOrder o)
            {
                if (!orders || o.Account != Account) return;
                ws.Post(new
                {
                    topic = "sor",
                    args = new[] { new
                    {
                        acct = AccountId, conid = conids.GetValueOrDefault(o.Symbol), orderId = o.Id, order_ref = o.ClientId, ticker = o.Symbol,
                        status = o.Status switch { "filled" => "Filled", "rejected" => "Rejected", _ => "Submitted" },
                        filledQuantity = o.FilledQty, totalSize = o.Qty, avgPrice = o.AvgPrice, price = o.Limit, side = o.Buy ? "BUY" : "SELL",
                    } },
                });
            }
            market.Ticked += OnTick;
            market.OrderChanged += OnOrder;
            await ws.SendAsync(new { topic = "system", success = "venue" });
            try
            {
                await ws.ReceiveAsync(async text =>
                {
                    // Any fields argument after the second plus is ignored, so each update carries
                    // the whole fixed field set; the real gateway sends only the fields asked for.
                    var parts = text.Split('+', 3);
                    if (parts[0] == "sor") orders = true;
                    else if (parts[0] is "smd" or "umd" && parts.Length == 3)
                    {
                        if (!symbolOf.ContainsKey(parts[1])) { await ws.SendAsync(new { topic = "smd+" + parts[1], error = "invalid conid " + parts[1] }); return; }
                        lock (subscribed) if (parts[0] == "smd") subscribed.Add(parts[1]); else subscribed.Remove(parts[1]);
                    }
                }, ctx.RequestAborted);
            }
            finally
            {
                market.Ticked -= OnTick;
                market.OrderChanged -= OnOrder;
            }
        });
    }
}
