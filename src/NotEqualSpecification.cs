public sealed class NotEqualSpecification<T> : Matcher<T>
{
    private T excluded;

    public NotEqualSpecification(T excluded)
    {
        this.excluded = excluded;
    }

    public bool Matches(T value)
    {
        // Throws when the tested value is null, since Equals is called on it.
        return !value.Equals(this.excluded);
    }
}
