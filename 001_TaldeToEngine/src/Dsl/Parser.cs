/*
 * Builds a strategy's statement list from the lexer's tokens by recursive descent, with one method
 * per precedence level and a single cursor into the token list. Parse tokenizes, parses
 * statements, and then requires EndOfFile so that no tokens are left over. Precedence from loosest
 * to tightest is conditional, or, and, not, comparison chain, + and -, then *, /, // and %, then
 * unary sign, then ** over atoms, following Python's order. Blocks follow Python layout through
 * Colon, Newline, Indent and Dedent tokens, and errors carry the offending token's position.
 */
namespace TaldeTo.Engine.Dsl;

/// <summary>토큰을 재귀 하강 파서로 AST 로 변환한다. 겉모양은 파이썬과 동일하다.</summary>
public sealed class Parser
{
    private readonly List<Token> _tokens;
    /// <summary>
    /// Index of the next unread token; Check, Match, Expect and Advance all work relative to it.
    /// </summary>
    private int _pos;

    private Parser(List<Token> tokens)
    {
        _tokens = tokens;
    }

    public static List<Stmt> Parse(string source)
    {
        var parser = new Parser(Lexer.Tokenize(source));
        var stmts = parser.ParseStatements(true);
        parser.Expect(TokenType.EndOfFile);
        return stmts;
    }

    private Token Current => _tokens[_pos];

    private Token Advance() => _tokens[_pos++];

    private bool Check(TokenType t) => Current.Type == t;

    private bool Match(TokenType t)
    {
        if (!Check(t)) return false;
        _pos++;
        return true;
    }

    private Token Expect(TokenType t)
    {
        if (!Check(t)) throw new DslSyntaxException($"'{t}' 가 필요한데 '{Current.Text}' 를 만났습니다", Current.Line, Current.Col);
        return Advance();
    }

    // ── 문장 ────────────────────────────────────────────

    private List<Stmt> ParseStatements(bool topLevel)
    {
        var list = new List<Stmt>();
        // Stopping at Dedent as well as EndOfFile lets the same loop parse a nested block and
        // leave the Dedent for ParseBlock to consume. Stray Newline tokens are skipped.
        while (!Check(TokenType.EndOfFile) && !Check(TokenType.Dedent))
        {
            if (Match(TokenType.Newline)) continue;
            list.Add(ParseStatement());
        }

        // Input with only blank or comment lines yields just EndOfFile and is rejected here.
        if (topLevel && list.Count == 0) throw new DslSyntaxException("전략이 비어 있습니다", 1, 1);
        return list;
    }

    private Stmt ParseStatement()
    {
        if (Check(TokenType.If)) return ParseIf();
        if (Check(TokenType.Pass))
        {
            var t = Advance();
            Match(TokenType.Newline);
            return new PassStmt(t.Line);
        }

        // One token of lookahead separates x = expr from an expression statement; == is its own Eq
        // token, so x == 1 stays an expression.
        if (Check(TokenType.Name) && _pos + 1 < _tokens.Count && _tokens[_pos + 1].Type == TokenType.Assign)
        {
            var name = Advance();
            Advance(); // =
            var value = ParseExpr();
            Match(TokenType.Newline);
            return new AssignStmt(name.Line, name.Text, value);
        }

        var expr = ParseExpr();
        Match(TokenType.Newline);
        return new ExprStmt(expr.Line, expr);
    }

    private IfStmt ParseIf()
    {
        var line = Current.Line;
        var branches = new List<(Expr, IReadOnlyList<Stmt>)>();

        Expect(TokenType.If);
        branches.Add((ParseExpr(), ParseBlock()));
        // elif and else are checked right after the preceding block's Dedent, so each attaches to
        // the nearest if at its own indentation.
        while (Check(TokenType.Elif))
        {
            Advance();
            branches.Add((ParseExpr(), ParseBlock()));
        }

        IReadOnlyList<Stmt>? elseBody = null;
        if (Match(TokenType.Else)) elseBody = ParseBlock();
        return new IfStmt(line, branches, elseBody);
    }

    /// <summary>':' NEWLINE INDENT 문장들 DEDENT</summary>
    private IReadOnlyList<Stmt> ParseBlock()
    {
        Expect(TokenType.Colon);
        Expect(TokenType.Newline);
        Expect(TokenType.Indent);
        var body = ParseStatements(false);
        Expect(TokenType.Dedent);
        if (body.Count == 0) throw new DslSyntaxException("빈 블록입니다 (pass 사용)", Current.Line, Current.Col);
        return body;
    }

    // ── 표현식 ──────────────────────────────────────────

    private Expr ParseExpr() => ParseConditional();

    /// <summary>a if cond else b</summary>
    private Expr ParseConditional()
    {
        // In body if cond else rest, the condition is parsed at or-level and the else part
        // recurses, so a if c else b if d else e groups to the right.
        var body = ParseOr();
        if (!Check(TokenType.If)) return body;
        Advance();
        var cond = ParseOr();
        Expect(TokenType.Else);
        var orElse = ParseConditional();
        return new ConditionalExpr(body.Line, body, cond, orElse);
    }

    private Expr ParseOr()
    {
        var left = ParseAnd();
        while (Check(TokenType.Or))
        {
            var op = Advance();
            left = new BoolOpExpr(op.Line, TokenType.Or, left, ParseAnd());
        }

        return left;
    }

    private Expr ParseAnd()
    {
        var left = ParseNot();
        while (Check(TokenType.And))
        {
            var op = Advance();
            left = new BoolOpExpr(op.Line, TokenType.And, left, ParseNot());
        }

        return left;
    }

    private Expr ParseNot()
    {
        if (Check(TokenType.Not))
        {
            var op = Advance();
            // not recurses into itself, so not not x works, and it binds looser than comparisons:
            // not a < b means not (a < b).
            return new UnaryExpr(op.Line, TokenType.Not, ParseNot());
        }

        return ParseComparison();
    }

    private static readonly TokenType[] CompareOps =
        { TokenType.Lt, TokenType.Le, TokenType.Gt, TokenType.Ge, TokenType.Eq, TokenType.Ne };

    private Expr ParseComparison()
    {
        var first = ParseAddSub();
        if (!CompareOps.Contains(Current.Type)) return first;

        // Operands are kept in one flat list rather than nested nodes, so a < b < c keeps Python's
        // chained meaning instead of comparing (a < b) with c.
        var rest = new List<(TokenType, Expr)>();
        while (CompareOps.Contains(Current.Type))
        {
            var op = Advance();
            rest.Add((op.Type, ParseAddSub()));
        }

        return new CompareExpr(first.Line, first, rest);
    }

    private Expr ParseAddSub()
    {
        var left = ParseMulDiv();
        while (Check(TokenType.Plus) || Check(TokenType.Minus))
        {
            var op = Advance();
            left = new BinaryExpr(op.Line, op.Type, left, ParseMulDiv());
        }

        return left;
    }

    private Expr ParseMulDiv()
    {
        var left = ParseUnary();
        while (Check(TokenType.Star) || Check(TokenType.Slash) || Check(TokenType.DoubleSlash) ||
               Check(TokenType.Percent))
        {
            var op = Advance();
            left = new BinaryExpr(op.Line, op.Type, left, ParseUnary());
        }

        return left;
    }

    private Expr ParseUnary()
    {
        if (Check(TokenType.Minus) || Check(TokenType.Plus))
        {
            var op = Advance();
            // Unary sign sits above ** in the call chain, so -2 ** 2 parses as -(2 ** 2) = -4.
            return new UnaryExpr(op.Line, op.Type, ParseUnary());
        }

        return ParsePower();
    }

    private Expr ParsePower()
    {
        var b = ParseAtom();
        if (Check(TokenType.Power))
        {
            var op = Advance();
            // The right operand comes from ParseUnary, so 2 ** -1 is accepted and 2 ** 3 ** 2
            // nests to the right as 2 ** 9 = 512.
            return new BinaryExpr(op.Line, TokenType.Power, b, ParseUnary()); // 우결합
        }

        return b;
    }

    private Expr ParseAtom()
    {
        var t = Current;
        switch (t.Type)
        {
            case TokenType.Number:
                Advance();
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                return new NumberExpr(t.Line, double.Parse(t.Text, System.Globalization.CultureInfo.InvariantCulture));

            case TokenType.True:
                Advance();
                return new BoolExpr(t.Line, true);
            case TokenType.False:
                Advance();
                return new BoolExpr(t.Line, false);
            case TokenType.None:
                Advance();
                return new NoneExpr(t.Line);

            case TokenType.LParen:
            {
                Advance();
                var inner = ParseExpr();
                Expect(TokenType.RParen);
                return inner;
            }

            case TokenType.Name:
            {
                Advance();
                var name = t.Text;
                // self.name(...) is reduced to a plain call of name, so self.trade(x) and trade(x)
                // build the same CallExpr. Bare self, or self.name without parentheses, is a
                // syntax error.
                if (name == "self")
                {
                    // self.함수( — 함수 이름만 남긴다
                    Expect(TokenType.Dot);
                    name = Expect(TokenType.Name).Text;
                    if (!Check(TokenType.LParen))
                        throw new DslSyntaxException("self 는 self.함수() 형태만 허용합니다", t.Line, t.Col);
                }

                if (Match(TokenType.LParen))
                {
                    var args = new List<Expr>();
                    // An empty argument list is allowed; otherwise arguments are comma separated,
                    // and a trailing comma fails in ParseExpr on the closing parenthesis.
                    if (!Check(TokenType.RParen))
                    {
                        args.Add(ParseExpr());
                        while (Match(TokenType.Comma)) args.Add(ParseExpr());
                    }

                    Expect(TokenType.RParen);
                    return new CallExpr(t.Line, name, args);
                }

                return new NameExpr(t.Line, name);
            }

            default:
                throw new DslSyntaxException($"식이 필요한데 '{t.Text}' 를 만났습니다", t.Line, t.Col);
        }
    }
}
