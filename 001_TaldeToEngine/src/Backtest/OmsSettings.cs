/*
 * An immutable set of order-management options: order type and limit-price labels, tick offsets,
 * time-based cancel, amend, split-order, buy and sell ban, and take-profit and stop-loss switches
 * with their thresholds. Most are plain init-only values. The two static helpers turn a split
 * method and a split count into percentages. GetOrderRatio picks one entry from a fixed percentage
 * table, and GetRemainRatio adds up the entries from a given split index to the end, calling
 * GetOrderRatio for each one.
 */
namespace TaldeTo.Engine.Backtest;

/// <summary>
/// As a sealed record with init-only properties, an instance cannot change after construction, so a
/// variant is made with a with-expression, and two instances are equal when every property value
/// matches.
/// </summary>
public sealed record OmsSettings
{
    /// <summary>
    /// Order types and limit base prices are held as text labels rather than an enum, so any code
    /// that reads them must match the exact strings given as defaults.
    /// </summary>
    public string BuyOrderType { get; init; } = "시장가";
    public string SellOrderType { get; init; } = "시장가";
    public string BuyLimitBasePrice { get; init; } = "현재가";
    public string SellLimitBasePrice { get; init; } = "현재가";

    public int BuyLimitTickOffset { get; init; }
    public int SellLimitTickOffset { get; init; }

    public bool BuyCancelByTime { get; init; }
    public int BuyCancelSeconds { get; init; }
    public bool SellCancelByTime { get; init; }
    public int SellCancelSeconds { get; init; }

    public bool BuyCancelOnInterestExit { get; init; }
    public bool SellCancelOnInterestEnter { get; init; }

    public int BuyAmendCount { get; init; }
    public int BuyAmendTick { get; init; }
    public int BuyAmendTickGap { get; init; }
    public int SellAmendCount { get; init; }
    public int SellAmendTick { get; init; }
    public int SellAmendTickGap { get; init; }

    /// <summary>
    /// With the defaults of method 1 and count 1, GetOrderRatio finds no table for count 1 and
    /// returns 100, so an unsplit order uses the full percentage.
    /// </summary>
    public int BuySplitMethod { get; init; } = 1;
    public int BuySplitCount { get; init; } = 1;
    public bool BuySplitSignal { get; init; } = true;
    public bool BuySplitFixedPct { get; init; }
    public bool BuySplitDown { get; init; }
    public double BuySplitDownPct { get; init; }
    public bool BuySplitUp { get; init; }
    public double BuySplitUpPct { get; init; }
    public int SellSplitMethod { get; init; } = 1;
    public int SellSplitCount { get; init; } = 1;
    public bool SellSplitSignal { get; init; } = true;
    public bool SellSplitDown { get; init; }
    public double SellSplitDownPct { get; init; }
    public bool SellSplitUp { get; init; }
    public double SellSplitUpPct { get; init; }

    public bool BuyBanByTradeCount { get; init; }
    public int BuyBanTradeCount { get; init; }
    public bool BuyBanByLossCount { get; init; }
    public int BuyBanLossCount { get; init; }
    public bool BuyBanByTime { get; init; }
    public int BuyBanStartHms { get; init; }
    public int BuyBanEndHms { get; init; }
    public bool BuyBanByInterval { get; init; }
    public int BuyBanIntervalSeconds { get; init; }
    public bool BuyBanByLossInterval { get; init; }
    public int BuyBanLossIntervalSeconds { get; init; }

    public bool SellBanByTime { get; init; }
    public int SellBanStartHms { get; init; }
    public int SellBanEndHms { get; init; }
    public bool SellBanByInterval { get; init; }
    public bool SellBanByBuyCount { get; init; }
    public int SellBanBuyCount { get; init; }

    public bool TakeProfitByPct { get; init; }
    public double TakeProfitPct { get; init; }
    public bool TakeProfitByAmt { get; init; }
    public double TakeProfitAmt { get; init; }
    public bool StopLossByPct { get; init; }
    public double StopLossPct { get; init; }
    public bool StopLossByAmt { get; init; }
    public double StopLossAmt { get; init; }

    /// <summary>
    /// Returns the percentage for one split leg. Counts 2 through 10 have tables: method 1 splits
    /// evenly, method 2 halves each step in descending order, and method 3 is method 2 reversed.
    /// Any other count or method gives the one-entry table [100]. Entries are rounded to two
    /// decimals, so a row can total slightly off 100; for count 3 with method 1, the three entries
    /// sum to 99.99. Example: method 2, count 3, index 1 returns 28.57.
    /// </summary>
    public static double GetOrderRatio(int method, int splitCount, int splitIndex)
    {
        double[] ratios = splitCount switch
        {
            2 => method switch
            {
                1 => [50, 50],
                2 => [66.67, 33.33],
                3 => [33.33, 66.67],
                _ => new double[] { 100 },
            },
            3 => method switch
            {
                1 => [33.33, 33.33, 33.33],
                2 => [57.14, 28.57, 14.29],
                3 => [14.29, 28.57, 57.14],
                _ => new double[] { 100 },
            },
            4 => method switch
            {
                1 => [25, 25, 25, 25],
                2 => [53.33, 26.67, 13.33, 6.67],
                3 => [6.67, 13.33, 26.67, 53.33],
                _ => new double[] { 100 },
            },
            5 => method switch
            {
                1 => [20, 20, 20, 20, 20],
                2 => [51.61, 25.81, 12.9, 6.45, 3.23],
                3 => [3.23, 6.45, 12.9, 25.81, 51.61],
                _ => new double[] { 100 },
            },
            6 => method switch
            {
                1 => [16.67, 16.67, 16.67, 16.67, 16.67, 16.67],
                2 => [50.79, 25.4, 12.7, 6.35, 3.17, 1.59],
                3 => [1.59, 3.17, 6.35, 12.7, 25.4, 50.79],
                _ => new double[] { 100 },
            },
            7 => method switch
            {
                1 => [14.29, 14.29, 14.29, 14.29, 14.29, 14.29, 14.29],
                2 => [50.39, 25.2, 12.6, 6.3, 3.15, 1.57, 0.79],
                3 => [0.79, 1.57, 3.15, 6.3, 12.6, 25.2, 50.39],
                _ => new double[] { 100 },
            },
            8 => method switch
            {
                1 => [12.5, 12.5, 12.5, 12.5, 12.5, 12.5, 12.5, 12.5],
                2 => [50.2, 25.1, 12.55, 6.27, 3.14, 1.57, 0.78, 0.39],
                3 => [0.39, 0.78, 1.57, 3.14, 6.27, 12.55, 25.1, 50.2],
                _ => new double[] { 100 },
            },
            9 => method switch
            {
                1 => [11.11, 11.11, 11.11, 11.11, 11.11, 11.11, 11.11, 11.11, 11.11],
                2 => [50.1, 25.05, 12.52, 6.26, 3.13, 1.57, 0.78, 0.39, 0.2],
                3 => [0.2, 0.39, 0.78, 1.57, 3.13, 6.26, 12.52, 25.05, 50.1],
                _ => new double[] { 100 },
            },
            10 => method switch
            {
                1 => [10, 10, 10, 10, 10, 10, 10, 10, 10, 10],
                2 => [50.05, 25.02, 12.51, 6.26, 3.13, 1.56, 0.78, 0.39, 0.2, 0.1],
                3 => [0.1, 0.2, 0.39, 0.78, 1.56, 3.13, 6.26, 12.51, 25.02, 50.05],
                _ => new double[] { 100 },
            },
            _ => new double[] { 100 },
        };

        // An index past the last leg is clamped to the last entry. For method 1, count 3, index 5:
        // Math.Min(5, 2) is 2, which returns 33.33. A negative index is not clamped and throws.
        return ratios[Math.Min(splitIndex, ratios.Length - 1)];
    }

    /// <summary>
    /// Sums the leg percentages from splitIndex up to splitCount minus 1, giving the share not yet
    /// ordered. Example: method 2, count 3, index 1 gives 28.57 + 14.29 = 42.86. If splitIndex is
    /// at or past splitCount, the loop never runs and the result is 0.
    /// </summary>
    public static double GetRemainRatio(int method, int splitCount, int splitIndex)
    {
        var remain = 0.0;
        for (var index = splitIndex; index < splitCount; index++)
            remain += GetOrderRatio(method, splitCount, index);

        return remain;
    }
}
