/*
 * Holds one row of stop and take levels with return statistics, sample count and confidence.
 */
namespace TaldeTo.Engine.Analyzers.StopTake;

/// <summary>
/// Positional record, so its eleven values are init-only and compared by value.
/// </summary>
public sealed record StopTakeRow(
    double VolatilityLevel,
    double LevelStop,
    double LevelTake,
    double AvgReturn,
    double MaxReturn,
    double MinReturn,
    double StdReturn,
    double WinRate,
    int SampleCount,
    double ConfidenceScore,
    long LastUpdate
);
