/*
 * Turns strategy source into a flat token list, one physical line at a time, ending with
 * EndOfFile. Leading spaces are measured against a stack of open indentation levels to emit Indent
 * and Dedent tokens, and each non-blank line ends in a Newline token, which is the layout the
 * parser's blocks expect. Unsupported Python words and any identifier containing a double
 * underscore are rejected here with a DslSyntaxException giving a 1-based line and column.
 */
namespace TaldeTo.Engine.Dsl;

/// <summary>파이썬 부분집합 전략 파일을 토큰화한다. 들여쓰기는 Indent/Dedent 토큰으로 변환한다.</summary>
public static class Lexer
{
    private static readonly Dictionary<string, TokenType> Keywords = new()
    {
        ["if"] = TokenType.If,
        ["elif"] = TokenType.Elif,
        ["else"] = TokenType.Else,
        ["not"] = TokenType.Not,
        ["and"] = TokenType.And,
        ["or"] = TokenType.Or,
        ["True"] = TokenType.True,
        ["False"] = TokenType.False,
        ["None"] = TokenType.None,
        ["pass"] = TokenType.Pass
    };

    /// <summary>
    /// These are valid identifiers that would name unsupported Python features, so meeting one
    /// stops tokenizing with an error instead of producing a Name.
    /// </summary>
    private static readonly HashSet<string> Forbidden = new()
    {
        "import", "def", "lambda", "for", "while", "class", "exec", "eval", "global", "nonlocal"
    };

    public static List<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        var indentStack = new Stack<int>();
        indentStack.Push(0);

        var lines = source.Replace("\r\n", "\n").Split('\n');
        for (var li = 0; li < lines.Length; li++)
        {
            var text = lines[li];

            // 들여쓰기 측정 (스페이스만 허용)
            var indent = 0;
            var pos = 0;
            for (; pos < text.Length && text[pos] == ' '; pos++) indent++;
            // A tab inside the indentation is rejected; the column is pos + 1 because positions
            // are 0-based.
            if (pos < text.Length && text[pos] == '\t')
                throw new DslSyntaxException("탭 들여쓰기는 지원하지 않습니다 (스페이스 사용)", li + 1, pos + 1);

            // 빈 줄·주석 줄은 들여쓰기에 영향 없음
            if (pos >= text.Length || text[pos] == '#') continue;

            // 들여쓰기 변화 처리
            if (indent > indentStack.Peek())
            {
                indentStack.Push(indent);
                tokens.Add(new Token(TokenType.Indent, "", li + 1, 1));
            }
            else
            {
                // Example: with levels [0, 4, 8] open, a line at indent 4 pops 8 and emits one
                // Dedent. A line at indent 2 pops 8 and 4, then fails because 2 matches no open
                // level.
                while (indent < indentStack.Peek())
                {
                    indentStack.Pop();
                    tokens.Add(new Token(TokenType.Dedent, "", li + 1, 1));
                }

                if (indent != indentStack.Peek())
                    throw new DslSyntaxException("들여쓰기가 맞지 않습니다", li + 1, 1);
            }

            TokenizeLine(text, pos, li + 1, tokens);
            // Blank and comment-only lines were skipped above, so they produce no Newline and
            // never split a block.
            tokens.Add(new Token(TokenType.Newline, "", li + 1, text.Length + 1));
        }

        // Closes the blocks still open at end of input, so every Indent has a matching Dedent
        // before EndOfFile.
        while (indentStack.Peek() > 0)
        {
            indentStack.Pop();
            tokens.Add(new Token(TokenType.Dedent, "", lines.Length, 1));
        }

        tokens.Add(new Token(TokenType.EndOfFile, "", lines.Length, 1));
        return tokens;
    }

    private static void TokenizeLine(string line, int pos, int lineNo, List<Token> tokens)
    {
        while (pos < line.Length)
        {
            var c = line[pos];
            if (c == ' ')
            {
                pos++;
                continue;
            }

            if (c == '#') return; // 줄 끝 주석

            var start = pos;

            // A number may start with a digit or with '.' followed by a digit, so .5 is a number
            // while a lone '.' becomes a Dot token.
            if (char.IsDigit(c) || (c == '.' && pos + 1 < line.Length && char.IsDigit(line[pos + 1])))
            {
                // 숫자: 12, 3.14, 1_000_000
                while (pos < line.Length && (char.IsDigit(line[pos]) || line[pos] == '.' || line[pos] == '_'))
                    pos++;
                // Underscores are dropped, so 1_000_000 reaches the parser as 1000000.
                tokens.Add(new Token(TokenType.Number, line[start..pos].Replace("_", ""), lineNo, start + 1));
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                while (pos < line.Length && (char.IsLetterOrDigit(line[pos]) || line[pos] == '_')) pos++;
                var word = line[start..pos];

                // __class__ 같은 내부 속성 이름 차단
                if (Forbidden.Contains(word) || word.Contains("__"))
                    throw new DslSyntaxException($"허용되지 않는 키워드입니다: '{word}'", lineNo, start + 1);

                // Keyword lookup is case-sensitive: True is a keyword, while true is an ordinary
                // name.
                tokens.Add(Keywords.TryGetValue(word, out var kw)
                    ? new Token(kw, word, lineNo, start + 1)
                    : new Token(TokenType.Name, word, lineNo, start + 1));
                continue;
            }

            (TokenType Type, int Len) op = c switch
            {
                '*' when Peek(line, pos + 1) == '*' => (TokenType.Power, 2),
                '*' => (TokenType.Star, 1),
                '/' when Peek(line, pos + 1) == '/' => (TokenType.DoubleSlash, 2),
                '/' => (TokenType.Slash, 1),
                '<' when Peek(line, pos + 1) == '=' => (TokenType.Le, 2),
                '<' => (TokenType.Lt, 1),
                '>' when Peek(line, pos + 1) == '=' => (TokenType.Ge, 2),
                '>' => (TokenType.Gt, 1),
                '=' when Peek(line, pos + 1) == '=' => (TokenType.Eq, 2),
                '=' => (TokenType.Assign, 1),
                '!' when Peek(line, pos + 1) == '=' => (TokenType.Ne, 2),
                '+' => (TokenType.Plus, 1),
                '-' => (TokenType.Minus, 1),
                '%' => (TokenType.Percent, 1),
                '(' => (TokenType.LParen, 1),
                ')' => (TokenType.RParen, 1),
                ',' => (TokenType.Comma, 1),
                ':' => (TokenType.Colon, 1),
                '.' => (TokenType.Dot, 1),
                _ => throw new DslSyntaxException($"허용되지 않는 문자입니다: '{c}'", lineNo, pos + 1)
            };

            tokens.Add(new Token(op.Type, line.Substring(pos, op.Len), lineNo, pos + 1));
            pos += op.Len;
        }
    }

    /// <summary>
    /// Returns '\0' past the end of the line, so the two-character operator checks can look one
    /// position ahead without a bounds test; '\0' matches none of them.
    /// </summary>
    private static char Peek(string line, int pos) => pos < line.Length ? line[pos] : '\0';
}
