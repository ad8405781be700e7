namespace TaldeTo.Brokers.Abstractions;

public readonly record struct BookLevel(double Price, double Qty);

/// <summary>A symbol's book, best level first.</summary>
public sealed record BookDepth(string Symbol, BookLevel[] Asks, BookLevel[] Bids);

/// <summary>
/// One symbol's market at one moment. The level arrays always hold five levels (zero where
/// unknown); volumes and amounts are those of the current second, day fields of the New York day.
/// </summary>
public sealed record TickSnapshot(
    string Symbol,
    DateTime TimestampUtc,
    double LastPrice,
    double[] AskPrices,
    double[] BidPrices,
    double[] AskQtys,
    double[] BidQtys,
    double BuyVolume,
    double SellVolume,
    double TradeAmount,
    double OpenPrice,
    double HighPrice,
    double LowPrice,
    double ChangePercent,
    double DayAmount,
    double BuyAmount,
    double SellAmount,
    double AskQty10,
    double BidQty10,
    double Strength);

/// <summary>
/// Folds every broker's quote, trade, book and day updates into TickSnapshots, per symbol: the
/// one place where per-second volumes, day fields, change % and strength are worked out.
/// </summary>
public sealed class SnapshotBuilder
{
    private const int Levels = 10;
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private readonly Dictionary<string, Sym> _syms = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Best bid and ask (level 1).</summary>
    public TickSnapshot Quote(string symbol, DateTime utc, double bid, double bidQty, double ask, double askQty)
    {
        lock (_lock)
        {
            var s = Roll(symbol, utc);
            if (bid > 0) s.Bids[0] = new BookLevel(bid, bidQty);
            if (ask > 0) s.Asks[0] = new BookLevel(ask, askQty);
            return Snapshot(symbol, s, utc);
        }
    }

    /// <summary>A book of up to ten levels a side replaces the current one.</summary>
    public TickSnapshot Book(string symbol, DateTime utc, IReadOnlyList<BookLevel> asks, IReadOnlyList<BookLevel> bids)
    {
        lock (_lock)
        {
            var s = Roll(symbol, utc);
            for (int k = 0; k < Levels; k++)
            {
                s.Asks[k] = k < asks.Count ? asks[k] : default;
                s.Bids[k] = k < bids.Count ? bids[k] : default;
            }
            return Snapshot(symbol, s, utc);
        }
    }

    /// <summary>
    /// Direction of a trade at <paramref name="price"/>: +1 at or above the ask, -1 at or below the
    /// bid, otherwise the nearer side of the mid (+1 with no book).
    /// </summary>
    public int Side(string symbol, double price)
    {
        lock (_lock)
        {
            if (!_syms.TryGetValue(symbol, out var s)) return 1;
            double ask = s.Asks[0].Price, bid = s.Bids[0].Price;
            if (ask > 0 && price >= ask) return 1;
            if (bid > 0 && price <= bid) return -1;
            return ask > 0 && bid > 0 && price < (ask + bid) / 2 ? -1 : 1;
        }
    }

    /// <summary>A trade; <paramref name="dir"/> +1 buy, -1 sell, 0 to take it from the book.</summary>
    public TickSnapshot Trade(string symbol, DateTime utc, double price, double qty, int dir)
    {
        if (dir == 0) dir = Side(symbol, price);
        lock (_lock)
        {
            var s = Roll(symbol, utc);
            double amount = price * qty;
            s.Last = price;
            s.SecAmount += amount;
            s.DayAmount += amount;
            if (dir > 0) { s.SecBuyVol += qty; s.SecBuyAmt += amount; s.DayBuyVol += qty; }
            else { s.SecSellVol += qty; s.SecSellAmt += amount; s.DaySellVol += qty; }
            if (s.Open <= 0) s.Open = price;
            s.High = Math.Max(s.High, price);
            s.Low = s.Low <= 0 ? price : Math.Min(s.Low, price);
            return Snapshot(symbol, s, utc);
        }
    }

    /// <summary>Day figures a venue reports itself; a zero leaves the builder's own value.</summary>
    public TickSnapshot Day(string symbol, DateTime utc, double open, double high, double low, double prevClose, double dayAmount, double last = 0)
    {
        lock (_lock)
        {
            var s = Roll(symbol, utc);
            if (open > 0) s.Open = open;
            if (high > 0) s.High = high;
            if (low > 0) s.Low = low;
            if (prevClose > 0) s.PrevClose = prevClose;
            if (dayAmount > 0) s.DayAmount = dayAmount;
            if (last > 0) s.Last = last;
            return Snapshot(symbol, s, utc);
        }
    }

    /// <summary>The current book of <paramref name="symbol"/>, levels with a price only.</summary>
    public BookDepth Depth(string symbol)
    {
        lock (_lock)
        {
            var s = _syms.GetValueOrDefault(symbol) ?? new Sym();
            return new BookDepth(symbol, s.Asks.Where(l => l.Price > 0).ToArray(), s.Bids.Where(l => l.Price > 0).ToArray());
        }
    }

    /// <summary>The symbol's state, with the second's sums cleared on a new second and the day's on a new New York day.</summary>
    private Sym Roll(string symbol, DateTime utc)
    {
        if (!_syms.TryGetValue(symbol, out var s)) _syms[symbol] = s = new Sym();
        long second = utc.Ticks / TimeSpan.TicksPerSecond;
        if (second != s.Second)
        {
            s.Second = second;
            s.SecBuyVol = s.SecSellVol = s.SecBuyAmt = s.SecSellAmt = s.SecAmount = 0;
        }
        var day = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Eastern).Date;
        if (day != s.Day)
        {
            if (s.Day != default && s.Last > 0) s.PrevClose = s.Last;
            s.Day = day;
            s.Open = s.High = s.Low = s.DayAmount = s.DayBuyVol = s.DaySellVol = 0;
        }
        return s;
    }

    private static TickSnapshot Snapshot(string symbol, Sym s, DateTime utc)
    {
        double[] Five(BookLevel[] side, bool price) => side.Take(5).Select(l => price ? l.Price : l.Qty).ToArray();
        return new TickSnapshot(symbol, utc, s.Last,
            Five(s.Asks, true), Five(s.Bids, true), Five(s.Asks, false), Five(s.Bids, false),
            s.SecBuyVol, s.SecSellVol, s.SecAmount, s.Open, s.High, s.Low,
            s.PrevClose > 0 && s.Last > 0 ? (s.Last / s.PrevClose - 1) * 100 : 0,
            s.DayAmount, s.SecBuyAmt, s.SecSellAmt,
            s.Asks.Sum(l => l.Qty), s.Bids.Sum(l => l.Qty),
            s.DaySellVol > 0 ? s.DayBuyVol / s.DaySellVol * 100 : 0);
    }

    private sealed class Sym
    {
        public readonly BookLevel[] Asks = new BookLevel[Levels], Bids = new BookLevel[Levels];
        public long Second;
        public DateTime Day;
        public double Last, Open, High, Low, PrevClose, DayAmount, DayBuyVol, DaySellVol;
        public double SecBuyVol, SecSellVol, SecBuyAmt, SecSellAmt, SecAmount;
    }
}
