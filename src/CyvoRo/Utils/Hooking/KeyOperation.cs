namespace CyvoRo.Utils.Hooking
{
    /// <summary>
    /// The window messages of a key event.
    /// </summary>
    public enum KeyOperation
    {
        KEYDOWN = 0x100,
        KEYUP = 0x101,
        SYSKEYDOWN = 0x104,
        SYSKEYUP = 0x105
    }
}
