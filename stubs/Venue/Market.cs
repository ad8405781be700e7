// Part of the venue stand-in (stubs/Venue, see Program.cs): it replaces the brokers' real venues.
using System.Diagnostics;
using System.Globalization;

namespace TaldeTo.Venue;

/// <summary>One replayed CSV row: a book update, and a trade when Size is above zero (Side +1 buy, -1 sell).</summary>
public sealed record TickRow(double Time, string Symbol, double Price, double Size, int Side,
    (double Price, double Qty)[] Bids, (double Price, double Qty)[] Asks);

/// <summary>A symbol's current market: book, last trade and the day's open, high, low, volume and turnover.</summary>
public sealed class SymbolBook(string symbol)
{
    public string Symbol { get; } = symbol;
    public (double Price, double Qty)[] Bids { get; set; } = [];
    public (double Price, double Qty)[] Asks { get; set; } = [];
    public double Last { get; set; }
    public double PrevClose { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Volume { get; set; }
    public double Turnover { get; set; }
    public double ChangePct => PrevClose > 0 && Last > 0 ? (Last / PrevClose - 1) * 100 : 0;
    public double BestBid => Bids.Length > 0 ? Bids[0].Price : 0;
    public double BestAsk => Asks.Length > 0 ? Asks[0].Price : 0;
}

public sealed class VenueOrder
{
    public required string Id { get; init; }
    public required string ClientId { get; init; }
    public required string Account { get; init; }
    public required string Symbol { get; init; }
    public required bool Buy { get; init; }
    public required double Qty { get; init; }
    public required bool Market { get; init; }
    public required double Limit { get; init; }
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    /// <summary>new, filled or rejected.</summary>
    public string Status { get; set; } = "new";
    public double FilledQty { get; set; }
    public double AvgPrice { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class VenueAccount(double cash)
{
    public double Cash { get; set; } = cash;
    public Dictionary<string, (double Qty, double AvgPrice)> Positions { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The market every broker surface serves: replays the CSV rows in time order (scaled by speed,
/// looping at the end), keeps each symbol's book and day figures, and fills each surface's orders
/// against that book — market orders at once at the best opposite price, limit orders at once when
/// marketable, otherwise when a later row crosses them.
/// </summary>
public sealed class Market
{
    private readonly TickRow[] _rows;
    private readonly double _speed;
    private readonly double _cash;
    private readonly Dictionary<string, SymbolBook> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VenueAccount> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<VenueOrder> _resting = [];
    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private int _orderSeq;

    /// <summary>After each row is applied: the row and its symbol's book.</summary>
    public event Action<TickRow, SymbolBook>? Ticked;

    /// <summary>Each order change: accepted (new), filled or rejected.</summary>
    public event Action<VenueOrder>? OrderChanged;

    public Market(IEnumerable<TickRow> rows, double speed, double cash)
    {
        _rows = rows.OrderBy(r => r.Time).ToArray();
        _speed = speed > 0 ? speed : 1;
        _cash = cash;
        foreach (var r in _rows)
            if (!_books.ContainsKey(r.Symbol)) _books[r.Symbol] = new SymbolBook(r.Symbol) { PrevClose = r.Price };
    }

    /// <summary>Reads a CSV whose header names its columns (time, symbol, price, size, side, bid, bidsize, ask, asksize, bid2..ask10).</summary>
    public static IEnumerable<TickRow> ReadCsv(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
        var head = lines[0].Split(',').Select(h => h.Trim().ToLowerInvariant()).ToList();
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',');
            string Cell(string name) { int i = head.IndexOf(name); return i >= 0 && i < cells.Length ? cells[i].Trim() : ""; }
            double Num(string name) => double.TryParse(Cell(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            (double, double)[] Side(string side) => Enumerable.Range(1, 10)
                .Select(k => (Num(k == 1 ? side : side + k), Num(k == 1 ? side + "size" : side + "size" + k)))
                .TakeWhile(l => l.Item1 > 0).ToArray();
            var s = Cell("side").ToLowerInvariant();
            yield return new TickRow(Num("time"), Cell("symbol"), Num("price"), Num("size"), s.StartsWith('s') ? -1 : 1, Side("bid"), Side("ask"));
        }
    }

    public IReadOnlyList<string> Symbols => _books.Keys.Order().ToList();

    /// <summary>Numbers as the venues write them in JSON strings, and read back.</summary>
    public static string Text(double v) => v.ToString(CultureInfo.InvariantCulture);

    public static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    public SymbolBook? Book(string symbol)
    {
        lock (_lock) return _books.GetValueOrDefault(symbol);
    }

    public VenueAccount Account(string name)
    {
        lock (_lock)
        {
            if (!_accounts.TryGetValue(name, out var a)) _accounts[name] = a = new VenueAccount(_cash);
            return a;
        }
    }

    /// <summary>Cash plus the account's positions at their last prices.</summary>
    public double Equity(string name)
    {
        var a = Account(name);
        lock (_lock) return a.Cash + a.Positions.Sum(p => p.Value.Qty * (_books.GetValueOrDefault(p.Key)?.Last ?? p.Value.AvgPrice));
    }

    public void Start() => _ = Task.Run(() => ReplayAsync(_stop.Token));

    public void Stop() => _stop.Cancel();

    private async Task ReplayAsync(CancellationToken ct)
    {
        if (_rows.Length == 0) return;
        double span = _rows[^1].Time + 1;
        var clock = Stopwatch.StartNew();
        for (long lap = 0; !ct.IsCancellationRequested; lap++)
            foreach (var row in _rows)
            {
                var due = TimeSpan.FromSeconds((lap * span + row.Time) / _speed) - clock.Elapsed;
                try { if (due > TimeSpan.Zero) await Task.Delay(due, ct); }
                catch (OperationCanceledException) { return; }
                Apply(row);
            }
    }

    private void Apply(TickRow row)
    {
        SymbolBook book;
        var fills = new List<VenueOrder>();
        lock (_lock)
        {
            book = _books[row.Symbol];
            if (row.Bids.Length > 0) book.Bids = row.Bids;
            if (row.Asks.Length > 0) book.Asks = row.Asks;
            if (row.Size > 0)
            {
                book.Last = row.Price;
                book.Volume += row.Size;
                book.Turnover += row.Price * row.Size;
                if (book.Open <= 0) book.Open = book.Low = row.Price;
                book.High = Math.Max(book.High, row.Price);
                book.Low = Math.Min(book.Low, row.Price);
            }
            // Resting limit orders fill at their limit once the book crosses them.
            foreach (var o in _resting.Where(o => o.Symbol.Equals(row.Symbol, StringComparison.OrdinalIgnoreCase)).ToList())
                if (o.Buy ? book.BestAsk > 0 && book.BestAsk <= o.Limit : book.BestBid > 0 && book.BestBid >= o.Limit)
                {
                    _resting.Remove(o);
                    Fill(o, o.Limit);
                    fills.Add(o);
                }
        }
        Ticked?.Invoke(row, book);
        foreach (var o in fills) OrderChanged?.Invoke(o);
    }

    /// <summary>Places an order for <paramref name="account"/>; OrderChanged reports it as new, then filled or rejected.</summary>
    public VenueOrder Place(string account, string symbol, bool buy, double qty, bool market, double limit, string clientId)
    {
        VenueOrder o;
        bool filled = false;
        lock (_lock)
        {
            o = new VenueOrder
            {
                Id = (++_orderSeq).ToString(CultureInfo.InvariantCulture), ClientId = clientId, Account = account,
                Symbol = symbol, Buy = buy, Qty = qty, Market = market, Limit = limit,
            };
            var book = _books.GetValueOrDefault(symbol);
            double best = book == null ? 0 : buy ? book.BestAsk : book.BestBid;
            var held = Account(account).Positions.GetValueOrDefault(symbol).Qty;
            if (book == null) Reject(o, "unknown symbol " + symbol);
            else if (qty <= 0) Reject(o, "qty must be positive");
            else if (!buy && held < qty) Reject(o, "insufficient qty available for order");
            else if (buy && qty * (market ? best : limit) > Account(account).Cash) Reject(o, "insufficient buying power");
            else if (market && best <= 0) Reject(o, "no quote for " + symbol);
            else if (market || (buy ? best > 0 && best <= limit : best > 0 && best >= limit)) { Fill(o, best); filled = true; }
            else _resting.Add(o);
        }
        if (o.Status != "rejected")
        {
            OrderChanged?.Invoke(new VenueOrder
            {
                Id = o.Id, ClientId = o.ClientId, Account = o.Account, Symbol = o.Symbol, Buy = o.Buy,
                Qty = o.Qty, Market = o.Market, Limit = o.Limit,
            });
        }
        if (filled || o.Status == "rejected") OrderChanged?.Invoke(o);
        return o;
    }

    private static void Reject(VenueOrder o, string reason) => (o.Status, o.Reason) = ("rejected", reason);

    private void Fill(VenueOrder o, double price)
    {
        var a = Account(o.Account);
        var (qty, avg) = a.Positions.GetValueOrDefault(o.Symbol);
        if (o.Buy)
        {
            a.Cash -= o.Qty * price;
            a.Positions[o.Symbol] = (qty + o.Qty, (qty * avg + o.Qty * price) / (qty + o.Qty));
        }
        else
        {
            a.Cash += o.Qty * price;
            if (qty - o.Qty > 1e-12) a.Positions[o.Symbol] = (qty - o.Qty, avg);
            else a.Positions.Remove(o.Symbol);
        }
        (o.Status, o.FilledQty, o.AvgPrice) = ("filled", o.Qty, price);
    }
}
