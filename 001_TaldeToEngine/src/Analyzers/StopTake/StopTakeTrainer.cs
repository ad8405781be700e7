/*
 * Builds stop and take statistics per volatility level from timestamps and closes. For each
 * distinct day it takes the rows from the 30 calendar days up to that day and scores each row's
 * volatility as a weighted mix of three VolatilityChange measures. It then counts rows per
 * half-unit level. OptimizeGrid runs at most once per day, and SimulateStopTake replays entries at
 * fixed row steps inside that window. The same best stop/take pair and its returns are reported
 * for every level with at least minSamples rows, together with a confidence score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaldeTo.Engine.Analyzers.VolatilityPattern;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.StopTake;

public static class StopTakeTrainer
{
    public static List<StopTakeRow> Train(
        double[] datetimes,
        double[] closePrices,
        int analysisPeriod,
        int minSamples,
        bool isTick = true)
    {
        var rows = new List<StopTakeRow>();
        var totalRows = datetimes.Length;
        if (totalRows < analysisPeriod * 3)
            return rows;

        // Dividing and flooring strips the time of day. A yyyyMMddHHmmss tick stamp divided by
        // 1,000,000 leaves yyyyMMdd, and a yyyyMMddHHmm stamp divided by 10,000 does too.
        // checkStep is the row spacing between simulated entries.
        var division = isTick ? 1000000.0 : 10000.0;
        var checkStep = isTick ? 60 : 10;

        var dayKeys = new double[totalRows];
        for (var i = 0; i < totalRows; i++)
            dayKeys[i] = Math.Floor(datetimes[i] / division);

        var uniqueDates = dayKeys.Distinct().OrderBy(d => d).ToArray();
        foreach (var dayKey in uniqueDates)
        {
            // Days are sorted ascending, so a key that does not parse stops all later days and
            // returns the rows built so far.
            if (!DateTime.TryParseExact(
                    ((long)dayKey).ToString(CultureInfo.InvariantCulture),
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var day))
                break;

            // Going through DateTime keeps the 30-day start valid across month and year
            // boundaries. The window includes both end days.
            var startKey = Math.Floor(double.Parse(
                day.AddDays(-30).ToString("yyyyMMdd"),
                CultureInfo.InvariantCulture));

            var index = new List<int>(totalRows);
            for (var i = 0; i < totalRows; i++)
            {
                if (startKey <= dayKeys[i] && dayKeys[i] <= dayKey)
                    index.Add(i);
            }

            var sampleCount = index.Count;
            if (sampleCount < analysisPeriod * 3)
                continue;

            var dates = new double[sampleCount];
            var closes = new double[sampleCount];
            for (var i = 0; i < sampleCount; i++)
            {
                var sourceIndex = index[i];
                // Only the day key is kept, so SimulateStopTake detects a day change rather than a
                // change in time.
                dates[i] = dayKeys[sourceIndex];
                closes[i] = closePrices[sourceIndex];
            }

            var stdChanges = VolatilityChange.StdChangeArray(closes, analysisPeriod);
            var absChanges = VolatilityChange.AbsChangeArray(closes, analysisPeriod);
            var realChanges = VolatilityChange.RealizedChangeArray(closes, analysisPeriod);

            var volatilityCounts = new Dictionary<double, int>();
            for (var i = 0; i < sampleCount; i++)
            {
                // Rows with a combined volatility of exactly zero are not counted. A value of 0.74
                // snaps to 0.5, because 1.48 rounds to 1.
                var volatility = stdChanges[i] * 0.4 + realChanges[i] * 0.4 + absChanges[i] * 0.2;
                if (volatility == 0)
                    continue;

                var rounded = Stat.RoundNp(volatility * 2.0, 0) / 2.0;
                volatilityCounts[rounded] = volatilityCounts.TryGetValue(rounded, out var count) ? count + 1 : 1;
            }

            (double Stop, double Take, double[] Returns)? best = null;
            // The flag keeps the grid search of 400 simulations from repeating for each level,
            // even when it found nothing.
            var bestComputed = false;

            foreach (var (volatility, count) in volatilityCounts)
            {
                if (count < minSamples)
                    continue;

                if (!bestComputed)
                {
                    best = OptimizeGrid(closes, dates, analysisPeriod, checkStep);
                    bestComputed = true;
                }

                if (best is null)
                    continue;

                var (stop, take, returns) = best.Value;
                var returnsStd = Stat.StdPop(returns);
                // Confidence averages two scores: sample size, which is full at 100 returns, and
                // stability, which falls by 0.2 per unit of return spread and stops at 0. For
                // example, 50 returns with a spread of 1.0 give (0.5 + 0.8) / 2 = 0.65.
                var sampleScore = Math.Min(returns.Length / 100.0, 1.0);
                var stabilityRaw = 1.0 - returnsStd / 5.0;
                var stabilityScore = Math.Max(stabilityRaw, 0.0);
                var confidenceRaw = (sampleScore + stabilityScore) / 2.0;
                var confidence = stabilityRaw < 0
                    ? Stat.Round(confidenceRaw, 2)
                    : Stat.RoundNp(confidenceRaw, 2);

                var positiveCount = returns.Count(static x => x > 0);
                var positiveRatio = (double)positiveCount / returns.Length * 100.0;

                rows.Add(new StopTakeRow(
                    VolatilityLevel: volatility,
                    LevelStop: Stat.RoundNp(stop, 2),
                    LevelTake: Stat.RoundNp(take, 2),
                    AvgReturn: Stat.RoundNp(Stat.Mean(returns), 2),
                    MaxReturn: Stat.RoundNp(returns.Max(), 2),
                    MinReturn: Stat.RoundNp(returns.Min(), 2),
                    StdReturn: Stat.RoundNp(returnsStd, 2),
                    WinRate: Stat.RoundNp(positiveRatio, 2),
                    SampleCount: returns.Length,
                    ConfidenceScore: confidence,
                    LastUpdate: (long)dayKey));
            }
        }

        return rows;
    }

    private static (double Stop, double Take, double[] Returns)? OptimizeGrid(
        double[] prices,
        double[] dates,
        int analysisPeriod,
        int checkStep)
    {
        var bestPayoff = double.NegativeInfinity;
        (double Stop, double Take)? bestParams = null;

        // Stop and take each run from 0.5 to 10.0 in steps of 0.5. Because the comparison is
        // strict, ties keep the lowest stop, and then the lowest take.
        for (var stopIndex = 0; stopIndex < 20; stopIndex++)
        {
            var stopPct = 0.5 + stopIndex * 0.5;
            for (var takeIndex = 0; takeIndex < 20; takeIndex++)
            {
                var takePct = 0.5 + takeIndex * 0.5;
                var simulation = SimulateStopTake(prices, dates, stopPct, takePct, analysisPeriod, checkStep);
                if (simulation.Length == 0)
                    continue;

                var payoff = Stat.Sum(simulation);
                if (payoff <= bestPayoff)
                    continue;

                bestPayoff = payoff;
                bestParams = (stopPct, takePct);
            }
        }

        if (bestParams is null)
            return null;

        var (stop, take) = bestParams.Value;
        // The winning pair is simulated again to obtain its return list. Winners always had a
        // non-empty simulation, so Max and Min have data.
        return (stop, take, SimulateStopTake(prices, dates, stop, take, analysisPeriod, checkStep));
    }

    private static double[] SimulateStopTake(
        double[] prices,
        double[] dates,
        double stopLossPct,
        double takeProfitPct,
        int analysisPeriod,
        int checkStep)
    {
        var totalRows = prices.Length;
        // This is the ceiling of (rows minus two periods) divided by the step. With 100 rows, a
        // period of 10 and a step of 10 it gives 8 entries, at rows 10, 20 and so on up to 80.
        var estimatedCount = (totalRows - analysisPeriod * 2 + checkStep - 1) / checkStep;
        var results = new List<double>(Math.Max(0, estimatedCount));

        for (var checkOffset = 0; checkOffset < estimatedCount; checkOffset++)
        {
            var checkPointIndex = analysisPeriod + checkOffset * checkStep;
            var entryPrice = prices[checkPointIndex];
            var stopLossPrice = entryPrice * (1.0 - stopLossPct / 100.0);
            var takeProfitPrice = entryPrice * (1.0 + takeProfitPct / 100.0);

            var tradeReturn = 0.0;
            // A trade is watched for at most one analysis period of rows.
            var endCheck = Math.Min(checkPointIndex + 1 + analysisPeriod, totalRows);
            for (var lookAhead = checkPointIndex + 1; lookAhead < endCheck; lookAhead++)
            {
                if (dates[checkPointIndex] != dates[lookAhead])
                {
                    // When the day changes, the trade exits at the previous row's price as a
                    // percentage change rounded to two places.
                    tradeReturn = Stat.RoundNp((prices[lookAhead - 1] / entryPrice - 1.0) * 100.0, 2);
                    break;
                }

                // Stop is checked before take, and a hit books the fixed percentage rather than
                // the actual price move.
                if (prices[lookAhead] <= stopLossPrice)
                {
                    tradeReturn = -stopLossPct;
                    break;
                }

                if (!(prices[lookAhead] >= takeProfitPrice))
                    continue;

                tradeReturn = takeProfitPct;
                break;
            }

            // A trade that hits nothing within its window, or exits at a change that rounds to
            // zero, is dropped and does not count as a sample.
            if (tradeReturn != 0.0)
                results.Add(tradeReturn);
        }

        return results.ToArray();
    }
}
