/*
 * Builds a fixed lookup, once into a static field, from Korean broker field names to the English
 * factor names that strategy code queries.
 */
using System.Collections.Generic;

namespace TaldeTo.Engine.Market;

/// <summary>증권사 필드명 ↔ 영문 정식명 매핑</summary>
public static class FactorNameMap
{
    // 실시간 필드 한글 이름 → 영문 정식 이름
    public static readonly IReadOnlyDictionary<string, string> KrToEn = BuildKrToEn();

    private static Dictionary<string, string> BuildKrToEn()
    {
        // Per-second and per-minute volume and amount fields share English names (BuyVol, SellVol,
        // TradeAmount, BuyAmt, SellAmt), so either kind of header resolves to the same alias.
        var m = new Dictionary<string, string>
        {
            ["현재가"] = "Price", ["시가"] = "OpenPrice", ["고가"] = "HighPrice", ["저가"] = "LowPrice",
            ["등락율"] = "ChangePct", ["당일거래대금"] = "DayAmount", ["체결강도"] = "Strength",
            ["고저평균대비등락율"] = "HlMidPct", ["저가대비고가등락율"] = "HlRangePct",
            ["당일매수금액"] = "DayBuyAmt", ["최고매수금액"] = "MaxBuyAmt", ["최고매수가격"] = "MaxBuyPrice",
            ["당일매도금액"] = "DaySellAmt", ["최고매도금액"] = "MaxSellAmt", ["최고매도가격"] = "MaxSellPrice",
            ["총매도잔량"] = "TotalAskSize", ["총매수잔량"] = "TotalBidSize",
            ["매도단계수"] = "AskLevels", ["매수단계수"] = "BidLevels", ["관심종목"] = "InUniverse",
            ["초당매수수량"] = "BuyVol", ["초당매도수량"] = "SellVol", ["초당거래대금"] = "TradeAmount",
            ["초당매수금액"] = "BuyAmt", ["초당매도금액"] = "SellAmt",
            ["분당매수수량"] = "BuyVol", ["분당매도수량"] = "SellVol", ["분당거래대금"] = "TradeAmount",
            ["분당매수금액"] = "BuyAmt", ["분당매도금액"] = "SellAmt",
            ["분봉시가"] = "CandleOpen", ["분봉고가"] = "CandleHigh", ["분봉저가"] = "CandleLow",
            ["최고현재가"] = "HighestPrice", ["최저현재가"] = "LowestPrice",
            ["체결강도평균"] = "AvgStrength", ["최고체결강도"] = "MaxStrength", ["최저체결강도"] = "MinStrength",
            ["등락율각도"] = "ChangeAngle", ["당일거래대금각도"] = "AmountAngle"
        };
        // Adds ten order-book levels per side; for example, level 3 yields Ask3, Bid3, AskSize3
        // and BidSize3.
        for (int i = 1; i <= 10; i++)
        {
            m[$"매도호가{i}"] = $"Ask{i}"; m[$"매수호가{i}"] = $"Bid{i}";
            m[$"매도잔량{i}"] = $"AskSize{i}"; m[$"매수잔량{i}"] = $"BidSize{i}";
        }
        return m;
    }
}
