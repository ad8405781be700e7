using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Analyzers.VolatilityPattern;

/// <summary>
/// 변동폭 측정치 — 종가 하나마다 그 종가로 끝나는 analysisPeriod 구간의 값(%).
/// 구간이 모자란 앞쪽 analysisPeriod 개는 0 이며, 학습기는 0 을 건너뛴다.
/// </summary>
public static class VolatilityChange
{
    private delegate double Measure(ReadOnlySpan<double> closes, int i, int period);

    /// <summary>구간 수익률(%)의 모표준편차.</summary>
    public static double[] StdChangeArray(double[] closes, int analysisPeriod) => Fill(closes, analysisPeriod, Std);

    /// <summary>구간 시작 종가 대비 현재 종가의 절대 변화율(%).</summary>
    public static double[] AbsChangeArray(double[] closes, int analysisPeriod) => Fill(closes, analysisPeriod, Abs);

    /// <summary>실현 변동성 — 구간 수익률(%) 제곱합의 제곱근.</summary>
    public static double[] RealizedChangeArray(double[] closes, int analysisPeriod) => Fill(closes, analysisPeriod, Realized);

    /// <summary>
    /// 마지막 종가의 0.4·표준편차 + 0.4·실현 + 0.2·절대 — StopTakeTrainer 와 같은 순서로 더해
    /// 실시간 조회가 학습 키와 같은 값에 떨어진다.
    /// </summary>
    public static double CombinedChangeLast(ReadOnlySpan<double> closes, int analysisPeriod)
    {
        int i = closes.Length - 1;
        if (i < analysisPeriod) return 0;
        return Std(closes, i, analysisPeriod) * 0.4 + Realized(closes, i, analysisPeriod) * 0.4
            + Abs(closes, i, analysisPeriod) * 0.2;
    }

    private static double[] Fill(double[] closes, int period, Measure measure)
    {
        var output = new double[closes.Length];
        // Each value reads only closes[i - period .. i], so a later slice gives the same number.
        for (int i = period; i < closes.Length; i++) output[i] = measure(closes, i, period);
        return output;
    }

    private static double Ret(ReadOnlySpan<double> c, int k) => (c[k] / c[k - 1] - 1.0) * 100.0;

    private static double Std(ReadOnlySpan<double> c, int i, int period)
    {
        Span<double> rets = period <= 256 ? stackalloc double[period] : new double[period];
        for (int k = 0; k < period; k++) rets[k] = Ret(c, i - period + 1 + k);
        return Stat.StdPop(rets);
    }

    private static double Realized(ReadOnlySpan<double> c, int i, int period)
    {
        double ss = 0;
        for (int k = i - period + 1; k <= i; k++) { double r = Ret(c, k); ss += r * r; }
        return Math.Sqrt(ss);
    }

    private static double Abs(ReadOnlySpan<double> c, int i, int period) =>
        Math.Abs(c[i] / c[i - period] - 1.0) * 100.0;
}
