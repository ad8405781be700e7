/*
 * Defines the CdlFn delegate shape shared by TA-Lib's candle functions and the local CdlPatches
 * methods. It also keeps the ordered name-to-function table that CandlePatternTrainer.Train walks.
 * ComputeAligned runs one function over full OHLC spans and re-indexes its output, which starts at
 * the pattern's first computable bar, so that position k means bar k. Wrapper methods adapt TA-Lib
 * functions that take an extra numeric argument by fixing that value.
 */
using System;
using System.Collections.Generic;
using TALib.Core;

namespace TaldeTo.Engine.Analyzers.CandlePattern;

/// <summary>
/// Signature shared by the TA-Lib candlestick functions and the local patches.
/// </summary>
public delegate RetCode CdlFn(
    ReadOnlySpan<double> open,
    ReadOnlySpan<double> high,
    ReadOnlySpan<double> low,
    ReadOnlySpan<double> close,
    Range inRange,
    Span<int> outInteger,
    out Range outRange);

/// <summary>
/// Ordered list of candlestick patterns keyed by their TA-Lib function name.
/// </summary>
public static class CdlPatternCatalog
{
    /// <summary>
    /// This order sets the order of rows for each date in CandlePatternTrainer.Train, and Name
    /// becomes PatternName. Four entries use CdlPatches, and seven use the wrappers below that
    /// fix a penetration argument.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, CdlFn Fn)> All = new (string, CdlFn)[]
    {
        ("CDL2CROWS", TALib.Candles.TwoCrows<double>),
        ("CDL3BLACKCROWS", TALib.Candles.ThreeBlackCrows<double>),
        ("CDL3INSIDE", TALib.Candles.ThreeInside<double>),
        ("CDL3LINESTRIKE", TALib.Candles.ThreeLineStrike<double>),
        ("CDL3OUTSIDE", TALib.Candles.ThreeOutside<double>),
        ("CDL3STARSINSOUTH", TALib.Candles.ThreeStarsInSouth<double>),
        ("CDL3WHITESOLDIERS", TALib.Candles.ThreeWhiteSoldiers<double>),
        ("CDLABANDONEDBABY", AbandonedBaby),
        ("CDLADVANCEBLOCK", TALib.Candles.AdvanceBlock<double>),
        ("CDLBELTHOLD", TALib.Candles.BeltHold<double>),
        ("CDLBREAKAWAY", TALib.Candles.Breakaway<double>),
        ("CDLCLOSINGMARUBOZU", TALib.Candles.ClosingMarubozu<double>),
        ("CDLCONCEALBABYSWALL", TALib.Candles.ConcealingBabySwallow<double>),
        ("CDLCOUNTERATTACK", TALib.Candles.Counterattack<double>),
        ("CDLDARKCLOUDCOVER", DarkCloudCover),
        ("CDLDOJI", TALib.Candles.Doji<double>),
        ("CDLDOJISTAR", TALib.Candles.DojiStar<double>),
        ("CDLDRAGONFLYDOJI", CdlPatches.DragonflyDoji),
        ("CDLENGULFING", CdlPatches.Engulfing),
        ("CDLEVENINGDOJISTAR", EveningDojiStar),
        ("CDLEVENINGSTAR", EveningStar),
        ("CDLGAPSIDESIDEWHITE", TALib.Candles.GapSideBySideWhiteLines<double>),
        ("CDLGRAVESTONEDOJI", TALib.Candles.GravestoneDoji<double>),
        ("CDLHAMMER", TALib.Candles.Hammer<double>),
        ("CDLHANGINGMAN", TALib.Candles.HangingMan<double>),
        ("CDLHARAMI", CdlPatches.Harami),
        ("CDLHARAMICROSS", CdlPatches.HaramiCross),
        ("CDLHIGHWAVE", TALib.Candles.HighWave<double>),
        ("CDLHIKKAKE", TALib.Candles.Hikkake<double>),
        ("CDLHIKKAKEMOD", TALib.Candles.HikkakeModified<double>),
        ("CDLHOMINGPIGEON", TALib.Candles.HomingPigeon<double>),
        ("CDLIDENTICAL3CROWS", TALib.Candles.IdenticalThreeCrows<double>),
        ("CDLINNECK", TALib.Candles.InNeck<double>),
        ("CDLINVERTEDHAMMER", TALib.Candles.InvertedHammer<double>),
        ("CDLKICKING", TALib.Candles.Kicking<double>),
        ("CDLKICKINGBYLENGTH", TALib.Candles.KickingByLength<double>),
        ("CDLLADDERBOTTOM", TALib.Candles.LadderBottom<double>),
        ("CDLLONGLEGGEDDOJI", TALib.Candles.LongLeggedDoji<double>),
        ("CDLLONGLINE", TALib.Candles.LongLine<double>),
        ("CDLMARUBOZU", TALib.Candles.Marubozu<double>),
        ("CDLMATCHINGLOW", TALib.Candles.MatchingLow<double>),
        ("CDLMATHOLD", MatHold),
        ("CDLMORNINGDOJISTAR", MorningDojiStar),
        ("CDLMORNINGSTAR", MorningStar),
        ("CDLONNECK", TALib.Candles.OnNeck<double>),
        ("CDLPIERCING", TALib.Candles.PiercingLine<double>),
        ("CDLRICKSHAWMAN", TALib.Candles.RickshawMan<double>),
        ("CDLRISEFALL3METHODS", TALib.Candles.RisingFallingThreeMethods<double>),
        ("CDLSEPARATINGLINES", TALib.Candles.SeparatingLines<double>),
        ("CDLSHOOTINGSTAR", TALib.Candles.ShootingStar<double>),
        ("CDLSHORTLINE", TALib.Candles.ShortLine<double>),
        ("CDLSPINNINGTOP", TALib.Candles.SpinningTop<double>),
        ("CDLSTALLEDPATTERN", TALib.Candles.Stalled<double>),
        ("CDLSTICKSANDWICH", TALib.Candles.StickSandwich<double>),
        ("CDLTAKURI", TALib.Candles.TakuriLine<double>),
        ("CDLTASUKIGAP", TALib.Candles.TasukiGap<double>),
        ("CDLTHRUSTING", TALib.Candles.Thrusting<double>),
        ("CDLTRISTAR", TALib.Candles.Tristar<double>),
        ("CDLUNIQUE3RIVER", TALib.Candles.UniqueThreeRiver<double>),
        ("CDLUPSIDEGAP2CROWS", TALib.Candles.UpsideGapTwoCrows<double>),
        ("CDLXSIDEGAP3METHODS", TALib.Candles.UpDownSideGapThreeMethods<double>),
    };

    /// <summary>Fill <paramref name="aligned"/> with CDL output at absolute bar index (zeros before pattern start).</summary>
    public static void ComputeAligned(
        CdlFn fn,
        ReadOnlySpan<double> open,
        ReadOnlySpan<double> high,
        ReadOnlySpan<double> low,
        ReadOnlySpan<double> close,
        Span<int> aligned,
        Span<int> scratch)
    {
        // Clearing is required because callers reuse the same buffer across patterns. Bars before
        // the output range, and after it, read 0.
        aligned.Clear();
        // On any non-Success result, aligned stays all zeros, so the pattern records no hits.
        if (fn(open, high, low, close, Range.All, scratch, out var r) != RetCode.Success)
        {
            return;
        }

        // scratch[k] belongs to bar start + k. Example: for CdlPatches.Engulfing, start is 2, so
        // scratch[0] lands in aligned[2].
        int start = r.Start.Value;
        int end = r.End.Value;
        // scratch must hold at least count values and aligned at least end values. Train sizes
        // both to the bar count.
        int count = end - start;
        for (int k = 0; k < count; k++)
        {
            aligned[start + k] = scratch[k];
        }
    }

    /// <summary>
    /// Passes 0.3 as the extra final argument to TALib.Candles.AbandonedBaby.
    /// </summary>
    private static RetCode AbandonedBaby(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.AbandonedBaby<double>(o, h, l, c, r, oi, out or_, 0.3);

    /// <summary>
    /// Passes 0.5 as the extra final argument to TALib.Candles.DarkCloudCover.
    /// </summary>
    private static RetCode DarkCloudCover(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.DarkCloudCover<double>(o, h, l, c, r, oi, out or_, 0.5);

    /// <summary>
    /// Passes 0.3 as the extra final argument to TALib.Candles.EveningDojiStar.
    /// </summary>
    private static RetCode EveningDojiStar(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.EveningDojiStar<double>(o, h, l, c, r, oi, out or_, 0.3);

    /// <summary>
    /// Passes 0.3 as the extra final argument to TALib.Candles.EveningStar.
    /// </summary>
    private static RetCode EveningStar(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.EveningStar<double>(o, h, l, c, r, oi, out or_, 0.3);

    /// <summary>
    /// Passes 0.5 as the extra final argument to TALib.Candles.MatHold.
    /// </summary>
    private static RetCode MatHold(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.MatHold<double>(o, h, l, c, r, oi, out or_, 0.5);

    /// <summary>
    /// Passes 0.3 as the extra final argument to TALib.Candles.MorningDojiStar.
    /// </summary>
    private static RetCode MorningDojiStar(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.MorningDojiStar<double>(o, h, l, c, r, oi, out or_, 0.3);

    /// <summary>
    /// Passes 0.3 as the extra final argument to TALib.Candles.MorningStar.
    /// </summary>
    private static RetCode MorningStar(ReadOnlySpan<double> o, ReadOnlySpan<double> h, ReadOnlySpan<double> l,
        ReadOnlySpan<double> c, Range r, Span<int> oi, out Range or_) =>
        TALib.Candles.MorningStar<double>(o, h, l, c, r, oi, out or_, 0.3);
}
