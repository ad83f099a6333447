/*
 * Keeps per-crude result entries, each holding an old value, a new value and a difference, keyed
 * by crude code. Create acts as insert-or-update: it reuses the entry Find returns for the code
 * and overwrites all three values, so codes stay unique. Intialize rebuilds the list with one
 * entry per given code, all values null.
 */
using BelneLia.TorroRex.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    class AFAMCutCrudesResultValueList: IAfamCutCrudesResultValueList
    {
        public void Clear()
        {
            _values.Clear();
        }

        public IEnumerable<IAfamCutCrudesResultValue> Values { get { return _values; } }

        /// <summary>
        /// A null sequence leaves the current entries untouched; repeated codes in the input give a
        /// single entry, because Create reuses it.
        /// </summary>
        public void Intialize(IEnumerable<string> crudeCodes)
        {
            if (crudeCodes == null)
                return;

            Clear();

            crudeCodes.ToList().ForEach(
                crudeCode =>
                {
                    Create(crudeCode, null, null, null);
                }
            );
        }

        public IAfamCutCrudesResultValue Find(string crudeCode)
        {
            return _values.FirstOrDefault( x => x.CrudeCode == crudeCode );
        }

        /// <summary>
        /// Passing null for a value clears that value on an existing entry; a new entry is appended
        /// at the end.
        /// </summary>
        public IAfamCutCrudesResultValue Create(string crudeCode, double? oldValue, double? newValue, double? diff)
        {
            IAfamCutCrudesResultValue value = Find(crudeCode);
            if (value == null)
            {
                value = new AFAMCutCrudesResultValue(crudeCode);
                _values.Add(value);
            }

            value.OldValue = oldValue;
            value.NewValue = newValue;
            value.Diff = diff;
            return value;
        }

        /// <summary>
        /// The index must be an existing position, 0 to Count-1, so an empty list always returns
        /// null, and with two entries index 2 returns null. An existing code stays where it is and
        /// only has its values replaced.
        /// </summary>
        public IAfamCutCrudesResultValue CreateAt(string crudeCode, double? oldValue, double? newValue, double? diff, int index)
        {
            if ((index < 0) || (index >= _values.Count))
                return null;

            IAfamCutCrudesResultValue value = Find(crudeCode);
            if (value == null)
            {
                value = new AFAMCutCrudesResultValue(crudeCode);
                _values.Insert(index, value);
            }

            value.OldValue = oldValue;
            value.NewValue = newValue;
            value.Diff = diff;
            return value;
        }


        /// <summary>
        /// Removes the first entry with this code; unknown codes are ignored.
        /// </summary>
        public void Remove(string crudeCode)
        {
            IAfamCutCrudesResultValue value = Find(crudeCode);
            if (value == null)
                return;
            _values.Remove(value);
        }

        private List<IAfamCutCrudesResultValue> _values = new List<IAfamCutCrudesResultValue>();
    }

    class AFAMCutCrudesResultValue : IAfamCutCrudesResultValue
    {
        public AFAMCutCrudesResultValue(string crudeCode)
        {
            CrudeCode = crudeCode;
        }

        public string CrudeCode { get; set; }
        public double? OldValue { get; set; }
        public double? NewValue { get; set; }
        public double? Diff { get; set; }
    }
}
