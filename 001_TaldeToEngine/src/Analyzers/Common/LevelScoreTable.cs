namespace TaldeTo.Engine.Analyzers.Common;

/// <summary>
/// Maps a half-step level (the volume ratio key VolumeSpikeTrainer emits as SpikeLevel) to its
/// trained (level, avgScore). Keys are exact doubles, so lookups must round the same way training
/// did.
/// </summary>
public sealed class LevelScoreTable
{
    private readonly Dictionary<double, (double Level, double AvgScore)> _byLevel = [];

    public int Count => _byLevel.Count;

    // Setting a level that already exists overwrites it.
    public void Set(double level, double avgScore) => _byLevel[level] = (level, avgScore);

    public bool TryGet(double level, out (double Level, double AvgScore) score) =>
        _byLevel.TryGetValue(level, out score);
}
