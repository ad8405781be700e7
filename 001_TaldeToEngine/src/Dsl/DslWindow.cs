namespace TaldeTo.Engine.Dsl;

/// <summary>DSL 소스의 함수 호출 인자에 등장하는 가장 큰 초 단위 윈도우를 계산한다.
/// 정수 리터럴 인자는 합산하고, 분봉 단위 함수("_1m"로 끝나거나 "분"/"Candle"로 시작)는 60을 곱해 초로 변환한다(3 ⇒ 180s).
/// 결과는 86400초(하루)로 절단한다. 파싱에 실패한 소스는 건너뛴다.</summary>
public static class DslWindow
{
    /// <summary><paramref name="sources"/>(조건/행동/진입조건 등) 중 가장 큰 윈도우(초). 힌트가 없으면 0.</summary>
    public static int MaxWindow(params string[] sources)
    {
        int max = 0;
        // Null or blank entries are skipped, so an empty array returns 0.
        foreach (string? src in sources)
        {
            if (string.IsNullOrWhiteSpace(src))
            {
                continue;
            }

            try
            {
                // One failing source only drops its own hints; windows already found from earlier
                // sources are kept.
                foreach (Stmt stmt in Parser.Parse(src))
                {
                    Walk(stmt, ref max);
                }
            }
            catch
            {
                // 파싱 실패는 무시 — 힌트가 없는 상태로 폴백.
            }
        }

        // The cap also limits sums of many capped literals in plain-second calls, which can pass
        // 86400.
        return Math.Min(max, 86400);
    }

    private static void Walk(Node node, ref int max)
    {
        switch (node)
        {
            case CallExpr c:
            {
                // 1 이상의 정수 리터럴 인자 값을 모두 합산한다.
                int w = 0;
                foreach (Expr a in c.Args)
                {
                    // Only whole numbers of at least 1 count; 2.5, 0 and negatives add nothing,
                    // and each literal is capped at 86400 before summing.
                    if (a is NumberExpr num && num.Value >= 1 && num.Value == Math.Floor(num.Value))
                    {
                        w += (int)Math.Min(num.Value, 86400);
                    }

                    // Arguments are walked as well, so a nested call's window can become the
                    // maximum on its own.
                    Walk(a, ref max);
                }

                // The check is ordinal and case-sensitive, so "candle" or "_1M" stay in seconds.
                if (c.Name.EndsWith("_1m", StringComparison.Ordinal) || c.Name.StartsWith('분')
                    || c.Name.StartsWith("Candle", StringComparison.Ordinal))
                {
                    // 분봉 단위 인자 ⇒ 초 단위로 환산(×60), 86400초 상한.
                    w = (int)Math.Min((long)w * 60L, 86400L);
                }

                if (w > max)
                {
                    max = w;
                }

                break;
            }

            case AssignStmt s:
                Walk(s.Value, ref max);
                break;
            case ExprStmt e:
                Walk(e.Value, ref max);
                break;
            case IfStmt i:
                foreach ((Expr cond, IReadOnlyList<Stmt> body) in i.Branches)
                {
                    Walk(cond, ref max);
                    foreach (Stmt b in body)
                    {
                        Walk(b, ref max);
                    }
                }

                if (i.ElseBody != null)
                {
                    foreach (Stmt b in i.ElseBody)
                    {
                        Walk(b, ref max);
                    }
                }

                break;
            case UnaryExpr u:
                Walk(u.Operand, ref max);
                break;
            case BinaryExpr b:
                Walk(b.Left, ref max);
                Walk(b.Right, ref max);
                break;
            case BoolOpExpr b:
                Walk(b.Left, ref max);
                Walk(b.Right, ref max);
                break;
            case CompareExpr c:
                Walk(c.First, ref max);
                foreach ((TokenType _, Expr e) in c.Rest)
                {
                    Walk(e, ref max);
                }

                break;
            case ConditionalExpr c:
                Walk(c.Body, ref max);
                Walk(c.Cond, ref max);
                Walk(c.OrElse, ref max);
                break;
        }
    }
}
