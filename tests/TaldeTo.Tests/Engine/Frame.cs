/*
 * Builds an in-memory tick table for tests: a TickSeries with one column per factor name, plus a
 * FactorIndex to find those columns. The index column is stamped one second per row from the start
 * time. Prices then fills the price and a one-cent book on every row, and returns the same Frame
 * so calls can be chained.
 */
using TaldeTo.Engine.Market;

namespace TaldeTo.Tests.Engine;

/// <summary>A TickSeries with its FactorIndex, columns set by name; one row per second from 09:30 ET.</summary>
internal sealed class Frame
{
    public static readonly string[] Quote =
    [
        "index", "Price", "OpenPrice", "HighPrice", "LowPrice", "ChangePct", "DayAmount", "Strength",
        "BuyVol", "SellVol", "TradeAmount", "Ask1", "Bid1", "AskSize1", "BidSize1", "InUniverse",
    ];

    public TickSeries Data { get; }
    public FactorIndex Index { get; }

    public Frame(int rows, string[]? factors = null, DateTime? start = null)
    {
        factors ??= Quote;
        Data = new TickSeries(rows, factors.Length);
        Index = new FactorIndex(factors);
        var t0 = start ?? new DateTime(2024, 1, 2, 9, 30, 0);
        // Each stamp is the yyyyMMddHHmmss digits read as a number, so row 5 from the default
        // start ends in 093005.
        for (int i = 0; i < rows; i++) this["index"][i] = Stamp(t0.AddSeconds(i));
        // Only frames that have an InUniverse column get it, and every row is set to 1.
        if (Index.Contains("InUniverse")) Array.Fill(this["InUniverse"], 1.0);
    }

    public double[] this[string name] => Data.Col(Index[name]);

    /// <summary>
    /// The formatted digits are parsed as a long and returned as a double, matching the column
    /// type.
    /// </summary>
    public static double Stamp(DateTime t) => long.Parse(t.ToString("yyyyMMddHHmmss"));

    /// <summary>Price per row, with a one-cent book of <paramref name="size"/> on both sides.</summary>
    public Frame Prices(Func<int, double> price, double size = 1000)
    {
        for (int i = 0; i < Data.Rows; i++)
        {
            double p = price(i);
            this["Price"][i] = p;
            this["Ask1"][i] = p + 0.01;
            this["Bid1"][i] = p - 0.01;
            this["AskSize1"][i] = size;
            this["BidSize1"][i] = size;
        }
        return this;
    }
}
