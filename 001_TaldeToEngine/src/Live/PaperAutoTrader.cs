/*
 * Runs a strategy's buy and sell DSL programs live, one symbol at a time, as quotes arrive, and
 * keeps at most one simulated position per symbol. OnDepth only stores the latest book; OnQuote
 * turns each quote into a per-second row, rewriting the row when the same Eastern-time second
 * repeats, feeds the minute series, and after the warm-up calls Decide. Decide runs the buy
 * program when the symbol is flat, or the sell program plus the optional ML exit when it holds,
 * and fills against the book through FillModel. Every state read or write happens under one lock.
 * Trade events and evaluation errors are gathered inside the lock and raised after it is released.
 */
using TaldeTo.Engine.Backtest;
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Market;
using TaldeTo.Engine.ML;

namespace TaldeTo.Engine.Live;

/// <summary>보유 이상 경고 — Kind 는 "stale"(시세 끊김) 또는 "stuck"(매도 신호 후 미체결).</summary>
public sealed record PaperZombie(string Symbol, string Kind, string Detail);

/// <summary>
/// 라이브 가상매매 — TradeSimulator 의 실시간판. 같은 전략 DSL·체결·손익 규칙·ML 게이트를
/// 여러 종목의 시세가 하나씩 도착할 때마다 적용한다. 종목당 포지션은 최대 하나.
/// 시세는 브로커 스레드에서, 상태 조회는 감시/API 스레드에서 오므로 상태 전체를 한 잠금으로 지킨다.
/// </summary>
public sealed class PaperAutoTrader
{
    /// <summary>
    /// Shared by every symbol's series, contexts and the ML feature builder, so all per-second rows
    /// use the same column numbers.
    /// </summary>
    private static readonly FactorIndex Findex = new(FactorNames.Seconds);
    /// <summary>
    /// Quote timestamps are converted to this zone, so row indexes and day boundaries follow the
    /// Eastern clock, including its daylight-saving rules.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    // Columns summed within a minute; a rewritten second folds only their change.
    private static readonly int[] Summed = [Findex["BuyVol"], Findex["SellVol"], Findex["TradeAmount"], Findex["BuyAmt"], Findex["SellAmt"]];
    // Book level columns 1..10, looked up once rather than on every quote.
    private static readonly int[] AskCols = Levels("Ask"), AskSizeCols = Levels("AskSize"), BidCols = Levels("Bid"), BidSizeCols = Levels("BidSize");

    /// <summary>
    /// For example, Levels("Ask") gives the column numbers of Ask1..Ask10, so array slot k holds
    /// book level k+1.
    /// </summary>
    private static int[] Levels(string side) => Enumerable.Range(1, 10).Select(k => Findex[side + k]).ToArray();

    private readonly IReadOnlyList<Stmt> _buyProgram;
    private readonly IReadOnlyList<Stmt> _sellProgram;
    private readonly double _betting;
    private readonly PaperMarket _market;
    private readonly int _maxRows;
    private readonly int _warmupRows;
    private readonly ModelGates _gates;
    private readonly LightGbmModel? _mlEntry;
    private readonly LightGbmModel? _mlExit;
    private readonly AutopilotGate? _mlGate;
    /// <summary>
    /// These feature buffers are reused for every symbol and call. They are only filled inside
    /// Decide, which runs under _lock.
    /// </summary>
    private readonly double[] _mlFeat = new double[AutopilotGate.EntryFeatureCount];
    private readonly double[] _mlExitFeat = new double[AutopilotGate.ExitFeatureCount];
    /// <summary>
    /// Symbol keys ignore case, so "aapl" and "AAPL" share one state.
    /// </summary>
    private readonly Dictionary<string, SymbolState> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    /// <summary>
    /// Blocks new buys only; symbols already held still run the sell program and can exit.
    /// </summary>
    private bool _entriesBlocked;
    /// <summary>
    /// Eastern yyyyMMdd date of the latest quote of any symbol; the first quote on a new date
    /// resets DayRealizedPnl.
    /// </summary>
    private string _pnlDay = "";

    public event Action<PaperTradeEvent>? TradeExecuted;
    public event Action<string, string>? EvaluateError;

    /// <summary>
    /// Counts each BUY and each SELL separately, so one round trip adds 2.
    /// </summary>
    public int TradeCount { get; private set; }
    public double RealizedPnl { get; private set; }
    public double DayRealizedPnl { get; private set; }
    public int RejectedFills { get; private set; }

    public bool EntriesBlocked
    {
        get { lock (_lock) return _entriesBlocked; }
        set { lock (_lock) _entriesBlocked = value; }
    }

    /// <param name="maxRows">종목당 보관하는 초 행 수 — 가득 차면 뒤쪽 절반을 남기고 이어 쓴다.</param>
    /// <param name="warmupRows">이만큼 행이 쌓이기 전에는 판단하지 않는다 (TradeSimulator 의 avgTime).</param>
    public PaperAutoTrader(string buySource, string sellSource, double betting, PaperMarket market,
        int maxRows, int warmupRows, ModelGates gates)
    {
        _buyProgram = Parser.Parse(buySource);
        _sellProgram = Parser.Parse(sellSource);
        _betting = betting;
        _market = market;
        // A floor of 2 means NewRow's trim to maxRows / 2 always keeps at least one row.
        _maxRows = Math.Max(maxRows, 2);
        _warmupRows = warmupRows;
        _gates = gates;
        // A model is loaded only when its gate is requested; a null model leaves that gate off in
        // Decide.
        if (gates.MlEntry) _mlEntry = AutopilotGate.TryLoadEntry();
        if (gates.MlExit) _mlExit = AutopilotGate.TryLoadExit();
        // The feature builder needs both the seconds and the minute column maps, and it is built
        // only when at least one model loaded.
        if (_mlEntry != null || _mlExit != null)
            _mlGate = new AutopilotGate(Findex, new FactorIndex(MinuteSeries.Factors));
    }

    /// <summary>
    /// Writes no row and makes no decision; the stored arrays are used by the next OnQuote for this
    /// symbol in place of the quote's single level.
    /// </summary>
    public void OnDepth(string symbol, double[] askPrices, double[] askQtys, double[] bidPrices, double[] bidQtys)
    {
        lock (_lock)
        {
            var st = State(symbol);
            (st.AskP, st.AskQ, st.BidP, st.BidQ) = (askPrices, askQtys, bidPrices, bidQtys);
        }
    }

    public void OnQuote(string symbol, DateTime timestampUtc, double last, double ask1, double bid1,
        double askQty1, double bidQty1, double buyVolume, double sellVolume, double tradeAmount,
        double open, double high, double low, double changePercent, double dayAmount,
        double buyAmount, double sellAmount)
    {
        // Collected here and raised after the lock, so TradeExecuted and EvaluateError handlers
        // run outside it.
        var events = new List<PaperTradeEvent>();
        string? error = null;
        lock (_lock)
        {
            var st = State(symbol);
            var et = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc), Eastern);
            // The Eastern local time as a yyyyMMddHHmmss number; later, index % 1000000 yields the
            // HHmmss part.
            long index = long.Parse(et.ToString("yyyyMMddHHmmss"));
            string day = et.ToString("yyyyMMdd");
            if (day != _pnlDay) { _pnlDay = day; DayRealizedPnl = 0; }
            // The per-symbol day volumes restart on this symbol's first quote of a new Eastern
            // date; they feed the Strength column.
            if (day != st.Day) { st.Day = day; st.DayBuyVol = st.DaySellVol = 0; }

            // A second quote in the same second overwrites the last row instead of appending, so
            // each row is one distinct second.
            bool rewrite = st.Rows > 0 && index == st.LastIndex;
            if (!rewrite) NewRow(st);
            int row = st.Rows - 1;
            var s = st.Series;
            // What the row held before, so a rewrite of the same second folds only the change.
            var before = new double[Summed.Length];
            for (int k = 0; k < Summed.Length; k++) before[k] = rewrite ? s.At(row, Summed[k]) : 0;
            // Only the net change enters the day total: if the row held BuyVol 100 and this quote
            // reports 150, DayBuyVol grows by 50, not 150.
            st.DayBuyVol += buyVolume - (rewrite ? s.At(row, Findex["BuyVol"]) : 0);
            st.DaySellVol += sellVolume - (rewrite ? s.At(row, Findex["SellVol"]) : 0);

            void Set(string name, double v) => s.Col(Findex[name])[row] = v;
            Set("index", index); Set("Price", last); Set("OpenPrice", open); Set("HighPrice", high); Set("LowPrice", low);
            Set("ChangePct", changePercent); Set("DayAmount", dayAmount);
            // For example, day buy 300 and day sell 200 give 150; the value stays 0 until any sell
            // volume arrives.
            Set("Strength", st.DaySellVol > 0 ? st.DayBuyVol / st.DaySellVol * 100 : 0);
            Set("BuyVol", buyVolume); Set("SellVol", sellVolume); Set("TradeAmount", tradeAmount);
            Set("BuyAmt", buyAmount); Set("SellAmt", sellAmount); Set("InUniverse", 1);
            // The latest book fills the levels; without one, level 1 comes from the quote.
            var (ap, aq) = st.AskP is null ? (new[] { ask1 }, new[] { askQty1 }) : (st.AskP, st.AskQ!);
            var (bp, bq) = st.BidP is null ? (new[] { bid1 }, new[] { bidQty1 }) : (st.BidP, st.BidQ!);
            // Levels past the end of the arrays are written as 0, so a one-level book fills level
            // 1 and zeroes levels 2 to 10.
            for (int k = 0; k < 10; k++)
            {
                s.Col(AskCols[k])[row] = k < ap.Length ? ap[k] : 0; s.Col(AskSizeCols[k])[row] = k < aq.Length ? aq[k] : 0;
                s.Col(BidCols[k])[row] = k < bp.Length ? bp[k] : 0; s.Col(BidSizeCols[k])[row] = k < bq.Length ? bq[k] : 0;
            }
            // Sums every entry given, so a book longer than ten levels adds more than the stored
            // columns show.
            Set("TotalAskSize", aq.Sum()); Set("TotalBidSize", bq.Sum());

            // The row is copied into the one-row scratch and the earlier summed values are
            // subtracted. With BuyVol 150 now and 100 before, the minute series receives 50.
            if (rewrite)
            {
                st.Scratch.CopyTailFrom(s, row + 1, 1);
                for (int k = 0; k < Summed.Length; k++) st.Scratch.Col(Summed[k])[0] -= before[k];
                st.Minute.OnSecond(st.Scratch, 0);
            }
            else st.Minute.OnSecond(s, row);

            st.LastIndex = index;
            st.LastQuoteUtc = timestampUtc;
            st.LastPrice = last;
            // Comes from the depth book if one was received, else from the quote's bid1;
            // positions, liquidation and unrealized P&L all value holdings at it.
            st.LastBid = bp[0];
            // Counts distinct seconds, and it is not reduced when NewRow trims rows, so warm-up is
            // judged on everything seen since this state was created.
            st.Seen += rewrite ? 0 : 1;
            // Returning inside the lock skips the raise loop; nothing has been queued yet, so
            // nothing is lost.
            if (st.Seen < _warmupRows) return;
            // Only DslRuntimeException is turned into EvaluateError; any other exception reaches
            // the caller, and the row written above is kept.
            try { Decide(symbol, st, row, index, timestampUtc, ap, aq, bp, bq, events); }
            catch (DslRuntimeException ex) { error = ex.Message; }
        }
        foreach (var e in events) TradeExecuted?.Invoke(e);
        if (error != null) EvaluateError?.Invoke(symbol, error);
    }

    /// <summary>
    /// OnDepth and OnQuote both create the state on first sight, so a book received before any
    /// quote gives a state with zero rows.
    /// </summary>
    private SymbolState State(string symbol)
    {
        if (!_symbols.TryGetValue(symbol, out var st))
            _symbols[symbol] = st = new SymbolState(_maxRows);
        return st;
    }

    /// <summary>
    /// Example with maxRows 1000: when 1000 rows are full, the last 500 move to the front, Rows
    /// becomes 500, and then 501, so the new row is written at index 500.
    /// </summary>
    private void NewRow(SymbolState st)
    {
        if (st.Rows >= _maxRows)
        {
            // Full: keep the later half and go on writing after it.
            int keep = _maxRows / 2;
            st.Series.CopyTailFrom(st.Series, st.Rows, keep);
            st.Rows = keep;
        }
        st.Rows++;
    }

    private void Decide(string symbol, SymbolState st, int row, long index, DateTime nowUtc,
        double[] ap, double[] aq, double[] bp, double[] bq, List<PaperTradeEvent> events)
    {
        var ctx = st.Context;
        ctx.SetRow(row, index);
        // Points the minute context at the minute series' newest row, the minute this second was
        // just folded into.
        st.MinuteContext.SetRow(st.Minute.Rows - 1, st.Minute.CurrentIndex);
        double last = st.LastPrice;
        bool holding = st.Qty > 0;
        double profitPct = 0, profitAmt = 0, holdSec = 0;
        if (holding)
        {
            (_, profitAmt, profitPct) = Profit(st.EntryPrice * st.Qty, last * st.Qty);
            // Both start at 0 on entry, so MaxProfit only rises above 0 and MinProfit only falls
            // below it, and one tick moves at most one of them.
            if (profitPct > st.MaxProfit) st.MaxProfit = profitPct;
            else if (profitPct < st.MinProfit) st.MinProfit = profitPct;
            // Hold time is measured between quote timestamps, not by the wall clock.
            holdSec = (nowUtc - st.EntryUtc).TotalSeconds;
        }
        ctx.SetEngineVar("ProfitPct", profitPct);
        ctx.SetEngineVar("ProfitAmount", profitAmt);
        ctx.SetEngineVar("MaxProfitPct", holding ? st.MaxProfit : 0.0);
        ctx.SetEngineVar("MinProfitPct", holding ? st.MinProfit : 0.0);
        ctx.SetEngineVar("HoldTime", holdSec);
        ctx.SetEngineVar("PositionQty", holding ? st.Qty : 0.0);
        ctx.SetEngineVar("EntryPrice", holding ? st.EntryPrice : 0.0);
        // Split counts and Position are always 0 here; only one whole position per symbol exists.
        ctx.SetEngineVar("BuySplitCount", 0.0);
        ctx.SetEngineVar("SellSplitCount", 0.0);
        ctx.SetEngineVar("Position", 0.0);

        if (!holding)
        {
            if (_entriesBlocked) return;
            Run(st, _buyProgram);
            // The program's verdict is read from the context flag, not from the preset buy/sell
            // locals.
            if (!ctx.BuySignaled) return;
            if (_mlEntry != null && _mlGate != null)
            {
                // The entry model applies only in its regular-hours domain, judged on the HHmmss
                // part of the index; outside it no buy happens at all.
                if (!AutopilotGate.InRthDomain(index % 1000000L)) return;
                _mlGate.ComputeEntry(st.Series, row, st.Minute, _mlFeat);
                if (_mlEntry.PredictBinary(_mlFeat) < _gates.MlEntryThr) return;
            }
            // US stocks size through BuyCountUs; other markets use betting / last, which may be
            // fractional.
            double qty = _market == PaperMarket.UsStock ? FillModel.BuyCountUs(_betting, last) : _betting / last;
            // The negated test also rejects NaN as well as zero and negative sizes.
            if (!(qty > 0)) return;
            var (money, filled) = FillModel.CalcFillAmount(qty, ap, aq);
            // A book too thin for the size counts as a rejected fill, and no position opens.
            if (!filled) { RejectedFills++; return; }
            double price = _market == PaperMarket.UsStock ? FillModel.OrderPriceUs(money, qty) : money / qty;
            st.Qty = qty;
            st.EntryPrice = price;
            st.EntryUtc = nowUtc;
            st.MaxProfit = st.MinProfit = 0;
            // Starts below any real percentage, so the first exit check sets the running maximum.
            st.RingMax = double.MinValue;
            st.SellPendingSinceUtc = null;
            events.Add(new PaperTradeEvent(symbol, "BUY", price, qty, 0, 0, nowUtc, "signal"));
            TradeCount++;
            return;
        }

        bool forceSell = false;
        if (_mlExit != null && _mlGate != null && bp[0] > 0 && AutopilotGate.InRthDomain(index % 1000000L))
        {
            // The exit features use the best bid, not the last trade: entry at 10 and bid 10.5
            // give 5%.
            double ringPct = (bp[0] / st.EntryPrice - 1.0) * 100.0;
            if (ringPct > st.RingMax) st.RingMax = ringPct;
            _mlGate.ComputeExit(st.Series, row, st.Minute, holdSec, ringPct, st.RingMax, _mlExitFeat);
            // Forces a sale when the exit model's score falls below MlExitThr.
            forceSell = _mlExit.PredictBinary(_mlExitFeat) < _gates.MlExitThr;
        }
        // The sell program still runs when a sale is forced; the close reason is "signal" whenever
        // the program itself signalled.
        Run(st, _sellProgram);
        if (!ctx.SellSignaled && !forceSell) return;
        var (sold, ok) = FillModel.CalcFillAmount(st.Qty, bp, bq);
        if (!ok)
        {
            RejectedFills++;
            // Only the first failed attempt is recorded, so CheckZombies measures from it; Close
            // clears it once a fill succeeds.
            st.SellPendingSinceUtc ??= nowUtc;
            return;
        }
        double sellPrice = _market == PaperMarket.UsStock ? FillModel.OrderPriceUs(sold, st.Qty) : sold / st.Qty;
        Close(symbol, st, sellPrice, nowUtc, ctx.SellSignaled ? "signal" : "ML exit", events);
    }

    /// <summary>
    /// Qty 0 marks the symbol flat; the entry fields stay as they were until the next buy
    /// overwrites them.
    /// </summary>
    private void Close(string symbol, SymbolState st, double price, DateTime nowUtc, string reason, List<PaperTradeEvent> events)
    {
        var (_, profit, pct) = Profit(st.EntryPrice * st.Qty, price * st.Qty);
        events.Add(new PaperTradeEvent(symbol, "SELL", price, st.Qty, pct, profit, nowUtc, reason));
        TradeCount++;
        RealizedPnl += profit;
        DayRealizedPnl += profit;
        st.Qty = 0;
        st.SellPendingSinceUtc = null;
    }

    /// <summary>
    /// US stocks use the StockOsUsd rules; every other market uses CoinSpot.
    /// </summary>
    private (double revenue, double profit, double pct) Profit(double bought, double sold) =>
        _market == PaperMarket.UsStock ? ProfitCalc.StockOsUsd(bought, sold) : ProfitCalc.CoinSpot(bought, sold);

    /// <summary>
    /// Locals are cleared on each run, so a variable set by one quote's evaluation never carries to
    /// the next.
    /// </summary>
    private static void Run(SymbolState st, IReadOnlyList<Stmt> program)
    {
        var interpreter = st.Interpreter;
        interpreter.Locals.Clear();
        interpreter.Locals["매수"] = true;
        interpreter.Locals["매도"] = false;
        interpreter.Locals["buy"] = true;
        interpreter.Locals["sell"] = false;
        interpreter.Execute(program);
    }

    /// <summary>마지막 매수호가로 평가한 보유분의 손익 합.</summary>
    public double UnrealizedPnl()
    {
        lock (_lock)
            return _symbols.Values.Where(s => s.Qty > 0)
                .Sum(s => Profit(s.EntryPrice * s.Qty, s.LastBid * s.Qty).profit);
    }

    public IReadOnlyList<PaperPosition> Positions()
    {
        lock (_lock)
            return _symbols.Where(kv => kv.Value.Qty > 0)
                .Select(kv => new PaperPosition(kv.Key, kv.Value.Qty, kv.Value.EntryPrice, kv.Value.LastBid,
                    Profit(kv.Value.EntryPrice * kv.Value.Qty, kv.Value.LastBid * kv.Value.Qty).pct))
                .ToList();
    }

    /// <summary>
    /// Only holdings are checked, and one symbol can be reported both stale and stuck.
    /// </summary>
    public IReadOnlyList<PaperZombie> CheckZombies(DateTime nowUtc, TimeSpan staleQuote, TimeSpan stuckExit)
    {
        var list = new List<PaperZombie>();
        lock (_lock)
            foreach (var (sym, st) in _symbols)
            {
                if (st.Qty <= 0) continue;
                var quiet = nowUtc - st.LastQuoteUtc;
                if (quiet > staleQuote) list.Add(new PaperZombie(sym, "stale", $"시세 {quiet.TotalSeconds:F0}초 미수신"));
                if (st.SellPendingSinceUtc is { } since && nowUtc - since > stuckExit)
                    list.Add(new PaperZombie(sym, "stuck", $"매도 신호 후 {(nowUtc - since).TotalSeconds:F0}초 미체결"));
            }
        return list;
    }

    /// <summary>보유가 없고 idle 동안 시세가 없던 종목의 상태를 버린다. 버린 수를 돌려준다.</summary>
    public int EvictIdle(TimeSpan idle, DateTime nowUtc)
    {
        // Holdings are never evicted; an evicted symbol's next quote starts fresh history and a
        // new warm-up.
        lock (_lock)
        {
            var idleSymbols = _symbols.Where(kv => kv.Value.Qty <= 0 && nowUtc - kv.Value.LastQuoteUtc > idle)
                .Select(kv => kv.Key).ToList();
            foreach (var s in idleSymbols) _symbols.Remove(s);
            return idleSymbols.Count;
        }
    }

    /// <summary>보유 전량을 각 종목의 마지막 매수호가로 청산한다. 매수호가를 받은 적 없는 종목은 남기고 돌려준다.</summary>
    public (int Closed, IReadOnlyList<string> Unclosed) LiquidateAll(string reason)
    {
        // Fills at the last bid without walking the book, stamped with that symbol's last quote
        // time; events are raised after the lock.
        var events = new List<PaperTradeEvent>();
        var unclosed = new List<string>();
        lock (_lock)
            foreach (var (sym, st) in _symbols)
            {
                if (st.Qty <= 0) continue;
                if (st.LastBid <= 0) { unclosed.Add(sym); continue; }
                Close(sym, st, st.LastBid, st.LastQuoteUtc, reason, events);
            }
        foreach (var e in events) TradeExecuted?.Invoke(e);
        return (events.Count, unclosed);
    }

    /// <summary>
    /// Scratch is a one-row buffer used only for rewritten seconds; the minute series holds one row
    /// per minute of stored seconds plus two, and the minute context is attached so DSL code can
    /// read minute data.
    /// </summary>
    private sealed class SymbolState
    {
        public readonly TickSeries Series;
        public readonly TickSeries Scratch = new(1, FactorNames.Seconds.Count);
        public readonly MinuteSeries Minute;
        public readonly StrategyDslContext Context;
        public readonly StrategyDslContext MinuteContext;
        public readonly Interpreter Interpreter;
        public int Rows, Seen;
        public long LastIndex;
        public string Day = "";
        public double DayBuyVol, DaySellVol;
        public double[]? AskP, AskQ, BidP, BidQ;
        public DateTime LastQuoteUtc;
        public double LastPrice, LastBid;
        public double Qty, EntryPrice, MaxProfit, MinProfit, RingMax;
        public DateTime EntryUtc;
        public DateTime? SellPendingSinceUtc;

        public SymbolState(int maxRows)
        {
            Series = new TickSeries(maxRows, FactorNames.Seconds.Count);
            Minute = new MinuteSeries(maxRows / 60 + 2, Findex);
            Context = new StrategyDslContext(Series, Findex, [], [], 2, 1, 1);
            MinuteContext = new StrategyDslContext(Minute.Series, Minute.Findex, [], [], 2, 1, 1);
            Context.AttachMinute(MinuteContext);
            Interpreter = new Interpreter(Context);
        }
    }
}
