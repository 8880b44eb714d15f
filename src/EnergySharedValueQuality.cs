namespace Syretec.Meter;

public enum EnergySharedValueQuality : int
{
    /// <summary>
    /// Good.
    /// </summary>
    Good = 0,

    /// <summary>
    /// Good. Measuring period is incomplete.
    /// </summary>
    GoodPeriodIncomplete = 1,

    /// <summary>
    /// Good. The meter clock changed within the period.
    /// </summary>
    GoodPeriodTimeShift = 2,
           
    /// <summary>
    /// Good. The meter clock changed and the measurement period was from the time of change to the end of the previous period.
    /// </summary>
    GoodPeriodTimeSet = 3, 

    /// <summary>
    /// Good. Date and time changed to for daylight saving time on/off within the period.
    /// </summary>
    GoodPeriodDstOnOff = 4,
 
    /// <summary>
    /// Good. Meter turned off and on within measuring period.
    /// </summary>
    GoodPeriodMeterOnOff = 5,             

    /// <summary>
    /// Unsure.
    /// </summary>
    Uncertain = 64,

    /// <summary>
    /// Bad.
    /// </summary>
    Bad = 128,
    /// <summary>
    /// Values from 128 upward are bad and 64 is uncertain; 0 to 5 are good with a qualifier, so a
    /// check for good is a range test rather than equality with zero.
    /// </summary>
    BadTimeInaccurate = 129,
};
