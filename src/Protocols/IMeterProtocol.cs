/*
 * Declares the contract each meter protocol implementation exposes, so callers can drive a meter
 * without knowing its wire protocol. It covers connection and identity, clock and relay control,
 * transparent pass-through, instant readings, load profiles, event journals, tariff schedules,
 * maximum power and limiter settings. The interface extends IDisposable, so callers release an
 * implementation through Dispose or a using block.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Syretec.Meter.Protocols
{
    /// <summary>
    /// General interface implemented by meter protocol.
    /// </summary>
    public interface IMeterProtocol : IDisposable
    {
        ushort Address { get; }
        uint Speed { get; }
        uint ContextIndex { get; }
        CodePage CodePage { get; }
        string SerialNumber { get; }
        string SoftwareVersion { get; }
        bool IsArtery { get; }

        void ChangeProtocol();

        void Connect();
        void Disconnect();

        string GetSerial();
        string GetVersion();
        DateTime GetDateTime();
        void SetDateTime(DateTime dateTime);
        /// <summary>
        /// The shift is a ushort count of seconds, so it cannot exceed 65535 and carries no sign.
        /// </summary>
        void ShiftDateTime(ushort seconds);

        uint GetRelayLoadState();
        bool SetRelayLoadState(uint loadOn);

        int GetSeason();
        int GetDSTAuto();
        byte GetBreakerState();
        void SetBreakerState(byte modeBreaker);

        string GetMeterCode();

        //
        // Transparent Mode
        //
        void SetTransparentMode(byte uartAddress, byte inactiveTimeout = 30, ushort durationTime = 60);

        //
        // Instant values
        //
        (double ActiveDirect, double ActiveOpposite, double ReactiveDirect, double ReactiveOpposite) GetEnergy();
        Dictionary<EnergySharedValueType, double> GetInstants();
        EnergySharedPassport GetPassport();

        //
        // Time settings
        //
        uint GetEnergyProfilePeriod(EnergyProfileType profile);
        void SetEnergyProfilePeriod(EnergyProfileType profile, UInt32 seconds);

        /// <summary>
        /// Profile records come back as a sequence of lists, so a caller can handle them batch by
        /// batch. This overload selects records by time range and the next one by entry numbers.
        /// </summary>
        IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile, DateTime startDateTime, DateTime endDateTime, CancellationToken token);
        /// <summary>
        /// Entry bounds are UInt16, so only entries 0 through 65535 can be addressed.
        /// </summary>
        IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile, UInt16 startEntry, UInt16 endEntry, CancellationToken token);

        (UInt32 AllEntries, UInt32 BusyEntries) GetEnergyProfileCountEntries(EnergyProfileType profile);

        void InitializeProfile(EnergyProfileType profile, UInt32 periodSeconds);
        DateTime ActivateTime { get; set; }
        Byte DirectSetTime { get; set; }

        //
        // Profile elements
        //
        uint GetProfileRangeCount(EnergyProfileType profile, DateTime startDateTime, DateTime endDateTime);

        //
        // Event journals
        //
        List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, DateTime startDateTime, DateTime endDateTime);
        /// <summary>
        /// This runs the same journal query as the time-range overload, but it is bounded by UInt16
        /// entry numbers.
        /// </summary>
        List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, UInt16 startEntry, UInt16 endEntry);
        (UInt32 AllEntries, UInt32 BusyEntries) GetEventsCountEntries(EnergySharedJournalType journal);

        //
        // Schedule
        //

        (DateTime startTime, EnergySharedScheduleParams scheduleParams) GetScheduleParams(TariffScheduleType schedule);
        /// <summary>
        /// Unlike GetScheduleParams, this method takes no TariffScheduleType, so the target
        /// schedule is not chosen by a separate argument here.
        /// </summary>
        void SetScheduleParams(DateTime startDateTime, EnergySharedScheduleParams scheduleParams);

        //
        // Max Power
        //
        List<MaxPower> GetMaxPower();

        Byte BillingDay { get; set; }

        //
        // Limiter control
        //
        LimiterParams GetLimiterParams(LimiterType limiter);
        void SetLimiterParams(LimiterType limiter, LimiterParams limiterParams);


        //
        // Debugging
        //
        String GetRealCommunicationSoftwareVersion();

    }
}
