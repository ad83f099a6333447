using System;
using System.Reflection;

namespace BelneLia.TorroRex
{
    internal class AfamCommonAssemblyInfo
    {
        #region Assembly Attribute Accessors

        public const string CompanyName = "Contoso Software, Inc.";

        public const string LegalTrademark = @"BelneLia is a registered trademark of Contoso Software, Inc.";

        public const string LegalCopyright = @"Copyright © 2020 Contoso Software, Inc.";

        public const string ProductName = @"Contoso Assay Management";

        public const string AssemblyVersion = @"7.0.0.389";
        public const string FileNumberVersion = @"7.0.0.389";

        public const string aspenONEVersion = "V12";

        public const string AssemblyName = @"";

        public const string AssemblyTitle = @"";

        public const string AssemblyDescription = @"";

        public const string AssemblyProductWithVersion = @"Contoso Assay Management V12";

        public const short AssemblyCopyrightFrom = 2013;

        public const short AssemblyCopyrightTo = 2020;

        public const string AssemblyCopyrightFrom_string = @"2013";

        public const string AssemblyCopyrightTo_string = @"2020";

        #endregion
    }
}
