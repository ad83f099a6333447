/*
 * Holds the distillation settings as three int options and IBP and FBP doubles, plus a
 * SetPropCalculator method that takes no arguments.
 */
using System;
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamDistOptions
    {
        int CurveFitOption { get; set; }
        int D2887Option { get; set; }
        int D86Method { get; set; }
        double FBP { get; set; }
        double IBP { get; set; }
        void SetPropCalculator();
    }
}
