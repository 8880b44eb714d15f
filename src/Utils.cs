using System;
using System.Text.RegularExpressions;

namespace Syretec.Meter;

public static class Utils
{
    public static int LocalTimeToUnixTime(DateTime dateTime)
    {
        // The input is converted to UTC first, and seconds are truncated to int. This overflows
        // after 2038.
        return (int)dateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
    }

    public static DateTime UnixTimeToLocalTime(int dateTime)
    {
        // The epoch is created with Kind Unspecified, and ToLocalTime treats it as UTC, which
        // gives the intended conversion.
        var dt = new DateTime(1970, 1, 1);
        dt = dt.AddSeconds(dateTime);
        return dt.ToLocalTime();
    }

    public static TimeVal LocalTimeToTimeVal(DateTime dateTime)
    {
        return new TimeVal { tv_sec = LocalTimeToUnixTime(dateTime) };
    }

    public static DateTime TimeValToLocalTime(TimeVal dateTime)
    {
        // tv_usec is in microseconds, so 1500 µs becomes 1.5 ms.
        return UnixTimeToLocalTime(dateTime.tv_sec).AddMilliseconds(dateTime.tv_usec / 1000.0);
    }

    public static uint GetMonthPeriod(DateTime dateTime)
    {
        // Length of the month in seconds; for example, February 2024 gives 29 × 86400 = 2505600.
        return (uint)(DateTime.DaysInMonth(dateTime.Year, dateTime.Month) * 86400);
    }

    public static uint GetContextIndex(string serialPortName)
    {
        // The first run of digits in the port name becomes the context index, so "COM3" gives 3. A
        // name with no digits throws FormatException.
        return uint.Parse(Regex.Match(serialPortName, @"\d+").Value);
    }

    public static ushort Spodes16BitConvertSerialToAddress(string meterSerial)
    {
        // The last four digits are used, with values 0–16 lifted above 10000. For example,
        // 12340005 gives 10005.
        var address = int.Parse(meterSerial) % 10000;
        if (address < 17) address += 10000;
        return (ushort)address;
    }

    public static ushort SpodesConvertSerialToAddress(string meterSerial)
    {
        var address = int.Parse(meterSerial) % 1000;
        // The last three digits are kept, and values above 124 are cut to two digits. Values below
        // 17 are then raised in steps of 10: 987 → 87, and 3 → 23.
        if (address > 124) address %= 100;
        while (address < 17) address += 10;
        return (ushort)address;
    }

    public static ushort MercuryConvertSerialToAddress(string meterSerial)
    {
        var address = int.Parse(meterSerial) % 1000;
        // The result stays in 1–239: 456 → 56, and 000 → 1.
        if (address > 239) address %= 100;
        if (address == 0) address = 1;
        return (ushort)address;
    }

    public static int GetOffsetDST(DateTime dt)
    {
        // The switch to summer time falls on the last Sunday of March, and the switch back on the
        // last Sunday of October, at 02:00 and 03:00 respectively.
        var dtstBegin = GetLastSpecificDayOfWeekInMonth(new DateTime(dt.Year, 3, 1, 2, 0, 0), DayOfWeek.Sunday);
        var dtstEnd = GetLastSpecificDayOfWeekInMonth(new DateTime(dt.Year, 10, 1, 3, 0, 0), DayOfWeek.Sunday);
        return dt < dtstBegin || dt >= dtstEnd ? 0 : 1;
    }

    public static DateTime GetLastSpecificDayOfWeekInMonth(DateTime dt, DayOfWeek searchDay)
    {
        // The search starts from the month's final day and walks backward, keeping the time of day
        // from the input.
        var result = new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month)).Add(dt.TimeOfDay);
        while (result.DayOfWeek != searchDay) result = result.AddDays(-1);

        return result;
    }
}
