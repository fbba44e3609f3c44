using Newtonsoft.Json;
using System;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// JSON and setting conversions.
    /// </summary>
    public class CustomConvert
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
        /// <summary>
        /// Reads the JSON into the template's type. Text that is not JSON throws.
        /// </summary>
        public static T JsonToAnonymousType<T>(string json, T template)
        {
            return JsonConvert.DeserializeAnonymousType(json, template);
        }
        /// <summary>
        /// "1" or "true" in any case is true; anything else is false.
        /// </summary>
        public static bool ToBool(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
