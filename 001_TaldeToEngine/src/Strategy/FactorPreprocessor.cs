/*
 * Builds a per-row table from aligned series. It holds first one rounded rolling-mean price column
 * per emaWindows entry, then a block of twelve rolling statistics per avgWindows entry. A column
 * is filled only from row w-1 onward, and earlier rows stay 0 from allocation. NaN and infinities
 * are replaced at the end.
 */
using System;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Strategy;

/// <summary>수치 전처리 — 호환 계약: numpy rolling 규약 그대로.</summary>
public static class FactorPreprocessor
{
    public static readonly int[] EmaWindowsTick = { 60, 150, 300, 600, 1200 };   // 초 (60/150/300/600/1200)

    public static double[,] RollingDataTick(
        double[] price, double[] strength, double[] rate, double[] dayAmount,
        double[] buyVolume, double[] sellVolume, double[] tradeAmount,
        int[] emaWindows, int[] avgWindows, double angleCf1, double angleCf2, int roundUnit)
    {
        int n = price.Length;
        int emaCols = emaWindows.Length;
        // Five EMA windows and two average windows give 5 + 24 = 29 columns. Every input array
        // must be at least as long as price.
        int ncol = emaCols + 12 * avgWindows.Length;
        var output = new double[n, ncol];

        // 1) EMA slot (np.mean 과 동일한 루틴 → bitwise)
        for (int c = 0; c < emaCols; c++)
        {
            int w = emaWindows[c];
            for (int i = w - 1; i < n; i++)
                output[i, c] = Stat.RoundNp(Stat.Mean(price.AsSpan(i + 1 - w, w)), roundUnit);
        }

        for (int a = 0; a < avgWindows.Length; a++)
        {
            int w = avgWindows[a];
            // Block a starts at column emaCols + 12a. Its offsets hold price max and min, strength
            // mean, max and min, buy and sell volume max, buy and sell volume sum, trade amount
            // mean, then the rate angle and the amount angle.
            int b = emaCols + 12 * a;
            for (int i = w - 1; i < n; i++)
            {
                int lo = i + 1 - w;
                var pSpan = price.AsSpan(lo, w);
                output[i, b] = Max(pSpan); output[i, b + 1] = Min(pSpan);

                var strSpan = strength.AsSpan(lo, w);
                // RoundNpFast, not RoundNp, so the last bit can differ from the EMA columns.
                output[i, b + 2] = Stat.RoundNpFast(Stat.Mean(strSpan), 3);
                output[i, b + 3] = Max(strSpan); output[i, b + 4] = Min(strSpan);

                var buySpan = buyVolume.AsSpan(lo, w);
                var sellSpan = sellVolume.AsSpan(lo, w);
                output[i, b + 5] = Max(buySpan); output[i, b + 6] = Max(sellSpan);
                output[i, b + 7] = Stat.Sum(buySpan); output[i, b + 8] = Stat.Sum(sellSpan);

                output[i, b + 9] = Stat.RoundNpFast(Stat.Mean(tradeAmount.AsSpan(lo, w)), 0);

                // Slopes are the difference between the window's end points, not a fitted line.
                double rateSlope = rate[i] - rate[lo];
                double amtSlope = dayAmount[i] - dayAmount[lo];
                // Angle in degrees: a slope times coefficient equal to w gives 45°.
                output[i, b + 10] = Math.Atan2(rateSlope * angleCf1, w) / (2.0 * Math.PI) * 360.0;
                output[i, b + 11] = Math.Atan2(amtSlope * angleCf2, w) / (2.0 * Math.PI) * 360.0;
            }
        }

        // Infinities become ±double.MaxValue rather than 0, unlike AutopilotGate.Quantize.
        NanToNum(output);
        return output;
    }

    /// <summary>
    /// An empty span throws on a[0], so every window must be ≥ 1. A NaN after the first element
    /// never becomes the extreme, because comparisons with NaN are false.
    /// </summary>
    private static double Max(ReadOnlySpan<double> a) { double m = a[0]; for (int i = 1; i < a.Length; i++) if (a[i] > m) m = a[i]; return m; }
    private static double Min(ReadOnlySpan<double> a) { double m = a[0]; for (int i = 1; i < a.Length; i++) if (a[i] < m) m = a[i]; return m; }

    private static void NanToNum(double[,] a)
    {
        int n = a.GetLength(0), c = a.GetLength(1);
        for (int i = 0; i < n; i++)
            for (int j = 0; j < c; j++)
            {
                double v = a[i, j];
                if (double.IsNaN(v)) a[i, j] = 0.0;
                else if (double.IsPositiveInfinity(v)) a[i, j] = double.MaxValue;
                else if (double.IsNegativeInfinity(v)) a[i, j] = double.MinValue;
            }
    }
}
