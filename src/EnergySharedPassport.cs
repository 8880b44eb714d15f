using System.Runtime.InteropServices;

namespace Syretec.Meter;

/// <summary>
/// Field order and the fixed sizes below define the native layout; reordering fields or changing a
/// SizeConst breaks every native call that fills this struct.
/// </summary>
public struct EnergySharedPassport
{
    /// <summary>
    /// Zavod nomer (string).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
    public string SerialNumber;

    /// <summary>
    /// Meter type (string).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
    public string MeterType;

    /// <summary>
    /// Metrology version (string).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
    public string MetrologyVersion;

    /// <summary>
    /// Communicate version (string).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
    public string CommunicateVersion;

    /// <summary>
    /// Date meter.
    /// </summary>
    public TimeVal MeterCreateDate;

    /// <summary>
    /// Data meter (string).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
    public string PointData;

    /// <summary>
    /// Meter parameters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public EnergySharedPassportParam[] Params;

    /// <summary>
    /// Count meter parameters.
    /// </summary>
    public byte ParamsCount;
}
