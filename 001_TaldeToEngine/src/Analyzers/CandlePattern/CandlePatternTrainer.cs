/*
 * Builds per-date candlestick statistics from parallel bar arrays that must share one length.
 * Train reduces each datetime to a date key, and for each distinct date runs every
 * CdlPatternCatalog entry over all bars dated on or before it. CalculatePatternScores turns each
 * firing bar into a score from the largest close move in the window that starts at that bar.
 * Patterns with enough scores yield one PatternScoreRow stamped with that date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaldeTo.Engine.Numerics;
using TALib.Core;

namespace TaldeTo.Engine.Analyzers.CandlePattern;

/// <summary>
/// Per-date candlestick pattern statistics. For each date, takes all bars up to that date,
/// collects indices where a CDL pattern fires, scores the move over the next
/// <c>analysisPeriod</c> bars and emits per-pattern stats.
/// </summary>
public static class CandlePatternTrainer
{
    public static List<PatternScoreRow> Train(
        double[] datetimes,
        double[] open,
        double[] high,
        double[] low,
        double[] close,
        int analysisPeriod,
        double rateThreshold,
        int minSamples)
    {
        int n = datetimes.Length;
        var rows = new List<PatternScoreRow>();

        // Bucket key = datetime (YYYYMMDDHHmm) floored to the date (YYYYMMDD).
        var trainKeys = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Dividing by 10000 and flooring drops the last four digits (HHmm), so every bar of
            // one day shares a key.
            trainKeys[i] = Math.Floor(datetimes[i] / 10000.0);
        }

        // Dates are processed in ascending order, so rows come out grouped by date.
        var distinct = trainKeys.Distinct().OrderBy(d => d).ToArray();

        foreach (var dateKey in distinct)
        {
            var fullIdx = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                // The window grows with each date: it holds every bar on or before dateKey, kept
                // in input order, not just that day's bars.
                if (trainKeys[i] <= dateKey) fullIdx.Add(i);
            }
            int len = fullIdx.Count;
            // Dates whose window has fewer than 2 * analysisPeriod bars produce no rows at all.
            if (len < analysisPeriod * 2) continue;

            var trainDates = new double[len];
            var trainOpen = new double[len];
            var trainHigh = new double[len];
            var trainLow = new double[len];
            var trainClose = new double[len];
            for (int i = 0; i < len; i++)
            {
                var src = fullIdx[i];
                // The date key is stored, not the full datetime, so the same-day check in
                // CalculatePatternScores compares days.
                trainDates[i] = trainKeys[src];
                trainOpen[i] = open[src];
                trainHigh[i] = high[src];
                trainLow[i] = low[src];
                trainClose[i] = close[src];
            }

            var aligned = new int[len];
            // Both buffers are reused for every pattern. ComputeAligned clears aligned on each
            // call, so no values carry over between patterns.
            var scratch = new int[len];
            foreach (var (patternName, fn) in CdlPatternCatalog.All)
            {
                CdlPatternCatalog.ComputeAligned(fn, trainOpen, trainHigh, trainLow, trainClose, aligned, scratch);
                var hits = new List<int>();
                for (int i = 0; i < len; i++)
                {
                    if (aligned[i] != 0) hits.Add(i);
                }
                // This is a cheap early exit. The count is checked again after scoring, because
                // scoring drops hits that have no full same-day window or that score zero.
                if (hits.Count < minSamples) continue;

                var scores = CalculatePatternScores(trainClose, trainDates, hits, analysisPeriod, rateThreshold);
                if (scores.Length < minSamples) continue;

                double std = Stat.StdPop(scores);
                // Stability reaches 1 at 100 scores. A std of 50 or more drives stdFactor to 0.
                // Example: 40 scores with std 20 give (0.4 + 0.6) / 2 = 0.5.
                double stabilityFactor = Math.Min(scores.Length / 100.0, 1.0);
                double stdTerm = 1.0 - std / 50.0;
                double stdFactor = Math.Max(stdTerm, 0.0);
                double rawConfidence = (stabilityFactor + stdFactor) / 2.0;
                // Stat.Round is used only when stdTerm is negative; otherwise Stat.RoundNp is
                // used.
                double confidence = stdTerm < 0 ? Stat.Round(rawConfidence, 2) : Stat.RoundNp(rawConfidence, 2);

                rows.Add(new PatternScoreRow(
                    PatternName: patternName,
                    AvgScore: Stat.RoundNp(Stat.Mean(scores), 2),
                    MaxScore: Stat.RoundNp(scores.Max(), 2),
                    MinScore: Stat.RoundNp(scores.Min(), 2),
                    StdScore: Stat.RoundNp(std, 2),
                    SampleCount: scores.Length,
                    ConfidenceScore: confidence,
                    LastUpdate: (long)dateKey));
            }
        }
        return rows;
    }

    private static double[] CalculatePatternScores(
        double[] close,
        double[] dates,
        List<int> indices,
        int analysisPeriod,
        double rateThreshold)
    {
        var scores = new List<double>(indices.Count);
        foreach (var i in indices)
        {
            // The bar at i + analysisPeriod must exist, so hits within analysisPeriod bars of the
            // end are skipped.
            if (i + analysisPeriod >= close.Length) continue;
            // The window must end on the same date key as the hit, so moves that cross into
            // another day are not scored.
            if (dates[i] != dates[i + analysisPeriod]) continue;

            double baseClose = close[i];
            double maxC = double.MinValue;
            double minC = double.MaxValue;
            // The window covers bar i itself through i + analysisPeriod - 1. Because baseClose is
            // included, maxC is never below it and minC is never above it.
            for (int j = i; j < i + analysisPeriod; j++)
            {
                if (close[j] > maxC) maxC = close[j];
                if (close[j] < minC) minC = close[j];
            }
            // Picks whichever extreme lies farther from baseClose. On a tie the maximum wins.
            double extreme = Math.Abs(maxC - baseClose) >= Math.Abs(minC - baseClose) ? maxC : minC;
            // (extreme / baseClose - 1) * 100 / rateThreshold * 100
            double rate = (extreme / baseClose - 1.0) * 100.0 / rateThreshold * 100.0;
            rate = Math.Max(-100.0, Math.Min(100.0, rate));
            // After clamping to ±100, a score of exactly zero is dropped, so flat windows never
            // count toward SampleCount.
            if (rate != 0.0) scores.Add(rate);
        }
        return scores.ToArray();
    }
}
