/*
 * Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft keyboard (SIP) of a Windows CE
 * device. A desktop has a real keyboard, so the panel takes no room (Bounds is empty); Enabled
 * keeps the state the program asks for and raises EnabledChanged when it changes.
 */
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel
    {
        private bool enabled;

        public event EventHandler EnabledChanged;

        public InputPanel()
        {
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                    return;
                enabled = value;
                if (EnabledChanged != null)
                    EnabledChanged(this, EventArgs.Empty);
            }
        }

        public Rectangle Bounds
        {
            get { return Rectangle.Empty; }
        }
    }
}
