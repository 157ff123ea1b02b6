public abstract class PatternElement
{
    public abstract string ToRegexString();
}
