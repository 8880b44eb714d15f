/*
 * Unit tests for the Utils helpers, MeterSettings.Copy and MeterProtocolException. Each test calls
 * the static helpers directly with fixed inputs and checks exact expected values, so any change to
 * a conversion rule shows up here. The tests share no state and may run in any order.
 */
using System;
using Syretec.Meter;
using Syretec.Meter.Protocols;
using Xunit;

namespace Syretec.Meter.Tests;

public class UtilsTests
{
    [Fact]
    public void MeterAddressFollowsEachProtocolRule()
    {
        // Each protocol maps the same kind of serial number to an address by its own rule, so
        // identical trailing digits can give different addresses. For example, the serial ending
        // "000" yields 1 here, not 0.
        Assert.Equal(123, Utils.MercuryConvertSerialToAddress("12345123"));
        Assert.Equal(56, Utils.MercuryConvertSerialToAddress("12345456"));
        Assert.Equal(1, Utils.MercuryConvertSerialToAddress("12345000"));

        Assert.Equal(100, Utils.SpodesConvertSerialToAddress("12345100"));
        Assert.Equal(87, Utils.SpodesConvertSerialToAddress("12345987"));
        Assert.Equal(23, Utils.SpodesConvertSerialToAddress("12345003"));

        Assert.Equal(5678, Utils.Spodes16BitConvertSerialToAddress("12345678"));
        Assert.Equal(10005, Utils.Spodes16BitConvertSerialToAddress("12340005"));
    }

    [Fact]
    public void TimeConversions()
    {
        var local = new DateTime(2025, 6, 1, 12, 30, 15, DateTimeKind.Local);
        var unix = Utils.LocalTimeToUnixTime(local);
        // Both round trips must return the original local time exactly, so the conversions may not
        // lose whole seconds.
        Assert.Equal(local, Utils.UnixTimeToLocalTime(unix));
        Assert.Equal(local, Utils.TimeValToLocalTime(Utils.LocalTimeToTimeVal(local)));

        var withMicroseconds = new TimeVal { tv_sec = unix, tv_usec = 500000 };
        // The value 500000 in tv_usec must show up as 500 ms, so microseconds are kept, not
        // dropped.
        Assert.Equal(local.AddMilliseconds(500), Utils.TimeValToLocalTime(withMicroseconds));

        // The period is the month's day count times 86400 seconds, with leap-year February 2024
        // giving 29 days.
        Assert.Equal(29u * 86400, Utils.GetMonthPeriod(new DateTime(2024, 2, 10)));
        Assert.Equal(28u * 86400, Utils.GetMonthPeriod(new DateTime(2023, 2, 10)));
    }

    [Fact]
    public void OffsetDstChangesAtTheSwitchHours()
    {
        // 2024: summer time from 31 March 02:00 to 27 October 03:00.
        Assert.Equal(0, Utils.GetOffsetDST(new DateTime(2024, 3, 31, 1, 59, 59)));
        // The switch instant itself counts as summer time in March but as winter time in October.
        Assert.Equal(1, Utils.GetOffsetDST(new DateTime(2024, 3, 31, 2, 0, 0)));
        Assert.Equal(1, Utils.GetOffsetDST(new DateTime(2024, 10, 27, 2, 59, 59)));
        Assert.Equal(0, Utils.GetOffsetDST(new DateTime(2024, 10, 27, 3, 0, 0)));
    }

    [Fact]
    public void ContextIndexIsTheFirstNumberOfThePortName()
    {
        Assert.Equal(3u, Utils.GetContextIndex("COM3"));
        Assert.Equal(12u, Utils.GetContextIndex("/dev/ttyUSB12"));
        // A port name with no digits cannot be parsed, so an exception is expected.
        Assert.Throws<FormatException>(() => Utils.GetContextIndex("/dev/ttyS"));
    }

    [Fact]
    public void MeterSettingsCopyIsDeep()
    {
        var original = new MeterSettings { ContextIndex = 7, BaudRate = 19200 };
        original.Mercury.MeterAddress = 12;
        original.Spodes.MeterAddress = 40;

        var copy = original.Copy();
        Assert.Equal(7u, copy.ContextIndex);
        Assert.Equal(19200u, copy.BaudRate);
        Assert.Equal(12, copy.Mercury.MeterAddress);
        copy.Mercury.MeterAddress = 99;
        copy.Mercury.Password = "000000";
        copy.Spodes.MeterAddress = 98;
        copy.Spodes.Password = "0";

        // Changing the copy's nested Mercury and Spodes settings must leave the original's values
        // unchanged, which shows those objects are not shared.
        Assert.Equal(12, original.Mercury.MeterAddress);
        Assert.Equal("222222", original.Mercury.Password);
        Assert.Equal(40, original.Spodes.MeterAddress);
        Assert.Equal("2222222222222222", original.Spodes.Password);
    }

    [Fact]
    public void ExceptionMessageShowsTheErrorCode()
    {
        Assert.Equal("Ошибка", new MeterProtocolException("Ошибка", 0).Message);
        // A known code adds its description text to the message, while an unknown code adds its
        // eight-digit uppercase hex.
        Assert.Equal("Ошибка Нет связи с ПУ", new MeterProtocolException("Ошибка", 0x80050000).Message);
        Assert.Equal("Ошибка 0x8A070000", new MeterProtocolException("Ошибка", 0x8A070000).Message);
    }
}
