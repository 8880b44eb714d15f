namespace Syretec.Meter
{
    /// <summary>
    /// Тип кодовой страницы двоичных данных протокола.
    /// </summary>
    public enum CodePage : int
    {
        /// <summary>
        /// Implicit values start at zero.
        /// </summary>
        Hex,
        Ascii,
        Unknown,
    }
}
