/*
 * Scores a volume spike. It takes the latest volume's ratio to its moving average, rounds it to
 * the nearest 0.5, and looks that ratio up in a per-code LevelScoreTable installed with SetScores.
 * AnalyzeBatch replays this for each row using only volumes before that row, so a row's score
 * never sees its own or later volume. Missing tables, short history and a non-positive average all
 * yield (0, 0).
 */
using TaldeTo.Engine.Analyzers.Common;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.VolumeSpike;

/// <summary>
/// 거래량 스파이크 분석기
/// </summary>
public sealed class AnalyzerVolumeSpike
{
    public int AnalysisPeriod => _analysisPeriod;

    // 종목별 거래량 비율키(0.5 단위) 레벨 점수 테이블
    private readonly Dictionary<string, LevelScoreTable> _spikeScores = new();

    private readonly int _analysisPeriod;
    private readonly int _idxVolume;

    public AnalyzerVolumeSpike(int analysisPeriod, int idxVolume)
    {
        _analysisPeriod = analysisPeriod;
        _idxVolume = idxVolume;
    }

    public void SetScores(string code, LevelScoreTable table) => _spikeScores[code] = table;

    /// <summary>
    /// 현재 시점의 거래량 스파이크 점수.
    /// volumeData 는 N 이전까지의 시간순 슬라이스.
    /// </summary>
    public (double level, double avgScore) AnalyzeCurrentSpike(string code, ReadOnlySpan<double> volumeData)
    {
        if (!_spikeScores.TryGetValue(code, out var levels) || levels.Count == 0)
            return (0, 0);
        if (volumeData.Length < _analysisPeriod)
            return (0, 0);

        // The average window ends with the latest volume, so the spike itself is part of its own
        // baseline.
        double maVolume = Stat.Mean(volumeData[^_analysisPeriod..]);
        double currentVolume = volumeData[^1];
        if (maVolume <= 0) return (0, 0);

        // 비율을 0.5 단위로 라운드
        double ratio = Stat.RoundNp(currentVolume / maVolume * 2.0, 0) / 2.0;

        return levels.TryGet(ratio, out var score) ? (score.Level, score.AvgScore) : (0, 0);
    }

    /// <summary>배치: 인덱스 [N, 2] (level, avgScore) 반환</summary>
    public double[,] AnalyzeBatch(string code, TickSeries data)
    {
        var result = new double[data.Rows, 2];
        var volume = data.Col(_idxVolume);

        for (int i = _analysisPeriod; i < data.Rows; i++)
        {
            // The span stops before row i, so the score stored at i uses volumes up to i-1. Rows
            // below _analysisPeriod stay zero.
            var (level, avgScore) = AnalyzeCurrentSpike(code, volume.AsSpan(0, i));
            result[i, 0] = level;
            result[i, 1] = avgScore;
        }
        return result;
    }
}
