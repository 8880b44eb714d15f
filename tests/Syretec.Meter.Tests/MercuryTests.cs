/*
 * Runs xUnit facts against a Mercury meter opened through TestMeters, each fact on fresh settings,
 * and pins down what the library must do. The facts cover connecting by found or given address and
 * password, freeing the port on Dispose, identity strings, clock writes and shifts with season
 * flags, and how relay and breaker interact. They also cover energy and instant readings, profile
 * periods and chunked profile reads, journals, tariff schedules, limiters and password changes.
 * Most facts open the meter with using, so Dispose frees the port even when an assertion fails.
 * NewSchedule also supplies the tariff schedule that SpodesTests writes.
 */
using System;
using System.Linq;
using System.Threading;
using Syretec.Meter.Protocols;
using Xunit;

namespace Syretec.Meter.Tests;

public class MercuryTests
{
    /// <summary>
    /// Each call takes a new context index, so no two facts share a meter session.
    /// </summary>
    private static MeterSettings Settings() => TestMeters.NewSettings();

    [Fact]
    public void ConnectsByFoundOrOwnAddressAndRefusesWrongOnes()
    {
        var settings = Settings();
        // With MercuryHex and no address set, the connection must find the address itself. The
        // found address must equal the one derived from the serial number, and the code page must
        // be Hex.
        var meter = TestMeters.OpenMercury(settings);
        var address = meter.Address;
        Assert.Equal(Utils.MercuryConvertSerialToAddress(meter.SerialNumber), address);
        Assert.Equal(CodePage.Hex, meter.CodePage);
        meter.Disconnect();

        // Giving the found address with MercuryAscii must connect at that same address, now with
        // the Ascii code page.
        settings.Mercury.MeterAddress = address;
        meter = TestMeters.OpenMercury(settings, ProtocolType.MercuryAscii);
        Assert.Equal(CodePage.Ascii, meter.CodePage);
        Assert.Equal(address, meter.Address);

        // This value never equals address, because address minus address % 200 is a multiple of
        // 200 and so can't be 1; for example 145 gives 146 and 200 gives 1. A meter asked at
        // another address must refuse with MeterProtocolException.
        settings.Mercury.MeterAddress = (ushort) (address % 200 + 1);
        Assert.Throws<MeterProtocolException>(() => TestMeters.OpenMercury(settings));

        // With the address back at 0, the only changed input is the password "000000", so the
        // expected failure comes from it.
        settings.Mercury.MeterAddress = 0;
        settings.Mercury.Password = "000000";
        Assert.Throws<MeterProtocolException>(() => TestMeters.OpenMercury(settings));
    }

    [Fact]
    public void DisposeReleasesThePort()
    {
        var settings = Settings();
        // After Dispose, FreeSerialPort on the same index must throw, which shows that Dispose
        // already freed it. Opening again on that index must then give a working session.
        TestMeters.OpenMercury(settings).Dispose();
        Assert.Throws<MeterProtocolException>(() => MeterFactory.FreeSerialPort(settings.ContextIndex));

        using var again = TestMeters.OpenMercury(settings);
        Assert.NotNull(again.GetVersion());
    }

    [Fact]
    public void Identity()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        Assert.Matches("^[0-9]{8}$", meter.SerialNumber);
        Assert.Equal(meter.SerialNumber, meter.GetSerial());
        // GetVersion must return this exact string, and the cached SoftwareVersion property must
        // agree with a fresh read.
        Assert.Equal("09.01.02_02.00", meter.GetVersion());
        Assert.Equal(meter.GetVersion(), meter.SoftwareVersion);
        Assert.False(meter.IsArtery);
        Assert.False(string.IsNullOrEmpty(meter.GetMeterCode()));
        Assert.Equal("01.02.03.04", meter.GetRealCommunicationSoftwareVersion());
        Assert.True(meter.IsThreePhased());
    }

    [Fact]
    public void Clock()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // The meter clock must start within five seconds of the host clock.
        Assert.InRange(meter.GetDateTime(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));

        // A July date must give season 1, and the January write further down must give season 0.
        var summer = new DateTime(2025, 7, 15, 12, 0, 0);
        meter.SetDateTime(summer);
        // The three-second window allows for the time between the write and the read.
        Assert.InRange(meter.GetDateTime(), summer, summer.AddSeconds(3));
        Assert.Equal(1, meter.GetSeason());

        // A shift of 100 s is accepted, but a shift of 236 s is refused. The refused shift must
        // leave the clock where the 100 s shift put it, which the next read checks.
        meter.ShiftDateTime(100);
        Assert.InRange(meter.GetDateTime(), summer.AddSeconds(100), summer.AddSeconds(103));
        Assert.Throws<MeterProtocolException>(() => meter.ShiftDateTime(236));
        Assert.InRange(meter.GetDateTime(), summer.AddSeconds(100), summer.AddSeconds(103));

        meter.SetDateTime(new DateTime(2025, 1, 15, 12, 0, 0));
        Assert.Equal(0, meter.GetSeason());
        Assert.Equal(1, meter.GetDSTAuto());
    }

    [Fact]
    public void RelayAndBreaker()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // The relay starts at state 1. Setting it to 0 returns true, and active import power must
        // then read exactly 0.
        Assert.Equal(1u, meter.GetRelayLoadState());
        Assert.True(meter.SetRelayLoadState(0));
        Assert.Equal(0u, meter.GetRelayLoadState());
        Assert.Equal(0, meter.GetInstants()[EnergySharedValueType.PowerActiveImport]);

        // With the breaker set to 0, SetRelayLoadState(1) must return false and leave the relay at
        // 0.
        meter.SetBreakerState(0);
        Assert.Equal(0, meter.GetBreakerState());
        Assert.False(meter.SetRelayLoadState(1));
        Assert.Equal(0u, meter.GetRelayLoadState());
    }

    [Fact]
    public void Readings()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // Only direct energy may be counted, so both opposite totals must be exactly 0.
        var energy = meter.GetEnergy();
        Assert.True(energy.ActiveDirect > 0);
        Assert.Equal(0, energy.ActiveOpposite);
        Assert.True(energy.ReactiveDirect > 0);
        Assert.Equal(0, energy.ReactiveOpposite);

        var instants = meter.GetInstants();
        // The precision argument makes xUnit round both values to one decimal place before
        // comparing them with 230.
        Assert.Equal(230, instants[EnergySharedValueType.VoltageL1], 1);
        Assert.True(instants[EnergySharedValueType.PowerActiveImport] > 0);

        var passport = meter.GetPassport();
        Assert.Equal(meter.SerialNumber, passport.SerialNumber);
        // The passport must carry a nominal voltage of 230 among its parameters.
        Assert.Contains(passport.Params, p => p.ParamType == EnergySharedPassportParamType.VoltageNominal && p.ParamValue == 230);
    }

    [Fact]
    public void ProfilePeriods()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // Commercial starts at 1800 s, and both Commercial and Additional accept new periods. Day
        // reads a fixed 86400 s, and writes to Day or Month must throw.
        Assert.Equal(1800u, meter.GetEnergyProfilePeriod(EnergyProfileType.Commercial));
        meter.SetEnergyProfilePeriod(EnergyProfileType.Commercial, 3600);
        Assert.Equal(3600u, meter.GetEnergyProfilePeriod(EnergyProfileType.Commercial));
        meter.SetEnergyProfilePeriod(EnergyProfileType.Additional, 900);
        Assert.Equal(900u, meter.GetEnergyProfilePeriod(EnergyProfileType.Additional));
        Assert.Equal(86400u, meter.GetEnergyProfilePeriod(EnergyProfileType.Day));
        Assert.Throws<MeterProtocolException>(() => meter.SetEnergyProfilePeriod(EnergyProfileType.Day, 3600));
        Assert.Throws<MeterProtocolException>(() => meter.SetEnergyProfilePeriod(EnergyProfileType.Month, 3600));
    }

    [Fact]
    public void ProfileRecordsByTimeComeInChunks()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // The helper checks 121 Commercial records in three chunks. end repeats its range of 120
        // periods of 1800 s after start.
        var start = TestMeters.AssertChunkedRecordsByTime(meter);
        var end = start.AddSeconds(120 * 1800);

        var entries = meter.GetEnergyProfileCountEntries(EnergyProfileType.Commercial);
        // The Commercial profile holds 4096 entries. The range count must be 121 unless fewer
        // entries are busy; for example, 80 busy entries must give 80.
        Assert.Equal(4096u, entries.AllEntries);
        Assert.InRange(entries.BusyEntries, 1u, 4096u);
        Assert.Equal(Math.Min(121u, entries.BusyEntries), meter.GetProfileRangeCount(EnergyProfileType.Commercial, start, end));
    }

    [Fact]
    public void InitializeAndResetProfile()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // The busy count is taken before InitializeProfile and ResetProfile touch the profile, and
        // it is checked only at the end to show the profile held data.
        var busy = meter.GetEnergyProfileCountEntries(EnergyProfileType.Additional).BusyEntries;

        // InitializeProfile sets the period and leaves busy entries above 0, while ResetProfile
        // sets the period and clears busy entries to 0. Both must throw for Day and Month.
        meter.InitializeProfile(EnergyProfileType.Additional, 3600);
        Assert.Equal(3600u, meter.GetEnergyProfilePeriod(EnergyProfileType.Additional));
        Assert.True(meter.GetEnergyProfileCountEntries(EnergyProfileType.Additional).BusyEntries > 0);

        meter.ResetProfile(EnergyProfileType.Additional, 1800);
        Assert.Equal(1800u, meter.GetEnergyProfilePeriod(EnergyProfileType.Additional));
        Assert.Equal(0u, meter.GetEnergyProfileCountEntries(EnergyProfileType.Additional).BusyEntries);
        Assert.True(busy > 0);

        Assert.Throws<MeterProtocolException>(() => meter.InitializeProfile(EnergyProfileType.Day, 86400));
        Assert.Throws<MeterProtocolException>(() => meter.ResetProfile(EnergyProfileType.Month, 86400));
    }

    [Fact]
    public void TimeWriteShowsInCorrectionJournal()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // The clock read before the write is what the journal must record as the old time, within
        // one second before to three seconds after.
        var before = meter.GetDateTime();
        var moved = new DateTime(2025, 3, 1, 10, 0, 0);
        meter.SetDateTime(moved);

        // One minute either side of the new time must hold exactly one CorrectionTime event and no
        // Access event.
        var events = meter.GetEvents(EnergySharedJournalType.CorrectionTime, moved.AddMinutes(-1), moved.AddMinutes(1));
        var correction = Assert.Single(events);
        Assert.Equal(EnergySharedJournalType.CorrectionTime, correction.EventInfo.JournalType);
        Assert.InRange(Utils.UnixTimeToLocalTime(correction.OldTime.value.tv_sec), before.AddSeconds(-1), before.AddSeconds(3));
        Assert.Empty(meter.GetEvents(EnergySharedJournalType.Access, moved.AddMinutes(-1), moved.AddMinutes(1)));
        // Both numbers here must be 100, whereas SpodesTests gets (100, 2) after two clock writes.
        Assert.Equal((100u, 100u), meter.GetEventsCountEntries(EnergySharedJournalType.CorrectionTime));
    }

    [Fact]
    public void ScheduleAndBillingDay()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        var schedule = NewSchedule();
        // The schedule and its start date are written, and then only the active tables are read
        // back.
        meter.SetScheduleParams(new DateTime(2025, 1, 1), schedule);

        // Reading ActiveSeason straight after the write must give the written schedule.
        // SpodesTests needs ActivatePassiveCalendar before the active tables hold it.
        var read = meter.GetScheduleParams(TariffScheduleType.ActiveSeason).scheduleParams;
        Assert.Equal(1, read.CountSeasons);
        Assert.Equal(4, read.Seasons[0].Month);
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 1 }, read.Weeks[0].DayIds);
        Assert.Equal(7, read.Days[0].Hour);

        // BillingDay is a property that must read back the value set.
        meter.BillingDay = 15;
        Assert.Equal(15, meter.BillingDay);
    }

    /// <summary>
    /// Builds a schedule with full-size arrays (12 seasons, 12 weeks, 84 day entries, 30 special
    /// days) but counts of 1, so only the first entry of each is filled. Each week gets its own
    /// seven-byte DayIds array, so no week's array is null.
    /// </summary>
    internal static EnergySharedScheduleParams NewSchedule()
    {
        var schedule = new EnergySharedScheduleParams
        {
            Seasons = new EnergySharedScheduleSeasonParams[12],
            Weeks = Enumerable.Range(0, 12).Select(_ => new EnergySharedScheduleWeekParams { DayIds = new byte[7] }).ToArray(),
            Days = new EnergySharedScheduleDayParams[84],
            SpecialDays = new EnergySharedScheduleSpecialParams[30],
            CountSeasons = 1, CountWeeks = 1, CountDays = 1
        };
        // From 1 April use week 0, whose first five days map to day id 0 and last two to 1; day 0
        // switches to schedule value 1 at 07:00.
        schedule.Seasons[0] = new EnergySharedScheduleSeasonParams { Month = 4, Day = 1, WeekId = 0 };
        schedule.Weeks[0].DayIds = new byte[] { 0, 0, 0, 0, 0, 1, 1 };
        schedule.Days[0] = new EnergySharedScheduleDayParams { DayId = 0, Hour = 7, Minute = 0, ScheduleValue = 1 };
        return schedule;
    }

    [Fact]
    public void LimitersReadBackWhatWasSet()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        foreach (var limiter in Enum.GetValues<LimiterType>())
        {
            // The duration depends on the limiter (10 plus its enum value), so a read from the
            // wrong limiter would show.
            var duration = 10u + (uint) limiter;
            var set = new LimiterParams { Threshold = 40, MinDurationAfterRise = duration, MinDurationAfterFall = duration, EnabledOnRise = true, EnabledOnFall = false };
            meter.SetLimiterParams(limiter, set);
            var read = meter.GetLimiterParams(limiter);

            Assert.True(read.EnabledOnRise, limiter.ToString());
            Assert.False(read.EnabledOnFall, limiter.ToString());
            // Some limiters read back a fixed threshold instead of the 40 written:
            // ElectromagneticFields 150, OpenCover 1, MaxCurrent 63 (1.05 × 60) and MaxVoltage 276
            // (1.2 × 230). The comparison is to six decimal places.
            var expectedThreshold = limiter switch
            {
                LimiterType.ElectromagneticFields => 150,
                LimiterType.OpenCover => 1,
                LimiterType.MaxCurrent => 1.05 * 60,
                LimiterType.MaxVoltage => 1.2 * 230,
                _ => 40,
            };
            Assert.Equal(expectedThreshold, read.Threshold, 6);
            // Durations are checked only for limiters outside the ActiveEnergyT1 to ActiveEnergyT4
            // range of enum values.
            if (limiter is < LimiterType.ActiveEnergyT1 or > LimiterType.ActiveEnergyT4)
                Assert.Equal((duration, duration), (read.MinDurationAfterRise, read.MinDurationAfterFall));

            // The with expression copies set with the two flags swapped, so each flag is shown to
            // switch both on and off.
            meter.SetLimiterParams(limiter, set with { EnabledOnRise = false, EnabledOnFall = true });
            read = meter.GetLimiterParams(limiter);
            Assert.False(read.EnabledOnRise, limiter.ToString());
            Assert.True(read.EnabledOnFall, limiter.ToString());
        }
    }

    [Fact]
    public void TransparentModeAndChangeProtocol()
    {
        using var meter = TestMeters.OpenMercury(Settings());
        // Transparent mode 1 followed by ChangeProtocol must make Mercury commands fail.
        // TestMeters.OpenSpodes relies on this same switch to reach SPODES.
        meter.SetTransparentMode(1);
        meter.ChangeProtocol();
        Assert.Throws<MeterProtocolException>(() => meter.GetVersion());
    }

    [Fact]
    public void ChangePassword()
    {
        var settings = Settings();
        var meter = TestMeters.OpenMercury(settings);
        // Level 3 and a seven-character password must be refused. Levels 1 and 2 accept six
        // characters.
        Assert.Throws<MeterProtocolException>(() => meter.ChangePassword(3, "123456"));
        Assert.Throws<MeterProtocolException>(() => meter.ChangePassword(2, "1234567"));
        meter.ChangePassword(1, "654321");
        meter.ChangePassword(2, "123456");

        // The settings still carry the earlier password, so opening must fail. Each of the two new
        // passwords must then open a session.
        Assert.Throws<MeterProtocolException>(() => TestMeters.OpenMercury(settings));
        settings.Mercury.Password = "123456";
        Assert.NotNull(TestMeters.OpenMercury(settings).GetVersion());
        settings.Mercury.Password = "654321";
        Assert.NotNull(TestMeters.OpenMercury(settings).GetVersion());
    }
}
