namespace TaldeTo.Engine.Analyzers.VolumeProfile;

/// <summary>
/// State row for a single volume node.
/// </summary>
public sealed record VolumeNodeRow(
    double PriceLevel,
    double AvgScore,
    double UpwardStrength,
    double DownwardStrength,
    int SampleCount,
    double ConfidenceScore,
    long LastUpdate);
