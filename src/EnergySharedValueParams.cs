/*
 * One reading: value type, double value, quality flag and tariff byte.
 */
namespace Syretec.Meter;

public struct EnergySharedValueParams
{
    public EnergySharedValueType ValueType;
    public double Value;
    public EnergySharedValueQuality Quality;
    public byte TariffRate;
};
