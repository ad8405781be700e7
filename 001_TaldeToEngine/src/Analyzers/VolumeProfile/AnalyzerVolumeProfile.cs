/*
 * Maps a price to the score of a nearby stored price level. SetNodes installs a level list per
 * code. AnalyzeCurrentPrice picks the closest level within a percentage band of the current price.
 * AnalyzeBatch applies that lookup to every close in a tick series. A code with no list, or an
 * empty one, scores (0, 0), and so does a price with no level inside the band.
 */
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.VolumeProfile;

// 레벨 리스트: (level, avg_score, confidence)
public sealed class VolumeNodeList
{
    /// <summary>
    /// Entries are kept in insertion order, and every lookup scans all of them, so order only
    /// matters for levels that are equally close.
    /// </summary>
    private readonly List<(double Level, double AvgScore, double Confidence)> _nodes = new();
    public int Count => _nodes.Count;
    public void Add(double level, double avgScore, double confidence) =>
        _nodes.Add((level, avgScore, confidence));
    public IReadOnlyList<(double Level, double AvgScore, double Confidence)> Nodes => _nodes;
}

/// <summary>
/// 거래량 프로필 분석기
/// </summary>
public sealed class AnalyzerVolumeProfile
{
    // 종목별 레벨 리스트: code → VolumeNodeList
    private readonly Dictionary<string, VolumeNodeList> _volumeNodes = new();

    private readonly double _priceRangePct;
    private readonly int _idxClose;

    public AnalyzerVolumeProfile(double priceRangePct, int idxClose)
    {
        _priceRangePct = priceRangePct;
        _idxClose = idxClose;
    }

    /// <summary>
    /// Replaces any earlier list for the code. The list object itself is stored, so later Add calls
    /// on it are seen by lookups.
    /// </summary>
    public void SetNodes(string code, VolumeNodeList nodes) => _volumeNodes[code] = nodes;

    /// <summary>
    /// 현재가의 레벨 점수.
    /// priceRangePct 이내인 가장 가까운 레벨의 (avgScore, confidence)를 반환.
    /// </summary>
    public (double avgScore, double confidence) AnalyzeCurrentPrice(string code, double currentPrice)
    {
        if (!_volumeNodes.TryGetValue(code, out var nodes) || nodes.Count == 0)
            return (0, 0);

        double minDiff = double.PositiveInfinity;
        (double AvgScore, double Confidence)? best = null;

        foreach (var n in nodes.Nodes)
        {
            double diff = Math.Abs(currentPrice - n.Level);
            // The band is a percent of the level, not of the price. Level 100 and price 101 give
            // diff 1, which is 1%, so it is accepted when _priceRangePct is at least 1. The strict
            // diff < minDiff keeps the first of equally close levels.
            if (diff / n.Level * 100.0 <= _priceRangePct && diff < minDiff)
            {
                minDiff = diff;
                best = (n.AvgScore, n.Confidence);
            }
        }
        return best is null ? (0, 0) : (best.Value.AvgScore, best.Value.Confidence);
    }

    /// <summary>배치: [N, 2] (avgScore, confidence) 반환, 백테스트 시간 순회에 사용</summary>
    public double[,] AnalyzeBatch(string code, TickSeries data)
    {
        var result = new double[data.Rows, 2];
        var close = data.Col(_idxClose);

        // Each row is scored on its own close alone, so earlier rows never affect a row's result.
        for (int i = 0; i < data.Rows; i++)
        {
            var (avgScore, confidence) = AnalyzeCurrentPrice(code, close[i]);
            result[i, 0] = avgScore;
            result[i, 1] = confidence;
        }
        return result;
    }
}
