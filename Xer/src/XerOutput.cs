/*
 * Holds a shared line-ending byte pair for writing output.
 */
namespace Xer
{
    internal static class XerOutput
    {
        /// <summary>
        /// ASCII 13 then 10, carriage return before line feed.
        /// </summary>
        internal static readonly byte[] CrLf = { 13, 10 };
    }
}
