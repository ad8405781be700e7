using System;
using System.Numerics;

namespace TaldeTo.Engine.Numerics;

/// <summary>
/// numpy 와 수치 동등까지 요구되는 통계/반올림 원시 연산.
/// "호환" 계약: preprocessed 텐서가 numpy 와 bit-exact 여야 하므로 합산·라운딩이 핵심.
/// </summary>
public static class Stat
{
    private const int PairwiseBlockSize = 128;   // numpy pairwise summation 블록 크기

    /// <summary>NumPy 와 동일한 pairwise summation (reduce.c) — 순수 배정밀도, 호환 계약.</summary>
    public static double Sum(ReadOnlySpan<double> a)
    {
        int n = a.Length;
        // Under 8 elements the sum is a plain left-to-right loop, as numpy does.
        if (n < 8)
        {
            double res = 0.0;
            for (int i = 0; i < n; i++) res += a[i];
            return res;
        }
        if (n <= PairwiseBlockSize)
        {
            // Eight separate accumulators must be combined in this exact tree order to match numpy
            // bit for bit.
            double r0 = a[0], r1 = a[1], r2 = a[2], r3 = a[3], r4 = a[4], r5 = a[5], r6 = a[6], r7 = a[7];
            int i = 8;
            // Stops at the last full group of 8; e.g. n = 21 adds a[8..15] here and a[16..20] in
            // the tail loop.
            for (; i < n - (n % 8); i += 8)
            {
                r0 += a[i + 0]; r1 += a[i + 1]; r2 += a[i + 2]; r3 += a[i + 3];
                r4 += a[i + 4]; r5 += a[i + 5]; r6 += a[i + 6]; r7 += a[i + 7];
            }
            double res = ((r0 + r1) + (r2 + r3)) + ((r4 + r5) + (r6 + r7));
            for (; i < n; i++) res += a[i];
            return res;
        }
        int n2 = n / 2;
        // The split point is rounded down to a multiple of 8; e.g. n = 300 gives n2 = 144, so the
        // halves are 144 and 156.
        n2 -= n2 % 8;
        return Sum(a[..n2]) + Sum(a[n2..]);
    }

    public static double Mean(ReadOnlySpan<double> a) => a.Length == 0 ? double.NaN : Sum(a) / a.Length;

    /// <summary>NumPy np.std() (ddof=0) 와 동일한 2-pass, pairwise 합산</summary>
    public static double StdPop(ReadOnlySpan<double> a)
    {
        int n = a.Length;
        if (n == 0) return double.NaN;
        double mean = Sum(a) / n;
        // Up to 256 elements go on the stack; larger inputs are heap-allocated so the stack cannot
        // overflow.
        var tmp = n <= 256 ? stackalloc double[n] : new double[n];
        for (int i = 0; i < n; i++) { double d = a[i] - mean; tmp[i] = d * d; }
        return Math.Sqrt(Sum(tmp) / n);
    }

    /// <summary>
    /// 구간 기울기 (np.polyfit(x=0..n-1, y, 1).slope 와 동치 — X 가 연속 정수 구간일 때 그의 폐형해).
    /// </summary>
    public static double SlopeLinear(ReadOnlySpan<double> y)
    {
        int n = y.Length;
        if (n < 2) return 0.0;
        double xMean = (n - 1) / 2.0, yMean = Mean(y);
        double num = 0.0, den = 0.0;
        for (int i = 0; i < n; i++)
        {
            double dx = i - xMean;
            num += dx * (y[i] - yMean);
            den += dx * dx;
        }
        return den == 0.0 ? 0.0 : num / den;
    }

    /// <summary>
    /// RSI — 전략 RSI(SMA) (rolling_data.indicator.rsi 와 같은 수식). halt 종목은 호출부에서 치환.
    /// </summary>
    public static double Rsi(ReadOnlySpan<double> prices, int period = 14)
    {
        int n = prices.Length;
        // With too little history the result is the neutral value 50.
        if (n < period + 1) return 50.0;
        double gain = 0.0, loss = 0.0;
        for (int k = 0; k < period; k++)
        {
            int i = n - period + k;
            double d = prices[i] - prices[i - 1];
            if (d > 0) gain += d; else loss += -d;
        }
        gain /= period; loss /= period;
        // No losses gives 100 even when gains are also 0, since this check runs first.
        if (loss == 0.0) return 100.0;
        if (gain == 0.0) return 0.0;
        double rs = gain / loss;
        return 100.0 - 100.0 / (1.0 + rs);
    }

    /// <summary>
    /// 변동성 — 로그수익 표준편차 (rolling_data.indicator.volatility 와 같은 수식)
    /// </summary>
    public static double Volatility(ReadOnlySpan<double> prices, int window = 20)
    {
        int n = prices.Length;
        // Needs window + 1 prices to form window log returns; otherwise 0.
        if (n < window + 1) return 0.0;
        var rets = window <= 256 ? stackalloc double[window] : new double[window];
        for (int k = 0; k < window; k++)
        {
            int i = n - window + k;
            rets[k] = Math.Log(prices[i] / prices[i - 1]);
        }
        // Scaled by sqrt(window) and expressed as a percent.
        return StdPop(rets) * Math.Sqrt(window) * 100.0;
    }

    /// <summary>NumPy np.round(x, digits) 와 동일 — x·10^digits 를 double 로 곱한 뒤 banker rounding.</summary>
    public static double RoundNp(double x, int digits)
    {
        if (digits == 0) return Math.Round(x, MidpointRounding.ToEven);
        double mult = Math.Pow(10.0, digits);
        return Math.Round(x * mult, MidpointRounding.ToEven) / mult;
    }

    /// <summary>
    /// RoundNp 와 같은 banker rounding 이지만 마지막에 10^digits 로 나누는 대신 그 역수를 곱한다 —
    /// 그래서 RoundNp 와 최하위 비트가 다를 수 있다.
    /// </summary>
    public static double RoundNpFast(double x, int digits)
    {
        if (digits == 0) return Math.Round(x, MidpointRounding.ToEven);
        double mult = Math.Pow(10.0, digits);
        return Math.Round(x * mult, MidpointRounding.ToEven) * (1.0 / mult);
    }

    /// <summary>
    /// |x|·10^digits 를 정확한 정수 연산으로 banker rounding 한 뒤 10^digits 로 나눈다.
    /// NaN/무한대/0 은 그대로 돌려준다.
    /// </summary>
    public static double Round(double x, int digits)
    {
        if (double.IsNaN(x) || double.IsInfinity(x) || x == 0.0) return x;

        bool neg = x < 0.0;
        // Works on |x| so the rounding is symmetric; the sign is applied again at the end.
        long bits = BitConverter.DoubleToInt64Bits(Math.Abs(x));
        int expBits = (int)((bits >> 52) & 0x7FF);
        long fracBits = bits & 0xFFFFFFFFFFFFFL;

        int E;
        // For subnormals there is no hidden bit and the exponent is fixed at -1074.
        if (expBits == 0) { E = -1074; }
        else { fracBits |= 1L << 52; E = expBits - 1075; }

        BigInteger pow10 = BigInteger.Pow(10, digits);

        // |x| * 10^digits 를 E>=0(곱) / E<0(나누기+정수나눗셈) 로 분기해 정확한 정수부를 구한다.
        BigInteger n;
        if (E >= 0)
        {
            // A non-negative exponent means |x| is already an integer, so the product is exact and
            // needs no rounding.
            n = new BigInteger(fracBits) * BigInteger.Pow(2, E) * pow10;
        }
        else
        {
            BigInteger num = new BigInteger(fracBits) * pow10;
            BigInteger den = BigInteger.Pow(2, -E);
            n = BigInteger.DivRem(num, den, out BigInteger rem);
            // rem/den 와 1/2 비교 = (2*rem).CompareTo(den) — 정수 연산이라 정확
            int cmp = (rem * 2).CompareTo(den);
            // Ties go to the even neighbour; e.g. 2.5 becomes 2 and 3.5 becomes 4.
            if (cmp > 0 || (cmp == 0 && !n.IsEven)) n += 1;
        }

        // Only this final division is inexact.
        double result = (double)n / (double)pow10;
        return neg ? -result : result;
    }
}
