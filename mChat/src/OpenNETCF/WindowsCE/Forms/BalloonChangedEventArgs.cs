/*
 * Event data reporting whether a balloon became visible; the value is fixed at construction.
 */
using OpenNETCF.Windows.Forms;
using System;

namespace OpenNETCF.WindowsCE.Forms
{
    public class BalloonChangedEventArgs : EventArgs
    {
        private bool m_visible;

        public BalloonChangedEventArgs(bool visible)
        {
            m_visible = visible;
        }

        public bool Visible { get { return m_visible; } }
    }
}
