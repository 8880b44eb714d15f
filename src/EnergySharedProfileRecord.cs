using System.Runtime.InteropServices;

namespace Syretec.Meter;

/// <summary>
/// Запись массива профиля.
/// </summary>
public struct EnergySharedProfileRecord
{
    /// <summary>
    /// Дата и время записи.
    /// </summary>
    public TimeVal DateTime;

    /// <summary>
    /// Значения.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12*5*4)]
    public EnergySharedValueParams[] Values;

    /// <summary>
    /// Количество значений.
    /// </summary>
    public byte ValuesCount;
}
