namespace TaldeTo.Engine.Analyzers.Microstructure;

/// <summary>
/// 호가 이력(시간순 스냅샷 × 호가단계)에 대한 개별 이상 탐지 규칙.
/// 모든 신뢰도는 [0, 1] 범위이며, 행 배열의 슬롯 순서는 AnalyzerMicrostructure 가 읽는 순서다.
/// </summary>
public static class MicroDetectors
{
    /// <summary>
    /// 평소 잔량(전체 양수 잔량의 중앙값)의 multiplier 배를 넘는 벽이 같은 호가단계에서
    /// occurrences 번 이상 보인 단계. Key = 단계, Ratio = 최대 배율, Share = 보인 스냅샷 비율.
    /// </summary>
    public static List<(double Key, double Ratio, int Hits, double Share)> AnalyzePriceLevels(
        double[,] qtys, double multiplier, int occurrences) => Walls(qtys, null, multiplier, occurrences);

    /// <summary>AnalyzePriceLevels 와 같지만 단계 대신 가격으로 묶는다 — 호가가 밀려도 같은 가격의 벽을 센다.</summary>
    public static List<(double Key, double Ratio, int Hits, double Share)> AnalyzePriceLevelsByPrice(
        double[,] qtys, double[,] prices, double multiplier, int occurrences) => Walls(qtys, prices, multiplier, occurrences);

    private static List<(double Key, double Ratio, int Hits, double Share)> Walls(
        double[,] qtys, double[,]? prices, double multiplier, int occurrences)
    {
        int n = qtys.GetLength(0), levels = qtys.GetLength(1);
        double usual = MedianPositive(qtys);
        var found = new Dictionary<double, (double Ratio, int Hits)>();
        if (usual <= 0) return [];
        for (int t = 0; t < n; t++)
            for (int j = 0; j < levels; j++)
            {
                double ratio = qtys[t, j] / usual;
                if (ratio <= multiplier) continue;
                double key = prices is null ? j : prices[t, j];
                var (r, h) = found.GetValueOrDefault(key);
                found[key] = (Math.Max(r, ratio), h + 1);
            }
        return found.Where(kv => kv.Value.Hits >= occurrences)
            .Select(kv => (kv.Key, kv.Value.Ratio, kv.Value.Hits, Math.Min(1.0, (double)kv.Value.Hits / n)))
            .ToList();
    }

    /// <summary>벽이 오래 머물수록(Share), 벽 단계가 많을수록(3개에서 포화) 높다.</summary>
    public static double LayeringConfidence(List<(double Key, double Ratio, int Hits, double Share)> levels)
    {
        if (levels.Count == 0) return 0;
        return Math.Min(1.0, 0.5 * levels.Max(l => l.Share) + 0.5 * Math.Min(1.0, levels.Count / 3.0));
    }

    /// <summary>
    /// 직전 스냅샷에서 그 스냅샷 평균 잔량의 2배를 넘던 주문이 threshold 비율 이상 사라진 경우.
    /// stablePriceGate 이면 최우선 호가가 그대로일 때(가격이 버틸 때)만 센다. Drop = 사라진 비율.
    /// </summary>
    public static List<(int Snapshot, int Level, double Drop)> DetectLargeOrderChanges(
        double[,] qtys, double[,] prices, double threshold, bool stablePriceGate)
    {
        int n = qtys.GetLength(0), levels = qtys.GetLength(1);
        var changes = new List<(int, int, double)>();
        for (int t = 1; t < n; t++)
        {
            if (stablePriceGate && prices[t, 0] != prices[t - 1, 0]) continue;
            double mean = 0;
            for (int j = 0; j < levels; j++) mean += qtys[t - 1, j];
            mean /= levels;
            for (int j = 0; j < levels; j++)
            {
                double before = qtys[t - 1, j];
                if (before <= mean * 2 || before <= 0) continue;
                double drop = (before - qtys[t, j]) / before;
                if (drop >= threshold) changes.Add((t, j, drop));
            }
        }
        return changes;
    }

    /// <summary>사라진 비율의 합을 cap 으로 나눈 값(최대 1).</summary>
    public static double SpoofingConfidence(List<(int Snapshot, int Level, double Drop)> changes, double cap) =>
        Math.Min(1.0, changes.Sum(c => c.Drop) / cap);

    /// <summary>
    /// 최근 window 스냅샷의 가격 변화(%)가 priceThreshold 이상이고, 그 구간 평균 거래량이 이전 구간 평균의
    /// volumeRateThreshold 배 이상이면 한 행 [가격변화%, 거래량배율, 신뢰도].
    /// </summary>
    public static IEnumerable<double[]> DetectPumpDump(
        double[] prices, double[] volumes, double priceThreshold, double volumeRateThreshold, int window)
    {
        int n = prices.Length;
        if (n <= window + 1 || prices[n - 1 - window] <= 0) yield break;
        double change = (prices[n - 1] / prices[n - 1 - window] - 1.0) * 100.0;
        double before = volumes.Take(n - window).Average();
        double recent = volumes.Skip(n - window).Average();
        if (before <= 0) yield break;
        double rate = recent / before;
        if (Math.Abs(change) < priceThreshold || rate < volumeRateThreshold) yield break;
        yield return [change, rate, Strength(Math.Abs(change), priceThreshold, rate, volumeRateThreshold)];
    }

    /// <summary>
    /// 가격이 한 값(상대 priceTolerance 이내)에 머무는 동안 잔량이 refillRatio 이상 다시 채워진 횟수가
    /// minRepeats 이상인 단계. 행 [마지막 보충 스냅샷, 단계, 평균 잔량, 보충 횟수, 신뢰도, 위험].
    /// </summary>
    public static IEnumerable<double[]> DetectIceberg(
        double[,] qtys, double[,] prices, double refillRatio, double priceTolerance, int minRepeats)
    {
        int n = qtys.GetLength(0), levels = qtys.GetLength(1);
        for (int j = 0; j < levels; j++)
        {
            int start = 0, repeats = 0, last = 0;
            double refilled = 0;
            for (int t = 1; t <= n; t++)
            {
                bool samePrice = t < n && prices[start, j] > 0
                    && Math.Abs(prices[t, j] - prices[start, j]) <= prices[start, j] * priceTolerance;
                if (samePrice)
                {
                    double jump = qtys[t, j] - qtys[t - 1, j];
                    if (qtys[t - 1, j] > 0 && jump >= qtys[t - 1, j] * refillRatio) { repeats++; refilled += jump; last = t; }
                    continue;
                }
                // The run at this price ended (or the history did): report it, then start over.
                if (repeats >= minRepeats)
                {
                    double shown = 0;
                    for (int k = start; k < t; k++) shown += qtys[k, j];
                    shown /= t - start;
                    double conf = Math.Min(1.0, repeats / (2.0 * minRepeats));
                    yield return [last, j, shown, repeats, conf, conf * refilled / (refilled + shown)];
                }
                start = t; repeats = 0; refilled = 0;
            }
        }
    }

    /// <summary>
    /// 직전 3 스냅샷 고점 대비 dropThreshold(%) 이상 급락하면서 거래량이 평소(나머지 스냅샷 평균)의
    /// volumeRateThreshold 배 이상인 지점. 이후 3 스냅샷 안에 낙폭의 절반 이상 회복하면 반등 1.
    /// 행 [위치, 낙폭%, 거래량배율, 신뢰도, 위험, 반등].
    /// </summary>
    public static IEnumerable<double[]> DetectStopHunt(
        double[] prices, double[] volumes, double dropThreshold, double volumeRateThreshold)
    {
        const int Look = 3;
        int n = prices.Length;
        double volSum = volumes.Sum();
        for (int i = Look; i < n; i++)
        {
            double peak = prices.Skip(i - Look).Take(Look).Max();
            if (peak <= 0) continue;
            double drop = (peak - prices[i]) / peak * 100.0;
            double usual = (volSum - volumes[i]) / (n - 1);
            double rate = usual > 0 ? volumes[i] / usual : 0;
            if (drop < dropThreshold || rate < volumeRateThreshold) continue;
            int rebound = 0;
            for (int k = i + 1; k < Math.Min(n, i + 1 + Look); k++)
                if (prices[k] - prices[i] >= (peak - prices[i]) / 2) rebound = 1;
            double conf = Strength(drop, dropThreshold, rate, volumeRateThreshold) * (rebound == 1 ? 1.0 : 0.5);
            yield return [i, drop, rate, conf, conf * Math.Min(1.0, drop / (2 * dropThreshold)), rebound];
            // One event per drop: skip the rest of its window.
            i += Look;
        }
    }

    /// <summary>두 배율이 각자 문턱의 2배에서 포화하는 평균 — 문턱에 딱 걸리면 0.5.</summary>
    private static double Strength(double value, double threshold, double rate, double rateThreshold) =>
        0.5 * Math.Min(1.0, value / (2 * threshold)) + 0.5 * Math.Min(1.0, rate / (2 * rateThreshold));

    private static double MedianPositive(double[,] qtys)
    {
        var all = qtys.Cast<double>().Where(q => q > 0).Order().ToArray();
        return all.Length == 0 ? 0 : all[all.Length / 2];
    }
}
