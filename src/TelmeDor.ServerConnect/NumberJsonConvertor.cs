/*
 * Json.NET converter that writes decimal, double and float values with no fractional part as
 * integer text, so 5.0 becomes 5 and 2.5 stays 2.5. It is write-only: CanRead is false, so
 * Json.NET reads these types itself and never calls ReadJson.
 */
using Newtonsoft.Json;
using System;

namespace TelmeDor.ServerConnect
{
    public class NumberJsonConvertor : JsonConverter
    {
        public NumberJsonConvertor() { }

        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override Boolean CanConvert(Type objectType)
        {
            return objectType == typeof(decimal) || objectType == typeof(Double) || objectType == typeof(Single);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Whole values beyond the range of a long, and infinities, keep their own formatting.
            if (IsWholeValue(value) && Math.Abs(Convert.ToDouble(value)) < long.MaxValue)
            {
                //write as an integer value
                writer.WriteRawValue(JsonConvert.ToString(Convert.ToInt64(value)));
                return;
            }
            // Non-whole values are written with Json.NET's own number formatting for their type.
            writer.WriteRawValue(JsonConvert.ToString(value));
        }

        private static bool IsWholeValue(object value)
        {
            if (value is decimal)
            {
                decimal decimalValue = (decimal)value;
                return decimalValue == decimal.Truncate(decimalValue);
            }

            if (value is Single || value is Double)
            {
                // A float converts exactly to double, so the truncation test gives the same result
                // for both types.
                var doubleValue = Convert.ToDouble(value);
                return doubleValue == System.Math.Truncate(doubleValue);
            }

            return false;
        }
    }
}
