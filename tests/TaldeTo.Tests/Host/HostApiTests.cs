/*
 * Runs the host end to end. Each test starts a HostKit, which serves the HTTP API behind a session
 * token, with kit.Venue behind the broker URLs, and disposes it when the test ends. Tests send
 * JSON over kit.Http, open the event stream with StreamAsync, wait on named events with
 * UntilAsync, and poll state endpoints where work runs in the background. The class is in the
 * SharedState collection because settings, the trade journal, the record folder and
 * AutopilotGate's deployed models outlive a single kit.
 */
using System.Net;
using System.Text.Json;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Engine.ML;
using TaldeTo.Host;
using TaldeTo.Tests.Brokers;
using TaldeTo.Tests.Engine;

namespace TaldeTo.Tests.Host;

[Collection("SharedState")]
public sealed class HostApiTests
{
    /// <summary>
    /// BuyAlways fires on any positive price. SellAtOnce's condition holds whenever 보유시간 is not
    /// negative.
    /// </summary>
    private const string BuyAlways = "if 현재가 > 0:\n    Buy()\n", SellAtOnce = "if 보유시간 >= 0:\n    Sell()\n";

    /// <summary>
    /// A null string value reads as an empty string; a missing property throws from GetProperty.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString() ?? "";

    private static async Task<JsonElement> PollAsync(HostKit kit, string path, Func<JsonElement, bool> done)
    {
        // The delay sits in the loop's step, so the first request goes out at once and later ones
        // follow every 50 ms until done returns true. After 30 s, a TimeoutException carries the
        // path and the last state.
        for (var t = DateTime.UtcNow; ; await Task.Delay(50))
        {
            var state = await kit.GetAsync(path);
            if (done(state)) return state;
            if (DateTime.UtcNow - t > TimeSpan.FromSeconds(30)) throw new TimeoutException(path + ": " + state);
        }
    }

    [Fact]
    public async Task Health_token_settings_brokers_and_credentials()
    {
        await using var kit = await HostKit.StartAsync();
        // The kit's own client is authorised. A bare client gets 401 until the session token rides
        // in the query string.
        Assert.Equal("ok", Str(await kit.GetAsync("/api/health"), "status"));
        using (var bare = new HttpClient { BaseAddress = kit.Http.BaseAddress })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await bare.GetAsync("/api/health")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await bare.GetAsync("/api/health?token=" + kit.Server.SessionToken)).StatusCode);
        }

        // The response counts the saved keys, which is one here.
        Assert.Equal(1, (await kit.PostAsync("/api/settings", new Dictionary<string, string> { ["top_n"] = "12" })).GetProperty("saved").GetInt32());
        Assert.Equal("12", Str(await kit.GetAsync("/api/settings"), "top_n"));
        var brokers = await kit.GetAsync("/api/brokers");
        // The list follows the order of BrokerRegistry.SupportedIds.
        Assert.Equal(BrokerRegistry.SupportedIds, brokers.EnumerateArray().Select(b => Str(b, "id")));

        // Secrets go to the protected store and are listed by name only; the rest are plain options.
        await kit.PostAsync("/api/brokers/alpaca/credentials", kit.Conn("alpaca"));
        var creds = await kit.GetAsync("/api/brokers/alpaca/credentials");
        Assert.Equal(["apikey", "secretkey"], creds.GetProperty("secretKeys").EnumerateArray().Select(k => k.GetString()).Order());
        Assert.Equal(kit.Venue.Url + "/alpaca", Str(creds.GetProperty("fields"), "trade_url"));
        Assert.False(creds.GetProperty("fields").TryGetProperty("apikey", out _));
        Assert.DoesNotContain((await kit.GetAsync("/api/settings")).EnumerateObject(), p => p.Name.StartsWith("cred_"));
        // Connect sends an empty body and still connects, using the credentials stored above.
        var connected = await kit.PostAsync("/api/brokers/alpaca/connect", new Dictionary<string, string>());
        Assert.Equal("Connected", Str(connected, "state"));
    }

    [Fact]
    public async Task The_page_is_served_without_a_token_and_never_cached()
    {
        await using var kit = await HostKit.StartAsync();
        // This is an anonymous request, because the page itself needs no token.
        using var bare = new HttpClient { BaseAddress = kit.Http.BaseAddress };
        using var res = await bare.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The page embeds the token and a tokenised stream URL, as the next checks show, and
        // no-store tells the browser not to keep a copy.
        Assert.Equal("no-store", res.Headers.CacheControl?.ToString());
        var html = await res.Content.ReadAsStringAsync();
        Assert.Contains("window.__TaldeTo_TOKEN__", html);
        Assert.Contains("/api/stream/quotes?token=", html);
    }

    [Fact]
    public async Task Dsl_validation_reports_line_and_column()
    {
        await using var kit = await HostKit.StartAsync();
        Assert.True((await kit.PostAsync("/api/dsl/validate", new { source = BuyAlways })).GetProperty("ok").GetBoolean());
        var bad = await kit.PostAsync("/api/dsl/validate", new { source = "x = 1\nif x >:\n    Buy()\n" });
        // In "if x >:", the colon at column 7 stands where the right operand should be.
        Assert.Equal((false, 2, 7), (bad.GetProperty("ok").GetBoolean(), bad.GetProperty("line").GetInt32(), bad.GetProperty("col").GetInt32()));
        // A 20001-character source is not accepted.
        Assert.False((await kit.PostAsync("/api/dsl/validate", new { source = new string('#', 20001) })).GetProperty("ok").GetBoolean());
    }

    /// <summary>Connect, subscribe, see quote / tick / micro events on the stream, read the account, disconnect.</summary>
    private static async Task StreamOneAsync(HostKit kit, string id, string symbol, bool ticks)
    {
        // Events is emptied so the waits below match only what arrives after this connect.
        kit.Events.Clear();
        await kit.ConnectAsync(id);
        await kit.PostAsync($"/api/brokers/{id}/subscribe", new[] { symbol });
        // Quote events are matched by brokerId and symbol; tick and micro events are matched by
        // code.
        await kit.UntilAsync("quote", e => Str(e, "brokerId") == id && Str(e, "symbol") == symbol);
        if (ticks) await kit.UntilAsync("tick", e => Str(e, "code") == symbol);
        await kit.UntilAsync("micro", e => Str(e, "code") == symbol);
        // The account must report positive cash before the broker disconnects.
        Assert.True((await kit.GetAsync($"/api/brokers/{id}/account")).GetProperty("cash").GetDouble() > 0);
        Assert.Equal("Disconnected", Str(await kit.PostAsync($"/api/brokers/{id}/disconnect", new { }), "state"));
    }

    [Fact]
    public async Task Each_broker_connects_streams_quotes_ticks_and_micro_and_disconnects()
    {
        await using (var kit = await HostKit.StartAsync())
        {
            // The event stream is opened before any broker connects, so their events are captured.
            await kit.StreamAsync();
            await StreamOneAsync(kit, "alpaca", "AAPL", true);
            await StreamOneAsync(kit, "ibkr", "MSFT", true);
            await StreamOneAsync(kit, "moomoo", "AAPL", true);
        }
        // A second kit, started with CryptoCsv, serves the crypto brokers. The binance pass does
        // not wait for tick events.
        await using (var kit = await HostKit.StartAsync(HostKit.CryptoCsv))
        {
            await kit.StreamAsync();
            await StreamOneAsync(kit, "binance", "BTCUSDT", false);
            await StreamOneAsync(kit, "coinbase", "BTC-USD", true);
        }
    }

    [Fact]
    public void Live_micro_keeps_bars_and_amounts_past_its_window_and_skips_zero_prices()
    {
        // Five ask levels above and five bid levels below the price, a cent apart with 500 each.
        // One field is 100 for a priced tick and 0 for a zero price.
        static TickSnapshot Tick(int s, double p) => new("AAPL", new DateTime(2024, 1, 2, 14, 30, 0).AddSeconds(s), p,
            [p + 0.01, p + 0.02, p + 0.03, p + 0.04, p + 0.05], [p - 0.01, p - 0.02, p - 0.03, p - 0.04, p - 0.05],
            [500, 500, 500, 500, 500], [500, 500, 500, 500, 500], 1, 1, p > 0 ? 100 : 0, p, p, p, 0, 0, 0, 0, 0, 0, 100);
        // OnSnapshot can return null, so only the last non-null JSON is parsed.
        static JsonElement Last(LiveMicroService micro, IEnumerable<TickSnapshot> ticks) =>
            JsonDocument.Parse(ticks.Select(micro.OnSnapshot).ToList().Last(m => m != null)!).RootElement;

        // The 7200-row window restarts; the amount average of the ticks before it stays.
        var wrapped = Last(new LiveMicroService(), Enumerable.Range(0, 7230).Select(s => Tick(s, 10 + s % 3 * 0.01)));
        // Every priced tick carries the same 100, and 1.0 is expected after the restart.
        Assert.Equal(1.0, wrapped.GetProperty("amtBurst").GetDouble());

        // A minute that opens with no trade yet (price 0) makes the same bar as one without that tick.
        var ticks = Enumerable.Range(0, 15).SelectMany(m => new[] { 0, 20, 40 }.Select((s, k) => Tick(60 * m + s, 10 + 0.02 * m + 0.05 * k * (2 - k)))).ToList();
        // 43 ticks are 14 full minutes plus the first tick of minute 14.
        var plain = Last(new LiveMicroService(), ticks.Take(43));
        // These are the same ticks, with a zero-price tick at 780 s, the start of minute 13,
        // placed before that minute's own three ticks.
        var zero = Last(new LiveMicroService(), ticks.Take(39).Append(Tick(780, 0)).Concat(ticks.Skip(39).Take(4)));
        // Only the pattern output is compared.
        Assert.Equal(plain.GetProperty("patterns").GetRawText(), zero.GetProperty("patterns").GetRawText());
    }

    [Fact]
    public async Task Moomoo_watchlist_and_universe_scan()
    {
        // The settings passed at start are a volume scan, no minimum amount, and prices between 5
        // and 200.
        await using var kit = await HostKit.StartAsync(null, null, ("scan", "vol"), ("min_amt", "0"), ("price_min", "5"), ("price_max", "200"));
        await kit.StreamAsync();
        await kit.ConnectAsync("moomoo");
        // Watchlist groups come from the moomoo venue, and the Tech group holds AAPL and MSFT.
        Assert.Equal(["Tech", "Apple"], (await kit.GetAsync("/api/brokers/moomoo/watchlist")).GetProperty("groups").EnumerateArray().Select(g => g.GetString()));
        Assert.Equal(["AAPL", "MSFT"], (await kit.GetAsync("/api/brokers/moomoo/watchlist?group=Tech")).GetProperty("symbols").EnumerateArray().Select(g => g.GetString()));

        // No symbols are given and the buy rule never fires, so the session runs on the scan's
        // universe without trading.
        var start = await kit.PostAsync("/api/paper/start", new { broker = "moomoo", buy = "if 현재가 < 0:\n    Buy()\n", sell = "pass\n", betting = 1000 });
        Assert.Equal("vol", Str(start, "scan"));
        // The scan settles on AAPL alone, and quotes for AAPL follow.
        await kit.UntilAsync("universe", e => e.GetProperty("symbols").EnumerateArray().Select(s => s.GetString()).SequenceEqual(["AAPL"]));
        await kit.UntilAsync("quote", e => Str(e, "symbol") == "AAPL");
        await kit.PostAsync("/api/paper/stop", new { });
    }

    [Fact]
    public async Task Paper_trading_journal_and_the_guardian()
    {
        // streak_n of 1 blocks entries after a single losing trade, and order_preset s1 becomes
        // the journal's strategy name.
        await using var kit = await HostKit.StartAsync(null, null, ("streak_on", "true"), ("streak_n", "1"), ("order_preset", "s1"));
        // Resets the journal first so the counts below start from zero.
        await kit.PostAsync("/api/trades/reset", new { });
        await kit.StreamAsync();
        await kit.ConnectAsync("alpaca");
        object Session(string buy) => new { broker = "alpaca", symbols = new[] { "AAPL" }, buy, sell = SellAtOnce, betting = 1000 };

        // A round trip at the spread loses, so a streak of one blocks entries.
        var start = await kit.PostAsync("/api/paper/start", Session(BuyAlways));
        Assert.True(start.GetProperty("started").GetBoolean());
        await kit.UntilAsync("paperTrade", e => Str(e, "Side") == "SELL");
        await kit.UntilAsync("guard", e => Str(e, "kind") == "entriesBlocked");
        var state = await kit.GetAsync("/api/paper/state");
        // A tradeCount of at least 2 means at least one buy and one sell.
        Assert.True(state.GetProperty("running").GetBoolean() && state.GetProperty("tradeCount").GetInt32() >= 2);
        await kit.PostAsync("/api/paper/stop", new { });
        Assert.False((await kit.GetAsync("/api/paper/state")).GetProperty("running").GetBoolean());

        var trades = await kit.GetAsync("/api/trades?mode=paper");
        Assert.True(trades.GetArrayLength() >= 2);
        Assert.Equal(("paper", "s1", "alpaca", "AAPL"), (Str(trades[0], "mode"), Str(trades[0], "strategy"), Str(trades[0], "broker"), Str(trades[0], "symbol")));
        // The newest trades come first, ordered by descending id.
        Assert.True(trades[0].GetProperty("id").GetInt64() > trades[1].GetProperty("id").GetInt64());
        // Paper trades are kept apart from live ones.
        Assert.Equal(0, (await kit.GetAsync("/api/trades?mode=live")).GetArrayLength());
        var day = (await kit.GetAsync("/api/trades/daily")).EnumerateArray().Single();
        // The daily row counts the losing round trip.
        Assert.True(day.GetProperty("losses").GetInt32() >= 1 && day.GetProperty("trades").GetInt32() >= 2);
        var summary = await kit.GetAsync("/api/trades/summary");
        Assert.True(summary.GetProperty("profit").GetDouble() < 0 && summary.GetProperty("worst").GetDouble() < 0);
        Assert.Equal("s1", Str((await kit.GetAsync("/api/trades/strategies")).EnumerateArray().Single(), "strategy"));

        // The daily loss limit stops and liquidates.
        await kit.PostAsync("/api/settings", new Dictionary<string, string> { ["streak_on"] = "false", ["loss_on"] = "true", ["loss_pct"] = "0.001" });
        await kit.PostAsync("/api/paper/start", Session(BuyAlways));
        // The guard stops the session with a reason containing 손절, and the state shows it no
        // longer running.
        await kit.UntilAsync("guard", e => Str(e, "kind") == "stopped" && Str(e, "reason").Contains("손절"));
        Assert.False((await kit.GetAsync("/api/paper/state")).GetProperty("running").GetBoolean());

        // kill_disc: a disconnect blocks new entries.
        await kit.PostAsync("/api/settings", new Dictionary<string, string> { ["loss_on"] = "false" });
        kit.Events.Clear();
        // The buy rule never fires, so only the disconnect can raise the guard.
        await kit.PostAsync("/api/paper/start", Session("if 현재가 < 0:\n    Buy()\n"));
        await kit.PostAsync("/api/brokers/alpaca/disconnect", new { });
        await kit.UntilAsync("guard", e => Str(e, "kind") == "entriesBlocked" && Str(e, "message").Contains("kill_disc"));

        // Both earlier sessions closed at least one round trip each, so at least four rows are
        // deleted.
        Assert.True((await kit.PostAsync("/api/trades/reset", new { })).GetProperty("deleted").GetInt32() >= 4);
        Assert.Equal(0, (await kit.GetAsync("/api/trades")).GetArrayLength());
    }

    [Fact]
    public async Task Live_routing_needs_arming_and_then_reaches_the_venue()
    {
        await using var kit = await HostKit.StartAsync();
        await kit.StreamAsync();
        await kit.ConnectAsync("alpaca");
        object Session() => new { broker = "alpaca", symbols = new[] { "AAPL" }, buy = BuyAlways, sell = "pass\n", betting = 1000, routeOrders = true };

        // routeOrders asks for live orders, but without live_routing_armed the session starts
        // unrouted, and the guard message contains 차단.
        Assert.False((await kit.PostAsync("/api/paper/start", Session())).GetProperty("routeOrders").GetBoolean());
        await kit.UntilAsync("guard", e => Str(e, "message").Contains("차단"));
        await kit.PostAsync("/api/paper/stop", new { });

        // Arming the setting lets the next session route orders: the venue answers with an
        // orderUpdate, and the journal records the live BUY.
        await kit.PostAsync("/api/settings", new Dictionary<string, string> { ["live_routing_armed"] = "true" });
        Assert.True((await kit.PostAsync("/api/paper/start", Session())).GetProperty("routeOrders").GetBoolean());
        await kit.UntilAsync("orderUpdate", e => Str(e, "Symbol") == "AAPL");
        await kit.PostAsync("/api/paper/stop", new { });
        var trades = await kit.GetAsync("/api/trades?mode=live");
        Assert.Equal("BUY", Str(trades[0], "side"));
    }

    [Fact]
    public async Task Recording_history_backtest_and_optimization()
    {
        // Clearing the record folder leaves this run's recording as the only one-second file.
        var recordDir = Path.Combine(SettingsStore.DataRoot, "record");
        if (Directory.Exists(recordDir)) Directory.Delete(recordDir, true);
        await using var kit = await HostKit.StartAsync();
        await kit.ConnectAsync("alpaca");

        var rec = await kit.PostAsync("/api/record/start", new { broker = "alpaca", symbols = new[] { "AAPL", "MSFT" } });
        Assert.True(rec.GetProperty("recording").GetBoolean());
        // Waits for at least six one-second rows across the recording.
        await PollAsync(kit, "/api/record/state", s => s.GetProperty("summary").GetProperty("rows1s").GetInt32() >= 6);
        var history = (await kit.GetAsync("/api/history?symbol=AAPL")).GetProperty("rows");
        // The history has rows with closes above 100 and also serves a 1m view.
        Assert.True(history.GetArrayLength() >= 1 && history[0].GetProperty("c").GetDouble() > 100);
        Assert.True((await kit.GetAsync("/api/history?symbol=AAPL&res=1m")).GetProperty("rows").GetArrayLength() >= 1);
        // A quote character in the symbol is refused with 400.
        await kit.GetAsync("/api/history?symbol=A%27B", HttpStatusCode.BadRequest);
        Assert.True((await kit.PostAsync("/api/record/stop", new { })).GetProperty("stopped").GetBoolean());

        var data = await kit.GetAsync("/api/backtest/data");
        // Exactly one one-second file exists, and it holds both recorded symbols.
        var file = data.EnumerateArray().Single(f => Str(f, "resolution") == "1s");
        Assert.Equal(["AAPL", "MSFT"], file.GetProperty("symbols").EnumerateArray().Select(s => s.GetString()));
        var name = Str(file, "name");

        // A buy rule that fails to parse is refused before the run starts.
        await kit.PostAsync("/api/backtest/run", new { files = new[] { name }, buy = "x = (", sell = "pass\n" }, HttpStatusCode.BadRequest);
        Assert.True((await kit.PostAsync("/api/backtest/run", new { files = new[] { name }, buy = BuyAlways, sell = "pass\n", avgTime = 1, betting = 1000 }))
            .GetProperty("started").GetBoolean());
        // The run is done when running turns false. error stays null and both symbols finish.
        var state = await PollAsync(kit, "/api/backtest/state", s => !s.GetProperty("running").GetBoolean());
        Assert.Equal((JsonValueKind.Null, 2), (state.GetProperty("error").ValueKind, state.GetProperty("symbolsDone").GetInt32()));
        var result = await kit.GetAsync("/api/backtest/result");
        Assert.Equal(2, result.GetProperty("totals").GetProperty("trades").GetInt32());   // each symbol closed at the end of its data
        Assert.Equal(2, result.GetProperty("curve").GetArrayLength());
        Assert.Equal(name, Str(result.GetProperty("trades")[0], "file"));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The chart window spans from an hour ago to a minute ahead, around the rows just
        // recorded.
        var chart = await kit.GetAsync($"/api/backtest/chart?file={name}&symbol=AAPL&from={now - 3600}&to={now + 60}");
        Assert.True(chart.GetProperty("rows").GetArrayLength() >= 1);
        // A file name with a parent-folder step is refused.
        await kit.GetAsync($"/api/backtest/chart?file=../x&symbol=AAPL&from=0&to=1", HttpStatusCode.BadRequest);
        await kit.PostAsync("/api/backtest/cancel", new { });

        // Optimisation: x = 0 buys everything, 500 and 1000 nothing.
        object Opti(string[] files, string method, string mode, int maxTrials = 0) => new
        {
            files, buy = "if 현재가 > x:\n    Buy()\n", sell = "pass\n", vars = "x = 0, 1000, 500", method, objective = "tg", mode,
            maxTrials, trainDays = 1, testDays = 1, betting = 1000,
        };
        // Posts the request and polls until the optimiser stops running.
        async Task<JsonElement> OptimizeAsync(object request)
        {
            await kit.PostAsync("/api/optimize/run", request);
            return await PollAsync(kit, "/api/optimize/state", s => !s.GetProperty("running").GetBoolean());
        }
        var grid = await OptimizeAsync(Opti([name], "grid", "optimize"));
        // Grid search runs all three values and keeps all three in the leading list, whose first
        // score is the best.
        Assert.Equal((3, 3), (grid.GetProperty("done").GetInt32(), grid.GetProperty("leading").GetArrayLength()));
        Assert.Equal(JsonValueKind.Null, grid.GetProperty("error").ValueKind);
        Assert.Equal(grid.GetProperty("leading")[0].GetProperty("score").GetDouble(), grid.GetProperty("best").GetProperty("score").GetDouble());
        // Random search stops at maxTrials, which is 2.
        Assert.Equal(2, (await OptimizeAsync(Opti([name], "random", "optimize", 2))).GetProperty("done").GetInt32());

        // A copy of the recording under an earlier day's name gives the walk-forward two days.
        File.Copy(Path.Combine(recordDir, name), Path.Combine(recordDir, "stock_1s_20200101.db"));
        var wf = await OptimizeAsync(Opti([name, "stock_1s_20200101.db"], "grid", "walkforward"));
        // With one training day and one test day there is a single window, which trains on the
        // copied earlier file.
        var window = wf.GetProperty("windows").EnumerateArray().Single();
        Assert.Equal(["stock_1s_20200101.db"], window.GetProperty("train").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(JsonValueKind.Number, window.GetProperty("testScore").ValueKind);
        // An unknown method is refused, and the message names it.
        Assert.Contains("foo", Str(await kit.PostAsync("/api/optimize/run", Opti([name], "foo", "optimize"), HttpStatusCode.BadRequest), "error"));

        // A trial is the backtest of its values written in, warm-up included; errors name the user's lines.
        const string OverAverage = "if 현재가 > 이동평균(m, 0):\n    Buy()\n";
        // vars "m = 4, 4, 1" gives one trial, with m = 4.
        var trial = await OptimizeAsync(new
        {
            files = new[] { name }, buy = OverAverage, sell = "pass\n", vars = "m = 4, 4, 1", method = "grid", objective = "tg", mode = "optimize", betting = 1000,
        });
        // The same rule with 4 written in, run as a plain backtest.
        await kit.PostAsync("/api/backtest/run", new { files = new[] { name }, buy = OverAverage.Replace("(m,", "(4,"), sell = "pass\n", avgTime = 1, betting = 1000 });
        await PollAsync(kit, "/api/backtest/state", s => !s.GetProperty("running").GetBoolean());
        // With objective tg, the trial's score equals that backtest's total profit.
        Assert.Equal((await kit.GetAsync("/api/backtest/result")).GetProperty("totals").GetProperty("profit").GetDouble(),
            trial.GetProperty("best").GetProperty("score").GetDouble());
        var bad = new { files = new[] { name }, buy = "x = (m\n", sell = "pass\n", vars = "m = 1, 1, 1", method = "grid", objective = "tg", mode = "optimize" };
        Assert.StartsWith("1행", Str(await kit.PostAsync("/api/optimize/run", bad, HttpStatusCode.BadRequest), "error"));
    }

    [Fact]
    public async Task Ml_gate_model_is_downloaded_from_the_model_server_or_refused()
    {
        // A temporary model folder holds one entry model file written from Stump.Text.
        var models = Directory.CreateTempSubdirectory("models");
        File.WriteAllLines(Path.Combine(models.FullName, "entry_mfe26.txt"), Stump.Text(25, 5, 150, -5, 5));
        // Reload first so that no earlier model is already deployed.
        AutopilotGate.Reload();
        try
        {
            foreach (var served in new[] { false, true })
            {
                // The unserved pass has no model folder, while the served pass hands the folder to
                // the venue. Both passes turn model_ml_entry on.
                await using var kit = await HostKit.StartAsync(null, served ? models.FullName : null, ("model_ml_entry", "true"));
                // The model server URL points at the venue's /models path.
                await kit.PostAsync("/api/settings", new Dictionary<string, string> { ["model_server_url"] = kit.Venue.Url + "/models" });
                await kit.ConnectAsync("alpaca");
                var body = new { broker = "alpaca", symbols = new[] { "AAPL" }, buy = BuyAlways, sell = "pass\n", betting = 1000 };
                if (!served)
                {
                    // With the ML entry gate on and no model to fetch, start is refused with an
                    // error naming ML, and nothing is loaded.
                    Assert.Contains("ML", Str(await kit.PostAsync("/api/paper/start", body, HttpStatusCode.BadRequest), "error"));
                    Assert.Null(AutopilotGate.TryLoadEntry());
                    continue;
                }
                // When the model is served, start succeeds and the entry model is then loaded.
                Assert.True((await kit.PostAsync("/api/paper/start", body)).GetProperty("started").GetBoolean());
                Assert.NotNull(AutopilotGate.TryLoadEntry());
                await kit.PostAsync("/api/paper/stop", new { });
            }
        }
        finally
        {
            // Clears the deployed model and removes the folder even when an assert has failed.
            AutopilotGate.Reload();
            models.Delete(true);
        }
    }
}
