using System;

namespace Syretec.Meter
{
    /// <summary>
    /// For ActiveEnergy T1 to T4 the threshold is a percentage, not an absolute value.
    /// </summary>
    public struct LimiterParams
    {
        /// <summary>
        /// Порог лимитера.
        /// Проценты для ActiveEnergy T(1..4).
        /// </summary>
        public double Threshold;

        /// <summary>
        /// Минимальное время между событиями.
        /// Только для мощности и TransmittedData.
        /// </summary>
        public UInt32 MinDurationAfterRise;

        /// <summary>
        /// Минимальное время между событиями.
        /// Только для мощности и TransmittedData.
        /// </summary>
        public UInt32 MinDurationAfterFall;

        /// <summary>
        /// Разрешение при превышении порога. True - разрешает поведение при нарушении.
        /// </summary>
        public bool EnabledOnRise;

        /// <summary>
        /// Разрешение при снижении порога после нарушения. True - разрешает поведение при нарушении.
        /// </summary>
        public bool EnabledOnFall;
    }
}
