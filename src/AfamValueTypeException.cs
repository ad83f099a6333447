using System;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Thrown when a value is read or written as a type other than the one it holds.
    /// </summary>
    public class AfamValueTypeException : Exception
    {
    }
}
