using System.Collections.Generic;

namespace TaldeTo.Engine.Market;

/// <summary>
/// Second-input series with each day's minute bars built in baseline mode (bar boundary
/// <c>minuteKey = sec.index / 100</c>, first observed price = OpenPrice, observed high/low,
/// per-second volume sums). The minute table is filled in place as seconds arrive.
///
/// The table rolls when full by keeping the last keep-on-roll rows (≥ 2).
/// <see cref="OnSecond"/> returns the minute row the second landed in.
/// </summary>
public sealed class MinuteSeries
{
    // Minute factor layout: the fixed baseline first (must not shift), then the
    // copy-through block kept verbatim
    // so the caller's factor lookups stay valid when it passes minuteFindex:null
    // in baseline mode.
    public static readonly string[] Factors =
    {
        "index", "Price", "OpenPrice", "HighPrice", "LowPrice", "ChangePct",
        "DayAmount", "Strength", "BuyVol", "SellVol", "CandleOpen", "CandleHigh",
        "CandleLow", "TradeAmount", "HlMidPct", "HlRangePct", "BuyAmt", "SellAmt",
        "DayBuyAmt", "MaxBuyAmt", "MaxBuyPrice", "DaySellAmt", "MaxSellAmt",
        "MaxSellPrice",
        // copy-through (verbatim from the second series, last-of-minute value)
        "Ask1", "Bid1", "AskSize1", "BidSize1", "Ask2", "Bid2", "AskSize2", "BidSize2",
        "Ask3", "Bid3", "AskSize3", "BidSize3", "Ask4", "Bid4", "AskSize4", "BidSize4",
        "Ask5", "Bid5", "AskSize5", "BidSize5", "Ask6", "Bid6", "AskSize6", "BidSize6",
        "Ask7", "Bid7", "AskSize7", "BidSize7", "Ask8", "Bid8", "AskSize8", "BidSize8",
        "Ask9", "Bid9", "AskSize9", "BidSize9", "Ask10", "Bid10", "AskSize10", "BidSize10",
        "TotalAskSize", "TotalBidSize", "AskLevels", "BidLevels", "InUniverse",
    };

    /// <summary>Columns copied verbatim from the second series: book levels 1–10 + the
    /// four derived book sizes, and identity columns. Minute close = last second.</summary>
    static string[] BuildCopyThrough()
    {
        // Keeps the order of the Factors copy-through block only loosely; position here decides
        // nothing, since each name is resolved through both factor indexes in the constructor.
        var l = new List<string>
        {
            "Price", "OpenPrice", "HighPrice", "LowPrice", "ChangePct", "DayAmount",
            "Strength", "HlMidPct", "HlRangePct", "DayBuyAmt", "MaxBuyAmt",
            "MaxBuyPrice", "DaySellAmt", "MaxSellAmt", "MaxSellPrice",
            "TotalAskSize", "TotalBidSize", "AskLevels", "BidLevels", "InUniverse",
        };
        // Appends book levels 1 to 10 as Ask, Bid, AskSize, BidSize per level, forty names in all.
        for (int i = 1; i <= 10; i++)
        {
            l.Add($"Ask{i}"); l.Add($"Bid{i}"); l.Add($"AskSize{i}"); l.Add($"BidSize{i}");
        }
        return l.ToArray();
    }

    static readonly string[] CopyThrough = BuildCopyThrough();

    readonly int _keepOnRoll;
    readonly int _sIndex, _sPrice, _sBuyVol, _sSellVol, _sAmt, _sBuyAmt, _sSellAmt;
    readonly int[] _copyFrom, _copyTo;
    readonly int _mMinO, _mMinH, _mMinL, _mBuyQty, _mSellQty, _mAmt, _mBuyAmt, _mSellAmt;
    readonly int _copyCount;
    long _minuteKey = -1;
    double _o, _h, _l, _buyQty, _sellQty, _buyAmt, _sellAmt, _amt;

    public TickSeries Series { get; }
    public FactorIndex Findex { get; }
    public int Rows { get; private set; }

    public MinuteSeries(int capacity, FactorIndex secFindex, int keepOnRoll = 2)
    {
        // Returns -1 for an absent factor, so optional second-series columns are skipped rather
        // than throwing.
        int Idx(FactorIndex fx, string name) => fx.Contains(name) ? fx[name] : -1;
        // Floors capacity at 2 so a roll always has a row to keep and a row to write into.
        Series = new TickSeries(System.Math.Max(capacity, 2), Factors.Length);
        Findex = new FactorIndex(Factors);
        // Floors keep-on-roll at 2 whatever the caller passes; 0 or 1 becomes 2.
        _keepOnRoll = System.Math.Max(keepOnRoll, 2);
        // Index and Price are required: a second series without them throws here, unlike the
        // optional volume and amount columns.
        _sIndex = secFindex["index"]; _sPrice = secFindex["Price"];
        _sBuyVol = Idx(secFindex, "BuyVol"); _sSellVol = Idx(secFindex, "SellVol");
        _sAmt = Idx(secFindex, "TradeAmount"); _sBuyAmt = Idx(secFindex, "BuyAmt");
        _sSellAmt = Idx(secFindex, "SellAmt");
        var from = new List<int>(CopyThrough.Length);
        var to = new List<int>(CopyThrough.Length);
        foreach (var n in CopyThrough)
        {
            int f = Idx(secFindex, n);
            // Only names present in the second series are copied; the rest stay at whatever the
            // minute column already holds.
            if (f >= 0) { from.Add(f); to.Add(Findex[n]); }
        }
        _copyFrom = from.ToArray(); _copyTo = to.ToArray(); _copyCount = _copyFrom.Length;
        _mMinO = Findex["CandleOpen"]; _mMinH = Findex["CandleHigh"]; _mMinL = Findex["CandleLow"];
        _mBuyQty = Findex["BuyVol"]; _mSellQty = Findex["SellVol"]; _mAmt = Findex["TradeAmount"];
        _mBuyAmt = Findex["BuyAmt"]; _mSellAmt = Findex["SellAmt"];
    }

    /// <summary>Fold one second (row <paramref name="secRow"/> of <paramref name="sec"/>)
    /// into the minute table. Returns the minute row it landed in.</summary>
    public int OnSecond(TickSeries sec, int secRow)
    {
        // Casts to long before dividing, so the division truncates. Example: index 93015 gives bar
        // 930, and 93059 gives the same bar.
        long bar = (long)sec.At(secRow, _sIndex) / 100;   // second index is 100x-scaled
        double px = sec.At(secRow, _sPrice);

        // Any change of key, including a backwards one, opens a new row; bars are never merged
        // back into an earlier row.
        if (bar != _minuteKey)
        {
            _minuteKey = bar;
            // Seeds open, high and low with the first price of the minute, even if that price is
            // zero.
            _o = _h = _l = px; _buyQty = _sellQty = _buyAmt = _sellAmt = _amt = 0;
            if (Rows >= Series.Rows)
            {
                // Roll: keep the last KeepOnRoll rows.
                int k = System.Math.Min(_keepOnRoll, Rows - 1);
                for (int f = 0; f < Series.Factors; f++)
                {
                    var col = Series.Col(f);
                    // Shifting before Rows++ means the new bar lands at row k, right after the
                    // kept tail.
                    System.Array.Copy(col, Rows - k, col, 0, k);
                }
                Rows = k;
            }
            Rows++;
        }

        if (px > _h) _h = px;
        // Ignores non-positive prices for the low, but a zero first price stays as the low for
        // that minute.
        if (px < _l && px > 0) _l = px;
        if (_sBuyVol >= 0) _buyQty += sec.At(secRow, _sBuyVol);
        if (_sSellVol >= 0) _sellQty += sec.At(secRow, _sSellVol);
        if (_sAmt >= 0) _amt += sec.At(secRow, _sAmt);
        if (_sBuyAmt >= 0) _buyAmt += sec.At(secRow, _sBuyAmt);
        if (_sSellAmt >= 0) _sellAmt += sec.At(secRow, _sSellAmt);

        // Rewrites the whole current row on every second, so the returned row is always complete
        // up to the latest second.
        int m = Rows - 1;
        Series.Col(0)[m] = bar * 100;          // minute index convention
        Series.Col(_mMinO)[m] = _o;
        Series.Col(_mMinH)[m] = _h;
        Series.Col(_mMinL)[m] = _l;
        Series.Col(_mBuyQty)[m] = _buyQty;
        Series.Col(_mSellQty)[m] = _sellQty;
        Series.Col(_mAmt)[m] = _amt;
        Series.Col(_mBuyAmt)[m] = _buyAmt;
        Series.Col(_mSellAmt)[m] = _sellAmt;
        for (int i = 0; i < _copyCount; i++)
            Series.Col(_copyTo[i])[m] = sec.At(secRow, _copyFrom[i]);
        return m;
    }

    /// <summary>Minute key (bar*100) of the row currently being built — used to
    /// snapshot/restore the boundary for retrospective re-fold.</summary>
    public long CurrentIndex => _minuteKey * 100;

    /// <summary>Number of minute bars in a day block (delimited by time column),
    /// for folding the minute table with the per-day lag-1 fence.</summary>
    public static int CountMinutes(double[] timeCol, int rows)
    {
        int n = 0; long last = -1;
        for (int i = 0; i < rows; i++)
        {
            // Uses the same truncating bar rule as OnSecond, so counts match the rows it would
            // build. Counts key changes, so a key that recurs non-adjacently counts twice.
            long k = (long)timeCol[i] / 100;
            if (k != last) { n++; last = k; }
        }
        return n;
    }
}
