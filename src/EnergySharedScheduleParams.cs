/*
 * Describes a tariff schedule as four fixed-size inline arrays of seasons, weeks, day entries and
 * special days, each followed by a byte count of its entries. Each season start date carries a
 * week id, and each week lists seven day ids.
 */
using System.Runtime.InteropServices;

namespace Syretec.Meter
{
    public struct EnergySharedScheduleSeasonParams
    {
        public byte Month;
        public byte Day;
        public byte WeekId;	// [0x00..0x0B] StartSeason 01..12
    }

    public struct EnergySharedScheduleWeekParams
    {
        public byte WeekId; // [0x00..0x0B] Week 01..12

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] DayIds; // [0x00..0x03] Days 1..7
    }

    public struct EnergySharedScheduleDayParams
    {
        public byte DayId; // [0x00..0x03] ID модифицируемого параметра 00..03
        public byte Hour; // [0x00..0x17] Время модифицируемого параметра часы 
        public byte Minute; // [0x00..0x3B] Время модифицируемого параметра минуты 
        public byte ScheduleValue; // [0x00..0x03] Новое значение параметра 0 1 2 3 
    };

    public struct EnergySharedScheduleSpecialParams
    {
        public byte Month;
        public byte Day;
        public byte DayId; // Номер спец. дня 1..30 	( [0x01..0x1E] )
    };

    public struct EnergySharedScheduleParams
    {
        /// <summary>
        /// ByValArray marshals exactly 12 elements inline, so the managed array must have that
        /// length when the struct is marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public EnergySharedScheduleSeasonParams[] Seasons;

        public byte CountSeasons;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public EnergySharedScheduleWeekParams[] Weeks;

        public byte CountWeeks;

        /// <summary>
        /// Holds up to 12 * 7 = 84 day entries, and the byte CountDays can express that.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12 * 7)]
        public EnergySharedScheduleDayParams[] Days;

        public byte CountDays;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public EnergySharedScheduleSpecialParams[] SpecialDays;

        public byte CountSpecialDays;
    };
};
