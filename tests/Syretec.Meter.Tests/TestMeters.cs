using System;
using System.Linq;
using System.Threading;
using Syretec.Meter.Protocols;
using Xunit;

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

    /// <summary>
    /// Reads 121 Commercial periods by time (three chunks of at most 50) and checks that each period
    /// comes once, inside the range; returns the start of the range.
    /// </summary>
    public static DateTime AssertChunkedRecordsByTime(IMeterProtocol meter)
    {
        var start = Utils.UnixTimeToLocalTime(Utils.LocalTimeToUnixTime(DateTime.Now.AddDays(-5)) / 1800 * 1800);
        var end = start.AddSeconds(120 * 1800);
        var chunks = meter.GetEnergyProfileRecords(EnergyProfileType.Commercial, start, end, CancellationToken.None).ToList();
        var times = chunks.SelectMany(chunk => chunk).Select(r => r.DateTime.tv_sec).ToList();

        Assert.Equal(3, chunks.Count);
        Assert.Equal(121, times.Distinct().Count());
        Assert.Equal(121, times.Count);
        Assert.All(times, t => Assert.InRange(t, Utils.LocalTimeToUnixTime(start), Utils.LocalTimeToUnixTime(end)));
        return start;
    }
}
