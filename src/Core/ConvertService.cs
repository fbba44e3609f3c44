namespace Torvoza.Core
{
    /// <summary>
    /// Lenient conversions of database and JSON values.
    /// </summary>
    public class ConvertService
    {
        /// <summary>
        /// Null stays null; anything else gives its ToString(), so DBNull gives "" and a JSON
        /// token its text.
        /// </summary>
        public static string ConvertToString(object value)
        {
            return value?.ToString();
        }
        /// <summary>
        /// The int that the value's text parses to, else 0.
        /// </summary>
        public static int ConvertToInt(object value)
        {
            return int.TryParse(ConvertToString(value), out int result) ? result : 0;
        }
    }
}
