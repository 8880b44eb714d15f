namespace Syretec.Meter;

/// <summary>
/// Values are explicit, so members may be reordered without changing their codes.
/// </summary>
public enum EnergySharedPassportParamType : int
{
    /// <summary>
    /// None meter parameter.
    /// </summary>
    None = 0,

    /// <summary>
    /// тип ТТ.
    /// </summary>
    CurrentRatio = 1,

    /// <summary>
    /// тип ТН.
    /// </summary>
    VoltageRatio = 2,

    /// <summary>
    /// Номинальное напряжение.
    /// </summary>
    VoltageNominal = 3,

    /// <summary>
    /// Номинальный ток.
    /// </summary>
    CurrentNominal = 4,

    /// <summary>
    /// Номинальная частота.
    /// </summary>
    FrequencyNominal = 5,

    /// <summary>
    /// Максимальный ток.
    /// </summary>
    CurrentMaximum = 6,

    /// <summary>
    /// Класс точности при согласованном включении.
    /// </summary>
    VoltageMatched = 7,

    /// <summary>
    /// Постоянная счетчика по активной энергии.
    /// </summary>
    ActiveEnergyConst = 8,

    /// <summary>
    /// Постоянная счетчика по реактивной энергии.
    /// </summary>
    ReactiveEnergyConst = 9,
};
