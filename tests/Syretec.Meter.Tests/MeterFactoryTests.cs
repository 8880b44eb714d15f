/*
 * Checks MeterFactory against the meter on TestMeters.Port: DetectMercury, DetectSpodes and
 * DetectMeter for each protocol, Auto selection and its failure, sessions over DataTransfer
 * callbacks instead of a port, the obsolete GetMeter overloads, and freeing context indexes. Each
 * fact takes fresh settings, and several end with FreeSerialPort to free the index they used.
 */
using System;
using Syretec.Meter.Protocols;
using Xunit;

namespace Syretec.Meter.Tests;

public class MeterFactoryTests
{
    private const string Port = TestMeters.Port;

    [Fact]
    public void DetectsEachKindOfMeter()
    {
        var mercurySettings = TestMeters.NewSettings();
        // A Mercury session is opened first to learn the serial number. DetectMercury must return
        // it, DetectMeter must report the Mercury type with address byte 0, and DetectSpodes must
        // fail.
        var serial = TestMeters.OpenMercury(mercurySettings).SerialNumber;
        Assert.Equal(serial, MeterFactory.DetectMercury(Port, mercurySettings));
        Assert.Equal((typeof(Mercury), (byte) 0, serial), MeterFactory.DetectMeter(Port, mercurySettings));
        Assert.Throws<MeterProtocolException>(() => MeterFactory.DetectSpodes(Port, mercurySettings));

        var spodesSettings = TestMeters.NewSettings();
        // OpenSpodes switches this context's meter to SPODES, after which detection must give its
        // address byte and serial number.
        var spodes = TestMeters.OpenSpodes(spodesSettings);
        var expected = ((byte) spodes.Address, spodes.SerialNumber);
        Assert.Equal(expected, MeterFactory.DetectSpodes(Port, spodesSettings));
        Assert.Equal((typeof(Spodes), expected.Item1, expected.SerialNumber), MeterFactory.DetectMeter(Port, spodesSettings));
        MeterFactory.FreeSerialPort(spodesSettings.ContextIndex);
    }

    [Fact]
    public void AutoFindsTheProtocolTheMeterSpeaks()
    {
        var settings = TestMeters.NewSettings();
        var meter = MeterFactory.GetMeter(Port, settings, ProtocolType.Auto);
        Assert.IsType<Mercury>(meter);
        Assert.Equal(CodePage.Hex, meter.CodePage);
        // Auto connects with Hex but leaves settings.Mercury.CodePage at Unknown, so the detected
        // code page is not written back into the settings.
        Assert.Equal(CodePage.Unknown, settings.Mercury.CodePage);

        // After ChangeProtocol, the same settings with Auto must give a Spodes meter.
        meter.ChangeProtocol();
        meter = MeterFactory.GetMeter(Port, settings, ProtocolType.Auto);
        Assert.IsType<Spodes>(meter);
        Assert.Equal(CodePage.Unknown, settings.Mercury.CodePage);

        // Wrong addresses for both protocols must make Auto fail with this fixed message.
        settings.Spodes.MeterAddress = (ushort) (meter.Address + 1);
        settings.Mercury.MeterAddress = 250;
        var failure = Assert.Throws<MeterProtocolException>(() => MeterFactory.GetMeter(Port, settings, ProtocolType.Auto));
        Assert.Equal("Не удалось подключиться к ПУ", failure.Message);
        MeterFactory.FreeSerialPort(settings.ContextIndex);
    }

    [Fact]
    public void CallbackChannelCarriesEveryExchange()
    {
        int reads = 0, writes = 0;
        // Each callback reports the full requested size as moved and returns 0. read and write
        // count their calls.
        DataTransfer read = (nint _, nint _, uint size, uint _, ref uint moved) => { reads++; moved = size; return 0; };
        DataTransfer write = (nint _, nint _, uint size, uint _, ref uint moved) => { writes++; moved = size; return 0; };
        // silent reports no bytes moved, so a connection over it must fail.
        DataTransfer silent = (nint _, nint _, uint _, uint _, ref uint moved) => { moved = 0; return 0; };

        var settings = TestMeters.NewSettings();
        using (var meter = MeterFactory.GetMeter(read, write, settings, ProtocolType.MercuryHex))
        {
            var before = reads;
            Assert.Matches("^[0-9]{8}$", meter.GetSerial());
            Assert.True(reads > before);
            // Every exchange pairs one write with one read, so the two counts must stay equal.
            Assert.Equal(reads, writes);
        }

        Assert.Throws<MeterProtocolException>(() => MeterFactory.GetMeter(silent, write, settings, ProtocolType.MercuryHex));
        MeterFactory.FreeSerialPort(settings.ContextIndex);
        // KeepAlive keeps each delegate from being collected before this point, while the sessions
        // may still call it.
        GC.KeepAlive(read);
        GC.KeepAlive(write);
        GC.KeepAlive(silent);
    }

    [Fact]
    public void ObsoleteOverloadsOpenSessions()
    {
        DataTransfer transfer = (nint _, nint _, uint size, uint _, ref uint moved) => { moved = size; return 0; };
        var index = TestMeters.NewSettings().ContextIndex;

        // The obsolete overloads take the context index directly. Each later call reuses that
        // index and must report the same address.
        var meter = MeterFactory.GetMeter(index, Port, ProtocolType.Auto);
        var address = meter.Address;
        Assert.IsType<Mercury>(meter);
        Assert.Equal(address, MeterFactory.GetMeter(index, address, Port, ProtocolType.MercuryAscii).Address);
        Assert.Equal(address, MeterFactory.GetMeter(index, transfer, transfer, ProtocolType.MercuryHex).Address);
        meter = MeterFactory.GetMeter(index, address, transfer, transfer, ProtocolType.Auto);
        Assert.Equal(address, meter.Address);

        meter.ChangeProtocol();
        // Once the meter is switched, this overload must open a Spodes session with address 0.
        meter = MeterFactory.GetMeter(index, 0, Port, 9600, null, ProtocolType.Spodes);
        Assert.IsType<Spodes>(meter);
        meter.Dispose();
        GC.KeepAlive(transfer);
    }

    [Fact]
    public void OpenIndexIsReopenedAndFreeingAClosedOneThrows()
    {
        var settings = TestMeters.NewSettings();
        // Opening twice on one index without closing the first session must still give a working
        // session.
        TestMeters.OpenMercury(settings);
        using var meter = TestMeters.OpenMercury(settings);
        Assert.NotNull(meter.GetVersion());

        MeterFactory.FreeSerialPort(settings.ContextIndex);
        // Freeing an index that is already freed must throw, and GetMeter must then be able to
        // open the index again.
        Assert.Throws<MeterProtocolException>(() => MeterFactory.FreeSerialPort(settings.ContextIndex));
        MeterFactory.GetMeter(Port, settings, ProtocolType.MercuryHex);
    }
}
