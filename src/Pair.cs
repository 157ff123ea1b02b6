/// <summary>
/// Represents a pair of values.
/// </summary>
/// <typeparam name="T">The type of both objects.</typeparam>
public struct Pair<T>
{
    /// <summary>
    /// The first object.
    /// </summary>
    public T First;

    /// <summary>
    /// The second object.
    /// </summary>
    public T Second;

    /// <summary>
    /// Initializes a new instance of the <see cref="Pair{T}"/> structure using the specified values.
    /// </summary>
    /// <param name="first">The first object.</param>
    /// <param name="second">The second object.</param>
    public Pair(T first, T second)
    {
        // Both fields share one type, so a value type copies both values and a reference type
        // copies the references.
        First = first;
        Second = second;
    }
}
