/*
 * Serial line speeds as an int enum, numbered 0 to 9 in declaration order.
 */
namespace Syretec.Meter
{
    public enum BaudRate : int
    {
        Baud300,
        Baud600,
        Baud1200,
        Baud2400,
        Baud4800,
        Baud9600,
        Baud19200,
        Baud38400,
        Baud57600,
        Baud115200,
    }
}
