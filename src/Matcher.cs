public interface Matcher<T>
{
    bool Matches(T item);
}
