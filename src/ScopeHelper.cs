/// <summary>
/// Both methods call ScopeRegistry&lt;T&gt;.esp() and then forward to esq with the value or to esr.
/// </summary>
public static class ScopeHelper
{
    public static T Resolve<T>(T value) where T : class
    {
        return ScopeRegistry<T>.esp().esq(value);
    }

    public static void Release<T>() where T : class
    {
        ScopeRegistry<T>.esp().esr();
    }
}
