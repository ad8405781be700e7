using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Backtest;

/// <summary>매매 손익 계산. 종목 무관.</summary>
public static class ProfitCalc
{
    // 국내장.
    //   tax      = Trunc(evalAmount*0.000008), fee = Trunc(buyAmount*0.065%/10)*10, clearing = Trunc(evalAmount*0.065%/10)*10
    //   revenue  = Trunc(evalAmount - tax - fee - clearing + 0.5)
    //   profit   = Trunc(revenue - buyAmount + 0.5)
    public static (double revenue, double profit, double pct) StockOs(double buyAmount, double evalAmount)
    {
        double tax = Math.Truncate(evalAmount * 0.000008);
        // Brokerage fee is 0.065% of the buy amount, truncated to the tens. For example, buyAmount
        // 1,000,000 gives 650.
        double fee = Math.Truncate(buyAmount * 0.00065 / 10) * 10;
        double clearing = Math.Truncate(evalAmount * 0.00065 / 10) * 10;
        // Adding 0.5 before truncating rounds half up only for positive values. Negative results
        // round toward zero.
        double revenue = Math.Truncate(evalAmount - tax - fee - clearing + 0.5);
        double profit = Math.Truncate(revenue - buyAmount + 0.5);
        // pct divides by buyAmount, so a zero buy amount gives infinity or NaN.
        double pct = Stat.RoundNpFast(profit / buyAmount * 100, 2);
        return (revenue, profit, pct);
    }

    // 미장 — 각 항목을 소수 2자리에서 반올림.
    //   tax      = Round2(evalAmount*0.000008), fee = Round2(buyAmount*0.00065), clearing = Round2(evalAmount*0.00065)
    //   revenue  = Round2(evalAmount - tax - fee - clearing)
    //   profit   = Round2(revenue - buyAmount)
    public static (double revenue, double profit, double pct) StockOsUsd(double buyAmount, double evalAmount)
    {
        double tax = Math.Round(evalAmount * 0.000008, 2, MidpointRounding.AwayFromZero);
        double fee = Math.Round(buyAmount * 0.00065, 2, MidpointRounding.AwayFromZero);
        double clearing = Math.Round(evalAmount * 0.00065, 2, MidpointRounding.AwayFromZero);
        double revenue = Math.Round(evalAmount - tax - fee - clearing, 2, MidpointRounding.AwayFromZero);
        double profit = Math.Round(revenue - buyAmount, 2, MidpointRounding.AwayFromZero);
        double pct = Stat.RoundNpFast(profit / buyAmount * 100, 2);
        return (revenue, profit, pct);
    }

    // 코인 현물 — 매수·매도 수수료 차감, 금액은 소수 4자리 반올림.
    public static (double revenue, double profit, double pct) CoinSpot(double buyAmount, double evalAmount, double feeRate = 0.001)
    {
        double buyFee = buyAmount * feeRate;
        double sellFee = evalAmount * feeRate;
        // The fee is charged on both legs. For example, buyAmount 100 and evalAmount 110 at 0.1% give 110 - 0.1 -
        // 0.11 = 109.79.
        double rev = Stat.RoundNp(evalAmount - buyFee - sellFee, 4);
        double profit = Stat.RoundNp(rev - buyAmount, 4);
        double rate = Stat.RoundNp(profit / buyAmount * 100, 2);
        return (rev, profit, rate);
    }
}
