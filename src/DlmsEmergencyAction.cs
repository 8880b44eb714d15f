/*
 * Holds two emergency scripts, one for rise and one for fall.
 */
namespace Syretec.Meter
{
    public struct DlmsEmergencyAction
    {
        public DlmsEmergencyScript ScriptAfterRise;

        public DlmsEmergencyScript ScriptAfterFall;
    }
}
