namespace Syretec.Meter;

/// <summary>
/// Members after InitProfileRecord continue implicitly from 11; WordLossFlag resets to 30, so
/// entries cannot be inserted before it without shifting the later codes.
/// </summary>
public enum MercuryEvents : int
{
    /// <summary>
    /// Текущие дата и время.
    /// </summary>
    CurrentDateTime = 0,

    /// <summary>
    /// Запись отключения питания.
    /// </summary>
    LostPowerRecord = 1,

    /// <summary>
    /// Запись корректировки время/дата.
    /// </summary>
    AdjustDateTimeRecord = 2,

    /// <summary>
    /// Запись отключения фазы L1.
    /// </summary>
    LostPowerP1Record = 3,

    /// <summary>
    /// Запись отключения фазы L2.
    /// </summary>
    LostPowerP2Record = 4,

    /// <summary>
    /// Запись отключения фазы L3.
    /// </summary>
    LostPowerP3Record = 5,
                                                
    /// <summary>
    /// Запись превышения порога потребляемой мощности.
    /// </summary>
    PowerExceed = 6,

    /// <summary>
    /// Запись корректировки расписания.
    /// </summary>
    AdjustTariffRecord = 7,

    /// <summary>
    /// Запись корректировки памяти выходных дней.
    /// </summary>
    AdjustHolidayRecord = 8,

    /// <summary>
    /// Запись сброса значений.
    /// </summary>
    ResetValuesRecord = 9,

    /// <summary>
    /// Запись инициализации профилей.
    /// </summary>
    InitProfileRecord = 10,

    /// <summary>
    /// Запись декрещтирования порога потребленной энергии тарифа 1.
    /// </summary>
    ThresholdEnergyTariff1,

    /// <summary>
    /// Запись декрещтирования порога потребленной энергии тарифа 2.
    /// </summary>
    ThresholdEnergyTariff2,

    /// <summary>
    /// Запись декрещтирования порога потребленной энергии тарифа 3.
    /// </summary>
    ThresholdEnergyTariff3,

    /// <summary>
    /// Запись декрещтирования порога потребленной энергии тарифа 4.
    /// </summary>
    ThresholdEnergyTariff4,

    /// <summary>
    /// Запись изменения порога мощности.
    /// </summary>
    ChangeThresholdPower,

    /// <summary>
    /// Запись изменения порога первого и второго тарифа.
    /// </summary>
    ChangeThresholdEnergy,

    /// <summary>
    /// Запись изменения технологических потерь.
    /// </summary>
    ChangeTechnicalLoss,

    /// <summary>
    /// Запись взлома крышки.
    /// </summary>
    OpenCoverRecord,

    /// <summary>
    /// запись программирования.
    /// </summary>
    Programming,

    /// <summary>
    /// состояние счетчика.
    /// </summary>
    StateMeter,

    /// <summary>
    /// запись изменения расписания макс. мощности.
    /// </summary>
    ChangeSchedulePowerMax,

    /// <summary>
    /// запись сброса контроля превышения макс. мощности.
    /// </summary>
    ResetPowerMax,

    /// <summary>
    /// ток фазы L1.
    /// </summary>
    CurrentL1,

    /// <summary>
    /// ток фазы L2.
    /// </summary>
    CurrentL2,

    /// <summary>
    /// ток фазы L3.
    /// </summary>
    CurrentL3,

    /// <summary>
    /// запись воздействия магнитного поля.
    /// </summary>
    MagneticFieldAffect,

    /// <summary>
    /// Слово потерь питания.
    /// </summary>
    WordLossFlag = 30,

    /// <summary>
    /// Чтение записи отключения питания.
    /// </summary>
    ReadPowerLoss = 31,

    /// <summary>
    /// Верхний порог отключения фазы L1 (Uп.д.зот.)
    /// </summary>
    UMinPdzInOutL1,

    /// <summary>
    /// нижний порог включения фазы L1 (Uп.д.звкл.)
    /// </summary>
    UMinNdzInOutL1,

    /// <summary>
    /// Верхний порог включения фазы L1 (Uп.д.зот.)
    /// </summary>
    UMaxPdzInOutL1,

    /// <summary>
    /// нижний порог отключения фазы L1 (Uн.д.зот.)
    /// </summary>
    UMaxNdzInOutL1,

    /// <summary>
    /// Верхний порог отключения фазы L2 (Uп.д.зот.)
    /// </summary>
    UMinPdzInOutL2,

    /// <summary>
    /// нижний порог включения фазы L2 (Uп.д.звкл.)
    /// </summary>
    UMinNdzInOutL2,

    /// <summary>
    /// Верхний порог включения фазы L2 (Uп.д.зот.)
    /// </summary>
    UMaxPdzInOutL2,

    /// <summary>
    /// нижний порог отключения фазы L2 (Uн.д.зот.)
    /// </summary>
    UMaxNdzInOutL2,

    /// <summary>
    /// Верхний порог отключения фазы L3 (Uп.д.зот.)
    /// </summary>
    UMinPdzInOutL3,

    /// <summary>
    /// нижний порог включения фазы L3 (Uп.д.звкл.)
    /// </summary>
    UMinNdzInOutL3,

    /// <summary>
    /// Верхний порог включения фазы L3 (Uп.д.зот.)
    /// </summary>
    UMaxPdzInOutL3,

    /// <summary>
    /// нижний порог отключения фазы L3 (Uн.д.зот.)
    /// </summary>
    UMaxNdzInOutL3,

    /// <summary>
    /// Верхний порог выключения частоты (Fп.д.зот.)
    /// </summary>
    FMinPdzInOut,

    /// <summary>
    /// нижний порог включения частоты (Fп.д.звкл.)
    /// </summary>
    FMinNdzInOut,

    /// <summary>
    /// Верхний порог включения частоты (Fп.д.зот.)
    /// </summary>
    FMaxPdzInOut,

    /// <summary>
    /// нижний порог отключения частоты (Fн.д.зот.)
    /// </summary>
    FMaxNdzInOut,
};
