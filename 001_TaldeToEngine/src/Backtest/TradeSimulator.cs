/*
 * Replays a tick series through a buy script and a sell script, holding at most one position and
 * producing one TradeRecord per round trip. Each row first advances a one-minute aggregation. It
 * then points the tick and minute DSL contexts at that row and publishes position state as engine
 * variables before any script runs. While flat, the buy script and an optional ML entry model
 * decide an entry filled against the top ask. While holding, the sell script or an optional ML
 * exit model decides a sale filled against the top bid. A position still open after the last row
 * is closed at that row's bid.
 */
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.ML;
using TaldeTo.Engine.Live;

namespace TaldeTo.Engine.Backtest;

public sealed class TradeSimulator
{
    private readonly TickSeries _data;
    private readonly StrategyDslContext _context; // 틱 (MA·각도)
    private readonly MinuteSeries _minute;
    private readonly StrategyDslContext _minCtx;   // 1분봉 (전용 지표)
    private readonly Interpreter _interpreter;
    private readonly IReadOnlyList<Stmt> _buyProgram;
    private readonly IReadOnlyList<Stmt> _sellProgram;
    private readonly double _betting;
    /// <summary>
    /// The number of book levels passed to the fill model. Only level 0 is ever loaded, and a value
    /// above 5 makes the slices of Run's 5-slot buffers throw.
    /// </summary>
    private readonly int _hjLimit;
    private readonly int _avgTime;
    private readonly double[] _timeCol;
    private readonly double[] _price;
    private readonly double[] _askPrice1;
    private readonly double[] _bidPrice1;
    private readonly double[] _askQty1;
    private readonly double[] _bidQty1;
    private readonly double[] _interest;
    private readonly bool _usdProfit;

    // DSL 매수/매도에 더해 ML 진입/청산 게이트를 적용한다
    public ModelGates Models { get; }
    /// <summary>
    /// Counts entries that the buy script signalled but the ML entry model or its time-domain check
    /// refused.
    /// </summary>
    public int MlBlocked { get; private set; }
    /// <summary>
    /// Counts sales triggered by the ML exit model alone, without a sell signal from the script.
    /// </summary>
    public int MlExited { get; private set; }
    private readonly LightGbmModel? _mlEntry;
    private readonly LightGbmModel? _mlExit;
    private readonly AutopilotGate? _mlGate;
    /// <summary>
    /// Feature buffers reused across rows and filled in place by AutopilotGate, sized 26 for entry
    /// and 13 for exit.
    /// </summary>
    private readonly double[] _mlFeat = new double[26];
    private readonly double[] _mlExitFeat = new double[13];

    public TradeSimulator(
        TickSeries data,
        FactorIndex findex,
        IEnumerable<int> smaList,
        IEnumerable<int> avgList,
        int maRoundUnit,
        double anglePctCf,
        double angleDtmCf,
        string buySource,
        string sellSource,
        double betting,
        int hjLimit,
        int avgTime,
        bool usdProfit = false,
        ModelGates? models = null)
    {
        Models = models ?? ModelGates.None;
        _usdProfit = usdProfit;

        _data = data;
        _context = new StrategyDslContext(data, findex, smaList, avgList, maRoundUnit,
            anglePctCf, angleDtmCf);

        // 1분봉 surface
        _timeCol = data.Col(0);
        // Sized by the number of distinct minutes in the time column and filled row by row through
        // OnSecond in Run.
        _minute = new MinuteSeries(MinuteSeries.CountMinutes(_timeCol, data.Rows), findex, 2);
        _minCtx = new StrategyDslContext(_minute.Series, _minute.Findex,
            Array.Empty<int>(), Array.Empty<int>(), maRoundUnit, anglePctCf, angleDtmCf);
        _context.AttachMinute(_minCtx);

        _interpreter = new Interpreter(_context);

        if (Models.MlEntry) _mlEntry = AutopilotGate.TryLoadEntry();
        if (Models.MlExit) _mlExit = AutopilotGate.TryLoadExit();
        if (_mlEntry != null || _mlExit != null)
        {
            // Gate_ML은 1초 녹화 파일 전용 — 1분 백테면 명시적으로 막는다 —
            // 조용히 게이트를 건너뛰면 어떤 숫자가 "게이트 효과"인지 오독하게 된다.
            if (data.Rows > 10 && MinuteSeries.CountMinutes(_timeCol, data.Rows) == data.Rows)
                throw new InvalidOperationException(
                    "ML 게이트는 1초 녹화 파일 전용입니다 — 1분 파일 백테에서는 게이트를 끄거나 "
                    + "1초 파일을 선택하세요");
            _mlGate = new AutopilotGate(findex, _minute.Findex);
        }

        _buyProgram = Parser.Parse(buySource);
        _sellProgram = Parser.Parse(sellSource);

        _betting = betting;
        _hjLimit = hjLimit;
        _avgTime = avgTime;

        // Column arrays are fetched once by name and then read by row index in Run.
        _price = data.Col(findex["Price"]);
        _askPrice1 = data.Col(findex["Ask1"]);
        _bidPrice1 = data.Col(findex["Bid1"]);
        _askQty1 = data.Col(findex["AskSize1"]);
        _bidQty1 = data.Col(findex["BidSize1"]);
        _interest = data.Col(findex["InUniverse"]);
    }

    public List<TradeRecord> Run()
    {
        var backTestResult = new List<TradeRecord>();

        bool position = false;
        double buyPrice = 0.0;
        double qty = 0.0;
        double maxProfit = 0.0;
        double minProfit = 0.0;
        double ringMax = double.MinValue;   // 라이브와 동형 링 최고(ML 출구용)
        int buyRowIdx = 0;
        DateTime buyDt = default;

        // 호가 스냅샷이 데이터에 없으므로 1호가 top만 — 체결은 단순화 모델로 근사.
        Span<double> hogaPrice = stackalloc double[5];
        Span<double> remainQty = stackalloc double[5];

        for (int rowCount = 0; rowCount < _data.Rows; rowCount++)
        {
            // Runs on every row, including the warm-up rows skipped next, so the minute
            // aggregation sees every second.
            int curMin = _minute.OnSecond(_data, rowCount);
            // Warm-up: the first _avgTime-1 rows never trade. With _avgTime 60, trading starts at
            // row 59.
            if (rowCount + 1 < _avgTime) continue;

            long timeIndex = (long)_timeCol[rowCount];
            _context.SetRow(rowCount, timeIndex);
            _minCtx.SetRow(curMin, _minute.CurrentIndex);

            double lastSymbolPrice = _price[rowCount];

            double profitPct = 0.0;
            double profitAmt = 0.0;
            double holdSec = 0.0;

            if (position)
            {
                (_, profitAmt, profitPct) = _usdProfit
                    ? ProfitCalc.StockOsUsd(buyPrice * qty, lastSymbolPrice * qty)
                    : ProfitCalc.StockOs(buyPrice * qty, lastSymbolPrice * qty);

                // Running extremes of the profit percent, reset to 0 at entry. Since min ≤ 0 ≤
                // max, one profit value can never be both a new max and a new min, so else-if
                // suffices.
                if (profitPct > maxProfit) maxProfit = profitPct;
                else if (profitPct < minProfit) minProfit = profitPct;

                holdSec = (ParseTime(timeIndex) - buyDt).TotalSeconds;
            }

            // These are rewritten on every row, so the scripts see zeros while flat. The split
            // counts and Position are always 0 here.
            _context.SetEngineVar("ProfitPct", profitPct);
            _context.SetEngineVar("ProfitAmount", profitAmt);
            _context.SetEngineVar("MaxProfitPct", position ? maxProfit : 0.0);
            _context.SetEngineVar("MinProfitPct", position ? minProfit : 0.0);
            _context.SetEngineVar("HoldTime", holdSec);
            _context.SetEngineVar("PositionQty", position ? qty : 0.0);
            _context.SetEngineVar("EntryPrice", position ? buyPrice : 0.0);
            _context.SetEngineVar("BuySplitCount", 0.0);
            _context.SetEngineVar("SellSplitCount", 0.0);
            _context.SetEngineVar("Position", 0.0);

            if (!position)
            {
                // A row outside the universe column cannot open a position, but an already held
                // position is still managed.
                if (_interest[rowCount] == 0) continue;

                RunDsl(_buyProgram);
                if (!_context.BuySignaled) continue;

                // ML 진입 게이트 — 23 DSL + 3 분봉(MinVol/MinHigh/MinLow) = 26컬럼
                if (_mlEntry != null && _mlGate != null)
                {
                    // Entry is refused outside the gate's time domain, judged on the last six
                    // digits of the time index.
                    if (!AutopilotGate.InRthDomain(timeIndex % 1000000L))
                    { MlBlocked++; continue; }
                    _mlGate.ComputeEntry(_data, rowCount, _minute, _mlFeat);
                    if (_mlEntry.PredictBinary(_mlFeat) < Models.MlEntryThr)
                    { MlBlocked++; continue; }
                }

                double nowPrice = _price[rowCount];
                double buyQty = FillModel.BuyCountUs(_betting, nowPrice);
                // A non-positive quantity skips the row, and the buy script runs again on the next
                // row.
                if (buyQty <= 0.0) continue;

                // Only the top ask and its size are loaded, and the other slots are zero.
                LoadHoga(hogaPrice, remainQty, _askPrice1[rowCount], _askQty1[rowCount]);
                var (sumMoney, filled) = FillModel.CalcFillAmount(
                    buyQty, hogaPrice[.._hjLimit], remainQty[.._hjLimit]);
                // An unfilled entry is dropped rather than queued, and the next row is evaluated
                // afresh.
                if (!filled) continue;

                position = true;
                buyPrice = FillModel.OrderPriceUs(sumMoney, buyQty);
                qty = buyQty;
                maxProfit = 0.0;
                minProfit = 0.0;
                // Reset so that profit extremes and the ML ring maximum start fresh for the new
                // position.
                ringMax = double.MinValue;
                buyRowIdx = rowCount;
                buyDt = ParseTime(timeIndex);
                // The entry row never runs the sell script, so selling can start on the next row
                // at the earliest.
                continue;
            }

            bool forceSell = false;
            // The exit model runs only with a positive bid and inside the time domain. Otherwise
            // forceSell stays false and the ring maximum is not updated.
            if (_mlExit != null && _mlGate != null && _bidPrice1[rowCount] > 0.0
                && AutopilotGate.InRthDomain(timeIndex % 1000000L))
            {
                // 링 최고는 DSL 매도 여부와 무관하게 매 행 누적(라이브 EvaluateMlExit와 동형)
                double ringPct = (_bidPrice1[rowCount] / buyPrice - 1.0) * 100.0;
                if (ringPct > ringMax) ringMax = ringPct;
                double heldSec = (ParseTime(timeIndex) - buyDt).TotalSeconds;
                _mlGate.ComputeExit(_data, rowCount, _minute, heldSec, ringPct, ringMax, _mlExitFeat);
                forceSell = _mlExit.PredictBinary(_mlExitFeat) < Models.MlExitThr;
            }

            // The sell script runs even when forceSell is already set, so SellSignaled reflects
            // the script alone when MlExited is counted.
            RunDsl(_sellProgram);
            if (_context.SellSignaled || forceSell)
            {
                if (forceSell && !_context.SellSignaled) MlExited++;

                // 매도는 bid측 레벨로 소화 — 라이브 NextFills 동형(보유 수량, 매수 체결가 도달 시)
                LoadHoga(hogaPrice, remainQty, _bidPrice1[rowCount], _bidQty1[rowCount]);
                var (sumMoney, filled) = FillModel.CalcFillAmount(
                    qty, hogaPrice[.._hjLimit], remainQty[.._hjLimit]);
                // An unfilled sale keeps the position open, along with its extremes and ring
                // maximum, and retries on the next row.
                if (!filled) continue;

                double sellPrice = FillModel.OrderPriceUs(sumMoney, qty);
                backTestResult.Add(MakeRecord(buyRowIdx, rowCount, buyPrice, sellPrice, qty, buyDt));
                position = false;
            }
        }

        // 만료 청산
        if (position)
        {
            int last = _data.Rows - 1;
            LoadHoga(hogaPrice, remainQty, _bidPrice1[last], _bidQty1[last]);
            var (sumMoney, filled) = FillModel.CalcFillAmount(
                qty, hogaPrice[.._hjLimit], remainQty[.._hjLimit]);
            // At expiry, if the top bid cannot absorb qty, the whole quantity is still priced at
            // the top bid.
            if (!filled) sumMoney = qty * hogaPrice[0];

            double sellPrice = FillModel.OrderPriceUs(sumMoney, qty);
            backTestResult.Add(MakeRecord(buyRowIdx, last, buyPrice, sellPrice, qty, buyDt));
        }

        return backTestResult;
    }

    private void RunDsl(IReadOnlyList<Stmt> program)
    {
        // Locals are cleared before every run so script variables never carry over between rows or
        // between the buy and sell programs.
        _interpreter.Locals.Clear();
        // 각 전략 호출마다 매수/매도 local을 새로 만든다.
        _interpreter.Locals["매수"] = true;
        _interpreter.Locals["매도"] = false;
        _interpreter.Locals["buy"] = true;
        _interpreter.Locals["sell"] = false;
        _interpreter.Execute(program);
    }

    private TradeRecord MakeRecord(int buyIdx, int sellIdx, double buyPrice,
        double sellPrice, double qty, DateTime buyTime)
    {
        long buyIndex = (long)_timeCol[buyIdx];
        long sellIndex = (long)_timeCol[sellIdx];
        var sellDt = ParseTime(sellIndex);
        // Hold time is truncated to whole seconds and measured from the entry row's parsed time.
        int holdSec = (int)(sellDt - buyTime).TotalSeconds;
        double buyMoney = qty * buyPrice;
        var (revenue, profit, pct) = _usdProfit
            ? ProfitCalc.StockOsUsd(buyMoney, qty * sellPrice)
            : ProfitCalc.StockOs(buyMoney, qty * sellPrice);
        return new TradeRecord(buyIndex, sellIndex, holdSec, buyPrice, sellPrice,
            qty, buyMoney, revenue, pct, profit);
    }

    private static void LoadHoga(Span<double> hoga, Span<double> remain, double p1, double q1)
    {
        // Clearing is needed because the same stack buffers serve both ask and bid loads.
        hoga.Clear();
        remain.Clear();
        hoga[0] = p1;
        remain[0] = q1;
    }

    private static DateTime ParseTime(long index)
    {
        long ymd, hms;
        // Values of 14 or more digits split into a date and a six-digit hhmmss. Shorter values
        // take the last five digits, so a one-digit hour is read without a leading zero. Fields
        // out of range make the DateTime constructor throw.
        if (index >= 10000000000000L)
        {
            ymd = index / 1000000L;
            hms = index % 1000000L;
        }
        else
        {
            ymd = index / 100000L;
            hms = index % 100000L;
        }

        return new DateTime(
            (int)(ymd / 10000L),
            (int)(ymd / 100L % 100L),
            (int)(ymd % 100L),
            (int)(hms / 10000L),
            (int)(hms / 100L % 100L),
            (int)(hms % 100L));
    }
}
