namespace TaldeTo.Engine.Dsl;

/// <summary>
/// A lexical token.
/// </summary>
/// <param name="Type">Token kind.</param>
/// <param name="Text">Source text for this token.</param>
/// <param name="Line">Line number of the token.</param>
/// <param name="Col">Column number of the token.</param>
public readonly record struct Token(TokenType Type, string Text, int Line, int Col);
