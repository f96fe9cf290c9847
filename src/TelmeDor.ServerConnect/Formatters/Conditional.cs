/*
 * Formatters that return a JSON Boolean: three string tests on the value, and two inclusive range
 * tests on numbers converted with ToNumber.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;

namespace TelmeDor.ServerConnect.Formatters
{
    public static class Conditional
    {
        public static JToken StartsWith(JToken value, JToken str)
        {
            return new JValue(((String)value).StartsWith((String)str));
        }

        public static JToken EndsWith(JToken value, JToken str)
        {
            return new JValue(((String)value).EndsWith((String)str));
        }

        public static JToken Contains(JToken value, JToken str)
        {
            return new JValue(((String)value).Contains((String)str));
        }

        public static JToken Between(JToken value, JToken a, JToken b)
        {
            // Both bounds are inclusive, so 5 between 1 and 5 gives true. InRange below does the
            // same check with the arguments named min and max.
            return new JValue(a.ToNumber() <= value.ToNumber() && value.ToNumber() <= b.ToNumber());
        }

        public static JToken InRange(JToken value, JToken min, JToken max)
        {
            return new JValue(value.ToNumber() >= min.ToNumber() && value.ToNumber() <= max.ToNumber());
        }
    }
}
