/*
 * Event arguments carrying one string, set at construction and read-only to outside code.
 */
using System;

namespace DataLogViewer
{
    public class stringEventArgs: EventArgs
    {
        public string value { get; private set; }

        public stringEventArgs(string newValue)
        {
            this.value = newValue;
        }
    }
}
