/*
 * Date formatters that first turn the input into a DateTime with ParseDate, and then format it,
 * shift it, measure the difference to a second date, or convert it to a Unix timestamp, local time
 * or UTC time. ParseDate accepts the string "now", other date strings, numbers read as Unix
 * seconds, and JSON date tokens, and it throws for any other type. Each public method returns null
 * when the value is null. Formatted text is written with the en-US culture.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace TelmeDor.ServerConnect.Formatters
{
    public static class DateAndTime
    {
        public static JToken FormatDate(JToken value, JToken format)
        {
            if (value == null)
            {
                return null;
            }

            // Every "a" in the format string is replaced with "tt", the AM/PM designator, so
            // "hh:mm a" gives text such as "03:05 PM".
            return new JValue(ParseDate(value).ToString(((String)format).Replace("a", "tt"), System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
        }

        public static JToken DateAdd(JToken value, JToken interval, JToken num)
        {
            if (value == null)
            {
                return null;
            }

            // Only Integer and Float tokens are accepted as the amount. It is converted to int
            // before it is applied, and it may be negative to move the date back.
            if (num.Type != JTokenType.Integer && num.Type != JTokenType.Float)
            {
                throw new Exception("Invalid number for DateAdd formatter.");
            }

            DateTime date = ParseDate(value);
            int n = (int)num;

            switch ((String)interval)
            {
                case "years":
                    return new JValue(date.AddYears(n));
                case "months":
                    return new JValue(date.AddMonths(n));
                case "weeks":
                    // Weeks are added as days, so 2 weeks adds 14 days.
                    return new JValue(date.AddDays(n * 7));
                case "days":
                    return new JValue(date.AddDays(n));
                case "hours":
                    return new JValue(date.AddHours(n));
                case "minutes":
                    return new JValue(date.AddMinutes(n));
                case "seconds":
                    return new JValue(date.AddSeconds(n));
                default:
                    throw new Exception("Invalid interval for DateAdd Formatter.");
            }


        }

        public static JToken DateDiff(JToken value, JToken interval, JToken date)
        {
            if (value == null)
            {
                return null;
            }

            DateTime d1 = ParseDate(value);
            DateTime d2 = ParseDate(date);
            // Duration makes the span positive, so the order of the two dates does not matter for
            // the span-based intervals.
            TimeSpan delta = (d2 - d1).Duration();

            switch ((String)interval)
            {
                case "years":
                    // Years and months compare only the calendar fields, not the elapsed time.
                    // From 2020-12-31 to 2021-01-01 the result is 1 year and 1 month, but 0 weeks
                    // and 1 day.
                    return new JValue(Math.Abs(d2.Year - d1.Year));
                case "months":
                    return new JValue(Math.Abs(d2.Year * 12 + d2.Month - (d1.Year * 12 + d1.Month)));
                case "weeks":
                    return new JValue(Math.Floor(delta.TotalDays/7));
                case "days":
                    return new JValue(Math.Floor(delta.TotalDays));
                case "hours":
                    return new JValue(Math.Floor(delta.TotalHours));
                case "minutes":
                    return new JValue(Math.Floor(delta.TotalMinutes));
                case "seconds":
                    return new JValue(Math.Floor(delta.TotalSeconds));
                case "hours:minutes":
                    return new JValue(Math.Floor(delta.TotalHours).ToString() + ":" + delta.Minutes.ToString("D2"));
                case "minutes:seconds":
                    return new JValue(Math.Floor(delta.TotalMinutes).ToString() + ":" + delta.Seconds.ToString("D2"));
                case "hours:minutes:seconds":
                    // The hours are total hours and are not wrapped at 24, so a span of 25 h 5 min
                    // 3 s gives "25:05:03".
                    return new JValue(Math.Floor(delta.TotalHours).ToString() + ":" + delta.Minutes.ToString("D2") + ":" + delta.Seconds.ToString("D2"));
                default:
                    throw new Exception("Invalid interval for DateDiff Formatter.");
            }
        }

        public static JToken ToTimestamp(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            DateTime date = ParseDate(value);

            // Converts to UTC, subtracts the 1970-01-01 epoch and truncates to whole seconds, so
            // 1970-01-01 00:01:30 UTC gives 90.
            return new JValue((long)Math.Truncate((date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds));
        }

        public static JToken ToLocalTime(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            return new JValue(ParseDate(value).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
        }

        public static JToken ToUTCTime(JToken value)
        {
            if (value == null)
            {
                return null;
            }

            DateTime date = ParseDate(value);

            // After ToUniversalTime the K specifier writes "Z", giving text such as "2021-01-01
            // 12:00:00.000Z".
            return new JValue(date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffK", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
        }

        private static DateTime ParseDate(JToken value)
        {
            DateTime ret;
            if (value.Type == JTokenType.String)
            {
                // "now" gives the current local time and is not adjusted to UTC, unlike the other
                // strings.
                if ((String)value == "now")
                {
                    ret = DateTime.Now;
                }
                else
                {
                    // The null provider makes parsing use the current culture. AdjustToUniversal
                    // converts strings that carry a time zone to UTC.
                    ret = DateTime.Parse((String)value, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                }
            }
            else if (value.Type == JTokenType.Float || value.Type == JTokenType.Integer)
            {
                // Numbers are read as seconds after the Unix epoch in UTC, fractions included, so
                // 90 gives 1970-01-01 00:01:30 UTC.
                ret = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((Double)value);
            }
            else if (value.Type == JTokenType.Date)
            {
                ret = value.ToObject<DateTime>();
            }
            else
            {
                throw new Exception("Invalid date");
            }
            return ret;
        }
    }
}
