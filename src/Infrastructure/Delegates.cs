/*
 * Declares seven event-handler delegate types; each takes an object sender, and five are internal
 * with their own argument classes.
 */
using System;
using BelneLia.TorroRex.AfamData;

namespace BelneLia.TorroRex.Infrastructure
{
    internal delegate void AssayChangedEventHandler(object sender, AssayChangedEventArgs e);
    internal delegate void CutSetChangedEventHandler(object sender, CutSetChangedEventArgs e);
    internal delegate void TableChangedEventHandler(object sender, TableChangedEventArgs e);
    internal delegate void PropertyInstanceListChangedEventHandler(object sender, PropertyInstanceListChangedEventArgs e);
    internal delegate void PropertyChangedEventHandler(object sender, PropEventArgs e);
    /// <summary>
    /// The two public handlers take plain EventArgs, which has no data members of its own.
    /// </summary>
    public delegate void PropertyInstanceChangedEventHandler(object sender, EventArgs e);
    public delegate void PropertyValueChangedEventHandler(object sender, EventArgs e);
}
