/*
 * Exercises the engine's analyzers and their trainers on small synthetic inputs built here: seeded
 * candle walks, regular volume spikes, a sine-shaped close, hand-set volume nodes, trending risk
 * frames and five-level order books. Several tests train score rows, load them into a table and
 * hand it to an analyzer under a symbol. They then check that live and batch calls return the
 * trained values, while an unknown symbol or a too-short span gives zeros. The microstructure
 * tests feed each book row through live processing in order, then read the resulting state, the
 * signal and the outputs of individual detectors.
 */
using TaldeTo.Engine.Analyzers.CandlePattern;
using TaldeTo.Engine.Analyzers.Common;
using TaldeTo.Engine.Analyzers.Microstructure;
using TaldeTo.Engine.Analyzers.Risk;
using TaldeTo.Engine.Analyzers.StopTake;
using TaldeTo.Engine.Analyzers.VolumeProfile;
using TaldeTo.Engine.Analyzers.VolumeSpike;
using TaldeTo.Engine.Market;

namespace TaldeTo.Tests.Engine;

/// <summary>
/// Checks every catalog pattern's output against the allowed values and the trainer's row order,
/// then pins four single-bar shapes to exact results.
/// </summary>
public sealed class CandlePatternTests
{
    /// <summary>A seeded random walk of one-minute bars over two days (stamps yyyyMMddHHmm).</summary>
    private static (double[] T, double[] O, double[] H, double[] L, double[] C) Walk(int perDay)
    {
        // A fixed seed makes the walk, and so the number of firing patterns and the trained rows,
        // the same on every run.
        var rnd = new Random(7);
        int n = perDay * 2;
        var (t, o, h, l, c) = (new double[n], new double[n], new double[n], new double[n], new double[n]);
        double px = 100;
        for (int i = 0; i < n; i++)
        {
            // Bars fill day 2 and then day 3 of January, minute by minute from 9:30; with perDay
            // 200 the last bar of each day is 12:49.
            var day = new DateTime(2024, 1, 2 + i / perDay, 9, 30, 0).AddMinutes(i % perDay);
            // The stamp is the minute written as digits, e.g. 9:31 on day 2 becomes 202401020931,
            // held in a double.
            t[i] = long.Parse(day.ToString("yyyyMMddHHmm"));
            o[i] = px;
            // The close moves at most 1% either way from the open.
            c[i] = px * (1 + (rnd.NextDouble() - 0.5) * 0.02);
            // High and low widen the body by up to 0.6%, so every bar keeps low ≤ min(open, close)
            // ≤ max(open, close) ≤ high.
            h[i] = Math.Max(o[i], c[i]) * (1 + rnd.NextDouble() * 0.006);
            l[i] = Math.Min(o[i], c[i]) * (1 - rnd.NextDouble() * 0.006);
            // One bar in ten opens with a gap of up to 1% from the previous close; the rest open
            // at it.
            px = rnd.Next(10) == 0 ? c[i] * (1 + (rnd.NextDouble() - 0.5) * 0.02) : c[i];
        }
        return (t, o, h, l, c);
    }

    [Fact]
    public void Catalog_patterns_align_to_bars_and_the_trainer_scores_them()
    {
        var (t, o, h, l, c) = Walk(200);
        // aligned receives one value per bar; scratch is working space reused by every pattern.
        var aligned = new int[t.Length];
        var scratch = new int[t.Length];
        var fired = 0;
        foreach (var (name, fn) in CdlPatternCatalog.All)
        {
            CdlPatternCatalog.ComputeAligned(fn, o, h, l, c, aligned, scratch);
            // Every output is one of five strengths, signed by direction.
            Assert.All(aligned, v => Assert.Contains(v, new[] { -100, -80, 0, 80, 100 }));
            Assert.All(aligned.Take(2), v => Assert.Equal(0, v));                 // before the shortest lookback ends
            if (aligned.Any(v => v != 0)) fired++;
        }
        // With seed 7 and 400 bars, at least 30 catalog patterns must produce a nonzero value
        // somewhere.
        Assert.True(fired >= 30, $"only {fired} patterns fired");

        var rows = CandlePatternTrainer.Train(t, o, h, l, c, 5, 1.0, 2);
        Assert.NotEmpty(rows);
        // Rows must come out sorted by LastUpdate and, within each day, in catalog order; both
        // checks compare the sequence with a sorted copy of itself.
        Assert.Equal(rows.Select(r => r.LastUpdate).Order(), rows.Select(r => r.LastUpdate));
        var order = CdlPatternCatalog.All.Select(p => p.Name).ToList();
        // IndexOf gives each row's catalog position; a name missing from the catalog would give -1
        // and sort first.
        foreach (var day in rows.GroupBy(r => r.LastUpdate))
            Assert.Equal(day.Select(r => order.IndexOf(r.PatternName)).Order(), day.Select(r => order.IndexOf(r.PatternName)));
        Assert.All(rows, r =>
        {
            // Each row's average lies between its min and max and within ±100, the range of the
            // pattern outputs.
            Assert.True(r.SampleCount >= 2 && r.MinScore <= r.AvgScore && r.AvgScore <= r.MaxScore && Math.Abs(r.AvgScore) <= 100);
            Assert.InRange(r.ConfidenceScore, 0, 1);
        });
    }

    [Fact]
    public void Single_bar_rules_fire_on_their_own_shape()
    {
        // Ten ordinary white bars (body 1, range 2), then the bar under test.
        double[] O(params double[] last) => [.. Enumerable.Repeat(10.0, 10), .. last];
        double[] Cl(params double[] last) => [.. Enumerable.Repeat(11.0, 10), .. last];
        double[] H(params double[] last) => [.. Enumerable.Repeat(11.5, 10), .. last];
        double[] L(params double[] last) => [.. Enumerable.Repeat(9.5, 10), .. last];
        // outp and scratch are shared by every Last call and overwritten each time; index 10 is
        // the bar under test after the ten lead bars.
        var outp = new int[11];
        var scratch = new int[11];
        int Last(string name, double o, double h, double l, double c)
        {
            // Single throws if the name is absent from the catalog or listed twice.
            var fn = CdlPatternCatalog.All.Single(p => p.Name == name).Fn;
            CdlPatternCatalog.ComputeAligned(fn, O(o), H(h), L(l), Cl(c), outp, scratch);
            return outp[10];
        }
        // Open equals close on a 9–11 range, a zero body, so the doji rule gives 100.
        Assert.Equal(100, Last("CDLDOJI", 10, 11, 9, 10));
        // A close of 10.8 makes a 0.8 body on a range of 2, which the doji rule rejects.
        Assert.Equal(0, Last("CDLDOJI", 10, 11, 9, 10.8));
        // Open at the high and close at the low, a falling 2-point body with no shadows, gives
        // -100.
        Assert.Equal(-100, Last("CDLMARUBOZU", 12, 12, 10, 10));
        // Open, high and close all at 10 with a low of 8, a long lower shadow and no body, gives
        // 100.
        Assert.Equal(100, Last("CDLDRAGONFLYDOJI", 10, 10, 8, 10));
        // Too few bars for a three-bar pattern: an empty range leaves everything zero.
        CdlPatternCatalog.ComputeAligned(CdlPatternCatalog.All[1].Fn, O(10), H(11), L(9), Cl(10), outp, scratch);
        // The whole of outp is checked, so values from the earlier calls must be overwritten as
        // well.
        Assert.All(outp, v => Assert.Equal(0, v));
    }
}

/// <summary>
/// Trains spike and stop/take rows on synthetic one-second data, loads them into score tables and
/// checks that the analyzers return the trained rows; also checks nearest-node lookup in the volume
/// profile.
/// </summary>
public sealed class VolumeAndStopTakeTests
{
    /// <summary>
    /// One row per second from 9:30 each day; with perDay 200 each day ends at 9:33:19.
    /// </summary>
    private static double[] Stamps(int perDay, int days) =>
        Enumerable.Range(0, perDay * days)
            .Select(i => Frame.Stamp(new DateTime(2024, 1, 2 + i / perDay, 9, 30, 0).AddSeconds(i % perDay))).ToArray();

    [Fact]
    public void Volume_spike_trainer_rows_feed_the_analyzer()
    {
        var t = Stamps(200, 2);
        var vol = new double[t.Length];
        var close = new double[t.Length];
        double px = 100;
        for (int i = 0; i < t.Length; i++)
        {
            // Offset 10 in every block of 20 is a spike of 300 against a base of 100, e.g. rows
            // 10, 30 and 50.
            bool spike = i % 20 == 10;
            vol[i] = spike ? 300 : 100;
            // Prices climb for five rows after each spike and ease back otherwise.
            px *= i % 20 is > 10 and <= 15 ? 1.004 : 0.9995;
            close[i] = px;
        }
        var rows = VolumeSpikeTrainer.Train(t, close, vol, 5, 1.0, 2);
        // Only the rows of the last training day go into the table.
        var latest = rows.Where(r => r.LastUpdate == rows.Max(x => x.LastUpdate)).ToList();
        var spikeRow = latest.Single(r => r.SpikeLevel == 2.0);   // 300 over a mean of 140 rounds to 2.0
        Assert.True(spikeRow.AvgScore > 0);
        Assert.InRange(spikeRow.ConfidenceScore, 0, 1);

        var table = new LevelScoreTable();
        // The table maps each spike level to its average score.
        foreach (var r in latest) table.Set(r.SpikeLevel, r.AvgScore);
        // BuyVol is the second name, matching column 1, which the batch series below fills with
        // the volumes.
        var fx = new FactorIndex(["index", "BuyVol"]);
        var analyzer = new AnalyzerVolumeSpike(5, fx["BuyVol"]);
        analyzer.SetScores("AAPL", table);
        // The span ends at row 30, a spike row, so the trained level and score come back.
        Assert.Equal((2.0, spikeRow.AvgScore), analyzer.AnalyzeCurrentSpike("AAPL", vol.AsSpan(0, 31)));
        // A symbol with no table gives zeros, and so does a span of only three rows.
        Assert.Equal((0.0, 0.0), analyzer.AnalyzeCurrentSpike("MSFT", vol.AsSpan(0, 31)));
        Assert.Equal((0.0, 0.0), analyzer.AnalyzeCurrentSpike("AAPL", vol.AsSpan(0, 3)));

        var series = new TickSeries(40, 2);
        series.SetColumn(1, vol[..40]);
        var batch = analyzer.AnalyzeBatch("AAPL", series);
        Assert.Equal((2.0, spikeRow.AvgScore), (batch[31, 0], batch[31, 1]));   // row 31 sees the spike at 30
        // Row 4 gets a zero score.
        Assert.Equal(0.0, batch[4, 1]);
    }

    [Fact]
    public void Stop_take_trainer_rows_feed_the_analyzer()
    {
        var t = Stamps(600, 1);
        // Close swings 3% around 100 with a period of 40 rows, so the 600 rows hold 15 full
        // cycles.
        var close = t.Select((_, i) => 100 * (1 + 0.03 * Math.Sin(i * Math.PI / 20))).ToArray();
        var rows = StopTakeTrainer.Train(t, close, 10, 1);
        Assert.NotEmpty(rows);

        var table = new StopTakeScoreTable();
        // Each trained row is stored under its volatility level with its stop, take, return and
        // confidence.
        foreach (var r in rows) table.Set(r.VolatilityLevel, r.LevelStop, r.LevelTake, r.AvgReturn, r.ConfidenceScore);
        var analyzer = new AnalyzerStopTake(10, 0);
        analyzer.SetScores("AAPL", table);
        var result = analyzer.AnalyzeCurrentVolatility("AAPL", close);
        // The live key is the trainer's own blend of the last close, so it lands on a trained level.
        Assert.NotEqual((0.0, 0.0, 0.0, 0.0), result);
        // The analyzer reports the stop negated, so the matching row is found by flipping
        // LevelStop.
        var row = rows.First(r => (-r.LevelStop, r.LevelTake, r.AvgReturn, r.ConfidenceScore) == result);
        Assert.InRange(row.LevelStop, 0.5, 10);
        Assert.InRange(row.ConfidenceScore, 0, 1);
        // Twenty closes give zeros live, and training on the same twenty rows yields no rows.
        Assert.Equal((0.0, 0.0, 0.0, 0.0), analyzer.AnalyzeCurrentVolatility("AAPL", close.AsSpan(0, 20)));
        Assert.Empty(StopTakeTrainer.Train(t[..20], close[..20], 10, 1));
    }

    [Fact]
    public void Volume_profile_picks_the_nearest_level_in_range()
    {
        var nodes = new VolumeNodeList();
        nodes.Add(100, 0.5, 0.8);
        nodes.Add(105, -0.3, 0.6);
        var vp = new AnalyzerVolumeProfile(1.0, 0);
        vp.SetNodes("AAPL", nodes);
        // 101 is 1 from the node at 100 and 104.5 is 0.5 from the node at 105, so each picks its
        // nearest node; 110 is 5 from the closest and matches none.
        Assert.Equal((0.5, 0.8), vp.AnalyzeCurrentPrice("AAPL", 101));
        Assert.Equal((-0.3, 0.6), vp.AnalyzeCurrentPrice("AAPL", 104.5));
        Assert.Equal((0.0, 0.0), vp.AnalyzeCurrentPrice("AAPL", 110));
        // An unknown symbol gives zeros.
        Assert.Equal((0.0, 0.0), vp.AnalyzeCurrentPrice("MSFT", 100));
        var s = new TickSeries(2, 1);
        s.SetColumn(0, [100.5, 120]);
        var batch = vp.AnalyzeBatch("AAPL", s);
        // Batch column 0 holds only the node score: 100.5 takes 0.5 from the node at 100, and 120
        // gets 0.
        Assert.Equal((0.5, 0.0), (batch[0, 0], batch[1, 0]));
    }
}

public sealed class RiskTests
{
    private static readonly string[] Factors =
        ["index", "Price", "DayAmount", "Strength", "BuyVol", "SellVol", "HlMidPct", "HighestPrice", "LowestPrice", "AvgStrength", "ChangeAngle"];

    /// <summary>
    /// Builds 60 rows of a steady trend: price 100 + step·i, a rising day amount, fixed buy and
    /// sell volume, the whole path's high and low on every row, and an angle of 10 when rising or
    /// -50 otherwise. With step -0.5 the price falls from 100 to 70.5.
    /// </summary>
    private static Frame Market(double step, double buy, double sell)
    {
        var f = new Frame(60, Factors);
        for (int i = 0; i < 60; i++)
        {
            f["Price"][i] = 100 + step * i;
            f["DayAmount"][i] = 1000 * (i + 1);
            f["Strength"][i] = f["AvgStrength"][i] = 100;
            f["BuyVol"][i] = buy;
            f["SellVol"][i] = sell;
            f["HighestPrice"][i] = Math.Max(100, 100 + step * 59);
            f["LowestPrice"][i] = Math.Min(100, 100 + step * 59);
            f["ChangeAngle"][i] = step > 0 ? 10 : -50;
        }
        return f;
    }

    [Fact]
    public void Falling_sell_dominated_market_scores_riskier_than_a_calm_rise()
    {
        var down = Market(-0.5, 10, 90);
        var risk = new AnalyzerRisk("stock", down.Index);
        // Row 59 is the last row of the frame.
        var a = risk.AnalyzeMarketData(down.Data, 59);
        Assert.Equal(("strong_downtrend", "bearish", "sell_dominant", "strong_downtrend"), (a.TrendDirection, a.MomentumTrend, a.ImbalanceDirection, a.AngleTrend));
        double falling = risk.GetRiskScore(down.Data, 59);
        // A 0.01 step with even volume rises only from 100 to 100.59.
        double rising = risk.GetRiskScore(Market(0.01, 50, 50).Data, 59);
        Assert.True(falling > rising + 30, $"{falling} vs {rising}");
        var batch = risk.AnalyzeBatch(down.Data);
        // Row 29 scores 0 in batch, while row 59 matches the single-row score.
        Assert.Equal((0.0, falling), (batch[29], batch[59]));
    }

    [Fact]
    public void Risk_score_adds_its_components()
    {
        var risk = new AnalyzerRisk("stock", new FactorIndex(Factors));
        var calm = new RiskAnalysis
        {
            Rsi = 50, Volatility = 0, TrendDirection = "neutral", TrendStrength = 0.5, ShortMomentum = 0, MediumMomentum = 0,
            MomentumTrend = "neutral", VolumeSpike = false, VolumeChangePercent = 0, ChegyeolTrend = "normal", ChegyeolDeviation = 0,
            ImbalanceDirection = "balanced", Imbalance = 0, PricePosition = "normal", PriceRangePosition = 0.5, AngleTrend = "sideways",
        };
        // Neutral readings in every field add nothing.
        Assert.Equal(0, risk.CalculateRiskScore(calm));
        var hot = calm with
        {
            Rsi = 85, Volatility = 1.5, TrendDirection = "strong_downtrend", MomentumTrend = "bearish", VolumeSpike = true,
            ChegyeolTrend = "spike", ImbalanceDirection = "sell_dominant", Imbalance = 0.6, PricePosition = "far",
            PriceRangePosition = 0.95, AngleTrend = "downtrend",
        };
        // The nine terms sum to 83.
        Assert.Equal(7.5 + 7.5 + 15 + 10 + 8 + 12 + 10 + 8 + 5, risk.CalculateRiskScore(hot));
        // A neutral momentum trend with short momentum at -1.5 still adds 4.
        Assert.Equal(4, risk.CalculateRiskScore(calm with { MomentumTrend = "neutral", ShortMomentum = -1.5 }));
    }
}

public sealed class MicrostructureTests
{
    /// <summary>
    /// Layout of the 23-column book: 0 is price, 1 and 2 are halves of the volume, then five ask
    /// prices, ask sizes, bid prices and bid sizes.
    /// </summary>
    private static readonly int[] AskP = [3, 4, 5, 6, 7], AskQ = [8, 9, 10, 11, 12], BidP = [13, 14, 15, 16, 17], BidQ = [18, 19, 20, 21, 22];

    /// <summary>Rows of a five-level book: price, volume and a hook to change level quantities.</summary>
    private static TickSeries Book(int rows, Func<int, double> price, Func<int, double> volume, Action<int, double[], double[]>? qtys = null)
    {
        var s = new TickSeries(rows, 23);
        for (int r = 0; r < rows; r++)
        {
            double p = price(r);
            s.Col(0)[r] = p;
            // Volume is split evenly over columns 1 and 2, which the analyzer receives as its
            // second and third column arguments.
            s.Col(1)[r] = volume(r) / 2;
            s.Col(2)[r] = volume(r) / 2;
            // Every level starts at 100, so only the hook's changes stand out.
            var ask = new double[] { 100, 100, 100, 100, 100 };
            var bid = new double[] { 100, 100, 100, 100, 100 };
            qtys?.Invoke(r, ask, bid);
            for (int j = 0; j < 5; j++)
            {
                // Asks step up from 10.01 and bids step down from 9.99, leaving a fixed 0.02
                // spread on every row.
                s.Col(AskP[j])[r] = 10.01 + j * 0.01;
                s.Col(BidP[j])[r] = 9.99 - j * 0.01;
                s.Col(AskQ[j])[r] = ask[j];
                s.Col(BidQ[j])[r] = bid[j];
            }
        }
        return s;
    }

    private static MicroState Live(TickSeries s)
    {
        // Each row is processed in order for AAPL, and the state after the last row is returned.
        var a = new AnalyzerMicrostructure("stock_usa", 0, 1, 2, AskP, AskQ, BidP, BidQ, 30);
        for (int r = 0; r < s.Rows; r++) a.ProcessLive("AAPL", s, r);
        return a.CurrentState!;
    }

    [Fact]
    public void Live_state_shows_layering_pump_iceberg_and_stop_hunt()
    {
        // A 5000 bid at level 2 on every row, against 100 elsewhere, yields one layering entry on
        // side 1.
        var wall = Live(Book(30, _ => 10, _ => 100, (_, _, bid) => bid[2] = 5000));
        var layer = Assert.Single(wall.Layering);
        Assert.Equal(1, layer.Side);
        Assert.InRange(layer.Conf, 0.5, 1);

        // Flat at 10 on volume 100 for 25 rows, then up 0.05 a row on volume 1000: row 29 is
        // 10.25, a 2.5% change, and 1000 over 100 gives the volume rate of 10.
        var pump = Live(Book(30, r => r < 25 ? 10 : 10 + 0.05 * (r - 24), r => r < 25 ? 100 : 1000));
        var p = Assert.Single(pump.PumpDump);
        Assert.Equal((2.5, 10.0, 1.0), (p.PriceChange, p.VolRate, p.Conf));

        // Ask level 0 alternates between 100 and 60 from row to row.
        var ice = Live(Book(30, _ => 10, _ => 100, (r, ask, _) => ask[0] = r % 2 == 0 ? 100 : 60));
        var berg = Assert.Single(ice.Iceberg);
        Assert.Equal(("ask", 0), (berg.Side, berg.Level));
        Assert.True(berg.RepCount >= 3 && berg.Confidence > 0 && berg.Risk > 0);

        // Row 20 drops to 9.9 on tenfold volume and returns to 10 on the next row: a 1% drop, with
        // a rebound of 1.
        var hunt = Live(Book(30, r => r == 20 ? 9.9 : 10, r => r == 20 ? 1000 : 100));
        var h = Assert.Single(hunt.StopHunt);
        Assert.Equal((20, 1), (h.Idx, h.Rebound));
        Assert.Equal(1.0, h.PriceDrop, 6);
        Assert.Equal("HIGH", hunt.RiskLevel);
        Assert.Equal("LOW", Live(Book(30, _ => 10, _ => 100)).RiskLevel);
    }

    [Fact]
    public void Batch_and_signal_follow_the_book_pressure()
    {
        // Every bid level holds 300 against 100 on the asks.
        var heavyBids = Book(70, _ => 10, _ => 100, (_, _, bid) => Array.Fill(bid, 300));
        var a = new AnalyzerMicrostructure("stock_usa", 0, 1, 2, AskP, AskQ, BidP, BidQ, 30);
        var batch = a.AnalyzeBatch("AAPL", heavyBids, 0.1, 0.1);
        Assert.Equal((0.0, 0.0, 0.0), (batch[10, 0], batch[10, 1], batch[10, 2]));
        Assert.Equal(1.0, batch[30, 0]);                 // the first scored row already has a full history
        Assert.Equal(1.0, batch[69, 0]);                 // buy
        var (signal, confidence, risk) = a.GetSignal(0.1, 0.1);
        Assert.Equal("buy", signal);
        Assert.InRange(confidence, 0.01, 1);
        Assert.InRange(risk, 0, 1);

        var heavyAsks = Book(30, _ => 10, _ => 100, (_, ask, _) => Array.Fill(ask, 300));
        // Clearing the symbol removes the state, so the sell reading below comes only from the
        // ask-heavy rows.
        a.ClearCodeData("AAPL");
        Assert.Null(a.CurrentState);
        for (int r = 0; r < 30; r++) a.ProcessLive("AAPL", heavyAsks, r);
        Assert.Equal("sell", a.GetSignal(0.1, 0.1).Signal);
        // A "stock" market with one-entry column arrays is rejected at construction.
        Assert.Throws<ArgumentException>(() => new AnalyzerMicrostructure("stock", 0, 1, 2, [3], [4], [5], [6]));
    }

    [Fact]
    public void Detectors_respect_their_thresholds()
    {
        // Three rows of three entries: the middle column holds 900 in rows 0 and 2 and 100 in row
        // 1, and the first price moves from 1 to 1.5 after row 0.
        double[,] q = { { 100, 900, 100 }, { 100, 100, 100 }, { 100, 900, 100 } };
        double[,] px = { { 1, 2, 3 }, { 1.5, 2, 3 }, { 1.5, 2, 3 } };
        // The change that fires lies between the thresholds 0.8 and 0.95.
        Assert.Single(MicroDetectors.DetectLargeOrderChanges(q, px, 0.8, false));
        Assert.Empty(MicroDetectors.DetectLargeOrderChanges(q, px, 0.8, true));    // the wall left as the price moved
        Assert.Empty(MicroDetectors.DetectLargeOrderChanges(q, px, 0.95, false));
        // 0.3 equals (0.9 + 0.6) / 5.
        Assert.Equal(0.3, MicroDetectors.SpoofingConfidence([(1, 1, 0.9), (2, 1, 0.6)], 5), 9);
        Assert.Empty(MicroDetectors.AnalyzePriceLevels(q, 5, 3));
        // The 900 entry appears in two of the three rows; a last argument of 2 finds one level,
        // while 3 finds none.
        Assert.Single(MicroDetectors.AnalyzePriceLevels(q, 5, 2));
        Assert.Equal(0, MicroDetectors.LayeringConfidence([]));
        // A 0.1% dip to 9.99 on volume 9 gives no stop hunt.
        Assert.Empty(MicroDetectors.DetectStopHunt([10, 10, 10, 9.99, 10, 10], [1, 1, 1, 9, 1, 1], 0.5, 2.5));
        // Flat prices on flat volume give no pump.
        Assert.Empty(MicroDetectors.DetectPumpDump(Enumerable.Repeat(10.0, 20).ToArray(), Enumerable.Repeat(5.0, 20).ToArray(), 0.5, 5, 5));
    }
}
