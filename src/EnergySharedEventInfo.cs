namespace Syretec.Meter;

/// <summary>
/// EventType packs the event code and an occurrence or cancel flag into one byte.
/// </summary>
public struct EnergySharedEventInfo
{
    /// <summary>
    /// Type of journal to which the event is.
    /// </summary>
    public EnergySharedJournalType JournalType;

    /// <summary>
    /// The event type and sign of change using: use MercuryEvents.
    /// +0h - event type
    /// +F0h - event sign
    /// +F0h=0 - occurrence of an event
    /// +F0h=1 - cancel of an event.
    /// </summary>
    public byte EventType;
}
