/*
 * Six-byte OBIS code, fields A to F in sequential layout order.
 */
namespace Syretec.Meter
{
    public struct DlmsObisCode
    {
        public byte A;
        public byte B;
        public byte C;
        public byte D;
        public byte E;
        public byte F;
    }
}
