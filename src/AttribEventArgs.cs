using System;

namespace Telmero.TPLink.PowerController
{
    /// <summary>A user attribute set by the installer: its id and its value as text.</summary>
    public class AttribEventArgs : EventArgs
    {
        public readonly string name;
        public readonly string value;

        public AttribEventArgs(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
