/*
 * Turns null or empty strings, and whitespace-only ones when the flag is set, into null for ??
 * fallbacks.
 */
namespace syntax.Security.Helpers;

public static class Utils
{
    public static string? AsNullIfEmpty(
        this string item,
        bool treatWhitespaceAsEmpty = false)
    {
        if (treatWhitespaceAsEmpty && string.IsNullOrWhiteSpace(item) || string.IsNullOrEmpty(item))
            return null;
        return item;
    }
}
