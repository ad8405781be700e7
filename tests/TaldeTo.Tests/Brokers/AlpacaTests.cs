using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Alpaca;

namespace TaldeTo.Tests.Brokers;

/// <summary>
/// These tests run the Alpaca broker against the local venue over its REST and stream endpoints.
/// </summary>
public sealed class AlpacaTests
{
    private static AlpacaBroker Broker(TaldeTo.Venue.Venue v, string key = "key") =>
        new(VenueKit.Settings(("apikey", key), ("secretkey", "secret"), ("trade_url", v.Url + "/alpaca"), ("data_url", v.Ws() + "/alpaca/v2/iex")));

    [Fact]
    public async Task Broker_streams_the_venue_market_fills_an_order_and_shows_the_account()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await broker.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, broker.State);

        var seen = new Seen(broker);
        ((AlpacaMarketData)broker.MarketData).TradeTicked += seen.Tick;
        await broker.MarketData.SubscribeAsync(["AAPL", "MSFT"]);
        // Both symbols must have traded before the checks below, so that an empty Ticks list
        // cannot pass Assert.All.
        await VenueKit.Until(() => seen.Traded("AAPL", "MSFT"), "ticks of both symbols");
        Assert.All(seen.Ticks, t => Assert.True(VenueKit.IsRow(t.Code, t.Price, t.Qty, t.Dir), $"{t} is no CSV row"));
        Assert.All(seen.Snapshots, s => Assert.True(VenueKit.IsBook(s), $"{s.Symbol} {s.BidPrices[0]}/{s.AskPrices[0]}"));
        Assert.Contains(seen.Snapshots, s => s.BuyVolume + s.SellVolume > 0 && s.DayAmount > 0);

        await broker.Orders.PlaceOrderAsync(new OrderRequest("AAPL", OrderSide.Buy, OrderKind.Market, 10, 0, "DAY", "c1"));
        await VenueKit.Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        var fill = seen.Orders.Single(o => o.Status == OrderStatus.Filled);
        Assert.Equal(("c1", "AAPL", 10.0, OrderSide.Buy), (fill.ClientOrderId, fill.Symbol, fill.FilledQuantity, fill.Side));
        // A market buy takes the ask, so the fill price must be one of the ask prices VenueKit
        // gives for AAPL.
        Assert.Contains(fill.AvgFillPrice, VenueKit.Asks("AAPL"));
        // An update with New status must also have arrived, not only the fill.
        Assert.Contains(seen.Orders, o => o.Status == OrderStatus.New);

        var account = await broker.Account.GetAccountAsync();
        // This assumes the account starts with 100 000 in cash. For example, 10 shares at 187.5
        // leave 100 000 − 1 875 = 98 125, compared to 6 decimals.
        Assert.Equal(100_000 - 10 * fill.AvgFillPrice, account.Cash, 6);
        Assert.Equal(("AAPL", 10.0, fill.AvgFillPrice), (account.Positions[0].Symbol, account.Positions[0].Quantity, account.Positions[0].AvgPrice));
        // Selling 99 shares with only 10 held must be refused, and the broker must surface the
        // refusal as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            broker.Orders.PlaceOrderAsync(new OrderRequest("AAPL", OrderSide.Sell, OrderKind.Market, 99, 0, "DAY", "")));

        await broker.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, broker.State);
    }

    [Fact]
    public async Task A_second_connect_keeps_one_session_and_a_reconnect_resumes_the_held_quotes()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await VenueKit.ConnectTwiceThenAgainAsync(broker);
    }

    [Fact]
    public async Task Empty_keys_leave_the_broker_in_error_with_the_venue_reason()
    {
        await using var venue = await VenueKit.StartAsync();
        // An empty API key is what makes the venue refuse the login, and LastReason must carry the
        // venue's own text.
        await using var broker = Broker(venue, key: "");
        await broker.ConnectAsync(CancellationToken.None);
        Assert.Equal((ConnectionState.Error, "request is not authorized"), (broker.State, broker.LastReason));
    }

    [Fact]
    public async Task A_dropped_stream_sets_reconnecting()
    {
        // Plain var, not await using, because the venue is disposed by hand below to drop the
        // stream.
        var venue = await VenueKit.StartAsync();
        await using var broker = Broker(venue);
        await broker.ConnectAsync(CancellationToken.None);
        await venue.DisposeAsync();
        await VenueKit.Until(() => broker.State == ConnectionState.Reconnecting, "Reconnecting");
    }
}
