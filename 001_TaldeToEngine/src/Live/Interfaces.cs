using System;

namespace TaldeTo.Engine.Live
{
    /// <summary>
    /// Which score gates are switched ON for a model stream, plus the parameters a single
    /// gate needs (the ML filter's per-side thresholds). All-false is the inert baseline
    /// (no score is even wired).
    /// </summary>
    public sealed record ModelGates(
        bool CandleScore,
        bool VolumeSpike,
        bool VolatilityPattern,
        bool VolumeProfile,
        bool AdaptiveStopTake,
        bool RiskFilter,
        bool MlEntry = false,
        double MlEntryThr = 0.866,
        bool MlExit = false,
        double MlExitThr = 0.5)
    {
        /// <summary>
        /// Any is true when at least one gate flag is on. The MlEntryThr and MlExitThr thresholds
        /// never count, so a record that only changes thresholds still reads as the inert baseline,
        /// and None.Any is false. A new gate flag added to the record must also be ORed in here, or
        /// a stream with only that gate on would read as inert.
        /// </summary>
        public bool Any => CandleScore || VolumeSpike || VolatilityPattern || VolumeProfile
            || AdaptiveStopTake || RiskFilter || MlEntry || MlExit;

        /// <summary>The inert baseline — no gate on.</summary>
        public static readonly ModelGates None = new(
            false, false, false, false, false, false, false);
    }

    /// <summary>
    /// One simulated trade from the live paper-trading stream. Price, quantity, profit
    /// (%/amount) and time come from the feed; Reason says why it happened (entry signal,
    /// take-profit, stop-loss, or the end-of-run force-close).
    /// </summary>
    public sealed record PaperTradeEvent(
        string Symbol,
        string Side,          // "BUY" (enter/add) or "SELL" (close)
        double Price,
        double Quantity,
        double ProfitPct,     // P/L of this event vs the entry, in percent (0 on adds/entries)
        double ProfitAmount,  // P/L in account currency (0 on adds/entries)
        DateTime TimeUtc,
        string Reason);

    /// <summary>A simulated open position (long, notional sizing), for live monitoring.</summary>
    public sealed record PaperPosition(
        string Symbol,
        double Quantity,
        double EntryPrice,
        double LastPrice,
        double ProfitPct);
}
