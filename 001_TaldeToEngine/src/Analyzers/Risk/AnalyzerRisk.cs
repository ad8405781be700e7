/*
 * Scores market risk on a 0–100 scale for one row of a tick series. The constructor looks up the
 * column positions in a factor index once. It also picks threshold presets from the market type
 * and from whether the index has a candle-open column. AnalyzeMarketData reads the price and
 * volume columns up to the given row, plus single values at that row, and fills a RiskAnalysis
 * with numbers and string labels. CalculateRiskScore turns those labels and numbers into fixed
 * point components, sums them, caps the total at 100 and rounds it to two decimals.
 */
using System;
using System.Linq;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.Risk
{
    /// <summary>
    /// Every field is readonly and set in the constructor, so each call depends only on the series
    /// and row it is given.
    /// </summary>
    public sealed class AnalyzerRisk
    {
        /// <summary>
        /// Presets read by every sub-analyzer and by the scoring, fixed for the life of the
        /// instance.
        /// </summary>
        private readonly RiskParams _p;
        /// <summary>
        /// Serves both as the period passed to Stat.Rsi and Stat.Volatility and as the first row
        /// AnalyzeBatch scores.
        /// </summary>
        private readonly int _minData;

        // column indices
        private readonly int _idxCurrPrice;
        private readonly int _idxVolume;            // DayAmount
        private readonly int _idxChegyeolStrength;  // Strength
        private readonly int _idxBuyVol;            // BuyVol
        private readonly int _idxSellVol;           // SellVol
        private readonly int _idxHighLowRatio;      // HlMidPct
        private readonly int _idxMaxPrice;          // HighestPrice
        private readonly int _idxMinPrice;          // LowestPrice
        private readonly int _idxChegyeolAvg;       // AvgStrength
        private readonly int _idxChangeAngle;       // ChangeAngle

        public int MinData => _minData;

        /// <summary>
        /// minData defaults to 30 and also sets where batch scoring begins.
        /// </summary>
        public AnalyzerRisk(string marketType, FactorIndex findex, int minData = 30)
        {
            _minData = minData;
            // A factor index without a candle-open column is a one-second series, which selects
            // the tick presets.
            bool isTick = !findex.Contains("CandleOpen") && !findex.Contains("분봉시가");
            // The same marketType yields different thresholds for a one-second series and a candle
            // series.
            _p = RiskParams.For(marketType, isTick);

            // Columns are resolved by name once, so each per-row call only indexes by integer.
            _idxCurrPrice = findex["Price"];
            _idxVolume = findex["DayAmount"];
            _idxChegyeolStrength = findex["Strength"];
            _idxBuyVol = findex["BuyVol"];
            _idxSellVol = findex["SellVol"];
            _idxHighLowRatio = findex["HlMidPct"];
            _idxMaxPrice = findex["HighestPrice"];
            _idxMinPrice = findex["LowestPrice"];
            _idxChegyeolAvg = findex["AvgStrength"];
            _idxChangeAngle = findex["ChangeAngle"];
        }

        // ------------------------------------------------------------------
        // public API
        // ------------------------------------------------------------------
        public double GetRiskScore(TickSeries data, int endInclusive)
            => CalculateRiskScore(AnalyzeMarketData(data, endInclusive));

        /// <summary>
        /// The array starts zero-filled and rows below _minData are never written, so a 0.0 there
        /// means "not scored", not low risk. If Rows is at most _minData, every entry stays 0.0.
        /// </summary>
        public double[] AnalyzeBatch(TickSeries data)
        {
            var scores = new double[data.Rows];
            for (int i = _minData; i < data.Rows; i++)
                scores[i] = GetRiskScore(data, i);
            return scores;
        }

        // ------------------------------------------------------------------
        // core analysis — builds all components
        // ------------------------------------------------------------------
        public RiskAnalysis AnalyzeMarketData(TickSeries data, int end)
        {
            // The windowed analyzers (RSI, volatility, trend, momentum, volume) use these slices.
            ReadOnlySpan<double> prices = data.ColSlice(_idxCurrPrice, end);
            ReadOnlySpan<double> volumes = data.ColSlice(_idxVolume, end);

            double rsi = Stat.Rsi(prices, _minData);
            double volatility = Stat.Volatility(prices, _minData);
            var (trendDir, trendStrength) = AnalyzeTrend(prices);
            var (shortMom, medMom, momTrend) = CalculateMomentum(prices);
            var (volSpike, volChg) = AnalyzeVolumeTrend(volumes);
            // These four sub-analyzers read only the single row at end, not a window.
            var (chegyeolTrend, chegyeolDev) = AnalyzeChegyeolStrength(data, end);
            var (imb, imbDir) = AnalyzeBuySellImbalance(data, end);
            var (pricePos, priceRange) = AnalyzePricePosition(data, end);
            string angleTrend = AnalyzeAngleTrend(data, end);

            return new RiskAnalysis
            {
                Rsi = rsi,
                Volatility = volatility,
                TrendDirection = trendDir,
                TrendStrength = trendStrength,
                ShortMomentum = shortMom,
                MediumMomentum = medMom,
                MomentumTrend = momTrend,
                VolumeSpike = volSpike,
                VolumeChangePercent = volChg,
                ChegyeolTrend = chegyeolTrend,
                ChegyeolDeviation = chegyeolDev,
                ImbalanceDirection = imbDir,
                Imbalance = imb,
                PricePosition = pricePos,
                PriceRangePosition = priceRange,
                AngleTrend = angleTrend,
            };
        }

        // sub-analyzers -----------------------------------------------------

        private (string dir, double strength) AnalyzeTrend(ReadOnlySpan<double> prices)
        {
            // prices must not be empty, since indexing len - 1 on an empty span throws.
            int len = prices.Length;
            double currentPrice = prices[len - 1];

            // With fewer prices than a period, that average falls back to the current price. This
            // makes both strict comparisons against currentPrice false, so short series come out
            // "neutral".
            double shortMa = len >= _p.TrendShortPeriod
                ? Stat.Mean(prices.Slice(len - _p.TrendShortPeriod)) : currentPrice;
            double mediumMa = len >= _p.TrendMediumPeriod
                ? Stat.Mean(prices.Slice(len - _p.TrendMediumPeriod)) : currentPrice;
            double longMa = len >= _p.TrendLongPeriod
                ? Stat.Mean(prices.Slice(len - _p.TrendLongPeriod)) : currentPrice;

            string dir;
            // Example: price 105, short 103, medium 101, long 100 gives strong_uptrend. If long
            // were 102 instead, the chain breaks at the last step and it is only uptrend.
            if (currentPrice > shortMa && shortMa > mediumMa && mediumMa > longMa)
                dir = "strong_uptrend";
            else if (currentPrice > shortMa && shortMa > mediumMa)
                dir = "uptrend";
            else if (currentPrice < shortMa && shortMa < mediumMa && mediumMa < longMa)
                dir = "strong_downtrend";
            else if (currentPrice < shortMa && shortMa < mediumMa)
                dir = "downtrend";
            else dir = "neutral";

            // Strength is measured over the whole slice, not over the moving-average windows.
            double strength = TrendStrengthExpanding(prices);
            return (dir, strength);
        }

        // Linear-slope strength relative to the mean, in percent.
        // Too few values, constant values or a zero mean -> floor.
        private static double TrendStrengthExpanding(ReadOnlySpan<double> prices)
        {
            // Strip NaN/Infinity inputs before computing.
            bool hasBad = false;
            // Scanning first lets the common all-finite case reuse the span without allocating.
            foreach (double v in prices)
            {
                if (double.IsNaN(v) || double.IsInfinity(v)) { hasBad = true; break; }
            }
            ReadOnlySpan<double> cleaned;
            if (!hasBad)
            {
                cleaned = prices;
            }
            else
            {
                // tmp is sized for the worst case, and only its first n slots are used.
                var tmp = new double[prices.Length];
                int n = 0;
                foreach (double v in prices)
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) tmp[n++] = v;
                cleaned = tmp.AsSpan(0, n);
            }

            // A tiny positive floor is returned instead of zero. The scorer only tests strength
            // against 1.0, so this counts as weak.
            if (cleaned.Length < 2) return 1e-10;

            bool constant = true;
            for (int i = 1; i < cleaned.Length; i++)
                if (cleaned[i] != cleaned[0]) { constant = false; break; }
            if (constant) return 1e-10;

            double mean = Stat.Mean(cleaned);
            if (mean == 0.0) return 1e-10;
            double slope = Stat.SlopeLinear(cleaned);
            // The sign is dropped, so rising and falling slopes score alike. Example: slope 2 per
            // step on a mean of 100 gives 2.
            return Math.Abs(slope / mean * 100.0);
        }

        private (double shortMom, double medMom, string trend) CalculateMomentum(ReadOnlySpan<double> prices)
        {
            int len = prices.Length;

            // Compares the last price with the one period - 1 steps earlier. With period 5 and 20
            // prices, prices[19] is compared against prices[15], as a percent of the older price.
            double shortMom = len >= _p.MomentumShortPeriod
                ? (prices[len - 1] - prices[len - _p.MomentumShortPeriod]) / prices[len - _p.MomentumShortPeriod] * 100.0
                : 0.0;
            double medMom = len >= _p.MomentumMediumPeriod
                ? (prices[len - 1] - prices[len - _p.MomentumMediumPeriod]) / prices[len - _p.MomentumMediumPeriod] * 100.0
                : 0.0;

            string trend;
            // Both horizons must agree to get a label. Mixed readings fall to "neutral", which the
            // scorer then inspects again.
            if (shortMom > _p.MomentumStrongBullishShort && medMom > _p.MomentumStrongBullishMedium)
                trend = "bullish";
            else if (shortMom < _p.MomentumStrongBearishShort && medMom < _p.MomentumStrongBearishMedium)
                trend = "bearish";
            else trend = "neutral";

            return (shortMom, medMom, trend);
        }

        private (bool spike, double changePct) AnalyzeVolumeTrend(ReadOnlySpan<double> volumes)
        {
            int recentPeriod = _p.VolumeRecentPeriod;
            // previousPeriod is the total look-back, so the previous window sits just before the
            // recent one.
            int previousPeriod = recentPeriod + _p.VolumePreviousPeriod;

            // The recent window is clipped to the data available.
            int recentCount = Math.Min(recentPeriod, volumes.Length);
            double recentAvg = Stat.Mean(volumes.Slice(volumes.Length - recentCount));

            // previous window = [len-previousPeriod, len-recentPeriod)
            double previousAvg;
            // Example: recent 5 and previous 10 give previousPeriod 15. With 40 values, recent is
            // [35,40) and previous is [25,35). With fewer than 15 values, previous copies recent
            // and changePct becomes 0.
            if (volumes.Length < previousPeriod)
                previousAvg = recentAvg;
            else
                previousAvg = Stat.Mean(volumes.Slice(volumes.Length - previousPeriod,
                                                      previousPeriod - recentPeriod));

            // A zero or negative previous average yields 0% instead of a division by zero.
            double changePct = previousAvg > 0 ? (recentAvg - previousAvg) / previousAvg * 100.0 : 0.0;
            bool spike = recentAvg > previousAvg * _p.VolumeSpikeMultiplier;
            return (spike, changePct);
        }

        private (string trend, double deviation) AnalyzeChegyeolStrength(TickSeries data, int end)
        {
            // The current and average values both come from the same row.
            double currentStrength = data.At(end, _idxChegyeolStrength);
            double avgStrength = data.At(end, _idxChegyeolAvg);

            string trend;
            // Spike is checked before weak, so it wins if the presets let both conditions hold.
            if (currentStrength > avgStrength * _p.StrengthSpikeMultiplier)
                trend = "spike";
            else if (currentStrength < avgStrength * _p.StrengthWeakMultiplier)
                trend = "weak";
            else trend = "normal";

            // Deviation is a fraction, not a percent. Current 150 against an average of 100 gives
            // 0.5.
            double deviation = avgStrength > 0 ? Math.Abs(currentStrength - avgStrength) / avgStrength : 0.0;
            return (trend, deviation);
        }

        private (double imbalance, string direction) AnalyzeBuySellImbalance(TickSeries data, int end)
        {
            double buyVol = data.At(end, _idxBuyVol);
            double sellVol = data.At(end, _idxSellVol);
            double totalVol = buyVol + sellVol;

            double buyRatio, sellRatio, imbalance;
            if (totalVol > 0)
            {
                buyRatio = buyVol / totalVol;
                sellRatio = sellVol / totalVol;
                // Maps a 50/50 split to 0 and a one-sided split to 1. Buy 70 and sell 30 give a
                // buyRatio of 0.7 and an imbalance of 0.4.
                imbalance = Math.Abs(buyRatio - 0.5) * 2.0;
            }
            else
            {
                // With no volume at all, the row is treated as exactly balanced.
                buyRatio = 0.5;
                sellRatio = 0.5;
                imbalance = 0.0;
            }

            string direction;
            // With buyRatio 0.7 and a dominant ratio of 0.6, the row is buy_dominant.
            if (buyRatio > _p.ImbalanceDominantRatio)
                direction = "buy_dominant";
            else if (sellRatio > _p.ImbalanceDominantRatio)
                direction = "sell_dominant";
            else direction = "balanced";

            return (imbalance, direction);
        }

        private (string position, double rangePosition) AnalyzePricePosition(TickSeries data, int end)
        {
            double currentPrice = data.At(end, _idxCurrPrice);
            double highLowRatio = data.At(end, _idxHighLowRatio);
            double maxPrice = data.At(end, _idxMaxPrice);
            double minPrice = data.At(end, _idxMinPrice);

            string position;
            // The sign is dropped, so distance above and below the midpoint counts the same.
            double absRatio = Math.Abs(highLowRatio);
            if (absRatio > _p.PriceExtremeThreshold) position = "extreme";
            else if (absRatio > _p.PriceFarThreshold) position = "far";
            else if (absRatio > _p.PriceModerateThreshold) position = "moderate";
            else position = "normal";

            // Runs from 0 at the low to 1 at the high. A flat range gives the middle, 0.5.
            // Example: low 100, high 110, price 109 gives 0.9.
            double rangePos = maxPrice != minPrice ? (currentPrice - minPrice) / (maxPrice - minPrice) : 0.5;
            return (position, rangePos);
        }

        private string AnalyzeAngleTrend(TickSeries data, int end)
        {
            double changeAngle = data.At(end, _idxChangeAngle);
            // Checks run from the strongest label down, so a value above both up thresholds gets
            // strong_uptrend.
            if (changeAngle > _p.AngleStrongUptrend) return "strong_uptrend";
            if (changeAngle > _p.AngleUptrend) return "uptrend";
            if (changeAngle < _p.AngleStrongDowntrend) return "strong_downtrend";
            if (changeAngle < _p.AngleDowntrend) return "downtrend";
            return "sideways";
        }

        // ------------------------------------------------------------------
        // aggregation to 0-100 — deterministic
        // ------------------------------------------------------------------
        public double CalculateRiskScore(RiskAnalysis a)
        {
            // RSI
            double rsiComponent = 0.0;
            // Overbought readings are scaled to 0–15 over the span up to 100, and oversold
            // readings to 0–12 toward 0. With a threshold of 70, RSI 85 gives 15/30*15 = 7.5. With
            // a threshold of 30, RSI 15 gives 15/30*12 = 6.
            if (a.Rsi > _p.RsiOverbought)
                rsiComponent = (a.Rsi - _p.RsiOverbought) / (100.0 - _p.RsiOverbought) * 15.0;
            else if (a.Rsi < _p.RsiOversold)
                rsiComponent = (_p.RsiOversold - a.Rsi) / _p.RsiOversold * 12.0;

            // volatility
            double volComponent = Math.Min(a.Volatility / _p.VolatilityThreshold * 15.0, 15.0);

            // trend
            int trendComponent = a.TrendDirection switch
            {
                "strong_downtrend" => 15,
                "downtrend" => 12,
                "neutral" when a.TrendStrength > 1.0 => 8,
                "uptrend" => 3,
                _ => 0,
            };

            // momentum
            double momentumComponent = 0.0;
            // "bullish" adds nothing. Only a neutral trend is graded further by the strong and
            // then the moderate bearish thresholds.
            if (a.MomentumTrend == "bearish")
                momentumComponent = 10.0;
            else if (a.MomentumTrend == "neutral")
            {
                if (a.ShortMomentum < _p.MomentumStrongBearishShort || a.MediumMomentum < _p.MomentumStrongBearishMedium)
                    momentumComponent = 7.0;
                else if (a.ShortMomentum < _p.MomentumModerateBearishShort || a.MediumMomentum < _p.MomentumModerateBearishMedium)
                    momentumComponent = 4.0;
            }

            // volume
            double volumeComponent = 0.0;
            // Spike takes precedence. After that, a large change in either direction counts before
            // the decrease threshold is tested.
            if (a.VolumeSpike)
                volumeComponent = 8.0;
            else if (Math.Abs(a.VolumeChangePercent) > _p.VolumeLargeChange)
                volumeComponent = 6.0;
            else if (a.VolumeChangePercent < _p.VolumeDecreaseThreshold)
                volumeComponent = 4.0;

            // chegyeol
            double chegyeolComponent = 0.0;
            // The deviation check applies only when the trend is "normal".
            if (a.ChegyeolTrend == "spike")
                chegyeolComponent = 12.0;
            else if (a.ChegyeolTrend == "weak")
                chegyeolComponent = 8.0;
            else if (a.ChegyeolDeviation > 1.0)
                chegyeolComponent = 6.0;

            // buy/sell imbalance
            double imbalanceComponent = 0.0;
            // Selling pressure is weighted twice as heavily as buying. An imbalance of 0.4 scores
            // 8 when sell-dominant but 4 when buy-dominant.
            if (a.ImbalanceDirection == "sell_dominant")
                imbalanceComponent = Math.Min(a.Imbalance * 20.0, 10.0);
            else if (a.ImbalanceDirection == "buy_dominant")
                imbalanceComponent = Math.Min(a.Imbalance * 10.0, 5.0);

            // price position
            double priceComponent = a.PricePosition switch
            {
                "extreme" => 8,
                "far" => 6,
                "moderate" => 3,
                _ => 0,
            };
            // Being within 10% of either end of the range adds 4, capped at 8. A "normal" position
            // becomes 4, while "extreme" stays at 8.
            if (a.PriceRangePosition > 0.9 || a.PriceRangePosition < 0.1)
                priceComponent = Math.Min(priceComponent + 4.0, 8.0);

            // angle trend
            int angleComponent = a.AngleTrend switch
            {
                "strong_downtrend" => 7,
                "downtrend" => 5,
                "strong_uptrend" => 2,
                _ => 0,
            };

            // The component maxima are 15+15+15+10+8+12+10+8+7, which add up to exactly 100.
            double total = rsiComponent + volComponent + trendComponent + momentumComponent
                         + volumeComponent + chegyeolComponent + imbalanceComponent
                         + priceComponent + angleComponent;
            // The cap only binds if a component exceeds its usual maximum, such as an RSI above
            // 100. The result is rounded to two decimals.
            return Stat.RoundNp(Math.Min(total, 100.0), 2);
        }
    }
}
