using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Dsl;

/// <summary>
/// 백테스트 전략 DSL 컨텍스트.
///
/// - 팩터 함수(현재가N, 최고현재가, 연속상승 …)는 행 인덱스 방식으로 평가한다.
///   행 i의 값은 <c>TickSeries.At(i, col)</c>로 읽는다.
/// - 미리 계산된 이동평균/기간집계 팩터가 있으면(<c>_smaList</c>/<c>_avgList</c>) 그 열을 쓰고,
///   없으면 구간을 직접 계산한다.
/// </summary>
public sealed class StrategyDslContext : IDslContext
{
    private readonly TickSeries _data;
    private readonly FactorIndex _findex;
    private readonly HashSet<int> _smaList;
    private readonly HashSet<int> _avgList;
    private readonly int _maRoundUnit;      // 이동평균 라운딩 자리수
    private readonly double _anglePctCf;     // 등락율각도 보정계수
    private readonly double _angleDtmCf;     // 거래대금각도 보정계수

    // ── 현재 행 상태 ──
    private int _row;         // 현재 행 인덱스
    private int _tickCount;   // 현재까지 틱 횟수
    private long _index;      // 현재 행의 시각 정수
    // 엔진 변수(주문/호가/포지션)
    private readonly Dictionary<string, object> _engineVars = new();

    /// <summary>전략의 한 틱 평가 결과 신호. 엔진은 행마다 이 플래그를 읽는다.</summary>
    public bool BuySignaled { get; private set; }
    public bool SellSignaled { get; private set; }

    // 한글 변수명 → 내부키. 트레이더가 한글 변수로 넣은 조건문도 동일하게 평가된다.
    private static readonly Dictionary<string, string> VariableAliases = BuildVariableAliases();

    private static Dictionary<string, string> BuildVariableAliases()
    {
        var m = new Dictionary<string, string>
        {
            ["현재가"] = "Price", ["시가"] = "OpenPrice", ["고가"] = "HighPrice", ["저가"] = "LowPrice",
            ["등락율"] = "ChangePct", ["당일거래대금"] = "DayAmount", ["체결강도"] = "Strength",
            ["초당매수수량"] = "BuyVol", ["초당매도수량"] = "SellVol", ["초당거래대금"] = "TradeAmount",
            ["초당매수금액"] = "BuyAmt", ["초당매도금액"] = "SellAmt",
            ["고저평균대비등락율"] = "HlMidPct", ["저가대비고가등락율"] = "HlRangePct",
            ["당일매수금액"] = "DayBuyAmt", ["최고매수금액"] = "MaxBuyAmt", ["최고매수가격"] = "MaxBuyPrice",
            ["당일매도금액"] = "DaySellAmt", ["최고매도금액"] = "MaxSellAmt", ["최고매도가격"] = "MaxSellPrice",
            ["총매도잔량"] = "TotalAskSize", ["총매수잔량"] = "TotalBidSize",
            ["매도총잔량"] = "TotalAskSize", ["매수총잔량"] = "TotalBidSize",
            ["매도단계수"] = "AskLevels", ["매수단계수"] = "BidLevels", ["관심종목"] = "InUniverse",
            ["시분초"] = "HhmmSs", ["데이터길이"] = "DataLength", ["체결시간"] = "TradeTime",
            ["분당매수수량"] = "BuyVol_1m", ["분당매도수량"] = "SellVol_1m", ["분당거래대금"] = "TradeAmount_1m",
            ["분당매수금액"] = "BuyAmt_1m", ["분당매도금액"] = "SellAmt_1m",
            ["분봉시가"] = "CandleOpen", ["분봉고가"] = "CandleHigh", ["분봉저가"] = "CandleLow",
            ["수익률"] = "ProfitPct", ["수익금"] = "ProfitAmount", ["최고수익률"] = "MaxProfitPct",
            ["최저수익률"] = "MinProfitPct", ["보유시간"] = "HoldTime", ["보유수량"] = "PositionQty",
            ["매수단가"] = "EntryPrice", ["포지션"] = "Position",
            ["매수분할횟수"] = "BuySplitCount", ["매도분할횟수"] = "SellSplitCount",
        };
        // Generates the order-book aliases for levels 1 through 10, four names per level.
        for (int k = 1; k <= 10; k++)
        {
            m[$"매도호가{k}"] = $"Ask{k}";
            m[$"매수호가{k}"] = $"Bid{k}";
            m[$"매도잔량{k}"] = $"AskSize{k}";
            m[$"매수잔량{k}"] = $"BidSize{k}";
        }
        return m;
    }

    public StrategyDslContext(TickSeries data, FactorIndex findex,
        IEnumerable<int> smaList, IEnumerable<int> avgList, int maRoundUnit,
        double anglePctCf, double angleDtmCf)
    {
        _data = data; _findex = findex;
        // The period lists are copied into sets, so later changes to the caller's sequences have
        // no effect.
        _smaList = new(smaList); _avgList = new(avgList);
        _maRoundUnit = maRoundUnit; _anglePctCf = anglePctCf; _angleDtmCf = angleDtmCf;
    }

    /// <summary>
    /// 현재 행 상태 지정 — 엔진이 행마다 호출하며, 매수/매도 신호 플래그를 초기화한다.
    /// </summary>
    public void SetRow(int row, long index)
    {
        // The tick count is one more than the row index. All history guards compare against this
        // count.
        _row = row; _tickCount = row + 1; _index = index;
        BuySignaled = false; SellSignaled = false;
    }

    /// <summary>엔진이 주입하는 실시간 변수(Ask1/Bid1/Position/…)를 설정.</summary>
    public void SetEngineVar(string name, object value) => _engineVars[name] = value;

    private StrategyDslContext? _minCtx;
    /// <summary>1분 프레임 컨텍스트 —「…_1m」 변수/함수는 이 객체에서 평가된다.</summary>
    public void AttachMinute(StrategyDslContext minCtx) => _minCtx = minCtx;

    public bool TryGetVariable(string name, out object value)
    {
        // 별칭(한글 변수) 해석 후 내부 키로 조회
        var n = VariableAliases.GetValueOrDefault(name, name);
        // 엔진이 공급하는 변수(Ask1/Bid1/Position …)가 최우선
        if (_engineVars.TryGetValue(n, out value) || _engineVars.TryGetValue(name, out value)) return true;
        // _1m 변수는 1분 컨텍스트에서, _1s 변수는 이 컨텍스트에서 접미사를 떼고 해석
        if (n.EndsWith("_1m", StringComparison.Ordinal))
            return _minCtx != null ? _minCtx.TryGetVariable(n[..^3], out value) : Null(out value);
        if (n.EndsWith("_1s", StringComparison.Ordinal))
            return TryGetVariable(n[..^3], out value);
        switch (n)
        {
            case "HhmmSs":
                value = (double)HmsOf(_index); return true;
            case "DataLength":
                value = (double)_tickCount; return true;
            // 행 시각 원시값 — HhmmSs의 정규화 전 버전
            case "TradeTime":
                value = (double)_index; return true;
        }
        // 팩터 열은 현재 행의 값
        if (_findex.Contains(n)) { value = _data.At(_row, _findex[n]); return true; }
        // Names not found locally fall through to the minute context. After that, order-book names
        // default to 0.
        if (_minCtx != null && _minCtx.TryGetVariable(n, out value)) return true; // 1분봉 요약/파생 변수
        // 값이 없는 호가/잔량/시총 변수는 0
        if (n.StartsWith("Ask", StringComparison.Ordinal) || n.StartsWith("Bid", StringComparison.Ordinal)
            || n is "TotalAskSize" or "TotalBidSize"
            || (n is "매도수5호가잔량합" or "시가총액"))
        { value = 0d; return true; }
        return Null(out value);

        static bool Null(out object value) { value = DslNone.Value; return false; }
    }

    /// <summary>날짜·시각 정수(yyyyMMddHHmmss)에서 8자리를 넘는 하위 자리, 곧 시분초를 얻는다.</summary>
    public static long HmsOf(long index)
    {
        // 8자리를 넘는 자리수만큼 나머지 자리수를 정함
        long mod = 1; long i = index;
        // Digits past eight become the modulus. A 14-digit yyyyMMddHHmmss value loops six times,
        // so mod is 1_000_000 and 20240105093015 yields 093015 = 93015.
        while (i >= 100_000_000) { i /= 10; mod *= 10; }
        return index % mod;
    }

    // 한글 함수명 → 내부키
    private static readonly Dictionary<string, string> FunctionAliases = new()
    {
        ["현재가N"] = "PriceN", ["시가N"] = "OpenN", ["고가N"] = "HighN", ["저가N"] = "LowN",
        ["등락율N"] = "ChangePctN", ["당일거래대금N"] = "DayAmountN", ["체결강도N"] = "StrengthN",
        ["초당매수수량N"] = "BuyVolN", ["초당매도수량N"] = "SellVolN", ["초당거래대금N"] = "TradeAmountN",
        ["매도호가1N"] = "Ask1N", ["매수호가1N"] = "Bid1N", ["매도잔량1N"] = "AskSize1N", ["매수잔량1N"] = "BidSize1N",
        ["고저평균대비등락율N"] = "HlMidPctN", ["저가대비고가등락율N"] = "HlRangePctN",
        ["이동평균"] = "Sma", ["최고현재가"] = "HighestPrice", ["최저현재가"] = "LowestPrice",
        ["체결강도평균"] = "AvgStrength", ["최고체결강도"] = "MaxStrength", ["최저체결강도"] = "MinStrength",
        ["최고초당매수수량"] = "MaxBuyVol", ["최고초당매도수량"] = "MaxSellVol",
        ["누적초당매수수량"] = "SumBuyVol", ["누적초당매도수량"] = "SumSellVol",
        ["초당거래대금평균"] = "AvgTradeAmount", ["등락율각도"] = "ChangeAngle", ["당일거래대금각도"] = "AmountAngle",
        ["변동성"] = "Volatility", ["연속상승"] = "RisingStreak", ["연속하락"] = "FallingStreak",
        ["분봉시가N"] = "CandleOpenN", ["분봉고가N"] = "CandleHighN", ["분봉저가N"] = "CandleLowN",
        // 1분봉 함수 — 1분 컨텍스트로 위임
        ["분당매수수량N"] = "BuyVolN_1m", ["분당매도수량N"] = "SellVolN_1m", ["분당거래대금N"] = "TradeAmountN_1m",
        ["분당매수금액N"] = "BuyAmtN_1m", ["분당매도금액N"] = "SellAmtN_1m",
    };

    public object CallFunction(string name, IReadOnlyList<object> args, int line)
    {
        // numArg and intArg read positional arguments and fall back to the default when the argument is
        // missing. intArg truncates toward zero.
        double numArg(int i, double def = 0) => i < args.Count ? Interpreter.Num(args[i], line) : def;
        int intArg(int i, int def = 0) => i < args.Count ? (int)Interpreter.Num(args[i], line) : def;

        var fn = FunctionAliases.GetValueOrDefault(name, name);
        // 1분 소스 함수 — 1분 컨텍스트에서 접미사를 떼고 호출
        if (fn.EndsWith("_1m", StringComparison.Ordinal))
            return _minCtx != null
                ? _minCtx.CallFunction(fn[..^3], args, line)
                : throw new DslRuntimeException($"1분 팩터('{name}')는 이 데이터에서 사용할 수 없습니다", line);
        // _1s 소스 → 이 컨텍스트에서 접미사를 떼고 호출
        if (fn.EndsWith("_1s", StringComparison.Ordinal))
            return CallFunction(fn[..^3], args, line);
        switch (fn)
        {
            // ── 신호 ──
            case "Buy": BuySignaled = true; return DslNone.Value;
            case "Sell": SellSignaled = true; return DslNone.Value;

            // ── N틱 이전 값(0 기본) ──
            case "PriceN": return Prev("Price", intArg(0));
            case "OpenN": return Prev("OpenPrice", intArg(0));
            case "HighN": return Prev("HighPrice", intArg(0));
            case "LowN": return Prev("LowPrice", intArg(0));
            case "ChangePctN": return Prev("ChangePct", intArg(0));
            case "DayAmountN": return Prev("DayAmount", intArg(0));
            case "StrengthN": return Prev("Strength", intArg(0));
            case "BuyVolN": return Prev("BuyVol", intArg(0));
            case "SellVolN": return Prev("SellVol", intArg(0));
            case "TradeAmountN": return Prev("TradeAmount", intArg(0));
            case "Ask1N": return Prev("Ask1", intArg(0));
            case "Bid1N": return Prev("Bid1", intArg(0));
            case "AskSize1N": return Prev("AskSize1", intArg(0));
            case "BidSize1N": return Prev("BidSize1", intArg(0));
            case "HlMidPctN": return Prev("HlMidPct", intArg(0));
            case "HlRangePctN": return Prev("HlRangePct", intArg(0));

            // ── 이동평균(산술평균, _maRoundUnit 자리 반올림) ──
            case "Sma":
            {
                int tick = intArg(0), pre = intArg(1);
                return Sma(tick, pre);
            }

            // ── 기간 집계: 현재 시점 기준 구간 ──
            case "HighestPrice": return Area("최고현재가", "Price", intArg(0), intArg(1), AreaOp.Max);
            case "LowestPrice": return Area("최저현재가", "Price", intArg(0), intArg(1), AreaOp.Min);
            case "AvgStrength": return Stat.RoundNp(Area("체결강도평균", "Strength", intArg(0), intArg(1), AreaOp.Mean), 3);
            case "MaxStrength": return Area("최고체결강도", "Strength", intArg(0), intArg(1), AreaOp.Max);
            case "MinStrength": return Area("최저체결강도", "Strength", intArg(0), intArg(1), AreaOp.Min);
            case "MaxBuyVol": return Area("최고초당매수수량", "BuyVol", intArg(0), intArg(1), AreaOp.Max);
            case "MaxSellVol": return Area("최고초당매도수량", "SellVol", intArg(0), intArg(1), AreaOp.Max);
            case "SumBuyVol": return Area("누적초당매수수량", "BuyVol", intArg(0), intArg(1), AreaOp.Sum);
            case "SumSellVol": return Area("누적초당매도수량", "SellVol", intArg(0), intArg(1), AreaOp.Sum);
            case "AvgTradeAmount": return Math.Truncate(Area("초당거래대금평균", "TradeAmount", intArg(0), intArg(1), AreaOp.Mean));

            // 각도/변동성
            case "ChangeAngle": return Angle("등락율각도", "ChangePct", intArg(0), intArg(1), _anglePctCf);
            case "AmountAngle": return Angle("당일거래대금각도", "DayAmount", intArg(0), intArg(1), _angleDtmCf);
            case "Volatility": return Volatility(intArg(0), intArg(1));

            // 연속
            case "RisingStreak": return Streak(intArg(0), true);
            case "FallingStreak": return Streak(intArg(0), false);

            // ── 기본 수학 ──
            case "abs": return Math.Abs(numArg(0));
            // min and max with no arguments throw from LINQ, because Min and Max on an empty
            // sequence fail.
            case "min": return args.Select(a => Interpreter.Num(a, line)).Min();
            case "max": return args.Select(a => Interpreter.Num(a, line)).Max();
            case "round": return args.Count > 1 ? Stat.RoundNp(numArg(0), intArg(1)) : Stat.RoundNp(numArg(0), 0);
            case "int": return Math.Truncate(numArg(0));

            default:
                // 「팩터명N」 → 해당 팩터의 N틱 이전 값
                if (fn.EndsWith("N", StringComparison.Ordinal) && _findex.Contains(fn[..^1])) return Prev(fn[..^1], intArg(0));
                // 그 밖의 함수는 1분 컨텍스트에 위임
                if (_minCtx != null) return _minCtx.CallFunction(fn, args, line);
                throw new DslRuntimeException($"허용되지 않은 함수입니다: '{name}'", line);
        }
    }

    // 현재 행에서 pre틱 이전 값 — 데이터가 모자라면 0
    private double Prev(string factor, int pre)
    {
        // pre counts back from the current row. Any offset reaching before row 0 reads as 0, so
        // the caller cannot tell it apart from a stored 0.
        if (pre >= _tickCount) return 0;
        return _data.At(_row - pre, _findex[factor]);
    }

    // pre틱 물러난 시점까지 tick개 행의 [start, end) 구간
    private (int start, int end) WindowRange(int tick, int pre)
        => (_row + 1 - tick - pre, _row + 1 - pre);

    private double Sma(int tick, int pre)
    {
        // Returns 0 until tick + pre rows exist. This keeps WindowRange's start at 0 or above.
        if (tick + pre > _tickCount) return 0;
        // A precomputed factor is used only when the same period is registered in _smaList. In
        // that case it reads that column shifted by pre.
        if (_smaList.Contains(tick)) return Prev($"이동평균{tick}", pre);
        var (start, end) = WindowRange(tick, pre);
        return Stat.RoundNp(Stat.Mean(_data.Col(_findex["Price"]).AsSpan(start, end - start)), _maRoundUnit);
    }

    private double Area(string cachedFactor, string sourceFactor, int tick, int pre, AreaOp op)
    {
        // The same history guard as Sma. It ensures the span is non-empty only when tick is at
        // least 1, because MaxOf and MinOf read values[0].
        if (tick + pre > _tickCount) return 0;
        // Cached aggregates are looked up by the Korean factor name for any period in _avgList,
        // not by sourceFactor.
        if (_avgList.Contains(tick)) return Prev(cachedFactor, pre);
        var (start, end) = WindowRange(tick, pre);
        Span<double> span = _data.Col(_findex[sourceFactor]).AsSpan(start, end - start);
        return op switch
        {
            AreaOp.Max => MaxOf(span),
            AreaOp.Min => MinOf(span),
            AreaOp.Mean => Stat.Mean(span),
            _ => Stat.Sum(span),
        };
    }

    // 구간 시작~끝 값 변화의 기울기 각도(도)
    private double Angle(string cachedFactor, string sourceFactor, int tick, int pre, double cf)
    {
        // The window reads tick + pre + 1 rows, one more than Sma's.
        if (tick + pre >= _tickCount) return 0;
        if (_avgList.Contains(tick)) return Prev(cachedFactor, pre);
        int start = _row - tick - pre;
        int end = _row - pre;
        double[] col = _data.Col(_findex[sourceFactor]);
        double first = col[start < 0 ? col.Length + start : start];
        // Atan2 of the scaled change over tick rows is converted from radians to degrees and
        // rounded to 2 places. For example, a change of 1.0 with cf 1 and tick 1 gives 45.00.
        return Stat.RoundNp(Math.Atan2((col[end] - first) * cf, tick) / (2 * Math.PI) * 360, 2);
    }

    // 현재가 변동계수(%) — 모표준편차 / 평균 x 100
    private double Volatility(int tick, int pre)
    {
        if (tick + pre > _tickCount) return 0;
        var (start, end) = WindowRange(tick, pre);
        Span<double> span = _data.Col(_findex["Price"]).AsSpan(start, end - start);
        // Divides by the mean, so an all-zero price window produces NaN instead of 0.
        return Stat.StdPop(span) / Stat.Mean(span) * 100;
    }

    private bool Streak(int tick, bool rising)
    {
        // The check needs tick+1 rows of history, so tick must be below _tickCount. A tick of 0 or
        // 1 always gives false.
        if (tick <= 1 || tick >= _tickCount) return false;
        // Both streaks include the current row.
        for (int i = 0; i < tick; i++)
        {
            double cur = Prev("Price", i);
            double prev = Prev("Price", i + 1);
            // Equal consecutive prices do not break either streak. Only a strict move in the
            // opposite direction ends it.
            if (rising ? cur < prev : cur > prev) return false;
        }
        return true;
    }

    private static double MaxOf(ReadOnlySpan<double> values)
    {
        double m = values[0];
        for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
        return m;
    }

    private static double MinOf(ReadOnlySpan<double> values)
    {
        double m = values[0];
        for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i];
        return m;
    }

    private enum AreaOp
    {
        Max,
        Min,
        Mean,
        Sum,
    }
}
