/*
 * Lists the broker IDs the host supports and builds the matching broker from its settings. Create
 * matches IDs exactly and case-sensitively, gives each broker the same BrokerSettings, and throws
 * ArgumentException for any other ID.
 */
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Alpaca;
using TaldeTo.Brokers.Binance;
using TaldeTo.Brokers.Coinbase;
using TaldeTo.Brokers.Ibkr;
using TaldeTo.Brokers.Moomoo;

namespace TaldeTo.Host;

/// <summary>지원 브로커 ID 와 각 브로커 생성.</summary>
public static class BrokerRegistry
{
    public static readonly IReadOnlyList<string> SupportedIds = ["moomoo", "ibkr", "alpaca", "binance", "coinbase"];

    public static IBroker Create(string id, BrokerSettings settings) => id switch
    {
        "moomoo" => new MoomooBroker(settings),
        "ibkr" => new IbkrBroker(settings),
        "alpaca" => new AlpacaBroker(settings),
        "binance" => new BinanceBroker(settings),
        "coinbase" => new CoinbaseBroker(settings),
        _ => throw new ArgumentException($"지원하지 않는 브로커입니다: {id}"),
    };
}
