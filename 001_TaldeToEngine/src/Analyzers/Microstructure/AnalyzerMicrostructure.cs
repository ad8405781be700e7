/*
 * Turns order-book rows of a TickSeries into a per-code microstructure snapshot, and then into a
 * buy/sell/hold signal with a confidence and a risk score. ProcessRow reads prices, volumes and
 * each book level through the column indexes given to the constructor, and appends them to that
 * code's HistoryBuffer. Once the buffer holds historyCnt rows, it builds a MicroState from book
 * ratios, concentration, imbalance trend and the four MicroDetectors results. GetSignal then reads
 * that snapshot. AnalyzeRisk must run first, because it writes TotalRisk and CalculateConfidence
 * reads it. Histories are kept per code, but the latest snapshot is one field shared by every
 * code.
 */
using TaldeTo.Engine.Market;
using N = TaldeTo.Engine.Numerics.Stat;

namespace TaldeTo.Engine.Analyzers.Microstructure;

/// <summary>
/// KRX / Upbit 공용 시장 미시구조 분석기.
/// marketType 에 따라 스파이크/펌프 파라미터만 다르고 나머지 로직은 공유합니다.
/// </summary>
public sealed class AnalyzerMicrostructure
{
    /// <summary>5단계 호가 가중치 (최우선 0.35 → 5단계 0.08)</summary>
    private static readonly double[] DepthWeights5 = [0.35, 0.25, 0.2, 0.12, 0.08];

    /// <summary>10단계 호가 가중치 (최우선 0.22 → 10단계 0.04)</summary>
    private static readonly double[] DepthWeights10 =
        [0.22, 0.17, 0.14, 0.11, 0.09, 0.08, 0.06, 0.05, 0.04, 0.04];

    /// <summary>
    /// Weight table picked by book depth. Each table sums to 1.0, so weighted ask/bid sums weigh
    /// the best level most in both 5- and 10-level books.
    /// </summary>
    private readonly double[] _depthWeights;
    private readonly int _levels;
    private readonly MicroParams _p;
    /// <summary>
    /// Rows a code must collect before any snapshot is built, and also the ring buffer size. It
    /// must be positive, since HistoryBuffer advances its write index modulo this value.
    /// </summary>
    private readonly int _historyCnt;

    // 열 인덱스
    private readonly int _idxCurrPrice;
    private readonly int _idxBuyVol;
    private readonly int _idxSellVol;
    /// <summary>
    /// Column indexes per book level, best level first. The ask-price array sets the level count,
    /// so the other three arrays need at least as many entries.
    /// </summary>
    private readonly int[] _idxAskPrice;
    private readonly int[] _idxAskQty;
    private readonly int[] _idxBidPrice;
    private readonly int[] _idxBidQty;

    // 코드별 호가 이력
    private readonly Dictionary<string, HistoryBuffer> _dataHistory = [];

    // 최신 스냅샷
    private MicroState? _currData;

    /// <summary>
    /// Cached so AnalyzeOrderFlow can scale log(DepthRatio) against it. A ratio equal to the
    /// threshold gives depthTrend 1, its reciprocal gives -1, and a ratio of 1 gives 0.
    /// </summary>
    private readonly double _logDepthRateThreshold;

    /// <param name="historyCnt">호가 단계 수(5 또는 10)는 idxAskPrice.Length 로 결정</param>
    public AnalyzerMicrostructure(
        string marketType,
        int idxCurrPrice,
        int idxBuyVol,
        int idxSellVol,
        int[] idxAskPrice,
        int[] idxAskQty,
        int[] idxBidPrice,
        int[] idxBidQty,
        int historyCnt = 30)
    {
        _p = MicroParams.For(marketType);
        // The level count comes from the ask-price index array alone. Any length other than 5 or
        // 10 throws before a snapshot can be built.
        _levels = idxAskPrice.Length;
        _depthWeights = _levels switch
        {
            5 => DepthWeights5,
            10 => DepthWeights10,
            _ => throw new ArgumentException($"지원하지 않는 호가 단계 수: {_levels} (5 또는 10)"),
        };
        _historyCnt = historyCnt;

        _idxCurrPrice = idxCurrPrice;
        _idxBuyVol = idxBuyVol;
        _idxSellVol = idxSellVol;
        _idxAskPrice = idxAskPrice;
        _idxAskQty = idxAskQty;
        _idxBidPrice = idxBidPrice;
        _idxBidQty = idxBidQty;

        _logDepthRateThreshold = Math.Log(_p.DepthRateThreshold);
    }

    public void ClearCodeData(string code)
    {
        // The snapshot is shared across codes, so clearing any code also drops the current state.
        // Until a code refills its history, GetSignal returns hold with confidence 0 and risk 1.0.
        _currData = null;
        _dataHistory.Remove(code);
    }

    /// <summary>
    /// Null until some code fills its history. After that it holds the last snapshot built for
    /// whichever code completed a full-history row most recently, because rows processed before a
    /// full history leave it untouched.
    /// </summary>
    public MicroState? CurrentState => _currData;

    /// <summary>실시간: 한 행을 받아 스냅샷 갱신</summary>
    public void ProcessLive(string code, TickSeries data, int row)
        => ProcessRow(code, data, row);

    /// <summary>백테스트: 각 행에 대해 self-state 를 갱신하며 (sig, confidence, risk) 반환</summary>
    public double[,] AnalyzeBatch(string code, TickSeries data, double buyCf, double sellCf)
    {
        ClearCodeData(code);
        // One output row per input row, with columns signal (1 buy, -1 sell, 0 hold), confidence
        // and risk. Rows 0 through historyCnt-1 stay all zero, and if data has no more than
        // historyCnt rows, the whole output is zero.
        var output = new double[data.Rows, 3];
        // The rows before the first scored one fill the buffer first, so row historyCnt is
        // already scored from a full history.
        for (int r = 0; r < _historyCnt - 1 && r < data.Rows; r++) ProcessRow(code, data, r);
        for (int r = _historyCnt; r < data.Rows; r++)
        {
            // Row r is scored from a snapshot built from rows up to r-1, so no output sees its own
            // row. With historyCnt 30, the first pass here processes row 29, the buffer reaches 30
            // entries, and output row 30 gets the first signal.
            ProcessRow(code, data, r - 1);
            var (sig, conf, risk) = GetSignal(buyCf, sellCf);
            output[r, 0] = sig == "buy" ? 1 : (sig == "sell" ? -1 : 0);
            output[r, 1] = conf;
            output[r, 2] = risk;
        }
        return output;
    }

    public (string Signal, double Confidence, double Risk) GetSignal(double buyCf, double sellCf)
    {
        // AnalyzeRisk stores TotalRisk on the current snapshot and CalculateConfidence reads it.
        // Swapping these two calls would score confidence with the previous call's risk.
        double risk = AnalyzeRisk();
        var (sig, conf) = AnalyzeSignal(buyCf, sellCf);
        return (sig, conf, risk);
    }

    // ──────────────────────────────────────────────────────────
    // 행 하나를 받아 현재 스냅샷 + 이력 갱신
    // ──────────────────────────────────────────────────────────
    private void ProcessRow(string code, TickSeries data, int row)
    {
        double currPrice = data.At(row, _idxCurrPrice);
        double bv = data.At(row, _idxBuyVol);
        double sv = data.At(row, _idxSellVol);
        // Stored in history as total volume, which the pump-dump and stop-hunt detectors read.
        double totalVol = bv + sv;

        // Per-level book values live on the stack only for this call. Append copies them into the
        // buffer's own arrays.
        Span<double> ask = stackalloc double[_levels];
        Span<double> askQ = stackalloc double[_levels];
        Span<double> bid = stackalloc double[_levels];
        Span<double> bidQ = stackalloc double[_levels];
        for (int i = 0; i < _levels; i++)
        {
            ask[i] = data.At(row, _idxAskPrice[i]);
            askQ[i] = data.At(row, _idxAskQty[i]);
            bid[i] = data.At(row, _idxBidPrice[i]);
            bidQ[i] = data.At(row, _idxBidQty[i]);
        }

        double totalAskQty = N.Sum(askQ);
        double totalBidQty = N.Sum(bidQ);
        // An empty ask side counts as balanced (1.0). Example: bids 300 and asks 100 give
        // depthRatio 3.0 and imbalance (300-100)/400 = 0.5. With nonnegative quantities, imbalance
        // lies in [-1, 1], and it is 0 when both sides are empty.
        double depthRatio = totalAskQty > 0 ? totalBidQty / totalAskQty : 1.0;
        double total = totalAskQty + totalBidQty;
        double imbalance = total > 0 ? (totalBidQty - totalAskQty) / total : 0.0;

        // Same bid/ask ratio, but each level counts by its weight, so a change at the best level
        // moves it more than the same change deep in the book.
        double weightedAsk = Dot(askQ, _depthWeights);
        double weightedBid = Dot(bidQ, _depthWeights);
        double weightedDepthRatio = weightedAsk > 0 ? weightedBid / weightedAsk : 1.0;

        // Histories are created the first time a code is seen, sized to historyCnt rows and the
        // book depth.
        if (!_dataHistory.TryGetValue(code, out var hist))
            _dataHistory[code] = hist = new HistoryBuffer(_historyCnt, _levels);
        hist.Append(currPrice, imbalance, bv, sv, totalVol, weightedDepthRatio, ask, bid, askQ, bidQ);
        // The row is recorded first. No snapshot is built, and _currData keeps its previous value,
        // until this code has historyCnt rows.
        if (hist.Count < _historyCnt) return;

        double[] imbArr = hist.GetImbalanceArray();
        // Trend is the mean of the newer half minus the mean of the older half, divided by the
        // half size. With historyCnt 30, half is 15, so a rise from 0.10 to 0.40 gives 0.30/15 =
        // 0.02. For an odd historyCnt, the newer half has one extra row.
        int half = _historyCnt / 2;
        double early = N.Mean(imbArr.AsSpan(0, half));
        double imbalanceTrend = (N.Mean(imbArr.AsSpan(half)) - early) / half;

        // Concentration near 1 means the quantity sits on one level. Pressure averages imbalance
        // with the mean concentration of both sides.
        double askConc = Concentration(askQ, totalAskQty);
        double bidConc = Concentration(bidQ, totalBidQty);
        double avgConc = (bidConc + askConc) / 2.0;
        double pressure = (imbalance + avgConc) / 2.0;

        var state = new MicroState
        {
            CurrPrice = currPrice,
            TotalAskQty = totalAskQty,
            TotalBidQty = totalBidQty,
            DepthRatio = depthRatio,
            WeightedDepthRatio = weightedDepthRatio,
            Imbalance = imbalance,
            AskConcentration = askConc,
            BidConcentration = bidConc,
            ImbalanceTrend = imbalanceTrend,
            PressureLevel = pressure,
            Layering = DetectLayering(hist),
            PumpDump = DetectPumpDump(hist),
            Iceberg = DetectIceberg(hist),
            StopHunt = DetectStopHunt(hist),
        };
        // Fills RiskLevel, TotalSignals and MaxConfidence from the detector lists before the
        // snapshot is published.
        CalculateOverallRisk(state);
        _currData = state;
    }

    private static double Dot(ReadOnlySpan<double> a, double[] b)
    {
        // b must be at least as long as a. This holds here because both follow _levels.
        double s = 0;
        for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    private static double Concentration(ReadOnlySpan<double> qtys, double total)
    {
        // Sum of squared shares per level. An empty side gives 0, an evenly spread 5-level side
        // gives 5 × 0.2² = 0.2, and all quantity on one level gives 1.
        if (total <= 0) return 0;
        double conc = 0;
        for (int i = 0; i < qtys.Length; i++)
        {
            double r = qtys[i] / total;
            conc += r * r;
        }
        return conc;
    }

    // ══════════════════════════════════════════════════════════
    // 레이어링(스푸핑) 탐지
    // ══════════════════════════════════════════════════════════
    private List<(int Side, int Layer, int Change, double Conf)> DetectLayering(HistoryBuffer hist)
    {
        var signals = new List<(int, int, int, double)>();
        // ProcessRow calls detectors only with a full history, so this check matters only when
        // historyCnt is below 10.
        if (hist.Count < 10) return signals;

        // Each call returns time-ordered copies: rows oldest first, columns best level first.
        var (askQtys, bidQtys) = hist.GetQtysArrays();
        var (askPrices, bidPrices) = hist.GetPricesArrays();

        // Side code 0 is asks and 1 is bids, as stored in each signal.
        var sides = new (int side, double[,] qtys, double[,] prices)[]
        {
            (0, askQtys, askPrices),
            (1, bidQtys, bidPrices),
        };

        foreach (var (side, qtys, prices) in sides)
        {
            if (qtys.GetLength(0) < 3) continue;

            // When SpoofStablePriceGate is set, the price-aware level analysis is used and the
            // same flag goes to the change detector. Otherwise levels are analysed by position
            // only.
            var levels = _p.SpoofStablePriceGate
                ? MicroDetectors.AnalyzePriceLevelsByPrice(qtys, prices, _p.LayeringMultiplier, _p.LayeringOccurrences)
                : MicroDetectors.AnalyzePriceLevels(qtys, _p.LayeringMultiplier, _p.LayeringOccurrences);
            var changes = MicroDetectors.DetectLargeOrderChanges(qtys, prices, _p.OrderChangeThreshold, _p.SpoofStablePriceGate);

            bool hasL = levels.Count > 0;
            bool hasS = changes.Count > 0;
            if (!hasL && !hasS) continue;

            // The cap handed to SpoofingConfidence follows the same gate flag.
            double spoofCap = _p.SpoofStablePriceGate ? 15.0 : 5.0;
            double conf;
            if (hasL && hasS)
            {
                double lc = MicroDetectors.LayeringConfidence(levels);
                double sc = MicroDetectors.SpoofingConfidence(changes, spoofCap);
                // When both patterns are present, their confidences are averaged, boosted by 1.2
                // and capped at 1. Example: layering 0.6 and spoofing 0.8 give 0.7 × 1.2 = 0.84.
                conf = Math.Min((lc + sc) / 2.0 * 1.2, 1.0);
            }
            else if (hasL)
            {
                conf = MicroDetectors.LayeringConfidence(levels);
            }
            else
            {
                conf = MicroDetectors.SpoofingConfidence(changes, spoofCap);
            }

            // Records how many suspicious levels and large changes were found, with the confidence
            // rounded to two places.
            signals.Add((side, levels.Count, changes.Count, N.Round(conf, 2)));
        }

        return signals;
    }

    // ══════════════════════════════════════════════════════════
    // 펌프앤덤프 탐지
    // ══════════════════════════════════════════════════════════
    private List<(double PriceChange, double VolRate, double Conf)> DetectPumpDump(HistoryBuffer hist)
    {
        var signals = new List<(double, double, double)>();
        double[] prices = hist.GetPricesArray();
        double[] volumes = hist.GetVolumesArray();
        // Fewer than 20 stored prices yields no signals, so with historyCnt below 20 this detector
        // never fires.
        if (prices.Length < 20) return signals;

        foreach (var s in MicroDetectors.DetectPumpDump(prices, volumes,
            _p.PumpPriceThreshold, _p.VolumeRateThreshold, 5))
        {
            // Each result is read as price change, volume rate and confidence.
            signals.Add((N.Round(s[0], 2), N.Round(s[1], 2), N.Round(s[2], 2)));
        }
        return signals;
    }

    // ══════════════════════════════════════════════════════════
    // 아이스버그 주문 탐지
    // ══════════════════════════════════════════════════════════
    private List<(string Side, int Level, double OrderQty, int RepCount, double Confidence, double Risk)>
        DetectIceberg(HistoryBuffer hist)
    {
        var signals = new List<(string, int, double, int, double, double)>();
        if (hist.Count < 10) return signals;

        var (askQtys, bidQtys) = hist.GetQtysArrays();
        var (askPrices, bidPrices) = hist.GetPricesArrays();
        var sides = new (string side, double[,] qtys, double[,] prices)[]
        {
            ("ask", askQtys, askPrices),
            ("bid", bidQtys, bidPrices),
        };

        foreach (var (side, qtys, prices) in sides)
        {
            if (qtys.GetLength(0) < 5) continue;
            // Each result is mapped from indexes 1 to 5. Level and repeat count are truncated to
            // int, order quantity and confidence are kept as returned, and only risk is rounded.
            foreach (var s in MicroDetectors.DetectIceberg(qtys, prices, 0.3, 0.01, 3))
            {
                signals.Add((side, (int)s[1], s[2], (int)s[3], s[4], N.Round(s[5], 2)));
            }
        }
        return signals;
    }

    // ══════════════════════════════════════════════════════════
    // 스탑 헌트 탐지
    // ══════════════════════════════════════════════════════════
    private List<(int Idx, double PriceDrop, double VolRate, double Conf, double Risk, int Rebound)>
        DetectStopHunt(HistoryBuffer hist)
    {
        var signals = new List<(int, double, double, double, double, int)>();
        double[] prices = hist.GetPricesArray();
        double[] volumes = hist.GetVolumesArray();
        if (prices.Length < 20) return signals;

        // Results map to index, price drop, volume rate, confidence, risk and rebound. Index and
        // rebound are truncated to int.
        foreach (var s in MicroDetectors.DetectStopHunt(prices, volumes, 0.5, 2.5))
        {
            signals.Add(((int)s[0], s[1], N.Round(s[2], 2), N.Round(s[3], 2),
                         N.Round(s[4], 2), (int)s[5]));
        }
        return signals;
    }

    // ──────────────────────────────────────────────────────────
    // 내부 전체 위험 등급
    // ──────────────────────────────────────────────────────────
    private static void CalculateOverallRisk(MicroState s)
    {
        int total = s.Layering.Count + s.PumpDump.Count + s.Iceberg.Count + s.StopHunt.Count;
        double maxConf = 0.0;
        bool anyConf = false;
        // Layering and pump-dump contribute their confidence, and iceberg and stop-hunt their risk
        // value, to one shared maximum.
        foreach (var v in s.Layering)
        {
            maxConf = Math.Max(maxConf, v.Conf);
            anyConf = true;
        }

        foreach (var v in s.PumpDump)
        {
            maxConf = Math.Max(maxConf, v.Conf);
            anyConf = true;
        }

        foreach (var v in s.Iceberg)
        {
            maxConf = Math.Max(maxConf, v.Risk);
            anyConf = true;
        }

        foreach (var v in s.StopHunt)
        {
            maxConf = Math.Max(maxConf, v.Risk);
            anyConf = true;
        }

        if (!anyConf) maxConf = 0.0;

        string risk;
        // Two pump-dump hits at 0.5 are MEDIUM. A single layering hit at 0.85, three hits of any
        // kind, or any stop hunt is HIGH.
        if (total == 0)
        {
            risk = "LOW";
        }
        else if (total <= 2 && maxConf < 0.8 && s.StopHunt.Count == 0)
        {
            risk = "MEDIUM";
        }
        else
        {
            risk = "HIGH";
        }

        s.RiskLevel = risk;
        s.TotalSignals = total;
        s.MaxConfidence = maxConf;
    }

    // ══════════════════════════════════════════════════════════
    // 시장 위험 분석
    // ══════════════════════════════════════════════════════════
    private double AnalyzeRisk()
    {
        // Without a snapshot, risk is reported as the maximum.
        if (_currData is null) return 1.0;
        var s = _currData;

        double imbR = Math.Abs(s.Imbalance);
        // Book risk averages absolute imbalance with the depth ratio's distance from 1, scaled by
        // the depth-rate threshold and capped at 1.
        double depthR = Math.Min(Math.Abs(1.0 - s.DepthRatio) / _p.DepthRateThreshold, 1.0);
        double bookR = (imbR + depthR) / 2.0;

        double riskScore = s.RiskLevel switch
        {
            "LOW" => 0.1,
            "MEDIUM" => 0.5,
            "HIGH" => 0.9,
            _ => 0.5,
        };
        // Eight or more signals saturate at 1. For example, MEDIUM (0.5) with 4 signals (0.5)
        // gives a manipulation risk of 0.5.
        double signalsR = Math.Min(s.TotalSignals / 8.0, 1.0);
        double manipR = (riskScore + signalsR) / 2.0;

        // Liquidity is the value of both sides' quantities at the current price. At or above
        // LiquidityDepthBase its risk is 0, and at half the base it is 0.5.
        double liquidityDepth = (s.TotalBidQty + s.TotalAskQty) * s.CurrPrice;
        double liqR = Math.Max(0.0, 1.0 - (liquidityDepth / _p.LiquidityDepthBase));
        double concR = Math.Min((s.BidConcentration + s.AskConcentration) / 2.0 /
                                _p.ConcentrationThreshold, 1.0);
        double mktR = (liqR + concR) / 2.0;

        // Equal-weight average of book, manipulation and market risk, rounded to two places. It is
        // stored on the snapshot for CalculateConfidence.
        double total = N.RoundNp((bookR + manipR + mktR) / 3.0, 2);
        s.TotalRisk = total;
        return total;
    }

    // ──────────────────────────────────────────────────────────
    // 호가 기반 매수/매도 신호
    // ──────────────────────────────────────────────────────────
    private (string Signal, double Confidence) AnalyzeSignal(double buyCf, double sellCf)
    {
        // Without a snapshot, the signal is hold with confidence 0.
        if (_currData is null) return ("hold", 0.0);

        string sig = AnalyzeOrderFlow(buyCf, sellCf);
        double conf = CalculateConfidence(sig, _currData.TotalRisk);
        return (sig, conf);
    }

    private string AnalyzeOrderFlow(double buyCf, double sellCf)
    {
        var s = _currData!;

        double depthTrend = s.DepthRatio > 0
            ? Math.Log(s.DepthRatio) / _logDepthRateThreshold
            : 0.0;

        // The five terms are weighted 0.3, 0.2, 0.2, 0.15 and 0.15, summing to 1.0. The first maps
        // imbalance from [-1, 1] onto [0, 1], so imbalance 0.5 contributes 0.75 × 0.3 = 0.225.
        double bidScore =
            Math.Min(1.0, Math.Max(0.0, s.Imbalance + 1.0) / 2.0) * 0.3 +
            Math.Min(1.0, Math.Max(0.0, s.ImbalanceTrend / (_p.ImbalanceThreshold * 0.1))) * 0.2 +
            Math.Min(1.0, Math.Max(0.0, depthTrend)) * 0.2 +
            Math.Min(1.0, s.WeightedDepthRatio) * 0.15 +
            Math.Min(1.0, Math.Max(0.0, s.BidConcentration / _p.ConcentrationThreshold)) * 0.15;

        // Mirror of the bid score with each input flipped, so a bid-heavy book lowers it.
        // Imbalance 0.5 contributes (1-0.5)/2 × 0.3 = 0.075 here.
        double askScore =
            Math.Min(1.0, Math.Max(0.0, 1.0 - s.Imbalance) / 2.0) * 0.3 +
            Math.Min(1.0, Math.Max(0.0, -s.ImbalanceTrend / (_p.ImbalanceThreshold * 0.1))) * 0.2 +
            Math.Min(1.0, Math.Max(0.0, -depthTrend)) * 0.2 +
            Math.Min(1.0, Math.Max(0.0, 1.0 - s.WeightedDepthRatio)) * 0.15 +
            Math.Min(1.0, Math.Max(0.0, s.AskConcentration / _p.ConcentrationThreshold)) * 0.15;

        // Buy is tested first and needs a lead larger than buyCf. Example: bid 0.70, ask 0.50 and
        // buyCf 0.1 give buy, while buyCf 0.25 gives hold when sellCf is not negative.
        if (bidScore > askScore + buyCf) return "buy";
        if (askScore > bidScore + sellCf) return "sell";
        return "hold";
    }

    private double CalculateConfidence(string signal, double totalRisk)
    {
        var s = _currData!;
        // The seven parts add up to at most 1.0: six are capped at 0.15 and weighted depth at 0.1.
        // Each part is floored at 0.01 before weighting, so none drops to zero.
        double baseConf = Math.Min(Math.Max(0.01, Math.Abs(s.Imbalance)), 1.0);
        // A buy or sell earns the full 0.15, while hold earns 0.015.
        double strengthConf = (signal != "hold" ? 1.0 : 0.1) * 0.15;

        double depthRate, trendRate;
        // Only buy uses the bid-side forms. Sell and hold both take the mirrored forms below.
        if (signal == "buy")
        {
            trendRate = Math.Min(Math.Max(0.01, s.ImbalanceTrend * (1.0 / (_p.ImbalanceThreshold * 0.05))), 1.0) * 0.15;
            depthRate = Math.Min(Math.Max(0.01, s.DepthRatio * (_p.DepthRateThreshold * 0.1)), 1.0) * 0.15;
        }
        else
        {
            trendRate = Math.Min(Math.Max(0.01, -s.ImbalanceTrend * (1.0 / (_p.ImbalanceThreshold * 0.05))), 1.0) * 0.15;
            depthRate = Math.Min(Math.Max(0.01, 1.0 - s.DepthRatio * (_p.DepthRateThreshold * 0.1)), 1.0) * 0.15;
        }

        double pressureConf = Math.Min(Math.Max(0.01, s.PressureLevel * (1.0 / _p.PressureThreshold)), 1.0) * 0.15;
        // Lower risk raises confidence. For example, TotalRisk 0.6 contributes 0.4 × 0.15 = 0.06.
        double riskAdj = Math.Min(Math.Max(0.01, 1.0 - totalRisk), 1.0) * 0.15;
        double weightedDepthConf = (signal == "buy"
            ? Math.Min(Math.Max(0.01, s.WeightedDepthRatio), 1.0)
            : Math.Min(Math.Max(0.01, 1.0 - s.WeightedDepthRatio), 1.0)) * 0.1;

        return N.RoundNp(strengthConf + pressureConf + baseConf * 0.15 +
                         trendRate + depthRate + weightedDepthConf + riskAdj, 2);
    }
}
