/*
 * Event data that carries one AfamProperty, read back through Prop, for handlers that need the
 * property an event concerns.
 */
using System;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class PropEventArgs : EventArgs
    {
        private AfamProperty _prop;

        internal PropEventArgs(AfamProperty prop)
            : base()
        {
            _prop = prop;
        }

        internal AfamProperty Prop
        {
            get { return _prop; }
        }
    }
}
