/*
 * Declares Save and Restore, spelling the type System.IO.Stream because this file imports only
 * System and System.Collections.Generic.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesSCDCalibTower
    {
        void Restore(System.IO.Stream saveStream);
        void Save(System.IO.Stream saveStream, double dver = -1);
    }
}
