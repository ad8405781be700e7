namespace TaldeTo.Engine.Backtest;

/// <summary>
/// OMS-compatible trade record.
/// </summary>
public sealed record OmsTradeRecord(
    long BuyTime,           // YYYYMMDDHHmmss
    long SellTime,          // YYYYMMDDHHmmss
    int HoldSeconds,
    double BuyPrice,
    double SellPrice,
    double Quantity,
    double BuyAmount,
    double EvalAmount,
    double ProfitPct,
    double ProfitAmount,
    int SellCond,
    string AddBuyTimes,
    bool NoBalance);
