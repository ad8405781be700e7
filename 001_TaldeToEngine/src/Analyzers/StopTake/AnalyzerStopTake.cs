/*
 * Looks up stop and take levels for the current volatility of a close-price series. Callers fill
 * one StopTakeScoreTable per code, keyed by volatility levels on a half-unit grid, and register it
 * with SetScores before analysing. AnalyzeCurrentVolatility measures the newest window of closes,
 * snaps the result to that same grid and reads the matching entry. AnalyzeBatch repeats this for
 * every row of a TickSeries, each time using only the closes before that row.
 */
using System;
using System.Collections.Generic;
using TaldeTo.Engine.Analyzers.VolatilityPattern;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.StopTake;

public sealed class StopTakeScoreTable
{
    // {volatility: (stop, take, avg_return, confidence)}
    private readonly Dictionary<double, (double Stop, double Take, double AvgReturn, double Confidence)> _byLevel = [];

    public int Count => _byLevel.Count;

    public void Set(double level, double stop, double take, double avgReturn, double confidence)
    {
        _byLevel[level] = (stop, take, avgReturn, confidence);
    }

    public bool TryGet(double level, out (double Stop, double Take, double AvgReturn, double Confidence) data) =>
        _byLevel.TryGetValue(level, out data);
}

public sealed class AnalyzerStopTake
{
    private readonly int _analysisPeriod;
    private readonly int _idxClose;
    private readonly Dictionary<string, StopTakeScoreTable> _volatilityData = new();

    public AnalyzerStopTake(int analysisPeriod, int idxClose)
    {
        _analysisPeriod = analysisPeriod;
        _idxClose = idxClose;
    }

    public int AnalysisPeriod => _analysisPeriod;

    public void SetScores(string code, StopTakeScoreTable table)
    {
        _volatilityData[code] = table;
    }

    public (double Stop, double Take, double AvgReturn, double Confidence) AnalyzeCurrentVolatility(
        string code,
        ReadOnlySpan<double> closeData)
    {
        // The window is two analysis periods plus one close, so a period of 10 needs the last 21
        // closes.
        var requiredLength = _analysisPeriod * 2 + 1;
        if (!_volatilityData.TryGetValue(code, out var table) || table.Count == 0)
            return (0.0, 0.0, 0.0, 0.0);

        if (closeData.Length < requiredLength)
            return (0.0, 0.0, 0.0, 0.0);

        var end = closeData.Length;
        var start = end - requiredLength;
        // Doubling, rounding to a whole number and halving snaps to steps of 0.5: 1.3 becomes 2.6,
        // then 3, then 1.5. Keys must have been stored on this same grid, because the lookup needs
        // an exact double match.
        var volatility = Stat.RoundNp(
            VolatilityChange.CombinedChangeLast(closeData[start..end], _analysisPeriod) * 2.0, 0) / 2.0;

        if (!table.TryGet(volatility, out var data))
            return (0.0, 0.0, 0.0, 0.0);

        // Stop is negated so it is returned below zero while Take stays positive.
        return (-data.Stop, data.Take, data.AvgReturn, data.Confidence);
    }

    public double[,] AnalyzeBatch(
        string code,
        TickSeries data)
    {
        var rows = data.Rows;
        var results = new double[rows, 4];
        var closeData = data.Col(_idxClose);

        // Rows before the first full window keep their zero results. Row i is scored from closes 0
        // to i-1, so its own close is never used.
        for (var i = _analysisPeriod * 2 + 1; i < rows; i++)
        {
            var (stop, take, avgReturn, confidence) = AnalyzeCurrentVolatility(code, closeData.AsSpan(0, i));
            results[i, 0] = stop;
            results[i, 1] = take;
            results[i, 2] = avgReturn;
            results[i, 3] = confidence;
        }

        return results;
    }
}
