using System.Collections.Concurrent;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Venue;

namespace TaldeTo.Tests.Brokers;

/// <summary>The venue stand-in started in-process on a free port, and what a broker test collects from it.</summary>
internal static class VenueKit
{
    public static readonly string Ticks = Path.Combine(AppContext.BaseDirectory, "data", "ticks.csv");
    public static readonly TickRow[] Rows = Market.ReadCsv(Ticks).ToArray();

    public static readonly string Watchlists = Path.Combine(AppContext.BaseDirectory, "data", "watchlists.json");

    /// <summary>A venue on free ports replaying <paramref name="csv"/> (the stock ticks by default) ten times as fast.</summary>
    public static Task<TaldeTo.Venue.Venue> StartAsync(string? csv = null, double cash = 100_000, string? models = null) =>
        TaldeTo.Venue.Venue.StartAsync(new VenueOptions(csv ?? Ticks, 0, Speed: 10, Cash: cash, OpendPort: 0, Watchlists: Watchlists, Models: models));

    public static string Ws(this TaldeTo.Venue.Venue v) => "ws" + v.Url["http".Length..];

    public static BrokerSettings Settings(params (string Key, string Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value));

    /// <summary>Polls until <paramref name="done"/> holds, failing after ten seconds.</summary>
    public static async Task Until(Func<bool> done, string what)
    {
        for (var t = DateTime.UtcNow; !done(); await Task.Delay(20))
            if (DateTime.UtcNow - t > TimeSpan.FromSeconds(10)) throw new TimeoutException("never saw " + what);
    }

    /// <summary>A row's trade direction by the book it printed on: at the ask a buy, at the bid a sell.</summary>
    public static bool IsRow(string symbol, double price, double qty, int dir, TickRow[]? rows = null) =>
        (rows ?? Rows).Any(r => r.Symbol == symbol && r.Price == price && r.Size == qty && r.Side == dir);

    public static bool IsBook(TickSnapshot s, TickRow[]? rows = null) =>
        (rows ?? Rows).Any(r => r.Symbol == s.Symbol && r.Bids[0].Price == s.BidPrices[0] && r.Asks[0].Price == s.AskPrices[0]);

    /// <summary>
    /// A second connect while subscribed, then one market buy of AAPL that must arrive filled once;
    /// then disconnect and connect, after which quotes must come again with no new subscribe.
    /// </summary>
    public static async Task ConnectTwiceThenAgainAsync(IBroker broker)
    {
        var seen = new Seen(broker);
        await broker.ConnectAsync(CancellationToken.None);
        await broker.MarketData.SubscribeAsync(["AAPL"]);
        await Until(() => !seen.Snapshots.IsEmpty, "quotes");
        await broker.ConnectAsync(CancellationToken.None);
        await Task.Delay(300);   // a stream's listen reaches the venue before the order
        await broker.Orders.PlaceOrderAsync(new OrderRequest("AAPL", OrderSide.Buy, OrderKind.Market, 1, 0, "DAY", "once"));
        await Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        await Task.Delay(300);
        Assert.Single(seen.Orders, o => o.Status == OrderStatus.Filled);

        await broker.DisconnectAsync();
        seen.Snapshots.Clear();
        await broker.ConnectAsync(CancellationToken.None);
        await Until(() => !seen.Snapshots.IsEmpty, "quotes after the reconnect");
    }

    public static double[] Asks(string symbol) => Rows.Where(r => r.Symbol == symbol).Select(r => r.Asks[0].Price).ToArray();
}

/// <summary>Everything a broker raises during a test.</summary>
internal sealed class Seen
{
    public readonly ConcurrentQueue<TickSnapshot> Snapshots = new();
    public readonly ConcurrentQueue<(string Code, double Price, double Qty, int Dir)> Ticks = new();
    public readonly ConcurrentQueue<OrderUpdate> Orders = new();

    public Seen(IBroker broker)
    {
        broker.MarketData.SnapshotReceived += Snapshots.Enqueue;
        broker.Orders.OrderUpdated += Orders.Enqueue;
    }

    public void Tick(string code, double price, double qty, int dir) => Ticks.Enqueue((code, price, qty, dir));

    public bool Traded(params string[] symbols) => symbols.All(s => Ticks.Any(t => t.Code == s));
}
