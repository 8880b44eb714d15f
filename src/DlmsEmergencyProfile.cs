/*
 * Plain struct of a profile id, activation time and duration.
 */
namespace Syretec.Meter
{
    public struct DlmsEmergencyProfile
    {
        public ushort ProfileId;

        public NativeDateTime DateTimeActivation;

        public uint Duration;
    }
}
