// Stand-in for the TALib.NETCore package (TA-Lib candlestick functions), which the NuGet registry
// here does not serve. It holds RetCode and only the candle functions CdlPatternCatalog names, with
// their signatures. Each one judges its own pattern with one short rule of body, shadow and gap
// sizes against 10-bar averages (as CdlPatches does); it is not TA-Lib's exact arithmetic.
using System.Numerics;

namespace TALib.Core
{
    /// <summary>
    /// Only Success exists in this stub, and every function returns it even when there are too few
    /// bars. TALib.NETCore's RetCode also has error members, which its functions return for bad
    /// arguments.
    /// </summary>
    public enum RetCode
    {
        Success,
    }
}

namespace TALib
{
    using TALib.Core;

    public static class Candles
    {
        private const int AvgPeriod = 10;

        /// <summary>
        /// Bars seen from the bar being scored (I): offset k reads bar I - k. Averages cover the 10
        /// bars before the bar they judge.
        /// </summary>
        private sealed class Bars(double[] o, double[] h, double[] l, double[] c)
        {
            public int I;
            public double O(int k) => o[I - k];
            public double H(int k) => h[I - k];
            public double L(int k) => l[I - k];
            public double C(int k) => c[I - k];
            public double Top(int k) => Math.Max(O(k), C(k));
            public double Bot(int k) => Math.Min(O(k), C(k));
            public double Body(int k) => Top(k) - Bot(k);
            public double Rng(int k) => H(k) - L(k);
            public double Up(int k) => H(k) - Top(k);
            public double Dn(int k) => Bot(k) - L(k);
            public int Color(int k) => C(k) >= O(k) ? 1 : -1;
            public bool W(int k) => C(k) >= O(k);
            public bool B(int k) => C(k) < O(k);
            private double Avg(int k, Func<int, double> f)
            {
                double s = 0;
                for (int j = k + 1; j <= k + AvgPeriod; j++) s += f(j);
                return s / AvgPeriod;
            }
            public double AvgBody(int k) => Avg(k, Body);
            public double AvgRng(int k) => Avg(k, Rng);
            public bool Long(int k) => Body(k) > AvgBody(k);
            public bool Short(int k) => Body(k) < AvgBody(k);
            public bool Doji(int k) => Body(k) <= AvgRng(k) * 0.1;
            public bool Tiny(double shadow, int k) => shadow < AvgRng(k) * 0.1;
            public bool LongShadow(double shadow, int k) => shadow > AvgBody(k);
            public bool Marubozu(int k) => Long(k) && Tiny(Up(k), k) && Tiny(Dn(k), k);
            public bool Near(double a, double b, int k) => Math.Abs(a - b) <= AvgRng(k) * 0.05;
            /// <summary>Bar b's body lies wholly above (GapUp) or below (GapDown) bar a's body.</summary>
            public bool GapUp(int a, int b) => Bot(b) > Top(a);
            public bool GapDown(int a, int b) => Top(b) < Bot(a);
            public int Gap(int a, int b) => GapUp(a, b) ? 1 : GapDown(a, b) ? -1 : 0;
            public bool Inside(int a, int b) => Top(a) <= Top(b) && Bot(a) >= Bot(b);
            public bool InsideBar(int a, int b) => H(a) < H(b) && L(a) > L(b);
        }

        /// <summary>
        /// The shared loop: scores every bar from the lookback (10 + pattern bars - 1) on, writing
        /// rule × 100 from outInteger[0], and sets outRange to the bars covered.
        /// </summary>
        private static RetCode Scan<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low,
            ReadOnlySpan<T> close, Span<int> outInteger, out Range outRange, int bars, Func<Bars, int> rule)
            where T : IFloatingPointIeee754<T>
        {
            int n = close.Length, back = AvgPeriod + bars - 1;
            if (n <= back)
            {
                outRange = 0..0;
                return RetCode.Success;
            }
            var b = new Bars(ToDouble(open), ToDouble(high), ToDouble(low), ToDouble(close));
            for (b.I = back; b.I < n; b.I++) outInteger[b.I - back] = rule(b) * 100;
            outRange = back..n;
            return RetCode.Success;
        }

        private static double[] ToDouble<T>(ReadOnlySpan<T> s) where T : IFloatingPointIeee754<T>
        {
            var d = new double[s.Length];
            for (int i = 0; i < s.Length; i++) d[i] = double.CreateTruncating(s[i]);
            return d;
        }

        private static double P<T>(T penetration) where T : IFloatingPointIeee754<T> => double.CreateTruncating(penetration);

        /// <summary>
        /// inRange is ignored by this function and every one below: the whole input is scored from
        /// the lookback to the end. TALib.NETCore scores only the bars inside inRange.
        /// </summary>
        public static RetCode TwoCrows<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.Long(2) && b.B(1) && b.GapUp(2, 1) && b.B(0) && b.C(0) < b.C(2) && b.C(0) > b.O(2) ? -1 : 0);

        public static RetCode ThreeBlackCrows<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.B(1) && b.B(0) && b.Long(1) && b.Long(0) && b.C(1) < b.C(2) && b.C(0) < b.C(1) ? -1 : 0);

        public static RetCode ThreeInside<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.Long(2) && b.Short(1) && b.Inside(1, 2) && b.Color(0) == -b.Color(2) && b.Color(0) * (b.C(0) - b.O(2)) > 0 ? b.Color(0) : 0);

        public static RetCode ThreeLineStrike<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 4, b => b.Color(3) == b.Color(2) && b.Color(2) == b.Color(1) && b.Color(1) * (b.C(1) - b.C(2)) > 0 && b.Color(2) * (b.C(2) - b.C(3)) > 0 && b.Color(0) == -b.Color(1) && b.Color(0) * (b.C(0) - b.O(3)) > 0 ? b.Color(1) : 0);

        public static RetCode ThreeOutside<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.Color(1) == -b.Color(2) && b.Inside(2, 1) && b.Body(1) > b.Body(2) && b.Color(0) == b.Color(1) && b.Color(0) * (b.C(0) - b.C(1)) > 0 ? b.Color(0) : 0);

        public static RetCode ThreeStarsInSouth<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.B(1) && b.B(0) && b.Long(2) && b.Body(1) < b.Body(2) && b.Body(0) < b.Body(1) && b.L(1) > b.L(2) && b.L(0) >= b.L(1) ? 1 : 0);

        public static RetCode ThreeWhiteSoldiers<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.W(1) && b.W(0) && b.Long(1) && b.Long(0) && b.C(1) > b.C(2) && b.C(0) > b.C(1) ? 1 : 0);

        /// <summary>
        /// optInPenetration is used as given with no range check in this and the other penetration
        /// patterns. TA-Lib rejects a negative penetration with an error code.
        /// </summary>
        public static RetCode AbandonedBaby<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b =>
                !b.Long(2) || !b.Doji(1) ? 0
                : b.B(2) && b.H(1) < b.L(2) && b.W(0) && b.L(0) > b.H(1) && b.C(0) > b.C(2) + b.Body(2) * P(optInPenetration) ? 1
                : b.W(2) && b.L(1) > b.H(2) && b.B(0) && b.H(0) < b.L(1) && b.C(0) < b.C(2) - b.Body(2) * P(optInPenetration) ? -1 : 0);

        public static RetCode AdvanceBlock<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.W(1) && b.W(0) && b.C(1) > b.C(2) && b.C(0) > b.C(1) && b.Body(1) < b.Body(2) && b.Body(0) < b.Body(1) ? -1 : 0);

        public static RetCode BeltHold<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Long(0) && b.Tiny(b.W(0) ? b.Dn(0) : b.Up(0), 0) ? b.Color(0) : 0);

        public static RetCode Breakaway<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 5, b => b.Long(4) && b.Color(3) == b.Color(4) && b.Gap(4, 3) == b.Color(4) && b.Color(0) == -b.Color(4) && b.Color(4) * (b.C(0) - b.O(3)) < 0 && b.Color(4) * (b.C(0) - b.C(4)) > 0 ? b.Color(0) : 0);

        public static RetCode ClosingMarubozu<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Long(0) && b.Tiny(b.W(0) ? b.Up(0) : b.Dn(0), 0) ? b.Color(0) : 0);

        public static RetCode ConcealingBabySwallow<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 4, b => b.B(3) && b.B(2) && b.B(1) && b.B(0) && b.Marubozu(3) && b.Marubozu(2) && b.O(1) < b.C(2) && b.H(1) > b.C(2) && b.H(0) >= b.H(1) && b.L(0) <= b.L(1) ? 1 : 0);

        public static RetCode Counterattack<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Long(1) && b.Long(0) && b.Color(0) == -b.Color(1) && b.Near(b.C(0), b.C(1), 0) ? b.Color(0) : 0);

        public static RetCode DarkCloudCover<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.W(1) && b.Long(1) && b.B(0) && b.O(0) > b.H(1) && b.C(0) < b.C(1) - b.Body(1) * P(optInPenetration) && b.C(0) > b.O(1) ? -1 : 0);

        public static RetCode Doji<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Doji(0) ? 1 : 0);

        public static RetCode DojiStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Long(1) && b.Doji(0) && b.Gap(1, 0) == b.Color(1) ? -b.Color(1) : 0);

        public static RetCode EveningDojiStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.Long(2) && b.Doji(1) && b.GapUp(2, 1) && b.B(0) && b.C(0) < b.C(2) - b.Body(2) * P(optInPenetration) ? -1 : 0);

        public static RetCode EveningStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.Long(2) && b.Short(1) && b.GapUp(2, 1) && b.B(0) && b.C(0) < b.C(2) - b.Body(2) * P(optInPenetration) ? -1 : 0);

        public static RetCode GapSideBySideWhiteLines<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(1) && b.W(0) && b.Gap(2, 1) != 0 && b.Gap(2, 0) == b.Gap(2, 1) && b.Near(b.O(0), b.O(1), 0) && b.Near(b.Body(0), b.Body(1), 0) ? b.Gap(2, 1) : 0);

        public static RetCode GravestoneDoji<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Doji(0) && b.Tiny(b.Dn(0), 0) && !b.Tiny(b.Up(0), 0) ? 1 : 0);

        public static RetCode Hammer<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Short(0) && b.Dn(0) > b.Body(0) * 2 && b.Tiny(b.Up(0), 0) && b.L(0) <= b.L(1) ? 1 : 0);

        public static RetCode HangingMan<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Short(0) && b.Dn(0) > b.Body(0) * 2 && b.Tiny(b.Up(0), 0) && b.H(0) >= b.H(1) ? -1 : 0);

        public static RetCode HighWave<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Short(0) && b.Up(0) > b.Body(0) * 3 && b.Dn(0) > b.Body(0) * 3 && b.LongShadow(b.Up(0), 0) && b.LongShadow(b.Dn(0), 0) ? b.Color(0) : 0);

        public static RetCode Hikkake<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => !b.InsideBar(1, 2) ? 0 : b.H(0) < b.H(1) && b.L(0) < b.L(1) ? 1 : b.H(0) > b.H(1) && b.L(0) > b.L(1) ? -1 : 0);

        public static RetCode HikkakeModified<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 4, b => !(b.InsideBar(2, 3) && b.InsideBar(1, 2)) ? 0 : b.H(0) < b.H(1) && b.L(0) < b.L(1) ? 1 : b.H(0) > b.H(1) && b.L(0) > b.L(1) ? -1 : 0);

        public static RetCode HomingPigeon<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.B(0) && b.Short(0) && b.Inside(0, 1) ? 1 : 0);

        public static RetCode IdenticalThreeCrows<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.B(1) && b.B(0) && b.C(1) < b.C(2) && b.C(0) < b.C(1) && b.Near(b.O(1), b.C(2), 1) && b.Near(b.O(0), b.C(1), 0) ? -1 : 0);

        public static RetCode InNeck<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.W(0) && b.O(0) < b.L(1) && b.C(0) >= b.C(1) && b.C(0) <= b.C(1) + b.Body(1) * 0.1 ? -1 : 0);

        public static RetCode InvertedHammer<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Short(0) && b.Up(0) > b.Body(0) * 2 && b.Tiny(b.Dn(0), 0) && b.GapDown(1, 0) ? 1 : 0);

        public static RetCode Kicking<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Marubozu(1) && b.Marubozu(0) && b.Color(0) == -b.Color(1) && (b.W(0) ? b.L(0) > b.H(1) : b.H(0) < b.L(1)) ? b.Color(0) : 0);

        public static RetCode KickingByLength<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Marubozu(1) && b.Marubozu(0) && b.Color(0) == -b.Color(1) && (b.W(0) ? b.L(0) > b.H(1) : b.H(0) < b.L(1)) ? (b.Body(0) > b.Body(1) ? b.Color(0) : b.Color(1)) : 0);

        public static RetCode LadderBottom<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 5, b => b.B(4) && b.B(3) && b.B(2) && b.B(1) && b.C(3) < b.C(4) && b.C(2) < b.C(3) && !b.Tiny(b.Up(1), 1) && b.W(0) && b.O(0) > b.O(1) ? 1 : 0);

        public static RetCode LongLeggedDoji<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Doji(0) && (b.LongShadow(b.Up(0), 0) || b.LongShadow(b.Dn(0), 0)) ? 1 : 0);

        public static RetCode LongLine<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Long(0) && b.Up(0) < b.Body(0) * 0.25 && b.Dn(0) < b.Body(0) * 0.25 ? b.Color(0) : 0);

        public static RetCode Marubozu<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Marubozu(0) ? b.Color(0) : 0);

        public static RetCode MatchingLow<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.B(0) && b.Near(b.C(0), b.C(1), 0) ? 1 : 0);

        public static RetCode MatHold<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 5, b => b.W(4) && b.Long(4) && b.GapUp(4, 3) && b.Short(3) && b.Short(2) && b.Short(1) && Math.Min(b.C(3), Math.Min(b.C(2), b.C(1))) > b.C(4) - b.Body(4) * P(optInPenetration) && b.W(0) && b.C(0) > Math.Max(b.H(3), Math.Max(b.H(2), b.H(1))) ? 1 : 0);

        public static RetCode MorningDojiStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.Long(2) && b.Doji(1) && b.GapDown(2, 1) && b.W(0) && b.C(0) > b.C(2) + b.Body(2) * P(optInPenetration) ? 1 : 0);

        public static RetCode MorningStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange, T optInPenetration) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.Long(2) && b.Short(1) && b.GapDown(2, 1) && b.W(0) && b.C(0) > b.C(2) + b.Body(2) * P(optInPenetration) ? 1 : 0);

        public static RetCode OnNeck<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.W(0) && b.O(0) < b.L(1) && b.Near(b.C(0), b.L(1), 0) ? -1 : 0);

        public static RetCode PiercingLine<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.W(0) && b.Long(0) && b.O(0) < b.L(1) && b.C(0) > b.C(1) + b.Body(1) * 0.5 && b.C(0) < b.O(1) ? 1 : 0);

        public static RetCode RickshawMan<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Doji(0) && b.LongShadow(b.Up(0), 0) && b.LongShadow(b.Dn(0), 0) && Math.Abs(b.Up(0) - b.Dn(0)) <= b.Rng(0) * 0.2 ? 1 : 0);

        public static RetCode RisingFallingThreeMethods<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 5, b => b.Long(4) && b.Short(3) && b.Short(2) && b.Short(1) && Math.Max(b.H(3), Math.Max(b.H(2), b.H(1))) < b.H(4) && Math.Min(b.L(3), Math.Min(b.L(2), b.L(1))) > b.L(4) && b.Color(0) == b.Color(4) && b.Color(4) * (b.C(0) - b.C(4)) > 0 ? b.Color(4) : 0);

        public static RetCode SeparatingLines<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Color(0) == -b.Color(1) && b.Long(0) && b.Near(b.O(0), b.O(1), 0) ? b.Color(0) : 0);

        public static RetCode ShootingStar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.Short(0) && b.Up(0) > b.Body(0) * 2 && b.Tiny(b.Dn(0), 0) && b.GapUp(1, 0) ? -1 : 0);

        public static RetCode ShortLine<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Short(0) && !b.Doji(0) && b.Up(0) < b.AvgRng(0) * 0.25 && b.Dn(0) < b.AvgRng(0) * 0.25 ? b.Color(0) : 0);

        public static RetCode SpinningTop<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Short(0) && !b.Doji(0) && b.Up(0) > b.Body(0) && b.Dn(0) > b.Body(0) ? b.Color(0) : 0);

        public static RetCode Stalled<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.W(1) && b.W(0) && b.Long(2) && b.Long(1) && b.Short(0) && b.C(1) > b.C(2) && b.C(0) > b.C(1) && b.Near(b.O(0), b.C(1), 0) ? -1 : 0);

        public static RetCode StickSandwich<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.W(1) && b.B(0) && b.L(1) > b.C(2) && b.Near(b.C(0), b.C(2), 0) ? 1 : 0);

        public static RetCode TakuriLine<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 1, b => b.Doji(0) && b.Tiny(b.Up(0), 0) && b.Dn(0) > b.AvgRng(0) ? 1 : 0);

        public static RetCode TasukiGap<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.Gap(2, 1) != 0 && b.Color(1) == b.Gap(2, 1) && b.Color(0) == -b.Color(1) && b.O(0) > b.Bot(1) && b.O(0) < b.Top(1) && b.Gap(2, 0) == b.Gap(2, 1) ? b.Gap(2, 1) : 0);

        public static RetCode Thrusting<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 2, b => b.B(1) && b.Long(1) && b.W(0) && b.O(0) < b.L(1) && b.C(0) > b.C(1) + b.Body(1) * 0.1 && b.C(0) < b.C(1) + b.Body(1) * 0.5 ? -1 : 0);

        public static RetCode Tristar<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => !(b.Doji(2) && b.Doji(1) && b.Doji(0)) ? 0 : b.GapUp(2, 1) && b.Top(0) < b.Top(1) ? -1 : b.GapDown(2, 1) && b.Bot(0) > b.Bot(1) ? 1 : 0);

        public static RetCode UniqueThreeRiver<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.B(2) && b.Long(2) && b.B(1) && b.Inside(1, 2) && b.L(1) < b.L(2) && b.W(0) && b.Short(0) && b.C(0) < b.C(1) ? 1 : 0);

        public static RetCode UpsideGapTwoCrows<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.W(2) && b.Long(2) && b.B(1) && b.GapUp(2, 1) && b.B(0) && b.O(0) > b.O(1) && b.C(0) < b.C(1) && b.C(0) > b.C(2) ? -1 : 0);

        public static RetCode UpDownSideGapThreeMethods<T>(ReadOnlySpan<T> open, ReadOnlySpan<T> high, ReadOnlySpan<T> low, ReadOnlySpan<T> close, Range inRange, Span<int> outInteger, out Range outRange) where T : IFloatingPointIeee754<T> =>
            Scan(open, high, low, close, outInteger, out outRange, 3, b => b.Color(2) == b.Color(1) && b.Gap(2, 1) == b.Color(1) && b.Color(0) == -b.Color(1) && b.O(0) > b.Bot(1) && b.O(0) < b.Top(1) && b.C(0) > b.Bot(2) && b.C(0) < b.Top(2) ? b.Color(1) : 0);
    }
}
