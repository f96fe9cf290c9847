/*
 * Formatters that turn a JSON array into a new token: joining, slicing, filtering, removing
 * duplicates, grouping, sorting, shuffling, reversing, counting and aggregating, plus reading the
 * keys or values of an object. Most methods return null when the input token is null and throw
 * when it is not an array. Many take an optional prop token: an empty string makes the method work
 * on the elements themselves, and any other string makes it work on the element property with that
 * name. The shorter overloads pass an empty JValue as prop or separator and call the full
 * overload. Results are built as new JArray or JValue tokens.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TelmeDor.ServerConnect.Formatters
{
    public static class Collections
    {
        /// <summary>
        /// With an empty separator and no property, ["a","b"] becomes "ab".
        /// </summary>
        public static JToken Join(JToken value)
        {
            return Join(value, new JValue(""), new JValue(""));
        }

        public static JToken Join(JToken value, JToken chr)
        {
            return Join(value, chr, new JValue(""));
        }

        public static JToken Join(JToken value, JToken chr, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Join formatter expects an array");
            }

            // Each element, or its prop value, is cast to a string before joining, so
            // [{"n":"x"},{"n":"y"}] with chr "-" and prop "n" gives "x-y".
            return new JValue(String.Join((String)chr, ((JArray)value).Select(o => String.IsNullOrEmpty((String)prop) ? (String)o : (String)o[(String)prop]).ToArray()));
        }

        public static JToken Top(JToken value, JToken count)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Top formatter expects an array");
            }

            // The count token is converted to int; Take returns all elements when count is larger
            // than the array, so [1,2] with count 5 gives [1,2].
            return new JArray(((JArray)value).Take((int)count));
        }

        public static JToken Last(JToken value, JToken count)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Last formatter expects an array");
            }

            // Reversing, taking and reversing again keeps the original order: [1,2,3,4] with count
            // 2 becomes [4,3,2,1], then [4,3], then [3,4].
            return new JArray(((JArray)value).Reverse().Take((int)count).Reverse());
        }

        /// <summary>
        /// Keeps the elements whose prop value passes the comparison op against val. Only prop and
        /// op are type-checked; val is passed to the comparison as it is.
        /// </summary>
        public static JToken Where(JToken value, JToken prop, JToken op, JToken val)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Where formatter expects an array");
            }

            if (prop.Type != JTokenType.String)
            {
                throw new Exception("Where formatter expects an string as property name");
            }

            if (op.Type != JTokenType.String)
            {
                throw new Exception("Where formatter expects an string as operator");
            }

            // The filter runs while the JArray constructor enumerates, so an unknown op throws
            // from this call. For an empty array it is never checked, and the result is an empty
            // array.
            return new JArray(
                ((JArray)value).Where(o =>
                {
                    JToken pval = o[(String)prop];
                    switch ((String)op)
                    {
                        // The three text operators cast the property value and val to strings and
                        // use the .NET string methods.
                        case "startswith":
                            return ((String)pval).StartsWith((String)val);
                        case "endswith":
                            return ((String)pval).EndsWith((String)val);
                        case "contains":
                            return ((String)pval).Contains((String)val);
                        case "===":
                            // Each comparison operator calls the Operations method of the same
                            // name, invokes the returned object as a Func<Object>, and reads its
                            // JToken result as a Boolean.
                            return ((JToken)((Func<Object>)Operations.StrictEqual(pval, val))()).ToObject<Boolean>();
                        case "==":
                            return ((JToken)((Func<Object>)Operations.Equal(pval, val))()).ToObject<Boolean>();
                        case "!==":
                            return ((JToken)((Func<Object>)Operations.StrictNotEqual(pval, val))()).ToObject<Boolean>();
                        case "!=":
                            return ((JToken)((Func<Object>)Operations.NotEqual(pval, val))()).ToObject<Boolean>();
                        case "<":
                            return ((JToken)((Func<Object>)Operations.Lt(pval, val))()).ToObject<Boolean>();
                        case "<=":
                            return ((JToken)((Func<Object>)Operations.Lte(pval, val))()).ToObject<Boolean>();
                        case ">":
                            return ((JToken)((Func<Object>)Operations.Gt(pval, val))()).ToObject<Boolean>();
                        case ">=":
                            return ((JToken)((Func<Object>)Operations.Gte(pval, val))()).ToObject<Boolean>();
                        default:
                            throw new Exception("Invalid operation for Where formatter");
                    }
                })
            );
        }

        public static JToken Unique(JToken value)
        {
            return Unique(value, new JValue(""));
        }

        public static JToken Unique(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Unique formatter expects an array");
            }

            // With a prop, the result holds the distinct property values and not the elements.
            // Duplicates are found with the default equality comparer for JToken.
            return new JArray(((JArray)value).Select(o => String.IsNullOrEmpty((String)prop) ? o : o[(String)prop]).Distinct());
        }

        /// <summary>
        /// Builds an object with one property per distinct prop value, each holding an array of the
        /// matching elements. Every element must be a JObject, because the loop casts it. Example:
        /// [{"t":"a"},{"t":"b"},{"t":"a"}] by "t" gives {"a":[two items],"b":[one item]}.
        /// </summary>
        public static JToken GroupBy(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("GroupBy formatter expects an array");
            }

            JObject result = new JObject();
            foreach (JObject item in (JArray)value)
            {
                String ptext = (String)item[(String)prop];
                // A missing key reads as null, so the array is created the first time a value
                // appears, and later items with that value are appended to it.
                if (result[ptext] == null)
                {
                    result[ptext] = new JArray();
                }
                ((JArray)result[ptext]).Add(item);
            }

            return result;
        }

        public static JToken Sort(JToken value)
        {
            return Sort(value, new JValue(""));
        }

        public static JToken Sort(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Sort formatter expects an array");
            }

            // Sorts ascending by the element or by its prop value with the default comparer.
            // OrderBy is stable, so elements with equal keys keep their input order.
            return new JArray(((JArray)value).OrderBy(o => String.IsNullOrEmpty((String)prop) ? o : o[(String)prop]));
        }

        public static JToken Randomize(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Randomize formatter expects an array");
            }

            Random rnd = new Random();
            // OrderBy gives each element one random key and then sorts by those keys, which
            // shuffles the array. A new Random is created on each call.
            return new JArray(((JArray)value).OrderBy(o => rnd.Next()));
        }

        public static JToken Reverse(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Reverse formatter expects an array");
            }

            return new JArray(((JArray)value).Reverse());
        }

        public static JToken Count(JToken value)
        {
            // Unlike the other formatters, a null or non-array input gives 0 here instead of null
            // or an exception.
            if (value == null || value.Type != JTokenType.Array)
            {
                return new JValue(0);
            }
            return new JValue(((JArray)value).Count);
        }

        public static JToken Min(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Min formatter expects an array");
            }

            // Orders the elements by the ToNumber value of the element or of its prop, then takes
            // the first one. An empty array gives null, and among equal keys the earliest element
            // wins because the sort is stable.
            JToken result = ((JArray)value).OrderBy(o => String.IsNullOrEmpty((String)prop) ? o.ToNumber() : o[(String)prop].ToNumber()).FirstOrDefault();
            if (!String.IsNullOrEmpty((String)prop))
            {
                // With a prop, the property value of the winning element is returned, not the
                // element itself; the null-conditional covers the empty-array case.
                return result?[(String)prop];
            }

            return result;
        }

        public static JToken Max(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Min formatter expects an array");
            }

            // Same ordering as Min, but LastOrDefault takes the largest key. Among equal keys the
            // latest element wins.
            JToken result = ((JArray)value).OrderBy(o => String.IsNullOrEmpty((String)prop) ? o.ToNumber() : o[(String)prop].ToNumber()).LastOrDefault();
            if (!String.IsNullOrEmpty((String)prop))
            {
                return result?[(String)prop];
            }

            return result;
        }

        public static JToken Sum(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Min formatter expects an array");
            }

            double result = 0;
            foreach (JToken item in (JArray)value)
            {
                // Each element or prop value is cast to Double; an empty array leaves the sum at
                // 0.
                result += (Double)(String.IsNullOrEmpty((String)prop) ? item : item[(String)prop]);
            }
            return new JValue(result);
        }

        public static JToken Avg(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Min formatter expects an array");
            }

            // Returning early for an empty array keeps the division below from computing 0/0.
            if (((JArray)value).Count == 0)
            {
                return new JValue(0);
            }

            double sum = 0;
            int count = 0;
            foreach (JToken item in (JArray)value)
            {
                sum += (Double)(String.IsNullOrEmpty((String)prop) ? item : item[(String)prop]);
                count++;
            }
            // Example: [2,4,9] gives a sum of 15 and a count of 3, so the average is 5.
            return new JValue(sum / count);
        }

        public static JToken Flatten(JToken value, JToken prop)
        {
            if (value == null)
            {
                return null;
            }

            if (value.Type != JTokenType.Array)
            {
                throw new Exception("Join formatter expects an array");
            }

            // Uses the same projection as Join but returns the strings as an array, so
            // [{"n":"x"},{"n":"y"}] with prop "n" gives ["x","y"].
            return new JArray(((JArray)value).Select(o => String.IsNullOrEmpty((String)prop) ? (String)o : (String)o[(String)prop]).ToArray());
        }

        public static JToken Keys(JToken value)
        {
            JArray array = new JArray();
            // Any token that is not an object leaves the array empty. Property names are added in
            // the order the object holds them.
            if (value.Type == JTokenType.Object)
            {
                foreach (JProperty property in ((JObject)value).Properties())
                {
                    array.Add(property.Name);
                }
            }

            return array;
        }

        public static JToken Values(JToken value)
        {
            JArray array = new JArray();
            // Values follow the object's property order, so they line up by index with the output
            // of Keys.
            if (value.Type == JTokenType.Object)
            {
                foreach (JProperty property in ((JObject)value).Properties())
                {
                    array.Add(property.Value);
                }
            }

            return array;
        }
    }
}
