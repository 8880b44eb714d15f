namespace Syretec.Meter
{
    /// <summary>
    /// Members after None are implicit and sequential, so the order must match the native journal
    /// codes.
    /// </summary>
    public enum EnergySharedJournalType : int
    {
        /// <summary>
        /// No journal.
        /// </summary>
        None = 0,

        /// <summary>
        /// Voltage journal.
        /// </summary>
        Voltage,

        /// <summary>
        /// Current journal.
        /// </summary>
        Current,

        /// <summary>
        /// Power supply journal.
        /// </summary>
        PowerSupply,

        /// <summary>
        /// Configuration journal.
        /// </summary>
        Configuration,

        /// <summary>
        /// External influence journal.
        /// </summary>
        External,

        /// <summary>
        /// Communication journal.
        /// </summary>
        Communication,

        /// <summary>
        /// Access journal.
        /// </summary>
        Access,

        /// <summary>
        /// Self test journal.
        /// </summary>
        SelfTest,

        /// <summary>
        /// Reactive power journal.
        /// </summary>
        ReactivePower,

        /// <summary>
        /// Specific mercury events.
        /// </summary>
        SpecificMercury,

        /// <summary>
        /// Power control journal.
        /// </summary>
        Pke,

        /// <summary>
        /// Correction time journal.
        /// </summary>
        CorrectionTime,

        /// <summary>
        /// State input/output.
        /// </summary>
        StateInputOutput,

        /// <summary>
        /// Telesignalization.
        /// </summary>
        Telesignalization,
    }
}
