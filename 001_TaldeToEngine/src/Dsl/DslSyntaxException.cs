namespace TaldeTo.Engine.Dsl;

/// <summary>
/// 전략 파일 문법 오류.
/// </summary>
public sealed class DslSyntaxException(string message, int line, int col) : Exception($"{line}행 {col}열: {message}")
{
    /// <summary>
    /// Line and Col are 1-based; both also appear in Message.
    /// </summary>
    public int Line { get; } = line;
    public int Col { get; } = col;
}
