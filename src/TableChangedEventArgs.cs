/*
 * Event arguments for one kind of table change: a cut-set change, a property-list change, or a
 * single cell given by cut and property index. The constructor used decides the kind, and the
 * properties report which kind it is.
 */
using System;



namespace BelneLia.TorroRex.AfamData
{
    internal class TableChangedEventArgs : EventArgs
    {
        private CutSetChangedEventArgs _cutArgs;
        private PropertyInstanceListChangedEventArgs _propArgs;
        /// <summary>
        /// Both indices stay at -1 unless the index constructor sets them, so -1 means no single
        /// cell.
        /// </summary>
        private int _propertyIndex = -1;
        private int _cutIndex = -1;

        public TableChangedEventArgs(CutSetChangedEventArgs args)
        {
            _cutArgs = args;
        }
        public TableChangedEventArgs(PropertyInstanceListChangedEventArgs args)
        {
            _propArgs = args;
        }
        public TableChangedEventArgs(int cutIndex, int propertyIndex)
        {
            _cutIndex = cutIndex;
            _propertyIndex = propertyIndex;
        }

        public bool isCutEvent
        {
            get
            {
                return (_cutArgs != null);
            }
        }
        public bool isPropEvent
        {
            get
            {
                return (_propArgs != null);
            }
        }
        public bool isValueEvent
        {
            get
            {
                // Kind is judged only by which wrapped args are non-null, so a wrapped constructor
                // given null also reads as a value event, with both indices at -1.
                return (_propArgs == null && _cutArgs == null);
            }
        }
        public CutSetChangedEventArgs CutEventArgs
        {
            get
            {
                return _cutArgs;
            }
        }
        public PropertyInstanceListChangedEventArgs PropEventArgs
        {
            get
            {
                return _propArgs;
            }
        }
        public int CutIndex
        {
            get
            {
                return _cutIndex;
            }
        }
        public int PropertyIndex
        {
            get
            {
                return _propertyIndex;
            }
        }
    }
}
