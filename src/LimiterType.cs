namespace Syretec.Meter;

/// <summary>
/// Values are implicit from zero, so the order must match the native limiter codes.
/// </summary>
public enum LimiterType : int
{
    /// <summary>
    /// Electromagnetic fields.
    /// </summary>
    ElectromagneticFields,

    /// <summary>
    /// Unbalance current.
    /// </summary>
    UnbalanceCurrent,

    /// <summary>
    /// Maximum temperature.
    /// </summary>
    MaxTemperature,

    /// <summary>
    /// Открытие крышки.
    /// </summary>
    OpenCover,

    /// <summary>
    /// Активная энергия тарифа 1.
    /// Только значения в процентах.
    /// Считается переводом в процент максимальных значений, задаваемых для обнаружения хищений.
    /// </summary>
    ActiveEnergyT1,

    /// <summary>
    /// Активная энергия тарифа 2.
    /// Только значения в процентах.
    /// Считается переводом в процент максимальных значений, задаваемых для обнаружения хищений.
    /// </summary>
    ActiveEnergyT2,

    /// <summary>
    /// Активная энергия тарифа 3.
    /// Только значения в процентах.
    /// Считается переводом в процент максимальных значений, задаваемых для обнаружения хищений.
    /// </summary>
    ActiveEnergyT3,

    /// <summary>
    /// Активная энергия тарифа 4.
    /// Только значения в процентах.
    /// Считается переводом в процент максимальных значений, задаваемых для обнаружения хищений.
    /// </summary>
    ActiveEnergyT4,

    /// <summary>
    /// Активная мощность, трехфазная сумма.
    /// </summary>
    ActivePower,

    /// <summary>
    /// Максимальный ток.
    /// </summary>
    MaxCurrent,

    /// <summary>
    /// Максимальное напряжение.
    /// </summary>
    MaxVoltage,
}
