/*
 * Strips every leading and trailing double quote; inner quotes stay.
 */
namespace APIUpdater.Framework.Util
{
    public static class StringExtensions
    {
        public static string Unquote(this string text)
        {
            return text.Trim('"');
        }
    }
}
