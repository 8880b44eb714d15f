namespace Syretec.Meter
{
    /// <summary>
    /// Enum of measure unit types.
    /// </summary>
    public enum DlmsMeasureUnitType : int
    {
        /// <summary>
        /// Codes are explicit and not contiguous; they are the protocol's unit numbers.
        /// </summary>
        ActivePower = 27,
        ApparentPower = 28,
        ReactivePower = 29,
        ActiveEnergy = 30,
        ApparentEnergy = 31,
        ReactiveEnergy = 32,
        Current = 33,
        Voltage = 35,
        Frequency = 44,
        ConstMeterActiveEnergy = 45,
        ConstMeterReactiveEnergy = 46,
        ConstMeterApparentEnergy = 47,
        Percent = 56,
        Other = 254,         //  Отлчное от базовых единиц
        Count = 255          //  Считает импульсы
    }
}
