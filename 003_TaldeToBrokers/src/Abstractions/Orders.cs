/*
 * Broker-neutral order and account records: an OrderRequest goes out through a broker's order
 * call, an OrderUpdate carries status and fills back, and an AccountSnapshot holds cash, equity
 * and positions.
 */
namespace TaldeTo.Brokers.Abstractions;

public enum OrderSide
{
    Buy,
    Sell,
}

public enum OrderKind
{
    Market,
    Limit,
}

public enum OrderStatus
{
    New,
    PartiallyFilled,
    Filled,
    Canceled,
    Rejected,
}

/// <summary>Price is ignored for market orders; an empty ClientOrderId lets the broker make one.</summary>
public sealed record OrderRequest(
    string Symbol, OrderSide Side, OrderKind Kind, double Quantity, double Price, string TimeInForce, string ClientOrderId);

/// <summary>
/// Message holds the venue's own word for the update, such as Alpaca's event name or Binance's
/// status string.
/// </summary>
public sealed record OrderUpdate(
    string ClientOrderId,
    string BrokerOrderId,
    string Symbol,
    OrderStatus Status,
    double FilledQuantity,
    double AvgFillPrice,
    OrderSide Side,
    double Quantity,
    double Price,
    string Message);

public sealed record AccountPosition(string Symbol, double Quantity, double AvgPrice);

public sealed record AccountSnapshot(double Cash, double Equity, IReadOnlyList<AccountPosition> Positions);
