/*
 * Holds one immutable set of risk-analysis thresholds and lookback periods, plus six ready-made
 * presets for stock, coin and futures markets at tick and one-minute granularity. The presets are
 * shared static instances, each built once with an object initializer. The static For method maps
 * a market-type string and a tick flag onto one of them. Every property is required and init-only,
 * so a caller either uses a preset as it is or builds a full new instance, for example with a
 * with-expression over a preset. Either way the shared instances never change.
 */
namespace TaldeTo.Engine.Analyzers.Risk;

/// <summary>
/// A sealed record, so two instances with the same values compare equal, and a copy made with a
/// with-expression leaves the original untouched. The required modifier makes the compiler reject
/// any object initializer that leaves out a property.
/// </summary>
public sealed record RiskParams
{
    // === RSI 阈值 ===
    public required double RsiOverbought { get; init; }
    /// <summary>
    /// In every preset the oversold level mirrors the overbought one around 50, e.g. 70 and 30 for
    /// StockTick, or 77 and 23 for CoinMin. Nothing here enforces that pairing for custom
    /// instances.
    /// </summary>
    public required double RsiOversold { get; init; }

    // === 波动率阈值 ===
    public required double VolatilityThreshold { get; init; }

    // === EMA 周期 ===
    public required int TrendShortPeriod { get; init; }
    /// <summary>
    /// Each preset orders these periods short &lt; medium &lt; long, such as 10, 20, 30 for
    /// StockTick. The type itself does not check the order.
    /// </summary>
    public required int TrendMediumPeriod { get; init; }
    public required int TrendLongPeriod { get; init; }

    // === 动量周期 ===
    public required int MomentumShortPeriod { get; init; }
    /// <summary>
    /// In every preset the two momentum periods equal the short and medium trend periods, e.g. 5
    /// and 10 for StockMin.
    /// </summary>
    public required int MomentumMediumPeriod { get; init; }

    // === 成交量周期 ===
    public required int VolumeRecentPeriod { get; init; }
    /// <summary>
    /// In each preset the recent and previous volume windows are equal and match the short trend
    /// period, so StockTick compares two 10-sample windows.
    /// </summary>
    public required int VolumePreviousPeriod { get; init; }

    // === 动量阈值 ===
    public required double MomentumStrongBullishShort { get; init; }
    public required double MomentumStrongBullishMedium { get; init; }
    /// <summary>
    /// In each preset the strong bearish thresholds are the negatives of the strong bullish ones,
    /// e.g. 2.0/1.0 against -2.0/-1.0 for StockTick.
    /// </summary>
    public required double MomentumStrongBearishShort { get; init; }
    public required double MomentumStrongBearishMedium { get; init; }
    /// <summary>
    /// In each preset the moderate bearish short value equals the strong bearish medium value, and
    /// the moderate medium value is half of it, e.g. -1.0 and -0.5 for StockTick.
    /// </summary>
    public required double MomentumModerateBearishShort { get; init; }
    public required double MomentumModerateBearishMedium { get; init; }

    // === 主动买/卖强度阈值 ===
    public required double StrengthSpikeMultiplier { get; init; }  // 多少倍均值算峰值
    /// <summary>
    /// Both strength values are multipliers rather than absolute levels. Every preset keeps the
    /// spike multiplier above 1 and the weak multiplier below 1, e.g. 2.5 and 0.4 for CoinTick.
    /// </summary>
    public required double StrengthWeakMultiplier { get; init; }   // 低于多少倍算偏弱

    // === 买卖压力阈值 ===
    public required double ImbalanceDominantRatio { get; init; }   // 主导方占比超过此值算压倒性

    // === 价格-VWAP 偏离阈值 ===
    public required double PriceExtremeThreshold { get; init; }
    /// <summary>
    /// Every preset orders these deviations extreme &gt; far &gt; moderate, e.g. 8.0, 3.0 and 1.5
    /// for CoinTick.
    /// </summary>
    public required double PriceFarThreshold { get; init; }
    public required double PriceModerateThreshold { get; init; }

    // === 趋势角度阈值（度数）===
    public required double AngleStrongUptrend { get; init; }
    /// <summary>
    /// In every preset the down-trend angles are the exact negatives of the up-trend angles, e.g.
    /// 45/15 against -45/-15 for StockTick and FutureMin.
    /// </summary>
    public required double AngleUptrend { get; init; }
    public required double AngleStrongDowntrend { get; init; }
    public required double AngleDowntrend { get; init; }

    // === 成交量变化阈值 ===
    public required double VolumeIncreaseThreshold { get; init; }
    /// <summary>
    /// In every preset the decrease threshold is the negative of the increase threshold, e.g. 30
    /// and -30 for StockTick.
    /// </summary>
    public required double VolumeDecreaseThreshold { get; init; }
    /// <summary>
    /// VolumeLargeChange is larger than VolumeIncreaseThreshold in every preset, e.g. 50 against 30
    /// for StockTick, and 60 against 40 for CoinTick.
    /// </summary>
    public required double VolumeSpikeMultiplier { get; init; }
    public required double VolumeLargeChange { get; init; }

    // ================================================================
    // 预设
    // ================================================================

    /// <summary>
    /// A股Tick — 10Hz，换手率低，价格相对粘滞
    /// </summary>
    public static readonly RiskParams StockTick = new()
    {
        RsiOverbought = 70.0,
        RsiOversold = 30.0,
        VolatilityThreshold = 3.0,
        TrendShortPeriod = 10,
        TrendMediumPeriod = 20,
        TrendLongPeriod = 30,
        MomentumShortPeriod = 10,
        MomentumMediumPeriod = 20,
        VolumeRecentPeriod = 10,
        VolumePreviousPeriod = 10,
        MomentumStrongBullishShort = 2.0,
        MomentumStrongBullishMedium = 1.0,
        MomentumStrongBearishShort = -2.0,
        MomentumStrongBearishMedium = -1.0,
        MomentumModerateBearishShort = -1.0,
        MomentumModerateBearishMedium = -0.5,
        StrengthSpikeMultiplier = 2.0,
        StrengthWeakMultiplier = 0.5,
        ImbalanceDominantRatio = 0.7,
        PriceExtremeThreshold = 5.0,
        PriceFarThreshold = 2.0,
        PriceModerateThreshold = 1.0,
        AngleStrongUptrend = 45.0,
        AngleUptrend = 15.0,
        AngleStrongDowntrend = -45.0,
        AngleDowntrend = -15.0,
        VolumeIncreaseThreshold = 30.0,
        VolumeDecreaseThreshold = -30.0,
        VolumeSpikeMultiplier = 2.0,
        VolumeLargeChange = 50.0
    };

    /// <summary>
    /// A股1min — 阈值略收紧
    /// </summary>
    public static readonly RiskParams StockMin = new()
    {
        RsiOverbought = 72.0,
        RsiOversold = 28.0,
        VolatilityThreshold = 2.5,
        TrendShortPeriod = 5,
        TrendMediumPeriod = 10,
        TrendLongPeriod = 15,
        MomentumShortPeriod = 5,
        MomentumMediumPeriod = 10,
        VolumeRecentPeriod = 5,
        VolumePreviousPeriod = 5,
        MomentumStrongBullishShort = 1.5,
        MomentumStrongBullishMedium = 0.8,
        MomentumStrongBearishShort = -1.5,
        MomentumStrongBearishMedium = -0.8,
        MomentumModerateBearishShort = -0.8,
        MomentumModerateBearishMedium = -0.4,
        StrengthSpikeMultiplier = 1.8,
        StrengthWeakMultiplier = 0.6,
        ImbalanceDominantRatio = 0.75,
        PriceExtremeThreshold = 6.0,
        PriceFarThreshold = 2.5,
        PriceModerateThreshold = 1.2,
        AngleStrongUptrend = 50.0,
        AngleUptrend = 20.0,
        AngleStrongDowntrend = -50.0,
        AngleDowntrend = -20.0,
        VolumeIncreaseThreshold = 25.0,
        VolumeDecreaseThreshold = -25.0,
        VolumeSpikeMultiplier = 1.8,
        VolumeLargeChange = 40.0
    };

    /// <summary>
    /// 数字货币Tick — 24/7，波动剧烈，参数放宽
    /// </summary>
    public static readonly RiskParams CoinTick = new()
    {
        RsiOverbought = 75.0,
        RsiOversold = 25.0,
        VolatilityThreshold = 5.0,
        TrendShortPeriod = 6,
        TrendMediumPeriod = 15,
        TrendLongPeriod = 25,
        MomentumShortPeriod = 6,
        MomentumMediumPeriod = 15,
        VolumeRecentPeriod = 6,
        VolumePreviousPeriod = 6,
        MomentumStrongBullishShort = 1.5,
        MomentumStrongBullishMedium = 0.8,
        MomentumStrongBearishShort = -1.5,
        MomentumStrongBearishMedium = -0.8,
        MomentumModerateBearishShort = -0.8,
        MomentumModerateBearishMedium = -0.4,
        StrengthSpikeMultiplier = 2.5,    // 币圈大单很常见
        StrengthWeakMultiplier = 0.4,
        ImbalanceDominantRatio = 0.75,
        PriceExtremeThreshold = 8.0,      // 币圈波动大，VWAP偏离容忍度高
        PriceFarThreshold = 3.0,
        PriceModerateThreshold = 1.5,
        AngleStrongUptrend = 35.0,
        AngleUptrend = 12.0,
        AngleStrongDowntrend = -35.0,
        AngleDowntrend = -12.0,
        VolumeIncreaseThreshold = 40.0,
        VolumeDecreaseThreshold = -40.0,
        VolumeSpikeMultiplier = 2.2,
        VolumeLargeChange = 60.0
    };
    /// <summary>
    /// Coin one-minute preset, returned by For("coin", false). It has the shortest short period of
    /// all presets (4) and the widest RSI band (77 and 23).
    /// </summary>
    public static readonly RiskParams CoinMin = new()
    {
        RsiOverbought = 77.0,
        RsiOversold = 23.0,
        VolatilityThreshold = 4.0,
        TrendShortPeriod = 4,
        TrendMediumPeriod = 10,
        TrendLongPeriod = 15,
        MomentumShortPeriod = 4,
        MomentumMediumPeriod = 10,
        VolumeRecentPeriod = 4,
        VolumePreviousPeriod = 4,
        MomentumStrongBullishShort = 1.2,
        MomentumStrongBullishMedium = 0.6,
        MomentumStrongBearishShort = -1.2,
        MomentumStrongBearishMedium = -0.6,
        MomentumModerateBearishShort = -0.6,
        MomentumModerateBearishMedium = -0.3,
        StrengthSpikeMultiplier = 2.0,
        StrengthWeakMultiplier = 0.5,
        ImbalanceDominantRatio = 0.78,
        PriceExtremeThreshold = 9.0,
        PriceFarThreshold = 3.5,
        PriceModerateThreshold = 1.8,
        AngleStrongUptrend = 40.0,
        AngleUptrend = 15.0,
        AngleStrongDowntrend = -40.0,
        AngleDowntrend = -15.0,
        VolumeIncreaseThreshold = 35.0,
        VolumeDecreaseThreshold = -35.0,
        VolumeSpikeMultiplier = 2.0,
        VolumeLargeChange = 50.0
    };

    /// <summary>
    /// 国内期货 — 有涨跌停，和A股类似但成交量更活跃
    /// </summary>
    public static readonly RiskParams FutureTick = new()
    {
        RsiOverbought = 72.0,
        RsiOversold = 28.0,
        VolatilityThreshold = 4.0,
        TrendShortPeriod = 8,
        TrendMediumPeriod = 15,
        TrendLongPeriod = 25,
        MomentumShortPeriod = 8,
        MomentumMediumPeriod = 15,
        VolumeRecentPeriod = 8,
        VolumePreviousPeriod = 8,
        MomentumStrongBullishShort = 1.8,
        MomentumStrongBullishMedium = 0.9,
        MomentumStrongBearishShort = -1.8,
        MomentumStrongBearishMedium = -0.9,
        MomentumModerateBearishShort = -0.9,
        MomentumModerateBearishMedium = -0.45,
        StrengthSpikeMultiplier = 2.2,
        StrengthWeakMultiplier = 0.45,
        ImbalanceDominantRatio = 0.72,
        PriceExtremeThreshold = 6.0,
        PriceFarThreshold = 2.5,
        PriceModerateThreshold = 1.2,
        AngleStrongUptrend = 40.0,
        AngleUptrend = 13.0,
        AngleStrongDowntrend = -40.0,
        AngleDowntrend = -13.0,
        VolumeIncreaseThreshold = 35.0,
        VolumeDecreaseThreshold = -35.0,
        VolumeSpikeMultiplier = 2.1,
        VolumeLargeChange = 55.0
    };
    /// <summary>
    /// Futures one-minute preset, and the final fallback of For. That switch compares the market
    /// type case-sensitively against "stock" and "coin" only. Any other string, including "Stock"
    /// or null, gets FutureTick when isTick is true and FutureMin otherwise. For example,
    /// For("coin", false) returns CoinMin, while For("COIN", false) returns this instance.
    /// </summary>
    public static readonly RiskParams FutureMin = new()
    {
        RsiOverbought = 74.0,
        RsiOversold = 26.0,
        VolatilityThreshold = 3.5,
        TrendShortPeriod = 5,
        TrendMediumPeriod = 10,
        TrendLongPeriod = 15,
        MomentumShortPeriod = 5,
        MomentumMediumPeriod = 10,
        VolumeRecentPeriod = 5,
        VolumePreviousPeriod = 5,
        MomentumStrongBullishShort = 1.5,
        MomentumStrongBullishMedium = 0.7,
        MomentumStrongBearishShort = -1.5,
        MomentumStrongBearishMedium = -0.7,
        MomentumModerateBearishShort = -0.7,
        MomentumModerateBearishMedium = -0.35,
        StrengthSpikeMultiplier = 2.0,
        StrengthWeakMultiplier = 0.5,
        ImbalanceDominantRatio = 0.75,
        PriceExtremeThreshold = 7.0,
        PriceFarThreshold = 3.0,
        PriceModerateThreshold = 1.5,
        AngleStrongUptrend = 45.0,
        AngleUptrend = 15.0,
        AngleStrongDowntrend = -45.0,
        AngleDowntrend = -15.0,
        VolumeIncreaseThreshold = 30.0,
        VolumeDecreaseThreshold = -30.0,
        VolumeSpikeMultiplier = 2.0,
        VolumeLargeChange = 45.0
    };

    // ================================================================
    // 辅助工厂方法
    // ================================================================

    /// <summary>
    /// 根据市场类型选择参数
    /// </summary>
    public static RiskParams For(string marketType, bool isTick) => marketType switch
    {
        "stock" when isTick => StockTick,
        "stock" when !isTick => StockMin,
        "coin" when isTick => CoinTick,
        "coin" when !isTick => CoinMin,
        _ when isTick => FutureTick,
        _ => FutureMin
    };
}
