/*
 * Null-safe readers for the partial Handle404Main class. Each turns a string that may be missing
 * into a value and falls back to the default when the string is null or empty. They rely on the VB
 * runtime: Len gives 0 for null, and Val reads a leading number.
 */
using Microsoft.VisualBasic;

namespace Handle404
{
    public static partial class Handle404Main
    {
        /// <summary>
        /// Return the string supplied, or the default value when the string is null or empty
        /// </summary>
        /// <param name="Value">The string to check</param>
        /// <param name="DefaultValue">The value returned when Value is null or empty</param>
        /// <returns></returns>
        private static string NZStr(string Value, string DefaultValue)
        {
            string ret = DefaultValue;
            // Len gives 0 for both null and "", so both keep DefaultValue.
            if (Strings.Len(Value) > 0)
            {
                ret = Value;
            }
            return ret;
        }

        /// <summary>
        /// Return the whole number that the string begins with (e.g. 77 for "77.hpj", 0 for "abc"), or the default value
        ///  when the string is null or empty
        /// </summary>
        /// <param name="Value">The string to read the number from</param>
        /// <param name="DefaultValue">The value returned when Value is null or empty</param>
        /// <returns></returns>
        private static int NZInt(string Value, int DefaultValue)
        {
            int ret = DefaultValue;
            if (Strings.Len(Value) > 0)
            {
                // Val returns a double, and the cast truncates it. "77.hpj" gives 77.0 and then
                // 77. "abc" gives 0, not DefaultValue.
                ret = (int)Conversion.Val(Value);
            }
            return ret;
        }
    }
}
