/*
 * Lists the DSL's token kinds: numbers and names, keywords, operators, punctuation, the Newline,
 * Indent and Dedent layout markers, and EndOfFile.
 */
namespace TaldeTo.Engine.Dsl;

public enum TokenType
{
    Number,
    Name,
    True,
    False,
    None,
    If,
    Elif,
    Else,
    Not,
    And,
    Or,
    Pass,
    Plus,
    Minus,
    Star,
    Slash,
    DoubleSlash,
    Percent,
    Power,
    Lt,
    Le,
    Gt,
    Ge,
    Eq,
    Ne,
    Assign,
    LParen,
    RParen,
    Comma,
    Colon,
    Dot,
    Newline,
    Indent,
    Dedent,
    EndOfFile,
}
