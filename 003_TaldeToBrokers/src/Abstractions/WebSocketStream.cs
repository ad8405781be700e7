using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TaldeTo.Brokers.Abstractions;

/// <summary>
/// A broker's JSON WebSocket that reconnects by itself: <paramref name="onOpen"/> runs after every
/// (re)connect to authenticate and subscribe, each text or binary message goes to
/// <paramref name="onMessage"/>, and a drop is reported before retrying once a second.
/// </summary>
public sealed class WebSocketStream(Uri uri, Func<Task> onOpen, Action<string> onMessage,
    Action<string>? onDropped = null, Action? onRestored = null)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>True from a connect until CloseAsync.</summary>
    public bool IsOpen => _loop != null;

    public async Task ConnectAsync(CancellationToken ct)
    {
        _cts = new CancellationTokenSource();
        await OpenAsync(ct);
        _loop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
    }

    /// <summary>Connects unless already open; true when this call opened it, so onOpen has sent everything already.</summary>
    public async Task<bool> OpenOnceAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (IsOpen) return false;
            await ConnectAsync(ct);
            return true;
        }
        finally { _gate.Release(); }
    }

    private async Task OpenAsync(CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(uri, ct);
        _ws = ws;
        await onOpen();
    }

    public Task SendAsync(object message) => SendTextAsync(JsonSerializer.Serialize(message));

    public async Task SendTextAsync(string text)
    {
        await _sendLock.WaitAsync();
        try
        {
            var ws = _ws ?? throw new InvalidOperationException("스트림이 연결되지 않았습니다");
            await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var r = await _ws!.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("서버가 연결을 닫았습니다");
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                // A message the broker cannot read is skipped; it does not end the stream.
                try { onMessage(text); } catch (Exception) when (!ct.IsCancellationRequested) { }
            }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                message.SetLength(0);
                onDropped?.Invoke(ex.Message);
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(1000, ct);
                        await OpenAsync(ct);
                        onRestored?.Invoke();
                        break;
                    }
                    catch (Exception) when (ct.IsCancellationRequested) { return; }
                    catch (Exception) { }
                }
            }
        }
    }

    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try
        {
            _cts?.Cancel();
            var ws = _ws;
            if (ws?.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token); } catch (Exception) { }
            }
            ws?.Dispose();
            if (_loop != null) await _loop;
            (_ws, _loop) = (null, null);
        }
        finally { _gate.Release(); }
    }
}

/// <summary>Reading the numbers and times venues send, as JSON numbers or strings.</summary>
public static class Wire
{
    public static double Num(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String when double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) => v,
        _ => 0,
    };

    public static double Num(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? Num(v) : 0;

    public static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText() : "";

    /// <summary>An RFC 3339 time; fractions past the seven digits .NET keeps (venues send nine) are dropped.</summary>
    public static DateTime Time(string s)
    {
        int dot = s.IndexOf('.');
        if (dot > 0)
        {
            int end = dot + 1;
            while (end < s.Length && char.IsDigit(s[end])) end++;
            if (end - dot - 1 > 7) s = s[..(dot + 8)] + s[end..];
        }
        return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public static string Text(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>A venue's own words for a refusal: the JSON <paramref name="field"/> of its body (or of its error_response), else the status line.</summary>
    public static async Task<string> ReasonAsync(HttpResponseMessage res, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error_response", out var inner)) root = inner;
            if (root.ValueKind == JsonValueKind.Object && Str(root, field) is { Length: > 0 } reason) return reason;
        }
        catch (JsonException) { }
        return $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}";
    }
}
