/*
 * Identifies an attribute by class id, OBIS code and attribute id.
 */
namespace Syretec.Meter
{
    public struct DlmsMonitoredValue
    {
        public ushort ClassId;

        public DlmsObisCode Obis;

        public byte AttributeId;
    }
}
