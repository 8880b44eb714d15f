/*
 * Pairs a passport parameter type with its double value.
 */
namespace Syretec.Meter;

public struct EnergySharedPassportParam
{
    public EnergySharedPassportParamType ParamType;
    public double ParamValue;
}
