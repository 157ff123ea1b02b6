using System;
using System.Windows.Forms;

namespace CyvoRo.Utils.Hooking
{
    public sealed class KeyHookEventArgs : EventArgs
    {
        private Keys key;
        private KeyOperation operation;

        public KeyHookEventArgs(Keys key, KeyOperation operation)
        {
            this.key = key;
            this.operation = operation;
        }

        public Keys Key
        {
            get
            {
                return this.key;
            }
        }

        public KeyOperation Operation
        {
            get
            {
                return this.operation;
            }
        }
    }
}
