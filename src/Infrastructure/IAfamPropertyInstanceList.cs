/*
 * Ordered columns of property instances in a cuts table, read by position through the indexer and
 * Length and created by property name, optionally with a method, at a position, or without update.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertyInstanceList
    {
        IAfamPropertyInstance CreatePropertyInstance(string propertyName);
        IAfamPropertyInstance CreatePropertyInstance(string propertyName, string MethodName);
        /// <summary>
        /// Callers treat a negative result as "not present" and only then copy the instance in,
        /// which keeps each column unique.
        /// </summary>
        int IndexOf(IAfamPropertyInstance property);
        int Length { get; }
        void Merge(IAfamPropertyInstanceList other);
        IEnumerable<IAfamPropertyInstance> PropertyInstances { get; }
        /// <summary>
        /// Yields every column of one property, for example each MassComposition column with its
        /// own component parameter.
        /// </summary>
        IEnumerable<IAfamPropertyInstance> PropertyInstancesForProperty(string propertyName);
        bool RemovePropertyInstance(IAfamPropertyInstance property);
        bool RemovePropertyInstanceAtBB(int index);
        IAfamPropertyInstance this[int i] { get; }
        IAfamPropertyInstance CreatePropertyInstanceAt(string propertyName, int index);
        IAfamPropertyInstance CreatePropertyInstanceNoUpdate(string propertyName);
    }
}
