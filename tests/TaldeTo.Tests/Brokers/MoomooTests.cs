using System.Collections.Concurrent;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Moomoo;

namespace TaldeTo.Tests.Brokers;

public sealed class MoomooTests
{
    private static MoomooBroker Broker(TaldeTo.Venue.Venue v, string env = "simulate", string pwd = "") =>
        new(VenueKit.Settings(("host", "127.0.0.1"), ("port", v.OpendPort.ToString()), ("trd_env", env), ("trade_pwd", pwd)));

    [Fact]
    public async Task Broker_streams_quotes_book_and_ticks_reads_watchlists_and_trades()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await broker.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, broker.State);
        var md = (MoomooMarketData)broker.MarketData;
        await VenueKit.Until(() => md.GatewayRttMs >= 0, "a KeepAlive round trip");

        var seen = new Seen(broker);
        var depths = new ConcurrentQueue<BookDepth>();
        md.TradeTicked += seen.Tick;
        md.DepthReceived += depths.Enqueue;
        await broker.MarketData.SubscribeAsync(["AAPL", "US.MSFT"]);
        await VenueKit.Until(() => seen.Traded("AAPL", "MSFT") && depths.Any(d => d.Symbol == "MSFT"), "ticks and books of both symbols");
        Assert.All(seen.Ticks, t => Assert.True(VenueKit.IsRow(t.Code, t.Price, t.Qty, t.Dir), $"{t} is no CSV row"));
        Assert.All(seen.Snapshots, s => Assert.True(VenueKit.IsBook(s), $"{s.Symbol} {s.BidPrices[0]}/{s.AskPrices[0]}"));
        Assert.All(depths, d => Assert.Contains(VenueKit.Rows, r => r.Symbol == d.Symbol && r.Asks.SequenceEqual(d.Asks.Select(l => (l.Price, l.Qty)))));
        Assert.True(md.FeedLagUs > 0);

        Assert.Equal(["Tech", "Apple"], await broker.GetWatchlistGroupNamesAsync());
        Assert.Equal(["AAPL", "MSFT"], await broker.GetWatchlistSymbolsAsync("Tech"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => broker.GetWatchlistSymbolsAsync("Nope"));

        await broker.Orders.PlaceOrderAsync(new OrderRequest("AAPL", OrderSide.Buy, OrderKind.Market, 5, 0, "DAY", "m1"));
        await VenueKit.Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        var fill = seen.Orders.Single(o => o.Status == OrderStatus.Filled);
        Assert.Equal(("m1", "AAPL", 5.0), (fill.ClientOrderId, fill.Symbol, fill.FilledQuantity));
        Assert.Contains(fill.AvgFillPrice, VenueKit.Asks("AAPL"));
        var account = await broker.Account.GetAccountAsync();
        Assert.Equal(100_000 - 5 * fill.AvgFillPrice, account.Cash, 6);
        Assert.Equal(("AAPL", 5.0, fill.AvgFillPrice), (account.Positions[0].Symbol, account.Positions[0].Quantity, account.Positions[0].AvgPrice));
    }

    [Fact]
    public async Task A_second_connect_keeps_one_session_and_a_reconnect_resumes_the_held_quotes()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await VenueKit.ConnectTwiceThenAgainAsync(broker);
    }

    [Fact]
    public async Task Universe_scan_honours_price_turnover_and_both_orders()
    {
        await using var venue = await VenueKit.StartAsync(Path.Combine(AppContext.BaseDirectory, "data", "scan.csv"));
        await using var broker = Broker(venue);
        await broker.ConnectAsync(CancellationToken.None);
        await VenueKit.Until(() => venue.Market.Book("TINY")?.Last > 20, "the first rows");

        Assert.Equal(["HIVOL", "HICHG"], await broker.ScanUniverseAsync(10, 5, 200, 1000, false));
        Assert.Equal(["HICHG", "HIVOL"], await broker.ScanUniverseAsync(10, 5, 200, 1000, true));
        Assert.Equal(["HIVOL"], await broker.ScanUniverseAsync(1, 5, 200, 1000, false));
        Assert.Equal(["HICHG"], await broker.ScanUniverseAsync(10, 50, 200, 1000, false));
        Assert.Equal(["HIVOL", "HICHG", "TINY"], await broker.ScanUniverseAsync(10, 5, 200, 0, false));
    }

    [Fact]
    public async Task A_wrong_trade_password_for_real_trading_leaves_the_venue_refusal()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var wrong = Broker(venue, "real", "000000");
        await wrong.ConnectAsync(CancellationToken.None);
        Assert.Equal((ConnectionState.Error, "unlock failed: the trade password is incorrect"), (wrong.State, wrong.LastReason));

        await using var right = Broker(venue, "real", TaldeTo.Venue.OpenDSurface.TradePassword);
        await right.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, right.State);
    }

    [Fact]
    public async Task A_dropped_gateway_socket_sets_reconnecting_and_a_connect_meanwhile_keeps_one_session()
    {
        var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await broker.ConnectAsync(CancellationToken.None);
        await venue.DisposeAsync();
        await VenueKit.Until(() => broker.State == ConnectionState.Reconnecting, "Reconnecting");
        Assert.NotEmpty(broker.LastReason);

        // A connect pressed while it is still reconnecting ends that loop: one session, one fill.
        await using var again = await TaldeTo.Venue.Venue.StartAsync(new(VenueKit.Ticks, 0, Speed: 10, OpendPort: venue.OpendPort, Watchlists: VenueKit.Watchlists));
        var seen = new Seen(broker);
        await broker.ConnectAsync(CancellationToken.None);
        await Task.Delay(1500);
        await broker.Orders.PlaceOrderAsync(new OrderRequest("AAPL", OrderSide.Buy, OrderKind.Market, 1, 0, "DAY", "once"));
        await VenueKit.Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        await Task.Delay(300);
        Assert.Single(seen.Orders, o => o.Status == OrderStatus.Filled);
    }
}
