using TaldeTo.Engine.Numerics;

namespace TaldeTo.Engine.Backtest;

/// <summary>
/// 백테스트 체결 모델 독립 함수. 종목 무관.
/// </summary>
public static class FillModel
{
    /// <summary>
    /// 주문수량에 도달할 때까지 호가 잔량을 누적해 체결금액(가격 x 잔량 합)을 계산한다.
    /// 누적 잔량이 처음 주문수량 이상이 되는 위치 d까지: sum(prices[0..d) x qtys) + prices[d] x (orderQty - 누적잔량[d-1]).
    /// 전체 잔량이 주문수량에 못 미치면 (0, false)를 돌려준다.
    /// </summary>
    public static (double amount, bool hasFilled) CalcFillAmount(
        double orderQty, ReadOnlySpan<double> prices, ReadOnlySpan<double> qtys)
    {
        int n = qtys.Length;
        // The stack buffer is sized by the number of levels, so it assumes a short order book.
        Span<double> cum = stackalloc double[n];
        double c = 0;
        for (int i = 0; i < n; i++) { c += qtys[i]; cum[i] = c; }

        // d is the first level where the cumulative quantity reaches orderQty. With qtys {3,5} and
        // an order of 4, cum is {3,8}, so d = 1 and remain = 1.
        int d = 0; while (d < n && cum[d] < orderQty) d++;
        // If the total quantity in the book never covers the order, the result is (0, false) and
        // no partial fill is returned.
        if (d >= n) return (0, false);          // 도달 불가
        double prev = d > 0 ? cum[d - 1] : 0;
        double remain = orderQty - prev;
        double amt = 0;
        for (int i = 0; i < d; i++) amt += prices[i] * qtys[i];
        amt += prices[d] * remain;
        return (amt, true);
    }

    // 미국장 호가단위: 1달러 미만 0.0001 단위, 이상 0.01 단위.
    public static double HogaUnitUs(double price) => price < 1 ? 0.0001 : 0.01;
    // Truncate(betting / price + 0.5) — 주문수량(몇 주).
    public static double BuyCountUs(double betting, double price) => Math.Truncate(betting / price + 0.5);
    // RoundNp(v, v < 1 ? 4 : 2) — 주문가.
    public static double OrderPriceUs(double amount, double qty) { double v = amount / qty; return Stat.RoundNp(v, v < 1 ? 4 : 2); }
}
