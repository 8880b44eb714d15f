using System.Runtime.InteropServices;

namespace Syretec.Meter;

/// <summary>
/// Структура для чтения записей журналов событий
/// </summary>
public struct EnergySharedEventParams
{
    /// <summary>
    /// Событие
    /// </summary>
    public EnergySharedEventInfo EventInfo;

    /// <summary>
    /// Время самого события.
    /// </summary>
    public NativeDateTime Time;

    /// <summary>
    /// Массив данных (payload), тип и формат которых зависит от типа события, может быть нулевой длины.
    /// Пример для трехфазного счетчика:
    /// ValueEvent - мощность первой фазы при переходе через линию управления;
    /// Data - [0] - чтение номера фазы; [1] - запись переназначения линии управления;
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
    public byte[] Data;

    /// <summary>
    /// Фактический размер данных.
    /// </summary>
    public byte SizeData;

    /// <summary>
    /// Действующее значение измеряемой величины в момент посланного события.
    /// </summary>
    public float ValueEvent;

    /// <summary>
    /// Отклонение параметра. Для событий, возникающих при превышении величины параметром установленного порога, данное поле содержит величину превышения.
    /// </summary>
    public float ValueDeviation;

    /// <summary>
    /// Длительность события - время, в течение которого параметр, вызвавший появление события, находился в ненормальном состоянии. Данное поле может отсутствовать, если событие не имеет продолжительности (например, "влючение счетчика").
    /// </summary>
    public float ValueDuration;

    /// <summary>
    /// Действующее системное время счетчика (секунды, прошедшие с начала эпохи).
    /// </summary>
    public uint MeterTime;

    /// <summary>
    /// Номер канала, по которому поступил запрос.
    /// </summary>
    public uint NumberChannel;

    /// <summary>
    /// Сетевой адрес счетчика.
    /// </summary>
    public uint ClientAddress;

    /// <summary>
    /// Количество токовых слов за обработанный период.
    /// </summary>
    public uint StatusBadEnergy;

    /// <summary>
    /// При записях о корректировки времени в поле OldTime записано старое значение времени.
    /// </summary>
    public NativeDateTime OldTime;
}
