/*
 * Provides the Engulfing, DragonflyDoji, Harami and HaramiCross functions with the CdlFn shape.
 * Each reads the whole span and ignores inRange. It writes one value per bar into outInteger
 * starting at index 0, and reports through outRange which bar that first value belongs to. The
 * doji and harami checks compare a bar against running totals over the previous bars, updated by
 * adding the newest bar and subtracting the trailing one. Too-short input returns Success with an
 * empty 0..0 range.
 */
using System;
using TALib.Core;

namespace TaldeTo.Engine.Analyzers.CandlePattern;

/// <summary>
/// Local implementations of the Engulfing, DragonflyDoji, Harami and HaramiCross
/// candlestick patterns, used by <see cref="CdlPatternCatalog"/> in place of the
/// TALib.NETCore versions. All averages use a fixed 10-bar period.
/// </summary>
public static class CdlPatches
{
    private const int BodyLongAvgPeriod = 10;
    private const int BodyShortAvgPeriod = 10;
    private const int BodyDojiAvgPeriod = 10;
    private const double BodyDojiFactor = 0.1;
    private const int ShadowVeryShortAvgPeriod = 10;
    private const double ShadowVeryShortFactor = 0.1;

    public static RetCode Engulfing(
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        Range inRange,
        Span<int> outInteger,
        out Range outRange)
    {
        _ = high;
        _ = low;
        int length = close.Length;
        // With 2 or fewer bars, no output is produced.
        if (length - 2 <= 0)
        {
            outRange = 0..0;
            return RetCode.Success;
        }

        int outIdx = 0;
        // Scanning starts at bar 2 although only the previous bar is read, so bars 0 and 1 are
        // never flagged. outInteger[k] belongs to bar k + 2.
        for (int i = 2; i < length; i++)
        {
            // A bar whose close equals its open counts as white (+1).
            var candleColor = close[i] >= open[i] ? 1 : -1;
            var candleColorLast = close[i - 1] >= open[i - 1] ? 1 : -1;
            // The current body must cover the previous body of the opposite color and extend
            // strictly past it on at least one side.
            bool bullishEngulfing =
                candleColor == 1 && candleColorLast == -1 && ((close[i] >= open[i - 1] && open[i] < close[i - 1]) ||
                                                              (close[i] > open[i - 1] && open[i] <= close[i - 1]));
            bool bearishEngulfing =
                candleColor == -1 && candleColorLast == 1 && ((open[i] >= close[i - 1] && close[i] < open[i - 1]) ||
                                                              (open[i] > close[i - 1] && close[i] <= open[i - 1]));
            // The signal is ±80 when either body edge touches the previous one. Example: previous
            // open 10, close 9; current open 9, close 11 gives open equal to previous close, so
            // 80.
            outInteger[outIdx++] = (bullishEngulfing || bearishEngulfing)
                ? (open[i] != close[i - 1] && close[i] != open[i - 1] ? candleColor * 100 : candleColor * 80)
                : 0;
        }

        outRange = new Range(new Index(2), new Index(length));
        return RetCode.Success;
    }

    public static RetCode DragonflyDoji(
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        Range inRange,
        Span<int> outInteger,
        out Range outRange)
    {
        int length = close.Length;
        // At least 11 bars are needed, because the first checked bar needs 10 bars before it.
        if (length - BodyDojiAvgPeriod <= 0)
        {
            outRange = 0..0;
            return RetCode.Success;
        }

        var lookbackTotal = BodyDojiAvgPeriod;
        double bodyDojiPeriodTotal = 0.0;
        double shadowVeryShortPeriodTotal = 0.0;
        int bodyDojiTrailingIdx = lookbackTotal - BodyDojiAvgPeriod;
        int shadowVeryShortTrailingIdx = lookbackTotal - ShadowVeryShortAvgPeriod;

        // Seeds the totals with the high-low ranges of bars 0..9. Both totals use the same range
        // and period, so they stay equal.
        for (int i = bodyDojiTrailingIdx; i < lookbackTotal; i++)
        {
            bodyDojiPeriodTotal += high[i] - low[i];
        }

        for (int i = shadowVeryShortTrailingIdx; i < lookbackTotal; i++)
        {
            shadowVeryShortPeriodTotal += high[i] - low[i];
        }

        int outIdx = 0;
        for (int i = lookbackTotal; i < length; i++)
        {
            // Both thresholds are 10% of the average range of the 10 preceding bars. Example: an
            // average range of 2.0 gives 0.2.
            var bodyDojiAverage = bodyDojiPeriodTotal / BodyDojiAvgPeriod * BodyDojiFactor;
            var shadowVeryShort = shadowVeryShortPeriodTotal / ShadowVeryShortAvgPeriod * ShadowVeryShortFactor;
            var outHighClose = Math.Max(close[i], open[i]);
            var outLowClose = Math.Min(close[i], open[i]);
            // A bar is flagged when its body is within the threshold, its upper shadow is below it
            // and its lower shadow is above it.
            bool isDragonflyDoji = Math.Abs(close[i] - open[i]) <= bodyDojiAverage
                                   && (high[i] - outHighClose) < shadowVeryShort
                                   && (outLowClose - low[i]) > shadowVeryShort;
            outInteger[outIdx++] = isDragonflyDoji ? 100 : 0;

            // Adds bar i and drops the trailing bar, so the next bar is compared against the 10
            // bars before it.
            bodyDojiPeriodTotal += (high[i] - low[i]) - (high[bodyDojiTrailingIdx] - low[bodyDojiTrailingIdx]);
            shadowVeryShortPeriodTotal +=
                (high[i] - low[i]) - (high[shadowVeryShortTrailingIdx] - low[shadowVeryShortTrailingIdx]);
            bodyDojiTrailingIdx++;
            shadowVeryShortTrailingIdx++;
        }

        outRange = new Range(new Index(lookbackTotal), new Index(length));
        return RetCode.Success;
    }

    public static RetCode Harami(
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        Range inRange,
        Span<int> outInteger,
        out Range outRange)
    {
        return HaramiCore(open, high, low, close, isCross: false, outInteger, out outRange);
    }

    public static RetCode HaramiCross(
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        Range inRange,
        Span<int> outInteger,
        out Range outRange)
    {
        return HaramiCore(open, high, low, close, isCross: true, outInteger, out outRange);
    }

    private static RetCode HaramiCore(
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        bool isCross,
        Span<int> outInteger,
        out Range outRange)
    {
        int length = close.Length;
        // Both branches give 10, so lookbackTotal is 11 and at least 12 bars are needed.
        int bodyLongPeriod = isCross ? BodyLongAvgPeriod : BodyLongAvgPeriod;
        int lookbackTotal = Math.Max(BodyLongAvgPeriod, bodyLongPeriod) + 1;
        if (length - lookbackTotal <= 0)
        {
            outRange = 0..0;
            return RetCode.Success;
        }

        int i = lookbackTotal;
        double bodyLongPeriodTotal = 0.0;
        double bodyShortPeriodTotal = 0.0;
        // For the first bar checked (i = 11), the long-body window covers bars 0..9, that is,
        // i-11..i-2. The previous bar i-1 is therefore measured against the ten bars before it.
        int bodyLongTrailingIdx = i - 1 - BodyLongAvgPeriod;
        // The short window covers bars i-10..i-1. For HaramiCross it totals high-low ranges,
        // otherwise absolute bodies.
        int bodyShortTrailingIdx = i - bodyLongPeriod;

        for (int j = bodyLongTrailingIdx; j < i - 1; j++)
        {
            bodyLongPeriodTotal += Math.Abs(close[j] - open[j]);
        }

        for (int j = bodyShortTrailingIdx; j < i; j++)
        {
            bodyShortPeriodTotal += isCross ? high[j] - low[j] : Math.Abs(close[j] - open[j]);
        }

        int outIdx = 0;
        while (i < length)
        {
            var bodyLongAverage = bodyLongPeriodTotal / BodyLongAvgPeriod;
            // For HaramiCross, the small-body limit is 10% of the average range. For Harami, it is
            // the plain average body.
            var bodyShortAverage = bodyShortPeriodTotal / bodyLongPeriod * (isCross ? BodyDojiFactor : 1.0);
            // The previous bar needs a body longer than the average, and the current bar needs a
            // body within the small limit.
            if (Math.Abs(close[i - 1] - open[i - 1]) > bodyLongAverage && Math.Abs(close[i] - open[i]) <= bodyShortAverage)
            {
                double outHighBod = Math.Max(close[i], open[i]);
                double outLowBod = Math.Min(close[i], open[i]);
                double outLastHighBod = Math.Max(close[i - 1], open[i - 1]);
                double outLastLowBod = Math.Min(close[i - 1], open[i - 1]);
                var candleColorLast = close[i - 1] >= open[i - 1] ? 1 : -1;
                // The sign is the opposite of the previous bar's color, so a harami after a black
                // bar scores positive.
                var candleColor = -candleColorLast;
                // A body strictly inside the previous body gives ±100. A body whose edges touch it
                // gives ±80. Anything else gives 0.
                if (outHighBod < outLastHighBod && outLowBod > outLastLowBod)
                {
                    outInteger[outIdx++] = candleColor * 100;
                }
                else if (outHighBod <= outLastHighBod && outLowBod >= outLastLowBod)
                {
                    outInteger[outIdx++] = candleColor * 80;
                }
                else
                {
                    outInteger[outIdx++] = 0;
                }
            }
            else
            {
                outInteger[outIdx++] = 0;
            }

            // Slides both windows forward by one bar, so they keep the offsets set up above for
            // the next i.
            bodyLongPeriodTotal += Math.Abs(close[i - 1] - open[i - 1]) - Math.Abs(close[bodyLongTrailingIdx] - open[bodyLongTrailingIdx]);
            bodyShortPeriodTotal +=
                (isCross ? high[i] - low[i] : Math.Abs(close[i] - open[i])) -
                (isCross ? high[bodyShortTrailingIdx] - low[bodyShortTrailingIdx] : Math.Abs(close[bodyShortTrailingIdx] - open[bodyShortTrailingIdx]));
            bodyLongTrailingIdx++;
            bodyShortTrailingIdx++;
            i++;
        }

        outRange = new Range(new Index(lookbackTotal), new Index(length));
        return RetCode.Success;
    }
}
