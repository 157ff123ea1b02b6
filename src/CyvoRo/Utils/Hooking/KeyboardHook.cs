using System;
using System.Windows.Forms;

namespace CyvoRo.Utils.Hooking
{
    /// <summary>
    /// Raises the handlers for every key message of this program's windows, through an application
    /// message filter that lets the message go on.
    /// </summary>
    public static class KeyboardHook
    {
        private static readonly MessageFilter filter = new MessageFilter();
        private static EventHandler<KeyHookEventArgs> handlers;

        public static void AddKeyHandler(EventHandler<KeyHookEventArgs> handler)
        {
            if (handlers == null)
            {
                Application.AddMessageFilter(filter);
            }
            handlers += handler;
        }

        public static void RemoveKeyHandler(EventHandler<KeyHookEventArgs> handler)
        {
            handlers -= handler;
            if (handlers == null)
            {
                Application.RemoveMessageFilter(filter);
            }
        }

        private sealed class MessageFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                EventHandler<KeyHookEventArgs> current = handlers;
                switch ((KeyOperation)m.Msg)
                {
                    case KeyOperation.KEYDOWN:
                    case KeyOperation.KEYUP:
                    case KeyOperation.SYSKEYDOWN:
                    case KeyOperation.SYSKEYUP:
                        if (current != null)
                        {
                            current(null, new KeyHookEventArgs((Keys)m.WParam.ToInt32(), (KeyOperation)m.Msg));
                        }
                        break;
                }
                return false;
            }
        }
    }
}
