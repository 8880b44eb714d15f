/*
 * Cdecl callback type for a buffer of dataSize bytes with a timeout, reporting the transferred
 * count through transferSize.
 */
using System;
using System.Runtime.InteropServices;

namespace Syretec.Meter
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint DataTransfer(nint context, [In] nint data, uint dataSize, uint timeoutMSec, ref uint transferSize);
}
