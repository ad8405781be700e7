namespace TaldeTo.Engine.Analyzers.VolatilityPattern;

/// <summary>
/// Score row for a single volatility level.
/// </summary>
public sealed record VolatilityScoreRow(
    double VolatilityLevel,
    double AvgScore,
    double MaxScore,
    double MinScore,
    double StdScore,
    int SampleCount,
    double ConfidenceScore,
    long LastUpdate);
