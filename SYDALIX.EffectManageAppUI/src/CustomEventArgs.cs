/*
 * Event arguments with a settable Handled flag for listeners to set.
 */
using System;

namespace SYDALIX.EffectManageAppUI
{
    public class CustomEventArgs : EventArgs
    {
        public Boolean Handled { get; set; }

        public CustomEventArgs()
            : base()
        {
        }
    }
}
