// Stand-in for the desktop composition query (the Windows Desktop Window Manager). Composition
// is never on here, so ddy() answers false.
public static class CompositionState
{
    public static bool ddy()
    {
        return false;
    }
}
