/*
 * Holds distillation options (IBP, FBP, D2887 option, curve-fit option and D86 method) and pushes
 * them to the case manager's calculator. Every setter stores its value and then calls
 * SetPropCalculator, which returns without effect when there is no manager, so the parameterless
 * constructor gives a detached options object. Save and Restore carry a version int and four of
 * the five values; D86Method is not part of the stream.
 */
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    class AfamDistOptions : IAfamDistOptions
    {
        public AfamDistOptions()
        {
            _ibp = 1.0;
            _fbp = 99.999;
            _D2887option = 0;
            _curveFitOption = 0;
            _D86method = 1;
        }

        public AfamDistOptions(IAfamCaseManager manager)
        {
            _ibp = 1.0;
            _fbp = 99.999;
            _D2887option = 0;
            _curveFitOption = 0;
            _D86method = 1;
            _manager = manager;
        }

        public double IBP
        {
            get
            {
                return _ibp;
            }
            set
            {
                _ibp = value;
                SetPropCalculator();
            }

        }

        public double FBP
        {
            get
            {
                return _fbp;
            }
            set
            {
                _fbp = value;
                SetPropCalculator();
            }
        }

        public int D2887Option
        {
            get
            {
                return _D2887option;
            }
            set
            {
                _D2887option = value;
                SetPropCalculator();
            }
        }

        public int CurveFitOption
        {
            get
            {
                return _curveFitOption;
            }
            set
            {
                _curveFitOption = value;
                SetPropCalculator();
            }
        }

        public int D86Method
        {
            get
            {
                return _D86method;
            }
            set
            {
                _D86method = value;
                // The property is looked up in AfamPropertyList.GetTable(), so the estimation
                // method set here applies wherever that property object is used. A value of 0
                // selects "7 point" and any other value "9 point".
                IAfamProperty distMassPCT = AfamPropertyList.GetTable().Find("Distillation Mass @ X Pct");
                if (value == 0)
                {
                    distMassPCT.EstimationMethod = "7 point";
                }
                else
                {
                    distMassPCT.EstimationMethod = "9 point";
                }
                SetPropCalculator();

            }
        }
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            System.IO.BinaryWriter saveFile = new System.IO.BinaryWriter(saveStream);
            saveFile.Write(_internalVersion);
            saveFile.Flush();
            saveFile.Write(_ibp);
            saveFile.Write(_fbp);
            saveFile.Write(_D2887option);
            saveFile.Write(_curveFitOption);
            saveFile.Flush();

        }

        public void Restore(System.IO.Stream saveStream)
        {
            System.IO.BinaryReader saveFile = new BinaryReader(saveStream);
            // The version is read and discarded, but the read keeps the stream aligned with what
            // Save wrote.
            saveFile.ReadInt32();
            _ibp = saveFile.ReadDouble();
            _fbp = saveFile.ReadDouble();
            _D2887option = saveFile.ReadInt32();
            // Restore sets the fields directly without calling SetPropCalculator, so the
            // calculator keeps its old options until a setter or an explicit call pushes them.
            _curveFitOption = saveFile.ReadInt32();

        }

        public void SetPropCalculator()
        {
            if (_manager == null)
            {
                return;
            }
            // All five current values go to the calculator together, so changing one option
            // resends the other four unchanged.
            _manager.Calculator.SetPCOptions(_ibp, _fbp, _D2887option, _curveFitOption, _D86method);
        }

        private int _internalVersion;
        private double _ibp;
        private double _fbp;
        private int _D2887option;
        private int _curveFitOption;
        private int _D86method;
        private IAfamCaseManager _manager;
    }
}
