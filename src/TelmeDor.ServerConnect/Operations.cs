/*
 * The operators of the expression language, with JavaScript meaning. Each takes its operands as
 * JTokens or as Func<Object> thunks that give a JToken, and returns a Func<Object> that computes the
 * result when called, so && || and ?: evaluate only the operand they need.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace TelmeDor.ServerConnect
{
    public static class Operations
    {
        /// <summary>
        /// The JToken an operand stands for, calling it when it is a thunk; C# null stays null.
        /// </summary>
        public static JToken Value(object operand)
        {
            // Recursive, so a thunk that returns another thunk is called again until a JToken or
            // null remains.
            Func<Object> thunk = operand as Func<Object>;
            return thunk != null ? Value(thunk()) : (JToken)operand;
        }

        /// <summary>
        /// The text of a value as JavaScript writes it: null is empty, objects and arrays are JSON.
        /// </summary>
        public static string ToText(JToken value)
        {
            if (IsNull(value))
            {
                return "";
            }
            switch (value.Type)
            {
                case JTokenType.String:
                    return (string)value;
                case JTokenType.Boolean:
                    return (bool)value ? "true" : "false";
                case JTokenType.Integer:
                    return ((long)value).ToString(CultureInfo.InvariantCulture);
                case JTokenType.Float:
                    // R keeps every digit needed to read the same double back, and the invariant
                    // culture makes the decimal point always '.'.
                    return ((double)value).ToString("R", CultureInfo.InvariantCulture);
                case JTokenType.Object:
                case JTokenType.Array:
                    return value.ToString(Formatting.None);
                default:
                    // Remaining types, such as dates, use their JSON text without the enclosing
                    // quotes.
                    return value.ToString(Formatting.None).Trim('"');
            }
        }

        /// <summary>
        /// Nothing is cached: each call of the returned thunk runs compute again.
        /// </summary>
        static Func<Object> Result(Func<JToken> compute)
        {
            return () => compute();
        }

        /// <summary>
        /// C# null, a JSON null and undefined all stand for null.
        /// </summary>
        public static bool IsNull(JToken value)
        {
            return value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined;
        }

        static bool IsNumber(JToken value)
        {
            return value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float);
        }

        static JToken Number(double value)
        {
            // Whole results under 1e15 in size become Integer tokens and the rest Float: 6/3 gives
            // the integer 2, 7/2 gives 3.5, and NaN and Infinity fail one of the two tests and
            // stay Float.
            return value == Math.Floor(value) && Math.Abs(value) < 1e15 ? new JValue((long)value) : new JValue(value);
        }

        static bool StrictEquals(JToken a, JToken b)
        {
            // Null and undefined count as equal to each other and to nothing else.
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            if (IsNumber(a) && IsNumber(b))
            {
                // Integer and Float compare by value, so 2 === 2.0 is true.
                return a.ToNumber() == b.ToNumber();
            }
            if (a is JContainer || b is JContainer)
            {
                // Objects and arrays are equal only as the same instance; an array literal builds
                // a new JArray each time, so [1] === [1] is false.
                return ReferenceEquals(a, b);
            }
            return a.Type == b.Type && JToken.DeepEquals(a, b);
        }

        static bool LooseEquals(JToken a, JToken b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            if (a.Type == b.Type || (IsNumber(a) && IsNumber(b)))
            {
                return StrictEquals(a, b);
            }
            // A container against a primitive compares their text, and ToText writes containers as
            // JSON, so [1,2] == '[1,2]' is true; an object against an array is always false.
            if (a is JContainer || b is JContainer)
            {
                return !(a is JContainer && b is JContainer) && ToText(a) == ToText(b);
            }
            // Remaining mixed primitives, such as a string against a number, are compared after
            // ToNumber.
            return a.ToNumber() == b.ToNumber();
        }

        /// <summary>
        /// Compares two strings by their text, anything else by number; a NaN gives null.
        /// </summary>
        static int? Compare(JToken a, JToken b)
        {
            if (a != null && b != null && a.Type == JTokenType.String && b.Type == JTokenType.String)
            {
                // Ordinal order goes by UTF-16 code, so 'B' < 'a' is true.
                return Math.Sign(String.CompareOrdinal((string)a, (string)b));
            }
            double x = a.ToNumber(), y = b.ToNumber();
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                // A null here makes every one of Lt, Lte, Gt and Gte false, since comparing a null
                // int? with 0 gives false.
                return null;
            }
            return x.CompareTo(y);
        }

        static long ToInt32(object operand)
        {
            double d = Value(operand).ToNumber();
            // Truncates toward zero and keeps the low 32 bits as a signed int: 4294967297 becomes
            // 1 and 2147483648 becomes -2147483648, while NaN and Infinity give 0.
            return double.IsNaN(d) || double.IsInfinity(d) ? 0 : unchecked((int)(long)d);
        }

        public static object Add(object left, object right)
        {
            return Result(() =>
            {
                JToken a = Value(left), b = Value(right);
                // A string or container on either side makes this concatenation: 'a' + 1 gives
                // 'a1', [1] + 2 gives '[1]2', and null + 'x' gives 'x' because null writes as
                // empty text.
                if ((a != null && (a.Type == JTokenType.String || a is JContainer)) || (b != null && (b.Type == JTokenType.String || b is JContainer)))
                {
                    return new JValue(ToText(a) + ToText(b));
                }
                // Otherwise both sides go through ToNumber and the sum through Number, so 1 + 2
                // stays an Integer token.
                return Number(a.ToNumber() + b.ToNumber());
            });
        }

        public static object Subtract(object left, object right)
        {
            return Result(() => Number(Value(left).ToNumber() - Value(right).ToNumber()));
        }

        public static object Multiply(object left, object right)
        {
            return Result(() => Number(Value(left).ToNumber() * Value(right).ToNumber()));
        }

        public static object Divide(object left, object right)
        {
            return Result(() => Number(Value(left).ToNumber() / Value(right).ToNumber()));
        }

        public static object Modulo(object left, object right)
        {
            return Result(() => Number(Value(left).ToNumber() % Value(right).ToNumber()));
        }

        public static object Negate(object operand)
        {
            return Result(() => Number(-Value(operand).ToNumber()));
        }

        public static object Plus(object operand)
        {
            return Result(() => Number(Value(operand).ToNumber()));
        }

        public static object Equal(object left, object right)
        {
            return Result(() => new JValue(LooseEquals(Value(left), Value(right))));
        }

        public static object NotEqual(object left, object right)
        {
            return Result(() => new JValue(!LooseEquals(Value(left), Value(right))));
        }

        public static object StrictEqual(object left, object right)
        {
            return Result(() => new JValue(StrictEquals(Value(left), Value(right))));
        }

        public static object StrictNotEqual(object left, object right)
        {
            return Result(() => new JValue(!StrictEquals(Value(left), Value(right))));
        }

        public static object Lt(object left, object right)
        {
            return Result(() => new JValue(Compare(Value(left), Value(right)) < 0));
        }

        public static object Lte(object left, object right)
        {
            return Result(() => new JValue(Compare(Value(left), Value(right)) <= 0));
        }

        public static object Gt(object left, object right)
        {
            return Result(() => new JValue(Compare(Value(left), Value(right)) > 0));
        }

        public static object Gte(object left, object right)
        {
            return Result(() => new JValue(Compare(Value(left), Value(right)) >= 0));
        }

        /// <summary>
        /// Gives the left value when it is false, else the right one, as JavaScript's &amp;&amp; does.
        /// </summary>
        public static object And(object left, object right)
        {
            return Result(() =>
            {
                JToken a = Value(left);
                return a.ToBool() ? Value(right) : a;
            });
        }

        public static object Or(object left, object right)
        {
            return Result(() =>
            {
                JToken a = Value(left);
                // The right operand is evaluated only when the left is falsy, and the left value
                // itself, not true, is returned.
                return a.ToBool() ? a : Value(right);
            });
        }

        public static object Not(object operand)
        {
            return Result(() => new JValue(!Value(operand).ToBool()));
        }

        public static object Conditional(object test, object then, object otherwise)
        {
            // Only the chosen branch is evaluated.
            return Result(() => Value(test).ToBool() ? Value(then) : Value(otherwise));
        }

        public static object BitwiseAnd(object left, object right)
        {
            // Each bitwise result is a signed 32-bit value stored as a long Integer token, e.g. 5
            // & 3 gives 1.
            return Result(() => new JValue((long)(int)(ToInt32(left) & ToInt32(right))));
        }

        public static object BitwiseOr(object left, object right)
        {
            return Result(() => new JValue((long)(int)(ToInt32(left) | ToInt32(right))));
        }

        public static object BitwiseXor(object left, object right)
        {
            return Result(() => new JValue((long)(int)(ToInt32(left) ^ ToInt32(right))));
        }

        public static object BitwiseNot(object operand)
        {
            // Flips all 32 bits, so ~5 gives -6.
            return Result(() => new JValue((long)~(int)ToInt32(operand)));
        }

        public static object LeftShift(object left, object right)
        {
            // The shift count keeps only its low five bits, so 1 << 33 shifts by 1 and gives 2.
            return Result(() => new JValue((long)((int)ToInt32(left) << (int)(ToInt32(right) & 31))));
        }

        public static object RightShift(object left, object right)
        {
            return Result(() => new JValue((long)((int)ToInt32(left) >> (int)(ToInt32(right) & 31))));
        }

        public static object UnsignedRightShift(object left, object right)
        {
            // The left value is read as unsigned before shifting, so -1 >>> 0 gives 4294967295.
            return Result(() => new JValue((long)((uint)(int)ToInt32(left) >> (int)(ToInt32(right) & 31))));
        }
    }
}
