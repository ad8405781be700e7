namespace TaldeTo.Engine.Analyzers.CandlePattern;

/// <summary><c>pattern_scores</c> row.</summary>
public sealed record PatternScoreRow(
    string PatternName, double AvgScore, double MaxScore, double MinScore,
    double StdScore, int SampleCount, double ConfidenceScore, long LastUpdate);
