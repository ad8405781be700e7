/*
 * Immutable row holding score statistics, sample count and confidence for one spike level.
 */
namespace TaldeTo.Engine.Analyzers.VolumeSpike
{
    /// <summary>
    /// As a positional record, rows with equal field values compare equal.
    /// </summary>
    public sealed record SpikeScoreRow(
        double SpikeLevel,
        double AvgScore,
        double MaxScore,
        double MinScore,
        double StdScore,
        int SampleCount,
        double ConfidenceScore,
        long LastUpdate
    );
}
