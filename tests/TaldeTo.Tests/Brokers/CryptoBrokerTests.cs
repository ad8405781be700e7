using System.Security.Cryptography;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Binance;
using TaldeTo.Brokers.Coinbase;
using TaldeTo.Venue;

namespace TaldeTo.Tests.Brokers;

public sealed class CryptoBrokerTests
{
    private static readonly string Csv = Path.Combine(AppContext.BaseDirectory, "data", "crypto.csv");
    /// <summary>
    /// Read once and shared by every test, so that streamed prices and books can be checked against
    /// the CSV rows.
    /// </summary>
    private static readonly TickRow[] Rows = Market.ReadCsv(Csv).ToArray();

    private static Task<TaldeTo.Venue.Venue> StartAsync() => VenueKit.StartAsync(Csv, 1_000_000);

    /// <summary>Subscribes two symbols, checks what streams in against the CSV, buys one at market and reads the account.</summary>
    private static async Task<(OrderUpdate Fill, AccountSnapshot Account)> TradeAsync(IBroker broker, Seen seen, string a, string b)
    {
        await broker.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, broker.State);
        await broker.MarketData.SubscribeAsync([a, b]);
        await VenueKit.Until(() => new[] { a, b }.All(s => seen.Snapshots.Any(x => x.Symbol == s && x.BuyVolume + x.SellVolume > 0)), "trades of both symbols");
        Assert.All(seen.Snapshots, s => Assert.True(VenueKit.IsBook(s, Rows), $"{s.Symbol} {s.BidPrices[0]}/{s.AskPrices[0]}"));
        Assert.All(seen.Snapshots.Where(s => s.LastPrice > 0), s => Assert.Contains(Rows, r => r.Symbol == s.Symbol && r.Price == s.LastPrice));

        await broker.Orders.PlaceOrderAsync(new OrderRequest(a, OrderSide.Buy, OrderKind.Market, 0.25, 0, "DAY", "c1"));
        await VenueKit.Until(() => seen.Orders.Any(o => o.Status == OrderStatus.Filled), "the fill");
        // Single, where the Alpaca test filters for Filled: here the fill must be the only order
        // update seen.
        var fill = seen.Orders.Single();
        Assert.Equal(("c1", 0.25, OrderSide.Buy), (fill.ClientOrderId, fill.FilledQuantity, fill.Side));
        Assert.Contains(fill.AvgFillPrice, Rows.Where(r => r.Symbol == a).Select(r => r.Asks[0].Price));
        var account = await broker.Account.GetAccountAsync();
        // For example, 0.25 at 60 000 costs 15 000, which leaves 985 000 in cash, compared to 6
        // decimals.
        Assert.Equal(1_000_000 - 0.25 * fill.AvgFillPrice, account.Cash, 6);
        var held = Assert.Single(account.Positions);
        Assert.Equal((a, 0.25), (held.Symbol, held.Quantity));
        // The held quarter has a positive market value, so equity must exceed cash.
        Assert.True(account.Equity > account.Cash);
        await broker.DisconnectAsync();
        // Cleared so that the wait below counts only snapshots after the reconnect. The broker
        // must then resubscribe the held symbols on its own.
        seen.Snapshots.Clear();
        await broker.ConnectAsync(CancellationToken.None);
        await VenueKit.Until(() => !seen.Snapshots.IsEmpty, "quotes after the reconnect, with no new subscribe");
        return (fill, account);
    }

    [Fact]
    public async Task Binance_streams_the_venue_and_trades_with_signed_requests()
    {
        await using var venue = await StartAsync();
        var settings = VenueKit.Settings(("apikey", "k"), ("secretkey", "s"), ("rest_url", venue.Url + "/binance"), ("stream_url", venue.Ws() + "/binance/stream"));
        await using var broker = new BinanceBroker(settings);
        await TradeAsync(broker, new Seen(broker), "BTCUSDT", "ETHUSDT");

        // Without keys the connect must end in Error, carrying the venue's Binance error text word
        // for word.
        await using var keyless = new BinanceBroker(VenueKit.Settings(("rest_url", venue.Url + "/binance")));
        await keyless.ConnectAsync(CancellationToken.None);
        Assert.Equal((ConnectionState.Error, "Invalid API-key, IP, or permissions for action."), (keyless.State, keyless.LastReason));
    }

    [Fact]
    public async Task Coinbase_streams_the_venue_ticks_trades_and_trades_with_a_bearer_token()
    {
        await using var venue = await StartAsync();
        // A new P-256 key is created on each run, so no key is kept with the test.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var settings = VenueKit.Settings(("apikey", "organizations/o/apiKeys/k"), ("privatekey", ec.ExportECPrivateKeyPem()),
            ("rest_url", venue.Url + "/coinbase"), ("stream_url", venue.Ws() + "/coinbase/ws"));
        await using var broker = new CoinbaseBroker(settings);
        var seen = new Seen(broker);
        broker.TradeTicked += seen.Tick;
        await TradeAsync(broker, seen, "BTC-USD", "ETH-USD");
        Assert.True(seen.Traded("BTC-USD", "ETH-USD"));
        Assert.All(seen.Ticks, t => Assert.True(VenueKit.IsRow(t.Code, t.Price, t.Qty, t.Dir, Rows), $"{t} is no CSV row"));

        // This has an apikey but no privatekey. Only the Error state and a non-empty reason are
        // checked, and the exact text is not pinned.
        await using var keyless = new CoinbaseBroker(VenueKit.Settings(("apikey", "k"), ("rest_url", venue.Url + "/coinbase")));
        await keyless.ConnectAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Error, keyless.State);
        Assert.NotEmpty(keyless.LastReason);
    }
}
