/*
 * Runs backtests and parameter searches over recorded SQLite files in the data root's record
 * folder, treating each table in a file as one symbol. Load reads a table into a TickSeries.
 * Simulate feeds every table of every requested file through TradeSimulator and collects trades
 * plus the ML gate counts. TryStart and TryStartOptimize check their input on the caller's thread,
 * then Begin claims the single run slot and does the work on a background task. Progress, errors
 * and results live in fields under one lock, read by State, Result and OptiState. A search writes
 * each variable combination's values into the strategy text, scores it by total profit, and either
 * searches once over all files or walks forward over date-ordered file windows.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using TaldeTo.Engine.Backtest;
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Live;
using TaldeTo.Engine.Market;

namespace TaldeTo.Host;

/// <summary>
/// TimeStart and TimeEnd are HH:mm or empty; see Window.
/// </summary>
public sealed record BacktestRequest(IReadOnlyList<string> Files, string Buy, string Sell, double Betting, int AvgTime,
    string TimeStart, string TimeEnd, ModelGates Gates);

/// <summary>
/// Vars holds the "name = start, end, step" lines, Method is grid or random, Mode is optimize or
/// walkforward, and TrainDays and TestDays count files, not calendar days.
/// </summary>
public sealed record OptimizeRequest(IReadOnlyList<string> Files, string Buy, string Sell, string Vars, double Betting, int AvgTime,
    string TimeStart, string TimeEnd, string Method, string Objective, int MaxTrials, int EarlyStop, string Mode,
    int TrainDays, int TestDays, ModelGates Gates);

/// <summary>
/// 백테스트·최적화 — 녹화 파일(SettingsStore.DataRoot/record)의 종목 테이블마다 TradeSimulator 를 돌린다
/// (hjLimit 1, 미국 손익 규칙, ML 게이트). 한 번에 하나만 돌고, 취소는 종목 사이에서 멈춘다.
/// </summary>
public sealed class BacktestService
{
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private static string RecordDir => Path.Combine(SettingsStore.DataRoot, "record");

    /// <summary>
    /// Guards every progress and result field below, because the background task writes them while
    /// API calls read them.
    /// </summary>
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private bool _running;
    private int _filesDone, _filesTotal, _symbolsDone, _symbolsTotal;
    private string _current = "";
    private string? _error;
    /// <summary>
    /// Replaced only when a backtest finishes; a failed, cancelled or optimization run leaves the
    /// previous result in place.
    /// </summary>
    private object? _result;
    /// <summary>
    /// Cleared when a backtest starts and set when an optimization starts, so OptiState reports
    /// only search runs.
    /// </summary>
    private Optimization? _opti;

    public bool Running { get { lock (_lock) return _running; } }

    /// <summary>One symbol's trades of one file, with the ML gates' counts.</summary>
    private sealed record Outcome(List<(string File, string Symbol, TradeRecord Trade)> Trades, int MlBlocked, int MlExited)
    {
        public double Profit => Trades.Sum(t => t.Trade.ProfitAmount);
    }

    // ── files ───────────────────────────────────────────

    /// <summary>Each recorded file: name, kind (stock | crypto), resolution (1s | 1m), date, size and symbols.</summary>
    public static List<object> AvailableData()
    {
        // File names split on '_' as kind_resolution_date; missing parts become "". Each file is
        // opened to list its tables.
        if (!Directory.Exists(RecordDir)) return [];
        return Directory.GetFiles(RecordDir, "*.db").Order().Select(path =>
        {
            var name = Path.GetFileName(path);
            var parts = Path.GetFileNameWithoutExtension(name).Split('_');
            return (object)new
            {
                name,
                kind = parts[0],
                resolution = parts.Length > 1 ? parts[1] : "",
                date = parts.Length > 2 ? parts[2] : "",
                size = new FileInfo(path).Length,
                symbols = Tables(path),
            };
        }).ToList();
    }

    private static SqliteConnection Open(string path)
    {
        // Read-only, and without pooling the file is really closed when the connection is
        // disposed.
        var db = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        db.Open();
        return db;
    }

    private static List<string> Tables(string path)
    {
        using var db = Open(path);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>A recorded file's full path; names only, no folders.</summary>
    private static string FilePath(string file)
    {
        // Rejects anything with a folder part: for "sub/x.db", GetFileName gives "x.db", which
        // differs from the input, so it throws, as it does for a missing file.
        var path = Path.Combine(RecordDir, file);
        if (Path.GetFileName(file) != file || !File.Exists(path)) throw new ArgumentException("녹화 파일이 없습니다: " + file);
        return path;
    }

    private static string Table(string symbol)
    {
        // Table names cannot be SQL parameters, so only nonempty names of letters, digits, '.',
        // '-' and '_' are allowed, and the name is then double-quoted as an identifier.
        if (symbol.Length == 0 || !symbol.All(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_'))
            throw new ArgumentException("잘못된 종목명: " + symbol);
        return "\"" + symbol + "\"";
    }

    /// <summary>The HH:mm window as HHmm bounds; both empty means the whole day.</summary>
    private static (int From, int To)? Window(string start, string end)
    {
        // One empty side takes its default: ("09:30", "") gives (930, 2359).
        if (start.Length == 0 && end.Length == 0) return null;
        static int HhMm(string s, int dflt) =>
            s.Length == 0 ? dflt
            : TimeSpan.TryParseExact(s, "hh\\:mm", CultureInfo.InvariantCulture, out var t) ? t.Hours * 100 + t.Minutes
            : throw new ArgumentException("시간 구간은 HH:mm 형식이어야 합니다: " + s);
        return (HhMm(start, 0), HhMm(end, 2359));
    }

    /// <summary>A symbol table loaded into a TickSeries by its column names, rows in time order within the window.</summary>
    private static (TickSeries Data, FactorIndex Index) Load(string path, string table, (int From, int To)? window)
    {
        using var db = Open(path);
        using var cmd = db.CreateCommand();
        // index % 1000000 leaves HHmmss and / 100 leaves HHmm, so 093015 is compared as 930;
        // BETWEEN is inclusive, so an end of 16:00 keeps 16:00:00 through 16:00:59.
        cmd.CommandText = $"SELECT * FROM {Table(table)}"
            + (window is null ? "" : " WHERE (\"index\" % 1000000) / 100 BETWEEN $from AND $to") + " ORDER BY \"index\"";
        if (window is { } w) { cmd.Parameters.AddWithValue("$from", w.From); cmd.Parameters.AddWithValue("$to", w.To); }
        using var r = cmd.ExecuteReader();
        var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
        var rows = new List<double[]>();
        while (r.Read()) rows.Add(names.Select((_, i) => r.IsDBNull(i) ? 0 : r.GetDouble(i)).ToArray());
        var data = new TickSeries(rows.Count, names.Count);
        for (int c = 0; c < names.Count; c++) data.SetColumn(c, rows.Select(row => row[c]).ToArray());
        // Each table gets its own column map, so files with different column sets still load.
        return (data, new FactorIndex(names));
    }

    /// <summary>That table's rows between two Unix times, in the shape /api/history returns.</summary>
    public static object ChartRows(string file, string symbol, long from, long to)
    {
        var path = FilePath(file);
        // Converts Unix seconds to the Eastern yyyyMMddHHmmss number that the stored index column
        // uses.
        static long Index(long unix) => long.Parse(TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime, Eastern)
            .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        using var db = Open(path);
        using var cmd = db.CreateCommand();
        // Files named with "_1m_" have candle columns; for second files Price fills open, high,
        // low and close, and the total book sizes stand in for level 1.
        bool minute = Path.GetFileName(path).Contains("_1m_");
        cmd.CommandText = (minute
            ? "SELECT \"index\", CandleOpen, CandleHigh, CandleLow, Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, AskSize1, BidSize1"
            : "SELECT \"index\", Price, Price, Price, Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, TotalAskSize, TotalBidSize")
            + $" FROM {Table(symbol)} WHERE \"index\" BETWEEN $from AND $to ORDER BY \"index\"";
        cmd.Parameters.AddWithValue("$from", Index(from));
        cmd.Parameters.AddWithValue("$to", Index(to));
        using var r = cmd.ExecuteReader();
        var rows = new List<object>();
        while (r.Read())
        {
            // The stored index is read back as Eastern local time and turned into Unix
            // milliseconds with that zone's offset at that moment.
            var local = DateTime.ParseExact(r.GetInt64(0).ToString(CultureInfo.InvariantCulture), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            rows.Add(new
            {
                t = new DateTimeOffset(local, Eastern.GetUtcOffset(local)).ToUnixTimeMilliseconds(),
                o = r.GetDouble(1), h = r.GetDouble(2), l = r.GetDouble(3), c = r.GetDouble(4), amt = r.GetDouble(5), st = r.GetDouble(6),
                buy = r.GetDouble(7), sell = r.GetDouble(8), chg = r.GetDouble(9), asize = r.GetDouble(10), bsize = r.GetDouble(11),
            });
        }
        return new { rows };
    }

    // ── one run ─────────────────────────────────────────

    /// <summary>
    /// Every symbol table of every file through TradeSimulator; loaded tables are kept in
    /// <paramref name="cache"/> for the next trial. Stops between symbols when cancelled.
    /// </summary>
    private Outcome Simulate(IReadOnlyList<string> files, string buy, string sell, double betting, int avgTime, ModelGates gates,
        (int, int)? window, Dictionary<(string, string), (TickSeries, FactorIndex)> cache, CancellationToken ct, bool report)
    {
        var trades = new List<(string, string, TradeRecord)>();
        int blocked = 0, exited = 0;
        foreach (var file in files)
        {
            var path = FilePath(file);
            foreach (var table in Tables(path))
            {
                // Cancellation is checked before each table, so a table already in the simulator
                // runs to its end.
                ct.ThrowIfCancellationRequested();
                // Only plain backtests report progress; search trials leave the file and symbol
                // counters alone.
                if (report) lock (_lock) _current = file + " / " + table;
                // The window is not part of the key; each cache serves a single run with one
                // window.
                if (!cache.TryGetValue((path, table), out var loaded)) cache[(path, table)] = loaded = Load(path, table, window);
                var (data, index) = loaded;
                // Empty tables produce no trades but still count as done.
                if (data.Rows > 0)
                {
                    var sim = new TradeSimulator(data, index, [], [], 2, 1, 1, buy, sell, betting, 1, avgTime, true, gates);
                    trades.AddRange(sim.Run().Select(t => (file, table, t)));
                    blocked += sim.MlBlocked;
                    exited += sim.MlExited;
                }
                if (report) lock (_lock) _symbolsDone++;
            }
            if (report) lock (_lock) _filesDone++;
        }
        return new Outcome(trades, blocked, exited);
    }

    /// <summary>Claims the service for one run; false while another is on.</summary>
    private bool Begin(Action reset, Action<CancellationToken> work)
    {
        // The reset runs inside the lock before the task starts, so State never pairs the old
        // totals with the new counters.
        lock (_lock)
        {
            if (_running) return false;
            _running = true;
            _error = null;
            _current = "";
            _filesDone = _symbolsDone = 0;
            _cts = new CancellationTokenSource();
            reset();
        }
        // Read outside the lock; _cts is replaced only by Begin, and only while no run holds the
        // slot.
        var ct = _cts.Token;
        _ = Task.Run(() =>
        {
            try { work(ct); }
            catch (OperationCanceledException) { lock (_lock) _error = "취소되었습니다"; }
            catch (Exception ex) { lock (_lock) _error = ex.Message; }
            finally { lock (_lock) { _running = false; _current = ""; } }
        });
        return true;
    }

    public bool TryStart(BacktestRequest r)
    {
        // A strategy that does not parse is the caller's error, before anything starts.
        Parser.Parse(r.Buy);
        Parser.Parse(r.Sell);
        return Begin(() =>
        {
            _filesTotal = r.Files.Count;
            _symbolsTotal = 0;
            _opti = null;
        }, ct =>
        {
            // Counting tables opens every file, so it runs in the background task; a bad file name
            // here becomes _error.
            lock (_lock) _symbolsTotal = r.Files.Sum(f => Tables(FilePath(f)).Count);
            var outcome = Simulate(r.Files, r.Buy, r.Sell, r.Betting, r.AvgTime, r.Gates, Window(r.TimeStart, r.TimeEnd), [], ct, true);
            var result = Summarize(outcome);
            lock (_lock) _result = result;
        });
    }

    /// <summary>
    /// Trades are sorted by sell time; a trade with zero profit counts as neither a win nor a loss.
    /// 3 wins in 4 trades give winRate 75.
    /// </summary>
    private static object Summarize(Outcome o)
    {
        var trades = o.Trades.OrderBy(t => t.Trade.SellTime).ToList();
        int wins = trades.Count(t => t.Trade.ProfitAmount > 0), losses = trades.Count(t => t.Trade.ProfitAmount < 0);
        double cumulative = 0;
        return new
        {
            trades = trades.Select(t => new
            {
                file = t.File, symbol = t.Symbol, t.Trade.BuyTime, t.Trade.SellTime, t.Trade.HoldSeconds, t.Trade.BuyPrice,
                t.Trade.SellPrice, t.Trade.Quantity, t.Trade.ProfitPct, t.Trade.ProfitAmount,
            }).ToList(),
            totals = new
            {
                trades = trades.Count, wins, losses,
                winRate = trades.Count > 0 ? Math.Round(wins * 100.0 / trades.Count, 2) : 0, profit = Math.Round(o.Profit, 2),
            },
            curve = trades.Select(t => new { t = t.Trade.SellTime, profit = Math.Round(cumulative += t.Trade.ProfitAmount, 2) }).ToList(),
            mlBlocked = o.MlBlocked,
            mlExited = o.MlExited,
        };
    }

    public object State()
    {
        lock (_lock)
            return new { running = _running, filesDone = _filesDone, filesTotal = _filesTotal, symbolsDone = _symbolsDone, symbolsTotal = _symbolsTotal, current = _current, error = _error };
    }

    /// <summary>The last finished backtest, or null.</summary>
    public object? Result()
    {
        lock (_lock) return _result;
    }

    public void Cancel()
    {
        // Does nothing before the first run; after a run ends it cancels a token no one still
        // checks.
        lock (_lock) _cts?.Cancel();
    }

    // ── optimization ────────────────────────────────────

    private sealed record Trial(string Values, double Score);

    /// <summary>
    /// Written by the background task and read by OptiState, always under _lock.
    /// </summary>
    private sealed class Optimization
    {
        public required string Mode, Method;
        public int Done, Total;
        public string Current = "";
        public Trial? Best;
        public readonly List<Trial> Trials = [];
        public readonly List<object> Windows = [];
    }

    /// <summary>
    /// A name starts with a letter or underscore; each number is digits and dots with an optional
    /// minus, and no exponent.
    /// </summary>
    private static readonly Regex VarLine = new(@"^\s*([\p{L}_][\p{L}\p{N}_]*)\s*=\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*$");

    /// <summary>One "name = start, end, step" a line, each giving the values start, start+step, … up to end.</summary>
    private static List<(string Name, double[] Values)> ParseVars(string vars)
    {
        // Blank lines and lines whose first non-space character is # are skipped.
        var list = new List<(string, double[])>();
        foreach (var line in vars.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#')))
        {
            var m = VarLine.Match(line);
            double Num(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            if (!m.Success) throw new ArgumentException("범위설정은 한 줄에 '이름 = 시작, 끝, 간격' 입니다: " + line.Trim());
            double start = Num(2), end = Num(3), step = Num(4);
            if (step <= 0 || end < start) throw new ArgumentException("간격은 0보다 크고 끝은 시작 이상이어야 합니다: " + line.Trim());
            var values = new List<double>();
            // The small tolerance keeps the end despite float error: for 0.1, 0.3, 0.1, the third
            // value computes to 0.30000000000000004, stays in, and rounds to 0.3.
            for (int k = 0; start + k * step <= end + step * 1e-9; k++) values.Add(Math.Round(start + k * step, 10));
            list.Add((m.Groups[1].Value, values.ToArray()));
        }
        if (list.Count == 0) throw new ArgumentException("최적화할 변수가 없습니다");
        return list;
    }

    /// <summary>The combinations to try: all of them for grid (maxTrials above 0 caps it), maxTrials drawn with a fixed seed for random.</summary>
    private static List<double[]> Combinations(List<(string Name, double[] Values)> vars, string method, int maxTrials)
    {
        // The size of the full grid, for example 3 values times 4 values gives 12.
        long total = vars.Aggregate(1L, (n, v) => n * v.Values.Length);
        double[] At(long k)
        {
            var combo = new double[vars.Count];
            // Decodes k as a mixed-radix number with the last variable fastest: for sizes 3 and 4,
            // k = 5 gives last index 1 and first index 1.
            for (int i = vars.Count - 1; i >= 0; i--) { combo[i] = vars[i].Values[k % vars[i].Values.Length]; k /= vars[i].Values.Length; }
            return combo;
        }
        if (method == "grid")
        {
            // With maxTrials 5 of 12, grid tries the first 5 in that order.
            long n = maxTrials > 0 ? Math.Min(total, maxTrials) : total;
            var all = new List<double[]>();
            for (long k = 0; k < n; k++) all.Add(At(k));
            return all;
        }
        if (maxTrials <= 0) throw new ArgumentException("random 방식은 maxTrials 가 0보다 커야 합니다");
        // A fixed seed means the same request draws the same combinations; distinct indices are
        // drawn until min(total, maxTrials) are held.
        var rnd = new Random(20240101);
        var picked = new HashSet<long>();
        while (picked.Count < Math.Min(total, maxTrials)) picked.Add(rnd.NextInt64(total));
        return picked.Select(At).ToList();
    }

    public bool TryStartOptimize(OptimizeRequest r)
    {
        // All of this validation throws to the caller before the run slot is claimed.
        if (r.Method is not ("grid" or "random")) throw new ArgumentException("지원하지 않는 방식입니다: " + r.Method);
        if (r.Objective != "tg") throw new ArgumentException("지원하지 않는 목적함수입니다: " + r.Objective);
        if (r.Mode is not ("optimize" or "walkforward")) throw new ArgumentException("지원하지 않는 모드입니다: " + r.Mode);
        var vars = ParseVars(r.Vars);
        var combos = Combinations(vars, r.Method, r.MaxTrials);
        var window = Window(r.TimeStart, r.TimeEnd);
        var files = r.Files.Select(f => (Name: f, Path: FilePath(f))).ToList();
        // A trial's sources: each value written in place of its variable's name (whole names only), so the
        // trial is the backtest of those sources and errors name the user's own lines.
        var name = new Regex(@"(?<![\p{L}\p{N}_])(" + string.Join("|", vars.Select(v => Regex.Escape(v.Name))) + @")(?![\p{L}\p{N}_])");
        string Written(string source, double[] combo) => name.Replace(source, m =>
        {
            double v = combo[vars.FindIndex(x => x.Name == m.Value)];
            var text = v.ToString("0.##########", CultureInfo.InvariantCulture);
            // A negative value is parenthesised, so "a - x" with x = -2 becomes "a - (-2)" rather
            // than "a - -2".
            return v < 0 ? $"({text})" : text;
        });
        string Label(double[] combo) => string.Join(", ", vars.Select((v, i) => $"{v.Name}={combo[i].ToString(CultureInfo.InvariantCulture)}"));
        // Every variable has at least its start value, so combos is never empty; parsing the first
        // written pair surfaces syntax errors early.
        Parser.Parse(Written(r.Buy, combos[0]));
        Parser.Parse(Written(r.Sell, combos[0]));

        // Walk-forward: files in date order, trainDays to pick on, the next testDays to score, sliding by testDays.
        var ordered = files.OrderBy(f => f.Name.Split('_').ElementAtOrDefault(2) ?? "").ThenBy(f => f.Name).Select(f => f.Name).ToList();
        var windows = new List<(List<string> Train, List<string> Test)>();
        if (r.Mode == "walkforward")
        {
            if (r.TrainDays < 1 || r.TestDays < 1 || ordered.Count < r.TrainDays + r.TestDays)
                throw new ArgumentException($"walkforward 에는 학습 {r.TrainDays} + 검증 {r.TestDays} 개 이상의 파일이 필요합니다");
            // For 10 files, 3 train and 2 test: windows start at 0, 2 and 4 and test files 3-4,
            // 5-6 and 7-8; the last file is in no window.
            for (int s = 0; s + r.TrainDays + r.TestDays <= ordered.Count; s += r.TestDays)
                windows.Add((ordered.GetRange(s, r.TrainDays), ordered.GetRange(s + r.TrainDays, r.TestDays)));
        }

        // An upper bound, because early stopping can end a search before every combination runs.
        var opti = new Optimization { Mode = r.Mode, Method = r.Method, Total = combos.Count * Math.Max(1, windows.Count) };
        return Begin(() =>
        {
            _opti = opti;
            // Progress for a search comes from opti; Simulate runs with report off, so the file
            // counters stay at 0.
            _filesTotal = files.Count;
        }, ct =>
        {
            // Shared by every trial and window, so each table is read from disk at most once per
            // run.
            var cache = new Dictionary<(string, string), (TickSeries, FactorIndex)>();
            // The warm-up as a backtest of the written-in sources has it: past the longest window they name.
            double Score(double[] combo, IReadOnlyList<string> on)
            {
                string buy = Written(r.Buy, combo), sell = Written(r.Sell, combo);
                // AvgTime 30 with sources whose longest window is 60 gives a warm-up of 61.
                int avgTime = Math.Max(r.AvgTime, DslWindow.MaxWindow(buy, sell) + 1);
                return Simulate(on, buy, sell, r.Betting, avgTime, r.Gates, window, cache, ct, false).Profit;
            }

            // Trials over the given files; earlyStop above 0 ends after that many in a row without a better score.
            (double[] Combo, double Score) Search(IReadOnlyList<string> on)
            {
                (double[] Combo, double Score) best = (combos[0], double.NegativeInfinity);
                int stale = 0;
                foreach (var combo in combos)
                {
                    lock (_lock) opti.Current = Label(combo);
                    // Scores are rounded to 2 decimals before comparing, and a tie keeps the
                    // earlier combination.
                    double score = Math.Round(Score(combo, on), 2);
                    lock (_lock)
                    {
                        opti.Done++;
                        opti.Trials.Add(new Trial(Label(combo), score));
                        // The overall best across all searches, including every walk-forward
                        // window.
                        if (opti.Best == null || score > opti.Best.Score) opti.Best = new Trial(Label(combo), score);
                    }
                    // With EarlyStop 3, three trials in a row without a higher score end the
                    // search.
                    if (score > best.Score) { best = (combo, score); stale = 0; }
                    else if (r.EarlyStop > 0 && ++stale >= r.EarlyStop) break;
                }
                return best;
            }

            // The returned pick is unused here; the outcome is in opti's trials and best.
            if (r.Mode == "optimize") Search(ordered);
            else
                foreach (var (train, test) in windows)
                {
                    var (pick, trainScore) = Search(train);
                    // The test score of the pick goes only into the window record, not into Trials
                    // or Best.
                    double testScore = Math.Round(Score(pick, test), 2);
                    lock (_lock) opti.Windows.Add(new { train, test, pick = Label(pick), trainScore, testScore });
                }
        });
    }

    /// <summary>
    /// running is true only while the current run is a search, and the error is shown only when a
    /// search was the last run.
    /// </summary>
    public object OptiState()
    {
        lock (_lock)
        {
            var o = _opti;
            return new
            {
                running = _running && o != null,
                mode = o?.Mode,
                method = o?.Method,
                done = o?.Done ?? 0,
                total = o?.Total ?? 0,
                current = o?.Current ?? "",
                best = o?.Best is { } b ? new { values = b.Values, score = b.Score } : null,
                leading = o?.Trials.OrderByDescending(t => t.Score).Take(10).Select(t => new { values = t.Values, score = t.Score }).ToList(),
                windows = o?.Windows.ToList(),
                error = o != null ? _error : null,
            };
        }
    }
}
