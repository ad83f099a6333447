/*
 * Declares only Save and Restore on a Stream, where Save's dver argument defaults to -1.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayMCParamBase
    {
        void Restore(Stream saveStream);
        void Save(Stream saveStream, double dver = -1);
    }
}
