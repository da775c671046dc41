using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Base for all element types; values not mapped to typed properties stay in Parameters as raw
    /// objects.
    /// </summary>
    public abstract class BimElement
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Level { get; set; }
        public string Name { get; set; }

        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gets a parameter value as a double.
        /// Handles: raw numbers, numeric strings, JObject { "Value" }, JValue, and IConvertible.
        /// Returns null if the parameter is missing or cannot be converted.
        /// </summary>
        public double? GetDouble(string param)
        {
            // Lookup uses the dictionary's comparer, which is case-sensitive by default.
            if (Parameters.TryGetValue(param, out var val))
            {
                return ConvertToDouble(val);
            }
            return null;
        }

        /// <summary>
        /// Resilient conversion from any parameter representation.
        /// Parses strings with the invariant culture and unwraps Newtonsoft JObject/JValue structures.
        /// </summary>
        private static double? ConvertToDouble(object value)
        {
            // A null value is reported the same way as a missing parameter.
            if (value == null) return null;

            // 1. Raw numeric primitives
            if (value is double d) return d;
            if (value is int i) return (double)i;
            if (value is long l) return (double)l;
            if (value is float f) return (double)f;
            if (value is decimal m) return (double)m;

            // 2. Raw strings
            if (value is string s)
            {
                // Invariant culture means "2.5" parses but a comma decimal such as "2,5" fails and
                // yields null rather than a wrong number.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedVal))
                {
                    return parsedVal;
                }
                return null;
            }

            // 3. Newtonsoft JObject extraction
            if (value is JObject jObj)
            {
                // Both "Value" and "value" are accepted, with "Value" preferred when both exist.
                var innerVal = jObj["Value"] ?? jObj["value"];
                if (innerVal != null)
                {
                    // The cast throws InvalidCastException if "Value" holds an object or array
                    // instead of a scalar.
                    return ConvertToDouble(((JValue)innerVal).Value);
                }
                return null;
            }

            // 4. JValue extraction
            if (value is JValue jVal)
            {
                // Recursion handles the unwrapped primitive through the cases above, and a JSON
                // null gives null.
                return ConvertToDouble(jVal.Value);
            }

            // 5. Generic IConvertible fallback
            if (value is IConvertible conv)
            {
                try
                {
                    // Types such as bool or DateTime reach this point; bool converts to 0 or 1,
                    // while DateTime throws InvalidCastException and yields null.
                    return conv.ToDouble(CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return null;
                }
                catch (InvalidCastException)
                {
                    return null;
                }
            }

            // Anything not convertible, such as a list or dictionary, yields null instead of
            // throwing.
            return null;
        }
    }
}
