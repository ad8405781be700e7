// Part of the venue stand-in (stubs/Venue, see Program.cs): it replaces the brokers' real venues.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaldeTo.Venue;

/// <summary>
/// A moomoo OpenD listener (TCP, 44-byte header, JSON bodies) over the market: InitConnect,
/// KeepAlive, Qot_Sub with basic-quote, order-book and ticker pushes from the replayed rows,
/// watchlist groups from a JSON file (group name to symbols), a stock filter that ranks the CSV's
/// symbols by the day's turnover or change, and the trading calls (accounts, unlock with the trade
/// password 123456, account pushes, orders, funds, positions).
/// </summary>
public sealed class OpenDSurface
{
    public const string TradePassword = "123456";
    private const string Account = "moomoo";
    private const int Us = 11;
    private readonly Market _market;
    private readonly Dictionary<string, string[]> _watchlists;
    private readonly TcpListener _listener;
    private int _connections;

    public int Port { get; }

    private OpenDSurface(Market market, int port, string? watchlists)
    {
        _market = market;
        _watchlists = watchlists == null ? [] : JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(watchlists)) ?? [];
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public static OpenDSurface Start(Market market, int port, string? watchlists, CancellationToken stop)
    {
        var opend = new OpenDSurface(market, port, watchlists);
        stop.Register(opend._listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await opend._listener.AcceptTcpClientAsync(stop); }
                catch (Exception) { return; }
                _ = opend.SessionAsync(client, stop);
            }
        });
        return opend;
    }

    private sealed class Session(NetworkStream stream)
    {
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly HashSet<(string Code, int SubType)> Subs = [];
        public readonly NetworkStream Stream = stream;
        public bool Unlocked, AccountPush;
        public uint PushSerial;
    }

    private static async Task SendAsync(Session s, uint protoId, uint serial, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        var header = new byte[44];
        header[0] = (byte)'F';
        header[1] = (byte)'T';
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), protoId);
        // The format byte is always 1, so every reply is JSON. Real OpenD answers in the format
        // the request names, while this stub parses each request body as JSON whatever its format
        // byte says.
        header[6] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)bytes.Length);
        SHA1.HashData(bytes).CopyTo(header.AsSpan(16));
        await s.SendLock.WaitAsync();
        try
        {
            await s.Stream.WriteAsync(header);
            await s.Stream.WriteAsync(bytes);
        }
        catch (Exception) { }
        finally { s.SendLock.Release(); }
    }

    private static object Ok(object s2c) => new { retType = 0, retMsg = "", errCode = 0, s2c };

    private static object Fail(string msg) => new { retType = -1, retMsg = msg, errCode = 0 };

    private static void Push(Session s, uint protoId, object s2c) => _ = SendAsync(s, protoId, Interlocked.Increment(ref s.PushSerial), Ok(s2c));

    private static object Security(string code) => new { market = Us, code };

    private async Task SessionAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var s = new Session(client.GetStream());
        int connId = Interlocked.Increment(ref _connections);
        void OnTick(TickRow row, SymbolBook b)
        {
            lock (s.Subs)
            {
                if (s.Subs.Contains((row.Symbol, 2)))
                    Push(s, 3013, new
                    {
                        security = Security(row.Symbol),
                        orderBookAskList = b.Asks.Select(l => new { price = l.Price, volume = l.Qty, orederCount = 1 }),
                        orderBookBidList = b.Bids.Select(l => new { price = l.Price, volume = l.Qty, orederCount = 1 }),
                    });
                if (row.Size <= 0) return;
                var now = DateTimeOffset.UtcNow;
                if (s.Subs.Contains((row.Symbol, 1)))
                    Push(s, 3005, new
                    {
                        basicQotList = new[] { new
                        {
                            security = Security(row.Symbol), isSuspended = false, listTime = "", priceSpread = 0.01,
                            updateTime = now.ToString("yyyy-MM-dd HH:mm:ss"), highPrice = b.High, openPrice = b.Open, lowPrice = b.Low,
                            curPrice = b.Last, lastClosePrice = b.PrevClose, volume = (long)b.Volume, turnover = b.Turnover, turnoverRate = 0, amplitude = 0,
                        } },
                    });
                if (s.Subs.Contains((row.Symbol, 4)))
                    Push(s, 3011, new
                    {
                        security = Security(row.Symbol),
                        tickerList = new[] { new
                        {
                            time = now.ToString("yyyy-MM-dd HH:mm:ss.fff"), sequence = now.ToUnixTimeMilliseconds(), dir = row.Side > 0 ? 1 : 2,
                            price = row.Price, volume = (long)row.Size, turnover = row.Price * row.Size,
                            timestamp = now.ToUnixTimeMilliseconds() / 1000.0,
                        } },
                    });
            }
        }
        void OnOrder(VenueOrder o)
        {
            if (!s.AccountPush || o.Account != Account) return;
            Push(s, 2208, new
            {
                header = new { trdEnv = 0, accID = 1001, trdMarket = 2 },
                order = new
                {
                    trdSide = o.Buy ? 1 : 2, orderType = o.Market ? 2 : 1, orderStatus = o.Status switch { "filled" => 11, "rejected" => 21, _ => 5 },
                    orderID = o.Id, code = o.Symbol, name = o.Symbol, qty = o.Qty, price = o.Limit, fillQty = o.FilledQty,
                    fillAvgPrice = o.AvgPrice, remark = o.ClientId, lastErrMsg = o.Reason,
                },
            });
        }
        _market.Ticked += OnTick;
        _market.OrderChanged += OnOrder;
        try
        {
            var header = new byte[44];
            while (!stop.IsCancellationRequested)
            {
                await s.Stream.ReadExactlyAsync(header, stop);
                uint protoId = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(2));
                uint serial = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                await s.Stream.ReadExactlyAsync(body, stop);
                using var doc = JsonDocument.Parse(body);
                var c2s = doc.RootElement.TryGetProperty("c2s", out var c) ? c : default;
                await SendAsync(s, protoId, serial, Answer(s, connId, protoId, c2s));
            }
        }
        catch (Exception) { }
        finally
        {
            _market.Ticked -= OnTick;
            _market.OrderChanged -= OnOrder;
        }
    }

    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? Market.Num(v.GetString() ?? "") : v.GetDouble() : 0;

    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    private object Answer(Session s, int connId, uint protoId, JsonElement c2s)
    {
        var header = new { trdEnv = 0, accID = 1001, trdMarket = 2 };
        switch (protoId)
        {
            // Bodies are never encrypted here and connAESKey is empty, while real OpenD can
            // encrypt bodies with the AES key it returns.
            case 1001: return Ok(new { serverVer = 800, loginUserID = 7001, connID = connId, connAESKey = "", keepAliveInterval = 10 });
            case 1004: return Ok(new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            case 3001:
            {
                var codes = c2s.GetProperty("securityList").EnumerateArray().Select(x => Str(x, "code")).ToList();
                if (codes.FirstOrDefault(code => _market.Book(code) == null) is { } unknown) return Fail("unknown stock " + unknown);
                var types = c2s.GetProperty("subTypeList").EnumerateArray().Select(t => t.GetInt32()).ToList();
                // Pushes start with the subscription alone because isRegOrUnRegPush is not read,
                // whereas real OpenD pushes only to connections that register for them.
                bool sub = c2s.GetProperty("isSubOrUnSub").GetBoolean();
                lock (s.Subs)
                    foreach (var code in codes)
                        foreach (var t in types)
                            if (sub) s.Subs.Add((_market.Book(code)!.Symbol, t)); else s.Subs.Remove((_market.Book(code)!.Symbol, t));
                return Ok(new { });
            }
            case 3222: return Ok(new { groupList = _watchlists.Keys.Select(g => new { groupName = g, groupType = 1 }) });
            case 3213:
                return _watchlists.TryGetValue(Str(c2s, "groupName"), out var members)
                    ? Ok(new { staticInfoList = members.Select(m => new { basic = new { security = Security(m), id = 0, lotSize = 1, secType = 3, name = m, listTime = "" } }) })
                    : Fail("unknown group " + Str(c2s, "groupName"));
            case 3215: return Ok(Filter(c2s));
            case 2001:
                return Ok(new { accList = new[] { new { trdEnv = 0, accID = 1001, trdMarketAuthList = new[] { 2 }, accType = 2 }, new { trdEnv = 1, accID = 2001, trdMarketAuthList = new[] { 2 }, accType = 2 } } });
            case 2005:
                // The unlock flag in the request is ignored: a matching password unlocks this
                // session only, and any other password relocks it. Real OpenD locks on request and
                // unlocks for all its connections.
                s.Unlocked = Str(c2s, "pwdMD5") == Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(TradePassword))).ToLowerInvariant();
                return s.Unlocked ? Ok(new { }) : Fail("unlock failed: the trade password is incorrect");
            case 2008:
                // accIDList is not read, so orders of the one account are pushed whatever accounts
                // were asked for.
                s.AccountPush = true;
                return Ok(new { });
            case 2202:
            {
                if ((int)Num(c2s.GetProperty("header"), "trdEnv") == 1 && !s.Unlocked) return Fail("trade is locked: unlock first");
                // The header's account and the code's market are not checked, and every order goes
                // to the one account.
                var o = _market.Place(Account, Str(c2s, "code"), (int)Num(c2s, "trdSide") == 1, Num(c2s, "qty"), (int)Num(c2s, "orderType") == 2, Num(c2s, "price"), Str(c2s, "remark"));
                return o.Status == "rejected" ? Fail(o.Reason) : Ok(new { header, orderID = o.Id });
            }
            case 2101:
            {
                var a = _market.Account(Account);
                double equity = _market.Equity(Account);
                return Ok(new { header, funds = new { power = a.Cash, totalAssets = equity, cash = a.Cash, marketVal = equity - a.Cash, frozenCash = 0, debtCash = 0, avlWithdrawalCash = a.Cash } });
            }
            case 2102:
                // plVal is always 0 here, where real OpenD reports the position's profit and loss.
                return Ok(new
                {
                    header,
                    positionList = _market.Account(Account).Positions.Select(p => new
                    {
                        positionID = p.Key, positionSide = 0, code = p.Key, name = p.Key, qty = p.Value.Qty, canSellQty = p.Value.Qty,
                        price = _market.Book(p.Key)?.Last ?? 0, costPrice = p.Value.AvgPrice, val = p.Value.Qty * (_market.Book(p.Key)?.Last ?? 0), plVal = 0,
                    }).ToList(),
                });
            default: return Fail("unsupported proto " + protoId);
        }
    }

    /// <summary>The CSV's symbols within the price range and turnover floor, ranked by the filter that sorts descending.</summary>
    private object Filter(JsonElement c2s)
    {
        var price = c2s.GetProperty("baseFilterList").EnumerateArray().First(f => (int)Num(f, "fieldName") == 3);
        var acc = c2s.TryGetProperty("accumulateFilterList", out var a) ? a.EnumerateArray().ToList() : [];
        double minTurnover = acc.Where(f => (int)Num(f, "fieldName") == 4).Select(f => Num(f, "filterMin")).FirstOrDefault();
        int sortField = acc.Where(f => (int)Num(f, "sortDir") == 2).Select(f => (int)Num(f, "fieldName")).FirstOrDefault(4);
        var books = _market.Symbols.Select(_market.Book).OfType<SymbolBook>()
            .Where(b => b.Last >= Num(price, "filterMin") && b.Last <= Num(price, "filterMax") && b.Turnover >= minTurnover)
            .OrderByDescending(b => sortField == 1 ? b.ChangePct : b.Turnover)
            .Take((int)Num(c2s, "num")).ToList();
        // Only the price and turnover filters are read, and the result is always one page; real
        // OpenD applies the other filters and pages with begin.
        return new
        {
            lastPage = true,
            allCount = books.Count,
            dataList = books.Select(b => new
            {
                security = Security(b.Symbol), name = b.Symbol,
                baseDataList = new[] { new { fieldName = 3, value = b.Last } },
                accumulateDataList = new[] { new { fieldName = 4, value = b.Turnover, days = 1 }, new { fieldName = 1, value = b.ChangePct, days = 1 } },
            }),
        };
    }
}
