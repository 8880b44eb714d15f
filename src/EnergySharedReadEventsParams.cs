namespace Syretec.Meter;

/// <summary>
/// StartEntry and EndEntry select a journal by record number, whereas the params struct below
/// selects by time.
/// </summary>
public struct EnergySharedReadEventsEntry
{
    /// <summary>
    /// Номер начальной записи.
    /// Первая выгружаемая запись журнала.
    /// </summary>
    public ushort StartEntry;

    /// <summary>
    /// Номер конечной записи.
    /// Последняя выгружаемая запись журнала.
    /// </summary>
    public ushort EndEntry;

    /// <summary>
    /// Код журнала.
    /// </summary>
    public EnergySharedJournalType JournalType;
}

public struct EnergySharedReadEventsParams
{
    /// <summary>
    /// Начальное время выгрузки записей журнала событий.
    /// Первая выгружаемая запись журнала.
    /// </summary>
    public NativeDateTime StartTime;

    /// <summary>
    /// Конечное время выгрузки записей журнала событий.
    /// Последняя выгружаемая запись журнала.
    /// </summary>
    public NativeDateTime EndTime;

    /// <summary>
    /// Код журнала.
    /// </summary>
    public EnergySharedJournalType JournalType;
}
