/*
 * Immutable positional record for one backtest trade: buy and sell times and prices, hold time,
 * quantity, amounts and profit.
 */
namespace TaldeTo.Engine.Backtest;

public sealed record TradeRecord(
    long BuyTime,
    long SellTime,
    int HoldSeconds,
    double BuyPrice,
    double SellPrice,
    double Quantity,
    double BuyAmount,
    double EvalAmount,
    double ProfitPct,
    double ProfitAmount
);
