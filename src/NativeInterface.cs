/*
 * Declares the managed entry points into one native meter-client library: shared channel setup,
 * serial line control, and two protocol families whose names begin with Spodes and Mercury. Each
 * call goes straight to a native export through P/Invoke with the Cdecl convention and returns a
 * uint that nothing here interprets. Every entry except Init takes a leading UInt32 index, and
 * that value links a create call to the later reads, writes and close or destroy calls made with
 * it. Results come back either through ref parameters, which are passed as pointers the native
 * side writes into, or through caller-owned unmanaged buffers passed as IntPtr.
 */
using System;
using System.Runtime.InteropServices;

namespace Syretec.Meter;

/// <summary>
/// The class is static and holds no field besides the library name, so nothing is cached between
/// calls on the managed side. Being internal, these entry points are reachable only from inside
/// this assembly.
/// </summary>
internal static class NativeInterface
{
    /// <summary>
    /// Every DllImport below binds to this library name. The runtime resolves it through its normal
    /// native-library probing the first time any entry is called, so a missing file surfaces as
    /// DllNotFoundException at that first call, not at startup.
    /// </summary>
    private const string DLL = "Syretec.Factory.MeterClients.so";
    
    #region Common

    /// <summary>
    /// Both delegates are turned into native function pointers for the call. Those pointers stay
    /// valid only while the delegate objects are reachable, so the caller has to keep both
    /// delegates referenced for as long as the native side may call back through them.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CreateCallbackChannelContext(UInt32 index, DataTransfer read, DataTransfer write);

    /// <summary>
    /// This is the only entry here without an index argument, so it is not tied to any one channel
    /// slot.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Init();

    #endregion
    
    #region Serial

    /// <summary>
    /// portName uses default string marshalling. On Linux and other Unix platforms that produces a
    /// null-terminated UTF-8 copy, which is valid only for the duration of the call.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CreateSerialChannelContext(UInt32 index, string portName);

    /// <summary>
    /// Takes only the index, so the port is identified solely by the index value that was passed
    /// when the context was created.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint CloseSerialChannelContext(UInt32 index);

    /// <summary>
    /// The line state is passed by value as one byte. SerialSetRTS below has the same shape.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SerialSetDTR(UInt32 index, byte state);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SerialSetRTS(UInt32 index, byte state);

    /// <summary>
    /// found and addr are written back through pointers, while serial is a raw pointer to
    /// caller-allocated memory. No size travels with it, so the caller's buffer has to be at least
    /// as large as what the native side writes.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DetectMeter(UInt32 index, ref Int32 found, ref byte addr, IntPtr serial);

    #endregion

    #region Spodes

    /// <summary>
    /// The device address is a UInt16 (0 to 65535), wider than the byte that MercuryCreate takes,
    /// and the timeouts are signed Int32 values. password is marshalled as a temporary
    /// null-terminated copy that is freed when the call returns.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesCreate(UInt32 index, UInt16 addr, Int32 readTimeoutMSec, Int32 frameTimeoutMSec, UInt32 baudRate, string password);

    /// <summary>
    /// Takes only the index, so it acts on whatever was created under that index.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesDestroy(UInt32 index);

    /// <summary>
    /// Fills the caller's buffer, which must hold serialSize bytes. Unlike SpodesReadLogicalName,
    /// this entry reports no written length, so the caller has to find the end of the data inside
    /// the buffer.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadSerialNumber(UInt32 index, IntPtr serialNumber, Int32 serialSize);

    /// <summary>
    /// The buffer size is passed as an int and the number of bytes written comes back in bytesRead,
    /// so the caller should read only that many bytes from the buffer, not the whole size.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLogicalName(UInt32 index, IntPtr logicalName, int size, ref uint bytesRead);

    /// <summary>
    /// Two separate buffers are filled in one call, each with its own limit: size1 belongs to id
    /// and size2 to version. Passing the sizes swapped gives each buffer the other's limit.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadVersion(UInt32 index, IntPtr id, int size1, IntPtr version, int size2);

    /// <summary>
    /// seconds is a signed 32-bit value written back through a pointer. The declaration fixes no
    /// epoch, so converting it to a date is left to the caller.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadTime(UInt32 index, ref Int32 seconds);

    /// <summary>
    /// Mirror of SpodesReadTime, with seconds passed by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteTime(UInt32 index, Int32 seconds);

    /// <summary>
    /// The shift is a UInt16, so only 0 to 65535 can be expressed, and a negative shift cannot be
    /// passed through this signature.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteShiftTime(UInt32 index, UInt16 seconds);

    /// <summary>
    /// The flag comes back as a single byte through a pointer. The declaration does not restrict it
    /// to 0 or 1, and the next entry behaves the same way.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadStatusSeasons(UInt32 index, ref byte seasonFlag);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPermissionDstTime(UInt32 index, ref byte DSTAutoFlag);

    /// <summary>
    /// uartType comes back as a raw Int32. SpodesReadCommSpeed and SpodesReadDeviceAddress take the
    /// SpodesUartType enum instead, so a cast is needed to pass this value on to them.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadCurrentPort(UInt32 index, ref Int32 uartType);

    /// <summary>
    /// success is a UInt32 rather than a bool, so it crosses as a plain 4-byte integer with no bool
    /// conversion. SpodesChangeTimeouts uses the same form.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesChangeProtocol(UInt32 index, ref UInt32 success);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesChangeTimeouts(UInt32 index, ref UInt32 success);

    /// <summary>
    /// loadOn is read as a UInt32 through a pointer, and SpodesWriteLoadState sends the same type
    /// by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLoadState(UInt32 index, ref UInt32 loadOn);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLoadState(UInt32 index, UInt32 loadOn);

    /// <summary>
    /// Three doubles, one per output parameter, are each written through their own pointer in a
    /// single call.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadInstantAmperage(UInt32 index, ref Double amperage1, ref Double amperage2, ref Double amperage3);

    /// <summary>
    /// Follows the same pattern as the amperage read, with a fourth double for the sum.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadInstantPower(UInt32 index, ref Double power1, ref Double power2, ref Double power3, ref Double sumPower);

    /// <summary>
    /// Both values are single bytes written through pointers. SpodesWriteBreakerParams takes the
    /// same two bytes by value, in the same order.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadBreakerParams(UInt32 index, ref byte controlState, ref byte controlMode);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteBreakerParams(UInt32 index, byte controlState, byte controlMode);

    /// <summary>
    /// deviceCodeSize is a UInt32 here, while several other buffer entries take an int size. Either
    /// way, the size has to describe the memory actually allocated behind deviceCode.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadMeterType(UInt32 index, IntPtr deviceCode, UInt32 deviceCodeSize);

    /// <summary>
    /// Both ports and the inactivity timeout are bytes (0 to 255), and the duration is a UInt16 (0
    /// to 65535). MercurySetTransparentMode has the identical shape.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesSetTransparentMode(UInt32 index, byte sourcePort,
        byte destinationPort, byte inactiveTimeout, UInt16 durationTime);

    /// <summary>
    /// The passport struct is passed by reference, so the native side writes into the caller's
    /// variable. Its managed layout has to match the native definition field for field, or values
    /// land at the wrong offsets.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPassport(UInt32 index, ref EnergySharedPassport passportData);

    /// <summary>
    /// Uses the same by-reference struct pattern as SpodesReadPassport.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadInstantValues(UInt32 index, ref EnergySharedInstantValues values);

    /// <summary>
    /// isArtery is a bool with no MarshalAs attribute, so it crosses as a 4-byte integer holding 0
    /// or 1, which is the P/Invoke default for bool.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadInstantValues2(UInt32 index, ref EnergySharedInstantValues values, bool isArtery);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadTemperature(UInt32 index, ref Double temperature);

    /// <summary>
    /// The caller passes pRecords with room for profilePointsCount records and gets back the number
    /// written in pRecordsCount, plus an overflow flag. For example, with a 48-record buffer the
    /// caller passes 48; if pRecordsCount comes back as 30, only the first 30 records are valid.
    /// pOverflow is a bool without MarshalAs, so the native side writes a 4-byte value. The Load1,
    /// Load2, Day and Month variants below share this exact signature.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad(UInt32 index, Int32 startTime, Int32 endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad1(UInt32 index, Int32 startTime, Int32 endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad2(UInt32 index, Int32 startTime, Int32 endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyDay(UInt32 index, Int32 startTime, Int32 endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyMonth(UInt32 index, Int32 startTime, Int32 endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    /// <summary>
    /// The period is reported through a pointer, and SpodesWriteEnergyLoadPeriod sends the same
    /// uint by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoadPeriod(UInt32 index, ref uint periodSec);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteEnergyLoadPeriod(UInt32 index, uint periodSec);

    /// <summary>
    /// The period is read through a pointer, as for the other profiles, and each profile has its
    /// own export.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad1Period(UInt32 index, ref uint periodMSec);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad2Period(UInt32 index, ref uint periodMSec);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteEnergyLoad2Period(UInt32 index, uint periodSec);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteEnergyLoad1Period(UInt32 index, uint periodSec);

    /// <summary>
    /// Day and month period reads follow the same single-output form as the load profiles.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyDayPeriod(UInt32 index, ref uint periodMSec);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyMonthPeriod(UInt32 index, ref uint periodMSec);

    /// <summary>
    /// allEntries and busyEntries are both written through pointers in one call. The next four
    /// entries return the same pair for the other profile kinds.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoadCountEntries(UInt32 index, ref uint allEntries, ref uint busyEntries);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad1CountEntries(UInt32 index, ref uint allEntries, ref uint busyEntries);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad2CountEntries(UInt32 index, ref uint allEntries, ref uint busyEntries);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyDayCountEntries(UInt32 index, ref uint allEntries, ref uint busyEntries);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyMonthCountEntries(UInt32 index, ref uint allEntries, ref uint busyEntries);

    /// <summary>
    /// Entry-based counterpart to SpodesReadEnergyLoad. The range is given as UInt16 entry numbers
    /// (0 to 65535) instead of times, while the buffer, count and overflow arguments work the same
    /// way.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoadEntries(UInt32 index, UInt16 startEntry, UInt16 endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad1Entries(UInt32 index, UInt16 startEntry, UInt16 endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyLoad2Entries(UInt32 index, UInt16 startEntry, UInt16 endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyDayEntries(UInt32 index, UInt16 startEntry, UInt16 endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergyMonthEntries(UInt32 index, UInt16 startEntry, UInt16 endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

    /// <summary>
    /// The five Initialize entries take only the index and return only the uint result, with no
    /// output parameters.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesInitializeLoadProfile(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesInitializeLoad1Profile(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesInitializeLoad2Profile(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesInitializeDayProfile(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesInitializeMonthProfile(UInt32 index);

    /// <summary>
    /// Activation time uses the same signed-seconds form as SpodesReadTime, and
    /// SpodesWriteActivateTime below mirrors it by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadActivateTime(UInt32 index, ref Int32 seconds);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteActivateTime(UInt32 index, Int32 seconds);

    /// <summary>
    /// TariffRate is an enum, so it crosses as its underlying integer. The four energy totals come
    /// back as doubles through separate pointers.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEnergy(UInt32 index, TariffRate tariff, 
        ref Double activeImport, ref Double activeExport, ref Double reactiveImport, ref Double reactiveExport);

    /// <summary>
    /// The mode is one byte in both directions, as a pointer here and by value in the write below.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadDirectSetTime(UInt32 index, ref byte mode);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteDirectSetTime(UInt32 index, byte mode);

    /// <summary>
    /// readParams is a struct passed by value, so it is copied onto the call and native changes to
    /// it never reach the caller's variable. pEvents, with room for eventsCount records, receives
    /// the events; pCount gives the number written, and pOverflow is a 4-byte bool.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEvents(UInt32 index, EnergySharedReadEventsParams readParams, IntPtr pEvents, 
        uint eventsCount, ref uint pCount, ref bool pOverflow);

    /// <summary>
    /// Has the same output contract as SpodesReadEvents, but a by-value entry-range struct selects
    /// the records instead of a parameter struct.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEventsEntries(UInt32 index, EnergySharedReadEventsEntry readEntry, 
        IntPtr pEvents, uint eventsCount, ref uint pCount, ref bool pOverflow);

    /// <summary>
    /// The journal enum selects which event log the two counts refer to. Both counts are written
    /// through pointers.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadEventsCountEntries(UInt32 index, 
        EnergySharedJournalType journal, ref uint allEntries, ref uint busyEntries);

    /// <summary>
    /// Both structs are passed by reference, so a read fills startTime and scheduleParams in place.
    /// The write below sends the same two structs the same way, and their layouts have to match the
    /// native definitions.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    /// <summary>
    /// The active and passive season, day, week and special-day reads all share this signature.
    /// They differ only in which native export they bind to.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadActiveSeasonTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPassiveSeasonTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadActiveDayTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPassiveDayTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadActiveWeekTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPassiveWeekTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadActiveSpecialDayTariffSchedule(UInt32 index, ref NativeDateTime startTime, ref EnergySharedScheduleParams scheduleParams);

    /// <summary>
    /// count is a byte, so at most 255 entries can be requested in one call. countMaxPower returns
    /// how many were actually written to pMaxPower.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadMaxPower(UInt32 index, IntPtr pMaxPower, byte count, ref byte countMaxPower);

    /// <summary>
    /// The billing day is a byte in both directions, the same form MercuryReadBillingDay and
    /// MercuryWriteBillingDay use.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadBillingDay(UInt32 index, ref byte billingDay);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteBillingDay(UInt32 index, byte billingDay);

    /// <summary>
    /// Each limiter read fills the params struct in place and sets isRead, a 4-byte bool that is a
    /// second output beside the uint result.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterElectromagneticFields(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterUnbalanceCurrent(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterMaxTemperature(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterOpenCover(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    /// <summary>
    /// Only the active-energy limiter takes a tariff, so one call covers one tariff at a time.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterActiveEnergy(UInt32 index, TariffRate tariff, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterActivePower(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterMaxCurrent(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadLimiterMaxVoltage(UInt32 index, ref SpodesLimiterParams limiterParams, ref bool isRead);

    /// <summary>
    /// Each limiter write has a second export with a 2 suffix and an identical signature. The
    /// arguments cannot tell the two apart, so the method name chosen is what decides which export
    /// is called.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterElectromagneticFields(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterElectromagneticFields2(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterUnbalanceCurrent(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterUnbalanceCurrent2(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxTemperature(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxTemperature2(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterOpenCover(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterOpenCover2(UInt32 index, ref SpodesLimiterParams limiterParams);

    /// <summary>
    /// The tariff is passed by value ahead of the struct, matching SpodesReadLimiterActiveEnergy.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterActiveEnergy(UInt32 index, TariffRate tariff, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterActiveEnergy2(UInt32 index, TariffRate tariff, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterActivePower(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterActivePower2(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxCurrent(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxCurrent2(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxVoltage(UInt32 index, ref SpodesLimiterParams limiterParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteLimiterMaxVoltage2(UInt32 index, ref SpodesLimiterParams limiterParams);

    /// <summary>
    /// The ratio is a UInt16, so values above 65535 cannot be sent. The voltage ratio below has the
    /// same width.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteCurrentRatio(UInt32 index, UInt16 currentRatio);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteVoltageRatio(UInt32 index, UInt16 voltageRatio);

    /// <summary>
    /// The indication mode is one byte, through a pointer for the read and by value for the write.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadConfigIndicationMode(UInt32 index, ref byte configIndicationMode);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteConfigIndicationMode(UInt32 index, byte configIndicationMode);

    /// <summary>
    /// The coefficient permission byte follows the same read-by-pointer, write-by-value pairing.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadPermissionSpodesCoefficients(UInt32 index, ref byte permissionCoefficients);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWritePermissionSpodesCoefficients(UInt32 index, byte permissionCoefficients);

    /// <summary>
    /// Production info is read into, and written from, caller-owned unmanaged memory of infoSize
    /// bytes. The write sends that buffer's contents exactly as they are.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadMercuryProductionInfo(UInt32 index, IntPtr info, uint infoSize);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteMercuryProductionInfo(UInt32 index, IntPtr info, uint infoSize);

    /// <summary>
    /// image points to unmanaged memory holding fileSize bytes, and progress is a delegate turned
    /// into a native function pointer. Both must stay valid until the call returns, and the
    /// delegate must stay referenced for as long as native code may invoke it.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesUpdateSoft(UInt32 index, IntPtr image, uint fileSize, ImageTransferProgress progress);

    /// <summary>
    /// Both this entry and SpodesReadMeterCode fill a caller buffer of infoSize bytes and report no
    /// written length.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadRealCommunicationSoftwareVersion(UInt32 index, IntPtr info, uint infoSize);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadMeterCode(UInt32 index, IntPtr info, uint infoSize);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesActivatePassiveCalendar(UInt32 index);

    /// <summary>
    /// The password goes as a raw buffer with an explicit size rather than a marshalled string,
    /// unlike SpodesCreate. No terminator is added, and the caller controls the encoding.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesChangePassword(UInt32 index, SpodesClientType clientType, IntPtr password, uint passwordSize);

    /// <summary>
    /// baudRate is an enum written back through a pointer. Any integer the native side stores is
    /// accepted, including values that match no named member, and uartType selects the interface.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadCommSpeed(UInt32 index, ref BaudRate baudRate, SpodesUartType uartType, ref bool isRead);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesWriteCommSpeed(UInt32 index, BaudRate baudRate, SpodesUartType uartType, ref bool isWrite);

    /// <summary>
    /// The address comes back as a UInt16, the same width SpodesCreate accepts.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SpodesReadDeviceAddress(UInt32 index, ref UInt16 addr, SpodesUartType uartType, ref bool isRead);

    #endregion
    
    #region Mercury

    /// <summary>
    /// The address is a single byte (0 to 255), narrower than the UInt16 in SpodesCreate. Read,
    /// write and meter timeouts are separate Int32 values, and password is a temporary marshalled
    /// copy, as in SpodesCreate.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryCreate(UInt32 index, byte addr, byte codePage, Int32 readTimeoutMSec,
        Int32 writeTimeoutMSec, Int32 meterTimeoutMSec, UInt32 baudRate, string password);
    
    /// <summary>
    /// Takes only the index, so its outcome is reported solely through the uint result.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryTestConnection(UInt32 index);

    /// <summary>
    /// Reads two UInt32 outputs at once, whereas MercuryWriteLoadState sets only loadOn.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadLoadState(UInt32 index, ref UInt32 loadOn, ref UInt32 limitPowerOn);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteLoadState(UInt32 index, UInt32 loadOn);

    /// <summary>
    /// values is a caller buffer with room for valuesCount items, and readCount returns how many
    /// were filled.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadInstants(UInt32 index, IntPtr values, uint valuesCount, ref uint readCount);

    /// <summary>
    /// Uses the same signed-seconds output as SpodesReadTime.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadTime(UInt32 index, ref int seconds);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadRemoteDisplaySerial(UInt32 index, ref uint displaySerial);

    /// <summary>
    /// Both times are NativeDateTime structs passed by reference, so their layout must match the
    /// native struct.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteTime(UInt32 index, ref NativeDateTime currentTime, ref NativeDateTime writeTime);

    /// <summary>
    /// Six byte outputs, three for each switch point, are each written through their own pointer.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadDSTTime(UInt32 index, 
        ref byte summerHour, ref byte summerDay, ref byte summerMonth,
        ref byte winterHour, ref byte winterDay, ref byte winterMonth);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadDSTAutoFlag(UInt32 index, ref byte DSTAutoFlag);

    /// <summary>
    /// Four bools are passed by reference, each marshalled as a 4-byte integer, so the native side
    /// writes 16 bytes in total across the four pointers.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadProgrammableFlags(UInt32 index, ref bool seasonFlag, ref bool restartFlag,
        ref bool mFlag, ref bool indFlag);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryGetSummerTime(UInt32 index, ref byte summerFlag);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadModeBreaker(UInt32 index, ref byte modeBreaker);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteModeBreaker(UInt32 index, byte modeBreaker);

    /// <summary>
    /// Limiter parameter sets 1 and 2 share the same two-byte shape, and only set 1 has a write
    /// entry here.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadLimiterParam1(UInt32 index, ref byte modeRise, ref byte modeFall);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadLimiterParam2(UInt32 index, ref byte modeRise, ref byte modeFall);

    /// <summary>
    /// The rise time is a UInt16 read through a pointer, and MercuryWriteTimeRiseLimitPower sends
    /// it by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadTimeRiseLimitPower(UInt32 index, ref UInt16 timeRiseLimitPower);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadLimiterTimeUnbalanceCurrent(UInt32 index, ref UInt16 timeUnbalanceCurrent);

    /// <summary>
    /// The widths are mixed: the first two durations are UInt16 and the last four are bytes.
    /// Because ref arguments must match exactly, passing a variable of the wrong width fails to
    /// compile instead of truncating.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadDurationLimiters(UInt32 index,
        ref UInt16 durationTimeVoltageLimiter, ref UInt16 durationTimeElectromagLimiter, ref byte durationTimeCurrentLimiter,
        ref byte durationTimeTemperLimiter, ref byte durationTimeEnergyLimiter, ref byte durationTimeOpenCoverLimiter);

    /// <summary>
    /// The unbalance value is a double here, while the temperature below is a UInt16.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadValueUnbalanceCurrent(UInt32 index, ref double valueUnbalanceCurrent);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadValueTemperature(UInt32 index, ref UInt16 valueTemperature);

    /// <summary>
    /// The power limit is a double and its period a UInt16, and both have matching write entries.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadPowerLimit(UInt32 index, ref double powerLimit);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadPowerLimitPeriod(UInt32 index, ref UInt16 powerLimitPeriod);

    /// <summary>
    /// tariff is a uint here, and the limit comes back as a UInt32.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadValueLimitEnergy(UInt32 index, uint tariff, ref UInt32 energyLimit);

    /// <summary>
    /// Reads three values, but MercuryWriteReleAutoOnParameters below accepts only the first two.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadReleAutoOnParameters(UInt32 index, ref UInt16 autoOnTimeOut, ref byte autoOnNumber, ref UInt16 autoOnTimer);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteReleAutoOnParameters(UInt32 index, UInt16 autoOnTimeOut, byte autoOnNumber);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteTimeRiseLimitPower(UInt32 index, UInt16 timeRiseLimitPower);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteLimiterTimeUnbalanceCurrent(UInt32 index, UInt16 timeUnbalanceCurrent);

    /// <summary>
    /// Takes five durations, one fewer than MercuryReadDurationLimiters returns, and there is no
    /// energy duration among these inputs.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteDurationLimiters(UInt32 index,
        UInt16 durationTimeVoltageLimiter, UInt16 durationTimeElectromagLimiter,
        byte durationTimeCurrentLimiter, byte durationTimeTemperLimiter, byte durationTimeOpenCoverLimiter);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteValueUnbalanceCurrent(UInt32 index, double valueUnbalanceCurrent);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteValueTemperature(UInt32 index, UInt16 valueTemperature);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWritePowerLimit(UInt32 index, double powerLimit);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWritePowerLimitPeriod(UInt32 index, UInt16 powerLimitPeriod);

    /// <summary>
    /// Here the tariff is a byte and the value a double.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteValueLimitEnergy(UInt32 index, byte tariff, double valueLimitEnergy);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteLimiterParam1(UInt32 index, byte modeRise, byte modeFall);

    /// <summary>
    /// The link number is a single byte written through a pointer.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadLinkNumber(UInt32 index, ref byte linkNumber);

    /// <summary>
    /// uartType and protocolType are raw Int32 values rather than enums, so the compiler does not
    /// check them against any named set.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryChangeProtocol(UInt32 index, Int32 uartType, Int32 protocolType);

    /// <summary>
    /// serial is a buffer of size bytes, and pDateTime is a bare pointer that the caller must back
    /// with memory large enough for what the native side writes.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadSerial(UInt32 index, IntPtr serial, Int32 size, IntPtr pDateTime);

    /// <summary>
    /// The device code goes into a caller buffer of deviceCodeSize bytes, the same form as
    /// SpodesReadMeterType.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadDeviceCode(UInt32 index, IntPtr deviceCode, UInt32 deviceCodeSize);

    /// <summary>
    /// Five version bytes, each 0 to 255, arrive through separate pointers in the order patch,
    /// minor, major, build minor, build major.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadVersion(UInt32 index, ref byte versionPatch, ref byte versionMinor, ref byte versionMajor, ref byte buildMinor, ref byte buildMajor);

    /// <summary>
    /// The variant is a single byte written through a pointer.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadVariant(UInt32 index, ref byte variant);

    /// <summary>
    /// The native side fills singlePhase with true for a single-phase meter.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadPhaseNumber(UInt32 index, ref bool singlePhase);

    /// <summary>
    /// Reset, diagnose and clear-special-days each take only the index and return only the uint.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryFullReset(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryDiagnose(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryClearSpecialDays(UInt32 index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercurySetTransparentMode(UInt32 index, byte sourcePort,
        byte destinationPort, byte inactiveTimeout, UInt16 durationTime);

    /// <summary>
    /// period is a uint and clearMemory a 4-byte bool, and the additional profile below has the
    /// same shape.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryInitLoadProfile(UInt32 index, uint period, bool clearMemory);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryInitAdditionalProfile(UInt32 index, uint period, bool clearMemory);

    /// <summary>
    /// energyArray, reactive and month select what is read. tariff is passed by reference, so its
    /// value after the call may differ from the one passed in. values has room for valuesCount
    /// items, and readCount gives how many were filled.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergy(UInt32 index, TotalEnergyArray energyArray, bool reactive,
        byte month, ref byte tariff, IntPtr values, uint valuesCount, ref uint readCount);

    /// <summary>
    /// Uses the same by-reference passport struct as SpodesReadPassport.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadPassport(UInt32 index, ref EnergySharedPassport passportData);

    /// <summary>
    /// The argument order differs from SpodesReadEnergyLoad: here the buffer pointer comes before
    /// profilePointsCount. A swapped call does not compile, because IntPtr and uint do not convert
    /// implicitly.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyLoad(UInt32 index, Int32 startTime, Int32 endTime, 
        IntPtr pRecords, uint profilePointsCount, ref uint pRecordsCount, ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyLoadPeriod(UInt32 index, ref uint periodSec);

    /// <summary>
    /// Returns the memory size, two dates, the last address and a period in one call, each through
    /// its own pointer. This period is named in minutes, while MercuryReadEnergyLoadPeriod names
    /// seconds.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyLoadLastEntry(UInt32 index, ref uint memorySize, ref NativeDateTime initDate,
        ref uint lastAddress, ref NativeDateTime lastDate, ref uint periodMinutes);

    /// <summary>
    /// Shares the buffer-before-count order of MercuryReadEnergyLoad, as do the day and month reads
    /// below.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyAdditionalProfile(UInt32 index, Int32 startTime,
        Int32 endTime, IntPtr pRecords, uint profilePointsCount, ref uint pRecordsCount,
        ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyAdditionalProfilePeriod(UInt32 index, ref uint periodSec);

    /// <summary>
    /// Has the same seven-output shape as MercuryReadEnergyLoadLastEntry, for the additional
    /// profile.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyAdditionalProfileLastEntry(UInt32 index, ref uint memorySize,
        ref NativeDateTime initDate, ref uint lastAddress, ref NativeDateTime lastDate,
        ref uint periodMinutes);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyDay(UInt32 index, Int32 startTime,
        Int32 endTime, IntPtr pRecords, uint profilePointsCount, ref uint pRecordsCount,
        ref bool pOverflow);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEnergyMonth(UInt32 index, Int32 startTime,
        Int32 endTime, IntPtr pRecords, uint profilePointsCount, ref uint pRecordsCount,
        ref bool pOverflow);

    /// <summary>
    /// The billing day is one byte each way, as in the Spodes pair.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadBillingDay(UInt32 index, ref byte billingDay);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteBillingDay(UInt32 index, byte billingDay);

    /// <summary>
    /// Same contract as SpodesReadEvents, with the params struct copied by value.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadEvents(UInt32 index, EnergySharedReadEventsParams readParams, IntPtr pEvents, 
        uint eventsCount, ref uint pCount, ref bool pOverflow);

    /// <summary>
    /// The index is typed uint here, which is the same type as UInt32. This read takes no start
    /// time, while MercuryWriteTariffSchedule below does.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadTariffSchedule(uint index, ref EnergySharedScheduleParams scheduleParams);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryWriteTariffSchedule(uint index, ref NativeDateTime startTime,
        ref EnergySharedScheduleParams scheduleParams);

    /// <summary>
    /// accessLevelTwo is a 4-byte bool and password a marshalled string, so the level is chosen by
    /// a flag rather than by the enum SpodesChangePassword takes.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryChangePassword(UInt32 index, bool accessLevelTwo, string password);

    /// <summary>
    /// versions is a bare pointer with no size, so the caller must allocate at least as much memory
    /// as the native side fills.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint MercuryReadRealSoftwareVersions(UInt32 index, IntPtr versions);
    
    #endregion
}
