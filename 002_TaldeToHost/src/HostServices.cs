/*
 * Gives the host three services: ModelStore downloads the entry and exit models named in a server
 * manifest, checks each against its SHA-256 and hands them to AutopilotGate in memory only.
 * PerfMon gathers timings, counters and gauges, and a 10-second timer writes them to a daily log
 * file together with a system sample line. SettingsStore keeps key/value settings in a SQLite file
 * under a data root found once per process, seeds defaults on every open, and stores broker
 * credentials encrypted with per-user DPAPI. PerfMon writes nothing until Start has set its log
 * directory.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using TaldeTo.Engine.ML;                // AutopilotGate / LightGbmModel
namespace TaldeTo.Host;
/// <summary>
/// Downloads models only when a requested gate cannot already load one, so a machine that already
/// has its models needs no server.
/// </summary>
public static class ModelStore
{
    /// <summary>
    /// One client is shared by every call; a request that passes the 30-second timeout throws and
    /// is reported by the catch below as a communication failure.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public static async Task<(bool Ok, string Message)> EnsureAsync(
        string serverUrl, string? token, bool needEntry, bool needExit)
    {
        // If needEntry and needExit are both false, this returns success at once without any
        // network call.
        if (HasNeeded()) return (true, "모델 준비됨");
        // The URL is checked only after the local check, so models that already load work with no
        // server configured.
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (false, "모델이 없고 서버 URL(license_server_url/model_server_url)도 설정되지 않았습니다");
        try
        {
            // Trailing slashes are trimmed so that "base/" plus "/manifest.json" does not produce
            // a double slash.
            var baseUrl = serverUrl.TrimEnd('/');
            // 매니페스트 조회
            using var mReq = NewRequest(baseUrl + "/manifest.json", token);
            using var mRes = await Http.SendAsync(mReq);
            // A non-success status throws here and ends up in the catch as a failure message.
            mRes.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await mRes.Content.ReadAsStringAsync());
            LightGbmModel? entry = null, exit = null;
            // The manifest must hold a "models" array whose items have "name" and "sha256"; a
            // missing property throws and is reported as a communication failure.
            foreach (var m in doc.RootElement.GetProperty("models").EnumerateArray())
            {
                var name = m.GetProperty("name").GetString() ?? "";
                // Entries with any other name are skipped without being downloaded; if a name
                // appears twice, the later entry replaces the earlier model.
                if (name != "entry_mfe26.txt" && name != "exit_hold13.txt") continue;
                // The expected hash is lowercased because Convert.ToHexString returns uppercase
                // and the computed hash is lowercased too.
                var sha = (m.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
                // 개별 모델 다운로드 + SHA256 검증
                using var req = NewRequest($"{baseUrl}/{name}", token);
                using var res = await Http.SendAsync(req);
                res.EnsureSuccessStatusCode();
                var bytes = await res.Content.ReadAsByteArrayAsync();
                var got = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                // A mismatch ends the whole call before SetDeployed, so a model parsed earlier in
                // the loop is thrown away as well.
                if (got != sha)
                    return (false, $"모델 '{name}' 체크섬 불일치 (기대 {Head(sha)}…, 수신 {Head(got)}…)");
                var model = LightGbmModel.Parse(Encoding.UTF8.GetString(bytes).Split('\n'));
                if (name == "entry_mfe26.txt") entry = model; else exit = model;
            }
            if (entry is null && exit is null)
                return (false, "매니페스트에 entry_mfe26.txt / exit_hold13.txt 항목이 없습니다");
            // The result is judged by running HasNeeded again, not by which downloads succeeded,
            // so a manifest that lists only the entry model still fails when the exit model is
            // needed and cannot be loaded.
            AutopilotGate.SetDeployed(entry, exit);   // 엔진에 게이트 등록(메모리 전용)
            return HasNeeded() ? (true, "모델 다운로드 완료 (메모리 전용)")
                               : (false, "필요한 모델이 서버 매니페스트에 없습니다 (진입/청산 게이트 확인)");
        }
        catch (Exception ex) { return (false, "모델 서버 통신 실패: " + ex.Message); }

        // Local function over the caller's flags; a false flag makes its side pass without asking
        // the gate.
        bool HasNeeded()
            => (!needEntry || AutopilotGate.TryLoadEntry() is not null)
            && (!needExit  || AutopilotGate.TryLoadExit()  is not null);
    }
    /// <summary>
    /// Adds a Bearer Authorization header only when the token is not blank, so the same helper
    /// works with servers that need no token.
    /// </summary>
    static HttpRequestMessage NewRequest(string url, string? token)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }
    /// <summary>
    /// Shortens a hash to its first 8 characters for messages; shorter strings, including an empty
    /// expected hash, come back whole.
    /// </summary>
    static string Head(string s) => s.Length >= 8 ? s[..8] : s;
}
/// <summary>
/// Process-wide metrics sink; callers record from any thread, and the timer reads and resets the
/// totals.
/// </summary>
public static class PerfMon
{
    static System.Threading.Timer? _timer;
    static TimeSpan _lastCpu;
    static DateTime _lastCpuAtUtc;
    static TimeSpan _lastGcPause;
    /// <summary>
    /// Timing sections in microseconds; cleared on every flush, so each log line covers only the
    /// last interval.
    /// </summary>
    static readonly Dictionary<string, Acc> _accs = new();
    static readonly object _lock = new();
    static string _logDir = "";
    /// <summary>
    /// Counters are never removed; a flush sets them back to zero, so a key once used appears in
    /// every later line, possibly as n=0.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Counter> _counters = new();
    /// <summary>
    /// Gauge totals, cleared on each flush like the timing sections.
    /// </summary>
    static readonly Dictionary<string, GaugeAcc> _gauges = new();
    sealed class Counter { public long N; }
    sealed class GaugeAcc { public long N, Sum, Max; }

    public static void Start(string dataRoot)
    {
        lock (_lock)
        {
            // A second Start does nothing, so the first data root wins.
            if (_timer is not null) return;
            _logDir = Path.Combine(dataRoot, "logs");
            Directory.CreateDirectory(_logDir);
            // The first flush runs 10 seconds after Start and then every 10 seconds on a
            // thread-pool thread.
            _timer = new System.Threading.Timer(_ => Flush(), null, 10_000, 10_000);
        }
    }

    /// <summary>
    /// Turns elapsed Stopwatch ticks into microseconds, multiplying before dividing to keep
    /// precision: at Frequency 10,000,000, 25,000 ticks × 1,000,000 / 10,000,000 = 2,500 µs.
    /// </summary>
    public static void Track(string section, long startTimestamp)
        => Value(section, (System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp) * 1_000_000L
                          / System.Diagnostics.Stopwatch.Frequency);
    public static void Value(string section, long us)   // 임의 값(µs)도 구간 통계에 합산
    {
        lock (_lock)
        {
            if (!_accs.TryGetValue(section, out var a)) _accs[section] = a = new Acc();
            a.Count++;
            a.SumUs += us;
            if (us > a.MaxUs) a.MaxUs = us;
        }
    }
    /// <summary>
    /// Lock-free: GetOrAdd finds or creates the holder, then Interlocked.Increment bumps its field.
    /// </summary>
    public static void Count(string section)
        => System.Threading.Interlocked.Increment(ref _counters.GetOrAdd(section, _ => new Counter()).N);

    public static void Gauge(string section, long value)
    {
        lock (_lock)
        {
            if (!_gauges.TryGetValue(section, out var g)) _gauges[section] = g = new GaugeAcc();
            // Sum and Max are kept so that Flush can report an integer average and the peak for
            // the interval.
            g.N++; g.Sum += value; if (value > g.Max) g.Max = value;
        }
    }

    public static void Note(string line)
    {
        // The lock only guards the read of _logDir; a Note made before Start is dropped.
        lock (_lock) if (_logDir.Length == 0) return;
        AppendLine($"{DateTime.Now:HH:mm:ss} {line}");
    }

    /// <summary>
    /// Builds the HOST line under the lock but writes both lines outside it, so file I/O never
    /// blocks recorders.
    /// </summary>
    static void Flush()
    {
        string acc;
        lock (_lock)
        {
            if (_logDir.Length == 0) return;
            var parts = new List<string>();
            foreach (var (sec, a) in _accs.OrderBy(kv => kv.Key))
                parts.Add($"{sec} n={a.Count} avg={(a.Count > 0 ? a.SumUs / a.Count : 0)}us max={a.MaxUs / 1000.0:F1}ms");
            _accs.Clear();
            foreach (var (sec, c) in _counters.OrderBy(kv => kv.Key))
                parts.Add($"{sec} n={System.Threading.Interlocked.Exchange(ref c.N, 0)}");
            foreach (var (sec, g) in _gauges.OrderBy(kv => kv.Key))
                parts.Add($"{sec} avg={(g.N > 0 ? g.Sum / g.N : 0)} max={g.Max}");
            _gauges.Clear();

            // An empty string means nothing was recorded, yet the SYS line below is still written
            // on every tick.
            acc = parts.Count > 0 ? $"{DateTime.Now:HH:mm:ss} HOST {string.Join(" | ", parts)}" : "";
        }
        if (acc.Length > 0) AppendLine(acc);
        AppendLine($"{DateTime.Now:HH:mm:ss} SYS  {SysLine()}");
    }

    // --- 시스템 샘플러 (GC/프로세스/WebView2/OpenD CPU·메모리·스레드) ---
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    /// <summary>
    /// The three outputs are cumulative times summed over all cores since boot.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemTimes(out long idle, out long kernel, out long user);  // 부팅 후 코어합 누적(100ns)
    /// <summary>
    /// Field order and sizes follow the native structure; Length must be set to the struct size
    /// before the call, as MemoryStatus does.
    /// </summary>
    struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
    public static (long AvailMb, long TotalMb, int MemoryLoadPercent) MemoryStatus()   // OS 전체 물리메모리
    {
        var m = new MemoryStatusEx { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MemoryStatusEx>() };
        // Shifting right by 20 turns bytes into MB; a failed call returns -1 in all three fields.
        return GlobalMemoryStatusEx(ref m) ? ((long)(m.AvailPhys >> 20), (long)(m.TotalPhys >> 20), (int)m.MemoryLoad) : (-1L, -1L, -1);
    }
    /// <summary>
    /// Returns the raw cumulative counters with kernel and user added; a failed call yields (0, 0).
    /// </summary>
    public static (long IdleCpuUs, long CpuTotalUs) SystemCpuTimes()   // (유휴, 커널+사용자) 부팅 후 누적(100ns 단위)
    {
        return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : (0L, 0L);
    }
    /// <summary>
    /// Runs only from the timer callback; the _last* fields hold the previous sample so that CPU
    /// and GC pause can be reported as the change per interval.
    /// </summary>
    static string SysLine()
    {
        try
        {
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            var ws = p.WorkingSet64 >> 20;                // 프로세스 메모리
            var gc = GC.GetTotalMemory(false) >> 20;      // 관리 힙
            var cpu = p.TotalProcessorTime;               // 이 프로세스 CPU 누적
            var now = DateTime.UtcNow;
            double cpuPct = 0;
            // The first sample has no previous point, so it reports 0%.
            if (_lastCpuAtUtc != default)                 // 주기 사이 CPU% (프로세스 합, 코어 전체 = 100%)
            {
                // Wall time is multiplied by the core count so that 100% means every core is busy:
                // 10,000 ms on 8 cores gives 80,000 ms, and 4,000 ms of process CPU gives 5.0%.
                var wall = (now - _lastCpuAtUtc).TotalMilliseconds * Environment.ProcessorCount;
                if (wall > 0) cpuPct = Math.Round((cpu - _lastCpu).TotalMilliseconds / wall * 100.0, 1);
            }
            _lastCpu = cpu; _lastCpuAtUtc = now;

            var pause = GC.GetTotalPauseDuration();       // GC 정지(주기 사이 증분)
            // The first sample's delta covers all GC pause time since the process started, because
            // _lastGcPause starts at zero.
            var gcPause = Math.Round((pause - _lastGcPause).TotalMilliseconds, 1); _lastGcPause = pause;

            var (availRam, _, mem) = MemoryStatus();      // 전체 가용 물리메모리 MB, 전체 사용률 %
            // GetProcesses()가 돌려준 Process 개체는 각각 핸들을 쥐므로 using으로 바로 해제한다.
            long wvBytes = 0, opdBytes = 0;               // 산하 프로세스 물리메모리 합 (msedgewebview2 / OpenD)
            // The first name is matched exactly; the other three match by substring, so any
            // process whose name contains one of them is added to the second total.
            foreach (var q in System.Diagnostics.Process.GetProcesses())
            using (q)
            {
                var n = q.ProcessName;
                if (n.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)) wvBytes += q.WorkingSet64;
                else if (n.Contains("opend", StringComparison.OrdinalIgnoreCase)
                      || n.Contains("futu", StringComparison.OrdinalIgnoreCase)
                      || n.Contains("moomoo", StringComparison.OrdinalIgnoreCase)) opdBytes += q.WorkingSet64;
            }
            long wv = wvBytes >> 20, opd = opdBytes >> 20;

            // Every field here is taken from the sample above; thr and pool are read while
            // building the string.
            return $"ws={ws}MB gc={gc}MB gcPause={gcPause}ms webview={wv}MB opend={opd}MB " +
                   $"availRam={availRam}MB memLoad={mem}% cpu={cpuPct}% thr={p.Threads.Count} pool={System.Threading.ThreadPool.PendingWorkItemCount}";
        }
        catch (Exception ex) { return "n/a (" + ex.GetType().Name + ")"; }
    }
    static void AppendLine(string line)
    {
        // One file per local date; write errors are swallowed so that metrics never throw to
        // callers.
        try { File.AppendAllText(Path.Combine(_logDir, $"perf_{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine); }
        catch { }
    }
    sealed class Acc { public long Count, SumUs, MaxUs; }
}
/// <summary>
/// Settings and credential storage on a single SQLite connection; every database access holds
/// _lock, since the connection is shared.
/// </summary>
public sealed class SettingsStore : IDisposable
{
    /// <summary>
    /// Resolved once when the type is first used and shared by all instances.
    /// </summary>
    public static string DataRoot { get; } = ResolveDataRoot();
    private readonly Microsoft.Data.Sqlite.SqliteConnection _db;
    private readonly object _lock = new();
    const string CredPrefix = "cred:";     // 값에 붙이는 표식; 값은 DPAPI(사용자 한정) + base64 저장
    static string ResolveDataRoot()
    {   // 코드 다시 빌드되도 데이터 경로는 변하지 않도록 출력(bin) 경로와 분리한다.
        // Walks up from the executable folder to the first ancestor that holds any .sln file; a
        // build folder several levels below the solution therefore shares the data folder next to
        // the solution.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (d.EnumerateFiles("*.sln").Any()) return Path.Combine(d.FullName, "data");
        return Path.Combine(AppContext.BaseDirectory, "data");   // 못 찾으면(배포본) 실행 폴더 아래 data
    }
    public SettingsStore()
    {
        // The folder is created first, because SQLite creates the database file but not missing
        // directories.
        Directory.CreateDirectory(DataRoot);
        _db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(DataRoot, "settings.db")}");
        _db.Open();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
        // Seeding runs on every construction; it only adds missing keys.
        SeedDefaults();
    }
    void SeedDefaults()
    {
        var d = new Dictionary<string, string>
        { ["trade_mode"] = "paper", ["trade_frame"] = "1s", ["model_server_url"] = "", ["model_server_token"] = "",
          ["license_server_url"] = "", ["paper_equity"] = "10000", ["auto_start"] = "true", ["sound"] = "true",
          ["auto_on_time"] = "09:30", ["auto_off"] = "true", ["auto_off_time"] = "16:30", ["auto_off_close"] = "true",
          ["loss_on"] = "true", ["loss_pct"] = "3.0", ["profit_on"] = "false", ["profit_pct"] = "5.0",
          ["streak_on"] = "true", ["streak_n"] = "3", ["kill_disc"] = "true",
          ["save_data"] = "true", ["save_1s"] = "true", ["save_1m"] = "true",
          ["size_mode"] = "split", ["max_pos"] = "5", ["per_sym"] = "1000",
          ["top_n"] = "33", ["price_min"] = "5.00", ["price_max"] = "200", ["min_amt"] = "1.0", ["max_funding"] = "0.05",
          ["etf"] = "exclude", ["market"] = "spot", ["scan"] = "vol",
          ["universe"] = "[\"AAPL\",\"TSLA\",\"NVDA\",\"AMD\"]", ["order_preset"] = "balanced",
          // 주문설정값 — 매수/매도별 주문 설정 JSON
          ["order_buy"] = "{\"orderType\":\"limit\",\"tif\":\"DAY\",\"slip\":\"0.30\",\"offset\":\"1\",\"qtyUnit\":\"shares\",\"splitN\":2,\"splitMethod\":\"equal\",\"reorder\":true,\"reorderV\":\"30\",\"confirm\":false,\"cxWatch\":true,\"cxOpp\":true,\"cxTime\":true,\"cxTimeV\":\"30\",\"fixMax\":true,\"fixMaxV\":\"3\",\"fixHoga\":true,\"preOffset\":\"1\",\"preCancel\":\"30\",\"preReorder\":\"30\"}",
          ["order_sell"] = "{\"orderType\":\"limit\",\"tif\":\"DAY\",\"slip\":\"0.30\",\"offset\":\"1\",\"qtyUnit\":\"shares\",\"splitN\":1,\"splitMethod\":\"equal\",\"reorder\":true,\"reorderV\":\"30\",\"confirm\":false,\"cxWatch\":true,\"cxOpp\":true,\"cxTime\":true,\"cxTimeV\":\"30\",\"fixMax\":true,\"fixMaxV\":\"3\",\"fixHoga\":true,\"preOffset\":\"1\",\"preCancel\":\"30\",\"preReorder\":\"30\"}",
          ["order_pre_use"] = "false" };
        { lock (_lock) { using var tx = _db.BeginTransaction(); using var cmd = _db.CreateCommand(); cmd.Transaction = tx;
            // INSERT OR IGNORE keeps values the user already changed and adds only missing keys,
            // so new defaults reach older databases.
            cmd.CommandText = "INSERT OR IGNORE INTO settings (key, value) VALUES ($k, $v)";
            // Parameters are created once and only their values change per row, all inside one
            // transaction.
            var pk = cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$k", Microsoft.Data.Sqlite.SqliteType.Text));
            var pv = cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$v", Microsoft.Data.Sqlite.SqliteType.Text));
            foreach (var kv in d) { pk.Value = kv.Key; pv.Value = kv.Value; cmd.ExecuteNonQuery(); }
            tx.Commit(); } }
        Migrate();
    }

    /// <summary>기존 설치에 값 보정. auto_off만 대상 — 자동 OFF는 항상 종료(청산)이므로 'true' 강제.</summary>
    void Migrate()
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            // Runs on every start, so any stored value other than 'true' is overwritten again each
            // time.
            cmd.CommandText = "UPDATE settings SET value='true' WHERE key='auto_off' AND value<>'true'";
            cmd.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Returns a copy; credential entries appear here in their stored, encrypted form.
    /// </summary>
    public Dictionary<string, string> GetAll()
    {
        lock (_lock)
        {
            var map = new Dictionary<string, string>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM settings";
            using var r = cmd.ExecuteReader();
            while (r.Read()) map[r.GetString(0)] = r.GetString(1);
            return map;
        }
    }
    public string Get(string key, string defaultValue = "")
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            // ExecuteScalar gives null when no row matches, and that becomes the default; stored
            // values cannot be null because of the NOT NULL column.
            return cmd.ExecuteScalar() as string ?? defaultValue;
        }
    }
    public bool GetBool(string key, bool defaultValue)
        => Get(key) switch { "true" => true, "false" => false, _ => defaultValue };
    /// <summary>
    /// Upserts every pair in one transaction, so either all of them are saved or, if a write throws
    /// before Commit, none are.
    /// </summary>
    public void SetMany(IReadOnlyDictionary<string, string> values)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($k, $v)";
            var pk = cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$k", Microsoft.Data.Sqlite.SqliteType.Text));
            var pv = cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("$v", Microsoft.Data.Sqlite.SqliteType.Text));
            foreach (var kv in values) { pk.Value = kv.Key; pv.Value = kv.Value; cmd.ExecuteNonQuery(); }
            tx.Commit();
        }
    }

    /// <summary>
    /// Brokers "x" and key "secret" give the setting cred_x_secret = "cred:" plus base64
    /// ciphertext, which only the same Windows user can decrypt.
    /// </summary>
    public void SetCredential(string brokerId, string key, string plaintext)
    {   // DPAPI(현재 사용자)로 암호화해 저장
        var cipher = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plaintext), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        SetMany(new Dictionary<string, string> { [$"cred_{brokerId}_{key}"] = CredPrefix + Convert.ToBase64String(cipher) });
    }

    public Dictionary<string, string> GetCredentials(string brokerId)
    {   // 브로커별 자격 증명을 복호화해 반환
        var plain = new Dictionary<string, string>();
        var prefix = $"cred_{brokerId}_";
        foreach (var kv in GetAll())
        {   // 표식 없는 값은 무시, 복호화 실패도 무시
            // Values without the marker are skipped, and the catch below also skips entries that
            // fail to decrypt, so bad rows never stop the others from loading.
            if (!kv.Key.StartsWith(prefix) || !kv.Value.StartsWith(CredPrefix)) continue;
            // Strips the prefix so that callers get back the key name they passed to
            // SetCredential.
            try { plain[kv.Key[prefix.Length..]] = System.Text.Encoding.UTF8.GetString(
                      System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(kv.Value[CredPrefix.Length..]), null,
                      System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { }
        }
        return plain;
    }

    public IReadOnlyList<string> GetCredentialKeys(string brokerId)
    {
        var prefix = $"cred_{brokerId}_";
        // Lists names without decrypting anything, so it also includes entries that lack the
        // marker or would fail to decrypt.
        return GetAll().Keys.Where(k => k.StartsWith(prefix)).Select(k => k[prefix.Length..]).ToList();
    }
    public void Dispose()
    {   // DB 연결 해제 + 풀
        _db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearPool(_db);   // 풀에 남은 연결이 파일 핸들을 쥐지 않도록 비운다
    }
}
