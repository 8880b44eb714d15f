using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Syretec.Meter.Protocols;

namespace Syretec.Meter.Tests;

/// <summary>
/// Every test takes a context index of its own, so its simulated meter starts fresh and stays apart.
/// </summary>
internal static class TestMeters
{
    public const string Port = "/dev/ttyS1";
    private static int _lastIndex = 20;

    public static MeterSettings NewSettings() =>
        new() { ContextIndex = (uint) Interlocked.Increment(ref _lastIndex) };

    public static Mercury OpenMercury(MeterSettings settings, ProtocolType protocol = ProtocolType.MercuryHex) =>
        (Mercury) MeterFactory.GetMeter(Port, settings, protocol);

    /// <summary>A SPODES meter: a Mercury meter switched over by ChangeProtocol.</summary>
    public static Spodes OpenSpodes(MeterSettings settings)
    {
        OpenMercury(settings).ChangeProtocol();
        return (Spodes) MeterFactory.GetMeter(Port, settings, ProtocolType.Spodes);
    }

    public static List<EnergySharedProfileRecord> Flatten(IEnumerable<List<EnergySharedProfileRecord>> chunks) =>
        chunks.SelectMany(chunk => chunk).ToList();
}
