/*
 * Lowercases only the first character of a string and keeps the rest; empty or null input throws.
 */
using System;
namespace CslaDBA
{
    public class Caser
    {
        public static string ToCamel(string buf)
        {
            return buf.Substring(0, 1).ToLower() + buf.Substring(1);
        }
    }
}
