/*
 * Turns one per-second tick row plus the minute-candle series into fixed-length input vectors: 26
 * values for an entry model and 13 for an exit model. The same class holds that model pair in
 * static fields shared by every instance. The constructor resolves column positions once, and
 * ComputeEntry and ComputeExit read only those positions; a missing column reads as 0. Models come
 * either from SetDeployed or from a lazy file search run by TryLoadEntry and TryLoadExit, and all
 * of these, plus Reload, serialize on LoadLock. Each vector ends in Quantize, so the model sees
 * float-precision, finite values.
 */
using System;
using System.IO;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Strategy;

namespace TaldeTo.Engine.ML;

/// <summary>
/// 오토파일럿 판단 — 진입/청산 LightGBM 모델 쌍과 그 입력 피처 계산.
/// 진입 전 26개 (호가/잔량, 체결강도/등락율/고저율/매수·매도금액/최고매수금액,
/// 초 단위 수익률, 마지막 분봉 OHLC, 09:30 이전 대비 갭, 분봉 수익률/실현변동성,
/// 체결가 변동계수, 당일거래대금 각도), 보유 중 재판단 13개.
/// </summary>
public sealed class AutopilotGate
{
    /// <summary>
    /// Span sizes callers must supply: ComputeEntry writes slots 0..25 and ComputeExit writes slots
    /// 0..12.
    /// </summary>
    public const int EntryFeatureCount = 26;
    public const int ExitFeatureCount = 13;
    private static LightGbmModel? _entry;
    private static LightGbmModel? _exit;
    /// <summary>
    /// True once loading is settled, either by a file search or by a deployment; while it is true,
    /// EnsureLoaded does nothing, even if one side is still null.
    /// </summary>
    private static bool _tried;
    private static readonly object LoadLock = new();

    // 재시작 없는 핫스왑 — 모델 파일을 덮어쓴 뒤 호출하면 다음 조회부터 파일을 다시 읽는다.
    public static void Reload()
    {
        // Clearing both models and the flag makes the next TryLoad call repeat the file search,
        // and a deployed pair is dropped as well.
        lock (LoadLock) { _entry = null; _exit = null; _tried = false; }
    }

    /// <summary>
    /// 배포 — 진입/청산 모델을 잠금 안에서 함께 치환한다. null 은 해당 면을 유지하며,
    /// 이후 파일 로딩은 시도하지 않는다.
    /// </summary>
    public static void SetDeployed(LightGbmModel? entry, LightGbmModel? exit)
    {
        lock (LoadLock)
        {
            // A null argument leaves that side as it was, so one side can be replaced on its own.
            if (entry != null) _entry = entry;
            if (exit != null) _exit = exit;
            // Without this flag, a later TryLoad call would search the files and could fill a side
            // that was left null.
            _tried = true;
        }
    }

    /// <summary>면 단위 로딩 — 첫 호출 때 한 번 파일을 찾는다.</summary>
    public static LightGbmModel? TryLoadEntry() { lock (LoadLock) { EnsureLoaded(); return _entry; } }
    public static LightGbmModel? TryLoadExit() { lock (LoadLock) { EnsureLoaded(); return _exit; } }

    // 실행 디렉터리부터 상위로 올라가며 src/TaldeTo.Engine/ML 의 모델 파일을 찾는다.
    private static void EnsureLoaded()
    {
        // Lock-free early exit. The TryLoad callers already hold LoadLock, and C# monitors let the
        // same thread re-enter it.
        if (_tried) return;
        lock (LoadLock)
        {
            if (_tried) return;
            // Walks from the executable's directory toward the root and stops once both sides are
            // found. Because of ??=, the nearest directory holding a file wins, and the two files
            // may come from different levels.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null && (_entry == null || _exit == null); dir = dir.Parent)
            {
                var src = Path.Combine(dir.FullName, "src", "TaldeTo.Engine", "ML");
                _entry ??= TryFile(Path.Combine(src, "entry_mfe26.txt"));
                _exit ??= TryFile(Path.Combine(src, "exit_hold13.txt"));
            }
            // Set even when nothing was found, so a missing file is not looked for again until
            // Reload.
            _tried = true;
        }
    }
    private static LightGbmModel? TryFile(string p)
    {
        // Any read or parse exception becomes null, so that side simply stays empty.
        try { return File.Exists(p) ? LightGbmModel.LoadFromFile(p) : null; }
        catch { return null; }
    }

    /// <summary>판단 구간 — 09:30:00 이상 16:00:00 미만.</summary>
    public static bool InRthDomain(long hhmmss) => hhmmss >= 93000L && hhmmss < 160000L;

    /// <summary>
    /// Column positions in the per-second series, or -1 when the factor index lacks the name; the
    /// _m fields index the minute series.
    /// </summary>
    private readonly int _iPrice, _iAsk1, _iBid1, _iAskQ1, _iBidQ1, _iTotAsk, _iTotBid;
    private readonly int _iStrength, _iChg, _iHlMid, _iHlRange, _iDayBuy, _iDaySell, _iMaxBuy, _iDayAmt;
    private readonly int _mCandleOpen, _mCandleHigh, _mCandleLow, _mPrice;

    public AutopilotGate(FactorIndex secFindex, FactorIndex minFindex)
    {
        // Missing names map to -1, which Cell turns into 0 instead of throwing.
        int Idx(FactorIndex fx, string n) => fx.Contains(n) ? fx[n] : -1;
        _iPrice = Idx(secFindex, "Price");
        _iAsk1 = Idx(secFindex, "Ask1"); _iBid1 = Idx(secFindex, "Bid1");
        _iAskQ1 = Idx(secFindex, "AskSize1"); _iBidQ1 = Idx(secFindex, "BidSize1");
        _iTotAsk = Idx(secFindex, "TotalAskSize"); _iTotBid = Idx(secFindex, "TotalBidSize");
        _iStrength = Idx(secFindex, "Strength"); _iChg = Idx(secFindex, "ChangePct");
        _iHlMid = Idx(secFindex, "HlMidPct"); _iHlRange = Idx(secFindex, "HlRangePct");
        _iDayBuy = Idx(secFindex, "DayBuyAmt"); _iDaySell = Idx(secFindex, "DaySellAmt");
        _iMaxBuy = Idx(secFindex, "MaxBuyAmt"); _iDayAmt = Idx(secFindex, "DayAmount");
        _mCandleOpen = Idx(minFindex, "CandleOpen"); _mCandleHigh = Idx(minFindex, "CandleHigh");
        _mCandleLow = Idx(minFindex, "CandleLow"); _mPrice = Idx(minFindex, "Price");
    }

    private static double Cell(TickSeries s, int row, int col) => col < 0 ? 0.0 : s.At(row, col);

    /// <summary>진입 26개를 feat 스팬에 채운다.</summary>
    public void ComputeEntry(TickSeries sec, int row, MinuteSeries minute, Span<double> feat)
    {
        double ask = Cell(sec, row, _iAsk1), bid = Cell(sec, row, _iBid1), last = Cell(sec, row, _iPrice);
        double askq = Cell(sec, row, _iAskQ1), bidq = Cell(sec, row, _iBidQ1);
        double totAsk = Cell(sec, row, _iTotAsk), totBid = Cell(sec, row, _iTotBid);
        double buyAmt = Cell(sec, row, _iDayBuy), sellAmt = Cell(sec, row, _iDaySell);
        double maxBuy = Cell(sec, row, _iMaxBuy);

        // Last minute row, which may be the candle still forming. It is -1 when there are no rows;
        // the candle values then fall back to the last price, so slots 14 to 16 come out 0.
        int mr = minute.Rows - 1;
        double mOpen = mr >= 0 ? Cell(minute.Series, mr, _mCandleOpen) : last;
        double mHigh = mr >= 0 ? Cell(minute.Series, mr, _mCandleHigh) : last;
        double mLow = mr >= 0 ? Cell(minute.Series, mr, _mCandleLow) : last;
        // The floor stops a flat candle (high == low) from dividing by zero; with every price at
        // 100, slot 14 is 0 / 1e-9 = 0.
        double mRange = Math.Max(mHigh - mLow, 1e-9);
        double mPrev = mr > 0 ? Cell(minute.Series, mr - 1, _mPrice) : 0.0;

        feat[0] = SpreadBp(ask, bid);
        // Top-of-book imbalance in [-1, 1]: bid size 300 and ask size 100 give 200/400 = 0.5, and
        // an empty book gives 0.
        feat[1] = (bidq - askq) / Math.Max(bidq + askq, 1e-9);
        feat[2] = (totBid - totAsk) / Math.Max(totBid + totAsk, 1e-9);
        feat[3] = bidq / Math.Max(totBid, 1e-9);
        feat[4] = askq / Math.Max(totAsk, 1e-9);
        feat[5] = Cell(sec, row, _iStrength);
        feat[6] = Cell(sec, row, _iChg);
        feat[7] = Cell(sec, row, _iHlMid);
        feat[8] = Cell(sec, row, _iHlRange);
        feat[9] = (buyAmt - sellAmt) / Math.Max(buyAmt + sellAmt, 1e-9);
        // Last price relative to the max-buy amount field; 0 when that field is zero or missing.
        feat[10] = maxBuy > 0 ? last / Math.Max(maxBuy, 1e-9) : 0.0;
        // 10, 30 and 60 are seconds looked back by timestamp, not rows.
        feat[11] = RetBack(sec, row, 10, last);
        feat[12] = RetBack(sec, row, 30, last);
        feat[13] = RetBack(sec, row, 60, last);
        // Slots 14 to 16 place the last price within the last candle as fractions of its range,
        // treating the last price as the close.
        feat[14] = (last - mOpen) / mRange;
        feat[15] = (mHigh - Math.Max(mOpen, last)) / mRange;
        feat[16] = (Math.Min(mOpen, last) - mLow) / mRange;
        // Return against the previous minute row's price; 0 when that row is missing or its price
        // is not positive.
        feat[17] = mPrev > 0 ? last / mPrev - 1.0 : 0.0;
        // Unlike the other returns, this gap is scaled ×100.
        feat[18] = PmGap(sec, row, last);
        feat[19] = RetMin(minute, mr, 3, last);
        feat[20] = RetMin(minute, mr, 5, last);
        feat[21] = RetMin(minute, mr, 10, last);
        feat[22] = Vol10m(minute, mr);
        feat[23] = RollingCv(sec, row, 60);
        feat[24] = RollingCv(sec, row, 300);
        feat[25] = AngleAmt60(sec, row);

        Quantize(feat, EntryFeatureCount);
    }

    /// <summary>보유 중 재판단 13개. peak ≥ pnl 은 호출부가 갱신한다.</summary>
    public void ComputeExit(TickSeries sec, int row, MinuteSeries minute, double holdSec, double pnlRawPct, double peakRawPct, Span<double> feat)
    {
        double ask = Cell(sec, row, _iAsk1), bid = Cell(sec, row, _iBid1), last = Cell(sec, row, _iPrice);
        double askq = Cell(sec, row, _iAskQ1), bidq = Cell(sec, row, _iBidQ1);
        int mr = minute.Rows - 1;

        feat[0] = holdSec;
        // raw 값 — 수수료 공제 전 수익률
        feat[1] = pnlRawPct;
        feat[2] = peakRawPct;
        // Giveback from the peak, which relies on the caller keeping peak ≥ pnl: peak 2.0 and pnl
        // 0.5 give 1.5.
        feat[3] = peakRawPct - pnlRawPct;
        feat[4] = RetBack(sec, row, 10, last);
        feat[5] = RetBack(sec, row, 30, last);
        feat[6] = RetBack(sec, row, 60, last);
        feat[7] = RollingCv(sec, row, 60);
        feat[8] = Vol10m(minute, mr);
        feat[9] = SpreadBp(ask, bid);
        feat[10] = Cell(sec, row, _iStrength);
        feat[11] = (bidq - askq) / Math.Max(bidq + askq, 1e-9);
        feat[12] = Cell(sec, row, _iChg);

        Quantize(feat, ExitFeatureCount);
    }

    /// <summary>
    /// numpy float32 캐스팅 + nan_to_num 대응 — 모델 입력 직전에 float 정밀도로 자르고 NaN/무한대는 0 으로 둔다.
    /// </summary>
    private static void Quantize(Span<double> feat, int n)
    {
        for (int i = 0; i < n; i++)
        {
            // A value beyond float range casts to infinity and so becomes 0, the same as NaN.
            float f = (float)feat[i];
            feat[i] = float.IsNaN(f) || float.IsInfinity(f) ? 0.0 : f;
        }
    }

    private static double SpreadBp(double ask, double bid)
    {
        double m = (ask + bid) / 2.0;
        // Spread in basis points of the mid price: ask 10050 and bid 10000 give 50/10025×10000 ≈
        // 49.9. A non-positive mid gives the fixed value 99000.
        return (m > 0.0 ? (ask - bid) / Math.Max(m, 1e-9) : 9.9) * 10000.0;
    }

    /// <summary>k초 전 가격 대비 수익률 — 시각 기준의 이진 탐색으로 k초 전 이후 첫 행을 찾는다 (행 순번이 아닌 시간 기반 참조).</summary>
    private double RetBack(TickSeries sec, int row, int k, double last)
    {
        if (_iPrice < 0) return 0.0;
        var times = sec.Col(0);
        // Assumes column 0 holds ascending timestamps up to row. The search finds the first row in
        // [0, row] whose time is at or after target.
        var target = ParseTime((long)times[row]).AddSeconds(-k);
        int lo = 0, hi = row;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (ParseTime((long)times[mid]) < target) lo = mid + 1; else hi = mid;
        }
        // At 09:31:00 with k = 10, the target is 09:30:50. If every earlier row is before the
        // target, lo ends at row and the return is 0.
        double back = sec.At(lo, _iPrice);
        return back > 0.0 ? last / back - 1.0 : 0.0;
    }

    private double PmGap(TickSeries sec, int row, double last)
    {
        if (_iPrice < 0) return 0.0;
        var times = sec.Col(0);
        long t = (long)times[row];
        // Timestamps of 14 or more digits carry six time digits and shorter ones carry five. day
        // strips those digits, and pm rebuilds that day's 09:30:00 key in the same layout.
        long day = t >= 10000000000000L ? t / 1000000L : t / 100000L;
        long pm = t >= 10000000000000L ? day * 1000000L + 93000L : day * 100000L + 93000L;
        // Finds the first row in 0..row at or after pm; lo ends at row + 1 when every row is
        // earlier.
        int lo = 0, hi = row + 1;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if ((long)times[mid] < pm) lo = mid + 1; else hi = mid;
        }
        int first = lo - 1;   // pm 이상 중 첫 행의 직전 = pm 이전 마지막
        if (first < 0) return 0.0;
        long fd = (long)times[first];
        // A row from an earlier day does not count, so having no pre-09:30 tick today gives 0.
        if ((fd >= 10000000000000L ? fd / 1000000L : fd / 100000L) != day) return 0.0;
        double prev = sec.At(first, _iPrice);
        // With prev 10000 and last 10300, the result is 3.0.
        return prev > 0.0 ? (last / prev - 1.0) * 100.0 : 0.0;
    }

    private double RetMin(MinuteSeries minute, int m, int k, double last)
    {
        // k counts minute rows back from m, the possibly still-forming last row.
        int idx = m - k;
        if (idx < 0 || _mPrice < 0) return 0.0;
        double back = Cell(minute.Series, idx, _mPrice);
        return back > 0.0 ? last / back - 1.0 : 0.0;
    }

    /// <summary>10분 실현변동성 — 분봉 종가 수익률의 모표준편차.</summary>
    private double Vol10m(MinuteSeries minute, int m)
    {
        int m1 = m - 1;                                  // 마지막 "완결된" 분봉 (현재 형성 중인 행 제외)
        // Needs m1 ≥ 3, which means at least five minute rows and at least three returns.
        if (m1 < 3 || _mPrice < 0) return 0.0;
        // At most 10 returns end at row m1: m = 15 gives m1 = 14, start = 4 and n = 10, so n never
        // overruns the 10-slot buffer.
        int start = Math.Max(0, m1 - 10);
        int n = m1 - start;
        Span<double> rets = stackalloc double[10];
        double sum = 0.0;
        for (int i = 0; i < n; i++)
        {
            double prev = Cell(minute.Series, start + i, _mPrice);
            double next = Cell(minute.Series, start + i + 1, _mPrice);
            rets[i] = (next - prev) / Math.Max(prev, 1e-9);
            sum += rets[i];
        }
        double mean = sum / n;
        double v = 0.0;
        for (int i = 0; i < n; i++) { double d = rets[i] - mean; v += d * d; }
        return Math.Sqrt(v / n);
    }

    /// <summary>롤링 창 체결가 변동계수 (%): 최근 w행 체결가의 std(pop)/mean.</summary>
    private double RollingCv(TickSeries sec, int row, int w)
    {
        // Needs w full rows ending at row; with w = 60 and row 59 it uses rows 0..59.
        if (_iPrice < 0 || row + 1 < w) return 0.0;
        var px = sec.Col(_iPrice);
        double mean = 0.0;
        for (int k = row - w + 1; k <= row; k++) mean += px[k];
        mean /= w;
        double ss = 0.0;
        for (int k = row - w + 1; k <= row; k++) { double d = px[k] - mean; ss += d * d; }
        double sd = Math.Sqrt(ss / w);
        // Result is a percentage: mean 10000 and sd 20 give 0.2. A non-positive mean gives 0.
        return mean > 0 && double.IsFinite(sd) ? sd / Math.Max(mean, 1e-9) * 100.0 : 0.0;
    }

    /// <summary>당일거래대금 60행 각도 (atan2(Δamt×0.01, 60)·(180/π)).</summary>
    private double AngleAmt60(TickSeries sec, int row)
    {
        // The window is 60 rows, not 60 seconds, and the first 60 rows give 0.
        if (_iDayAmt < 0 || row < 60) return 0.0;
        // A change of 6000 in the day amount gives atan2(60, 60) = 45°, and a falling amount gives
        // a negative angle.
        return Math.Atan2((sec.At(row, _iDayAmt) - sec.At(row - 60, _iDayAmt)) * 0.01, 60) * (180.0 / Math.PI);
    }

    private static DateTime ParseTime(long index)
    {
        long hhmmss, ymd;
        // Uses the same layout rule as PmGap; date parts that are out of range make the DateTime
        // constructor throw.
        if (index >= 10000000000000L) { ymd = index / 1000000L; hhmmss = index % 1000000L; }
        else { ymd = index / 100000L; hhmmss = index % 100000L; }
        return new DateTime((int)(ymd / 10000L), (int)(ymd / 100 % 100), (int)(ymd % 100),
            (int)(hhmmss / 10000L), (int)(hhmmss / 100 % 100), (int)(hhmmss % 100));
    }
}
