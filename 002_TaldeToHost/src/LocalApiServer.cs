/*
 * Runs a loopback-only ASP.NET Core minimal-API server that a browser UI uses to connect brokers,
 * stream quotes and status over Server-Sent Events, start and stop DSL auto-trading sessions,
 * record ticks into per-day SQLite files, and launch backtests and optimizations. Broker
 * market-data events enter through HookQuotes and fan out from there: each snapshot goes to the
 * current PaperAutoTrader, to LiveMicroService, and into every SSE client's bounded quote channel,
 * and StreamQuotes drains those channels onto the HTTP response. Most mutable session state shares
 * the single _lock: the broker map, the active trader and its broker id, the recorder and its
 * delegates, the order-route handler, and the scanner and guardian cancellation sources. The SSE
 * client list uses its own lock. StartAsync must run first: it registers middleware and routes,
 * starts listening, and only then starts the perf and auto-off loops. DisposeAsync reverses this,
 * stopping trading and recording before the brokers go away.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Ibkr;
using TaldeTo.Brokers.Recording;
using TaldeTo.Engine.Backtest;
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Live;

namespace TaldeTo.Host;

/// <summary>
/// 로컬 HTTP + SSE 서버 (loopback, 세션 토큰으로 API 보호).
/// 단일 사용자 로컬 도구이므로 브로커 인스턴스는 브로커 ID 별로 하나를 유지한다.
/// </summary>
public sealed class LocalApiServer : IAsyncDisposable
{
    /// <summary>
    /// Assigned only after the web app has started listening, so DisposeAsync disposes it only when
    /// StartAsync got that far.
    /// </summary>
    private WebApplication? _app;
    private readonly SettingsStore _settings = new();
    /// <summary>
    /// Holds one broker instance per id. An instance is created on its first connect and is never
    /// removed, so a disconnect followed by a reconnect reuses the same object and the quote hooks
    /// attached to it. Read and write this map only under _lock.
    /// </summary>
    private readonly Dictionary<string, IBroker> _brokers = new();
    /// <summary>
    /// Guards the broker map, the active trader and its broker id, the recorder fields, the
    /// order-route fields, the scanner and guardian sources, and the _paperStarting latch. The SSE
    /// client list is locked on the list itself, not on this object.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds one entry per open /api/stream/quotes request. The entry is added when the stream
    /// opens and removed in that request's finally block. Lock the list object itself around every
    /// access.
    /// </summary>
    private readonly List<SseClient> _sseClients = new();
    /// <summary>
    /// The live session's trader. Event handlers forward quotes and depth only when
    /// _autoTraderBroker equals the broker that raised the event. StopAutoTrading clears both
    /// fields together under _lock.
    /// </summary>
    private PaperAutoTrader? _autoTrader;
    private string _autoTraderBroker = "";
    /// <summary>
    /// True only when the current entry block was set by a connection loss. A reconnect then lifts
    /// only that kind of block, and a block from the loss streak is left in place. Broker state
    /// events and trade events touch it outside _lock, so it is volatile.
    /// </summary>
    private volatile bool _entriesBlockedByDisc;
    private bool _paperStarting; // /api/paper/start 가 긴 await 도중 재진입/백테스트와 겹치는 것을 막는 래치
    /// <summary>
    /// The recorder and the exact delegate instances subscribed to its broker. Keeping these
    /// references is what lets StopRecording detach the same handlers later. All four fields are
    /// set and cleared together under _lock.
    /// </summary>
    private TickRecorder? _recorder;
    private IBroker? _recorderBroker;
    private Action<TickSnapshot>? _recorderSnapHandler;
    private Action<TaldeTo.Brokers.Abstractions.BookDepth>? _recorderDepthHandler;
    /// <summary>
    /// Cancels the date-roll loop. StartRecordingRoll keeps an existing uncancelled source, so at
    /// most one roll loop runs, and in the code here only DisposeAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _rollCts;
    private CancellationTokenSource? _perfCts;
    private CancellationTokenSource? _autoOffCts;
    /// <summary>
    /// Counts every trade tick received from any broker, whether or not it is then sent to clients.
    /// Handlers increment it with Interlocked and the perf loop reads it with Interlocked every 2
    /// seconds to derive a rate.
    /// </summary>
    private long _pushTickCum;
    /// <summary>
    /// The ET date (yyyyMMdd) of the open recording files. The roll loop compares it with today's
    /// ET date to detect a day change.
    /// </summary>
    private string _recordDate = "";
    private string _recordBrokerId = "";
    /// <summary>
    /// The broker whose order updates are forwarded, and the handler attached to it. They are
    /// stored so StopAutoTrading can detach that exact delegate.
    /// </summary>
    private IBroker? _orderRouteBroker;
    private Action<OrderUpdate>? _orderUpdateHandler;
    /// <summary>
    /// One source each for the universe scanner and the guardian loop of the current session. A new
    /// session replaces them, and StopAutoTrading cancels and nulls both.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _guardCts;
    private readonly LiveMicroService _liveMicro = new();
    /// <summary>
    /// Counts consecutive losing SELL fills in the current session. StartGuardian resets it to 0,
    /// any SELL with a non-negative profit resets it, and it is changed only through Interlocked.
    /// </summary>
    private int _lossStreak;
    private readonly TradeJournal _journal = new(Path.Combine(SettingsStore.DataRoot, "trades.db"));
    private readonly BacktestService _backtest = new();
    /// <summary>
    /// Every Eastern-time decision goes through this zone: regular-hours order logic, recording
    /// file dates, auto-off times and the timestamps in /api/history.
    /// </summary>
    private static readonly TimeZoneInfo EasternTz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    /// <summary>
    /// Taken from the first URL the app reports after it starts, not from the argument passed to
    /// StartAsync.
    /// </summary>
    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    /// <summary>
    /// A new random GUID for each server instance, formatted with "N" as 32 hex digits and no
    /// dashes. The auth middleware compares requests against it by exact string match.
    /// </summary>
    public string SessionToken { get; } = Guid.NewGuid().ToString("N");
    public SettingsStore Settings => _settings;

    /// <summary>
    /// 모델 자동 프로비저닝: 요청된 게이트 모델 중 로컬에 없는 것을 내려받는다
    /// (model_server_url 또는 license_server_url, 토큰은 라이선스 자격증명 재사용).
    /// </summary>
    private async System.Threading.Tasks.Task<(bool ok, string error)> EnsureMlModelAsync(ModelGates gates)
    {
        // When model_server_url is empty the license server URL is used instead. The token comes
        // from the "license" credential set first and falls back to the model_server_token
        // setting; if neither exists an empty token is sent. ModelStore decides per gate whether
        // to download, based on the two ML flags.
        var baseUrl = _settings.Get("model_server_url", "");
        if (baseUrl.Length == 0) baseUrl = _settings.Get("license_server_url", "");
        var cred = _settings.GetCredentials("license");
        cred.TryGetValue("token", out var token);
        if ((token ?? "").Length == 0) token = _settings.Get("model_server_token", "");
        return await ModelStore.EnsureAsync(baseUrl, token ?? "", gates.MlEntry, gates.MlExit);
    }

    /// <summary>
    /// Builds a host that binds only 127.0.0.1. The order of registration matters: the auth
    /// middleware first, then the API routes, then static files and the SPA fallback. Only after
    /// that does the server start, followed by the background loops. Passing requireToken = false
    /// leaves every route open.
    /// </summary>
    public async System.Threading.Tasks.Task StartAsync(int port, bool requireToken = true)
    {
        var builder = WebApplication.CreateBuilder();
        // Removes all logging providers, so the framework writes no log output of its own. Timing
        // and notes go through PerfMon instead.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        if (requireToken)
        {
            // Registered before any endpoint is mapped, so it runs ahead of every /api route,
            // including the SSE stream. A browser EventSource cannot send custom headers, so the
            // stream can only authenticate through the query-string form.
            app.Use(async (ctx, next) =>
            {
                var p = ctx.Request.Path;
                // Only /api paths need the token, so the static UI loads without it. The token is
                // accepted from the X-TaldeTo-Token header or the token query parameter.
                if (p.StartsWithSegments("/api") &&
                    ctx.Request.Headers["X-TaldeTo-Token"] != SessionToken &&
                    ctx.Request.Query["token"] != SessionToken)
                {
                    // Answering here ends the pipeline with a JSON 401, so the endpoint handler
                    // never runs for that request.
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { error = "invalid token" });
                    return;
                }
                await next();
            });
        }

        // Performance monitoring starts and stale WAL files from earlier days are checkpointed
        // before the server listens, so that cleanup finishes before any recorder opens today's
        // database files.
        PerfMon.Start(SettingsStore.DataRoot);
        CleanupStaleWal();

        // UI 프리즈 덤프(JS watchdog) → 성능 로그에 번들로
        app.MapPost("/api/uiperf", async (HttpRequest request) =>
        {
            // The body is read as raw text, not JSON. Only bodies of 1 to 1999 characters after
            // trimming are noted; empty or longer ones are dropped, but the response is still ok.
            using var reader = new StreamReader(request.Body);
            var body = (await reader.ReadToEndAsync()).Trim();
            if (body.Length > 0 && body.Length < 2000) PerfMon.Note("UI   " + body);
            return Results.Json(new { ok = true });
        });

        // 거래내역 조회
        app.MapGet("/api/trades", (int? limit, string? mode) =>
            Results.Json(_journal.Recent(limit ?? 200, string.IsNullOrWhiteSpace(mode) ? null : mode)));
        // Without days, 120 days are requested.
        app.MapGet("/api/trades/daily", (int? days, string? mode) =>
            Results.Json(_journal.Daily(days ?? 120, string.IsNullOrWhiteSpace(mode) ? null : mode)));
        app.MapGet("/api/trades/summary", (string? mode) =>
            Results.Json(_journal.Summary(string.IsNullOrWhiteSpace(mode) ? null : mode)));
        app.MapGet("/api/trades/strategies", (string? mode) =>
            Results.Json(_journal.Strategies(string.IsNullOrWhiteSpace(mode) ? null : mode)));
        app.MapPost("/api/trades/reset", () =>
        {
            // Reset returns the number of deleted rows. The notice goes to every client through
            // the control channel, which never drops messages.
            var deleted = _journal.Reset();
            Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = $"거래내역을 초기화했습니다 ({deleted}건 삭제). 시세 녹화 데이터는 그대로입니다." }));
            return Results.Json(new { ok = true, deleted });
        });

        app.MapGet("/api/health", () => Results.Json(new { status = "ok", version = typeof(LocalApiServer).Assembly.GetName().Version?.ToString() ?? "dev", ui = "TaldeTo.Engine" }));
        // Lists every supported id, not only connected ones. An id that has never been connected
        // has no instance, so it reports Disconnected and uses the id as its display name.
        app.MapGet("/api/brokers", () =>
        {
            lock (_lock)
            {
                // ToList runs the lazy Select while _lock is still held, so the map cannot change
                // during the enumeration.
                return Results.Json(BrokerRegistry.SupportedIds.Select(id =>
                {
                    _brokers.TryGetValue(id, out var b);
                    return new
                    {
                        id,
                        state = b?.State.ToString() ?? ConnectionState.Disconnected.ToString(),
                        displayName = b?.DisplayName ?? id,
                    };
                }).ToList());
            }
        });

        // Connect flow: the JSON body is parsed, and a malformed body becomes an empty form. The
        // form is saved first, then gaps are filled from stored settings and credentials, and only
        // then is the broker connected. The BrokerSettings built here reach only a newly created
        // instance; an existing instance for this id is reused as it is.
        app.MapPost("/api/brokers/{id}/connect", async (string id, HttpRequest request) =>
        {
            Dictionary<string, string>? raw;
            try { raw = await request.ReadFromJsonAsync<Dictionary<string, string>>(); }
            catch { raw = new(); }
            var values = raw ?? new();
            SaveConnValues(id, values);
            // 폼에서 빠진 값은 저장된 연결 옵션으로, 비어 있는 값은 보호저장소 자격증명으로 채운다
            var prefix = $"conn_{id}_";
            // Fills keys the form omitted from stored conn_ options. For example, with id "ibkr",
            // the stored key conn_ibkr_port becomes the value "port" unless the form already sent
            // a port. A value present in the form always wins here.
            foreach (var (key, value) in _settings.GetAll())
                if (key.StartsWith(prefix) && !values.ContainsKey(key[prefix.Length..]))
                    values[key[prefix.Length..]] = value;
            // Stored credentials fill a key only when the form lacks it or sent it blank, so a
            // credential typed into the form takes precedence over the stored one.
            foreach (var (key, value) in _settings.GetCredentials(id))
                if (!values.TryGetValue(key, out var current) || string.IsNullOrWhiteSpace(current))
                    values[key] = value;
            var settings = new BrokerSettings(values);

            IBroker broker;
            lock (_lock)
            {
                // Creating and hooking the broker happen in one locked step, so two concurrent
                // connects for the same id cannot create two instances or attach the quote
                // handlers twice.
                if (!_brokers.TryGetValue(id, out broker!))
                {
                    _brokers[id] = broker = BrokerRegistry.Create(id, settings);
                    HookQuotes(broker);
                }
            }
            try
            {
                // The connect attempt is bounded to 10 seconds. Every exception is swallowed, and
                // the outcome is judged only from broker.State afterwards.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await broker.ConnectAsync(cts.Token);
            }
            catch (OperationCanceledException) { }
            catch { }
            // Error text: Connected reports LastReason or an empty string, still Connecting is
            // treated as the 10-second timeout, and any other state reports LastReason or a
            // generic failure. LastReason is available only when the broker derives from
            // BrokerBase.
            var err = broker.State == ConnectionState.Connected
                ? (broker as BrokerBase)?.LastReason ?? ""
                : broker.State == ConnectionState.Connecting
                    ? "연결 시간 초과 (10초) — 게이트웨이 실행/포트를 확인하세요"
                    : (broker as BrokerBase)?.LastReason ?? "연결 실패";
            return Results.Json(new { id, state = broker.State.ToString(), error = err });
        });

        // The body is a JSON array of symbols. The broker only has to exist in the map, not be
        // connected. After subscribing, recording starts if it is enabled and nothing is recording
        // yet.
        app.MapPost("/api/brokers/{id}/subscribe", async (string id, HttpRequest request) =>
        {
            var symbols = await request.ReadFromJsonAsync<List<string>>() ?? new();
            IBroker? broker;
            lock (_lock) { _brokers.TryGetValue(id, out broker); }
            if (broker == null) return Results.BadRequest(new { error = "연결되지 않은 브로커" });
            await broker.MarketData.SubscribeAsync(symbols);
            EnsureRecording(broker);
            return Results.Json(new { id, symbols });
        });

        // 시세 SSE 스트림 (브로커 틱 → 클라이언트)
        app.MapGet("/api/stream/quotes", async ctx =>
        {
            // These headers mark the response as an SSE stream and keep intermediaries from
            // caching it.
            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var client = new SseClient();
            // The client is registered before the first flush, so broadcasts that arrive while the
            // stream is opening are already queued for it.
            lock (_sseClients) _sseClients.Add(client);
            // The headers go out now, so the stream is open (EventSource fires onopen) before the first event.
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            try
            {
                var quote = client.Quote.Reader;
                var control = client.Control.Reader;
                // At most one pending wait exists per channel. A wait task is replaced only after
                // it completes, so repeated wakes from one channel never pile up extra waits on
                // the other.
                Task<bool>? qWait = null, cWait = null;
                while (!ctx.RequestAborted.IsCancellationRequested)
                {
                    qWait ??= quote.WaitToReadAsync(ctx.RequestAborted).AsTask();
                    cWait ??= control.WaitToReadAsync(ctx.RequestAborted).AsTask();
                    // Wakes when either channel has data or the request is aborted. An abort
                    // cancels the waits, and the resulting OperationCanceledException ends the
                    // stream.
                    await Task.WhenAny(qWait, cWait);
                    if (qWait.IsCompleted) qWait = null;
                    if (cWait.IsCompleted) cWait = null;
                    // 상태 이벤트 우선, 시세는 채널 용량(가득 차면 가장 오래된 것 드롭)
                    while (control.TryRead(out var json))
                    {
                        await ctx.Response.WriteAsync("data: " + json + "\n\n", ctx.RequestAborted);
                        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                    }
                    // After control messages, the whole quote backlog is written. Each message is
                    // framed as "data: <json>" plus a blank line and flushed on its own, so the
                    // browser sees it at once.
                    while (quote.TryRead(out var json))
                    {
                        await ctx.Response.WriteAsync("data: " + json + "\n\n", ctx.RequestAborted);
                        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { lock (_sseClients) _sseClients.Remove(client); }
        });

        // === 전략 DSL: 문법 검사 ===
        app.MapPost("/api/dsl/validate", async (HttpRequest request) =>
        {
            // The source is capped at 20000 characters. A DslSyntaxException becomes ok=false with
            // the position it carries; any other exception from Parse is not caught here.
            var body = await request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new();
            var src = body.GetValueOrDefault("source", "");
            if (src.Length > 20000)
                return Results.Json(new { ok = false, line = 1, col = 1, error = "전략 소스가 너무 큽니다 (한도 20KB)" });
            try { Parser.Parse(src); return Results.Json(new { ok = true }); }
            catch (DslSyntaxException e) { return Results.Json(new { ok = false, line = e.Line, col = e.Col, error = e.Message }); }
        });

        // === 자동매매: 라이브 시세로 DSL 전략 실시간 판단 (기본은 가상체결) ===
        app.MapPost("/api/paper/start", async (HttpRequest request) =>
        {
            // Reads broker, buy and sell as strings. The size limit on buy and sell is checked
            // before the start latch is taken, so an oversized request never blocks other starts.
            var body = await request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            var brokerId = body.TryGetValue("broker", out var be) ? be.GetString() ?? "" : "";
            var buy = body.TryGetValue("buy", out var bb) ? bb.GetString() ?? "" : "";
            var sell = body.TryGetValue("sell", out var bs) ? bs.GetString() ?? "" : "";
            if (buy.Length > 20000 || sell.Length > 20000)
                return Results.BadRequest(new { error = "전략 소스가 너무 큽니다 (한도 20KB)" });
            // The check and the set of _paperStarting happen inside one lock. Two overlapping
            // starts therefore cannot both pass, and the backtest route checks the same latch
            // under the same lock. Every return inside the try below clears the latch in its
            // finally.
            lock (_lock)
            {
                if (_backtest.Running) return Results.BadRequest(new { error = "백테스트 실행 중입니다 — 완료(또는 취소) 후 자동매매를 시작하세요." });
                if (_paperStarting) return Results.BadRequest(new { error = "자동매매 시작 처리 중입니다 — 잠시 후 다시 시도하세요." });
                _paperStarting = true; // await(구독) 도중 재진입/백테스트 겹침 방지
            }
            try
            {
            // Betting defaults to 100. routeOrders is on only for the JSON literal true, so a
            // string "true" or the number 1 leaves it off.
            double betting = body.TryGetValue("betting", out var be2) ? be2.GetDouble() : 100.0;
            bool routeOrders = body.TryGetValue("routeOrders", out var bro) && bro.ValueKind == JsonValueKind.True;

            List<string> symbols;
            // Empty or non-string entries are discarded, so ["AAPL", "", 5] yields just ["AAPL"].
            if (body.TryGetValue("symbols", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
                symbols = sEl.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
            else symbols = new List<string>();

            IBroker? broker;
            lock (_lock) { _brokers.TryGetValue(brokerId, out broker); }
            // Returning here still clears the latch, because this return is inside the try.
            if (broker == null) return Results.BadRequest(new { error = "연결되지 않은 브로커" });

            // AI 모델 자동 프로비저닝: 요청된 게이트 모델 중 로컬에 없는 것만 다운로드 — 실패 시 시작 전체를 실패로 처리.
            var gates = ReadModelGates();
            // Models are provisioned before any running session is touched, so a failed download
            // leaves the previous session running.
            if (gates.MlEntry || gates.MlExit)
            {
                var (ok, error) = await EnsureMlModelAsync(gates);
                if (!ok) return Results.BadRequest(new { error = $"ML 진입 게이트 모델 준비 실패 — {error}. 게이트를 끄거나 모델 서버 설정을 확인하세요." });
            }

            // The previous session is stopped without liquidation before the new broker
            // subscriptions, so two traders never share the quote path.
            StopAutoTrading("새 세션 시작 — 이전 세션 정지", false);
            var scan = _settings.Get("scan", "vol"); // vol / chg / manual
            // Scanning is used only when the scan setting is not "manual" and the broker is a
            // MoomooBroker. Any other broker uses the explicit symbol list.
            bool doScan = scan != "manual" && broker is TaldeTo.Brokers.Moomoo.MoomooBroker;
            if (!doScan && symbols.Count > 0)
            {
                // 스캐너를 쓰지 않는 경로는 요청한 종목을 브로커 구독 상한까지 직접 구독한다
                int cap = BrokerSubCap(brokerId);
                if (symbols.Count > cap)
                {
                    int over = symbols.Count - cap;
                    symbols = symbols.Take(cap).ToList();
                    Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = $"유니버스 {over}종목 초과 — {brokerId} 구독 상한 {cap}종목까지만 구독합니다" }));
                }
                await broker.MarketData.SubscribeAsync(symbols);
            }
            else if (!doScan && symbols.Count == 0)
            {
                Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = "구독할 종목이 없습니다 — 설정에서 유니버스 종목을 직접 지정하세요 (이 브로커는 자동 스캐너 미지원)" }));
            }
            EnsureRecording(broker);
            // Only the ids "binance" and "coinbase" select the crypto market model; every other
            // broker is treated as US stock.
            var market = (brokerId == "binance" || brokerId == "coinbase") ? PaperMarket.Crypto : PaperMarket.UsStock;
            // A non-numeric avg_time falls back to 30 and a negative one becomes 0. The window
            // check below can raise the value further.
            int warmupRows = int.TryParse(_settings.Get("avg_time", "30"), out var atv) ? Math.Max(0, atv) : 30;
            // 최대 참조 구간보다 짧으면 창 전체 평균이 0으로 고정 — 매수·매도 식 중 더 긴 구간을 강제
            warmupRows = Math.Max(warmupRows, DslWindow.MaxWindow(buy, sell) + 1);
            var trader = new PaperAutoTrader(buy, sell, betting, market, 86400, warmupRows, gates);
            // Even when the request asks for order routing, orders are sent only if the
            // live_routing_armed setting is true. Otherwise the session runs simulated fills and
            // the journal labels its rows "paper".
            if (routeOrders && !_settings.GetBool("live_routing_armed", false))
            {
                routeOrders = false;
                Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = "실주문 라우팅이 안전장치 미완으로 차단되었습니다 — 모의매매(프로그램 내 가상체결)로 실행합니다. 실주문은 체결 실시간수신·주문취소·실계좌대조·연결끊김청산 배선 후 활성화됩니다." }));
            }
            var mode = routeOrders ? "live" : "paper";
            var strategyName = _settings.Get("order_preset", "");
            // The journal write and the UI notice are independent. A failed append broadcasts a
            // warning, but the paperTrade event is still sent.
            trader.TradeExecuted += trade =>
            {
                try { _journal.Append(trade.TimeUtc, brokerId, trade.Symbol, trade.Side, trade.Price, trade.Quantity, trade.ProfitAmount, trade.ProfitPct, mode, trade.Reason, strategyName); }
                catch (Exception ex) { Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "warn", message = $"⚠️ 거래내역 저장 실패 ({trade.Symbol} {trade.Side}) — {ex.Message}" })); }
                var json = JsonSerializer.Serialize(new { type = "paperTrade", trade.Symbol, trade.Side, trade.Price, trade.Quantity, trade.ProfitPct, trade.ProfitAmount, trade.TimeUtc }); Broadcast(json);
            };
            trader.EvaluateError += (sym, msg) => Broadcast(JsonSerializer.Serialize(new { type = "orderError", symbol = sym, side = "DSL", message = $"전략 실행 오류: {msg}" }));
            // 실주문: 체결 신호마다 ⚙️ 주문 설정(오프셋/분할/프리장정책)을 적용해 브로커로 전송
            if (routeOrders)
            {
                var orders = broker.Orders;
                var buyCfg = ParseExecCfg(_settings.Get("order_buy", ""));
                var sellCfg = ParseExecCfg(_settings.Get("order_sell", ""));
                var preUse = _settings.GetBool("order_pre_use", false);
                var cryptoBroker = broker.Id == "binance" || broker.Id == "coinbase";
                // Each signal places its orders on a separate fire-and-forget task, so a slow
                // broker call never blocks the trader's event. Failures surface as orderError
                // events.
                trader.TradeExecuted += trade => _ = Task.Run(async () =>
                {
                    try
                    {
                        var cfg = trade.Side == "BUY" ? buyCfg : sellCfg;
                        var et = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).TimeOfDay;
                        // Regular hours are 09:30 inclusive to 16:00 exclusive ET. Crypto brokers
                        // count as regular at all times.
                        bool regularEt = cryptoBroker || (et >= new TimeSpan(9, 30, 0) && et < new TimeSpan(16, 0, 0));
                        bool market = cfg.Market && regularEt;                 // 정규장 밖에서는 시장가 불가
                        // Outside regular hours, PreOffsetTicks applies only when order_pre_use is
                        // on; otherwise the regular offset is used.
                        double offsetTicks = (!regularEt && preUse) ? cfg.PreOffsetTicks : cfg.OffsetTicks;
                        double price;
                        if (market) price = 0;                                 // 시장가(가격 미지정)
                        else if (cryptoBroker) price = trade.Price;            // 크립토는 소수점 가격 그대로
                        else
                        {
                            double unit = TaldeTo.Engine.Backtest.FillModel.HogaUnitUs(trade.Price);
                            // A buy is priced below the signal price and a sell above it, by
                            // offsetTicks price units. With unit u and an offset of 2, a BUY at P
                            // becomes P − 2u.
                            double raw = trade.Side == "BUY" ? trade.Price - offsetTicks * unit : trade.Price + offsetTicks * unit;
                            // Example: a raw price of 12.3456 rounds to 12.35, and a raw price of
                            // 0.56789 rounds to 0.5679.
                            price = Math.Round(raw, raw < 1 ? 4 : 2);          // 1달러 미만이면 소수점 4자리
                        }
                        // Split pieces are sent one after another, each awaited, as DAY orders. A
                        // market order carries price 0.
                        foreach (var q in SplitQty(trade.Quantity, cfg.SplitN, cfg.SplitMethod))
                            await orders.PlaceOrderAsync(new OrderRequest(trade.Symbol, trade.Side == "BUY" ? OrderSide.Buy : OrderSide.Sell,
                                market ? OrderKind.Market : OrderKind.Limit, q, price, "DAY", ""));
                    }
                    catch (Exception ex) { Broadcast(JsonSerializer.Serialize(new { type = "orderError", symbol = trade.Symbol, side = trade.Side, message = ex.Message })); }
                });
                // Broker order updates are forwarded as orderUpdate events. The handler is kept in
                // the fields below so StopAutoTrading can detach it.
                Action<OrderUpdate> handler = u => Broadcast(JsonSerializer.Serialize(new
                {
                    type = "orderUpdate",
                    ClientOrderId = u.ClientOrderId, BrokerOrderId = u.BrokerOrderId, Symbol = u.Symbol,
                    Status = u.Status.ToString(), FilledQuantity = u.FilledQuantity, AvgFillPrice = u.AvgFillPrice,
                    Side = u.Side, Quantity = u.Quantity, Price = u.Price, Message = u.Message,
                }));
                orders.OrderUpdated += handler;
                lock (_lock)
                {
                    _orderRouteBroker = broker;
                    _orderUpdateHandler = handler;
                }
            }
            // The trader is published only after all its handlers are attached, so quote events
            // never reach a half-wired session.
            lock (_lock)
            {
                _autoTrader = trader;
                _autoTraderBroker = brokerId;
            }
            StartGuardian(trader);
            // The scanner runs only for the Moomoo path decided above. scan "chg" sorts by change
            // rate; any other non-manual value sorts by volume.
            if (doScan)
                StartUniverseScanner((TaldeTo.Brokers.Moomoo.MoomooBroker)broker, scan == "chg");
            return Results.Json(new { started = true, brokerId, routeOrders, scan });
            }
            catch (DslSyntaxException ex) { return Results.BadRequest(new { error = ex.Message }); }
            finally { lock (_lock) { _paperStarting = false; } }
        });
        // The user stop never liquidates positions.
        app.MapPost("/api/paper/stop", () => { StopAutoTrading("사용자 요청", false); return Results.Json(new { started = false }); });
        app.MapGet("/api/paper/state", () =>
        {
            PaperAutoTrader? t;
            lock (_lock) { t = _autoTrader; }
            if (t == null) return Results.Json(new { running = false });
            // When a session is running, its trade count, P&L, rejected fills and open positions
            // are reported.
            return Results.Json(new { running = true, tradeCount = t.TradeCount, realizedPnl = t.RealizedPnl, rejectedFills = t.RejectedFills, positions = t.Positions() });
        });

        // === 설정 저장/조회 (자격증명 cred_* 은 값 반환 안 함) ===
        app.MapGet("/api/settings", () => Results.Json(_settings.GetAll().Where(kv => !kv.Key.StartsWith("cred_", StringComparison.Ordinal)).ToDictionary(kv => kv.Key, kv => kv.Value)));
        // Every posted key is stored exactly as sent; there is no filtering or validation.
        app.MapPost("/api/settings", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new();
            _settings.SetMany(body);
            return Results.Json(new { saved = body.Count });
        });
        // Returns the stored conn_ options with their prefix stripped, plus only the names of the
        // stored secret keys, never their values.
        app.MapGet("/api/brokers/{id}/credentials", (string id) =>
        {
            // 저장된 연결 옵션(conn_*) + 보호저장소에 있는 시크릿 키 이름(값은 반환하지 않음)
            var prefix = $"conn_{id}_";
            var saved = _settings.GetAll()
                .Where(kv => kv.Key.StartsWith(prefix))
                .ToDictionary(kv => kv.Key[prefix.Length..], kv => kv.Value);
            return Results.Json(new
            {
                secretKeys = _settings.GetCredentialKeys(id),
                fields = saved,
            });
        });
        app.MapPost("/api/brokers/{id}/credentials", async (string id, HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new();
            SaveConnValues(id, body);
            // The count matches what SaveConnValues actually stores, because blank values are
            // skipped there too.
            return Results.Json(new { saved = body.Count(kv => !string.IsNullOrWhiteSpace(kv.Value)) });
        });

        // === Moomoo 워치리스트 그룹 탐색 (유니버스 그룹 선택용) ===
        app.MapGet("/api/brokers/moomoo/watchlist", async (string? group) =>
        {
            // Works only when a "moomoo" instance exists in the map, whether or not it is
            // connected. Without a group, the group names are returned; with a group, that group's
            // symbols.
            IBroker? b; lock (_lock) { _brokers.TryGetValue("moomoo", out b); }
            if (b is not TaldeTo.Brokers.Moomoo.MoomooBroker mb) return Results.BadRequest(new { error = "moomoo 미연결" });
            try
            {
                if (string.IsNullOrWhiteSpace(group)) return Results.Json(new { groups = await mb.GetWatchlistGroupNamesAsync() });
                var symbols = await mb.GetWatchlistSymbolsAsync(group);
                return Results.Json(new { group, symbols });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // === 계좌 조회 (포지션/잔고) ===
        app.MapGet("/api/brokers/{id}/account", async (string id) =>
        {
            IBroker? b;
            lock (_lock) { _brokers.TryGetValue(id, out b); }
            if (b == null) return Results.BadRequest(new { error = "연결되지 않은 브로커" });
            try
            {
                // Broker errors come back as 400 with the exception message.
                var snap = await b.Account.GetAccountAsync();
                return Results.Json(new
                {
                    cash = snap.Cash,
                    equity = snap.Equity,
                    positions = snap.Positions.Select(p => new { symbol = p.Symbol, qty = p.Quantity, avgPrice = p.AvgPrice }),
                });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // 시세 데이터 조회 (그리드·차트용, 녹화 DB 읽기전용)
        app.MapGet("/api/history", (string symbol, string? res, int? limit) =>
        {
            // Only res "1m" selects the minute database. Any other value, including none, selects
            // the 1-second database.
            bool is1s = res != "1m";
            // The default is 300 rows for 1s and 96 for 1m, and every value is clamped to
            // 10..3000. For example, limit 5 becomes 10 and limit 9999 becomes 3000.
            int n = Math.Clamp(limit ?? (is1s ? 300 : 96), 10, 3000);
            // Only letters, digits and '.', '-', '_' are allowed. Only names that pass this check
            // are placed into the SQL text below.
            foreach (var ch in symbol)
                if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')
                    return Results.BadRequest(new { error = "잘못된 종목명" });
            string path;
            lock (_lock)
            {
                // The path comes from the active recorder, so without an active recording no
                // history is returned.
                path = (is1s ? _recorder?.DbPath1s : _recorder?.DbPath1m) ?? "";
            }
            if (path.Length == 0 || !File.Exists(path)) return Results.Json(new { rows = Array.Empty<object>() });
            try
            {
                // The file is opened read-only, so the recorder's writes are never touched.
                // Pooling is off, so the file handle is released when the connection is disposed.
                using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
                conn.Open();
                bool newCols;
                using (var cnt = conn.CreateCommand())
                {
                    // A Price column in the symbol's table selects the English-column schema;
                    // otherwise the Korean column names are used. A missing table counts 0, the
                    // fallback query then fails, and the catch returns empty rows.
                    cnt.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{symbol}') WHERE name='Price'";
                    newCols = Convert.ToInt32(cnt.ExecuteScalar()) > 0;
                }
                using var cmd = conn.CreateCommand();
                // 신규(영문) 스키마 / 구(한글) 스키마
                if (is1s)
                    cmd.CommandText = newCols
                        ? $"SELECT \"index\", Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, TotalAskSize, TotalBidSize FROM \"{symbol}\" ORDER BY \"index\" DESC LIMIT {n}"
                        : $"SELECT \"index\", 현재가, 초당거래대금, 체결강도, 초당매수수량, 초당매도수량, 등락율, 총매도잔량, 총매수잔량 FROM \"{symbol}\" ORDER BY \"index\" DESC LIMIT {n}";
                else
                    cmd.CommandText = newCols
                        ? $"SELECT \"index\", CandleOpen, CandleHigh, CandleLow, Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, AskSize1, BidSize1 FROM \"{symbol}\" ORDER BY \"index\" DESC LIMIT {n}"
                        : $"SELECT \"index\", 분봉시가, 분봉고가, 분봉저가, 현재가, 분당거래대금, 체결강도, 분당매수수량, 분당매도수량, 등락율, 매도잔량1, 매수잔량1 FROM \"{symbol}\" ORDER BY \"index\" DESC LIMIT {n}";
                var list = new List<object>();
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // The index holds ET wall-clock time as yyyyMMddHHmmss. A time part of 093000
                    // under standard time is read as 09:30 ET, offset −5 hours, so it becomes
                    // 14:30 UTC in Unix milliseconds.
                    var localTime = DateTime.ParseExact(rdr.GetInt64(0).ToString(), "yyyyMMddHHmmss", null);
                    var ts = new DateTimeOffset(localTime, EasternTz.GetUtcOffset(localTime)).ToUnixTimeMilliseconds();
                    if (is1s)
                    {
                        // A 1-second row stores only one price, so open, high, low and close are
                        // all set to it.
                        var px = rdr.GetDouble(1);
                        list.Add(new { t = ts, o = px, h = px, l = px, c = px, amt = rdr.GetDouble(2), st = rdr.GetDouble(3), buy = rdr.GetDouble(4), sell = rdr.GetDouble(5), chg = rdr.GetDouble(6), asize = rdr.GetDouble(7), bsize = rdr.GetDouble(8) });
                    }
                    else
                    {
                        list.Add(new { t = ts, o = rdr.GetDouble(1), h = rdr.GetDouble(2), l = rdr.GetDouble(3), c = rdr.GetDouble(4), amt = rdr.GetDouble(5), st = rdr.GetDouble(6), buy = rdr.GetDouble(7), sell = rdr.GetDouble(8), chg = rdr.GetDouble(9), asize = rdr.GetDouble(10), bsize = rdr.GetDouble(11) });
                    }
                }
                list.Reverse();
                return Results.Json(new { rows = list });
            }
            catch { return Results.Json(new { rows = Array.Empty<object>() }); }
        });

        // 데이터 저장(녹화) 시작/중지 — UI에서 토글, 중지 시 요약 반환
        app.MapPost("/api/record/start", async (HttpRequest request) =>
        {
            // Symbols are optional; an empty list only starts recording for what the broker
            // already streams.
            var body = await request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            string brokerId = body.TryGetValue("broker", out var e) ? e.GetString() ?? "" : "";
            IBroker? broker;
            lock (_lock) { _brokers.TryGetValue(brokerId, out broker); }
            if (broker == null) return Results.BadRequest(new { error = "연결되지 않은 브로커" });
            var symbols = body.TryGetValue("symbols", out var se) && se.ValueKind == JsonValueKind.Array
                ? se.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList() : new List<string>();
            if (symbols.Count > 0) await broker.MarketData.SubscribeAsync(symbols);
            EnsureRecording(broker);
            // The paths are read under _lock. They stay empty if recording is disabled in settings
            // or another recorder was not started.
            string d1s = "", d1m = ""; lock (_lock) { if (_recorder != null) { d1s = _recorder.DbPath1s; d1m = _recorder.DbPath1m; } }
            return Results.Json(new { recording = _recorder != null, brokerId, path1s = d1s, path1m = d1m, symbols });
        });
        app.MapPost("/api/record/stop", () =>
        {
            // Called without a broker, so whichever recording is active is stopped. When nothing
            // is recording, the reply is stopped=false.
            var summary = StopRecording();
            return summary != null ? Results.Json(new { stopped = true, summary }) : Results.Json(new { stopped = false });
        });
        app.MapGet("/api/record/state", () =>
        {
            TickRecorder? r; lock (_lock) { r = _recorder; }
            return r != null ? Results.Json(new { recording = true, summary = r.Summary() }) : Results.Json(new { recording = false });
        });

        // === 백테스트: DSL 전략을 녹화된 시세에 리플레이 (수익 차트) ===
        app.MapGet("/api/backtest/data", () => Results.Json(BacktestService.AvailableData()));
        app.MapPost("/api/backtest/run", async (HttpRequest request) =>
        {
            // avgTime comes from the body when present and otherwise from the avg_time setting,
            // then is raised to cover the longest DSL window, just like the live warm-up.
            var body = await request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            var files = body.TryGetValue("files", out var fe) && fe.ValueKind == JsonValueKind.Array
                ? fe.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList() : new List<string>();
            string buy = body.TryGetValue("buy", out var bb) ? bb.GetString() ?? "" : "";
            string sell = body.TryGetValue("sell", out var bs) ? bs.GetString() ?? "" : "";
            double betting = body.TryGetValue("betting", out var be) ? be.GetDouble() : 100.0;
            int avgTime = body.TryGetValue("avgTime", out var at) ? at.GetInt32()
                : int.TryParse(_settings.Get("avg_time", "30"), out var atd) ? Math.Max(0, atd) : 30;
            // 최대 참조 구간보다 짧으면 창 전체 평균이 0으로 고정 — 매수·매도 식 중 더 긴 구간을 강제
            avgTime = Math.Max(avgTime, DslWindow.MaxWindow(buy, sell) + 1);
            string timeStart = body.TryGetValue("timeStart", out var tsv) ? tsv.GetString() ?? "" : "";
            string timeEnd = body.TryGetValue("timeEnd", out var tev) ? tev.GetString() ?? "" : "";
            if (files.Count == 0) return Results.BadRequest(new { error = "백테스트할 녹화 파일을 선택하세요." });
            if (buy.Length == 0 || sell.Length == 0) return Results.BadRequest(new { error = "매수/매도 전략이 비어 있습니다 — 전략 랩에서 작성하세요." });
            if (buy.Length > 20000 || sell.Length > 20000) return Results.BadRequest(new { error = "전략 소스가 너무 큽니다 (한도 20KB)" });
            try
            {
                // AI 모델 자동 프로비저닝 후, /api/paper/start 와 동일한 선행조건 교차검사 — 자동매매 가동 중엔 백테스트 시작 금지
                var gates = ReadModelGates();
                if (gates.MlEntry || gates.MlExit)
                {
                    var (ok, error) = await EnsureMlModelAsync(gates);
                    if (!ok) return Results.BadRequest(new { error = $"ML 진입 게이트 모델 준비 실패 — {error}. 게이트를 끄거나 모델 서버 설정을 확인하세요." });
                }
                lock (_lock)
                {
                    if (_autoTrader != null || _paperStarting)
                        return Results.BadRequest(new { error = "자동매매 엔진이 가동 중입니다 — 정지한 뒤 백테스트를 실행하세요." });
                    if (_backtest.TryStart(new(files, buy, sell, betting, avgTime, timeStart, timeEnd, gates)))
                        return Results.Json(new { started = true });
                }
                // TryStart returned false, meaning a run was already in progress.
                return Results.BadRequest(new { error = "이미 백테스트가 실행 중입니다." });
            }
            catch (DslSyntaxException ex) { return Results.BadRequest(new { error = $"전략 문법 오류 (줄 {ex.Line}): {ex.Message}" }); }
        });
        // 종목별 시계열 데이터 (차트용): from/to = Unix epoch 초
        app.MapGet("/api/backtest/chart", (string file, string symbol, long from, long to) =>
        {
            // Any failure reading the chart rows comes back as 400 with its message.
            try { return Results.Json(BacktestService.ChartRows(file, symbol, from, to)); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapGet("/api/backtest/state", () => Results.Json(_backtest.State()));
        // Returns 404 until a run has produced a result.
        app.MapGet("/api/backtest/result", () => _backtest.Result() is { } r ? Results.Json(r) : Results.NotFound(new { error = "결과 없음" }));
        app.MapPost("/api/backtest/cancel", () => { _backtest.Cancel(); return Results.Json(new { ok = true }); });
        // === 최적화: 백테스트와 같은 전략에 파라미터값을 넘겨가며 배치 실행 (차트 없음) ===
        app.MapPost("/api/optimize/run", async (HttpRequest request) =>
        {
            // The local readers below return the default whenever a key is missing or has the
            // wrong JSON type, so a malformed field never throws.
            var body = await request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            string ReadString(string k, string dflt = "")
            {
                if (!body.TryGetValue(k, out var v) || v.ValueKind != JsonValueKind.String) return dflt;
                return v.GetString() ?? dflt;
            }
            int ReadInt(string k, int dflt = 0)
            {
                if (!body.TryGetValue(k, out var v) || !v.TryGetInt32(out var i)) return dflt;
                return i;
            }
            var files = body.TryGetValue("files", out var fe) && fe.ValueKind == JsonValueKind.Array
                ? fe.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList() : new List<string>();
            // vars has its own 8000-character limit, separate from the 20000-character strategy
            // limit.
            string buy = ReadString("buy"), sell = ReadString("sell"), vars = ReadString("vars");
            double betting = body.TryGetValue("betting", out var be) ? be.GetDouble() : 100.0;
            if (files.Count == 0) return Results.BadRequest(new { error = "최적화할 녹화 파일을 선택하세요." });
            if (buy.Length == 0 || sell.Length == 0) return Results.BadRequest(new { error = "매수/매도 전략이 비어 있습니다." });
            if (buy.Length > 20000 || sell.Length > 20000 || vars.Length > 8000)
                return Results.BadRequest(new { error = "전략/범위설정 소스가 너무 큽니다." });
            // Unlike the backtest route, avgTime here comes only from settings, then is raised to
            // the longest DSL window plus one.
            int avgTime = int.TryParse(_settings.Get("avg_time", "30"), out var atd) ? Math.Max(0, atd) : 30;
            avgTime = Math.Max(avgTime, DslWindow.MaxWindow(buy, sell) + 1);
            try
            {
                var gates = ReadModelGates();
                if (gates.MlEntry || gates.MlExit)
                {
                    var (ok, error) = await EnsureMlModelAsync(gates);
                    if (!ok) return Results.BadRequest(new { error = $"ML 진입 게이트 모델 준비 실패 — {error}." });
                }
                lock (_lock)
                {
                    if (_autoTrader != null || _paperStarting)
                        return Results.BadRequest(new { error = "자동매매 엔진이 가동 중입니다 — 정지한 뒤 최적화를 실행하세요." });
                    // Defaults when the field is absent: method "grid", objective "tg", maxTrials
                    // 0, earlyStop 0, mode "optimize", trainDays 2, testDays 1.
                    if (_backtest.TryStartOptimize(new(files, buy, sell, vars, betting, avgTime,
                        ReadString("timeStart"), ReadString("timeEnd"), ReadString("method", "grid"), ReadString("objective", "tg"),
                        ReadInt("maxTrials"), ReadInt("earlyStop"), ReadString("mode", "optimize"), ReadInt("trainDays", 2), ReadInt("testDays", 1), gates)))
                        return Results.Json(new { started = true });
                }
                return Results.BadRequest(new { error = "이미 백테스트/최적화가 실행 중입니다." });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapGet("/api/optimize/state", () => Results.Json(_backtest.OptiState()));
        // Uses the same Cancel as the backtest route, since both run inside one BacktestService.
        app.MapPost("/api/optimize/cancel", () => { _backtest.Cancel(); return Results.Json(new { ok = true }); });
        // 브로커 연결 해제 — 해당 브로커를 녹화 중이면 녹화를 먼저 종료
        app.MapPost("/api/brokers/{id}/disconnect", async (string id) =>
        {
            IBroker? broker;
            lock (_lock) { _brokers.TryGetValue(id, out broker); }
            // Recording stops only if it belongs to this broker. The instance stays in the map
            // after disconnect, so its hooks survive a later reconnect.
            if (broker != null) StopRecording(broker);
            if (broker != null) await broker.DisconnectAsync();
            return Results.Json(new { id, state = broker?.State.ToString() ?? "Disconnected" });
        });

        // React 빌드 정적 파일 + SPA 폴백 (경로 우선순위: 출력폴더 web → 리포 src/TaldeTo.Web/dist)
        var dist = FindWebDist();
        if (dist != null)
        {
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(dist) });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(dist),
                // 재빌드 시 옛 index.html 이 캐시에 남지 않도록
                OnPrepareResponse = sf => { if (sf.File.Name == "index.html") sf.Context.Response.Headers.CacheControl = "no-store"; },
            });
            app.MapFallback((HttpContext ctx) =>
            {
                ctx.Response.Headers.CacheControl = "no-store";
                return Results.File(Path.Combine(dist, "index.html"), "text/html");
            });
        }
        else
        {
            // Without a build, only "/" answers, with a notice; other non-API paths return 404.
            app.MapGet("/", () => Results.Content(
                "<h3>TaldeTo</h3><p>React 빌드(dist)를 찾지 못했습니다 — src/TaldeTo.Web 에서 npm run build 하세요.</p>", "text/html"));
        }

        // The perf and auto-off loops start only after the server is listening and Port is known.
        await app.StartAsync();
        _app = app;
        Port = new Uri(app.Urls.First()).Port;
        StartPerfBroadcast();
        StartAutoOffScheduler();
    }

    /// <summary>자동 종료 스케줄러 — 지정 시각(기본 16:30 ET) 도달 시 자동매매 종료(설정 시 전량 청산) + 녹화 종료 + 수신 연결 해제</summary>
    private void StartAutoOffScheduler()
    {
        // Polls every 5 seconds and fires only when the off time falls between the previous and
        // the current sample. For example, with off at 16:30, samples at 16:29:58 and 16:30:03
        // fire once. If the process starts at 17:00, the first sample is already past the off
        // time, so nothing fires that day. Settings are reread on each tick.
        _autoOffCts = new CancellationTokenSource();
        var ct = _autoOffCts.Token;
        _ = Task.Run(async () =>
        {
            var last = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).TimeOfDay;
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    var now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).TimeOfDay;
                    try
                    {
                        if (_settings.GetBool("auto_off", true)
                            && TimeSpan.TryParse(_settings.Get("auto_off_time", "16:30"), out var off)
                            && last < off && now >= off) // 이전 tick < 지정시각 <= 현재 tick 일 때만
                        {
                            bool liquidate = _settings.GetBool("auto_off_close", true);
                            // Trading stops first, with full liquidation when auto_off_close is on
                            // (default on). Then any recording is closed, and every Connected or
                            // Reconnecting broker is disconnected, with disconnect errors ignored.
                            StopAutoTrading($"자동 종료 시간 {off:hh\\:mm} ET", liquidate);
                            StopRecording();
                            List<IBroker> connected;
                            lock (_lock) connected = _brokers.Values.Where(b => b.State is ConnectionState.Connected or ConnectionState.Reconnecting).ToList();
                            foreach (var b in connected) { try { await b.DisconnectAsync(); } catch { } }
                            Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = $"자동 종료 {off:hh\\:mm} ET — 매매 정지 · 녹화 저장 완료 · 수신 연결 해제" + (connected.Count > 0 ? " (" + string.Join(", ", connected.Select(b => b.Id)) + ")" : "") }));
                        }
                    }
                    catch { }
                    // Updated even when the body threw, so one failure never causes the crossing
                    // to be detected twice.
                    last = now;
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>성능 측정 — UI에 지연(ms)·송신률·SSE 대기열 깊이·CPU·메모리 전송</summary>
    private void StartPerfBroadcast()
    {
        // Samples every 2 seconds, but only while at least one SSE client is open. With no
        // clients, lastPush resets, so the first rate after a client reconnects is 0, not a burst.
        _perfCts = new CancellationTokenSource();
        var ct = _perfCts.Token;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            TimeSpan lastCpu = default; DateTime lastCpuAt = default; long lastPush = -1;
            long lastSysIdle = 0, lastSysTotal = 0; // 시스템 CPU (SystemCpuTimes 델타)
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    int qMax = 0;
                    bool hasClients;
                    lock (_sseClients)
                    {
                        hasClients = _sseClients.Count > 0;
                        foreach (var c in _sseClients)
                            if (c.Quote.Reader.CanCount && c.Quote.Reader.Count > qMax) qMax = c.Quote.Reader.Count;
                    }
                    if (!hasClients) { lastPush = -1; continue; }
                    // 틱 송신률 (2초 윈도우 평균)
                    var cum = Interlocked.Read(ref _pushTickCum);
                    // Example: the counter goes from 1000 to 1300 in one window, giving (1300 −
                    // 1000) / 2 = 150.0 ticks per second.
                    double pushRate = lastPush >= 0 ? Math.Round((cum - lastPush) / 2.0, 1) : 0;
                    lastPush = cum;
                    // 프로세스 CPU%(TotalProcessorTime 델타) · 메모리 MB
                    long memMb = 0; double cpuPct = 0;
                    {
                        using var self = System.Diagnostics.Process.GetCurrentProcess();
                        var cpu = self.TotalProcessorTime; var at = DateTime.UtcNow;
                        if (lastCpuAt != default)
                        {
                            // Example: 400 ms of process CPU in 2000 ms on 4 cores gives 400 /
                            // (2000 × 4) × 100 = 5.0%. The first sample only stores a baseline.
                            var dt = (at - lastCpuAt).TotalMilliseconds * Environment.ProcessorCount;
                            if (dt > 0) cpuPct = Math.Round((cpu - lastCpu).TotalMilliseconds / dt * 100, 1);
                        }
                        lastCpu = cpu; lastCpuAt = at;
                        memMb = self.WorkingSet64 >> 20;
                    }
                    double sysCpu = 0;
                    {
                        var (idle, total) = PerfMon.SystemCpuTimes();
                        // Example: an idle delta of 300 over a total delta of 1000 gives (1 − 0.3)
                        // × 100 = 70.0%. The first sample, or a total that did not grow, reports
                        // 0.
                        if (lastSysTotal > 0 && total > lastSysTotal)
                            sysCpu = Math.Round((1.0 - (double)(idle - lastSysIdle) / (total - lastSysTotal)) * 100, 1);
                        lastSysIdle = idle; lastSysTotal = total;
                    }
                    // 지연 표시: 연결된 브로커 중 MoomooMarketData 인스턴스 측정값 참조
                    TaldeTo.Brokers.Moomoo.MoomooMarketData? moMd = null;
                    lock (_lock)
                    {
                        // The first broker whose market data is a MoomooMarketData is used. lagMs
                        // is −1 when there is none or when its feed lag is not positive, and
                        // FeedLagUs is converted from microseconds to milliseconds.
                        foreach (var b in _brokers.Values) if (b.MarketData is TaldeTo.Brokers.Moomoo.MoomooMarketData md) { moMd = md; break; }
                    }
                    long lagMs = moMd != null && moMd.FeedLagUs > 0 ? moMd.FeedLagUs / 1000 : -1;
                    long rttMs = moMd?.GatewayRttMs ?? -1;
                    var (memUsedMb, memTotalMb, memPct) = PerfMon.MemoryStatus();
                    // Sent on the quote channel, so a perf sample can be dropped along with old
                    // quotes when a client falls behind.
                    BroadcastQuote(JsonSerializer.Serialize(new
                    {
                        type = "perf", lagMs, rttMs, pushRate, qMax, memMb, memUsedMb, memTotalMb, memPct,
                        coreCpu = sysCpu, cpu = cpuPct,
                    }));
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>
    /// Called once per broker instance, when it is created in the connect route. Every handler
    /// attached here stays for the life of the instance, across disconnects.
    /// </summary>
    private void HookQuotes(IBroker broker)
    {
        // IBKR API 오류를 UI 에러 목록으로 브로드캐스트
        if (broker is TaldeTo.Brokers.Ibkr.IbkrBroker iq)
            iq.ApiError += msg => Broadcast(JsonSerializer.Serialize(new { type = "orderError", symbol = "(ibkr)", side = "API", message = msg }));
        // Acts only when the running session trades on this broker; state changes from other
        // brokers are ignored.
        broker.StateChanged += (prev, next, reason) =>
        {
            bool disc = next is ConnectionState.Disconnected or ConnectionState.Error or ConnectionState.Disabled or ConnectionState.Reconnecting;
            PaperAutoTrader? t;
            lock (_lock) { t = _autoTraderBroker == broker.Id ? _autoTrader : null; }
            if (t == null) return;
            if (disc)
            {
                // kill_disc defaults to on. If entries are already blocked, for example by the
                // loss streak, nothing changes, so that block is not relabelled as a disconnect
                // block.
                if (!_settings.GetBool("kill_disc", true) || t.EntriesBlocked) return;
                t.EntriesBlocked = true;
                _entriesBlockedByDisc = true;
                Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "entriesBlocked", message = $"{broker.Id} 연결 이상({next}: {reason}) — 신규 진입 차단(kill_disc)" }));
            }
            else if (next == ConnectionState.Connected && t.EntriesBlocked && _entriesBlockedByDisc)
            {
                // 연결이 복구되면 kill_disc 가 건 차단만 자동 해제 (연속 손실 차단은 건드리지 않음)
                t.EntriesBlocked = false;
                _entriesBlockedByDisc = false;
                Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = $"{broker.Id} 재연결 확인 — 신규 진입 차단 해제 (kill_disc 자동 복구)" }));
            }
        };
        // Shared by this broker's tick handlers below. It maps each symbol to the TickCount64 time
        // of its last send. Example: ticks at 0, 50 and 130 ms are counted three times, but only
        // the first and third are sent.
        var lastPulse = new ConcurrentDictionary<string, long>();
        // 실체결 틱펄스 (종목당 120ms 간격으로 묶어 전송)
        if (broker.MarketData is TaldeTo.Brokers.Moomoo.MoomooMarketData mdp)
            mdp.TradeTicked += (code, px, qty, dir) =>
            {
                PerfMon.Count("push_tick"); Interlocked.Increment(ref _pushTickCum);
                lock (_sseClients) { if (_sseClients.Count == 0) return; }
                long now = Environment.TickCount64;
                if (now - lastPulse.GetValueOrDefault(code) < 120) return;
                lastPulse[code] = now;
                BroadcastQuote(JsonSerializer.Serialize(new { type = "tick", code, px, qty, dir }));
            };
        if (broker.MarketData is TaldeTo.Brokers.Ibkr.IbkrMarketData mdi)
            mdi.TradeTicked += (code, px, qty, dir) =>
            {
                PerfMon.Count("push_tick"); Interlocked.Increment(ref _pushTickCum);
                lock (_sseClients) { if (_sseClients.Count == 0) return; }
                long now = Environment.TickCount64;
                if (now - lastPulse.GetValueOrDefault(code) < 120) return;
                lastPulse[code] = now;
                BroadcastQuote(JsonSerializer.Serialize(new { type = "tick", code, px, qty, dir }));
            };
        if (broker.MarketData is TaldeTo.Brokers.Alpaca.AlpacaMarketData mda)
            mda.TradeTicked += (code, px, qty, dir) =>
            {
                PerfMon.Count("push_tick"); Interlocked.Increment(ref _pushTickCum);
                lock (_sseClients) { if (_sseClients.Count == 0) return; }
                long now = Environment.TickCount64;
                if (now - lastPulse.GetValueOrDefault(code) < 120) return;
                lastPulse[code] = now;
                BroadcastQuote(JsonSerializer.Serialize(new { type = "tick", code, px, qty, dir }));
            };
        if (broker is TaldeTo.Brokers.Coinbase.CoinbaseBroker cbt)
            cbt.TradeTicked += (code, px, qty, dir) =>
            {
                PerfMon.Count("push_tick"); Interlocked.Increment(ref _pushTickCum);
                lock (_sseClients) { if (_sseClients.Count == 0) return; }
                long now = Environment.TickCount64;
                if (now - lastPulse.GetValueOrDefault(code) < 120) return;
                lastPulse[code] = now;
                BroadcastQuote(JsonSerializer.Serialize(new { type = "tick", code, px, qty, dir }));
            };
        // 호가(오더북) — Moomoo 선택 시에만 방출
        var moomooLagSource = broker.MarketData as TaldeTo.Brokers.Moomoo.MoomooMarketData;
        // Depth is always fed to LiveMicroService. It is also copied into parallel price and
        // quantity arrays for the trader, but only when the running session uses this broker.
        // Exceptions from either consumer are swallowed.
        if (moomooLagSource != null)
            moomooLagSource.DepthReceived += depth =>
            {
                try { _liveMicro.OnDepth(depth); } catch { }
                PaperAutoTrader? t;
                lock (_lock) { t = _autoTraderBroker == broker.Id ? _autoTrader : null; }
                if (t == null) return;
                var ap = new double[depth.Asks.Length];
                var aq2 = new double[depth.Asks.Length];
                for (int i = 0; i < depth.Asks.Length; i++) { ap[i] = depth.Asks[i].Price; aq2[i] = depth.Asks[i].Qty; }
                var bp = new double[depth.Bids.Length];
                var bq2 = new double[depth.Bids.Length];
                for (int i = 0; i < depth.Bids.Length; i++) { bp[i] = depth.Bids[i].Price; bq2[i] = depth.Bids[i].Qty; }
                try { t.OnDepth(depth.Symbol, ap, aq2, bp, bq2); } catch { }
            };
        // The per-snapshot order is: record lag metrics, feed the session trader, measure queue
        // depth, build the quote JSON only when clients exist, update micro state, then broadcast.
        // PerfMon times each stage.
        broker.MarketData.SnapshotReceived += snapshot =>
        {
            long hookStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // 스냅샷 지연(μs), Moomoo 는 피드 지연·게이트웨이 왕복지연도 기록
            var lag = (long)(DateTime.UtcNow - snapshot.TimestampUtc).TotalMicroseconds;
            if (lag >= 0) PerfMon.Value("snap_lag", lag);
            if (moomooLagSource != null)
            {
                var feed = moomooLagSource.FeedLagUs;
                if (feed > 0) PerfMon.Value("feed_lag", feed);
                var rtt = moomooLagSource.GatewayRttMs;
                if (rtt >= 0) PerfMon.Gauge("opend_rtt_ms", rtt);
            }
            PaperAutoTrader? trader;
            lock (_lock) { trader = _autoTraderBroker == broker.Id ? _autoTrader : null; }
            long p0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The trader receives only level 1 of the ask and bid books, read from index 0 of each
            // array.
            trader?.OnQuote(snapshot.Symbol, snapshot.TimestampUtc, snapshot.LastPrice,
                snapshot.AskPrices[0], snapshot.BidPrices[0], snapshot.AskQtys[0], snapshot.BidQtys[0], snapshot.BuyVolume, snapshot.SellVolume, snapshot.TradeAmount,
                snapshot.OpenPrice, snapshot.HighPrice, snapshot.LowPrice, snapshot.ChangePercent, snapshot.DayAmount, snapshot.BuyAmount, snapshot.SellAmount);
            if (trader != null) PerfMon.Track("trader", p0);
            int qMax = 0;
            bool hasClients;
            lock (_sseClients)
            {
                hasClients = _sseClients.Count > 0;
                foreach (var c in _sseClients) if (c.Quote.Reader.CanCount && c.Quote.Reader.Count > qMax) qMax = c.Quote.Reader.Count;
            }
            if (hasClients) PerfMon.Gauge("sse_q", qMax);
            // SSE 클라이언트가 있을 때만 직렬화
            string? quoteJson = hasClients
                ? JsonSerializer.Serialize(new
                  {
                      type = "quote",
                      brokerId = broker.Id,
                      symbol = snapshot.Symbol,
                      timestampUtc = snapshot.TimestampUtc,
                      price = snapshot.LastPrice,
                      ask1 = snapshot.AskPrices[0],
                      bid1 = snapshot.BidPrices[0],
                      what = snapshot.AskQtys[0],             // 매도1 수량
                      wag = snapshot.BidQtys[0],              // 매수1 수량
                      what2 = snapshot.AskQty10,              // 매도 1~10단계 합계
                      wag2 = snapshot.BidQty10,               // 매수 1~10단계 합계
                      strength = snapshot.Strength,           // 체결강도
                      buyVol = snapshot.BuyVolume,
                      sellVol = snapshot.SellVolume,
                      amt = snapshot.TradeAmount,             // 체결금액
                      dayAmt = snapshot.DayAmount,            // 금일누적금액
                      chg = snapshot.ChangePercent,
                  }) : null;
            long m0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Micro state is updated on every snapshot, but its output is broadcast only while
                // clients are connected.
                string? micro = _liveMicro.OnSnapshot(snapshot);
                if (micro != null && hasClients) BroadcastQuote(micro);
            }
            catch { }
            PerfMon.Track("micro", m0);
            if (quoteJson != null) BroadcastQuote(quoteJson);
            PerfMon.Track("snapshot_total", hookStart);
        };
    }

    private static string? FindWebDist()
    {
        // The output folder's web directory wins. Otherwise every parent directory is searched for
        // src/TaldeTo.Web/dist.
        var local = Path.Combine(AppContext.BaseDirectory, "web");
        if (File.Exists(Path.Combine(local, "index.html"))) return local;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var dist = Path.Combine(dir.FullName, "src", "TaldeTo.Web", "dist");
            if (File.Exists(Path.Combine(dist, "index.html"))) return dist;
        }
        return null;
    }

    // === 녹화: 처음 시작한 브로커의 시세를 날짜별 1초/1분 DB에 저장 (설정 토글 반영) ===
    private void EnsureRecording(IBroker broker)
    {
        // Recording does nothing when save_data is off or when both the 1-second and 1-minute
        // outputs are disabled. The ET date is computed before taking the lock.
        bool saveData = _settings.GetBool("save_data", true);
        bool s1 = _settings.GetBool("save_1s", true), m1 = _settings.GetBool("save_1m", true);
        if (!saveData || (!s1 && !m1)) return;
        var today = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).ToString("yyyyMMdd");
        lock (_lock)
        {
            // 저장 대상은 처음 시작한 브로커 하나로 고정
            if (_recorder != null) return;
            string folder = Path.Combine(SettingsStore.DataRoot, "record");
            _recordDate = today;
            _recordBrokerId = broker.Id;
            var kind = broker.Id == "binance" || broker.Id == "coinbase" ? "crypto" : "stock";
            // Files are named by kind, resolution and ET date, for example stock_1s_<yyyyMMdd>.db
            // and stock_1m_<yyyyMMdd>.db under the record folder.
            var rec = new TickRecorder(Path.Combine(folder, kind + "_1s_" + today + ".db"), Path.Combine(folder, kind + "_1m_" + today + ".db"), s1, m1);
            rec.WriteFailed += msg => Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "warn", message = $"⚠️ {msg} — 디스크 용량/권한을 확인하세요" }));
            // Exceptions are swallowed so a failing write cannot break the broker's snapshot event
            // for the other subscribers, such as the trader.
            Action<TickSnapshot> handler = s =>
            {
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                try { rec.OnSnapshot(s); } catch { }  // 저장 실패가 시세 경로를 죽이지 않음
                PerfMon.Track("recorder", started);
            };
            broker.MarketData.SnapshotReceived += handler;
            Action<TaldeTo.Brokers.Abstractions.BookDepth>? depthHandler = null;
            if (broker.MarketData is TaldeTo.Brokers.Moomoo.MoomooMarketData md)
            {
                depthHandler = d =>
                {
                    try { rec.OnDepth(d); } catch { }
                };
                md.DepthReceived += depthHandler;
            }
            // Stores the exact delegates so StopRecording can unsubscribe them.
            _recorder = rec; _recorderBroker = broker; _recorderSnapHandler = handler; _recorderDepthHandler = depthHandler;
        }
        // Reached only after a new recorder was created, because the earlier returns leave the
        // method.
        StartRecordingRoll();
    }

    /// ET 날짜가 바뀌면 녹화 파일을 새 날짜로 교체 — 날짜별 파일이 분리되어 보존된다
    private void StartRecordingRoll()
    {
        // Keeps at most one roll loop: an existing source that is not cancelled means the loop is
        // already running.
        lock (_lock)
        {
            if (_rollCts != null && !_rollCts.IsCancellationRequested) return;
            _rollCts?.Dispose();
            _rollCts = new CancellationTokenSource();
        }
        var ct = _rollCts.Token;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            try
            {
                // Checks every 30 seconds. When the ET date differs from _recordDate, the recorder
                // is replaced for the same broker, so each day's data lands in its own files.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    var today = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).ToString("yyyyMMdd");
                    IBroker? broker;
                    lock (_lock)
                    {
                        // Skips this check when nothing is recording or the date has not changed.
                        // continue leaves the lock as it exits the block.
                        if (_recorder == null || _recordDate.Length == 0 || _recordDate == today) continue;
                        broker = _recorderBroker;
                    }
                    if (broker != null)
                    {
                        // The stop is scoped to this broker, then recording restarts under the
                        // current settings. If recording was switched off in the meantime, no new
                        // recorder starts.
                        StopRecording(broker);
                        EnsureRecording(broker);
                        Broadcast(JsonSerializer.Serialize(new
                        {
                            type = "guard",
                            kind = "info",
                            message = $"날짜 변경(ET {today}) — 녹화 파일을 새 날짜로 교체했습니다. 이전 날짜 파일은 그대로 보존됩니다.",
                        }));
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>
    /// Detaches under _lock, then builds the summary and disposes the recorder outside the lock, so
    /// file work never holds _lock. Returns null when nothing is recording or when onlyIfBroker is
    /// not the recording broker.
    /// </summary>
    private object? StopRecording(IBroker? onlyIfBroker = null)
    {
        TickRecorder? r;
        lock (_lock)
        {
            if (_recorder == null || (onlyIfBroker != null && _recorderBroker != onlyIfBroker)) return null;
            r = _recorder;
            if (_recorderBroker != null)
            {
                _recorderBroker.MarketData.SnapshotReceived -= _recorderSnapHandler!;
                if (_recorderDepthHandler != null && _recorderBroker.MarketData is TaldeTo.Brokers.Moomoo.MoomooMarketData md)
                    md.DepthReceived -= _recorderDepthHandler;
            }
            _recorder = null; _recorderBroker = null; _recorderSnapHandler = null; _recorderDepthHandler = null;
        }
        var summary = r.Summary();
        r.Dispose();
        return summary;
    }

    private static ExecCfg ParseExecCfg(string json)
    {
        // Defaults: limit order, offset 0, pre-market offset 1, one piece, equal split.
        bool market = false; double offsetTicks = 0, preOff = 1; int splitN = 1; string splitM = "equal";
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                market = r.TryGetProperty("orderType", out var ot) && ot.GetString() == "market";
                // offset and preOffset are read as JSON strings. A JSON number there throws, and
                // the catch below leaves that field and every later field at its default.
                if (r.TryGetProperty("offset", out var o) && double.TryParse(o.GetString(), out var og)) offsetTicks = og;
                if (r.TryGetProperty("preOffset", out var po) && double.TryParse(po.GetString(), out var pog)) preOff = pog;
                // splitN must be a JSON number and is raised to at least 1.
                if (r.TryGetProperty("splitN", out var sn) && sn.ValueKind == JsonValueKind.Number) splitN = Math.Max(1, sn.GetInt32());
                if (r.TryGetProperty("splitMethod", out var sm)) splitM = sm.GetString() ?? "equal";
            }
            catch { }
        }
        return new ExecCfg(market, offsetTicks, splitN, splitM, preOff);
    }

    /// <summary>분할주문 — equal: 균등 / inc: 증가(1,2,..,n 비율) / dec: 감소(n,..,2,1 비율).
    /// 소수 수량(크립토)은 비율대로 실수 분배, 정수 수량은 주수 기준으로 비율 배분(합계=원수량).</summary>
    private static IReadOnlyList<double> SplitQty(double qty, int n, string method)
    {
        // A single piece, or a non-positive quantity, comes back unchanged as one piece.
        if (n <= 1 || qty <= 0) return new[] { qty };
        var w = new double[n];
        // dec weights n..1, inc weights 1..n, and any other method, including an unknown name,
        // gets equal weights.
        for (int i = 0; i < n; i++) w[i] = method == "dec" ? n - i : method == "inc" ? i + 1 : 1;
        double sum = w.Sum();
        bool whole = Math.Abs(qty - Math.Round(qty)) < 1e-9;
        var list = new List<double>(n);
        if (whole)
        {
            long q = (long)Math.Round(qty);
            long acc = 0;
            // Example: qty 10, n 3, inc gives weights 1, 2, 3 with sum 6. The floors are 1, 3 and
            // 5, totalling 9, and the remaining 1 goes to the first piece, giving 2, 3, 5. A
            // fractional qty such as 0.5 with an equal split of 2 gives 0.25 and 0.25.
            for (int i = 0; i < n; i++) { long s = (long)Math.Floor(q * w[i] / sum); list.Add(s); acc += s; }
            list[0] += q - acc; // 나머지는 첫 주문에 더해 합계 보존
        }
        else for (int i = 0; i < n; i++) list.Add(qty * w[i] / sum);
        // Zero-size pieces are removed, so fewer than n orders can result. Example: qty 2, equal
        // split of 3 floors to 0, 0, 0, and the first piece gets 2, so [2] is returned.
        return list.Where(p => p > 0).ToList();
    }

    /// <summary>
    /// Used only on the non-scanner path to cut the explicit symbol list; unknown ids get 30.
    /// </summary>
    private static int BrokerSubCap(string brokerId) => brokerId switch
    {
        "moomoo" => 33,
        "ibkr" => 30,
        "alpaca" => 30,
        "binance" => 100,
        "coinbase" => 50,
        _ => 30,
    };

    /// <summary>유니버스 스캐너: 30초마다 상위 종목을 스캔해 최대 topN 종목을 구독하고,
    /// 상위에서 빠진 미보유 종목은 구독 후 70초가 지나면 구독 해제로 회전</summary>
    private void StartUniverseScanner(TaldeTo.Brokers.Moomoo.MoomooBroker moomoo, bool sortByChangeRate)
    {
        // top_n is clamped to 1..33 and min_amt is given in millions, so "2.5" means 2,500,000.
        // The scan requests Min(200, topN × 5) candidates, for example 165 when topN is 33.
        int topN = int.TryParse(_settings.Get("top_n", "33"), out var tn) ? Math.Clamp(tn, 1, 33) : 33;
        double priceMin = double.TryParse(_settings.Get("price_min", "5"), out var pmn) ? pmn : 5;
        double priceMax = double.TryParse(_settings.Get("price_max", "200"), out var pmx) ? pmx : 200;
        double minTurnover = double.TryParse(_settings.Get("min_amt", "1.0"), out var mt) ? mt * 1_000_000 : 1_000_000;
        var cts = new CancellationTokenSource();
        // Cancels any previous scanner under _lock, so only one scanner subscribes at a time.
        lock (_lock) { _scanCts?.Cancel(); _scanCts = cts; }
        _ = Task.Run(async () =>
        {
            // Both maps live only inside this task and use case-insensitive codes. subscribedAt
            // records when each code was subscribed; cooldown records when a subscription failed.
            var subscribedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var cooldown = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var retryCooldown = TimeSpan.FromMinutes(10); // 구독 실패 종목 재시도 쿨다운
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            try
            {
                // The first scan runs immediately, and each later pass waits for the next
                // 30-second tick at the bottom of the loop.
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        var candidates = await moomoo.ScanUniverseAsync(Math.Min(200, topN * 5), priceMin, priceMax, minTurnover, sortByChangeRate, cts.Token);
                        // An empty scan leaves all current subscriptions in place.
                        if (candidates.Count == 0)
                            Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = "유니버스 스캔 결과가 비어 이번 주기를 건너뜁니다 (기존 구독 유지)." }));
                        else
                        {
                            var active = new List<string>(topN);
                            // Walks the candidates in scanner order until topN are active. Codes
                            // that failed less than 10 minutes ago are skipped. Codes already
                            // subscribed count without a new call. Each new code is subscribed on
                            // its own, so one failure puts only that code into cooldown.
                            foreach (var code in candidates)
                            {
                                if (active.Count >= topN) break;
                                if (cooldown.TryGetValue(code, out var until))
                                {
                                    if (DateTime.UtcNow - until < retryCooldown) continue;
                                    cooldown.Remove(code); // 쿨다운 경과 → 재시도 자격 회복
                                }
                                if (subscribedAt.ContainsKey(code)) { active.Add(code); continue; }
                                try
                                {
                                    await moomoo.MarketData.SubscribeAsync(new[] { code }, cts.Token);
                                    subscribedAt[code] = DateTime.UtcNow;
                                    active.Add(code);
                                }
                                catch (Exception) when (!cts.IsCancellationRequested) { cooldown[code] = DateTime.UtcNow; }
                            }
                            var activeSet = new HashSet<string>(active, StringComparer.OrdinalIgnoreCase);
                            PaperAutoTrader? traderRef; lock (_lock) { traderRef = _autoTrader; }
                            var holding = new HashSet<string>((traderRef?.Positions().Select(p => p.Symbol) ?? Enumerable.Empty<string>()), StringComparer.OrdinalIgnoreCase);
                            // A code is unsubscribed only when it left the active set, is not held
                            // by the trader, and was subscribed at least 70 seconds ago. With
                            // 30-second scans, a code subscribed at t that drops out at t+30 is
                            // first released at the t+90 scan.
                            var toUnsub = subscribedAt.Keys
                                .Where(c => !activeSet.Contains(c) && !holding.Contains(c) && (DateTime.UtcNow - subscribedAt[c]).TotalSeconds >= 70)
                                .ToList();
                            if (toUnsub.Count > 0)
                            {
                                await moomoo.MarketData.UnsubscribeAsync(toUnsub);
                                foreach (var c in toUnsub) subscribedAt.Remove(c);
                            }
                            // Per-symbol state idle for 10 minutes is evicted from both the trader
                            // and LiveMicroService, so symbols rotated out of the universe do not
                            // keep state forever.
                            traderRef?.EvictIdle(TimeSpan.FromMinutes(10), DateTime.UtcNow); // idle 종목 엔진 상태 제거 — 장기 RAM 누수 방지
                            _liveMicro.EvictIdle(TimeSpan.FromMinutes(10), DateTime.UtcNow);
                            Broadcast(JsonSerializer.Serialize(new { type = "universe", sort = sortByChangeRate ? "chg" : "vol", symbols = active }));
                            TickRecorder? univRec;
                            lock (_lock) { univRec = _recorder; }
                            univRec?.OnUniverse(sortByChangeRate ? "chg" : "vol", active, DateTime.UtcNow);
                        }
                    }
                    catch (Exception ex) when (!cts.IsCancellationRequested)
                    {
                        Broadcast(JsonSerializer.Serialize(new { type = "orderError", symbol = "(universe)", side = "SCAN", message = ex.Message }));
                    }
                    // A cancellation throws here and ends the loop through the outer catch.
                    if (!await timer.WaitForNextTickAsync(cts.Token)) break;
                }
            }
            catch (OperationCanceledException) { }
        }, cts.Token);
    }

    /// <summary>
    /// Settings are read fresh on every call, so changes apply while a session runs. Percentages
    /// are taken as absolute values, so "−3" and "3" mean the same. A non-positive or unparseable
    /// equity falls back to 10000. Example: equity 10000 with loss 3 stops the session at a day
    /// P&amp;L of −300.
    /// </summary>
    private (bool AutoOff, TimeSpan OffTime, bool OffClose, bool LossOn, bool ProfitOn, double LossPct, double ProfitPct, bool StreakOn, int StreakN, double Equity) ReadGuardCfg()
    {
        bool autoOff = _settings.GetBool("auto_off", true);
        var offTime = TimeSpan.TryParse(_settings.Get("auto_off_time", "16:30"), out var ot) ? ot : new TimeSpan(16, 30, 0);
        bool offClose = _settings.GetBool("auto_off_close", true);
        bool lossOn = _settings.GetBool("loss_on", false);
        bool profitOn = _settings.GetBool("profit_on", false);
        double lossPct = double.TryParse(_settings.Get("loss_pct", "3.0"), out var lp) ? Math.Abs(lp) : 3;
        double profitPct = double.TryParse(_settings.Get("profit_pct", "5.0"), out var pp) ? Math.Abs(pp) : 5;
        bool streakOn = _settings.GetBool("streak_on", false);
        int streakN = int.TryParse(_settings.Get("streak_n", "3"), out var sn) ? Math.Max(1, sn) : 3;
        double equity = double.TryParse(_settings.Get("paper_equity", "10000"), out var eq) && eq > 0 ? eq : 10000;
        return (autoOff, offTime, offClose, lossOn, profitOn, lossPct, profitPct, streakOn, streakN, equity);
    }

    /// <summary>세션 감시: 연속 손실 진입 차단, 보유 포지션 이상 경고, 일일 손절/익절 한도, 자동 종료 시각</summary>
    private void StartGuardian(PaperAutoTrader trader)
    {
        // Read once only for the check against the session start time; the loop rereads the
        // settings each second.
        var cfg = ReadGuardCfg();
        _lossStreak = 0;
        // Only SELL fills move the streak: a loss increments it and zero or a profit resets it.
        // When streak_on is set and the count reaches streak_n, entries are blocked and marked as
        // a non-disconnect block, so a reconnect never lifts it.
        trader.TradeExecuted += trade =>
        {
            if (trade.Side != "SELL") return;
            if (trade.ProfitAmount < 0)
            {
                int streak = Interlocked.Increment(ref _lossStreak);
                var g = ReadGuardCfg();
                if (g.StreakOn && streak >= g.StreakN && !trader.EntriesBlocked)
                {
                    trader.EntriesBlocked = true;
                    _entriesBlockedByDisc = false;
                    Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "entriesBlocked", message = $"연속 손실 {streak}회 — 신규 진입 차단 (보유분 매도는 계속)" }));
                }
            }
            else Interlocked.Exchange(ref _lossStreak, 0);
        };
        // A session started at or after the off time never auto-stops through this guardian. The
        // next check requires sessionStartEt < OffTime.
        var sessionStartEt = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).TimeOfDay;
        if (cfg.AutoOff && sessionStartEt >= cfg.OffTime)
            Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "info", message = $"자동 종료 시각({cfg.OffTime:hh\\:mm} ET)이 이미 지나 이번 세션은 자동 종료를 적용하지 않습니다" }));
        var cts = new CancellationTokenSource();
        lock (_lock) { _guardCts = cts; }
        // Each symbol-and-kind pair is warned about at most once every 120 seconds.
        var zombieLast = new Dictionary<string, DateTime>();
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                // Checks every second and exits as soon as the running trader is no longer this
                // one, so a guardian from an earlier session cannot act on a newer one.
                while (await timer.WaitForNextTickAsync(cts.Token))
                {
                    PaperAutoTrader? current;
                    lock (_lock) { current = _autoTrader; }
                    if (current != trader) return;
                    foreach (var z in trader.CheckZombies(DateTime.UtcNow, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60)))
                    {
                        var key = z.Symbol + "|" + z.Kind;
                        if (zombieLast.TryGetValue(key, out var lastAt) && (DateTime.UtcNow - lastAt).TotalSeconds < 120) continue;
                        zombieLast[key] = DateTime.UtcNow;
                        Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "warn", message = $"⚠️ 보유 포지션 이상 [{z.Symbol}] {z.Detail} — 수동 확인 필요" }));
                    }
                    var g = ReadGuardCfg();
                    // Example: realized −200 plus unrealized −150 on equity 10000 gives −3.5%.
                    // With loss_pct 3, that reaches −3, so the session liquidates and stops.
                    double dayPct = (trader.DayRealizedPnl + trader.UnrealizedPnl()) / g.Equity * 100;
                    if (g.LossOn && dayPct <= -g.LossPct)
                    {
                        // Passing trader as expected means this stop is ignored if another session
                        // has already replaced it.
                        StopAutoTrading($"일일 손절 한도 도달 ({dayPct:F2}% ≤ -{g.LossPct}%, 미실현 포함) — 전량 청산 후 정지", true, trader);
                        return;
                    }
                    if (g.ProfitOn && dayPct >= g.ProfitPct)
                    {
                        StopAutoTrading($"일일 익절 목표 달성 (+{dayPct:F2}%, 미실현 포함) — 전량 청산 후 정지", true, trader);
                        return;
                    }
                    var nowEt = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).TimeOfDay;
                    // Uses auto_off_close for liquidation. The auto-off scheduler may reach the
                    // same off time first, and whichever stops the trader first wins, because the
                    // other then finds it already cleared.
                    if (g.AutoOff && sessionStartEt < g.OffTime && nowEt >= g.OffTime)
                    {
                        StopAutoTrading($"자동 종료 시간 {g.OffTime:hh\\:mm} ET", g.OffClose, trader);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, cts.Token);
    }

    /// <summary>
    /// The order settings parsed from one JSON side config: market or limit, tick offset, split
    /// count and method, and the pre-market offset.
    /// </summary>
    private sealed record class ExecCfg(bool Market, double OffsetTicks, int SplitN, string SplitMethod, double PreOffsetTicks);

    /// <summary>
    /// Detaches the trader and cancels the guardian and scanner in one lock. When expected is given
    /// and no longer current, nothing happens. Liquidation runs outside the lock, and only
    /// afterwards is the order-update handler detached.
    /// </summary>
    private void StopAutoTrading(string reason, bool liquidate, PaperAutoTrader? expected = null)
    {
        PaperAutoTrader? t;
        lock (_lock)
        {
            t = _autoTrader;
            if (expected != null && t != expected) return; // 재시작으로 교체된 구 감시루프가 새 세션을 죽이지 않음
            _autoTrader = null; _autoTraderBroker = ""; _guardCts?.Cancel(); _guardCts = null; _scanCts?.Cancel(); _scanCts = null;
        }
        // With no session running, nothing is broadcast.
        if (t == null) return;
        int closed = 0; IReadOnlyList<string> unclosed = Array.Empty<string>();
        if (liquidate) (closed, unclosed) = t.LiquidateAll(reason);
        lock (_lock)
        {
            if (_orderRouteBroker != null && _orderUpdateHandler != null)
                _orderRouteBroker.Orders.OrderUpdated -= _orderUpdateHandler;
            _orderRouteBroker = null; _orderUpdateHandler = null;
        }
        Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "stopped", reason, liquidated = closed }));
        // Symbols LiquidateAll could not close are reported separately so they can be checked at
        // the broker.
        if (unclosed.Count > 0)
            Broadcast(JsonSerializer.Serialize(new { type = "guard", kind = "warn", message = $"⚠️ 청산 실패 {unclosed.Count}종목 (시세 미수신): {string.Join(", ", unclosed)} — 브로커 계좌에서 직접 확인하세요" }));
    }

    private ModelGates ReadModelGates()
    {
        // Unparseable values use the default, and out-of-range values are clamped: the entry
        // threshold stays within 0.5..0.99 and the exit threshold within 0.1..0.9. For example,
        // "1.2" becomes 0.99.
        var ml = double.TryParse(_settings.Get("model_ml_thr", "0.866"), out var mlv) ? Math.Clamp(mlv, 0.5, 0.99) : 0.866;
        var mle = double.TryParse(_settings.Get("model_ml_exit_thr", "0.5"), out var mev) ? Math.Clamp(mev, 0.1, 0.9) : 0.5;
        return new ModelGates(
            _settings.GetBool("model_candle", false), _settings.GetBool("model_vspike", false),
            _settings.GetBool("model_vpattern", false), _settings.GetBool("model_vprofile", false),
            _settings.GetBool("model_stoptake", false), _settings.GetBool("model_risk", false),
            _settings.GetBool("model_ml_entry", false), ml,
            _settings.GetBool("model_ml_exit", false), mle);
    }

    private static bool IsSecretKey(string key)
    {
        var k = key.ToLowerInvariant();
        // A case-insensitive substring match. "apiSecret", "password", "passphrase", "token",
        // "key" and anything ending in "key", such as "apikey", go to the credential store. "host"
        // or "port" stay as plain settings.
        return k.Contains("secret") || k.Contains("pwd") || k.Contains("pass") || k.Contains("token") || k == "key" || k.EndsWith("key");
    }

    /// <summary>지난 날짜 녹화 DB에 남은 WAL/SHM 파일을 체크포인트 후 정리</summary>
    private static void CleanupStaleWal()
    {
        // Cleans only past days: today's ET-dated databases may still be open by the recorder.
        // Each failure is ignored per file, and any other failure abandons the whole cleanup.
        try
        {
            var dir = Path.Combine(SettingsStore.DataRoot, "record");
            if (!Directory.Exists(dir)) return;
            var today = TimeZoneInfo.ConvertTime(DateTime.UtcNow, EasternTz).ToString("yyyyMMdd");
            // Stripping the last four characters turns "x.db-wal" or "x.db-shm" into "x.db";
            // Distinct keeps one entry per database.
            var dbs = Directory.GetFiles(dir, "*.db-wal").Select(p => p[..^4])
                .Concat(Directory.GetFiles(dir, "*.db-shm").Select(p => p[..^4]))
                .Distinct();
            foreach (var db in dbs)
            {
                // WAL or SHM files without their database, and files whose name ends in today's ET
                // date, are skipped.
                if (!File.Exists(db) || Path.GetFileNameWithoutExtension(db).EndsWith(today)) continue;
                try
                {
                    using (var conn = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
                    {
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        // TRUNCATE folds the WAL back into the database and empties it. That is
                        // why the WAL is deleted only when its length is 0 afterwards.
                        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                        cmd.ExecuteNonQuery();
                    }
                    var wal = db + "-wal";
                    var shm = db + "-shm";
                    if (File.Exists(wal) && new FileInfo(wal).Length == 0) File.Delete(wal);
                    if (File.Exists(shm)) File.Delete(shm);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>연결 폼 값 저장 — 시크릿 키는 보호저장소, 나머지는 conn_{broker}_{key} 설정으로</summary>
    private void SaveConnValues(string brokerId, IReadOnlyDictionary<string, string> values)
    {
        // Blank values are skipped so an empty form field never overwrites a stored value.
        // Secret-looking keys go to the credential store under this broker. Everything else
        // becomes conn_<broker>_<key>; for example, id "ibkr" with key "port" becomes
        // conn_ibkr_port.
        var plain = new Dictionary<string, string>();
        foreach (var (key, value) in values)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            if (IsSecretKey(key)) _settings.SetCredential(brokerId, key, value);
            else plain["conn_" + brokerId + "_" + key] = value;
        }
        if (plain.Count > 0) _settings.SetMany(plain);
    }

    private void Broadcast(string json)
    {
        lock (_sseClients)
        {
            // Control channels are unbounded, so every status message is queued for every
            // connected client.
            foreach (var c in _sseClients) c.Control.Writer.TryWrite(json);
        }
    }

    private void BroadcastQuote(string json)
    {
        lock (_sseClients)
        {
            // Quote channels hold 256 items and drop the oldest when full, so TryWrite succeeds
            // and a slow client loses old quotes, not new ones.
            foreach (var c in _sseClients) c.Quote.Writer.TryWrite(json);
        }
    }

    /// <summary>
    /// The background timers are cancelled, auto-trading is stopped and recording is closed before
    /// the brokers are disposed, so nothing writes through a disposed feed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The scanner and guardian sources are cancelled inside StopAutoTrading, just below.
        _perfCts?.Cancel();
        _autoOffCts?.Cancel();
        _rollCts?.Cancel();
        StopAutoTrading("종료", false);
        StopRecording();
        // The journal and settings are closed after trading stops, so no further trade rows are
        // appended to a disposed journal.
        _journal.Dispose();
        _settings.Dispose();
        foreach (var b in _brokers.Values) await b.DisposeAsync();
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>
    /// Holds the two queues of one SSE connection. StreamQuotes drains Control before Quote on
    /// every wake.
    /// </summary>
    private sealed class SseClient
    {
        /// <summary>
        /// Capacity 256 with DropOldest: when a reader falls behind, the oldest quotes are
        /// discarded to make room.
        /// </summary>
        public readonly Channel<string> Quote = Channel.CreateBounded<string>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        /// <summary>
        /// Unbounded, so guard, trade and order messages are never dropped.
        /// </summary>
        public readonly Channel<string> Control = Channel.CreateUnbounded<string>();
    }
}
