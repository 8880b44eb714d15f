/*
 * Profile kinds, numbered explicitly 0 to 3 as int values.
 */
namespace Syretec.Meter;

public enum EnergyProfileType : int
{
    Commercial = 0,
    Additional = 1,
    Day = 2,
    Month = 3,
}
