namespace TaldeTo.Engine.Market;

/// <summary>Canonical factor column names.</summary>
public static class FactorNames
{
    /// <summary>
    /// Each value equals its own identifier through nameof, so renaming a constant also renames the
    /// column it denotes.
    /// </summary>
    public const string Price = nameof(Price);
    public const string ChangePct = nameof(ChangePct);
    public const string DayAmount = nameof(DayAmount);
    public const string Strength = nameof(Strength);
    public const string BuyVol = nameof(BuyVol);
    public const string SellVol = nameof(SellVol);
    public const string HlMidPct = nameof(HlMidPct);
    public const string HighestPrice = nameof(HighestPrice);
    public const string AvgStrength = nameof(AvgStrength);
    public const string ChangeAngle = nameof(ChangeAngle);
    public const string LowestPrice = nameof(LowestPrice);

    /// <summary>
    /// Columns of a one-second series, index first: what the recorder writes, the live trader keeps
    /// and the strategy language reads. The one-minute file adds CandleOpen, CandleHigh and CandleLow.
    /// </summary>
    public static readonly IReadOnlyList<string> Seconds = BuildSeconds();

    private static string[] BuildSeconds()
    {
        var l = new List<string>
        {
            "index", Price, "OpenPrice", "HighPrice", "LowPrice", ChangePct, DayAmount, Strength,
            BuyVol, SellVol, "TradeAmount", "BuyAmt", "SellAmt",
        };
        foreach (var side in new[] { "Ask", "Bid", "AskSize", "BidSize" })
            for (int k = 1; k <= 10; k++) l.Add(side + k);
        l.AddRange(["TotalAskSize", "TotalBidSize", "InUniverse"]);
        return l.ToArray();
    }
}
