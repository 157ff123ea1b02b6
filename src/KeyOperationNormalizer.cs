/*
 * Maps a key hook operation onto plain down or up, so callers can treat system-key variants like
 * ordinary ones.
 */
using System;

public static class KeyOperationNormalizer
{
    public static CyvoRo.Utils.Hooking.KeyOperation Normalize(CyvoRo.Utils.Hooking.KeyOperation op)
    {
        switch (op)
        {
            case CyvoRo.Utils.Hooking.KeyOperation.KEYDOWN:
            case CyvoRo.Utils.Hooking.KeyOperation.SYSKEYDOWN:
                return CyvoRo.Utils.Hooking.KeyOperation.KEYDOWN;
            case CyvoRo.Utils.Hooking.KeyOperation.KEYUP:
            case CyvoRo.Utils.Hooking.KeyOperation.SYSKEYUP:
                return CyvoRo.Utils.Hooking.KeyOperation.KEYUP;
            default:
                // Any other operation value is rejected.
                throw new ArgumentOutOfRangeException("op");
        }
    }
}
