/*
 * Cdecl callback with progress type and percent, plus a ref cancel flag the callee can set.
 */
using System.Runtime.InteropServices;

namespace Syretec.Meter
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint ImageTransferProgress(nint context, SpodesImageTransferProgressType progressType, byte progressPercent, ref bool cancel);
}
