/*
 * Serial port kinds, implicitly numbered 0 to 3 in declaration order.
 */
namespace Syretec.Meter;

public enum EnergySharedUartType : int
{
    Opto,
    Embedded,
    Left,
    Right,
};
