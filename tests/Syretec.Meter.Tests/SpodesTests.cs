/*
 * Runs xUnit facts against the SPODES protocol, reaching it through TestMeters.OpenSpodes, which
 * opens Mercury on a fresh context and switches the meter with ChangeProtocol. The facts follow
 * MercuryTests where both protocols share an operation. They add SPODES-only ones: device address
 * per UART, clock activation, maximum power, profile reads by entry and with cancellation, passive
 * calendars, ratios, indication mode and production info, firmware transfer with progress
 * callbacks, and communication speed. Where behaviour differs, the expected numbers differ too.
 * Limiters must read back exactly what was written, and the CorrectionTime journal must count each
 * clock write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Syretec.Meter.Protocols;
using Xunit;

namespace Syretec.Meter.Tests;

public class SpodesTests
{
    private static MeterSettings Settings() => TestMeters.NewSettings();

    [Fact]
    public void ConnectsByDetectedOrOwnAddressAndRefusesWrongOnes()
    {
        var settings = Settings();
        var meter = TestMeters.OpenSpodes(settings);
        var address = meter.Address;
        // The detected address must equal the one Utils.SpodesConvertSerialToAddress derives from
        // the serial number.
        Assert.Equal(Utils.SpodesConvertSerialToAddress(meter.SerialNumber), address);
        meter.Disconnect();

        settings.Spodes.MeterAddress = address;
        meter = (Spodes) MeterFactory.GetMeter(TestMeters.Port, settings, ProtocolType.Spodes);
        Assert.Equal(address, meter.Address);

        // Address plus one must be refused, and so must a 16-character all-zero password at
        // address 0.
        settings.Spodes.MeterAddress = (ushort) (address + 1);
        Assert.Throws<MeterProtocolException>(() => MeterFactory.GetMeter(TestMeters.Port, settings, ProtocolType.Spodes));

        settings.Spodes.MeterAddress = 0;
        settings.Spodes.Password = "0000000000000000";
        Assert.Throws<MeterProtocolException>(() => MeterFactory.GetMeter(TestMeters.Port, settings, ProtocolType.Spodes));
    }

    [Fact]
    public void DisposeReleasesThePortAfterChangeProtocolToo()
    {
        var settings = Settings();
        // Dispose must free the port both on a plain session and after ChangeProtocol, which
        // FreeSerialPort shows by throwing. ChangeProtocol from SPODES switches the meter back, so
        // the Mercury open below works.
        TestMeters.OpenSpodes(settings).Dispose();
        Assert.Throws<MeterProtocolException>(() => MeterFactory.FreeSerialPort(settings.ContextIndex));

        var meter = (Spodes) MeterFactory.GetMeter(TestMeters.Port, settings, ProtocolType.Spodes);
        meter.ChangeProtocol();
        meter.Dispose();
        Assert.Throws<MeterProtocolException>(() => MeterFactory.FreeSerialPort(settings.ContextIndex));

        using var mercury = TestMeters.OpenMercury(settings);
        Assert.Equal(Utils.MercuryConvertSerialToAddress(mercury.SerialNumber), mercury.Address);
    }

    [Fact]
    public void Identity()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        Assert.Matches("^[0-9]{8}$", meter.SerialNumber);
        Assert.Equal(meter.SerialNumber, meter.GetSerial());
        Assert.Equal("SIM3PH_01.02.03", meter.GetVersion());
        Assert.Equal(meter.GetVersion(), meter.SoftwareVersion);
        Assert.False(meter.IsArtery);
        Assert.False(string.IsNullOrEmpty(meter.GetMeterCode()));
        Assert.False(string.IsNullOrEmpty(meter.GetDeviceCode()));
        Assert.Equal("01.02.03.04", meter.GetRealCommunicationSoftwareVersion());
        // The device address read for the current UART must equal the session address.
        Assert.Equal(meter.Address, meter.GetDeviceAddress(SpodesUartType.Current));
    }

    [Fact]
    public void Clock()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        // Unlike MercuryTests, the starting clock is not compared with the host clock. The season
        // flags are checked the same way.
        var summer = new DateTime(2025, 7, 15, 12, 0, 0);
        meter.SetDateTime(summer);
        Assert.InRange(meter.GetDateTime(), summer, summer.AddSeconds(3));
        Assert.Equal(1, meter.GetSeason());

        meter.ShiftDateTime(30);
        Assert.InRange(meter.GetDateTime(), summer.AddSeconds(30), summer.AddSeconds(33));

        meter.SetDateTime(new DateTime(2025, 1, 15, 12, 0, 0));
        Assert.Equal(0, meter.GetSeason());
        Assert.Equal(1, meter.GetDSTAuto());

        // DirectSetTime and ActivateTime are properties that must read back the values set.
        meter.DirectSetTime = 1;
        Assert.Equal(1, meter.DirectSetTime);
        var activation = new DateTime(2026, 2, 1, 0, 0, 0);
        meter.ActivateTime = activation;
        Assert.Equal(activation, meter.ActivateTime);
    }

    [Fact]
    public void RelayAndBreaker()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        // Here the breaker starts at 1, and setting it to 4 leaves the relay at 1. Breaker 0, set
        // further down, makes SetRelayLoadState(1) return false.
        Assert.Equal(1u, meter.GetRelayLoadState());
        Assert.Equal(1, meter.GetBreakerState());
        meter.SetBreakerState(4);
        Assert.Equal(4, meter.GetBreakerState());
        Assert.Equal(1u, meter.GetRelayLoadState());

        Assert.True(meter.SetRelayLoadState(0));
        Assert.Equal(0u, meter.GetRelayLoadState());
        Assert.Equal(0, meter.GetInstants()[EnergySharedValueType.PowerActiveImport]);

        meter.GetBreakerState();
        meter.SetBreakerState(0);
        Assert.Equal(0, meter.GetBreakerState());
        Assert.False(meter.SetRelayLoadState(1));
        Assert.Equal(0u, meter.GetRelayLoadState());
    }

    [Fact]
    public void Readings()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var energy = meter.GetEnergy();
        Assert.True(energy.ActiveDirect > 0);
        Assert.True(energy.ReactiveDirect > 0);
        Assert.Equal(0, energy.ActiveOpposite);

        var instants = meter.GetInstants();
        // Frequency must be exactly 50, and the L1 current must be positive.
        Assert.Equal(50, instants[EnergySharedValueType.Frequency]);
        Assert.True(instants[EnergySharedValueType.CurrentL1] > 0);

        var passport = meter.GetPassport();
        Assert.Equal(meter.SerialNumber, passport.SerialNumber);
        Assert.Contains(passport.Params, p => p.ParamType == EnergySharedPassportParamType.CurrentNominal);
    }

    [Fact]
    public void ProfilePeriods()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        Assert.Equal(1800u, meter.GetEnergyProfilePeriod(EnergyProfileType.Commercial));
        meter.SetEnergyProfilePeriod(EnergyProfileType.Commercial, 900);
        Assert.Equal(900u, meter.GetEnergyProfilePeriod(EnergyProfileType.Commercial));
        meter.SetEnergyProfilePeriod(EnergyProfileType.Additional, 3600);
        Assert.Equal(3600u, meter.GetEnergyProfilePeriod(EnergyProfileType.Additional));
        Assert.Equal(86400u, meter.GetEnergyProfilePeriod(EnergyProfileType.Day));
        // The Month period is 28 days: 28 × 86400 = 2419200.
        Assert.Equal(2419200u, meter.GetEnergyProfilePeriod(EnergyProfileType.Month));
        Assert.Throws<MeterProtocolException>(() => meter.SetEnergyProfilePeriod(EnergyProfileType.Day, 3600));
        Assert.Throws<MeterProtocolException>(() => meter.SetEnergyProfilePeriod(EnergyProfileType.Month, 3600));
    }

    [Fact]
    public void ProfileRecordsByTimeAndByEntry()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var start = TestMeters.AssertChunkedRecordsByTime(meter);
        var end = start.AddSeconds(120 * 1800);

        // Entries 10 to 129 make 120 records, which must arrive in three chunks with exactly 1800
        // s between consecutive times.
        var byEntry = meter.GetEnergyProfileRecords(EnergyProfileType.Commercial, (ushort) 10, (ushort) 129, CancellationToken.None).ToList();
        Assert.Equal(3, byEntry.Count);
        var times = byEntry.SelectMany(chunk => chunk).Select(r => r.DateTime.tv_sec).ToList();
        Assert.Equal(120, times.Count);
        Assert.All(times.Zip(times.Skip(1)), pair => Assert.Equal(1800, pair.Second - pair.First));
        // A range that runs up to ushort.MaxValue must give one chunk. Take(2) stops enumeration
        // after at most two chunks, so the check can't read endlessly.
        Assert.Single(meter.GetEnergyProfileRecords(EnergyProfileType.Commercial, (ushort) 65500, ushort.MaxValue, CancellationToken.None).Take(2));

        // A token cancelled before the call must make the by-time read yield no chunks.
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        Assert.Empty(meter.GetEnergyProfileRecords(EnergyProfileType.Commercial, start, end, cancel.Token));
    }

    [Fact]
    public void ProfileEntriesAndInitialization()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var start = DateTime.Now.AddHours(-2);
        // A range of four 1800 s periods must count 5 entries, both ends included, as with 121
        // records over 120 periods. 15 January to 15 March must count 3 monthly entries.
        Assert.Equal(5u, meter.GetProfileRangeCount(EnergyProfileType.Commercial, start, start.AddSeconds(4 * 1800)));
        Assert.Equal(3u, meter.GetProfileRangeCount(EnergyProfileType.Month, new DateTime(2025, 1, 15), new DateTime(2025, 3, 15)));
        // Every profile type must start with busy entries. InitializeProfile with 0 must clear
        // them, after which the range count is 0 as well.
        foreach (var profile in Enum.GetValues<EnergyProfileType>())
        {
            var entries = meter.GetEnergyProfileCountEntries(profile);
            Assert.True(entries.BusyEntries > 0, profile.ToString());
            Assert.True(entries.AllEntries >= entries.BusyEntries);

            meter.InitializeProfile(profile, 0);
            Assert.Equal(0u, meter.GetEnergyProfileCountEntries(profile).BusyEntries);
            Assert.Equal(0u, meter.GetProfileRangeCount(profile, start, DateTime.Now));
        }
    }

    [Fact]
    public void Journals()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var moved = new DateTime(2025, 3, 1, 10, 0, 0);
        // Two clock writes an hour apart must make two CorrectionTime entries, hence the pair
        // (100, 2).
        meter.SetDateTime(moved);
        meter.SetDateTime(moved.AddHours(1));

        var counts = meter.GetEventsCountEntries(EnergySharedJournalType.CorrectionTime);
        Assert.Equal((100u, 2u), counts);
        var first = Assert.Single(meter.GetEvents(EnergySharedJournalType.CorrectionTime, moved.AddMinutes(-1), moved.AddMinutes(1)));
        // The first event's time must fall within three seconds after the time written.
        Assert.InRange(Utils.UnixTimeToLocalTime(first.Time.value.tv_sec), moved, moved.AddSeconds(3));

        // Entry indexes 0 to 1 must return both events. The second event's old time is the clock
        // just after the first write.
        var byEntry = meter.GetEvents(EnergySharedJournalType.CorrectionTime, 0, 1);
        Assert.Equal(2, byEntry.Count);
        Assert.InRange(byEntry[1].OldTime.value.tv_sec, first.Time.value.tv_sec, first.Time.value.tv_sec + 3);
        Assert.Empty(meter.GetEvents(EnergySharedJournalType.Access, moved, moved.AddDays(1)));
    }

    [Fact]
    public void PassiveCalendarBecomesActive()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var startTime = new DateTime(2026, 1, 1, 0, 0, 0);
        // The schedule from MercuryTests lands in the passive tables. All three passive types must
        // return it with the start time, while the active season stays empty until
        // ActivatePassiveCalendar.
        meter.SetScheduleParams(startTime, MercuryTests.NewSchedule());

        foreach (var passive in new[] { TariffScheduleType.PassiveSeason, TariffScheduleType.PassiveDay, TariffScheduleType.PassiveWeek })
        {
            var read = meter.GetScheduleParams(passive);
            Assert.Equal(startTime, read.startTime);
            Assert.Equal(4, read.scheduleParams.Seasons[0].Month);
        }
        Assert.Equal(0, meter.GetScheduleParams(TariffScheduleType.ActiveSeason).scheduleParams.CountSeasons);

        // After activation, all four active types, SpecialDay included, must report the start time
        // and the 07:00 day entry.
        meter.ActivatePassiveCalendar();
        foreach (var active in new[] { TariffScheduleType.ActiveSeason, TariffScheduleType.ActiveDay, TariffScheduleType.ActiveWeek, TariffScheduleType.SpecialDay })
        {
            var read = meter.GetScheduleParams(active);
            Assert.Equal(startTime, read.startTime);
            Assert.Equal(7, read.scheduleParams.Days[0].Hour);
        }
    }

    [Fact]
    public void MaxPowerAndBillingDay()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        // There must be between 1 and 20 maximum power records, all in active power units, and the
        // first must be positive.
        var maxPower = meter.GetMaxPower();
        Assert.InRange(maxPower.Count, 1, 20);
        Assert.All(maxPower, p => Assert.Equal(DlmsMeasureUnitType.ActivePower, p.UnitType));
        Assert.True(maxPower[0].Value.Value > 0);

        meter.BillingDay = 25;
        Assert.Equal(25, meter.BillingDay);
    }

    [Fact]
    public void LimitersReadBackWhatWasSet()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        foreach (var limiter in Enum.GetValues<LimiterType>())
        {
            // Every field depends on the limiter, and, unlike Mercury, the whole value read back
            // must equal the one written.
            var set = new LimiterParams
            {
                Threshold = 100 + (int) limiter, MinDurationAfterRise = 5 + (uint) limiter,
                MinDurationAfterFall = 50 + (uint) limiter, EnabledOnRise = true, EnabledOnFall = false
            };
            meter.SetLimiterParams(limiter, set);
            Assert.Equal(set, meter.GetLimiterParams(limiter));

            set = set with { EnabledOnRise = false, EnabledOnFall = true };
            meter.SetLimiterParams(limiter, set);
            Assert.Equal(set, meter.GetLimiterParams(limiter));
        }
    }

    [Fact]
    public void RatiosIndicationFactorsAndProductionInfo()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        // The ratios written must show up as passport parameters.
        meter.SetCurrentRatio(40);
        meter.SetVoltageRatio(100);
        var passport = meter.GetPassport();
        Assert.Contains(passport.Params, p => p.ParamType == EnergySharedPassportParamType.CurrentRatio && p.ParamValue == 40);
        Assert.Contains(passport.Params, p => p.ParamType == EnergySharedPassportParamType.VoltageRatio && p.ParamValue == 100);

        meter.SetConfigIndicationMode(3);
        Assert.Equal(3, meter.GetConfigIndicationMode());
        meter.SetPermissionFactors(1);
        Assert.Equal(1, meter.GetPermissionFactors());

        // Production info is 12 bytes, here 100 to 111, and a 13-byte array must be refused.
        var info = Enumerable.Range(100, 12).Select(i => (byte) i).ToArray();
        meter.SetMercuryProductionInfo(info);
        Assert.Equal(info, meter.GetMercuryProductionInfo());
        Assert.Throws<MeterProtocolException>(() => meter.SetMercuryProductionInfo(new byte[13]));
    }

    [Fact]
    public void UpdateSoftReportsStepsAndCanBeCancelled()
    {
        using var meter = TestMeters.OpenSpodes(Settings());
        var steps = new List<(SpodesImageTransferProgressType Step, byte Percent)>();
        // The callback records each step and its percent and leaves the stop flag alone.
        ImageTransferProgress progress = (nint _, SpodesImageTransferProgressType step, byte percent, ref bool _) =>
        {
            steps.Add((step, percent));
            return 0;
        };
        meter.UpdateSoft(new byte[1000], progress);

        var order = steps.Select(s => s.Step).Distinct().ToList();
        // Distinct steps must appear in declared enum order, covering every value except the
        // first.
        Assert.Equal(Enum.GetValues<SpodesImageTransferProgressType>().Skip(1), order);
        // TransferData percentages must come more than once, never decrease and end at 100.
        var transfer = steps.Where(s => s.Step == SpodesImageTransferProgressType.TransferData).Select(s => (int) s.Percent).ToList();
        Assert.True(transfer.Count > 1);
        Assert.Equal(transfer.OrderBy(p => p), transfer);
        Assert.Equal(100, transfer[^1]);

        ImageTransferProgress cancel = (nint _, SpodesImageTransferProgressType step, byte _, ref bool stop) =>
        {
            // Setting the stop flag at Initiate must abort the update with MeterProtocolException.
            stop = step == SpodesImageTransferProgressType.Initiate;
            return 0;
        };
        Assert.Throws<MeterProtocolException>(() => meter.UpdateSoft(new byte[1000], cancel));
        GC.KeepAlive(progress);
        GC.KeepAlive(cancel);
    }

    [Fact]
    public void ChangePasswordCommSpeedTransparentModeAndProtocol()
    {
        var settings = Settings();
        var meter = TestMeters.OpenSpodes(settings);
        // After the admin password changes, the settings must carry the new one for the next open.
        meter.ChangePassword(SpodesClientType.Admin, "1234567890123456");
        settings.Spodes.Password = "1234567890123456";
        meter = (Spodes) MeterFactory.GetMeter(TestMeters.Port, settings, ProtocolType.Spodes);

        // The Left UART speed changes from 9600 to 19200 without affecting Right. 12345 must throw
        // ArgumentException or a subtype of it.
        Assert.Equal(9600u, meter.GetCommSpeed(SpodesUartType.Left));
        meter.SetCommSpeed(19200, SpodesUartType.Left);
        Assert.Equal(19200u, meter.GetCommSpeed(SpodesUartType.Left));
        Assert.Equal(9600u, meter.GetCommSpeed(SpodesUartType.Right));
        Assert.ThrowsAny<ArgumentException>(() => meter.SetCommSpeed(12345, SpodesUartType.Left));

        // Transparent mode 2 followed by ChangeProtocol returns the meter to Mercury, which must
        // then open with the same settings.
        meter.SetTransparentMode(2);
        meter.ChangeProtocol();
        using var mercury = TestMeters.OpenMercury(settings);
        Assert.NotNull(mercury.GetVersion());
    }
}
