using System.Collections.Concurrent;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Ibkr;

namespace TaldeTo.Tests.Brokers;

public sealed class IbkrTests
{
    [Fact]
    public async Task Broker_streams_confirms_and_fills_an_order_and_reports_gateway_errors()
    {
        await using var venue = await VenueKit.StartAsync();
        await using var broker = new IbkrBroker(VenueKit.Settings(("url", venue.Url + "/ibkr/v1/api")));
        var errors = new ConcurrentQueue<string>();
        broker.ApiError += errors.Enqueue;
        await broker.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, broker.State);

        var seen = new Seen(broker);
        ((IbkrMarketData)broker.MarketData).TradeTicked += seen.Tick;
        await broker.MarketData.SubscribeAsync(["AAPL", "MSFT", "NOPE"]);
        Assert.Contains(errors, e => e.Contains("NOPE"));
        await VenueKit.Until(() => seen.Traded("AAPL", "MSFT"), "ticks of both symbols");
        Assert.All(seen.Ticks, t => Assert.True(VenueKit.IsRow(t.Code, t.Price, t.Qty, t.Dir), $"{t} is no CSV row"));
        Assert.All(seen.Snapshots, s => Assert.True(VenueKit.IsBook(s), $"{s.Symbol} {s.BidPrices[0]}/{s.AskPrices[0]}"));
        Assert.DoesNotContain(seen.Snapshots, s => s.Symbol == "NOPE");

        await broker.Orders.PlaceOrderAsync(new OrderRequest("MSFT", OrderSide.Buy, OrderKind.Market, 3, 0, "DAY", "c7"));
        await VenueKit.Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        var fill = seen.Orders.Single(o => o.Status == OrderStatus.Filled);
        Assert.Equal(("c7", "MSFT", 3.0), (fill.ClientOrderId, fill.Symbol, fill.FilledQuantity));
        Assert.Contains(fill.AvgFillPrice, VenueKit.Asks("MSFT"));
        var account = await broker.Account.GetAccountAsync();
        Assert.Equal(100_000 - 3 * fill.AvgFillPrice, account.Cash, 6);
        Assert.Equal(("MSFT", 3.0), (account.Positions[0].Symbol, account.Positions[0].Quantity));

        // A refused order: the gateway's error text reaches ApiError and the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            broker.Orders.PlaceOrderAsync(new OrderRequest("MSFT", OrderSide.Sell, OrderKind.Market, 50, 0, "DAY", "")));
        Assert.Contains(errors, e => e.Contains("insufficient qty"));
    }
}
