/*
 * Runs the backtest simulators over small stepped price frames and checks each trade's entry,
 * exit, prices, quantity and profit. TradeSimulator runs a buy script and a sell script over the
 * rows, with universe, warm-up, book-depth and optional ML gates. OmsSimulator adds limit orders,
 * split orders, take-profit, stop-loss and buy bans. The ML test deploys one-split LightGBM models
 * into process-wide state and reloads the deployed models afterwards, which is why its class runs
 * in a collection with parallel runs disabled. The last tests pin fill, order-price and profit
 * arithmetic to exact numbers.
 */
using TaldeTo.Engine.Backtest;
using TaldeTo.Engine.Live;
using TaldeTo.Engine.ML;

namespace TaldeTo.Tests.Engine;

/// <summary>Tests that touch process-wide state (the deployed ML models, the host's data folder) run alone.</summary>
[CollectionDefinition("SharedState", DisableParallelization = true)]
public sealed class SharedStateCollection;

/// <summary>One-tree LightGBM text models, written as the trainer writes them.</summary>
internal static class Stump
{
    /// <summary>
    /// Builds a LightGBM text model with one tree of two leaves: leaf_value lists the left output
    /// and then the right, children -1 and -2 point at those leaves, and invariant formatting keeps
    /// a dot as the decimal mark in any culture.
    /// </summary>
    public static string[] Text(int maxFeature, int feature, double threshold, double left, double right) =>
    [
        "tree", $"max_feature_idx={maxFeature}", "Tree=0", "num_leaves=2", $"split_feature={feature}",
        FormattableString.Invariant($"threshold={threshold}"), "decision_type=2", "left_child=-1", "right_child=-2",
        FormattableString.Invariant($"leaf_value={left} {right}"), "end of trees",
    ];

    public static LightGbmModel Model(int maxFeature, int feature, double threshold, double left, double right) =>
        LightGbmModel.Parse(Text(maxFeature, feature, threshold, left, right));
}

[Collection("SharedState")]
public sealed class TradeSimulatorTests
{
    /// <summary>
    /// The buy script first fires at row 30, where the steps reach 11; the sell script fires at row
    /// 60, where a bid of 11.99 against an 11.01 entry is close to 9% up.
    /// </summary>
    private const string BuyAt11 = "if 현재가 >= 11:\n    Buy()\n";
    private const string SellAt5Pct = "if 수익률 > 5:\n    Sell()\n";

    /// <summary>
    /// 120 rows, one second apart: 10, then 11 from row 30, 12 from row 60 and 11.5 from row 90;
    /// size sets the book depth at each level.
    /// </summary>
    private static Frame Steps(double size = 1000) =>
        new Frame(120).Prices(i => i < 30 ? 10 : i < 60 ? 11 : i < 90 ? 12 : 11.5, size);

    private static List<TradeRecord> Run(Frame f, string buy = BuyAt11, string sell = SellAt5Pct, int avgTime = 1,
        ModelGates? gates = null) =>
        new TradeSimulator(f.Data, f.Index, [], [], 2, 1, 1, buy, sell, 1000, 1, avgTime, true, gates).Run();

    [Fact]
    public void Run_enters_on_buy_exits_on_sell_and_closes_at_end_of_data()
    {
        var f = Steps();
        var trades = Run(f);

        // Entries fill at the ask and exits at the bid, one cent from the step price; the 1000
        // argument at about 11 buys 91 shares, and 30 rows apart is 30 seconds held.
        Assert.Equal(2, trades.Count);
        var first = trades[0];
        Assert.Equal((f["index"][30], f["index"][60], 30), (first.BuyTime, first.SellTime, first.HoldSeconds));
        Assert.Equal((11.01, 11.99, 91.0), (first.BuyPrice, first.SellPrice, first.Quantity));
        var (revenue, profit, pct) = ProfitCalc.StockOsUsd(91 * 11.01, 91 * 11.99);
        // ProfitCalc returns revenue, profit and percent, but the record is compared as revenue,
        // percent and profit.
        Assert.Equal((revenue, pct, profit), (first.EvalAmount, first.ProfitPct, first.ProfitAmount));
        // The second position never meets the sell rule and is closed at the last bid.
        Assert.Equal((f["index"][61], f["index"][119]), (trades[1].BuyTime, trades[1].SellTime));
        // The next entry is row 61 at 12.01, buying 83 shares with the same 1000.
        Assert.Equal((12.01, 11.49, 83.0), (trades[1].BuyPrice, trades[1].SellPrice, trades[1].Quantity));
    }

    [Fact]
    public void Entry_rules_universe_warmup_and_book_depth()
    {
        var outside = Steps();
        for (int i = 30; i < 45; i++) outside["InUniverse"][i] = 0;
        // With rows 30–44 outside the universe, the first buy waits for row 45.
        Assert.Equal(outside["index"][45], Run(outside)[0].BuyTime);

        // An averaging window of 50 rows holds entries back until row 49, the 50th row.
        Assert.Equal(Steps()["index"][49], Run(Steps(), avgTime: 50)[0].BuyTime);

        // 91 shares wanted, 50 offered at the one level hjLimit 1 reads: nothing opens.
        Assert.Empty(Run(Steps(size: 50)));

        // A bid too thin to sell into keeps the position; the end of data prices it at the best bid.
        var thin = Steps();
        // Ten shares at the best bid cannot absorb the 91 held, so the sell at row 60 never fills.
        Array.Fill(thin["BidSize1"], 10);
        var closed = Assert.Single(Run(thin));
        Assert.Equal((thin["index"][119], 11.49), (closed.SellTime, closed.SellPrice));
    }

    [Fact]
    public void Ml_gates_block_entries_and_force_exits()
    {
        var f = Steps();
        // Strength is 100 before row 50 and 200 from then on, so the entry model scores low until
        // row 50.
        for (int i = 0; i < 120; i++) f["Strength"][i] = i < 50 ? 100 : 200;
        // Entry: feature 5 is Strength, above 150 scores high. Exit: feature 0 is seconds held, past 10 scores low.
        AutopilotGate.SetDeployed(Stump.Model(25, 5, 150, -5, 5), Stump.Model(12, 0, 10, 5, -5));
        // The deployed models are shared process state, so they are reloaded even if an assertion
        // fails.
        try
        {
            var gates = ModelGates.None with { MlEntry = true, MlEntryThr = 0.5, MlExit = true, MlExitThr = 0.5 };
            // A pass sell script never sells, so only the exit model can close the position.
            var sim = new TradeSimulator(f.Data, f.Index, [], [], 2, 1, 1, BuyAt11, "pass\n", 1000, 1, 1, true, gates);
            var trades = sim.Run();

            // Entry waits for row 50, and the exit comes at row 61: eleven seconds held, just past
            // the 10-second split.
            Assert.Equal((f["index"][50], f["index"][61]), (trades[0].BuyTime, trades[0].SellTime));
            // Rows 30 to 49 meet the buy rule but are blocked: 20 rows.
            Assert.Equal(20, sim.MlBlocked);
            Assert.True(sim.MlExited >= 1);

            // A frame stamped one minute apart instead of one second.
            var minutes = new Frame(20);
            for (int i = 0; i < 20; i++) minutes["index"][i] = Frame.Stamp(new DateTime(2024, 1, 2, 9, 30, 0).AddMinutes(i));
            // With ML gates on, minute stamps make the run throw.
            Assert.Throws<InvalidOperationException>(() => Run(minutes, gates: gates));
        }
        finally { AutopilotGate.Reload(); }
    }
}

public sealed class OmsSimulatorTests
{
    private const string BuyAt11 = "if 현재가 >= 11:\n    Buy()\n";
    private const string SellAt5Pct = "if 수익률 > 5:\n    Sell()\n";

    /// <summary>
    /// 40 rows, priced by the given function of the row.
    /// </summary>
    private static Frame Path(Func<int, double> price) => new Frame(40).Prices(price);

    private static List<OmsTradeRecord> Run(Frame f, OmsSettings s, string sell = SellAt5Pct) =>
        new OmsSimulator(f.Data, f.Index, [], [], 2, 1, 1, BuyAt11, sell, s, 1000, 1, 1).Run();

    /// <summary>
    /// 10 for rows 0–9, 11 for 10–19, 12 for 20–29, then 11.
    /// </summary>
    private static readonly Func<int, double> UpAndBack = i => i < 10 ? 10 : i < 20 ? 11 : i < 30 ? 12 : 11;

    [Fact]
    public void Run_fills_market_orders_and_settles_on_the_sell_rule()
    {
        var f = Path(UpAndBack);
        var t = Assert.Single(Run(f, new OmsSettings()));
        Assert.Equal((f["index"][10], f["index"][20]), (t.BuyTime, t.SellTime));
        // The same 1000 argument and 11.01 ask buy 90 shares here, against 91 in TradeSimulator.
        Assert.Equal((11.01, 11.99, 90.0), (t.BuyPrice, t.SellPrice, t.Quantity));
        var (revenue, profit, pct) = ProfitCalc.StockOs(90 * 11.01, 90 * 11.99);
        Assert.Equal((revenue, pct, profit), (t.EvalAmount, t.ProfitPct, t.ProfitAmount));
        // SellCond 0 marks a sell-rule exit, and NoBalance is true once the holding is closed.
        Assert.Equal((0, true), (t.SellCond, t.NoBalance));
    }

    [Fact]
    public void Limit_buy_rests_until_the_price_trades_below_it()
    {
        // Price sits at 11 for rows 10–14 and then at 10.9 for rows 15–19; the resting buy at 11
        // fills at row 15 for 11.0.
        var f = Path(i => i < 10 ? 10 : i < 15 ? 11 : i < 20 ? 10.9 : i < 30 ? 12 : 11);
        var t = Assert.Single(Run(f, new OmsSettings { BuyOrderType = "지정가" }));
        Assert.Equal((f["index"][15], 11.0), (t.BuyTime, t.BuyPrice));
    }

    [Fact]
    public void Split_orders_buy_and_sell_in_shares()
    {
        var f = Path(UpAndBack);
        // Two buy and two sell slices of 45 each; only the last sell leaves no balance.
        var trades = Run(f, new OmsSettings { BuySplitCount = 2, SellSplitCount = 2 });
        Assert.Equal(2, trades.Count);
        Assert.Equal((45.0, false), (trades[0].Quantity, trades[0].NoBalance));
        Assert.Equal((45.0, true), (trades[1].Quantity, trades[1].NoBalance));
        // AddBuyTimes joins the entry times with '^', one for each filled buy.
        Assert.Equal(2, trades[0].AddBuyTimes.Split('^').Length);
        // Every split plan shares out the whole order, and a sell ban by buy count lifts once that many buys filled.
        for (int n = 2; n <= 10; n++)
            for (int m = 1; m <= 3; m++) Assert.InRange(OmsSettings.GetRemainRatio(m, n, 0), 99.9, 100.1);
        // The ban lifts once both buy slices have filled, leaving a single trade record.
        Assert.Single(Run(f, new OmsSettings { BuySplitCount = 2, SellBanByBuyCount = true, SellBanBuyCount = 2 }));
    }

    [Fact]
    public void Take_profit_and_stop_loss_close_the_whole_holding()
    {
        var tp = Assert.Single(Run(Path(UpAndBack), new OmsSettings { TakeProfitByPct = true, TakeProfitPct = 5 }, "pass\n"));
        // 1001 marks a take-profit exit; a pass sell script rules out a sell-rule exit.
        Assert.Equal(1001, tp.SellCond);
        var down = Path(i => i < 10 ? 10 : i < 20 ? 11 : 10);
        var sl = Assert.Single(Run(down, new OmsSettings { StopLossByPct = true, StopLossPct = 5 }, "pass\n"));
        // 1002 marks a stop-loss: from an 11.01 entry, the drop to 10 at row 20 sells at the 9.99
        // bid, about 9% down and past the 5% stop.
        Assert.Equal((1002, 9.99, down["index"][20]), (sl.SellCond, sl.SellPrice, sl.SellTime));

        // Stops still run while a split buy is barred: outside the universe, and under a buy ban.
        var spike = Path(i => i == 10 ? 11 : 10);
        spike["InUniverse"].AsSpan(11).Clear();
        Assert.Equal(1002, Assert.Single(Run(spike, new OmsSettings { BuySplitCount = 2, StopLossByPct = true, StopLossPct = 5 }, "pass\n")).SellCond);
        // A 100-second interval ban covers the whole 40-row path after the first slice.
        var banned = new OmsSettings { BuySplitCount = 2, BuyBanByInterval = true, BuyBanIntervalSeconds = 100, StopLossByPct = true, StopLossPct = 5 };
        Assert.Equal(1002, Assert.Single(Run(down, banned, "pass\n")).SellCond);
    }

    [Fact]
    public void Buy_bans_count_what_their_names_say()
    {
        // A second, profitable round trip is on offer after the first one.
        var f = Path(i => i < 10 ? 10 : i < 20 ? 11 : i < 30 ? 12 : 13.5);
        // From row 30 the path sits at 13.5, so a second round trip opens and profits.
        Assert.Equal(2, Run(f, new OmsSettings()).Count);
        Assert.Single(Run(f, new OmsSettings { BuyBanByTradeCount = true, BuyBanTradeCount = 1 }));
        // The first trade was a gain, so a one-loss ban does not block the second.
        Assert.Equal(2, Run(f, new OmsSettings { BuyBanByLossCount = true, BuyBanLossCount = 1 }).Count);
    }
}

public sealed class FillAndProfitTests
{
    [Fact]
    public void Fill_model_walks_the_book_and_rounds_us_prices()
    {
        // Four shares take 3 at 10 and 1 at 11, 41 in total; nine shares exceed the 8 offered and
        // fill nothing.
        Assert.Equal((41.0, true), FillModel.CalcFillAmount(4, [10, 11], [3, 5]));
        Assert.Equal((0.0, false), FillModel.CalcFillAmount(9, [10, 11], [3, 5]));
        // 1000 at 11 gives 91 shares, while 1 at 11 buys none.
        Assert.Equal(91.0, FillModel.BuyCountUs(1000, 11));
        Assert.Equal(0.0, FillModel.BuyCountUs(1, 11));
        // 0.51237 lands on the 0.0001 tick as 0.5124; 20.025 over 2 is 10.0125, which is expected
        // as 10.01 on the 0.01 tick.
        Assert.Equal(0.5124, FillModel.OrderPriceUs(0.51237, 1));
        Assert.Equal(10.01, FillModel.OrderPriceUs(20.025, 2));
        Assert.Equal((0.0001, 0.01), (FillModel.HogaUnitUs(0.5), FillModel.HogaUnitUs(5)));
    }

    [Fact]
    public void Profit_rules_for_domestic_us_and_coin()
    {
        // Profit is revenue minus the buy amount, and the percent is profit over the buy amount,
        // rounded to two places: 98,632 / 1,000,000 is 9.8632%, or 9.86.
        Assert.Equal((1098632.0, 98632.0, 9.86), ProfitCalc.StockOs(1_000_000, 1_100_000));
        Assert.Equal((109.86, 9.86, 9.86), ProfitCalc.StockOsUsd(100, 110));
        // The coin rule keeps less of the same 110 sale, 109.79 against 109.86.
        Assert.Equal((109.79, 9.79, 9.79), ProfitCalc.CoinSpot(100, 110));
    }
}
