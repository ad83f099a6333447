/*
 * Its one member is spelled Intialize as declared and takes the crude codes to set up.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCutCrudesResultValueList
    {
        void Intialize(IEnumerable<string> crudeCodes);
    }
}
