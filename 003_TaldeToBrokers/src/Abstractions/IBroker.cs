namespace TaldeTo.Brokers.Abstractions;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error,
    Disabled,
}

/// <summary>One broker connection: its state, market data, orders and account.</summary>
public interface IBroker : IAsyncDisposable
{
    string Id { get; }
    string DisplayName { get; }
    ConnectionState State { get; }

    /// <summary>(previous, next, reason) on every state change.</summary>
    event Action<ConnectionState, ConnectionState, string> StateChanged;

    Task ConnectAsync(CancellationToken ct);
    Task DisconnectAsync();
    IMarketData MarketData { get; }
    IOrders Orders { get; }
    IAccount Account { get; }
}

public interface IMarketData
{
    Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default);
    Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken ct = default);
    event Action<TickSnapshot> SnapshotReceived;
}

public interface IOrders
{
    Task PlaceOrderAsync(OrderRequest request);
    event Action<OrderUpdate> OrderUpdated;
}

public interface IAccount
{
    Task<AccountSnapshot> GetAccountAsync();
}

/// <summary>The state every broker keeps: each change raises StateChanged, and LastReason keeps its reason.</summary>
public abstract class BrokerBase : IBroker
{
    private readonly object _stateLock = new();

    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract IMarketData MarketData { get; }
    public abstract IOrders Orders { get; }
    public abstract IAccount Account { get; }
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public string LastReason { get; private set; } = "";

    public event Action<ConnectionState, ConnectionState, string>? StateChanged;

    public abstract Task ConnectAsync(CancellationToken ct);
    public abstract Task DisconnectAsync();

    protected void SetState(ConnectionState next, string reason = "")
    {
        ConnectionState previous;
        lock (_stateLock)
        {
            previous = State;
            State = next;
            LastReason = reason;
        }
        StateChanged?.Invoke(previous, next, reason);
    }

    public virtual async ValueTask DisposeAsync() => await DisconnectAsync();
}

/// <summary>A broker's merged connection values (form, saved options, stored secrets).</summary>
public sealed class BrokerSettings(IReadOnlyDictionary<string, string> values)
{
    /// <summary>The value for <paramref name="key"/>, or <paramref name="defaultValue"/> when it is missing or blank.</summary>
    public string Get(string key, string defaultValue = "") =>
        values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : defaultValue;
}
