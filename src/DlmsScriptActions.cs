/*
 * Script action: service id, class id, OBIS code and an index byte.
 */
using System;

namespace Syretec.Meter
{
    public struct DlmsScriptActions
    {
        public byte ServiceId;

        public byte ClassId;

        public DlmsObisCode Obis;

        public byte Index;
    }
}
