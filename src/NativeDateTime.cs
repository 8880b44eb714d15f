/*
 * Wraps a single TimeVal in a struct of the same layout.
 */
namespace Syretec.Meter;

public struct NativeDateTime
{
    public TimeVal value;
}
