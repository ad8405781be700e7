using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Backtest;

/// <summary>매매 손익 계산. 종목 무관.</summary>
public static class ProfitCalc
{
    // 국내장.
    //   tax      = Trunc(cg*0.000008), fee = Trunc(bg*0.065%/10)*10, clearing = Trunc(cg*0.065%/10)*10
    //   revenue  = Trunc(cg - tax - fee - clearing + 0.5)
    //   profit   = Trunc(revenue - bg + 0.5)
    public static (double revenue, double profit, double pct) StockOs(double bg, double cg)
    {
        double tax = Math.Truncate(cg * 0.000008);
        // Brokerage fee is 0.065% of the buy amount, truncated to the tens. For example, bg
        // 1,000,000 gives 650.
        double fee = Math.Truncate(bg * 0.00065 / 10) * 10;
        double clearing = Math.Truncate(cg * 0.00065 / 10) * 10;
        // Adding 0.5 before truncating rounds half up only for positive values. Negative results
        // round toward zero.
        double revenue = Math.Truncate(cg - tax - fee - clearing + 0.5);
        double profit = Math.Truncate(revenue - bg + 0.5);
        // pct divides by bg, so a zero buy amount gives infinity or NaN.
        double pct = Stat.RoundNbFast(profit / bg * 100, 2);
        return (revenue, profit, pct);
    }

    // 미장 — 각 항목을 소수 2자리에서 반올림.
    //   tax      = Round2(cg*0.000008), fee = Round2(bg*0.00065), clearing = Round2(cg*0.00065)
    //   revenue  = Round2(cg - tax - fee - clearing)
    //   profit   = Round2(revenue - bg)
    public static (double revenue, double profit, double pct) StockOsUsd(double bg, double cg)
    {
        double tax = Math.Round(cg * 0.000008, 2, MidpointRounding.AwayFromZero);
        double fee = Math.Round(bg * 0.00065, 2, MidpointRounding.AwayFromZero);
        double clearing = Math.Round(cg * 0.00065, 2, MidpointRounding.AwayFromZero);
        double revenue = Math.Round(cg - tax - fee - clearing, 2, MidpointRounding.AwayFromZero);
        double profit = Math.Round(revenue - bg, 2, MidpointRounding.AwayFromZero);
        double pct = Stat.RoundNbFast(profit / bg * 100, 2);
        return (revenue, profit, pct);
    }

    // 코인 현물 — 매수·매도 수수료 차감, 금액은 소수 4자리 반올림.
    public static (double revenue, double profit, double pct) CoinSpot(double bg, double cg, double feeRate = 0.001)
    {
        double fee = bg * feeRate;
        double cgf = cg * feeRate;
        // The fee is charged on both legs. For example, bg 100 and cg 110 at 0.1% give 110 - 0.1 -
        // 0.11 = 109.79.
        double rev = Stat.RoundNp(cg - fee - cgf, 4);
        double profit = Stat.RoundNp(rev - bg, 4);
        double rate = Stat.RoundNp(profit / bg * 100, 2);
        return (rev, profit, rate);
    }
}
