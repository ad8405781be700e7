/*
 * Checks the market data and model pieces that sit below the DSL. MinuteSeries folds per-second
 * rows into one-minute bars, FactorIndex resolves names, FactorPreprocessor.RollingDataTick
 * computes window features, LightGbmModel parses and scores text models, and AutopilotGate builds
 * feature vectors. ModelTests is in the SharedState collection because SetDeployed and Reload act
 * through static calls. The test that deploys a model reloads in a finally block, so later tests
 * see none.
 */
using System.IO;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.ML;
using TaldeTo.Engine.Strategy;

namespace TaldeTo.Tests.Engine;

public sealed class MarketTests
{
    [Fact]
    public void Minute_series_folds_seconds_into_bars_and_rolls_when_full()
    {
        // 150 seconds of a price rising 0.01 per row from 10, with BuyVol 1 per second, make two
        // full minutes and half of a third.
        var sec = new Frame(150).Prices(i => 10 + i * 0.01);
        Array.Fill(sec["BuyVol"], 1.0);
        var minute = new MinuteSeries(8, sec.Index);
        for (int i = 0; i < 150; i++) minute.OnSecond(sec.Data, i);

        Assert.Equal(3, minute.Rows);
        Assert.Equal(3, MinuteSeries.CountMinutes(sec["index"], 150));
        double At(int row, string name) => minute.Series.At(row, minute.Findex[name]);
        Assert.Equal(202401020930_00, At(0, "index"));
        // The first bar opens and lows at 10. The price only rises, so its high and close are both
        // the price of second 59.
        Assert.Equal((10.0, sec["Price"][59], 10.0, sec["Price"][59]), (At(0, "CandleOpen"), At(0, "CandleHigh"), At(0, "CandleLow"), At(0, "Price")));
        // BuyVol is summed: 60 seconds give 60, and the half-minute third bar gives 30.
        Assert.Equal((60.0, 30.0), (At(0, "BuyVol"), At(2, "BuyVol")));
        // Book levels take the value of the last second folded into the bar.
        Assert.Equal(sec["Ask1"][149], At(2, "Ask1"));
        Assert.Equal(202401020932_00, minute.CurrentIndex);

        // With room for two bars, the oldest of three is dropped, so row 0 holds the second
        // minute.
        var small = new MinuteSeries(2, sec.Index);
        for (int i = 0; i < 150; i++) small.OnSecond(sec.Data, i);
        Assert.Equal((2, 202401020931_00.0), (small.Rows, small.Series.At(0, 0)));
    }

    [Fact]
    public void Factor_index_adds_english_aliases_for_korean_keys()
    {
        // The explicit Price column at index 2 wins over the alias of 현재가 at index 0, and 매도호가1
        // also answers to Ask1.
        var fx = new FactorIndex(["현재가", "매도호가1", "Price"]);
        Assert.Equal((2, 1), (fx["Price"], fx["Ask1"]));
        Assert.True(fx.Contains("현재가"));
        Assert.False(fx.Contains("Bid1"));
        Assert.Throws<KeyNotFoundException>(() => fx["Bid1"]);
    }

    [Fact]
    public void Rolling_data_tick_fills_ema_and_window_blocks()
    {
        double[] price = [1, 2, 3, 4, 5], strength = [double.PositiveInfinity, 100, 110, 120, 130];
        double[] rate = [0, 1, 2, 3, 4], amount = [0, 10, 20, 30, 40], buy = [1, 2, 3, 4, 5], sell = [5, 4, 3, 2, 1], amt = [10, 10, 10, 10, 10];
        var o = FactorPreprocessor.RollingDataTick(price, strength, rate, amount, buy, sell, amt, [3], [2], 1, 0.1, 2);

        // One leading column plus the twelve window-2 columns listed below make 13.
        Assert.Equal(13, o.GetLength(1));
        Assert.Equal((0.0, 2.0, 4.0), (o[1, 0], o[2, 0], o[4, 0]));
        // Window 2: price max/min, strength mean/max/min, buy/sell max and sums, amount mean, two angles.
        Assert.Equal((2.0, 1.0), (o[1, 1], o[1, 2]));
        // Row 1's window covers rows 0 and 1, whose Strength is +inf and 100: the mean and max are
        // clamped, and the min is 100.
        Assert.Equal((double.MaxValue, double.MaxValue, 100.0), (o[1, 3], o[1, 4], o[1, 5]));   // +inf clamps
        // Rows 1 and 2 hold 100 and 110, giving a mean of 105 and a max of 110.
        Assert.Equal((105.0, 110.0), (o[2, 3], o[2, 4]));
        // Rows 2 and 3 have buy 3 and 4 and sell 3 and 2. That gives maxima of 4 and 3, sums of 7
        // and 5, and an amount mean of 10.
        Assert.Equal((4.0, 3.0, 7.0, 5.0, 10.0), (o[3, 6], o[3, 7], o[3, 8], o[3, 9], o[3, 10]));
        Assert.Equal(Math.Atan2(1, 2) * 180 / Math.PI, o[3, 11], 9);
        Assert.Equal(Math.Atan2(1, 2) * 180 / Math.PI, o[3, 12], 9);
        // Row 0 has no full window, so its window columns stay 0.
        Assert.Equal(0.0, o[0, 1]);
    }
}

[Collection("SharedState")]
public sealed class ModelTests
{
    /// <summary>
    /// Negative child indices name leaves: -1 is leaf 0, -2 is leaf 1 and -3 is leaf 2. Tree 1 has
    /// no split, so it always adds 0.25.
    /// </summary>
    private static readonly string[] TwoTrees =
    [
        "max_feature_idx=1", "feature_names=a b",
        "Tree=0", "split_feature=0 1", "threshold=1 2", "decision_type=2 0", "left_child=1 -2", "right_child=-1 -3",
        "leaf_value=0.5 -0.5 1.0",
        "Tree=1", "split_feature=", "threshold=", "decision_type=", "left_child=", "right_child=", "leaf_value=0.25",
    ];

    private static double Sigmoid(double x) => 1 / (1 + Math.Exp(-x));

    [Fact]
    public void LightGbm_text_model_parses_and_predicts()
    {
        var m = LightGbmModel.Parse(TwoTrees);
        Assert.Equal(2, m.FeatureCount);
        Assert.Equal(["a", "b"], m.FeatureNames);
        // For [0.5, 3], 0.5 ≤ 1 goes left to node 1, then 3 > 2 goes right to leaf 2 (1.0); adding
        // 0.25 gives 1.25. For [2, 0], 2 > 1 reaches leaf 0 (0.5), for a total of 0.75.
        Assert.Equal(Sigmoid(1.25), m.PredictBinary([0.5, 3]), 12);
        Assert.Equal(Sigmoid(0.75), m.PredictBinary([2, 0]), 12);
        // From node 1, 0 ≤ 2 reaches leaf 1 (-0.5), so the total is -0.25.
        Assert.Equal(Sigmoid(-0.25), m.PredictBinary([double.NaN, 0]), 12);   // NaN goes default-left
        // A header with no trees is rejected.
        Assert.Throws<InvalidDataException>(() => LightGbmModel.Parse(["max_feature_idx=1"]));
    }

    [Fact]
    public void Autopilot_gate_computes_entry_and_exit_features()
    {
        var factors = Frame.Quote.Concat(["TotalAskSize", "TotalBidSize", "DayBuyAmt", "DaySellAmt", "MaxBuyAmt"]).ToArray();
        // 120 rows are priced 10 + 0.01i, so row 119 is 11.19 with ask 11.20 and bid 11.18. The
        // level-1 sizes are 1000 on the ask and 300 on the bid.
        var f = new Frame(120, factors).Prices(i => 10 + i * 0.01);
        Array.Fill(f["BidSize1"], 300.0);
        Array.Fill(f["TotalAskSize"], 2000.0);
        Array.Fill(f["TotalBidSize"], 3000.0);
        Array.Fill(f["Strength"], 120.0);
        var minute = new MinuteSeries(4, f.Index);
        for (int i = 0; i < 120; i++) minute.OnSecond(f.Data, i);
        var gate = new AutopilotGate(f.Index, minute.Findex);

        var feat = new double[AutopilotGate.EntryFeatureCount];
        gate.ComputeEntry(f.Data, 119, minute, feat);
        // Features are compared at float precision. The spread is 0.02 over 11.19 in
        // ten-thousandths, the level-1 sizes give (300 - 1000) / 1300, and the totals give (3000 -
        // 2000) / 5000 = 0.2.
        Assert.Equal((float)(0.02 / 11.19 * 10000), feat[0], 3);
        Assert.Equal((float)((300.0 - 1000) / 1300), feat[1], 6);
        Assert.Equal((float)0.2, feat[2], 6);
        Assert.Equal(120, feat[5]);
        Assert.Equal((float)(11.19 / 11.09 - 1), feat[11], 6);           // 10 seconds back
        Assert.True(feat[23] > 0);                                         // rolling CV over 60 rows

        var exit = new double[AutopilotGate.ExitFeatureCount];
        gate.ComputeExit(f.Data, 119, minute, 42, 1.5, 2.0, exit);
        // The three passed values come back in order, and the fourth is 2.0 - 1.5.
        Assert.Equal((42.0, 1.5, 2.0, 0.5), (exit[0], exit[1], exit[2], exit[3]));
        // Times are HHmmss numbers: 93000 is inside the domain, while 92959 and 160000 are
        // outside.
        Assert.True(AutopilotGate.InRthDomain(93000) && !AutopilotGate.InRthDomain(160000) && !AutopilotGate.InRthDomain(92959));
    }

    [Fact]
    public void Deployed_models_replace_and_reload_clears()
    {
        try
        {
            var entry = Stump.Model(25, 5, 150, -5, 5);
            // Deploys an entry model with no exit model.
            AutopilotGate.SetDeployed(entry, null);
            Assert.Same(entry, AutopilotGate.TryLoadEntry());
            Assert.Null(AutopilotGate.TryLoadExit());
        }
        finally { AutopilotGate.Reload(); }
        // After Reload, no entry model is deployed.
        Assert.Null(AutopilotGate.TryLoadEntry());
    }
}
