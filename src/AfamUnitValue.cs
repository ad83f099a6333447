using System;
using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Windows;


namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// One unit of a dimension. ConversionType picks the formula; ToSIA and ToSIB are the scale and
    /// offset most formulas use.
    /// </summary>
    internal class AfamUnitValue : IAfamUnitValue
    {
		string _description;
		string _name;
		double _toSIB;
		double _toSIA = 1.0;
		string _convType = "norm_conv";
		/// <summary>
		/// FEMPTY marks a missing value and passes through both conversions unchanged.
		/// </summary>
		const double FEMPTY = -32767.0; // = empty value
		const double IBP    = -12345.0; // = initial boiling point
		const double FBP    =  12345.0; // = final boiling point
		const double susA = -9.0806;
		const double susB = 0.37589;
		const double susC = -0.0010865;
		const double susD = 3.2246e-06;
		const double susE = -3.4877e-09;
		// standard engler formula
		const double englerFact = 7.6;
		const double englerLimit = 110.0;
		const double englerA = 38.593;
		const double englerB = 5.8687;
		const double englerC = 0.0067;
		const int _internalVersion = 1;

        public Guid uuid
        {
            get { return _ident; }
        }

        Guid _ident = Guid.NewGuid();

        internal AfamUnitDimension _dimension { get;  set; }

        internal AfamUnitValue(string name, AfamUnitDimension dimension)
        {
			_name = name;
            _dimension = dimension;
        }

        public string Name { get { return _name; } set { _name = value; } }

        public string Description { get { return _description; } set { _description = value; } }

        public double ToSIA { get { return _toSIA; } set { _toSIA = value; } }

        public double ToSIB { get { return _toSIB; } set { _toSIB = value; } }

        public string ConversionType { get { return _convType; } set { _convType = value ; } }

        public double ConvertToSI(double valueInThisUnit)
        {
			double retVal ;
            if (valueInThisUnit == FEMPTY)
                return FEMPTY;

			// An unknown conversion type falls to the default and returns the value unchanged.
			switch (_convType) {
				case "temp_conv":
					if (valueInThisUnit == IBP) 
					{
						return IBP;
					}
					else if (valueInThisUnit == FBP) 
					{
						return FBP;
					}
					
					// Inverse of unit = SI*A + B; e.g. A=1.8, B=32 turns 212 into 100.
					retVal = (valueInThisUnit - _toSIB) / _toSIA;
					break;
				case "gpress_conv":
					// Gauge pressure shifts the other way from temperature: unit = SI*A - B.
					retVal = (valueInThisUnit + _toSIB) / _toSIA;
					break;
				case "API_conv":
					// Near -131.5 the denominator is zero, so 0 is returned instead of dividing.
					if (Math.Abs(valueInThisUnit + 131.5) < 0.0001) 
					{
						retVal = 0.0;
					}
					else
					{
						// SG = A*141.5/(API+131.5); with A=1, API 10 gives 1.0.
						retVal = _toSIA * 141.5 / (valueInThisUnit + 131.5);
					}
					break;
				case "sus_conv":
				    double valueSquared = Math.Pow(valueInThisUnit, 2);
				    double valueCubed = Math.Pow(valueInThisUnit, 3);
				    double valueTo4 = Math.Pow(valueInThisUnit, 4);
					
					// Direct quartic from SUS to the SI value; its inverse in ConvertSIToThis is
					// found by Newton iteration.
					retVal = susE * valueTo4 + susD * valueCubed + susC * valueSquared + susB * valueInThisUnit + susA;
					break;
				case "engler_conv":
					// From 836 up the linear form is used, matching SI 110 and above times 7.6 on
					// the way back.
					if (valueInThisUnit >= 836.0)
					{
						retVal = valueInThisUnit / englerFact;
					}
					else
					{
						// y =  Cx^2 + Bx + A - z
						// find first derivative
						// y' =  2Cx + B
						// use Newton's method to find the final solution
						// x * n = x(n-1) - y(x-1)/y'(x-1)
						// we initilize x value to be 30 (the middle value of engler)
						double precisionLimit = 0.0000000001;
						
						// solver variables
						double xnm1 = 30.0;     // x(n-1)
						
						// y(n-1)
						double ynm1;
						
						// y'(x-1)
						double dynm1;
						
						// initial value guess
						double xn = 30.0;  // this is the initial guess
						
						double diff = 1.0;
						int i = 0 ;
						
						do
						{
							xnm1 = xn;
							
							// y(x-1)
							ynm1 = englerC * xnm1 * xnm1 + englerB * xnm1 + englerA - valueInThisUnit;	// my unit value
							
							// y'(x-1)
							dynm1 = 0.0134 * xnm1  + englerB;
							
							xn = xnm1 - ynm1 / dynm1;
							
							diff = Math.Abs(xn - xnm1);
							
						}
						while (diff >= precisionLimit && ++i < 100);	// limit to 100 iterations, just to be safe
						retVal = xn;
					}
					break;
				case "norm_conv":
					retVal = valueInThisUnit / _toSIA;
					break;
				default: // nonconv_conv
					retVal = valueInThisUnit;
					break;
				}		
		
			
            
			return retVal;
        }

        public double ConvertSIToThis(double valueInSI)
        {
			double retVal;
			
			if (valueInSI == FEMPTY)
                return FEMPTY;

			// Special case: values exactly at -12345.0 or 12345.0 are the initial and final boiling point flags
			string ct = _convType;
			
			if (ct == "temp_conv")
			{
				if (valueInSI == IBP) 
				{
					return IBP;
				}
				else if (valueInSI == FBP)
				{
					return FBP;
				}
				
				retVal = valueInSI * _toSIA + _toSIB;
			}
			else if ( ct == "gpress_conv")
			{
				retVal = valueInSI * _toSIA - _toSIB;
			}
			else if ( ct == "API_conv")
			{
				// SI values under 0.0001, zero and negatives included, give 0 instead of dividing
				// by a tiny or negative value.
				if (valueInSI < 0.0001) 
				{
					retVal = 0.0;
				}
				else 
				{
					retVal = _toSIA * 141.5 / valueInSI - 131.5;
				}
			}
			else if (ct == "sus_conv")
			{
				double precisionLimit = 0.0000000001;
				// loop to find solution
				// ====== Solve to for sus (centistokes) of you value(V) by finding the inverse of a polynomial
				// ====== S(T) = (-3.4877*(10^-9))*T 4 + (3.2246*(10^-6))*T3 - (0.0010865)*T2 + (0.37589)*T -9.0806
				// by Newton's method, which finds the inverse function
				// ===== First compute the first derivative:
				// ===== S'(T) = (-1.39508*(10^-8))*T3 + (9.6738*(10^-6))*T2 - 0.002173 * T + (0.37589)
				// Solver Variables: initial guess

				double xnm1;
				// Starting guess for Newton's method; a poor start or a flat derivative can leave
				// it unconverged after 100 steps.
				double xn = 31.0;

				double error = 1.0;

				int i = 0;
				do
				{
					xnm1 = xn;
					double numb = xnm1;

					double numbTo4 = Math.Pow(numb, 4);
					double numbCube = Math.Pow(numb, 3);
					double numbSq = Math.Pow(numb, 2);

					// This is the numerator of the Newtons method equation
					double ynm1 = susE * numbTo4 + susD * numbCube + susC * numbSq + susB * numb + susA - valueInSI;

					// This is the denominator
					double dynm1 = -1.39508e-08 * numbCube + 9.6738e-06 * numbSq + -0.002173 * numb + susB;

					// This is the final Newton's equationp
					xn = xnm1 - ynm1 / dynm1;

					error = Math.Abs(xn - xnm1);
				}
				while (error >= precisionLimit && ++i < 100);

				retVal = xn;

			}
			else if (ct == "engler_conv")
			{
				// At 110 and above the linear form replaces the quadratic.
				if (valueInSI >= englerLimit)
				{
					retVal = (valueInSI * englerFact);
				}
				else
				{
					retVal =  englerC*Math.Pow(valueInSI,2) + englerB*valueInSI + englerA;
				}
			}
			else if (ct == "norm_conv")
			{
				retVal = valueInSI * _toSIA;
			}
			else
			{
				retVal = valueInSI;
			}

			return retVal;
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Version 1 layout adds the conversion type after the two factors.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Write(_name);
            bw.Write(_description ?? string.Empty);
            bw.Write(_toSIA);
            bw.Write(_toSIB);
            bw.Write(_convType);
            bw.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            int ver = br.ReadInt32();
            _name = br.ReadString();
            _description = br.ReadString();
            _toSIA = br.ReadDouble();
            _toSIB = br.ReadDouble();
			
			// Version 0 records carry no conversion type and keep the default "norm_conv".
			if (ver > 0)
			{
				_convType = br.ReadString();
			}
        }
    }
}
