namespace Syretec.Meter
{
    /// <summary>
    /// AllowOn marks the state where switching on is allowed but not yet performed.
    /// </summary>
    public enum ControlState : int
    {
        /// <summary>
        /// Состояние выключено.
        /// </summary>
        Off,

        /// <summary>
        /// Состояние включено.
        /// </summary>
        On,

        /// <summary>
        /// Запрос состояния включения.
        /// </summary>
        AllowOn,
    }
}
