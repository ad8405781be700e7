/*
 * Drives PaperAutoTrader quote by quote through the Feed helper. It checks fills, profit figures,
 * rejected fills, zombie reports, idle eviction and liquidation. Feed moves one second forward per
 * quote unless told to stay in the same second, quotes one cent either side of the last price, and
 * records every TradeExecuted and EvaluateError event. The class is in the SharedState collection
 * because one test deploys an entry model through AutopilotGate's static calls and reloads it
 * afterwards.
 */
using TaldeTo.Engine.Backtest;
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Live;
using TaldeTo.Engine.ML;

namespace TaldeTo.Tests.Engine;

[Collection("SharedState")]
public sealed class PaperAutoTraderTests
{
    private const string BuyAt11 = "if 현재가 >= 11:\n    Buy()\n";
    private const string SellAt5Pct = "if 수익률 > 5:\n    Sell()\n";
    private static readonly DateTime Open = new(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc);   // 09:30 ET

    private sealed class Feed(PaperAutoTrader trader)
    {
        public readonly List<PaperTradeEvent> Trades = [];
        public readonly List<(string, string)> Errors = [];
        /// <summary>
        /// Seconds after Open of the latest quote, so the first quote lands at Open + 1 s.
        /// </summary>
        public int Second;

        public Feed Hook()
        {
            trader.TradeExecuted += Trades.Add;
            trader.EvaluateError += (s, m) => Errors.Add((s, m));
            return this;
        }

        public void Quote(string sym, double last, double askQty = 1000, double bidQty = 1000, double bid = double.NaN,
            double buyVol = 1, double sellVol = 1, bool sameSecond = false)
        {
            if (!sameSecond) Second++;
            // The ask is last + 0.01 and the bid is last - 0.01 unless a bid is given; the NaN
            // default means no override.
            trader.OnQuote(sym, Open.AddSeconds(Second), last, last + 0.01, double.IsNaN(bid) ? last - 0.01 : bid,
                askQty, bidQty, buyVol, sellVol, 100, last, last, last, 0, 1000, 50, 50);
        }
    }

    /// <summary>
    /// Each trader gets a betting amount of 1000 and its own Feed, already hooked to the trader's
    /// events.
    /// </summary>
    private static (PaperAutoTrader, Feed) Trader(string buy = BuyAt11, string sell = SellAt5Pct,
        PaperMarket market = PaperMarket.UsStock, int warmup = 5, ModelGates? gates = null)
    {
        var t = new PaperAutoTrader(buy, sell, 1000, market, 100, warmup, gates ?? ModelGates.None);
        return (t, new Feed(t).Hook());
    }

    [Fact]
    public void Quotes_in_order_give_a_buy_then_a_sell_with_the_profit_rules()
    {
        var (t, feed) = Trader();
        // With a warm-up of 5, the fifth quote, at Open + 5 s, is the first one evaluated, and 11
        // >= 11 buys.
        for (int i = 0; i < 5; i++) feed.Quote("AAPL", 11);          // warm-up: nothing before the fifth row
        Assert.Single(feed.Trades);
        var buy = feed.Trades[0];
        // The buy fills at the ask, 11.01, for 91 shares, and the position is then marked at the
        // bid, 10.99.
        Assert.Equal(("AAPL", "BUY", 11.01, 91.0, 0.0), (buy.Symbol, buy.Side, buy.Price, buy.Quantity, buy.ProfitAmount));
        Assert.Equal(Open.AddSeconds(5), buy.TimeUtc);
        var held = Assert.Single(t.Positions());
        Assert.Equal((91.0, 11.01, 10.99), (held.Quantity, held.EntryPrice, held.LastPrice));
        Assert.Equal(ProfitCalc.StockOsUsd(91 * 11.01, 91 * 10.99).profit, t.UnrealizedPnl());

        // At 12 the bid is 11.99, about 8.9% above 11.01, so SellAt5Pct fires and fills at the
        // bid.
        feed.Quote("AAPL", 12);
        var sell = feed.Trades[1];
        var (_, profit, pct) = ProfitCalc.StockOsUsd(91 * 11.01, 91 * 11.99);
        Assert.Equal(("SELL", 11.99, 91.0, pct, profit, "signal"), (sell.Side, sell.Price, sell.Quantity, sell.ProfitPct, sell.ProfitAmount, sell.Reason));
        // TradeCount counts both legs, and the day's realized P&L equals the total.
        Assert.Equal((2, profit, profit, 0), (t.TradeCount, t.RealizedPnl, t.DayRealizedPnl, t.RejectedFills));
        Assert.Empty(t.Positions());
    }

    [Fact]
    public void Blocked_entries_unfillable_books_and_crypto_quantities()
    {
        var (blocked, bf) = Trader(warmup: 1);
        blocked.EntriesBlocked = true;
        // Blocked entries drop the buy even though the rule fires.
        bf.Quote("AAPL", 11);
        Assert.Empty(bf.Trades);

        var (thin, tf) = Trader(warmup: 1);
        tf.Quote("AAPL", 11, askQty: 10);                              // 91 wanted, 10 offered
        // The rejected fill is counted but produces no trade event.
        Assert.Equal((1, 0), (thin.RejectedFills, tf.Trades.Count));
        tf.Quote("AAPL", 11);
        // The position bought on the second quote cannot sell into 10 bid shares, so it stays
        // open.
        tf.Quote("AAPL", 12, bidQty: 10);                              // the sell cannot fill either
        Assert.Equal((2, 1), (thin.RejectedFills, tf.Trades.Count));
        Assert.Single(thin.Positions());
        // 90 seconds after the last quote, the unsold position is reported as stuck.
        var stuck = Assert.Single(thin.CheckZombies(Open.AddSeconds(tf.Second + 90), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(60)));
        Assert.Equal(("AAPL", "stuck"), (stuck.Symbol, stuck.Kind));

        var (coin, cf) = Trader(market: PaperMarket.Crypto, warmup: 1);
        cf.Quote("BTCUSDT", 11);
        // Crypto quantity is fractional: the budget over the last price (1000 / 11). The fill
        // price is still the ask.
        Assert.Equal(1000 / 11.0, cf.Trades[0].Quantity, 9);
        Assert.Equal(11.01, cf.Trades[0].Price, 9);
        cf.Quote("BTCUSDT", 12);
        var (_, profit, _) = ProfitCalc.CoinSpot(1000 / 11.0 * 11.01, 1000 / 11.0 * 11.99);
        Assert.Equal(profit, coin.RealizedPnl, 9);
    }

    [Fact]
    public void A_later_quote_in_the_same_second_rewrites_its_row()
    {
        // The rule only passes on the rewritten row: buyVol 20 and sellVol 5 must give 체결강도 400
        // and 분당매수수량 20, which the first quote's 10 and 5 do not.
        var (_, feed) = Trader("if 체결강도 == 400 and 분당매수수량 == 20:\n    Buy()\n", warmup: 1);
        feed.Quote("AAPL", 10, buyVol: 10, sellVol: 5);
        Assert.Empty(feed.Trades);
        feed.Quote("AAPL", 10, buyVol: 20, sellVol: 5, sameSecond: true); // the day's 20 over 5, not 30 over 10
        Assert.Single(feed.Trades);
    }

    [Fact]
    public void Ml_entry_gate_blocks_and_runtime_errors_are_reported()
    {
        AutopilotGate.SetDeployed(Stump.Model(25, 0, 1e9, -5, -5), null);   // always scores about 0.007
        try
        {
            // With the gate on and a threshold of 0.5, the model's low score stops the entry even
            // though the price rule fires.
            var (_, feed) = Trader(warmup: 1, gates: ModelGates.None with { MlEntry = true, MlEntryThr = 0.5 });
            feed.Quote("AAPL", 11);
            Assert.Empty(feed.Trades);
        }
        finally { AutopilotGate.Reload(); }

        // Division by zero fails on every evaluation. With a warm-up of 1, each quote reports one
        // error with the symbol and a line-marked message.
        var (t, errors) = Trader("x = 1 / 0\n", warmup: 1);
        errors.Quote("AAPL", 11);
        errors.Quote("AAPL", 11);
        Assert.Equal(2, errors.Errors.Count);
        Assert.Equal("AAPL", errors.Errors[0].Item1);
        Assert.StartsWith("1행", errors.Errors[0].Item2);
        // Syntax errors surface from the constructor, before any quote arrives.
        Assert.Throws<DslSyntaxException>(() => new PaperAutoTrader("if:", "pass", 1, PaperMarket.UsStock, 10, 1, ModelGates.None));
        Assert.Equal(0, t.TradeCount);
    }

    [Fact]
    public void Zombies_idle_eviction_and_liquidation()
    {
        // The sell rule is pass, so positions stay open for the checks below.
        var (t, feed) = Trader(sell: "pass\n", warmup: 1);
        feed.Quote("AAPL", 11);
        // A zero bid still lets MSFT buy at the ask, but leaves no price to sell at.
        feed.Quote("MSFT", 11, bid: 0);                                  // bought, but never a bid to sell at
        feed.Quote("IDLE", 5);
        var now = Open.AddSeconds(feed.Second + 120);
        // 120 seconds without quotes exceeds the 60-second limit for both held symbols. IDLE holds
        // nothing and is not listed.
        Assert.Equal(["AAPL", "MSFT"], t.CheckZombies(now, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60)).Where(z => z.Kind == "stale").Select(z => z.Symbol).Order());
        // With a 10-minute limit, 120 seconds is not stale.
        Assert.Empty(t.CheckZombies(now, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(60)));

        Assert.Equal(1, t.EvictIdle(TimeSpan.FromSeconds(60), now));     // only IDLE holds nothing
        Assert.Equal(2, t.Positions().Count);

        // Liquidation sells at the bid with the given reason. MSFT, with a bid of 0, cannot close
        // and comes back in the unclosed list.
        var (closed, unclosed) = t.LiquidateAll("일일 손절");
        Assert.Equal((1, "MSFT"), (closed, Assert.Single(unclosed)));
        var sell = feed.Trades.Last();
        Assert.Equal(("AAPL", "SELL", 10.99, "일일 손절"), (sell.Symbol, sell.Side, sell.Price, sell.Reason));
        Assert.Equal("MSFT", Assert.Single(t.Positions()).Symbol);
    }
}
