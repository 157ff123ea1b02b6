// Stand-in for the desktop composition query (the Windows Desktop Window Manager). Composition
// is never on here, so IsCompositionEnabled() answers false.
public static class CompositionState
{
    public static bool IsCompositionEnabled()
    {
        return false;
    }
}
