using System.Runtime.InteropServices;

namespace Syretec.Meter;

/// <summary>
/// ObisCode holds six bytes, one per OBIS group A to F.
/// </summary>
public struct MaxPower
{
    /// <summary>
    /// Время и дата
    /// </summary>
    public NativeDateTime DateTime;

    /// <summary>
    /// Обнаруженное значение превысившего порог.
    /// </summary>
    public EnergySharedValueParams Value;

    /// <summary>
    /// Единица измерения.
    /// </summary>
    public DlmsMeasureUnitType UnitType;

    /// <summary>
    /// Состояние превышения - превышения нет, превышение имело место в случае с профилем, текущее значение с профилем.
    /// </summary>
    public byte Status;

    /// <summary>
    /// Profile OBIS.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public byte[] ObisCode;

    /// <summary>
    /// Название параметра.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
    public string NameParam;

    /// <summary>
    /// обозначение параметра.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
    public string DesignParam;
}
