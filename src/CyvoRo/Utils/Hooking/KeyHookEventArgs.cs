using System;
using System.Windows.Forms;

namespace CyvoRo.Utils.Hooking
{
    public sealed class KeyHookEventArgs : EventArgs
    {
        public KeyHookEventArgs(Keys key, KeyOperation operation)
        {
            this.Key = key;
            this.Operation = operation;
        }

        public Keys Key { get; private set; }

        public KeyOperation Operation { get; private set; }
    }
}
