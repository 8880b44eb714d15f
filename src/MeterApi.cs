/*
 * Defines the shared enumerations and plain data structs used across the meter API. They cover
 * protocol selection, SPODES port and client choices, firmware image-transfer stages, energy array
 * selectors, tariff rates and schedule kinds. It also holds the SPODES limiter parameter block and
 * a seconds-plus-microseconds time value.
 */
using System.Runtime.InteropServices;
using Syretec.Meter.Protocols;

namespace Syretec.Meter;

public enum ProtocolType
{
    Auto,
    MercuryHex,
    MercuryAscii,
    Spodes
}

public enum SpodesUartType
{
    Current,
    Embedded,
    Left,
    Right,
    Optical
}

public enum SpodesClientType
{
    None,
    Public,
    Reader,
    Admin
}

public enum SpodesImageTransferProgressType
{
    None,
    GetEnabled,
    GetBlockSize,
    Initiate,
    TransferData,
    TransferNotTransferredBlocks,
    Verify,
    CheckImage,
    Activate
}

public enum TotalEnergyArray
{
    Current,
    YearCurrent,
    YearPrevious,
    Month,
    DayCurrent,
    DayPrevious,
    Phases,
    /// <summary>
    /// Months carries an explicit value that breaks the implicit numbering, which runs 0 through 6
    /// for the members before it.
    /// </summary>
    Months = 131,
}

public enum TariffRate
{
    None,
    All,
    One,
    Two,
    Three,
    Four
}

public enum TariffScheduleType
{
    ActiveSeason,
    PassiveSeason,
    ActiveDay,
    PassiveDay,
    ActiveWeek,
    PassiveWeek,
    SpecialDay
}

/// <summary>
/// Fields are laid out sequentially by default for a C# struct, so reordering them changes the
/// marshaled layout.
/// </summary>
public struct SpodesLimiterParams
{
    public double ThresholdActive;
    public double ThresholdNormal;
    public double ThresholdEmergency;
    public byte Unit;
    public uint MinDurationAfterRise;
    public uint MinDurationAfterFall;
    public DlmsObisCode LogNameObject;
    public DlmsMonitoredValue MonitoredValue;
    public DlmsEmergencyProfile EmergencyProfile;
    /// <summary>
    /// The array is marshaled inline as a fixed block of 11 ushorts rather than as a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    public ushort[] EmergencyProfilesList;
    public ushort SizeProfileList;
    public ushort EmergencyProfileListNum;
    public DlmsEmergencyAction EmergencyAction;
    public bool ActiveEmergencyProfile;
    public ControlState ControlState;
    public ControlMode ControlMode;
}

public struct TimeVal
{
    public int tv_sec;
    public int tv_usec;
}
