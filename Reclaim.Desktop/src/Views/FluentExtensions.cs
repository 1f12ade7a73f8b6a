/*
 * Runs an action on any value, then returns that value for inline chaining.
 */
namespace Reclaim.Desktop.Views;

internal static class FluentExtensions
{
    public static T Also<T>(this T value, System.Action<T> action)
    {
        action(value);
        return value;
    }
}
