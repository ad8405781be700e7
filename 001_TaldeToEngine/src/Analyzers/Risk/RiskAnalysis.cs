/*
 * Holds one immutable set of risk indicator readings, pairing string labels such as trend
 * direction with their numeric measures; every property is required and init-only, so callers must
 * set all of them in a single object initializer.
 */
namespace TaldeTo.Engine.Analyzers.Risk;

/// <summary>
/// Being a record, two instances compare equal when every property value matches.
/// </summary>
public sealed record RiskAnalysis
{
    public required double Rsi { get; init; }
    public required double Volatility { get; init; }

    public required string TrendDirection { get; init; }
    public required double TrendStrength { get; init; }

    public required double ShortMomentum { get; init; }
    public required double MediumMomentum { get; init; }
    public required string MomentumTrend { get; init; }

    public required bool VolumeSpike { get; init; }
    public required double VolumeChangePercent { get; init; }

    public required string ChegyeolTrend { get; init; }
    public required double ChegyeolDeviation { get; init; }

    public required string ImbalanceDirection { get; init; }
    public required double Imbalance { get; init; }

    public required string PricePosition { get; init; }
    public required double PriceRangePosition { get; init; }

    public required string AngleTrend { get; init; }
}
