/*
 * Protocol kinds: Unknown is pinned at 10, and the others are 0 and 1.
 */
namespace Syretec.Meter;

public enum EnergySharedTypeProtocol : int
{
    Mercury,
    Spodes,
    Unknown = 10,
};
