/*
 * Exercises the strategy DSL end to end: Parser.Parse turns source text into a statement list or
 * throws a DslSyntaxException that carries a line and column, and Interpreter runs that list
 * against a StrategyDslContext bound to one row of a Frame. The Context and Eval helpers give each
 * test one interpreter over one context. Eval rewrites the local r on every call, while engine
 * variables, signals and an attached minute context stay on the context. DslWindow.MaxWindow is
 * checked on its own, with no context at all.
 */
using TaldeTo.Engine.Dsl;
using TaldeTo.Engine.Market;

namespace TaldeTo.Tests.Engine;

public sealed class DslTests
{
    [Fact]
    public void Parse_accepts_a_strategy_and_reports_line_and_column_of_errors()
    {
        // The assignment and the if/else chain make two top-level statements, and the else branch
        // belongs to the IfStmt rather than standing alone.
        var program = Parser.Parse("x = 현재가N(1)\nif x > 10 and not 매도:\n    Buy()\nelse:\n    pass\n");
        Assert.Equal(2, program.Count);
        Assert.IsType<IfStmt>(program[1]);

        var indent = Assert.Throws<DslSyntaxException>(() => Parser.Parse("if 1:\n    Buy()\n  Sell()\n"));
        Assert.Equal((3, 1), (indent.Line, indent.Col));
        // import is rejected where an operand is expected: y is at column 1, = at 3, and import
        // starts at 5.
        var forbidden = Assert.Throws<DslSyntaxException>(() => Parser.Parse("x = 1\ny = import\n"));
        Assert.Equal((2, 5), (forbidden.Line, forbidden.Col));
        var empty = Assert.Throws<DslSyntaxException>(() => Parser.Parse("# 주석만\n\n"));
        Assert.Equal((1, 1), (empty.Line, empty.Col));
    }

    [Fact]
    public void Parser_error_paths()
    {
        Assert.Throws<DslSyntaxException>(() => Parser.Parse("if 1:\n\tBuy()\n"));          // tab
        Assert.Throws<DslSyntaxException>(() => Parser.Parse("x = a.__class__\n"));          // dunder
        Assert.Throws<DslSyntaxException>(() => Parser.Parse("x = f(1,)\n"));                // trailing comma
        Assert.Throws<DslSyntaxException>(() => Parser.Parse("x = self.y\n"));               // self attribute
        Assert.Throws<DslSyntaxException>(() => Parser.Parse("x = 1 $ 2\n"));                // unknown char
        var block = Assert.Throws<DslSyntaxException>(() => Parser.Parse("if 1:\nBuy()\n")); // missing indent
        Assert.Equal(2, block.Line);
    }

    /// <summary>
    /// Binds a context to one row. SetRow takes the row and its index stamp, and the interpreter
    /// reads through that same context.
    /// </summary>
    private static (StrategyDslContext Ctx, Interpreter Run) Context(Frame f, int row)
    {
        var ctx = new StrategyDslContext(f.Data, f.Index, [], [], 2, 1, 1);
        ctx.SetRow(row, (long)f["index"][row]);
        return (ctx, new Interpreter(ctx));
    }

    private static object Eval(Interpreter run, string expr)
    {
        // Wrapping the expression in an assignment lets any expression be read back through
        // Locals.
        run.Execute(Parser.Parse("r = " + expr));
        return run.Locals["r"];
    }

    [Fact]
    public void Strategy_context_reads_factors_aliases_windows_minute_frame_and_signals()
    {
        // Price on row i is 10 + i and Strength is 100 + 10i, so row 5 reads 15 and the windows
        // below are easy to trace.
        var f = new Frame(10).Prices(i => 10 + i);
        for (int i = 0; i < 10; i++) f["Strength"][i] = 100 + 10 * i;
        var (ctx, run) = Context(f, 5);

        Assert.Equal(15.0, Eval(run, "Price"));
        Assert.Equal(15.0, Eval(run, "현재가"));
        // Two rows back from row 5 is row 3, whose price is 13.
        Assert.Equal(13.0, Eval(run, "현재가N(2)"));
        Assert.Equal(0.0, Eval(run, "PriceN(6)"));             // before row 0
        // A width of 3 with offset 0 covers rows 3 to 5, so the max is 15. Offset 1 shifts the
        // window to rows 2 to 4, giving a low of 12 and a Strength mean of (120 + 130 + 140) / 3 =
        // 130. The moving average of rows 3 to 5 is 14.
        Assert.Equal(15.0, Eval(run, "최고현재가(3, 0)"));
        Assert.Equal(12.0, Eval(run, "최저현재가(3, 1)"));
        Assert.Equal(130.0, Eval(run, "체결강도평균(3, 1)"));
        Assert.Equal(14.0, Eval(run, "이동평균(3)"));
        Assert.Equal(true, Eval(run, "연속상승(3)"));
        // Row 5 is 09:30:05, which is read back as the number 93005.
        Assert.Equal(93005.0, Eval(run, "시분초"));
        Assert.Equal(0.0, Eval(run, "매도호가7"));              // absent book level reads 0
        f["ChangePct"][9] = 50;                                 // a later row
        Assert.Equal(0.0, Eval(run, "등락율각도(6, 0)"));        // the window would start before row 0
        // Prices are 20, 19, 18, 17 and 16, then 30 at row 5.
        var (_, dip) = Context(new Frame(6).Prices(i => i < 5 ? 20 - i : 30), 5);
        Assert.Equal(false, Eval(dip, "연속하락(3)"));           // the last tick rose

        // _1m names go to the attached minute context.
        var minute = new Frame(2).Prices(i => 50 + i);
        minute["BuyVol"][1] = 7;
        var minCtx = new StrategyDslContext(minute.Data, minute.Index, [], [], 2, 1, 1);
        minCtx.SetRow(1, (long)minute["index"][1]);
        ctx.AttachMinute(minCtx);
        Assert.Equal(7.0, Eval(run, "BuyVol_1m"));
        // 분당매수수량N(0) reads the minute row's BuyVol, 7, and PriceN_1m(1) reads the minute price one
        // row back, 50, so 7 + 50 = 57.
        Assert.Equal(57.0, Eval(run, "분당매수수량N(0) + PriceN_1m(1)"));

        // 수익률 reads the ProfitPct engine variable, so 2.5 > 2 raises the sell signal, while no
        // price is below zero to raise a buy.
        ctx.SetEngineVar("ProfitPct", 2.5);
        run.Execute(Parser.Parse("if 수익률 > 2:\n    Sell()\nif Price < 0:\n    Buy()\n"));
        Assert.True(ctx.SellSignaled);
        Assert.False(ctx.BuySignaled);
        // Moving to a new row clears the signals raised on the previous one.
        ctx.SetRow(6, 0);
        Assert.False(ctx.SellSignaled);

        var undefined = Assert.Throws<DslRuntimeException>(() => run.Execute(Parser.Parse("x = 없는이름\n")));
        Assert.StartsWith("1행", undefined.Message);
        Assert.Throws<DslRuntimeException>(() => run.Execute(Parser.Parse("x = 없는함수(1)\n")));
    }

    [Fact]
    public void Minute_functions_without_a_minute_frame_are_runtime_errors()
    {
        // AttachMinute is not called here, so a minute function has nothing to read.
        var (_, run) = Context(new Frame(3).Prices(_ => 10), 2);
        Assert.Throws<DslRuntimeException>(() => run.Execute(Parser.Parse("x = 분당매수수량N(0)\n")));
        Assert.Equal(DslNone.Value, Eval(run, "None"));
    }

    [Fact]
    public void Interpreter_follows_python_operator_rules()
    {
        var (_, run) = Context(new Frame(2).Prices(_ => 10), 1);
        // % takes the sign of the divisor (-7 % 3 = 2, 7 % -3 = -2). ** binds tighter than unary
        // minus and groups to the right (2 ** 9 = 512). // floors -3.5 to -4. Numbers come back as
        // doubles.
        Assert.Equal(2.0, Eval(run, "-7 % 3"));
        Assert.Equal(-2.0, Eval(run, "7 % -3"));
        Assert.Equal(-4.0, Eval(run, "-2 ** 2"));
        Assert.Equal(512.0, Eval(run, "2 ** 3 ** 2"));
        Assert.Equal(-4.0, Eval(run, "-7 // 2"));
        // and/or return one of their operands, not a bool, and 1 < 3 < 2 is read as 1 < 3 and 3 <
        // 2.
        Assert.Equal(5.0, Eval(run, "0 or 5"));
        Assert.Equal(0.0, Eval(run, "0 and 5"));
        Assert.Equal(false, Eval(run, "1 < 3 < 2"));
        Assert.Equal(true, Eval(run, "None == None"));
        Assert.Equal(true, Eval(run, "None != 1"));
        Assert.Equal(true, Eval(run, "not 1 > 2"));
        Assert.Equal(3.0, Eval(run, "1 if 0 else 2 if 0 else 3"));
        Assert.Equal(1000000.0, Eval(run, "1_000_000"));
        // round takes halves to the even neighbour, so 2.5 gives 2.
        Assert.Equal(2.0, Eval(run, "round(2.5)"));
        Assert.Throws<DslRuntimeException>(() => Eval(run, "1 / 0"));
        Assert.Throws<DslRuntimeException>(() => Eval(run, "1 % 0"));
        Assert.Throws<DslRuntimeException>(() => Eval(run, "None + 1"));
    }

    [Fact]
    public void MaxWindow_sums_literal_arguments_and_scales_minute_functions()
    {
        // The literal arguments of one call are added, 30 + 5 = 35, and the largest result over
        // all sources wins over 20.
        Assert.Equal(35, DslWindow.MaxWindow("x = 최고현재가(30, 5)\n", "if 이동평균(20) > 0:\n    Buy()\n"));
        // Minute functions count 60 rows per bar, so 3 × 60 = 180.
        Assert.Equal(180, DslWindow.MaxWindow("x = 분봉고가N(3)\n"));
        // 2000 × 60 = 120000 would exceed 86400, so the result stops at 86400.
        Assert.Equal(86400, DslWindow.MaxWindow("x = CandleHighN(2000)\n"));
        // A source that fails to parse and an empty source add nothing, and the larger literal,
        // 10, decides the result.
        Assert.Equal(10, DslWindow.MaxWindow("bad (\n", "x = PriceN(10) + PriceN(2.5)\n", ""));
    }
}
