/*
 * Inline array of 3 * 23 = 69 value records, marshalled by value, followed by a byte count of
 * values.
 */
using System.Runtime.InteropServices;

namespace Syretec.Meter
{
    public struct EnergySharedInstantValues
    {
        /// <summary>
        /// Values.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3 * 23)]
        public EnergySharedValueParams[] Values;

        /// <summary>
        /// Count values.
        /// </summary>
        public byte ValuesCount;
    }
}
