/*
 * Replays one parameter set over a tick table row by row and turns buy and sell rule programs into
 * simulated trades. Run moves the shared row cursor and calls Step. Step updates the open
 * position's profit, asks CheckBuyOrSell which sides may act, and then runs buy handling (bans,
 * split buys, the buy program) before sell handling (take-profit or stop-loss, bans, split sells,
 * the sell program). Market orders fill at once against level 1 of the book. Limit orders are kept
 * as a pending price that later rows amend, cancel or fill. Settle appends a trade record and
 * either shrinks the position or clears all trade state.
 */
using System.Globalization;
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Backtest;

/// <summary>
/// 한 파라미터 세트를 틱 스트림에 재생해 체결을 시뮬레이션한다. 결정론적 순수 함수.
/// 체결은 <see cref="FillModel"/>을 통과하고, 이익률·누적시간은 <see cref="ProfitCalc"/>을 통과한다.
/// 주문 등록/정정의 매도1호가 기준가는 데이터의 Ask1 원시 값이다.
/// </summary>
public sealed class OmsSimulator
{
    /// <summary>
    /// Zero value for all time fields; ResetTradeInfo puts the buy and cancel times back to it.
    /// </summary>
    static readonly DateTime Epoch2000 = new(2000, 1, 1);

    readonly TickSeries _data;
    readonly StrategyDslContext _context;
    readonly Interpreter _interpreter;
    /// <summary>
    /// Parsed once here and run again on every row that reaches the rule programs.
    /// </summary>
    readonly IReadOnlyList<Stmt> _buyProgram;
    readonly IReadOnlyList<Stmt> _sellProgram;
    readonly OmsSettings _s;
    readonly double _betting;
    readonly int _hjLimit;
    readonly int _avgTime;
    /// <summary>
    /// Whole columns are held so each row reads them by index; _timeCol holds the numeric time key
    /// that ParseTime splits.
    /// </summary>
    readonly double[] _timeCol, _price, _ask1, _bid1, _askQty1, _bidQty1, _interest;

    /// <summary>
    /// _holding is 0 when flat and 1 once any buy has filled; the split counts tell how many buy
    /// and sell fills the current position has had.
    /// </summary>
    int _holding, _buyRow, _buySplitCnt, _sellSplitCnt, _buyAmendCnt, _sellAmendCnt;
    int _lossCount, _tradeCount, _sellCond, _row;
    long _index;
    double _buyPrice, _orderQty, _holdQty, _peakPct, _troughPct, _hogaUnit, _buyHogaUnit, _sellHogaUnit;
    /// <summary>
    /// A nonzero _buyHoga or _sellHoga means a limit order is pending at that price; 0 means none.
    /// _addBuyPrice is the price of the latest buy fill.
    /// </summary>
    double _buyHoga, _sellHoga, _buyHogaPending, _sellHogaPending, _addBuyPrice;
    /// <summary>
    /// _lastTradeTime holds the latest buy fill time plus the buy ban interval, and _lossSellTime
    /// holds the latest losing sale time plus the loss ban interval.
    /// </summary>
    DateTime _buyTime = Epoch2000, _buyCancelTime = Epoch2000, _sellCancelTime = Epoch2000, _lastTradeTime = Epoch2000, _lossSellTime = Epoch2000;
    readonly List<string> _addBuyTimes = new();
    readonly List<OmsTradeRecord> _trades = new();

    public OmsSimulator(
        TickSeries data, FactorIndex findex,
        IEnumerable<int> smaList, IEnumerable<int> avgList, int maRoundUnit, double anglePctCf, double angleDtmCf,
        string buySource, string sellSource, OmsSettings settings, double betting, int hjLimit, int avgTime)
    {
        _data = data;
        _context = new StrategyDslContext(data, findex, smaList, avgList, maRoundUnit, anglePctCf, angleDtmCf);
        _interpreter = new Interpreter(_context);
        _buyProgram = Parser.Parse(buySource);
        _sellProgram = Parser.Parse(sellSource);
        _s = settings;
        _betting = betting;
        _hjLimit = hjLimit;
        _avgTime = avgTime;

        // Column 0 is read as the time key; the other columns are looked up by name through
        // findex.
        _timeCol = data.Col(0);
        _price = data.Col(findex["Price"]);
        _ask1 = data.Col(findex["Ask1"]);
        _bid1 = data.Col(findex["Bid1"]);
        _askQty1 = data.Col(findex["AskSize1"]);
        _bidQty1 = data.Col(findex["BidSize1"]);
        _interest = data.Col(findex["InUniverse"]);
    }

    public List<OmsTradeRecord> Run()
    {
        for (_row = 0; _row < _data.Rows; _row++)
        {
            // Rows before the averaging window is full are skipped, so with _avgTime 30 the first
            // row handled is row 29.
            if (_row + 1 < _avgTime) continue;
            _index = (long)_timeCol[_row];
            // The DSL context must point at the current row before Step runs any program.
            _context.SetRow(_row, _index);
            _hogaUnit = FillModel.HogaUnitUs(_price[_row]);
            Step();
        }
        return _trades;
    }

    void Step()
    {
        double current = _price[_row];
        double profitPct = 0, profitAmt = 0, holdTime = 0;
        if (_holding > 0)
        {
            (_, profitAmt, profitPct) = ProfitCalc.StockOs(_holdQty * _buyPrice, _holdQty * current);
            // Peak and trough start at 0 after a reset, so the first loss only moves the trough
            // and the first gain only moves the peak.
            if (profitPct > _peakPct) _peakPct = profitPct;
            else if (profitPct < _troughPct) _troughPct = profitPct;
            holdTime = (ParseTime(_index) - _buyTime).TotalSeconds;
        }

        // null means a pending limit order was handled on this row, so neither side acts.
        var tradeType = CheckBuyOrSell(current);
        if (tradeType is null) return;

        // No new buys are made outside the interest universe or under a buy ban. Sell handling
        // below still runs.
        if (tradeType.Contains("매수") && _interest[_row] != 0 && !CancelBuyOrder())
        {
            // When flat the buy program decides; when holding, a forced split buy takes priority
            // and the program runs only if none fired and BuySplitSignal is set.
            if (_holding == 0)
                RunBuyDsl(current);
            else if (!CheckSplitBuy(current, profitPct) && _s.BuySplitSignal)
                RunBuyDsl(current);
        }
        if (tradeType.Contains("매도"))
        {
            // A take-profit or stop-loss ends sell handling for the row even when the book could
            // not fill it.
            if (CheckTakeOrStop(current, profitPct, profitAmt)) return;
            if (CancelSellOrder()) return;
            if (_s.SellSplitCount == 1)
                RunSellDsl(current, profitPct, profitAmt, holdTime);
            else if (!CheckSplitSell(current, profitPct) && _s.SellSplitSignal)
                RunSellDsl(current, profitPct, profitAmt, holdTime);
        }
    }

    /// <summary>
    /// Returns "매수" when only buying may act, "매도" when only selling may act, "매수매도" when both may,
    /// and null when a pending limit order was checked instead. With market orders nothing is ever
    /// pending, so only the position and split count matter.
    /// </summary>
    string? CheckBuyOrSell(double current)
    {
        if (_s.BuyOrderType == "시장가")
        {
            if (_holding == 0) return "매수";
            if (_buySplitCnt < _s.BuySplitCount) return "매수매도";
            return "매도";
        }
        // 관심구간 직전 레인지(interest[i-1]==0, interest[i]!=0)와 직후 레인지(interest[i-1]!=0, interest[i]==0)의 경계
        var prev = _row >= 1 ? _interest[_row - 1] : 0;
        bool interestExit = _interest[_row] == 0 && prev != 0;
        bool interestEnter = _interest[_row] != 0 && prev == 0;

        if (_holding == 0)
        {
            // Flat with no pending buy lets the buy program run; flat with a pending buy only
            // checks that order.
            if (_buyHoga == 0) return "매수";
            CheckBuyPending(current, interestExit);
            return null;
        }
        if (_buySplitCnt < _s.BuySplitCount)
        {
            // No pending order on either side lets both sides act, unless the sell ban by buy
            // count still holds, in which case only buying may act.
            if (_buyHoga == 0 && _sellHoga == 0)
            {
                if (_s.SellBanByBuyCount && _buySplitCnt < _s.SellBanBuyCount) return "매수";
                return "매수매도";
            }
            if (_buyHoga != 0) { CheckBuyPending(current, interestExit); return null; }
            CheckSellPending(current, interestEnter);
            return null;
        }
        // All buy splits are used, so only selling remains.
        if (_sellHoga == 0) return "매도";
        CheckSellPending(current, interestEnter);
        return null;
    }

    void CheckBuyPending(double current, bool interestExit)
    {
        if (_s.BuyCancelOnInterestExit && interestExit) { _buyHoga = 0; return; }
        if (_s.BuyCancelByTime && ParseTime(_index) > _buyCancelTime) { _buyHoga = 0; return; }
        // Repricing uses the tick size stored when the order was placed and only then adopts the
        // current one. With a price of 10.00, tick 0.01, gap 3 and amend tick 1, a price of 10.03
        // moves the order to 10.02.
        if (_buyAmendCnt < _s.BuyAmendCount && current >= _buyHoga + _buyHogaUnit * _s.BuyAmendTickGap)
        {
            _buyHoga = current - _buyHogaUnit * _s.BuyAmendTick;
            _buyAmendCnt += 1;
            _buyHogaUnit = _hogaUnit;
        }
        else if (current < _buyHoga)
        {
            double holdQty = _holdQty + _orderQty;
            // Old cost plus the new lot's cost at the order price, over the new total quantity,
            // gives the new average entry price.
            double buyPrice = FillModel.OrderPriceUs(_buyPrice * _holdQty + _buyHoga * _orderQty, holdQty);
            bool firstBuy = _buyPrice == 0;
            _addBuyPrice = _buyHoga;
            _buyPrice = buyPrice;
            _holdQty = holdQty;
            UpdateBuyInfo(firstBuy);
        }
    }

    void UpdateBuyInfo(bool firstBuy)
    {
        var now = ParseTime(_index);
        _holding = 1;
        _buyHoga = 0;
        _buyAmendCnt = 0;
        // Every buy fill restarts the buy and sell interval bans from this moment.
        _lastTradeTime = now.AddSeconds(_s.BuyBanIntervalSeconds);
        // Only the first fill of a position records the entry row and time and restarts the list
        // of add-buy entries.
        if (firstBuy)
        {
            _buyRow = _row;
            _buyTime = now;
            _addBuyTimes.Clear();
            _buySplitCnt = 0;
        }
        // Each fill appends "time key;price", and Settle joins these with "^".
        _addBuyTimes.Add(FormattableString.Invariant($"{_index};{PyFloatRepr(_addBuyPrice)}"));
        _buySplitCnt += 1;
    }

    void RunBuyDsl(double current)
    {
        RunDsl(_buyProgram, current, 0, 0, 0);
        if (!_context.BuySignaled) return;
        double orderRatio = OmsSettings.GetOrderRatio(_s.BuySplitMethod, _s.BuySplitCount, _buySplitCnt);
        double divisor = _buyPrice == 0 ? current : _buyPrice;
        // Quantity is the stake divided by the price times the split ratio percent, truncated.
        // With a stake of 10000, price 25 and ratio 50 this is 200. After the first fill the
        // average entry price is the divisor.
        _orderQty = Math.Truncate(_betting / divisor * orderRatio / 100);
        if (_orderQty <= 0) return;
        if (_s.BuyOrderType == "시장가")
        {
            var (price, ok) = FillAsk(_orderQty);
            if (!ok) return;
            double holdQty = _holdQty + _orderQty;
            _addBuyPrice = FillModel.OrderPriceUs(price, _orderQty);
            // Here the fill result takes the place of the new lot's cost in the weighted average.
            double buyPrice = FillModel.OrderPriceUs(_buyPrice * _holdQty + price, holdQty);
            bool firstBuy = _buyPrice == 0;
            _buyPrice = buyPrice;
            _holdQty = holdQty;
            UpdateBuyInfo(firstBuy);
            return;
        }
        double basePrice = _s.BuyLimitBasePrice switch
        {
            "매도1호가" => _ask1[_row],
            "매수1호가" => _bid1[_row],
            _ => current,
        };
        // The limit price is the chosen base price moved by a signed number of current ticks.
        _buyHogaPending = basePrice + _hogaUnit * _s.BuyLimitTickOffset;
        _buyHoga = _buyHogaPending;
        _buyHogaUnit = _hogaUnit;
        // The pending buy is dropped once the time passes this moment, if cancel by time is set.
        _buyCancelTime = ParseTime(_index).AddSeconds(_s.BuyCancelSeconds);
    }

    bool CancelBuyOrder()
    {
        var now = ParseTime(_index);
        long idxHms = StrategyDslContext.HmsOf(_index);
        if (_s.BuyBanByTradeCount && _s.BuyBanTradeCount <= _tradeCount) return true;
        if (_s.BuyBanByLossCount && _s.BuyBanLossCount <= _lossCount) return true;
        // Both ends of the ban window are excluded, so a time key equal to the start or end still
        // allows buying.
        if (_s.BuyBanByTime && _s.BuyBanStartHms < idxHms && idxHms < _s.BuyBanEndHms) return true;
        // Inclusive comparison: buying stays banned through the exact end second.
        if (_s.BuyBanByInterval && now <= _lastTradeTime) return true;
        if (_s.BuyBanByLossInterval && now <= _lossSellTime) return true;
        return false;
    }

    bool CheckSplitBuy(double current, double profitPct)
    {
        // With the fixed percent option the move is measured from the latest fill price, rounded
        // to two places; 20 to 19 gives -5.00. Otherwise the position's profit percent is used.
        double pct = _s.BuySplitFixedPct && _addBuyPrice > 0
            ? Stat.RoundNp((current / _addBuyPrice - 1) * 100, 2)
            : profitPct;
        if (_s.BuySplitDown && pct < -_s.BuySplitDownPct) { ForceBuy(current); return true; }
        if (_s.BuySplitUp && pct > _s.BuySplitUpPct) { ForceBuy(current); return true; }
        return false;
    }

    /// <summary>
    /// Places the next split buy without running the buy program, sized the same way as RunBuyDsl.
    /// </summary>
    void ForceBuy(double current)
    {
        double orderRatio = OmsSettings.GetOrderRatio(_s.BuySplitMethod, _s.BuySplitCount, _buySplitCnt);
        double divisor = _buyPrice == 0 ? current : _buyPrice;
        _orderQty = Math.Truncate(_betting / divisor * orderRatio / 100);
        if (_orderQty <= 0) return;
        if (_s.BuyOrderType == "시장가")
        {
            var (price, ok) = FillAsk(_orderQty);
            if (!ok) return;
            double holdQty = _holdQty + _orderQty;
            _addBuyPrice = FillModel.OrderPriceUs(price, _orderQty);
            _buyPrice = FillModel.OrderPriceUs(_buyPrice * _holdQty + price, holdQty);
            _holdQty = holdQty;
            UpdateBuyInfo(false);
            return;
        }
        double basePrice = _s.BuyLimitBasePrice switch
        {
            "매도1호가" => _ask1[_row],
            "매수1호가" => _bid1[_row],
            _ => current,
        };
        _buyHoga = basePrice + _hogaUnit * _s.BuyLimitTickOffset;
        _buyHogaUnit = _hogaUnit;
        _buyCancelTime = ParseTime(_index).AddSeconds(_s.BuyCancelSeconds);
    }

    bool CheckTakeOrStop(double current, double profitPct, double profitAmt)
    {
        // When both sides hold, take-profit wins and the record gets condition 1001.
        bool takeProfit = (_s.TakeProfitByPct && profitPct > _s.TakeProfitPct)
                       || (_s.TakeProfitByAmt && profitAmt > _s.TakeProfitAmt);
        bool stopLoss = (_s.StopLossByPct && profitPct < -_s.StopLossPct)
                     || (_s.StopLossByAmt && profitAmt < -_s.StopLossAmt);
        if (!(takeProfit || stopLoss)) return false;
        // The whole position is sold at the bid side.
        _orderQty = _holdQty;
        var (price, ok) = FillBid(_orderQty);
        if (ok)
        {
            _sellCond = takeProfit ? 1001 : 1002;
            Settle(FillModel.OrderPriceUs(price, _orderQty));
        }
        return true;
    }

    bool CancelSellOrder()
    {
        // A limit sell may not be placed while a limit buy is pending.
        if (_s.SellOrderType != "시장가" && _buyHoga != 0) return true;
        long idxHms = StrategyDslContext.HmsOf(_index);
        if (_s.SellBanByTime && _s.SellBanStartHms < idxHms && idxHms < _s.SellBanEndHms) return true;
        if (_s.SellBanByInterval && ParseTime(_index) <= _lastTradeTime) return true;
        // This ban only applies when buying is split into more than one order.
        if (_s.BuySplitCount > 1 && _s.SellBanByBuyCount && _buySplitCnt < _s.SellBanBuyCount) return true;
        return false;
    }

    bool CheckSplitSell(double current, double profitPct)
    {
        // Thresholds grow with each split sale: with a down step of 2 and one split sale done, the
        // next forced sale fires below -4.
        if (_s.SellSplitDown && profitPct < -_s.SellSplitDownPct * (_sellSplitCnt + 1)) { ForceSell(current); return true; }
        if (_s.SellSplitUp && profitPct > _s.SellSplitUpPct * (_sellSplitCnt + 1)) { ForceSell(current); return true; }
        return false;
    }

    void ForceSell(double current)
    {
        // Condition code 1000 marks a forced split sale; 0 marks a sale from the sell program.
        _sellCond = 1000;
        ExecuteSell(current);
    }

    void RunSellDsl(double current, double profitPct, double profitAmt, double holdTime)
    {
        RunDsl(_sellProgram, current, profitPct, profitAmt, holdTime);
        if (!_context.SellSignaled) return;
        _sellCond = 0;
        ExecuteSell(current);
    }

    void ExecuteSell(double current)
    {
        if (_s.SellSplitCount == 1)
        {
            _orderQty = _holdQty;
        }
        else
        {
            double orderRatio = OmsSettings.GetOrderRatio(_s.SellSplitMethod, _s.SellSplitCount, _sellSplitCnt);
            double remain = OmsSettings.GetRemainRatio(_s.SellSplitMethod, _s.SellSplitCount, _sellSplitCnt);
            // Remaining holdings are scaled back by the remain ratio and then by the split ratio,
            // and the last split always sells everything that is left.
            _orderQty = Math.Truncate(_holdQty / remain * orderRatio);
            if (_orderQty > _holdQty || _sellSplitCnt + 1 == _s.SellSplitCount)
                _orderQty = _holdQty;
        }
        if (_s.SellOrderType == "시장가")
        {
            // Only market sales stop on a zero quantity; a limit sale is still placed.
            if (_orderQty <= 0) return;
            var (price, ok) = FillBid(_orderQty);
            if (!ok) return;
            Settle(FillModel.OrderPriceUs(price, _orderQty));
            return;
        }
        double basePrice = _s.SellLimitBasePrice switch
        {
            "매도1호가" => _ask1[_row],
            "매수1호가" => _bid1[_row],
            _ => current,
        };
        _sellHogaPending = basePrice + _hogaUnit * _s.SellLimitTickOffset;
        _sellHoga = _sellHogaPending;
        _sellHogaUnit = _hogaUnit;
        _sellCancelTime = ParseTime(_index).AddSeconds(_s.SellCancelSeconds);
    }

    void CheckSellPending(double current, bool interestEnter)
    {
        if (_s.SellCancelOnInterestEnter && interestEnter) { _sellHoga = 0; return; }
        if (_s.SellCancelByTime && ParseTime(_index) > _sellCancelTime) { _sellHoga = 0; return; }
        // Mirror of the buy side: when the price falls at least the gap below the order, the order
        // moves to the current price plus the amend ticks.
        if (_sellAmendCnt < _s.SellAmendCount && current <= _sellHoga - _sellHogaUnit * _s.SellAmendTickGap)
        {
            _sellHoga = current + _sellHogaUnit * _s.SellAmendTick;
            _sellAmendCnt += 1;
            _sellHogaUnit = _hogaUnit;
        }
        else if (current > _sellHoga)
        {
            // The pending sell fills at its own price once the market trades above it.
            Settle(_sellHoga);
        }
    }

    void Settle(double sellPrice)
    {
        var now = ParseTime(_index);
        // Seconds since the position's first buy fill, truncated to whole seconds.
        int holdTime = (int)(now - _buyTime).TotalSeconds;
        long buyIndex = (long)_timeCol[_buyRow];
        // The sold lot's cost is its quantity times the average entry price.
        double betting = _orderQty * _buyPrice;
        var (revenue, profit, pct) = ProfitCalc.StockOs(betting, _orderQty * sellPrice);
        // The record is marked final only when this sale empties the position.
        bool endTrade = _holdQty - _orderQty == 0;
        _trades.Add(new OmsTradeRecord(
            buyIndex,
            _index,
            holdTime,
            _buyPrice,
            sellPrice,
            _orderQty,
            betting,
            revenue,
            pct,
            profit,
            _sellCond,
            string.Join("^", _addBuyTimes),
            endTrade));
        _tradeCount += 1;
        // Each losing sale starts the loss interval ban and counts toward the loss count ban.
        if (pct < 0)
        {
            _lossSellTime = now.AddSeconds(_s.BuyBanLossIntervalSeconds);
            _lossCount += 1;
        }
        if (!endTrade)
        {
            // A partial sale keeps the entry data and clears the sell order state for the next
            // split.
            _sellHoga = 0;
            _holdQty -= _orderQty;
            _sellAmendCnt = 0;
            _sellSplitCnt += 1;
        }
        else
        {
            ResetTradeInfo();
        }
    }

    /// <summary>
    /// Returns every per-position field to its zero state; the trade and loss counters and the ban
    /// end times are kept.
    /// </summary>
    void ResetTradeInfo()
    {
        _holding = 0;
        _buyPrice = _orderQty = _holdQty = 0;
        _peakPct = _troughPct = 0;
        _buyRow = 0;
        _buyTime = Epoch2000;
        _addBuyTimes.Clear();
        _buyHoga = _sellHoga = _buyHogaPending = _sellHogaPending = _addBuyPrice = 0;
        _buyHogaUnit = _sellHogaUnit = 0;
        _buyAmendCnt = _sellAmendCnt = 0;
        _buySplitCnt = _sellSplitCnt = 0;
        _buyCancelTime = _sellCancelTime = Epoch2000;
        _sellCond = 0;
    }

    (double avgPrice, bool ok) FillAsk(double qty)
    {
        // Only book level 1 is filled from the data; _hjLimit sets how many levels go to
        // CalcFillAmount, and Slice throws when it is above 5.
        Span<double> prc = stackalloc double[5], vol = stackalloc double[5];
        prc[0] = _ask1[_row];
        vol[0] = _askQty1[_row];
        return FillModel.CalcFillAmount(qty, prc.Slice(0, _hjLimit), vol.Slice(0, _hjLimit));
    }

    (double avgPrice, bool ok) FillBid(double qty)
    {
        Span<double> prc = stackalloc double[5], vol = stackalloc double[5];
        prc[0] = _bid1[_row];
        vol[0] = _bidQty1[_row];
        return FillModel.CalcFillAmount(qty, prc.Slice(0, _hjLimit), vol.Slice(0, _hjLimit));
    }

    void RunDsl(IReadOnlyList<Stmt> program, double current, double profitPct, double profitAmt, double holdSec)
    {
        // Engine variables are set again on every call, so the program reads values for this row
        // only; Position is always passed as 0.
        _context.SetEngineVar("ProfitPct", profitPct);
        _context.SetEngineVar("ProfitAmount", profitAmt);
        _context.SetEngineVar("MaxProfitPct", _peakPct);
        _context.SetEngineVar("MinProfitPct", _troughPct);
        _context.SetEngineVar("HoldTime", holdSec);
        _context.SetEngineVar("PositionQty", _holdQty);
        _context.SetEngineVar("EntryPrice", _buyPrice);
        _context.SetEngineVar("BuySplitCount", (double)_buySplitCnt);
        _context.SetEngineVar("SellSplitCount", (double)_sellSplitCnt);
        _context.SetEngineVar("Position", 0d);

        // Locals start empty on each run, with the buy names set to true and the sell names set to
        // false.
        _interpreter.Locals.Clear();
        _interpreter.Locals["매수"] = true;
        _interpreter.Locals["매도"] = false;
        _interpreter.Locals["buy"] = true;
        _interpreter.Locals["sell"] = false;

        _interpreter.Execute(program);
    }

    static DateTime ParseTime(long index)
    {
        // Keys of 14 or more digits split as yyyyMMdd and HHmmss; shorter ones take five time
        // digits, so 2024010293015 reads as 2024-01-02 09:30:15.
        long ymd = index >= 10_000_000_000_000L ? index / 1_000_000L : index / 100_000L;
        long hms = index >= 10_000_000_000_000L ? index % 1_000_000L : index % 100_000L;
        return new DateTime((int)(ymd / 10_000L), (int)(ymd / 100 % 100), (int)(ymd % 100),
                            (int)(hms / 10_000L), (int)(hms / 100 % 100), (int)(hms % 100));
    }

    /// <summary>Python str(float) 표현 — 정수값 f는 "{int(f)}.0" 으로 떨어진다.</summary>
    static string PyFloatRepr(double v) =>
        v == Math.Floor(v) && Math.Abs(v) < 1e16 ? FormattableString.Invariant($"{(long)v}.0") : v.ToString("R", CultureInfo.InvariantCulture);
}
