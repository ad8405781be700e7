/*
 * Starts an in-process venue and a token-guarded local API server on a free port, then posts a
 * fixed settings baseline through the API before handing the kit to a test. Tests call
 * ConnectAsync to point a broker at the venue, StreamAsync to start collecting server-sent events
 * into Events, and UntilAsync to wait for a matching event. GetAsync and PostAsync assert the
 * status code and return the parsed JSON body. Disposal cancels the shared stop token to end the
 * stream reader, then tears down the server, the venue and the client.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TaldeTo.Host;
using TaldeTo.Tests.Brokers;

namespace TaldeTo.Tests.Host;

/// <summary>
/// LocalApiServer started as App starts it (token on, port 0) beside an in-process venue, with an
/// HTTP client that carries the session token and the SSE events it has read.
/// </summary>
internal sealed class HostKit : IAsyncDisposable
{
    /// <summary>
    /// Resolved beside the test binaries, so the data folder has to sit in the output directory.
    /// </summary>
    public static readonly string CryptoCsv = Path.Combine(AppContext.BaseDirectory, "data", "crypto.csv");
    public required TaldeTo.Venue.Venue Venue { get; init; }
    public required LocalApiServer Server { get; init; }
    public required HttpClient Http { get; init; }
    /// <summary>
    /// A background reader fills this while tests read it, hence the concurrent queue; nothing is
    /// ever dequeued, so Saw sees every event since StreamAsync.
    /// </summary>
    public readonly ConcurrentQueue<JsonElement> Events = new();
    /// <summary>
    /// Shared by the SSE request and its reader loop, and cancelled only in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Starts both, with the settings the tests rely on (and <paramref name="settings"/> on top).</summary>
    public static async Task<HostKit> StartAsync(string? csv = null, string? models = null, params (string Key, string Value)[] settings)
    {
        var venue = await VenueKit.StartAsync(csv, models: models);
        var server = new LocalApiServer();
        // Port 0 lets the OS choose a free port, which is why the client takes its address from
        // BaseUrl.
        await server.StartAsync(0, requireToken: true);
        var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        http.DefaultRequestHeaders.Add("X-TaldeTo-Token", server.SessionToken);
        var kit = new HostKit { Venue = venue, Server = server, Http = http };
        var values = new Dictionary<string, string>
        {
            ["avg_time"] = "1", ["save_data"] = "true", ["streak_on"] = "false", ["loss_on"] = "false", ["profit_on"] = "false",
            ["kill_disc"] = "true", ["live_routing_armed"] = "false", ["scan"] = "manual", ["model_ml_entry"] = "false",
            ["model_ml_exit"] = "false", ["model_server_url"] = "", ["license_server_url"] = "", ["paper_equity"] = "10000",
        };
        // Caller pairs override defaults by key, e.g. ("paper_equity", "500") replaces "10000";
        // keys not in the baseline are added.
        foreach (var (k, v) in settings) values[k] = v;
        await kit.PostAsync("/api/settings", values);
        return kit;
    }

    public async Task<JsonElement> GetAsync(string path, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var res = await Http.GetAsync(path);
        Assert.Equal(expect, res.StatusCode);
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<JsonElement> PostAsync(string path, object body, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var res = await Http.PostAsJsonAsync(path, body);
        // The body is read before the assertion so that it can appear in the failure message.
        var json = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(expect == res.StatusCode, $"{path}: {(int)res.StatusCode} {json}");
        return json;
    }

    /// <summary>Connection values that point broker <paramref name="id"/> at the venue.</summary>
    public Dictionary<string, string> Conn(string id) => id switch
    {
        "alpaca" => new() { ["apikey"] = "k", ["secretkey"] = "s", ["trade_url"] = Venue.Url + "/alpaca", ["data_url"] = Venue.Ws() + "/alpaca/v2/iex" },
        "binance" => new() { ["apikey"] = "k", ["secretkey"] = "s", ["rest_url"] = Venue.Url + "/binance", ["stream_url"] = Venue.Ws() + "/binance/stream" },
        "coinbase" => new()
        {
            ["apikey"] = "k", ["privatekey"] = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem(),
            ["rest_url"] = Venue.Url + "/coinbase", ["stream_url"] = Venue.Ws() + "/coinbase/ws",
        },
        "ibkr" => new() { ["url"] = Venue.Url + "/ibkr/v1/api" },
        _ => new() { ["host"] = "127.0.0.1", ["port"] = Venue.OpendPort.ToString(), ["trd_env"] = "simulate" },
    };

    public async Task ConnectAsync(string id)
    {
        var r = await PostAsync($"/api/brokers/{id}/connect", Conn(id));
        // On failure the whole reply is the message, which shows the actual state.
        Assert.True(r.GetProperty("state").GetString() == "Connected", r.ToString());
    }

    /// <summary>Opens the SSE stream with the token in its query, as the page's EventSource does, and keeps reading.</summary>
    public async Task StreamAsync()
    {
        // A separate client with no timeout, because the stream never ends and the default timeout
        // would cut it off.
        var client = new HttpClient { BaseAddress = Http.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        // ResponseHeadersRead returns once headers arrive instead of buffering the endless body.
        var res = await client.GetAsync("/api/stream/quotes?token=" + Server.SessionToken, HttpCompletionOption.ResponseHeadersRead, _stop.Token);
        Assert.Equal("text/event-stream", res.Content.Headers.ContentType?.MediaType);
        var reader = new StreamReader(await res.Content.ReadAsStreamAsync(_stop.Token));
        // Not awaited, so StreamAsync returns once the content type is checked while reading
        // continues.
        _ = Task.Run(async () =>
        {
            try
            {
                // Only "data: " lines are kept, six characters are stripped, and the element is
                // cloned so it outlives its JsonDocument.
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                    if (line.StartsWith("data: ")) Events.Enqueue(JsonDocument.Parse(line[6..]).RootElement.Clone());
            }
            catch (Exception) { }
            finally { client.Dispose(); }
        });
    }

    /// <summary>
    /// A missing "type" property throws; a null value gives "".
    /// </summary>
    public static string Type(JsonElement e) => e.GetProperty("type").GetString() ?? "";

    public bool Saw(string type, Func<JsonElement, bool>? when = null) => Events.Any(e => Type(e) == type && (when == null || when(e)));

    public Task UntilAsync(string type, Func<JsonElement, bool>? when = null) => VenueKit.Until(() => Saw(type, when), $"a {type} event");

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the reader loop before the server goes away.
        _stop.Cancel();
        await Server.DisposeAsync();
        await Venue.DisposeAsync();
        Http.Dispose();
    }
}
