/*
 * Talks to a local OpenD gateway over one TCP socket with framed messages: a 44-byte header
 * holding the protocol id, a serial number, the body length and a SHA-1 of the body, then a JSON
 * body. RequestAsync writes a frame under a send lock and parks a completion source under its
 * serial; ReceiveLoopAsync reads each frame, routes protocol 2208 to order updates and 3005, 3011
 * and 3013 to MoomooMarketData, and completes the waiting request for anything else. OpenAsync
 * opens the socket and starts the receive loop, then runs init, account selection, the optional
 * unlock, order-push registration and resubscription in that order. A dropped socket fails the
 * waiting requests and starts a reconnect loop, which a later connect or disconnect stops through
 * a session counter. MoomooMarketData keeps the subscribed codes for that resubscription and folds
 * pushes into snapshots, depth, trade ticks and a feed-lag figure.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;

namespace TaldeTo.Brokers.Moomoo;

/// <summary>
/// moomoo — 로컬 OpenD 게이트웨이의 TCP 프로토콜(44바이트 헤더 + JSON 본문 {"c2s": …}). 연결 값:
/// host(기본 127.0.0.1), port(기본 11111), trade_pwd(실거래 잠금 해제), trd_env(simulate | real).
/// 응답은 일련번호로 요청에 맞추고, 같은 소켓으로 오는 푸시는 시세(MoomooMarketData)와 주문으로 보낸다.
/// </summary>
public sealed class MoomooBroker : BrokerBase, IOrders, IAccount
{
    /// <summary>
    /// UsMarket goes into quote and filter requests, UsTrdMarket into the trading header and the
    /// account filter.
    /// </summary>
    internal const int UsMarket = 11, UsTrdMarket = 2;
    private readonly string _host, _tradePwd;
    private readonly int _port, _trdEnv;
    private readonly MoomooMarketData _marketData;
    /// <summary>
    /// Serializes frame writes so a header and its body are never interleaved with another
    /// request's bytes.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by serial; guarded by its own lock because the receive loop
    /// completes and removes entries.
    /// </summary>
    private readonly Dictionary<uint, TaskCompletionSource<JsonElement>> _pending = [];
    private TcpClient? _tcp;
    private CancellationTokenSource? _session;
    private Task? _receiving;
    /// <summary>
    /// One counter feeds both frame serials and the order packet serial, always advanced with
    /// Interlocked.
    /// </summary>
    private uint _serial;
    private long _accId, _connId;
    /// <summary>
    /// _closing marks a deliberate close so the receive loop's failure does not start a reconnect;
    /// _sessionCount changes on every close so a running reconnect loop can tell it is stale.
    /// </summary>
    private bool _closing;
    private int _sessionCount;

    public MoomooBroker(BrokerSettings settings)
    {
        _host = settings.Get("host", "127.0.0.1");
        // int.Parse throws for a non-numeric port, so a bad setting fails construction.
        _port = int.Parse(settings.Get("port", "11111"));
        _tradePwd = settings.Get("trade_pwd");
        // Any trd_env other than 'real' selects environment 0.
        _trdEnv = settings.Get("trd_env", "simulate") == "real" ? 1 : 0;
        _marketData = new MoomooMarketData(this);
    }

    public override string Id => "moomoo";
    public override string DisplayName => "moomoo";
    public override IMarketData MarketData => _marketData;
    public override IOrders Orders => this;
    public override IAccount Account => this;

    public event Action<OrderUpdate>? OrderUpdated;

    public override async Task ConnectAsync(CancellationToken ct)
    {
        // A connect while connected closes the session first, so one socket carries the pushes.
        await CloseSessionAsync();
        // Cleared after the close so a failure in the new session counts as a drop and is
        // reconnected.
        _closing = false;
        SetState(ConnectionState.Connecting);
        try
        {
            var reason = await OpenAsync(ct);
            // A null reason means every step of OpenAsync succeeded; otherwise OpenD's message
            // becomes the Error detail, and cancellation of ct propagates instead.
            SetState(reason == null ? ConnectionState.Connected : ConnectionState.Error, reason ?? "");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { SetState(ConnectionState.Error, ex.Message); }
    }

    /// <summary>Socket, InitConnect, the account of trd_env (unlocked for real trading), order pushes. Null when all went well, else OpenD's reason.</summary>
    private async Task<string?> OpenAsync(CancellationToken ct)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(_host, _port, ct);
        // The socket and receive loop must exist before the first request, since RequestAsync
        // writes to _tcp and only the loop completes replies.
        _tcp = tcp;
        _session = new CancellationTokenSource();
        _receiving = ReceiveLoopAsync(tcp, _session.Token);

        var init = await RequestAsync(1001, new { clientVer = 100, clientID = "TaldeTo", recvNotify = true, packetEncAlgo = -1, pushProtoFmt = 1, programmingLanguage = "CSharp" });
        if (Failed(init) is { } initError) return initError;
        var s2c = init.GetProperty("s2c");
        _connId = (long)Wire.Num(s2c, "connID");
        // The interval is at least 1 s, e.g. 0 becomes one KeepAlive per second.
        _ = KeepAliveAsync(Math.Max(1, Wire.Num(s2c, "keepAliveInterval")), _session.Token);

        var accounts = await RequestAsync(2001, new { userID = (long)Wire.Num(s2c, "loginUserID") });
        if (Failed(accounts) is { } accError) return accError;
        // The first account whose trdEnv matches the setting and that either lists no market
        // authority or includes UsTrdMarket is chosen; no match leaves the default element, caught
        // below.
        var acc = accounts.GetProperty("s2c").GetProperty("accList").EnumerateArray()
            .FirstOrDefault(a => (int)Wire.Num(a, "trdEnv") == _trdEnv
                && (!a.TryGetProperty("trdMarketAuthList", out var m) || m.EnumerateArray().Any(x => (int)Wire.Num(x) == UsTrdMarket)));
        if (acc.ValueKind == JsonValueKind.Undefined) return "trd_env 에 맞는 계좌가 없습니다";
        _accId = (long)Wire.Num(acc, "accID");
        if (_trdEnv == 1)
        {
            // Real trading is unlocked with the lower-case hex MD5 of the UTF-8 trade password;
            // environment 0 skips this step.
            var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(_tradePwd))).ToLowerInvariant();
            if (Failed(await RequestAsync(2005, new { unlock = true, pwdMD5 = md5 })) is { } unlockError) return unlockError;
        }
        // Order pushes are registered for the chosen account before market subscriptions are
        // restored.
        if (Failed(await RequestAsync(2008, new { accIDList = new[] { _accId } })) is { } pushError) return pushError;
        await _marketData.ResubscribeAsync();
        return null;
    }

    /// <summary>
    /// retType 0 means success; otherwise retMsg is returned, or 'OpenD 오류' plus the code when
    /// retMsg is empty, e.g. -1 with no message gives 'OpenD 오류 -1'.
    /// </summary>
    internal static string? Failed(JsonElement r) =>
        (int)Wire.Num(r, "retType") == 0 ? null : Wire.Str(r, "retMsg") is { Length: > 0 } m ? m : "OpenD 오류 " + Wire.Num(r, "retType");

    /// <summary>KeepAlive at the interval InitConnect gave, the first one at once; its round trip is GatewayRttMs.</summary>
    private async Task KeepAliveAsync(double seconds, CancellationToken ct)
    {
        try
        {
            do
            {
                // Each pass times one KeepAlive round trip and stores it only on success; any
                // exception, including cancellation of the delay or a request timeout, ends the
                // loop.
                var sent = System.Diagnostics.Stopwatch.StartNew();
                var r = await RequestAsync(1004, new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                if (Failed(r) == null) _marketData.GatewayRttMs = sent.ElapsedMilliseconds;
                await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
            } while (!ct.IsCancellationRequested);
        }
        catch (Exception) { }
    }

    /// <summary>Sends one request and waits for the answer with the same serial number.</summary>
    internal async Task<JsonElement> RequestAsync(uint protoId, object c2s)
    {
        // The request object is wrapped as {"c2s": …}, the body that the header's length and SHA-1
        // describe.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { c2s });
        // Continuations run asynchronously so completing it from the receive loop does not run the
        // caller's code on that loop.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        uint serial;
        await _sendLock.WaitAsync();
        try
        {
            // The serial is taken and registered inside the send lock, so serials reach the wire
            // in increasing order and the entry exists before any reply can arrive.
            serial = Interlocked.Increment(ref _serial);
            lock (_pending) _pending[serial] = tcs;
            // Header layout: 'F','T' at 0–1, protocol id at 2, format 1 at 6, version 0 at 7,
            // serial at 8, body length at 12 and the 20-byte SHA-1 at 16, leaving bytes 36–43
            // zero; integers are little-endian.
            var header = new byte[44];
            header[0] = (byte)'F';
            header[1] = (byte)'T';
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), protoId);
            header[6] = 1;   // JSON
            header[7] = 0;   // version
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), serial);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)body.Length);
            SHA1.HashData(body).CopyTo(header.AsSpan(16));
            var stream = (_tcp ?? throw new InvalidOperationException("OpenD 에 연결되지 않았습니다")).GetStream();
            await stream.WriteAsync(header);
            await stream.WriteAsync(body);
        }
        finally { _sendLock.Release(); }
        // The 10 s timer starts after the write; expiry faults the wait with TimeoutException, and
        // a reply arriving later finds the task already finished.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using (timeout.Token.Register(() => tcs.TrySetException(new TimeoutException($"OpenD 응답 없음 (proto {protoId})"))))
            return await tcs.Task;
    }

    private async Task ReceiveLoopAsync(TcpClient tcp, CancellationToken ct)
    {
        var stream = tcp.GetStream();
        var header = new byte[44];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadExactlyAsync throws EndOfStreamException when OpenD closes the socket, which
                // the catch below turns into a reconnect.
                await stream.ReadExactlyAsync(header, ct);
                uint protoId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(2));
                uint serial = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                // The body length comes from the header, e.g. bytes 2A 00 00 00 at offset 12 mean
                // a 42-byte body.
                var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                await stream.ReadExactlyAsync(body, ct);
                // Clone detaches the element from its document so it can outlive this iteration
                // inside a completion or a handler.
                var message = JsonDocument.Parse(body).RootElement.Clone();
                // Pushes are routed by protocol id regardless of serial; other frames complete the
                // request with the same serial, and an unmatched serial is discarded.
                if (protoId == 2208) OnOrderPush(message);
                else if (protoId is 3005 or 3011 or 3013) _marketData.OnPush(protoId, message);
                else
                {
                    TaskCompletionSource<JsonElement>? waiting;
                    lock (_pending) _pending.Remove(serial, out waiting);
                    waiting?.TrySetResult(message);
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && !_closing)
        {
            // An unexpected drop fails every waiting request with the reason and reconnects in the
            // background; a cancel or deliberate close fails them with a fixed reason instead.
            FailPending(ex.Message);
            _ = ReconnectAsync(ex is EndOfStreamException ? "OpenD 연결이 끊겼습니다" : ex.Message);
        }
        catch (Exception) { FailPending("연결 종료"); }
    }

    private void FailPending(string reason)
    {
        lock (_pending)
        {
            // Faulting and clearing under the lock leaves no request waiting on a dead socket.
            foreach (var p in _pending.Values) p.TrySetException(new IOException(reason));
            _pending.Clear();
        }
    }

    /// <summary>A dropped socket: Reconnecting with the reason, then a new session once a second until one opens.</summary>
    private async Task ReconnectAsync(string reason)
    {
        // Cancelling the old session stops its keep-alive; the counter snapshot lets the loop
        // notice a connect or disconnect that happens during a wait.
        _session?.Cancel();
        var count = Volatile.Read(ref _sessionCount);
        SetState(ConnectionState.Reconnecting, reason);
        // Each attempt waits a second first; a thrown failure, such as OpenD not listening,
        // retries, while a reason returned by OpenAsync ends the loop in Error.
        while (!_closing)
        {
            await Task.Delay(1000);
            // A connect or disconnect meanwhile closed this session; the loop leaves the new one alone.
            if (count != Volatile.Read(ref _sessionCount)) return;
            try
            {
                var failure = await OpenAsync(CancellationToken.None);
                SetState(failure == null ? ConnectionState.Connected : ConnectionState.Error, failure ?? "재연결");
                return;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Trading requests share this header: environment, the account chosen in OpenAsync and the US
    /// trading market.
    /// </summary>
    private object Header => new { trdEnv = _trdEnv, accID = _accId, trdMarket = UsTrdMarket };

    private void OnOrderPush(JsonElement message)
    {
        var o = message.GetProperty("s2c").GetProperty("order");
        // OpenD status codes map onto OrderStatus as listed; any code not listed reads as New.
        OrderStatus status = (int)Wire.Num(o, "orderStatus") switch
        {
            11 => OrderStatus.Filled,
            10 => OrderStatus.PartiallyFilled,
            12 or 13 or 14 or 15 => OrderStatus.Canceled,
            3 or 21 or 22 => OrderStatus.Rejected,
            _ => OrderStatus.New,
        };
        // trdSide 1 reads as Buy and any other value as Sell, matching PlaceOrderAsync, which
        // sends 1 for Buy and 2 for Sell.
        OrderUpdated?.Invoke(new OrderUpdate(Wire.Str(o, "remark"), Wire.Str(o, "orderID"), Wire.Str(o, "code"), status,
            Wire.Num(o, "fillQty"), Wire.Num(o, "fillAvgPrice"), (int)Wire.Num(o, "trdSide") == 1 ? OrderSide.Buy : OrderSide.Sell,
            Wire.Num(o, "qty"), Wire.Num(o, "price"), Wire.Str(o, "lastErrMsg")));
    }

    public async Task PlaceOrderAsync(OrderRequest r)
    {
        // packetID takes a fresh value from the shared counter; market orders send type 2 and
        // price 0, limit orders type 1 with their price; only 'GTC' in any case gives timeInForce
        // 1, and an empty client id gets a new GUID as remark.
        var reply = await RequestAsync(2202, new
        {
            packetID = new { connID = _connId, serialNo = Interlocked.Increment(ref _serial) },
            header = Header,
            trdSide = r.Side == OrderSide.Buy ? 1 : 2,
            orderType = r.Kind == OrderKind.Market ? 2 : 1,
            code = MoomooMarketData.Code(r.Symbol),
            qty = r.Quantity,
            price = r.Kind == OrderKind.Market ? 0 : r.Price,
            secMarket = 2,
            remark = r.ClientOrderId.Length > 0 ? r.ClientOrderId : Guid.NewGuid().ToString("N"),
            timeInForce = r.TimeInForce.Equals("GTC", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
        });
        // Only acceptance of the request is checked here; fills and later status changes arrive as
        // 2208 pushes through OnOrderPush.
        if (Failed(reply) is { } error) throw new InvalidOperationException("moomoo 주문 거부: " + error);
    }

    public async Task<AccountSnapshot> GetAccountAsync()
    {
        // Funds and positions are fetched one after another with the shared header; a failure in
        // either throws with OpenD's message.
        var funds = await RequestAsync(2101, new { header = Header });
        if (Failed(funds) is { } fundsError) throw new InvalidOperationException(fundsError);
        var positions = await RequestAsync(2102, new { header = Header });
        if (Failed(positions) is { } posError) throw new InvalidOperationException(posError);
        var f = funds.GetProperty("s2c").GetProperty("funds");
        // A reply with no positionList gives an empty position list.
        return new AccountSnapshot(Wire.Num(f, "cash"), Wire.Num(f, "totalAssets"),
            positions.GetProperty("s2c").TryGetProperty("positionList", out var list)
                ? list.EnumerateArray().Select(p => new AccountPosition(Wire.Str(p, "code"), Wire.Num(p, "qty"), Wire.Num(p, "costPrice"))).ToList()
                : []);
    }

    /// <summary>The watchlist group names (Qot_GetUserSecurityGroup, every kind).</summary>
    public async Task<IReadOnlyList<string>> GetWatchlistGroupNamesAsync()
    {
        var r = await RequestAsync(3222, new { groupType = 3 });
        if (Failed(r) is { } error) throw new InvalidOperationException(error);
        return r.GetProperty("s2c").GetProperty("groupList").EnumerateArray().Select(g => Wire.Str(g, "groupName")).ToList();
    }

    /// <summary>A watchlist group's codes (Qot_GetUserSecurity).</summary>
    public async Task<IReadOnlyList<string>> GetWatchlistSymbolsAsync(string group)
    {
        var r = await RequestAsync(3213, new { groupName = group });
        if (Failed(r) is { } error) throw new InvalidOperationException(error);
        return r.GetProperty("s2c").GetProperty("staticInfoList").EnumerateArray()
            .Select(s => Wire.Str(s.GetProperty("basic").GetProperty("security"), "code")).ToList();
    }

    /// <summary>
    /// US stocks priced within [priceMin, priceMax] that turned over at least minTurnover today, sorted
    /// by turnover, or by change rate when asked, descending; at most count codes (Qot_StockFilter).
    /// </summary>
    public async Task<IReadOnlyList<string>> ScanUniverseAsync(int count, double priceMin, double priceMax, double minTurnover,
        bool sortByChangeRate, CancellationToken ct = default)
    {
        // num is capped at 200, e.g. count 500 asks for 200 codes; sortByChangeRate moves the
        // non-zero sort direction from the filter carrying minTurnover to the unfiltered one.
        var r = await RequestAsync(3215, new
        {
            begin = 0,
            num = Math.Min(count, 200),
            market = UsMarket,
            baseFilterList = new[] { new { fieldName = 3, filterMin = priceMin, filterMax = priceMax, isNoFilter = false } },
            accumulateFilterList = new object[]
            {
                new { fieldName = 4, filterMin = minTurnover, isNoFilter = false, sortDir = sortByChangeRate ? 0 : 2, days = 1 },
                new { fieldName = 1, isNoFilter = true, sortDir = sortByChangeRate ? 2 : 0, days = 1 },
            },
        });
        // ct is checked only after the reply arrives, so a cancel during the request still waits
        // for it and then throws.
        ct.ThrowIfCancellationRequested();
        if (Failed(r) is { } error) throw new InvalidOperationException(error);
        // A reply without dataList gives an empty list.
        return r.GetProperty("s2c").TryGetProperty("dataList", out var list)
            ? list.EnumerateArray().Select(d => Wire.Str(d.GetProperty("security"), "code")).ToList()
            : [];
    }

    public override async Task DisconnectAsync()
    {
        await CloseSessionAsync();
        if (State != ConnectionState.Disconnected) SetState(ConnectionState.Disconnected);
    }

    /// <summary>Ends the socket and waits for its receive loop, which fails what was still waiting.</summary>
    private async Task CloseSessionAsync()
    {
        // _closing is set first so the receive loop, failing as the socket is disposed, does not
        // reconnect; the counter increment stops any reconnect loop already waiting.
        _closing = true;
        Interlocked.Increment(ref _sessionCount);
        _session?.Cancel();
        _tcp?.Dispose();
        _tcp = null;
        // Awaiting the loop ensures it has failed every pending request before a new session
        // opens.
        if (_receiving != null) await _receiving;
    }
}

/// <summary>
/// moomoo 시세 — Qot_Sub(기본시세·호가·체결)로 구독/해지, 푸시 3005·3013·3011 을 공용 SnapshotBuilder 로 접는다.
/// 호가 푸시는 DepthReceived 도, 체결 푸시는 체결 방향과 함께 TradeTicked 도 내고 FeedLagUs 를 갱신한다.
/// 미국 종목은 market 11 과 코드(AAPL)로 오가며, 앱에서 US.AAPL 로 적어도 같은 종목이다.
/// </summary>
public sealed class MoomooMarketData : IMarketData
{
    private static readonly int[] SubTypes = [1, 2, 4];   // basic quote, order book, ticker
    private readonly MoomooBroker _broker;
    private readonly SnapshotBuilder _builder = new();
    /// <summary>
    /// Codes without the 'US.' prefix, compared case-insensitively; the set is what
    /// ResubscribeAsync restores after each session opens.
    /// </summary>
    private readonly HashSet<string> _codes = new(StringComparer.OrdinalIgnoreCase);

    internal MoomooMarketData(MoomooBroker broker) => _broker = broker;

    public event Action<TickSnapshot>? SnapshotReceived;
    public event Action<string, double, double, int>? TradeTicked;
    public event Action<BookDepth>? DepthReceived;

    /// <summary>Feed delay of the latest ticker in µs; 0 or less when unknown.</summary>
    public long FeedLagUs { get; private set; }

    /// <summary>Gateway round trip of the latest KeepAlive in ms; -1 when unknown.</summary>
    public long GatewayRttMs { get; internal set; } = -1;

    /// <summary>
    /// 'US.AAPL' and 'us.AAPL' both become 'AAPL'; a code without the prefix passes unchanged.
    /// </summary>
    internal static string Code(string symbol) => symbol.StartsWith("US.", StringComparison.OrdinalIgnoreCase) ? symbol[3..] : symbol;

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var codes = symbols.Select(Code).ToList();
        // Codes join the set only after OpenD accepts the subscription, so a failed one is not
        // replayed by ResubscribeAsync.
        await SubAsync(codes, true);
        lock (_codes) _codes.UnionWith(codes);
    }

    public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var codes = symbols.Select(Code).ToList();
        // Codes leave the set before the request, so even a failed unsubscribe keeps them out of
        // the next resubscription.
        lock (_codes) _codes.ExceptWith(codes);
        await SubAsync(codes, false);
    }

    internal Task ResubscribeAsync()
    {
        string[] all;
        lock (_codes) all = _codes.ToArray();
        // With no codes no request is sent.
        return all.Length > 0 ? SubAsync(all, true) : Task.CompletedTask;
    }

    private async Task SubAsync(IReadOnlyCollection<string> codes, bool subscribe)
    {
        // One request subscribes and registers pushes, or undoes both, for all three sub types at
        // once.
        var r = await _broker.RequestAsync(3001, new
        {
            securityList = codes.Select(c => new { market = MoomooBroker.UsMarket, code = c }).ToArray(),
            subTypeList = SubTypes,
            isSubOrUnSub = subscribe,
            isRegOrUnRegPush = subscribe,
        });
        if (MoomooBroker.Failed(r) is { } error) throw new InvalidOperationException("moomoo 구독 실패: " + error);
    }

    internal void OnPush(uint protoId, JsonElement message)
    {
        // Pushes without 's2c' are ignored; quote and book snapshots are stamped with the local
        // UTC arrival time.
        if (!message.TryGetProperty("s2c", out var s2c)) return;
        var now = DateTime.UtcNow;
        switch (protoId)
        {
            case 3005:
                // Each basic quote in the list becomes a day snapshot for its own code.
                foreach (var q in s2c.GetProperty("basicQotList").EnumerateArray())
                    SnapshotReceived?.Invoke(_builder.Day(Wire.Str(q.GetProperty("security"), "code"), now, Wire.Num(q, "openPrice"),
                        Wire.Num(q, "highPrice"), Wire.Num(q, "lowPrice"), Wire.Num(q, "lastClosePrice"), Wire.Num(q, "turnover"), Wire.Num(q, "curPrice")));
                break;
            case 3013:
            {
                var code = Wire.Str(s2c.GetProperty("security"), "code");
                static List<BookLevel> Side(JsonElement s2c, string name) => s2c.TryGetProperty(name, out var l)
                    ? l.EnumerateArray().Select(x => new BookLevel(Wire.Num(x, "price"), Wire.Num(x, "volume"))).ToList() : [];
                SnapshotReceived?.Invoke(_builder.Book(code, now, Side(s2c, "orderBookAskList"), Side(s2c, "orderBookBidList")));
                // DepthReceived follows the book snapshot, taking the builder's depth for the same
                // code.
                DepthReceived?.Invoke(_builder.Depth(code));
                break;
            }
            case 3011:
            {
                var code = Wire.Str(s2c.GetProperty("security"), "code");
                foreach (var t in s2c.GetProperty("tickerList").EnumerateArray())
                {
                    double price = Wire.Num(t, "price"), qty = Wire.Num(t, "volume");
                    // TickerDirection: 1 外盘 (bought at the ask), 2 内盘 (sold at the bid), 3 neutral.
                    int dir = (int)Wire.Num(t, "dir") switch { 1 => 1, 2 => -1, _ => _builder.Side(code, price) };
                    // timestamp is seconds with a fraction, e.g. 1.25 becomes the epoch plus
                    // 12,500,000 ticks; 0 falls back to arrival time and leaves FeedLagUs as it
                    // was.
                    double ts = Wire.Num(t, "timestamp");
                    var at = ts > 0 ? DateTime.UnixEpoch.AddTicks((long)(ts * TimeSpan.TicksPerSecond)) : now;
                    // Lag is arrival time minus the trade's timestamp; a feed clock ahead of the
                    // local one gives a negative value.
                    if (ts > 0) FeedLagUs = (long)(now - at).TotalMicroseconds;
                    SnapshotReceived?.Invoke(_builder.Trade(code, at, price, qty, dir));
                    TradeTicked?.Invoke(code, price, qty, dir);
                }
                break;
            }
        }
    }
}
