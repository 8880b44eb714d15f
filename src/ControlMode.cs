namespace Syretec.Meter
{
    /// <summary>
    /// Values 0 to 6 are explicit and are passed as the native mode code.
    /// </summary>
    public enum ControlMode : int
    {
        /// <summary>
        /// Все выключены, разрешение, дистанционное и ручное включение запрещены.
        /// </summary>
        None = 0,

        /// <summary>
        /// Все выключены, разрешение, дистанционное и ручное включение разрешено.
        /// </summary>
        AllOffAndAllowOnManualOn = 1,

        /// <summary>
        /// Все выключены, разрешение и только дистанционное включение разрешено, ручное выключение запрещено.
        /// </summary>
        AllOffAndRemoteManualOn = 2,

        /// <summary>
        /// Все кроме включения запрещены, разрешение и ручное включение разрешено, дистанционное включение запрещено.
        /// </summary>
        RemoteLocalOffAndAllowOnManualOn = 3,

        /// <summary>
        /// Все кроме включения запрещены, разрешение, дистанционное и ручное включение разрешено.
        /// </summary>
        RemoteLocalOffAndRemoteManualOn = 4,

        /// <summary>
        /// Все выключены, разрешение, дистанционное кнопочное включение запрещено - запрос на включение в ручном режиме.
        /// </summary>
        AllOffAndAllowOnLocalManualOn = 5,

        /// <summary>
        /// Все кроме включения запрещены, разрешение, ручное кнопочное и дистанционное включение запрещено - запрос на включение в ручном режиме.
        /// </summary>
        RemoteLocalOffAndAllowOnLocalManualOn = 6,
    }
}
