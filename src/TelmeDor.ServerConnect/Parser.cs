/*
 * Evaluates the {{expressions}} in action options. Parse walks a token and evaluates every string:
 * a string that is exactly one {{expression}} becomes the value with its JSON type, any other text
 * gets each value inserted. An expression is split into tokens (TokenType), read by recursive
 * descent with JavaScript precedence into Operations thunks, and run against App.Current.Scope.
 * A method call value.name(a, b) calls the formatter registered as "name_3" with (value, a, b).
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace TelmeDor.ServerConnect
{
    /// <summary>
    /// One instance reads one expression: the constructor tokenizes it, and the reader methods
    /// advance pos through the tokens, building a tree of Operations thunks that runs only when
    /// Evaluate asks for its value.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Value holds the raw text for numbers, names and operators, the unescaped content for
        /// strings, and the pattern between the slashes for regexps.
        /// </summary>
        class Token
        {
            public TokenType Type;
            public string Value;
        }

        /// <summary>
        /// The lazy match lets the first }} end an expression, so '{{a}} and {{b}}' gives two
        /// matches; Singleline lets an expression span lines.
        /// </summary>
        static readonly Regex Expressions = new Regex(@"\{\{(.*?)\}\}", RegexOptions.Singleline);
        /// <summary>
        /// \G pins each match to the index passed to Match; it reads 12, .5 and 1.5e3, and from 1.
        /// it takes only the 1.
        /// </summary>
        static readonly Regex NumberPattern = new Regex(@"\G(\d*\.)?\d+([eE][+-]?\d+)?");
        static readonly Regex NamePattern = new Regex(@"\G[\w$]+");
        /// <summary>
        /// Backslash escapes, including \/, stay inside the captured body; trailing flags are
        /// consumed and dropped.
        /// </summary>
        static readonly Regex RegexpPattern = new Regex(@"\G/((?:\\.|[^\\/])*)/[gimsuy]*");

        /// <summary>
        /// Order matters: the tokenizer takes the first entry that matches, so longer operators
        /// come before their prefixes and a===b yields === rather than == followed by =.
        /// </summary>
        static readonly string[] Operators = { "===", "!==", ">>>", "==", "!=", "<=", ">=", "<<", ">>", "&&", "||",
            "<", ">", "+", "-", "*", "/", "%", "!", "~", "&", "|", "^", "?", ":", ",", ".", "(", ")", "[", "]", "{", "}" };

        List<Token> tokens;
        /// <summary>
        /// Index of the next unread token.
        /// </summary>
        int pos;

        Parser(string expression)
        {
            tokens = Tokenize(expression);
        }

        /// <summary>
        /// A copy of the token with every string evaluated; null stays null.
        /// </summary>
        public static T Parse<T>(T token) where T : JToken
        {
            // The result must fit T; an object input always comes back as a new JObject.
            return (T)ParseToken(token);
        }

        /// <summary>
        /// The text with the value of each {{expression}} inserted, null as empty text.
        /// </summary>
        public static string ParseTemplate(string template)
        {
            // Each expression is evaluated on its own and written as text, e.g. 'Hi {{name}}' with
            // name holding 'Ann' gives 'Hi Ann', and an object value is inserted as JSON.
            return Expressions.Replace(template, m => Operations.ToText(Evaluate(m.Groups[1].Value)));
        }

        /// <summary>
        /// The value of one expression (without braces); C# null when it is null or undefined.
        /// </summary>
        public static JToken Evaluate(string expression)
        {
            Parser parser = new Parser(expression);
            object result = parser.Expression();
            // The whole token list must be used: 'a b' parses a, then fails on b.
            if (parser.pos < parser.tokens.Count)
            {
                throw new Exception("Unexpected '" + parser.tokens[parser.pos].Value + "' in expression " + expression);
            }
            // Scope lookups and formatter calls happen only here, when the finished thunk tree is
            // run.
            return Operations.Value(result);
        }

        static JToken ParseToken(JToken token)
        {
            if (token == null)
            {
                return null;
            }
            switch (token.Type)
            {
                case JTokenType.Object:
                    JObject obj = new JObject();
                    // Building new containers leaves the input token untouched.
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        obj[property.Name] = ParseToken(property.Value);
                    }
                    return obj;
                case JTokenType.Array:
                    return new JArray(token.Select(ParseToken).ToArray());
                case JTokenType.String:
                    string text = (string)token;
                    MatchCollection matches = Expressions.Matches(text);
                    if (matches.Count == 0)
                    {
                        return token.DeepClone();
                    }
                    // Only a string that is one expression and nothing else keeps the value's JSON
                    // type: '{{1+1}}' gives the integer 2, while 'x{{1+1}}' gives the string 'x2'.
                    if (matches.Count == 1 && matches[0].Length == text.Length)
                    {
                        // A C# null result becomes a JSON null token.
                        return Evaluate(matches[0].Groups[1].Value) ?? JValue.CreateNull();
                    }
                    return new JValue(ParseTemplate(text));
                default:
                    // Numbers, booleans and other non-string values are copied unchanged.
                    return token.DeepClone();
            }
        }

        #region Tokenizer

        static List<Token> Tokenize(string expr)
        {
            List<Token> list = new List<Token>();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    // A string closes only at the quote it opened with, so a double-quoted string
                    // may hold a single quote without an escape.
                    for (i++; i < expr.Length && expr[i] != c; i++)
                    {
                        if (expr[i] == '\\' && i + 1 < expr.Length)
                        {
                            i++;
                            // Besides n, r, t and u, an escaped character stands for itself, so \'
                            // gives ' and \\ gives one backslash.
                            switch (expr[i])
                            {
                                case 'n': sb.Append('\n'); break;
                                case 'r': sb.Append('\r'); break;
                                case 't': sb.Append('\t'); break;
                                case 'u':
                                    // Exactly four hex digits follow the u; fewer than four
                                    // characters left makes Substring throw.
                                    sb.Append((char)int.Parse(expr.Substring(i + 1, 4), NumberStyles.HexNumber));
                                    i += 4;
                                    break;
                                default: sb.Append(expr[i]); break;
                            }
                        }
                        else
                        {
                            sb.Append(expr[i]);
                        }
                    }
                    // Reaching the end without the closing quote, including after a final lone
                    // backslash, is an error.
                    if (i >= expr.Length)
                    {
                        throw new Exception("Unterminated string in expression " + expr);
                    }
                    i++;
                    list.Add(new Token { Type = TokenType.String, Value = sb.ToString() });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < expr.Length && char.IsDigit(expr[i + 1])))
                {
                    Match m = NumberPattern.Match(expr, i);
                    list.Add(new Token { Type = TokenType.Number, Value = m.Value });
                    i += m.Length;
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    Match m = NamePattern.Match(expr, i);
                    i += m.Length;
                    // Whitespace between a name and '(' is skipped, so 'fmt (x)' still marks fmt
                    // as a Method; Postfix and Primary use this mark to tell calls from lookups.
                    int next = i;
                    while (next < expr.Length && char.IsWhiteSpace(expr[next])) next++;
                    bool method = next < expr.Length && expr[next] == '(';
                    list.Add(new Token { Type = method ? TokenType.Method : TokenType.Identifier, Value = m.Value });
                }
                else if (c == '/' && !(list.Count > 0 && IsOperand(list[list.Count - 1])))
                {
                    Match m = RegexpPattern.Match(expr, i);
                    if (!m.Success)
                    {
                        throw new Exception("Unterminated regexp in expression " + expr);
                    }
                    list.Add(new Token { Type = TokenType.Regexp, Value = m.Groups[1].Value });
                    i += m.Length;
                }
                else
                {
                    // Ordinal comparison of the operator text at position i; the order of
                    // Operators makes the first match the longest one.
                    string op = Operators.FirstOrDefault(o => String.CompareOrdinal(expr, i, o, 0, o.Length) == 0);
                    if (op == null)
                    {
                        throw new Exception("Unexpected character '" + c + "' in expression " + expr);
                    }
                    list.Add(new Token { Type = OperatorType(op), Value = op });
                    i += op.Length;
                }
            }
            return list;
        }

        /// <summary>
        /// Tokens that can end a value, used only to choose between division and a regexp.
        /// </summary>
        static bool IsOperand(Token token)
        {
            return token.Type == TokenType.Number || token.Type == TokenType.String || token.Type == TokenType.Identifier ||
                token.Type == TokenType.RightParen || token.Type == TokenType.RightBracket || token.Type == TokenType.RightCurly;
        }

        static TokenType OperatorType(string op)
        {
            switch (op)
            {
                case "{": return TokenType.LeftCurly;
                case "}": return TokenType.RightCurly;
                case "(": return TokenType.LeftParen;
                case ")": return TokenType.RightParen;
                case "[": return TokenType.LeftBracket;
                case "]": return TokenType.RightBracket;
                case ".": return TokenType.Period;
                case ",": return TokenType.Comma;
                case ":": return TokenType.Colon;
                case "?": return TokenType.Question;
                case "+": case "-": return TokenType.Additive;
                case "*": case "/": case "%": return TokenType.Multiplicative;
                case "==": case "!=": case "===": case "!==": return TokenType.Equality;
                case "<": case ">": case "<=": case ">=": return TokenType.Relational;
                case "&&": return TokenType.LogicalAnd;
                case "||": return TokenType.LogicalOr;
                case "!": return TokenType.LogicalNot;
                case "&": return TokenType.BitwiseAnd;
                case "|": return TokenType.BitwiseOr;
                case "^": return TokenType.BitwiseXor;
                case "~": return TokenType.BitwiseNot;
                // Among the strings in Operators, only <<, >> and >>> reach here.
                default: return TokenType.BitwiseShift;
            }
        }

        #endregion

        #region Expression reader

        Token Peek(TokenType type)
        {
            // Looks without consuming; null at the end or on another type, so the reader can test
            // for optional tokens.
            return pos < tokens.Count && tokens[pos].Type == type ? tokens[pos] : null;
        }

        Token Next()
        {
            if (pos >= tokens.Count)
            {
                throw new Exception("Unexpected end of expression");
            }
            return tokens[pos++];
        }

        void Expect(TokenType type)
        {
            Token token = Next();
            if (token.Type != type)
            {
                throw new Exception("Unexpected '" + token.Value + "' in expression");
            }
        }

        object Expression()
        {
            object test = Binary(0);
            // Both branches are full expressions, so ?: nests to the right: a ? b : c ? d : e
            // reads as a ? b : (c ? d : e). The test comes from Binary(0), so a || b ? c : d tests
            // a || b.
            if (Peek(TokenType.Question) != null)
            {
                pos++;
                object then = Expression();
                Expect(TokenType.Colon);
                return Operations.Conditional(test, then, Expression());
            }
            return test;
        }

        // Binary operators from the loosest to the tightest binding.
        static readonly TokenType[] Levels = { TokenType.LogicalOr, TokenType.LogicalAnd, TokenType.BitwiseOr, TokenType.BitwiseXor,
            TokenType.BitwiseAnd, TokenType.Equality, TokenType.Relational, TokenType.BitwiseShift, TokenType.Additive, TokenType.Multiplicative };

        /// <summary>
        /// Each level reads its operands at the next, tighter level, so 1 + 2 * 3 gives 7; the loop
        /// folds to the left, so 1 - 2 - 3 is (1 - 2) - 3, giving -4.
        /// </summary>
        object Binary(int level)
        {
            if (level == Levels.Length)
            {
                return Unary();
            }
            object left = Binary(level + 1);
            Token op;
            while ((op = Peek(Levels[level])) != null)
            {
                pos++;
                left = BinaryOperation(op.Value, left, Binary(level + 1));
            }
            return left;
        }

        static object BinaryOperation(string op, object left, object right)
        {
            switch (op)
            {
                case "||": return Operations.Or(left, right);
                case "&&": return Operations.And(left, right);
                case "|": return Operations.BitwiseOr(left, right);
                case "^": return Operations.BitwiseXor(left, right);
                case "&": return Operations.BitwiseAnd(left, right);
                case "==": return Operations.Equal(left, right);
                case "!=": return Operations.NotEqual(left, right);
                case "===": return Operations.StrictEqual(left, right);
                case "!==": return Operations.StrictNotEqual(left, right);
                case "<": return Operations.Lt(left, right);
                case "<=": return Operations.Lte(left, right);
                case ">": return Operations.Gt(left, right);
                case ">=": return Operations.Gte(left, right);
                case "<<": return Operations.LeftShift(left, right);
                case ">>": return Operations.RightShift(left, right);
                case ">>>": return Operations.UnsignedRightShift(left, right);
                case "+": return Operations.Add(left, right);
                case "-": return Operations.Subtract(left, right);
                case "*": return Operations.Multiply(left, right);
                case "/": return Operations.Divide(left, right);
                // % is the only operator at these levels not matched above.
                default: return Operations.Modulo(left, right);
            }
        }

        object Unary()
        {
            // Prefix operators recurse so they stack, as in !!x and - -1, and they apply after
            // Postfix, so -a.b negates a.b.
            if (Peek(TokenType.LogicalNot) != null)
            {
                pos++;
                return Operations.Not(Unary());
            }
            if (Peek(TokenType.BitwiseNot) != null)
            {
                pos++;
                return Operations.BitwiseNot(Unary());
            }
            Token sign = Peek(TokenType.Additive);
            if (sign != null)
            {
                pos++;
                return sign.Value == "-" ? Operations.Negate(Unary()) : Operations.Plus(Unary());
            }
            return Postfix(Primary());
        }

        object Postfix(object value)
        {
            // Loops so chains like a.b[0].fmt(x) are read left to right, each step wrapping the
            // value built so far.
            while (true)
            {
                if (Peek(TokenType.Period) != null)
                {
                    pos++;
                    Token name = Next();
                    if (name.Type == TokenType.Method)
                    {
                        // The value left of the period becomes the formatter's first argument.
                        value = Call(value, name.Value, Arguments());
                    }
                    else if (name.Type == TokenType.Identifier)
                    {
                        // A name after the period is a string key, so a.b is the same lookup as
                        // a['b'].
                        value = Member(value, new JValue(name.Value));
                    }
                    else
                    {
                        throw new Exception("Unexpected '" + name.Value + "' after '.'");
                    }
                }
                else if (Peek(TokenType.LeftBracket) != null)
                {
                    pos++;
                    object key = Expression();
                    Expect(TokenType.RightBracket);
                    value = Member(value, key);
                }
                else
                {
                    return value;
                }
            }
        }

        List<object> Arguments()
        {
            List<object> args = new List<object>();
            Expect(TokenType.LeftParen);
            // An empty list () is allowed and a comma must come between arguments; a trailing one,
            // as in f(a,), fails when Primary meets ')', and running out of tokens fails inside
            // Next.
            while (Peek(TokenType.RightParen) == null)
            {
                if (args.Count > 0)
                {
                    Expect(TokenType.Comma);
                }
                args.Add(Expression());
            }
            pos++;
            return args;
        }

        object Primary()
        {
            Token token = Next();
            switch (token.Type)
            {
                case TokenType.Number:
                    long l;
                    // NumberStyles.None accepts digits only, so 1.5, 1e3 and digit strings too
                    // large for a long become Float tokens; 1e3 gives Float 1000, not Integer.
                    if (long.TryParse(token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out l))
                    {
                        return new JValue(l);
                    }
                    return new JValue(double.Parse(token.Value, CultureInfo.InvariantCulture));
                case TokenType.String:
                case TokenType.Regexp:
                    // A regexp becomes a plain string holding its pattern.
                    return new JValue(token.Value);
                case TokenType.Identifier:
                    switch (token.Value)
                    {
                        case "true": return new JValue(true);
                        case "false": return new JValue(false);
                        // C# null passes through Operations.Value unchanged.
                        case "null": return null;
                    }
                    string name = token.Value;
                    // The name is captured in a thunk, so the scope is read each time the value is
                    // asked for, not while parsing.
                    return new Func<Object>(() => App.Current.Scope.Get(name));
                case TokenType.Method:
                    // A call without a target passes C# null as the first argument, so f() looks
                    // for the formatter f_1.
                    return Call(null, token.Value, Arguments());
                case TokenType.LeftParen:
                    object inner = Expression();
                    Expect(TokenType.RightParen);
                    return inner;
                case TokenType.LeftBracket:
                    List<object> items = new List<object>();
                    while (Peek(TokenType.RightBracket) == null)
                    {
                        if (items.Count > 0)
                        {
                            Expect(TokenType.Comma);
                        }
                        items.Add(Expression());
                    }
                    pos++;
                    // Items are evaluated when the thunk runs, and null items become JSON null so
                    // positions are kept; each run builds a new JArray.
                    return new Func<Object>(() => new JArray(items.Select(o => Operations.Value(o) ?? JValue.CreateNull()).ToArray()));
                case TokenType.LeftCurly:
                    List<KeyValuePair<string, object>> props = new List<KeyValuePair<string, object>>();
                    while (Peek(TokenType.RightCurly) == null)
                    {
                        if (props.Count > 0)
                        {
                            Expect(TokenType.Comma);
                        }
                        // Any token's text serves as the key, so {a: 1}, {'a b': 1} and {1: 2} all
                        // work.
                        string key = Next().Value;
                        Expect(TokenType.Colon);
                        props.Add(new KeyValuePair<string, object>(key, Expression()));
                    }
                    pos++;
                    return new Func<Object>(() =>
                    {
                        JObject obj = new JObject();
                        foreach (var prop in props)
                        {
                            // A repeated key keeps the last value.
                            obj[prop.Key] = Operations.Value(prop.Value) ?? JValue.CreateNull();
                        }
                        return obj;
                    });
                default:
                    throw new Exception("Unexpected '" + token.Value + "' in expression");
            }
        }

        static object Member(object target, object key)
        {
            return new Func<Object>(() =>
            {
                // The key is turned into text first, so a[0] and a['0'] read the same element.
                JToken value = Operations.Value(target), k = Operations.Value(key);
                string name = Operations.ToText(k);
                if (value is JObject)
                {
                    // A missing property gives null.
                    return value[name];
                }
                if (value is JArray)
                {
                    JArray array = (JArray)value;
                    int index;
                    if (int.TryParse(name, out index))
                    {
                        // An index outside the array, negative or too large, gives null rather
                        // than an error.
                        return index >= 0 && index < array.Count ? array[index] : null;
                    }
                    // Other keys on an array, apart from length, give null; on a string only
                    // length is known, and any other target gives null.
                    return name == "length" ? new JValue(array.Count) : null;
                }
                if (value != null && value.Type == JTokenType.String && name == "length")
                {
                    return new JValue(((string)value).Length);
                }
                return null;
            });
        }

        /// <summary>
        /// Calls the formatter with the value and the arguments, JSON nulls passed as C# null.
        /// </summary>
        static object Call(object target, string name, List<object> args)
        {
            return new Func<Object>(() =>
            {
                // The formatter is looked up on each evaluation by name plus the argument count
                // including the target; the error message counts only the explicit arguments.
                MethodInfo formatter = App.GetFormatter(name + "_" + (args.Count + 1));
                if (formatter == null)
                {
                    throw new Exception("Formatter " + name + " with " + args.Count + " argument(s) doesn't exist");
                }
                object[] values = new[] { target }.Concat(args).Select(o =>
                {
                    JToken v = Operations.Value(o);
                    return Operations.IsNull(v) ? null : (object)v;
                }).ToArray();
                try
                {
                    // Invoke with a null target calls a static method; the result must be a JToken
                    // or null, or the cast throws.
                    return (JToken)formatter.Invoke(null, values);
                }
                catch (TargetInvocationException e)
                {
                    // Rethrowing the inner exception lets callers see the formatter's own error
                    // instead of the reflection wrapper.
                    throw e.InnerException;
                }
            });
        }

        #endregion
    }
}
