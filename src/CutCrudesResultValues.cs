#region Using directives

using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System;

#endregion

namespace BelneLia.TorroRex.AfamData
{
    #region AFAMCutCrudesResultList
    /// <summary>
    /// AFAMCutCrudesResultList class
    /// </summary>
    internal class AFAMCutCrudesResultList : IAfamCutCrudesResultList
    {
        #region Internal Members
        /// <summary>
        /// Entries are kept in insertion order. Intialize adds them property by property, with
        /// every cut of one property before the next property.
        /// </summary>
        private List<IAfamCutCrudesResult> _results = new List<IAfamCutCrudesResult>();
        /// <summary>
        /// AFAMCutCrudesResultList Constructor
        /// </summary>
        public AFAMCutCrudesResultList()
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns a list of the Cut results in column major form.
        /// </summary>
        /// <remarks>
        /// Results are organized in property code subsets, with sub-lists of cut codes.
        /// </remarks>
        public IEnumerable<IAfamCutCrudesResult> Results
        {
            get
            {
                return _results;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clears all crude oil results from the list. 
        /// </summary>
        public void Clear()
        {
            _results.Clear();
        }
        /// <summary>
        /// Initialize the crude oil result lists from the give sets of property codes, opportunity cut names, and crude oil names.
        /// The result is the generation of a an implicit API-by-API table of all the crude oil values for all opportunity cuts.
        /// </summary>
        /// <param name="propertyCodes">
        /// The set of property codes which define the result lists. A result list will contain for each cut-code the 
        /// result from crude oil for the cut for the same property
        /// </param>
        /// <param name="cutCodes">
        /// All of the opportunity cut names. Each name defines the subset of properties for a candidate cut for future candidate
        /// cut selection.                                             
        /// </param>
        /// <param name="crudeCodes">
        /// The PIMS code names for each of the crude oils associated with the result list.
        /// </param>
        public void Intialize(IEnumerable<string> propertyCodes, IEnumerable<string> cutCodes, IEnumerable<string> crudeCodes)
        {
            // Clearing first means each call rebuilds the whole table rather than merging into it.
            Clear();

            // Produces one entry per property and cut pair. Example: 3 property codes and 4 cut
            // codes give 12 entries, each with its value list set up for every crude code.
            foreach (string propertyCode in propertyCodes)
            {
                foreach (string cutCode in cutCodes)
                {
                    // Create reuses an existing pair, so duplicate codes in the inputs do not
                    // produce duplicate entries.
                    IAfamCutCrudesResult prop = Create(propertyCode, cutCode);
                    if (prop != null && prop.ValueList != null)
                    {
                        prop.ValueList.Intialize(crudeCodes);
                    }
                }
            }
        }
        /// <summary>
        /// Initialize the crude oil result lists from the give sets of property codes, opportunity cut names, and crude oil names.
        /// The result is the generation of a an implicit API-by-API table of all the crude oil values for all opportunity cuts.
        /// </summary>
        /// <param name="propertyCodes">
        /// The set of property codes which define the result lists. A result list will contain for each cut-code the 
        /// result from crude oil for the cut for the same property
        /// </param>
        /// <param name="cutCodes">
        /// All of the opportunity cut names. Each name defines the subset of properties for a candidate cut for future candidate
        /// cut selection.                                             
        /// </param>
        /// <param name="crudeCodes">
        /// The PIMS code names for each of the crude oils associated with the result list.
        /// </param>
        /// <param name="propCuts">
        /// For each property, it lists the valid list of cuts to display for that property.
        /// </param>
        public void Intialize(IEnumerable<string> propertyCodes, IEnumerable<string> cutCodes, IEnumerable<string> crudeCodes, Dictionary<string, List<string>> propCuts)
        {
            // The list is cleared before the null checks, so a call with any null argument leaves
            // it empty.
            Clear();

            if (propertyCodes == null)
                return;
            if (cutCodes == null)
                return;
            if (crudeCodes == null)
                return;
            if (propCuts == null)
                return;

            foreach (string propertyCode in propertyCodes)
            {
                // A property is skipped entirely when it has no entry in propCuts, and a cut is
                // kept only if it is listed for that property. Example: if propCuts maps P1 to C1
                // only, then P1 with C1 and C2 yields just the P1/C1 entry.
                if (propCuts.ContainsKey(propertyCode))
                {
                    foreach (string cutCode in cutCodes)
                    {
                        if (propCuts[propertyCode].Contains(cutCode))
                        {
                            IAfamCutCrudesResult prop = Create(propertyCode, cutCode);
                            if (prop != null && prop.ValueList != null)
                            {
                                prop.ValueList.Intialize(crudeCodes);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Find an existing result for the given property by cut code.
        /// </summary>
        /// <returns>
        /// Returns the result. Returns null if not generated.
        /// </returns>
        public IAfamCutCrudesResult Find(string propertyCode, string cutCode)
        {
            // This is a linear search with ordinal string equality, so codes differing only in
            // case are different entries.
            return _results.FirstOrDefault(x => x.PropertyCode == propertyCode && x.CutCode == cutCode);
        }
        /// <summary>
        /// Create a new individual result for the given property and cut code.
        /// </summary>
        /// <returns>
        /// Returns the result. Either the existing value or the newly created result.
        /// </returns>
        public IAfamCutCrudesResult Create(string propertyCode, string cutCode)
        {
            // Returning the existing entry keeps each property and cut pair unique in the list.
            IAfamCutCrudesResult result = Find(propertyCode, cutCode);
            if (result != null)
            {
                return result;
            }

            //  Not found, create one.
            IAfamCutCrudesResult valueset = new AFAMCutCrudesResult()
            {
                PropertyCode = propertyCode,
                CutCode = cutCode
            };
            _results.Add(valueset);
            return valueset;
        }
        /// <summary>
        /// Create a new individual result for the given property and cut code.
        /// </summary>
        /// <returns>
        /// Returns the result. Either the existing value or the newly created result.
        /// </returns>
        public IAfamCutCrudesResult CreateAt(string propertyCode, string cutCode, int index)
        {
            // The index must name an existing position, 0 to Count minus 1. An empty list
            // therefore always returns null here.
            if (index < 0 || index >= _results.Count)
            {
                return null;
            }

            // When the pair already exists, it is returned where it stands and the index is
            // ignored.
            IAfamCutCrudesResult result = Find(propertyCode, cutCode);
            if (result != null)
            {
                return result;
            }

            //  Not found, create one.
            IAfamCutCrudesResult valueset = new AFAMCutCrudesResult()
            {
                PropertyCode = propertyCode,
                CutCode = cutCode
            };
            _results.Insert(index, valueset);
            return valueset;
        }
        /// <summary>
        /// Remove the result contained for a given property and cut
        /// </summary>
        public void Remove(string propertyCode, string cutCode)
        {
            // Removing a pair that isn't present does nothing.
            IAfamCutCrudesResult result = Find(propertyCode, cutCode);
            if (result == null)
            {
                return;
            }
            if (_results.Contains(result))
            {
                _results.Remove(result);
            }
        }
        #endregion
    }
    #endregion

    #region AFAMCutCrudesResult
    /// <summary>
    /// AFAMCutCrudesResult class
    /// </summary>
    internal class AFAMCutCrudesResult : IAfamCutCrudesResult
    {
        #region Internal Members
        /// <summary>
        /// Each result owns its own value list from construction, so ValueList is never null for
        /// this class.
        /// </summary>
        private IAfamCutCrudesResultValueList _valueList = new AFAMCutCrudesResultValueList();
        /// <summary>
        /// AFAMCutCrudesResult Constructor
        /// </summary>
        public AFAMCutCrudesResult()
        {
        }
        #endregion

        /// <summary>
        /// The unique identifier for this property.
        /// </summary>
        public string PropertyCode
        {
            get;
            set;
        }
        /// <summary>
        /// The unique identifier for this cut.
        /// </summary>
        public string CutCode
        {
            get;
            set;
        }
        /// <summary>
        /// The result string for this property when working on the given cut.
        /// </summary>
        public string Description
        {
            get;
            set;
        }
        /// <summary>
        /// Access to the value list of crude-oil results for this cut.
        /// </summary>
        public IAfamCutCrudesResultValueList ValueList
        {
            get
            {
                return _valueList;
            }
        }
    }
    #endregion
}
