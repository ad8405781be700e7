/*
 * Keeps one SQLite row per fill and reports on those rows. Append stores each fill with its UTC
 * time and its New York date; Recent, Daily, Summary and Strategies read back raw rows, per-date
 * counts and totals. All reads and writes after construction go through one connection under one
 * lock. Each read takes an optional mode filter, where null matches every mode, and profit, wins
 * and losses come from SELL rows only.
 */
using Microsoft.Data.Sqlite;

namespace TaldeTo.Host;

public sealed record JournalTrade(long Id, DateTime TimeUtc, string Broker, string Symbol, string Side, double Price,
    double Quantity, double ProfitAmount, double ProfitPct, string Mode, string Reason, string Strategy);

/// <summary>One New York date: trades (every fill), sells, winning and losing sells, and the sells' profit.</summary>
public sealed record JournalDay(string Date, int Trades, int Sells, int Wins, int Losses, double Profit);

/// <summary>Totals of the sells; Strategy is empty for the whole journal.</summary>
public sealed record JournalTotals(string Strategy, int Trades, int Sells, int Wins, int Losses, double WinRate,
    double Profit, double Best, double Worst);

/// <summary>
/// 거래내역(SQLite) — 자동매매의 체결 하나가 한 행. mode(paper | live) 가 null 이면 모든 모드.
/// 손익·승패는 매도 행으로 센다. 날짜는 뉴욕 날짜.
/// </summary>
public sealed class TradeJournal : IDisposable
{
    /// <summary>
    /// Turns fill times into New York dates, following daylight saving, for ny_date and for the
    /// Daily cut-off.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private readonly SqliteConnection _db;
    /// <summary>
    /// Serializes use of _db: Query takes it itself, while callers of Execute take it around the
    /// call.
    /// </summary>
    private readonly object _lock = new();

    public TradeJournal(string path)
    {
        // GetFullPath comes first so that a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With pooling off, disposing the connection releases the database file.
        _db = new SqliteConnection($"Data Source={path};Pooling=False");
        _db.Open();
        // ny_date is stored next to time_utc so that Daily can filter and group by New York date
        // with plain text comparison.
        Execute("""
            CREATE TABLE IF NOT EXISTS trades (
                id INTEGER PRIMARY KEY AUTOINCREMENT, time_utc TEXT NOT NULL, ny_date TEXT NOT NULL,
                broker TEXT NOT NULL, symbol TEXT NOT NULL, side TEXT NOT NULL, price REAL NOT NULL, quantity REAL NOT NULL,
                profit_amount REAL NOT NULL, profit_pct REAL NOT NULL, mode TEXT NOT NULL, reason TEXT NOT NULL, strategy TEXT NOT NULL)
            """);
    }

    private int Execute(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, (string Name, object Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>
    /// Maps each row through row under the lock and builds the whole list before the reader is
    /// disposed.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> row, params (string, object)[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(row(r));
            return list;
        }
    }

    /// <summary>
    /// When $mode is bound to NULL the first test is true for every row, so no mode is filtered
    /// out.
    /// </summary>
    private const string ModeFilter = "($mode IS NULL OR mode = $mode)";

    private static (string, object) Mode(string? mode) => ("$mode", (object?)mode ?? DBNull.Value);

    public void Append(DateTime timeUtc, string broker, string symbol, string side, double price, double quantity,
        double profitAmount, double profitPct, string mode, string reason, string strategy)
    {
        // SpecifyKind relabels without converting, so the value must already be UTC. The label
        // makes ToString("O") end in Z, so Recent parses the time back as UTC.
        var utc = DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc);
        lock (_lock)
            Execute("""
                INSERT INTO trades (time_utc, ny_date, broker, symbol, side, price, quantity, profit_amount, profit_pct, mode, reason, strategy)
                VALUES ($t, $d, $b, $s, $side, $p, $q, $pa, $pp, $m, $r, $st)
                """,
                ("$t", utc.ToString("O")), ("$d", TimeZoneInfo.ConvertTimeFromUtc(utc, Eastern).ToString("yyyy-MM-dd")), ("$b", broker),
                ("$s", symbol), ("$side", side), ("$p", price), ("$q", quantity), ("$pa", profitAmount), ("$pp", profitPct),
                ("$m", mode), ("$r", reason), ("$st", strategy));
    }

    /// <summary>The latest <paramref name="limit"/> trades, newest first.</summary>
    public List<JournalTrade> Recent(int limit, string? mode) =>
        Query($"SELECT id, time_utc, broker, symbol, side, price, quantity, profit_amount, profit_pct, mode, reason, strategy FROM trades WHERE {ModeFilter} ORDER BY id DESC LIMIT $limit",
            r => new JournalTrade(r.GetInt64(0), DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                r.GetString(2), r.GetString(3), r.GetString(4), r.GetDouble(5), r.GetDouble(6), r.GetDouble(7), r.GetDouble(8),
                r.GetString(9), r.GetString(10), r.GetString(11)),
            Mode(mode), ("$limit", limit));

    /// <summary>One row per New York date with trades within the last <paramref name="days"/> days, newest first.</summary>
    public List<JournalDay> Daily(int days, string? mode)
    {
        // The cut-off is today in New York minus days, compared as yyyy-MM-dd text. For example,
        // days = 7 keeps today and the seven dates before it, eight dates in all.
        var since = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Eastern).Date.AddDays(-days).ToString("yyyy-MM-dd");
        // SUM over a comparison counts the matching rows. TOTAL of the SELL profits gives 0.0
        // rather than NULL on a date with no sells.
        return Query($"""
            SELECT ny_date, COUNT(*), SUM(side = 'SELL'), SUM(side = 'SELL' AND profit_amount > 0), SUM(side = 'SELL' AND profit_amount < 0),
                   TOTAL(CASE WHEN side = 'SELL' THEN profit_amount END)
            FROM trades WHERE {ModeFilter} AND ny_date >= $since GROUP BY ny_date ORDER BY ny_date DESC
            """,
            r => new JournalDay(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetDouble(5)),
            Mode(mode), ("$since", since));
    }

    /// <summary>
    /// An empty groupBy gives one aggregate row over every matching row, with '' as the strategy,
    /// even when the table is empty. Otherwise the clause is appended after WHERE and gives one row
    /// per strategy.
    /// </summary>
    private List<JournalTotals> Totals(string groupBy, string? mode) =>
        Query($"""
            SELECT {(groupBy.Length > 0 ? "strategy" : "''")}, COUNT(*), TOTAL(side = 'SELL'), TOTAL(side = 'SELL' AND profit_amount > 0),
                   TOTAL(side = 'SELL' AND profit_amount < 0), TOTAL(CASE WHEN side = 'SELL' THEN profit_amount END),
                   MAX(CASE WHEN side = 'SELL' THEN profit_amount END), MIN(CASE WHEN side = 'SELL' THEN profit_amount END)
            FROM trades WHERE {ModeFilter} {groupBy}
            """,
            r =>
            {
                // TOTAL returns a float, so the counts are read as doubles and cast back. For
                // example, 3 wins out of 7 sells give a win rate of 42.86, while MAX and MIN are
                // NULL with no sells and are reported as 0.
                int sells = (int)r.GetDouble(2), wins = (int)r.GetDouble(3);
                return new JournalTotals(r.GetString(0), r.GetInt32(1), sells, wins, (int)r.GetDouble(4),
                    sells > 0 ? Math.Round(wins * 100.0 / sells, 2) : 0, r.GetDouble(5),
                    r.IsDBNull(6) ? 0 : r.GetDouble(6), r.IsDBNull(7) ? 0 : r.GetDouble(7));
            },
            Mode(mode));

    /// <summary>The whole journal's totals, with win rate and the best and worst sell.</summary>
    public JournalTotals Summary(string? mode) => Totals("", mode)[0];

    /// <summary>The same totals per strategy.</summary>
    public List<JournalTotals> Strategies(string? mode) => Totals("GROUP BY strategy ORDER BY strategy", mode);

    /// <summary>Deletes every row; returns how many.</summary>
    public int Reset()
    {
        // Returns the deleted row count. AUTOINCREMENT keeps later ids above the deleted ones.
        lock (_lock) return Execute("DELETE FROM trades");
    }

    public void Dispose()
    {
        // Taking the lock makes disposal wait for any query or insert that is still running.
        lock (_lock) _db.Dispose();
    }
}
