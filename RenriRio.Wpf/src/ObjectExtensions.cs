namespace RenriRio.Wpf;

internal static class ObjectExtensions
{
    /// <summary>Runs the action on the value and returns the value, so it can be set up inline.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
