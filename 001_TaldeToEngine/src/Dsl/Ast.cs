namespace TaldeTo.Engine.Dsl;

/// <summary>DSL 구문 트리. 모든 노드는 오류 보고용 원본 행 번호를 갖는다.</summary>
public abstract record Node(int Line);

public abstract record Stmt(int Line) : Node(Line);

public abstract record Expr(int Line) : Node(Line);

// ── 문장 ────────────────────────────────────────────

public sealed record AssignStmt(int Line, string Name, Expr Value) : Stmt(Line);

public sealed record ExprStmt(int Line, Expr Value) : Stmt(Line);

/// <summary>if / elif 분기를 소스 순서대로 담고, else 가 없으면 ElseBody 는 null.</summary>
public sealed record IfStmt(int Line, IReadOnlyList<(Expr Cond, IReadOnlyList<Stmt> Body)> Branches,
    IReadOnlyList<Stmt>? ElseBody) : Stmt(Line);

public sealed record PassStmt(int Line) : Stmt(Line);

// ── 표현식 ──────────────────────────────────────────

public sealed record NumberExpr(int Line, double Value) : Expr(Line);

public sealed record BoolExpr(int Line, bool Value) : Expr(Line);

public sealed record NoneExpr(int Line) : Expr(Line);

public sealed record NameExpr(int Line, string Name) : Expr(Line);

public sealed record CallExpr(int Line, string Name, IReadOnlyList<Expr> Args) : Expr(Line);

public sealed record UnaryExpr(int Line, TokenType Op, Expr Operand) : Expr(Line);

public sealed record BinaryExpr(int Line, TokenType Op, Expr Left, Expr Right) : Expr(Line);

/// <summary>and / or — Op 은 TokenType.And 또는 TokenType.Or.</summary>
public sealed record BoolOpExpr(int Line, TokenType Op, Expr Left, Expr Right) : Expr(Line);

/// <summary>연쇄 비교 a &lt; b &lt;= c — First 다음에 (연산자, 피연산자) 쌍이 이어진다.</summary>
public sealed record CompareExpr(int Line, Expr First, IReadOnlyList<(TokenType Op, Expr Right)> Rest) : Expr(Line);

/// <summary>Body if Cond else OrElse</summary>
public sealed record ConditionalExpr(int Line, Expr Body, Expr Cond, Expr OrElse) : Expr(Line);
