/*
 * Supplies fixed per-market tolerances for microstructure checks, chosen by For from a market-type
 * string. Each listed type gets its own preset. Any other value gets a default preset whose
 * thresholds lie between or equal the stock and coin values. Only stock_usa turns on
 * SpoofStablePriceGate.
 */
namespace TaldeTo.Engine.Analyzers.Microstructure;

/// <summary>Market-kind scaled tolerances.</summary>
public sealed record MicroParams
{
    /// <summary>
    /// Every required property must be set when the record is built; SpoofStablePriceGate is
    /// optional and stays false unless set.
    /// </summary>
    public required double LayeringMultiplier { get; init; }
    public required int LayeringOccurrences { get; init; }
    public required double OrderChangeThreshold { get; init; }
    public required double PumpPriceThreshold { get; init; }
    public required double ImbalanceThreshold { get; init; }
    public required double VolumeRateThreshold { get; init; }
    public required double ConcentrationThreshold { get; init; }
    public required double DepthRateThreshold { get; init; }
    public required double PressureThreshold { get; init; }
    /// <summary>
    /// LiquidityDepthBase is 5e8 in every preset except stock_usa, which uses 2e6.
    /// </summary>
    public required double LiquidityDepthBase { get; init; }
    /// <summary>us-equity: vanished wall only counts as spoofing when price stable.</summary>
    public bool SpoofStablePriceGate { get; init; }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Stock", an empty string or null all fall to the
    /// default preset. Each call builds a new instance.
    /// </summary>
    public static MicroParams For(string marketType) => marketType switch
    {
        "stock" => new MicroParams { LayeringMultiplier = 6, LayeringOccurrences = 3, OrderChangeThreshold = 0.8, PumpPriceThreshold = 0.06, ImbalanceThreshold = 0.25, VolumeRateThreshold = 3, ConcentrationThreshold = 0.6, DepthRateThreshold = 2, PressureThreshold = 0.7, LiquidityDepthBase = 5e8 },
        "stock_usa" => new MicroParams { LayeringMultiplier = 15, LayeringOccurrences = 4, OrderChangeThreshold = 0.85, PumpPriceThreshold = 0.5, ImbalanceThreshold = 0.35, VolumeRateThreshold = 5, ConcentrationThreshold = 0.7, DepthRateThreshold = 3, PressureThreshold = 0.75, LiquidityDepthBase = 2e6, SpoofStablePriceGate = true },
        "coin" => new MicroParams { LayeringMultiplier = 4.5, LayeringOccurrences = 3, OrderChangeThreshold = 0.7, PumpPriceThreshold = 0.1, ImbalanceThreshold = 0.2, VolumeRateThreshold = 3.5, ConcentrationThreshold = 0.55, DepthRateThreshold = 1.6, PressureThreshold = 0.65, LiquidityDepthBase = 5e8 },
        _ => new MicroParams { LayeringMultiplier = 5, LayeringOccurrences = 3, OrderChangeThreshold = 0.75, PumpPriceThreshold = 0.07, ImbalanceThreshold = 0.22, VolumeRateThreshold = 3.2, ConcentrationThreshold = 0.58, DepthRateThreshold = 1.8, PressureThreshold = 0.68, LiquidityDepthBase = 5e8 },
    };
}
