/*
 * Runs a parsed strategy by walking its statement and expression nodes with Python-like value
 * rules: numbers are doubles, True and False act as 1 and 0 in arithmetic, and None is the DslNone
 * singleton. Assignments write into Locals, while names not found there and every call go to the
 * IDslContext, so functions and market values live outside the interpreter. Nothing clears Locals,
 * so values assigned in one Execute call stay visible in the next on the same instance.
 */
namespace TaldeTo.Engine.Dsl;

/// <summary>트리 워킹 인터프리터. DSL 환경을 모르는 채로 <see cref="IDslContext"/> 만 사용.</summary>
public sealed class Interpreter
{
    private readonly IDslContext _context;
    /// <summary>
    /// A local hides a context variable of the same name, because ResolveName looks here first.
    /// </summary>
    public Dictionary<string, object> Locals { get; } = new();

    public Interpreter(IDslContext context)
    {
        _context = context;
    }

    public void Execute(IReadOnlyList<Stmt> program)
    {
        foreach (var stmt in program) ExecuteStmt(stmt);
    }

    private void ExecuteStmt(Stmt stmt)
    {
        switch (stmt)
        {
            case AssignStmt a: Locals[a.Name] = Evaluate(a.Value); break;
            case ExprStmt e: Evaluate(e.Value); break; // self.trade(…) 등
            case IfStmt i:
                // The first truthy condition runs its body, and the return leaves the whole
                // statement, so later elif branches and the else body are skipped.
                foreach (var (cond, body) in i.Branches)
                    if (Truthy(Evaluate(cond)))
                    {
                        Execute(body);
                        return;
                    }

                if (i.ElseBody != null) Execute(i.ElseBody);
                break;
            case PassStmt:
                break;
        }
    }

    public object Evaluate(Expr expr)
    {
        return expr switch
        {
            NumberExpr n => n.Value,
            BoolExpr b => b.Value,
            NoneExpr => DslNone.Value,
            NameExpr name => ResolveName(name),
            CallExpr c => EvalCall(c),
            UnaryExpr u => EvalUnary(u),
            BinaryExpr b2 => EvalBinary(b2),
            BoolOpExpr bo => EvalBoolOp(bo),
            CompareExpr cmp => EvalCompare(cmp),
            ConditionalExpr t => Truthy(Evaluate(t.Cond)) ? Evaluate(t.Body) : Evaluate(t.OrElse),
            _ => throw new DslRuntimeException("알 수 없는 식", expr.Line)
        };
    }

    private object EvalCall(CallExpr call)
    {
        var args = new object[call.Args.Count];
        // Arguments are evaluated left to right before the context sees the call, so it only
        // receives finished values.
        for (var k = 0; k < call.Args.Count; k++) args[k] = Evaluate(call.Args[k]);
        return _context.CallFunction(call.Name, args, call.Line);
    }

    private object ResolveName(NameExpr name)
    {
        if (Locals.TryGetValue(name.Name, out var v)) return v;
        if (_context.TryGetVariable(name.Name, out v)) return v;
        throw new DslRuntimeException($"정의되지 않은 이름: '{name.Name}'", name.Line);
    }

    private object EvalUnary(UnaryExpr u)
    {
        var v = Evaluate(u.Operand);
        return u.Op switch
        {
            TokenType.Not => !Truthy(v),
            TokenType.Minus => -Num(v, u.Line),
            TokenType.Plus => Num(v, u.Line),
            _ => throw new DslRuntimeException("알 수 없는 단항 연산", u.Line)
        };
    }

    private object EvalBinary(BinaryExpr b)
    {
        var l = Num(Evaluate(b.Left), b.Line);
        var r = Num(Evaluate(b.Right), b.Line);
        // Both operands go through Num first, so True + 1 is 2 and None + 1 raises. Floor division
        // rounds toward negative infinity: -7 // 2 is Math.Floor(-3.5) = -4.
        return b.Op switch
        {
            TokenType.Plus => l + r,
            TokenType.Minus => l - r,
            TokenType.Star => l * r,
            TokenType.Slash => r == 0
                ? throw new DslRuntimeException("0 으로 나눌 수 없습니다", b.Line)
                : l / r,
            TokenType.DoubleSlash => r == 0
                ? throw new DslRuntimeException("0 으로 나눌 수 없습니다", b.Line)
                : Math.Floor(l / r),
            TokenType.Percent => PyMod(l, r, b.Line),
            TokenType.Power => Math.Pow(l, r),
            _ => throw new DslRuntimeException("알 수 없는 이항 연산", b.Line)
        };
    }

    /// <summary>Python 의 부동소수점 % 연산 (결과의 부호는 나누는 수를 따른다).</summary>
    private static double PyMod(double l, double r, int line)
    {
        if (r == 0) throw new DslRuntimeException("0 으로 나눌 수 없습니다", line);
        var m = l % r;
        // C# % keeps the dividend's sign, and shifting by r gives Python's result. For -7 % 3, C#
        // gives -1, the signs differ, and -1 + 3 = 2. For 7 % -3, the result is 1 + -3 = -2.
        if (m != 0 && (m < 0) != (r < 0)) m += r;
        return m;
    }

    private object EvalBoolOp(BoolOpExpr b)
    {
        var left = Evaluate(b.Left);
        // As in Python, and/or return an operand rather than a bool and evaluate the right side
        // only when needed: 0 or 5 yields 5, and 0 and f() yields 0 without calling f.
        if (b.Op == TokenType.And) return Truthy(left) ? Evaluate(b.Right) : left;
        return Truthy(left) ? left : Evaluate(b.Right);
    }

    private object EvalCompare(CompareExpr c)
    {
        var left = Evaluate(c.First);
        // A chain a < b < c is checked pair by pair, with each right operand becoming the next
        // left; the first false pair returns before later operands are evaluated.
        foreach (var (op, exprRight) in c.Rest)
        {
            var right = Evaluate(exprRight);
            // == and != compare a value that is not a number (None, text) as it is, as Python does.
            if (op is TokenType.Eq or TokenType.Ne && (left is not (double or bool) || right is not (double or bool)))
            {
                if (Equals(left, right) != (op == TokenType.Eq)) return false;
                left = right;
                continue;
            }
            var a = Num(left, c.Line);
            var b = Num(right, c.Line);
            var ok = op switch
            {
                TokenType.Lt => a < b,
                TokenType.Le => a <= b,
                TokenType.Gt => a > b,
                TokenType.Ge => a >= b,
                TokenType.Eq => a == b,
                TokenType.Ne => a != b,
                _ => throw new DslRuntimeException("알 수 없는 비교 연산", c.Line)
            };
            if (!ok) return false;
            left = right;
        }

        return true;
    }

    /// <summary>
    /// Only False, 0 and None are false; any other value, including objects returned by the
    /// context, counts as true.
    /// </summary>
    public static bool Truthy(object v) =>
        v switch
        {
            bool b => b,
            double d => d != 0,
            DslNone => false,
            _ => true
        };

    public static double Num(object v, int line) =>
        v switch
        {
            double d => d,
            bool b => b ? 1.0 : 0.0,
            _ => throw new DslRuntimeException("숫자가 필요합니다", line)
        };
}

public sealed class DslNone
{
    /// <summary>
    /// The only None instance: the constructor is private and Equals is not overridden, so
    /// reference equality makes None == None true.
    /// </summary>
    public static readonly DslNone Value = new();

    private DslNone()
    {
    }
}
