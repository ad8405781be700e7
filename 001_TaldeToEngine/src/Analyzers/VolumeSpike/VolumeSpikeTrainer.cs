/*
 * Builds spike score rows from history. For each distinct day key it takes every row up to and
 * including that day and buckets those rows by their volume-to-moving-average ratio, rounded to
 * 0.5. For each bucket it measures the signed price move over the next analysisPeriod rows, scaled
 * by rateThreshold. A bucket with enough nonzero scores becomes a SpikeScoreRow with its mean,
 * max, min, population std, count, confidence and the day key. One level can therefore appear once
 * per day, each time as a growing cumulative snapshot.
 */
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.VolumeSpike;

/// <summary>
/// 거래량 스파이크 학습기
/// </summary>
public static class VolumeSpikeTrainer
{
    public static List<SpikeScoreRow> Train(
        double[] datetimes,
        double[] closePrices,
        double[] volumes,
        int analysisPeriod,
        double rateThreshold,
        int minSamples)
    {
        int n = datetimes.Length;
        var results = new List<SpikeScoreRow>();

        // 날짜 키 = datetimes / 1e6 의 floor
        var dateKeys = new double[n];
        // Drops the last six digits: 12345678093000 becomes key 12345678. Later windows are taken
        // by row offset, so rows need to be in time order.
        for (int i = 0; i < n; i++) dateKeys[i] = Math.Floor(datetimes[i] / 1_000_000.0);

        var uniqueDates = dateKeys.Distinct().OrderBy(d => d).ToArray();

        foreach (var dateKey in uniqueDates)
        {
            // 해당 날짜까지의 인덱스
            var idxUpTo = new List<int>(n);
            // Cumulative rather than per-day, and each day costs a full rescan of all n rows.
            for (int i = 0; i < n; i++) if (dateKeys[i] <= dateKey) idxUpTo.Add(i);

            int rowCount = idxUpTo.Count;
            // At least twice analysisPeriod rows are needed before any bucket is built for this
            // day key.
            if (rowCount < analysisPeriod * 2) continue;

            var dt = new double[rowCount];
            var cl = new double[rowCount];
            var vol = new double[rowCount];
            for (int k = 0; k < rowCount; k++)
            {
                int r = idxUpTo[k];
                dt[k] = dateKeys[r];
                cl[k] = closePrices[r];
                vol[k] = volumes[r];
            }

            var maVol = CalculateMaVolume(vol, analysisPeriod);

            // volume_ratio = round(volume / ma * 2) / 2  (numpy round 정합)
            var ratios = new Dictionary<double, List<int>>();
            for (int k = 0; k < rowCount; k++)
            {
                // CalculateMaVolume leaves the first analysisPeriod-1 averages at zero, so this
                // also skips rows without a full window. The negated form rejects NaN as well.
                if (!(maVol[k] > 0)) continue;
                double key = Stat.RoundNp(vol[k] / maVol[k] * 2.0, 0) / 2.0;
                if (!ratios.TryGetValue(key, out var list))
                    ratios[key] = list = new List<int>();
                list.Add(k);
            }

            foreach (var (level, indices) in ratios)
            {
                if (indices.Count < minSamples) continue;

                var probabilities = CalculateSpikeScores(cl, dt, indices, analysisPeriod, rateThreshold);
                // Scores lost to window checks and zero values can leave fewer than minSamples, so
                // the count is checked again.
                if (probabilities.Length < minSamples) continue;

                double std = Stat.StdPop(probabilities);
                // (min(count/100,1) + max(1-std/100,0)) / 2
                double stdTerm = 1.0 - std / 100.0;
                // Example: 50 scores with std 20 give (0.5 + 0.8) / 2 = 0.65. The count term
                // saturates at 100 samples, and the std term floors at 0 once std passes 100.
                double confidence = (Math.Min(probabilities.Length / 100.0, 1.0) + Math.Max(stdTerm, 0.0)) / 2.0;
                confidence = stdTerm < 0.0 ? Stat.Round(confidence, 2) : Stat.RoundNp(confidence, 2);
                results.Add(new SpikeScoreRow(
                    level,
                    Stat.RoundNp(Stat.Mean(probabilities), 2),
                    Stat.RoundNp(probabilities.Max(), 2),
                    Stat.RoundNp(probabilities.Min(), 2),
                    Stat.RoundNp(std, 2),
                    probabilities.Length,
                    confidence,
                    (long)dateKey));
            }
        }
        return results;
    }

    private static double[] CalculateMaVolume(double[] volume, int analysisPeriod)
    {
        var output = new double[volume.Length];
        // A trailing mean of analysisPeriod values ending at i, inclusive. Earlier slots stay
        // zero.
        for (int i = analysisPeriod - 1; i < volume.Length; i++)
            output[i] = Stat.Mean(volume.AsSpan(i + 1 - analysisPeriod, analysisPeriod));
        return output;
    }

    private static double[] CalculateSpikeScores(
        double[] close,
        double[] dates,
        List<int> indices,
        int analysisPeriod,
        double rateThreshold)
    {
        var probabilities = new List<double>(indices.Count);

        foreach (int currentIdx in indices)
        {
            // A window needs analysisPeriod full rows after the spike row, so spikes near the end
            // of the data are skipped.
            if (currentIdx + analysisPeriod >= close.Length) continue;
            // Only the window's last row is compared, so the window is kept when its end shares
            // the spike row's day key.
            if (dates[currentIdx] != dates[currentIdx + analysisPeriod]) continue;

            double currentClose = close[currentIdx];
            double maxHigh = double.MinValue, minLow = double.MaxValue;
            for (int j = currentIdx + 1; j <= currentIdx + analysisPeriod; j++)
            {
                if (close[j] > maxHigh) maxHigh = close[j];
                if (close[j] < minLow) minLow = close[j];
            }

            double rateHigh = Math.Abs(maxHigh - currentClose);
            double rateLow = Math.Abs(minLow - currentClose);
            // Uses whichever extreme moved further, with ties going to the high. Close 100, high
            // 102 and low 99 give +2%; with rateThreshold 4 the score is 50.
            double rate = ((rateHigh >= rateLow ? maxHigh : minLow) / currentClose - 1.0) * 100.0;

            // rate(%)/threshold * 100, clamp ±100
            double score = rate / rateThreshold * 100.0;
            score = Math.Max(-100.0, Math.Min(100.0, score));

            // Exact zeros are dropped, so flat windows affect neither the count nor the mean.
            if (score != 0) probabilities.Add(score);
        }

        return probabilities.ToArray();
    }
}
