namespace TaldeTo.Engine.Dsl;

/// <summary>DSL 실행 중 오류. 메시지 앞에 오류가 난 행 번호를 붙인다.</summary>
public sealed class DslRuntimeException : Exception
{
    /// <summary>
    /// The line number is placed in the message text, so callers read it from Message.
    /// </summary>
    public DslRuntimeException(string message, int line)
        : base($"{line}행: {message}")
    {
    }
}
