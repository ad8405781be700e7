using System.Text.Json;
using Microsoft.Data.Sqlite;
using TaldeTo.Brokers.Abstractions;
using TaldeTo.Brokers.Recording;

namespace TaldeTo.Tests.Brokers;

public sealed class SnapshotBuilderTests
{
    private static readonly DateTime T0 = new(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc);   // 09:30 ET

    [Fact]
    public void Trades_fold_by_direction_within_the_second_with_day_fields()
    {
        var b = new SnapshotBuilder();
        b.Book("AAPL", T0, Enumerable.Range(0, 10).Select(k => new BookLevel(10.02 + k * 0.01, 100 + k)).ToList(),
            Enumerable.Range(0, 10).Select(k => new BookLevel(10.00 - k * 0.01, 200)).ToList());
        b.Day("AAPL", T0, 0, 0, 0, prevClose: 9.5, dayAmount: 0);
        Assert.Equal((1, -1, -1), (b.Side("AAPL", 10.02), b.Side("AAPL", 10.00), b.Side("AAPL", 10.005)));
        b.Trade("AAPL", T0.AddMilliseconds(100), 10.02, 5, 0);
        var s = b.Trade("AAPL", T0.AddMilliseconds(600), 10.00, 3, 0);

        Assert.Equal((5.0, 3.0, 10.02 * 5 + 30, 10.02 * 5, 30.0), (s.BuyVolume, s.SellVolume, s.TradeAmount, s.BuyAmount, s.SellAmount));
        Assert.Equal((10.02, 10.02, 10.00, 10.00), (s.OpenPrice, s.HighPrice, s.LowPrice, s.LastPrice));
        Assert.Equal((10.0 / 9.5 - 1) * 100, s.ChangePercent, 9);
        Assert.Equal(5.0 / 3 * 100, s.Strength, 9);
        Assert.Equal((5, 5, 5, 5), (s.AskPrices.Length, s.BidPrices.Length, s.AskQtys.Length, s.BidQtys.Length));
        Assert.Equal((Enumerable.Range(0, 10).Sum(k => 100.0 + k), 2000.0), (s.AskQty10, s.BidQty10));

        // A new second clears the second's sums; the day keeps adding up.
        var next = b.Trade("AAPL", T0.AddSeconds(1), 10.01, 2, 1);
        Assert.Equal((2.0, 0.0, 10.02 * 5 + 30 + 20.02), (next.BuyVolume, next.SellVolume, next.DayAmount));
        var quote = b.Quote("AAPL", T0.AddSeconds(2), 10.01, 50, 10.03, 60);
        Assert.Equal((0.0, 10.03, 60.0, 10.01), (quote.BuyVolume, quote.AskPrices[0], quote.AskQtys[0], quote.BidPrices[0]));

        // The next New York day starts over, with yesterday's last price as the previous close.
        var day2 = b.Trade("AAPL", T0.AddDays(1), 10.51, 1, 1);
        Assert.Equal((10.51, 10.51, 10.51), (day2.OpenPrice, day2.DayAmount, day2.LastPrice));
        Assert.Equal((10.51 / 10.01 - 1) * 100, day2.ChangePercent, 9);
        Assert.Empty(b.Depth("MSFT").Asks);
        Assert.Equal(10, b.Depth("AAPL").Bids.Length);
    }
}

public sealed class RecorderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rec").FullName;
    private static readonly DateTime T0 = new(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc);

    public void Dispose() => Directory.Delete(_dir, true);

    private static List<double[]> Rows(string path, string sql)
    {
        using var db = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var rows = new List<double[]>();
        while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.GetDouble(i)).ToArray());
        return rows;
    }

    [Fact]
    public void Snapshots_across_two_minutes_and_a_depth_update_give_second_and_minute_rows()
    {
        string p1 = Path.Combine(_dir, "x", "stock_1s_20240102.db"), p2 = Path.Combine(_dir, "x", "stock_1m_20240102.db");
        var b = new SnapshotBuilder();
        using (var rec = new TickRecorder(p1, p2, true, true))
        {
            rec.OnSnapshot(b.Quote("AAPL", T0.AddMilliseconds(100), 10.00, 100, 10.02, 200));
            rec.OnSnapshot(b.Trade("AAPL", T0.AddMilliseconds(500), 10.02, 5, 0));
            rec.OnSnapshot(b.Trade("AAPL", T0.AddMilliseconds(800), 10.00, 3, 0));
            rec.OnSnapshot(b.Trade("AAPL", T0.AddSeconds(1), 10.01, 2, 1));
            rec.OnDepth(new BookDepth("AAPL", Enumerable.Range(0, 10).Select(k => new BookLevel(10.1 + k, 10)).ToArray(), [new(10.0, 7)]));
            rec.OnUniverse("vol", ["MSFT"], T0);
            rec.OnSnapshot(b.Trade("AAPL", T0.AddMinutes(1), 10.05, 4, 1));

            var summary = JsonSerializer.SerializeToElement(rec.Summary());
            Assert.Equal((3, 2), (summary.GetProperty("rows1s").GetInt32(), summary.GetProperty("rows1m").GetInt32()));
        }

        // The statement /api/history runs on a 1-second file.
        var sec = Rows(p1, "SELECT \"index\", Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, TotalAskSize, TotalBidSize FROM \"AAPL\" ORDER BY \"index\" DESC LIMIT 300");
        Assert.Equal([20240102093100, 20240102093001, 20240102093000], sec.Select(r => r[0]));
        var first = sec[2];
        Assert.Equal((10.00, 10.02 * 5 + 30, 5.0, 3.0, 200.0, 100.0), (first[1], first[2], first[4], first[5], first[7], first[8]));
        Assert.Equal(7.0 / 3 * 100, sec[1][3], 9);
        Assert.Equal((100.0, 7.0), (sec[0][7], sec[0][8]));                         // ten levels of 10 from the depth
        var levels = Rows(p1, "SELECT Ask1, Ask10, AskSize10, Bid1, BidSize1, Bid2, InUniverse FROM \"AAPL\" ORDER BY \"index\"");
        Assert.Equal([10.1, 19.1, 10.0, 10.0, 7.0, 0.0, 0.0], levels[2]);
        Assert.Equal((10.02, 1.0), (levels[0][0], levels[0][6]));

        var min = Rows(p2, "SELECT \"index\", CandleOpen, CandleHigh, CandleLow, Price, TradeAmount, Strength, BuyVol, SellVol, ChangePct, AskSize1, BidSize1 FROM \"AAPL\" ORDER BY \"index\" DESC LIMIT 96");
        Assert.Equal([20240102093100, 20240102093000], min.Select(r => r[0]));
        Assert.Equal((10.02, 10.02, 10.00, 10.01), (min[1][1], min[1][2], min[1][3], min[1][4]));
        Assert.Equal((7.0, 3.0, 10.02 * 5 + 30 + 20.02), (min[1][7], min[1][8], min[1][5]));
        Assert.Equal((4.0, 10.05, 10.05), (min[0][7], min[0][1], min[0][4]));
    }

    [Fact]
    public void A_failed_write_raises_WriteFailed_once_and_never_throws()
    {
        string p1 = Path.Combine(_dir, "a.db"), p2 = Path.Combine(_dir, "b.db");
        var failures = new List<string>();
        using (var rec = new TickRecorder(p1, p2, true, false))
        {
            rec.WriteFailed += failures.Add;
            var b = new SnapshotBuilder();
            rec.OnSnapshot(b.Trade("sqlite_x", T0, 1, 1, 1));               // a name SQLite keeps for itself
            rec.OnSnapshot(b.Trade("sqlite_x", T0.AddSeconds(1), 1, 1, 1));
            rec.OnSnapshot(b.Trade("AAPL", T0, 1, 1, 1));
            var summary = JsonSerializer.SerializeToElement(rec.Summary());
            Assert.Equal((false, 0), (summary.GetProperty("save1m").GetBoolean(), summary.GetProperty("rows1m").GetInt32()));
        }
        Assert.Single(failures);
        Assert.Single(Rows(p1, "SELECT Price FROM \"AAPL\""));
        Assert.False(File.Exists(p2));
    }
}
