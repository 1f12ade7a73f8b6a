/*
 * Adds a check that a span holds only ASCII hex digits.
 */
namespace Reclaim.Core;

internal static class HexExtensions
{
    public static bool ContainsOnlyHex(this ReadOnlySpan<char> s)
    {
        foreach (char c in s)
            if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }
}
