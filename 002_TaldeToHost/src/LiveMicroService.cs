using System.Text.Json;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Engine.Analyzers.CandlePattern;
using TaldeTo.Engine.Analyzers.Microstructure;
using TaldeTo.Engine.Market;

namespace TaldeTo.Host;

/// <summary>
/// Real-time microstructure for LIVE quotes. Runs AnalyzerMicrostructure.ProcessLive on a rolling window of
/// ~2h per symbol so any channel has enough history to compute.
///
/// State model: depth is merged into a per-symbol level book, then a row is appended when a
/// TICK arrives. Market data only. Bars (patterns) are 1-min aggregations.
/// </summary>
public sealed class LiveMicroService
{
    /// <summary>
    /// Number of rows kept per symbol. At about one tick per second, 7200 rows is roughly two
    /// hours.
    /// </summary>
    private const int Cap        = 7200;          // ~2h ring window per symbol
    private const int BarKeep    = 240;           // 1-min bars kept for pattern detection (~4h)
    private const int Levels     = 10;

    /// <summary>
    /// These column layouts must match the ones passed to the analyzer below. Columns 0 to 2 are
    /// price, buy volume and sell volume, and 3 to 42 are the ten book levels, which gives the 43
    /// columns of TickSeries.
    /// </summary>
    private static readonly int[] IdxAskP = [3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
    private static readonly int[] IdxAskQ = [13, 14, 15, 16, 17, 18, 19, 20, 21, 22];
    private static readonly int[] IdxBidP = [23, 24, 25, 26, 27, 28, 29, 30, 31, 32];
    private static readonly int[] IdxBidQ = [33, 34, 35, 36, 37, 38, 39, 40, 41, 42];

    /// <summary>
    /// One analyzer is shared across all symbols, and the lock guards it. Per-symbol context is
    /// reset with ClearCodeData.
    /// </summary>
    private readonly AnalyzerMicrostructure _micro = new("stock_usa", 0, 1, 2, IdxAskP, IdxAskQ, IdxBidP, IdxBidQ, 30);
    private readonly Dictionary<string, SymState> _syms = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Depth → update the latest book only (rows are appended on ticks).</summary>
    public void OnDepth(BookDepth d)
    {
        lock (_lock)
        {
            if (!_syms.TryGetValue(d.Symbol, out var st)) _syms[d.Symbol] = st = new SymState();
            st.Asks = d.Asks;
            st.Bids = d.Bids;
        }
    }

    /// <summary>
    /// Tick → append one SoA row, then run ProcessLive on the just-written row.
    /// Returns a JSON micro message (null when warming up / nothing to report).
    /// </summary>
    public string? OnSnapshot(TickSnapshot s)
    {
        lock (_lock)
        {
            if (!_syms.TryGetValue(s.Symbol, out var st)) _syms[s.Symbol] = st = new SymState();
            // This is not a true ring. When the window fills, the series restarts empty, so
            // signals warm up again after every 7200 rows.
            if (st.Rows >= Cap)
            {   // window full: drop accumulated micro context and the series but KEEP the book, bars and amounts — the next tick refills the series.
                _micro.ClearCodeData(s.Symbol);
                st.Series = new(Cap, 43);
                st.Rows = 0;
            }
            st.LastSeenUtc = s.TimestampUtc;
            var i = st.Rows++;
            var sr = st.Series;
            sr.Col(0)[i] = s.LastPrice;
            sr.Col(1)[i] = s.BuyVolume;
            sr.Col(2)[i] = s.SellVolume;
            var asks = st.Asks; var bids = st.Bids;
            for (var j = 0; j < Levels; j++)
            {   // current book each row; falls back to tick snapshot when no depth yet
                // Depth data wins when present. Without any depth, the tick's five levels are used
                // and deeper levels are zero.
                sr.Col(IdxAskP[j])[i] = j < asks.Length ? asks[j].Price : (asks.Length == 0 && j < 5 ? s.AskPrices[j] : 0);
                sr.Col(IdxAskQ[j])[i] = j < asks.Length ? asks[j].Qty   : (asks.Length == 0 && j < 5 ? s.AskQtys[j]   : 0);
                sr.Col(IdxBidP[j])[i] = j < bids.Length ? bids[j].Price : (bids.Length == 0 && j < 5 ? s.BidPrices[j] : 0);
                sr.Col(IdxBidQ[j])[i] = j < bids.Length ? bids[j].Qty   : (bids.Length == 0 && j < 5 ? s.BidQtys[j]   : 0);
            }

            _micro.ProcessLive(s.Symbol, sr, i);
            // GetSignal and CurrentState take no symbol argument, so they reflect the last
            // ProcessLive call. This is why it all happens under the lock.
            var (sig, confidence, riskScore) = _micro.GetSignal(0.7, 0.7);
            var m = _micro.CurrentState;
            // amount burst: this tick's amount vs rolling avg (300-sample window), needs ~30 samples
            double burst = 0;
            // The average is taken before the current amount is added, so the burst compares this
            // tick with prior ticks only. For example, an amount of 500 against an average of 100
            // gives 5.
            if (st.AmtWin.Count >= 30) burst = s.TradeAmount / Math.Max(1e-9, st.AmtSum / st.AmtWin.Count);
            st.AmtWin.Enqueue(s.TradeAmount);
            st.AmtSum += s.TradeAmount;
            // The sum is kept in step with the queue, so the window never holds more than 300
            // amounts.
            if (st.AmtWin.Count > 300) st.AmtSum -= st.AmtWin.Dequeue();
            AccumulateBar(st, s);
            // Bars and amount history still update while the analyzer is warming up.
            if (m is null) return null;

            var events = new List<object>();
            foreach (var (side, _, _, conf) in m.Layering)
                events.Add(new { kind = "layering", side = side == 1 ? "bid" : "ask", peak = Math.Round(conf, 2) });
            foreach (var (_, _, conf) in m.PumpDump)
                events.Add(new { kind = "pumpdump", peak = Math.Round(conf, 2) });
            foreach (var (side, level, orderQty, _, _, risk) in m.Iceberg)
                events.Add(new { kind = "iceberg", dir = side, level = orderQty, hits = level, strength = Math.Round(risk, 2) });
            foreach (var (_, _, _, _, risk, _) in m.StopHunt)
                events.Add(new { kind = "stophunt", depth = Math.Round(risk, 2) });

            return JsonSerializer.Serialize(new
            {
                type = "micro",
                code = s.Symbol,
                depthRatio = Math.Round(m.DepthRatio, 3),
                weightedDepthRatio = Math.Round(m.WeightedDepthRatio, 3),
                imbalance = Math.Round(m.Imbalance, 3),
                imbalanceTrend = Math.Round(m.ImbalanceTrend, 4),
                pressure = Math.Round(m.PressureLevel, 3),
                bidConcentration = Math.Round(m.BidConcentration, 3),
                askConcentration = Math.Round(m.AskConcentration, 3),
                signal = sig,
                signalUpScore = Math.Round(confidence, 3),
                signalDownScore = Math.Round(riskScore, 3),
                risk = m.RiskLevel,
                amtBurst = Math.Round(burst, 2),
                events,
                patterns = st.Patterns,
            });
        }
    }

    /// <summary>Drop per-symbol state idle for longer than <paramref name="idle"/>; returns how many were evicted.</summary>
    public int EvictIdle(TimeSpan idle, DateTime nowUtc)
    {
        lock (_lock)
        {
            // The default LastSeenUtc marks state that has never ticked, such as depth-only
            // entries, and those are never evicted.
            var stale = _syms.Where(kv => kv.Value.LastSeenUtc != default && nowUtc - kv.Value.LastSeenUtc > idle)
                             .Select(kv => kv.Key).ToList();
            foreach (var k in stale) { _syms.Remove(k); _micro.ClearCodeData(k); }
            return stale.Count;
        }
    }

    /// <summary>Aggregate ticks into 1-minute OHLC bars for pattern detection.</summary>
    private static void AccumulateBar(SymState st, TickSnapshot s)
    {
        // A tick with no last price (no trade yet) neither opens nor moves a bar.
        if (s.LastPrice <= 0) return;
        // The minute key comes from the tick's timestamp, so out-of-order ticks from an earlier
        // minute start a new bar.
        var m = s.TimestampUtc.ToString("yyyy-MM-dd HH:mm");
        if (st.Minute != m)
        {
            // A bar with no movement and no traded amount is dropped so quiet minutes don't make
            // false doji-style patterns.
            if (st.Minute.Length > 0) { var flat = st.O == st.H && st.H == st.L && st.L == st.C && st.BarAmt <= 0; if (!flat)
            {
                st.Bars.Add((st.O, st.H, st.L, st.C));
                if (st.Bars.Count > BarKeep) st.Bars.RemoveAt(0);
                st.Patterns = DetectPatterns(st.Bars);
            } }
            st.Minute = m; st.O = st.H = st.L = s.LastPrice; st.BarAmt = 0;
        }
        st.C = s.LastPrice;
        st.BarAmt += s.TradeAmount;
        if (s.LastPrice > st.H) st.H = s.LastPrice;
        // Zero or negative prices are never taken as the low.
        if (s.LastPrice < st.L && s.LastPrice > 0) st.L = s.LastPrice;
    }

    private static object[] DetectPatterns(List<(double o, double h, double l, double c)> bars)
    {
        // At least 12 bars are needed before any pattern is reported.
        if (bars.Count < 12) return Array.Empty<object>();
        var n = bars.Count;
        var o = new double[n]; var h = new double[n]; var l = new double[n]; var c = new double[n];
        for (var i = 0; i < n; i++) { o[i] = bars[i].o; h[i] = bars[i].h; l[i] = bars[i].l; c[i] = bars[i].c; }
        var hits = new List<object>();
        var aligned = new int[n]; var scratch = new int[n];
        foreach (var (name, fn) in CdlPatternCatalog.All)
        {
            CdlPatternCatalog.ComputeAligned(fn, o, h, l, c, aligned, scratch);
            // Only the newest bar's value counts, so patterns are reported at the close of the
            // last finished minute.
            var sig = aligned[n - 1];
            if (sig != 0) hits.Add(new { name, dir = sig > 0 ? 1 : -1, strength = sig });
            // Results are limited to the first six patterns in catalog order that match the last
            // bar.
            if (hits.Count >= 6) break;   // cap at 6 recent hits
        }
        return hits.ToArray();
    }

    private sealed class SymState
    {
        public TickSeries Series = new(Cap, 43);
        public int Rows;
        public BookLevel[] Asks = Array.Empty<BookLevel>(), Bids = Array.Empty<BookLevel>();
        public readonly List<(double o, double h, double l, double c)> Bars = new();
        public double O, H, L, C, BarAmt;
        public string Minute = "";
        public readonly Queue<double> AmtWin = new();
        public double AmtSum;
        public DateTime LastSeenUtc;
        public object[] Patterns = Array.Empty<object>();
    }
}
