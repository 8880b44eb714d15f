/*
 * Combines a script selector byte with one script action descriptor.
 */
namespace Syretec.Meter
{
    public struct DlmsEmergencyScript
    {
        public byte ScriptSelector;

        public DlmsScriptActions ScriptActions;
    }
}
