using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Docker.Core.UpdateDownloader
{
    /// <summary>
    /// A condition on the Windows version, such as
    /// <c>[EditionID] != Home &amp;&amp; ([BuildNumber] &gt;= 19045 || [UBR] &gt; 1040)</c>.
    /// A comparison takes a [variable] on the left (BuildNumber, UBR, InstallationType, EditionID or
    /// Features) and a number, a word or a quoted text on the right, with ==, !=, &gt;=, &lt;=, &gt;
    /// or &lt;. Two numbers compare as numbers; anything else as text, ignoring case. Comparisons
    /// combine with &amp;&amp;, || (weaker), ! and parentheses. A malformed expression throws
    /// FormatException.
    /// </summary>
    public class WindowsOSVersionPredicate
    {
        /// <summary>
        /// Group 1 holds the token, and the whitespace around it is consumed. The two-character
        /// operators come before the one-character class, so "&gt;=" is never split into "&gt;" and
        /// "=". Quoted texts keep their quotes, and bare words may hold dots and hyphens, such as
        /// 10.0.
        /// </summary>
        private static readonly Regex Tokenizer = new Regex(@"\s*(\[\w+\]|==|!=|>=|<=|&&|\|\||[<>!()]|""[^""]*""|'[^']*'|[\w.\-]+)\s*", RegexOptions.Compiled);

        private readonly string _expression;
        private readonly List<string> _tokens = new List<string>();
        private readonly Func<WindowsOSVersion, bool> _predicate;
        private int _position;

        public WindowsOSVersionPredicate(string expression)
        {
            _expression = expression ?? throw new ArgumentNullException(nameof(expression));
            var at = 0;
            // Matches must follow on with no gap. The loop stops at the first character no
            // alternative accepts, such as a lone "=" or an unclosed quote.
            for (var match = Tokenizer.Match(expression); match.Success && match.Index == at; match = match.NextMatch())
            {
                _tokens.Add(match.Groups[1].Value);
                at += match.Length;
            }

            // Leftover text is rejected here. A whitespace-only expression fails at position 0. An
            // empty one passes this check and then fails with "unexpected end".
            if (at != expression.Length)
            {
                throw Error($"unexpected text at position {at}");
            }

            _predicate = ParseOr();
            // Trailing tokens after a complete expression, such as a stray ")", are rejected
            // rather than ignored.
            if (_position != _tokens.Count)
            {
                throw Error($"unexpected '{_tokens[_position]}'");
            }
        }

        /// <summary>Null for a missing or blank expression, which stands for no condition.</summary>
        public static WindowsOSVersionPredicate ParseOrNull(string expression) =>
            string.IsNullOrWhiteSpace(expression) ? null : new WindowsOSVersionPredicate(expression);

        public bool Match(WindowsOSVersion version) => _predicate(version);

        public override string ToString() => _expression;

        /// <summary>
        /// || is parsed above &amp;&amp;, so &amp;&amp; binds tighter: a || b &amp;&amp; c means a
        /// || (b &amp;&amp; c). Both are left-associative and short-circuit when evaluated.
        /// </summary>
        private Func<WindowsOSVersion, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Accept("||"))
            {
                // The operands are copied to locals so the closure captures them. Capturing the
                // reassigned left would make the lambda call itself.
                var l = left;
                var r = ParseAnd();
                left = v => l(v) || r(v);
            }

            return left;
        }

        private Func<WindowsOSVersion, bool> ParseAnd()
        {
            var left = ParseUnary();
            while (Accept("&&"))
            {
                var l = left;
                var r = ParseUnary();
                left = v => l(v) && r(v);
            }

            return left;
        }

        private Func<WindowsOSVersion, bool> ParseUnary()
        {
            if (Accept("!"))
            {
                // Recursing lets "!!" nest. A ! without parentheses negates only the next
                // comparison or parenthesised group.
                var operand = ParseUnary();
                return v => !operand(v);
            }

            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }

            return ParseComparison();
        }

        private Func<WindowsOSVersion, bool> ParseComparison()
        {
            var variable = Next();
            // Only the leading bracket is checked. Any token starting with "[" is a full [word],
            // so the Substring below strips both brackets.
            if (!variable.StartsWith("["))
            {
                throw Error($"expected a [variable] instead of '{variable}'");
            }

            var read = Variable(variable.Substring(1, variable.Length - 2));
            var op = Next();
            var value = Next();
            // A quoted token always has its closing quote, so the stripped value may be empty or
            // contain spaces and operator characters.
            if (value.StartsWith("\"") || value.StartsWith("'"))
            {
                value = value.Substring(1, value.Length - 2);
            }
            else if (value.StartsWith("[") || Array.IndexOf(new[] { "(", ")", "!", "&&", "||", "==", "!=", ">=", "<=", ">", "<" }, value) >= 0)
            {
                throw Error($"expected a value instead of '{value}'");
            }

            // Maps the sign of Compare's result to the operator, so all six share one comparison
            // path.
            Func<int, bool> test;
            switch (op)
            {
                case "==": test = c => c == 0; break;
                case "!=": test = c => c != 0; break;
                case ">=": test = c => c >= 0; break;
                case "<=": test = c => c <= 0; break;
                case ">": test = c => c > 0; break;
                case "<": test = c => c < 0; break;
                default: throw Error($"expected a comparison instead of '{op}'");
            }

            return v => test(Compare(read(v), value));
        }

        /// <summary>
        /// The comparison is numeric only when both sides parse as long. As numbers "9" &lt; "10",
        /// while as text "9" &gt; "10". "10.0" does not parse, so it compares as text. A null
        /// actual compares as empty text.
        /// </summary>
        private static int Compare(string actual, string expected) =>
            long.TryParse(actual, out var a) && long.TryParse(expected, out var e)
                ? a.CompareTo(e)
                : string.Compare(actual ?? "", expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Variable names are matched case-sensitively, and an unknown name fails when parsed, not
        /// when matched.
        /// </summary>
        private Func<WindowsOSVersion, string> Variable(string name)
        {
            switch (name)
            {
                // The numbers are turned into text here and parsed back by Compare.
                case "BuildNumber": return v => v.BuildNumber.ToString();
                case "UBR": return v => v.UBR.ToString();
                case "InstallationType": return v => v.InstallationType.ToString();
                case "EditionID": return v => v.EditionID;
                case "Features": return v => v.Features;
                default: throw Error($"unknown variable [{name}]");
            }
        }

        private bool Accept(string token)
        {
            if (_position < _tokens.Count && _tokens[_position] == token)
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Error($"expected '{token}'");
            }
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
            {
                throw Error("unexpected end");
            }

            return _tokens[_position++];
        }

        /// <summary>
        /// Every parse error carries the whole expression text.
        /// </summary>
        private FormatException Error(string message) => new FormatException($"Invalid OS condition \"{_expression}\": {message}");
    }
}
