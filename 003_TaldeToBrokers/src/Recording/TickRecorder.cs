/*
 * Records each symbol's quote snapshots into up to two SQLite files: a per-second file that keeps
 * the last snapshot of each New York second, and a per-minute file that keeps running sums of the
 * flow columns, last values of the rest and a price candle. OnDepth and OnUniverse only store
 * state under the shared lock. OnSnapshot later reads that state into the row it builds. Each
 * symbol's Sym holds the row buffers and the minute accumulators that Write carries from one
 * snapshot to the next. DbFile owns one connection per file, creates each symbol's table on first
 * use and keeps a prepared upsert for it.
 */
using Microsoft.Data.Sqlite;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Engine.Market;

namespace TaldeTo.Brokers.Recording;

/// <summary>
/// 시세 녹화 — 종목마다 테이블 하나, "index"(뉴욕 시각 yyyyMMddHHmmss) 당 한 행.
/// 1초 파일은 그 초의 마지막 스냅샷, 1분 파일은 그 분의 거래량·금액 합계와 나머지의 마지막 값,
/// 분봉 시가/고가/저가. 쓰기 실패는 WriteFailed 로만 알리고 시세 경로로 던지지 않는다.
/// </summary>
public sealed class TickRecorder : IDisposable
{
    /// <summary>
    /// The Windows zone id covers both EST and EDT, so the index follows New York wall-clock time
    /// across daylight saving.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    /// <summary>
    /// Position 0 must be the index column: Write puts the time key in slot 0, and DbFile creates a
    /// column literally named index and inserts under the first name.
    /// </summary>
    private static readonly string[] Cols1s = [.. FactorNames.Seconds];
    /// <summary>
    /// The three candle columns sit last, which the m[^3], m[^2], m[^1] assignment in Write relies
    /// on.
    /// </summary>
    private static readonly string[] Cols1m = [.. FactorNames.Seconds, "CandleOpen", "CandleHigh", "CandleLow"];
    /// <summary>
    /// Slots of the five flow columns that the minute row sums rather than overwrites; each name
    /// must exist in FactorNames.Seconds, because the slot is used directly as an array index.
    /// </summary>
    private static readonly int[] Summed = new[] { "BuyVol", "SellVol", "TradeAmount", "BuyAmt", "SellAmt" }.Select(c => Array.IndexOf(Cols1s, c)).ToArray();
    private static int Col(string name) => Array.IndexOf(Cols1s, name);
    // Book level columns 1..10, looked up once rather than on every snapshot.
    private static readonly int[] AskCols = Levels("Ask"), AskSizeCols = Levels("AskSize"), BidCols = Levels("Bid"), BidSizeCols = Levels("BidSize");

    /// <summary>
    /// For "Ask" this gives the column slots of Ask1 through Ask10, in order.
    /// </summary>
    private static int[] Levels(string side) => Enumerable.Range(1, 10).Select(k => Col(side + k)).ToArray();

    private readonly object _lock = new();
    private readonly DbFile? _file1s, _file1m;
    /// <summary>
    /// Keyed case-insensitively, so differently cased tickers share one state and one table.
    /// </summary>
    private readonly Dictionary<string, Sym> _syms = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each distinct error message is reported only once for the recorder's lifetime; repeats are
    /// dropped silently.
    /// </summary>
    private readonly HashSet<string> _reported = [];
    /// <summary>
    /// While this is null, every symbol is written with InUniverse 1.
    /// </summary>
    private HashSet<string>? _universe;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private DateTime? _lastWriteUtc;

    public string DbPath1s { get; }
    public string DbPath1m { get; }
    public event Action<string>? WriteFailed;

    /// <summary>
    /// The paths are kept even when saving is off, so Summary can still report them; a file is
    /// opened only when its flag is set.
    /// </summary>
    public TickRecorder(string path1s, string path1m, bool save1s, bool save1m)
    {
        DbPath1s = path1s;
        DbPath1m = path1m;
        if (save1s) _file1s = new DbFile(path1s, Cols1s);
        if (save1m) _file1m = new DbFile(path1m, Cols1m);
    }

    public void OnDepth(BookDepth d)
    {
        // The latest depth replaces the snapshot's own five levels for every later snapshot of
        // this symbol; it is never cleared.
        lock (_lock) State(d.Symbol).Depth = d;
    }

    /// <summary>스캐너의 최신 목록 — 이후 이 종목들만 InUniverse 1.</summary>
    public void OnUniverse(string sort, IReadOnlyList<string> symbols, DateTime utc)
    {
        lock (_lock) _universe = new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase);
    }

    public void OnSnapshot(TickSnapshot s)
    {
        lock (_lock)
        {
            // Any failure, from time conversion to SQLite, is caught here under the lock, so the
            // caller's quote path never sees an exception.
            try { Write(s); }
            catch (Exception ex)
            {
                if (_reported.Add(ex.Message)) WriteFailed?.Invoke("시세 녹화 실패: " + ex.Message);
            }
        }
    }

    private Sym State(string symbol)
    {
        if (!_syms.TryGetValue(symbol, out var st)) _syms[symbol] = st = new Sym();
        return st;
    }

    private void Write(TickSnapshot s)
    {
        var st = State(s.Symbol);
        var et = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(s.TimestampUtc, DateTimeKind.Utc), Eastern);
        // For 09:30:15 New York time the key ends in 093015; dividing by 100 and multiplying back
        // gives the minute key ending in 093000.
        long index = long.Parse(et.ToString("yyyyMMddHHmmss"));
        long minute = index / 100 * 100;

        // The minute's sums hold every finished second; the current second joins with its latest values.
        if (minute != st.Minute)
        {
            st.Minute = minute;
            Array.Clear(st.MinuteSums);
            st.CandleOpen = st.CandleHigh = st.CandleLow = 0;
            // Rows1m and Rows1s count new keys for the symbol, not upserts. They grow even when
            // that file is off.
            st.Rows1m++;
        }
        else if (index != st.Second)
            for (int k = 0; k < Summed.Length; k++) st.MinuteSums[k] += st.Row[Summed[k]];
        if (index != st.Second) st.Rows1s++;
        st.Second = index;

        var r = st.Row;
        r[0] = index;
        r[Col("Price")] = s.LastPrice; r[Col("OpenPrice")] = s.OpenPrice; r[Col("HighPrice")] = s.HighPrice;
        r[Col("LowPrice")] = s.LowPrice; r[Col("ChangePct")] = s.ChangePercent; r[Col("DayAmount")] = s.DayAmount;
        r[Col("Strength")] = s.Strength; r[Col("BuyVol")] = s.BuyVolume; r[Col("SellVol")] = s.SellVolume;
        r[Col("TradeAmount")] = s.TradeAmount; r[Col("BuyAmt")] = s.BuyAmount; r[Col("SellAmt")] = s.SellAmount;
        // Depth from OnDepth gives ten levels; without it the snapshot's five.
        var asks = st.Depth?.Asks ?? s.AskPrices.Zip(s.AskQtys, (p, q) => new BookLevel(p, q)).ToArray();
        var bids = st.Depth?.Bids ?? s.BidPrices.Zip(s.BidQtys, (p, q) => new BookLevel(p, q)).ToArray();
        for (int k = 0; k < 10; k++)
        {
            r[AskCols[k]] = k < asks.Length ? asks[k].Price : 0;
            r[AskSizeCols[k]] = k < asks.Length ? asks[k].Qty : 0;
            r[BidCols[k]] = k < bids.Length ? bids[k].Price : 0;
            r[BidSizeCols[k]] = k < bids.Length ? bids[k].Qty : 0;
        }
        r[Col("TotalAskSize")] = asks.Sum(l => l.Qty);
        r[Col("TotalBidSize")] = bids.Sum(l => l.Qty);
        r[Col("InUniverse")] = _universe == null || _universe.Contains(s.Symbol) ? 1 : 0;

        _file1s?.Upsert(s.Symbol, r);
        if (_file1m != null)
        {
            // The candle starts at the minute's first traded price.
            if (s.LastPrice > 0)
            {
                // A CandleOpen of zero marks an unset candle. Low starts at the open price so that
                // Min does not stay at the reset value of 0. Example: prices 0, 10, 12, 9 give
                // open 10, high 12 and low 9.
                if (st.CandleOpen <= 0) st.CandleOpen = st.CandleLow = s.LastPrice;
                st.CandleHigh = Math.Max(st.CandleHigh, s.LastPrice);
                st.CandleLow = Math.Min(st.CandleLow, s.LastPrice);
            }
            var m = st.MinuteRow;
            // The minute row starts as a copy of the current second's row. Its key is then swapped
            // for the minute, and the finished seconds' sums are added onto the current second's
            // flow values.
            Array.Copy(r, m, r.Length);
            m[0] = minute;
            for (int k = 0; k < Summed.Length; k++) m[Summed[k]] += st.MinuteSums[k];
            (m[^3], m[^2], m[^1]) = (st.CandleOpen, st.CandleHigh, st.CandleLow);
            // INSERT OR REPLACE on the minute key rewrites the same row on each snapshot, so it
            // always reflects the latest state.
            _file1m.Upsert(s.Symbol, m);
        }
        _lastWriteUtc = DateTime.UtcNow;
    }

    /// <summary>녹화 요약 — 파일 경로·켜짐 여부, 본 종목, 파일별 기록 행 수, 시작/마지막 기록 시각.</summary>
    public object Summary()
    {
        lock (_lock)
            return new
            {
                path1s = DbPath1s,
                path1m = DbPath1m,
                save1s = _file1s != null,
                save1m = _file1m != null,
                symbols = _syms.Keys.Order().ToList(),
                rows1s = _file1s != null ? _syms.Values.Sum(s => s.Rows1s) : 0,
                rows1m = _file1m != null ? _syms.Values.Sum(s => s.Rows1m) : 0,
                startedUtc = _startedUtc,
                lastWriteUtc = _lastWriteUtc,
            };
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _file1s?.Dispose();
            _file1m?.Dispose();
        }
    }

    /// <summary>
    /// Per-symbol state carried between snapshots; it is touched only under the recorder's lock.
    /// </summary>
    private sealed class Sym
    {
        public readonly double[] Row = new double[Cols1s.Length];
        public readonly double[] MinuteRow = new double[Cols1m.Length];
        public readonly double[] MinuteSums = new double[Summed.Length];
        public long Second = -1, Minute = -1;
        public double CandleOpen, CandleHigh, CandleLow;
        public int Rows1s, Rows1m;
        public BookDepth? Depth;
    }

    /// <summary>One SQLite file in WAL mode: a table per symbol and its prepared upsert.</summary>
    private sealed class DbFile : IDisposable
    {
        private readonly SqliteConnection _db;
        private readonly string[] _cols;
        private readonly Dictionary<string, SqliteCommand> _upserts = new(StringComparer.OrdinalIgnoreCase);

        public DbFile(string path, string[] cols)
        {
            _cols = cols;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The connection stays open for the recorder's lifetime. WAL with synchronous=NORMAL
            // lets each upsert commit without a full sync.
            _db = new SqliteConnection($"Data Source={path};Pooling=False");
            _db.Open();
            using var pragma = _db.CreateCommand();
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }

        public void Upsert(string symbol, double[] values)
        {
            if (!_upserts.TryGetValue(symbol, out var cmd))
            {
                // Doubling embedded quotes lets any symbol text act as a quoted table name.
                var table = "\"" + symbol.Replace("\"", "\"\"") + "\"";
                var names = string.Join(", ", _cols.Select(c => "\"" + c + "\""));
                using (var create = _db.CreateCommand())
                {
                    // Because index is an INTEGER PRIMARY KEY, a second write for the same second
                    // or minute replaces the row instead of adding one.
                    create.CommandText = $"CREATE TABLE IF NOT EXISTS {table} (\"index\" INTEGER PRIMARY KEY, "
                        + string.Join(", ", _cols.Skip(1).Select(c => "\"" + c + "\" REAL")) + ")";
                    create.ExecuteNonQuery();
                }
                cmd = _db.CreateCommand();
                cmd.CommandText = $"INSERT OR REPLACE INTO {table} ({names}) VALUES ("
                    + string.Join(", ", _cols.Select((_, i) => "$p" + i)) + ")";
                for (int i = 0; i < _cols.Length; i++) cmd.Parameters.Add(new SqliteParameter("$p" + i, SqliteType.Real));
                // Slot 0 is bound as an integer to match the key column; every other slot is bound
                // as REAL.
                cmd.Parameters[0].SqliteType = SqliteType.Integer;
                _upserts[symbol] = cmd;
            }
            cmd.Parameters[0].Value = (long)values[0];
            // Values must have exactly as many entries as the columns; the row buffers are sized
            // from the same arrays.
            for (int i = 1; i < values.Length; i++) cmd.Parameters[i].Value = values[i];
            cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            foreach (var c in _upserts.Values) c.Dispose();
            _db.Dispose();
        }
    }
}
