/*
 * Opens meters through a native library whose channel contexts are addressed by a numeric index,
 * and either identifies the meter on a port or returns a connected Mercury or Spodes protocol
 * object. Each public entry point first closes any context already flagged open at the index, then
 * creates a serial-port or callback channel context, and only then calls the native probing
 * routines or a protocol's Connect. The static flag array is the only shared state: it records
 * which indices hold an open context, so that reopening an index closes the old one first. Native
 * calls signal success with 0, and any other code becomes a MeterProtocolException carrying that
 * code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Syretec.Meter.Protocols;

namespace Syretec.Meter;

public static class MeterFactory
{
    /// <summary>
    /// One flag per context index, set after a channel context is created and cleared after it is
    /// closed; with 256 entries, a contextIndex of 256 or more makes the access throw
    /// IndexOutOfRangeException before any native call.
    /// </summary>
    private static readonly bool[] _contextIndices = new bool[0x100];

    /// <summary>
    /// The native library is initialised once, before the first member of this class runs; an
    /// exception thrown here reaches callers wrapped in a TypeInitializationException.
    /// </summary>
    static MeterFactory() => Init();


    #region DetectMeter Overloads

    /// <summary>
    /// Opens a serial context and asks the native detector for the meter's address and an 8-byte
    /// serial; unlike DetectMeter, no Mercury context is created first.
    /// </summary>
    public static (byte SpodesAddress, string MercurySerial) DetectSpodes(string serialPortName,
        MeterSettings meterSettings)
    {
        // An index flagged open is closed before the port is created again; if that close fails,
        // the exception leaves before the new port is touched.
        if (_contextIndices[meterSettings.ContextIndex]) CloseSerialChannelContext(meterSettings.ContextIndex);
        InitSerialChannelContext(meterSettings.ContextIndex, serialPortName);

        var found = 0;
        byte meterAddress = 0x00;
        Span<byte> meterSerialBytes = stackalloc byte[8];
        // Marshal.SizeOf(byte) is 1, so this allocates 8 unmanaged bytes for the native code to
        // fill; they are then copied into the stack span.
        var meterSerialPtr = Marshal.AllocHGlobal(Marshal.SizeOf(meterSerialBytes[0]) * meterSerialBytes.Length);

        try
        {
            var result = NativeInterface.DetectMeter(meterSettings.ContextIndex, ref found, ref meterAddress,
                meterSerialPtr);
            if (result != 0x00) throw new MeterProtocolException("Не удалось определить адрес и серийный номер ПУ", result);

            // All 8 bytes are copied whatever the native side wrote, so unused trailing zero bytes
            // survive as '\0' characters in the returned string.
            for (var i = 0; i < meterSerialBytes.Length; i++) meterSerialBytes[i] = Marshal.ReadByte(meterSerialPtr, i);

            return (meterAddress, Encoding.ASCII.GetString(meterSerialBytes));
        }
        finally
        {
            // Freeing in finally releases the buffer on both the return and the throw paths.
            Marshal.FreeHGlobal(meterSerialPtr);
        }
    }

    /// <summary>
    /// Creates a Mercury context with the settings' timeouts, baud rate and password, then reads
    /// the serial into an 8-byte buffer and returns it as ASCII.
    /// </summary>
    public static string DetectMercury(string serialPortName, MeterSettings meterSettings)
    {
        if (_contextIndices[meterSettings.ContextIndex]) CloseSerialChannelContext(meterSettings.ContextIndex);
        InitSerialChannelContext(meterSettings.ContextIndex, serialPortName);

        var result = NativeInterface.MercuryCreate(meterSettings.ContextIndex, 0x00, 0x01,
            meterSettings.Mercury.ReadTimeout,
            meterSettings.Mercury.WriteTimeout, meterSettings.Mercury.MeterTimeout, meterSettings.BaudRate,
            meterSettings.Mercury.Password);
        if (result != 0x00) throw new MeterProtocolException("Ошибка создания контекста", result);

        Span<byte> numberAndVersionBytes = stackalloc byte[8];
        var numberAndVersionSize = Marshal.SizeOf(numberAndVersionBytes[0]) * numberAndVersionBytes.Length;
        var numberAndVersionPtr = Marshal.AllocHGlobal(numberAndVersionSize);
        // Receives the length reported by the native read; it is not read here, and the returned
        // string always has 8 characters.
        var numberAndVersionLengthPtr = Marshal.AllocHGlobal(numberAndVersionSize);

        try
        {
            result = NativeInterface.MercuryReadSerial(meterSettings.ContextIndex, numberAndVersionPtr,
                numberAndVersionBytes.Length, numberAndVersionLengthPtr);
            if (result != 0x00) throw new MeterProtocolException("Не удалось определить адрес и серийный номер ПУ", result);

            for (var i = 0; i < numberAndVersionBytes.Length; i++)
                numberAndVersionBytes[i] = Marshal.ReadByte(numberAndVersionPtr, i);

            return Encoding.ASCII.GetString(numberAndVersionBytes);
        }
        finally
        {
            Marshal.FreeHGlobal(numberAndVersionPtr);
            Marshal.FreeHGlobal(numberAndVersionLengthPtr);
        }
    }

    /// <summary>
    /// Probes the same context in order: a Mercury serial read first and, only if that fails, the
    /// native detector. A Mercury answer returns address 0, because meterAddress is never set on
    /// that path.
    /// </summary>
    public static (Type MeterType, byte SpodesAddress, string MercurySerial) DetectMeter(string serialPortName,
        MeterSettings meterSettings)
    {
        if (_contextIndices[meterSettings.ContextIndex]) CloseSerialChannelContext(meterSettings.ContextIndex);
        InitSerialChannelContext(meterSettings.ContextIndex, serialPortName);

        var result = NativeInterface.MercuryCreate(meterSettings.ContextIndex, 0x00, 0x01,
            meterSettings.Mercury.ReadTimeout,
            meterSettings.Mercury.WriteTimeout, meterSettings.Mercury.MeterTimeout, meterSettings.BaudRate,
            meterSettings.Mercury.Password);
        if (result != 0x00) throw new MeterProtocolException("Ошибка создания контекста", result);

        byte meterAddress = 0x00;
        // 16 bytes leave room for serial plus version data, but both return paths keep only the
        // first 8 characters.
        Span<byte> meterSerialOrNumberAndVersionBytes = stackalloc byte[16];
        var meterSerialOrNumberAndVersionSize = Marshal.SizeOf(meterSerialOrNumberAndVersionBytes[0]) *
                                                meterSerialOrNumberAndVersionBytes.Length;
        var meterSerialOrNumberAndVersionPtr = Marshal.AllocHGlobal(meterSerialOrNumberAndVersionSize);
        var numberAndVersionLengthPtr = Marshal.AllocHGlobal(meterSerialOrNumberAndVersionSize);

        result = NativeInterface.MercuryReadSerial(meterSettings.ContextIndex, meterSerialOrNumberAndVersionPtr,
            meterSerialOrNumberAndVersionBytes.Length, numberAndVersionLengthPtr);
        // A zero result is taken to mean a Mercury meter, so both buffers are freed here before
        // the early return.
        if (result == 0x00)
        {
            for (var i = 0; i < meterSerialOrNumberAndVersionBytes.Length; i++)
                meterSerialOrNumberAndVersionBytes[i] = Marshal.ReadByte(meterSerialOrNumberAndVersionPtr, i);

            Marshal.FreeHGlobal(meterSerialOrNumberAndVersionPtr);
            Marshal.FreeHGlobal(numberAndVersionLengthPtr);

            return (typeof(Mercury), meterAddress,
                Encoding.ASCII.GetString(meterSerialOrNumberAndVersionBytes)[..8]);
        }

        // Only the length buffer is released; the 16-byte buffer is reused as the destination for
        // the detector's serial.
        Marshal.FreeHGlobal(numberAndVersionLengthPtr);

        var found = 0;
        // The detector runs on the context that MercuryCreate set up, with no port
        // reinitialisation in between.
        result = NativeInterface.DetectMeter(meterSettings.ContextIndex, ref found, ref meterAddress,
            meterSerialOrNumberAndVersionPtr);
        if (result != 0x00)
        {
            Marshal.FreeHGlobal(meterSerialOrNumberAndVersionPtr);
            throw new MeterProtocolException("Не удалось определить адрес и серийный номер ПУ", result);
        }

        for (var i = 0; i < meterSerialOrNumberAndVersionBytes.Length; i++)
            meterSerialOrNumberAndVersionBytes[i] = Marshal.ReadByte(meterSerialOrNumberAndVersionPtr, i);

        Marshal.FreeHGlobal(meterSerialOrNumberAndVersionPtr);

        // ASCII decoding turns each byte into one character, so [..8] keeps exactly the first 8
        // bytes; for example, 16 bytes starting "12345678" yield "12345678".
        return (typeof(Spodes), meterAddress,
            Encoding.ASCII.GetString(meterSerialOrNumberAndVersionBytes)[..8]);
    }

    #endregion

    #region Connect Overloads

    /// <summary>
    /// Serial-port variant: (re)creates the port context, then connects using the protocol
    /// selection rules of ConnectMeter.
    /// </summary>
    public static IMeterProtocol GetMeter(string serialPortName, MeterSettings meterSettings,
        ProtocolType protocolType)
    {
        if (_contextIndices[meterSettings.ContextIndex]) CloseSerialChannelContext(meterSettings.ContextIndex);
        InitSerialChannelContext(meterSettings.ContextIndex, serialPortName);

        return ConnectMeter(meterSettings, protocolType);
    }

    /// <summary>
    /// Callback variant: the native layer moves bytes through the supplied read and write delegates
    /// instead of a port. An index that is already open is closed with the same routine whichever
    /// channel kind it holds.
    /// </summary>
    public static IMeterProtocol GetMeter(DataTransfer read, DataTransfer write,
        MeterSettings meterSettings, ProtocolType protocolType)
    {
        if (_contextIndices[meterSettings.ContextIndex]) CloseSerialChannelContext(meterSettings.ContextIndex);
        InitCallbackChannelContext(meterSettings.ContextIndex, read, write);

        return ConnectMeter(meterSettings, protocolType);
    }

    #endregion

    #region Obsolete GetMeter Overloads

    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead")]
    public static IMeterProtocol GetMeter(uint contextIndex, string serialPortName,
        ProtocolType protocolType)
    {
        // Fills in address 0, 9600 baud and no password, then goes through the serial legacy
        // overload below.
        return GetMeter(contextIndex, 0x0000, serialPortName, 9600, null, protocolType);
    }

    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead")]
    public static IMeterProtocol GetMeter(uint contextIndex, ushort meterAddress,
        string serialPortName, ProtocolType protocolType)
    {
        return GetMeter(contextIndex, meterAddress, serialPortName, 9600, null, protocolType);
    }

    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead")]
    public static IMeterProtocol GetMeter(uint contextIndex, ushort meterAddress,
        string serialPortName, uint baudRate, string password, ProtocolType protocolType)
    {
        // Same reopen-then-create order as the current overloads, but the context index comes from
        // the argument rather than from settings.
        if (_contextIndices[contextIndex]) CloseSerialChannelContext(contextIndex);
        InitSerialChannelContext(contextIndex, serialPortName);

        return ConnectMeter(contextIndex, meterAddress, baudRate, password, protocolType);
    }

    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead")]
    public static IMeterProtocol GetMeter(uint contextIndex, DataTransfer read, DataTransfer write,
        ProtocolType protocolType)
    {
        // Fills in address 0, 9600 baud and no password, then forwards to the legacy callback
        // overload, which is marked as an error for callers.
        return GetMeter(contextIndex, 0x0000, 9600, null, read, write, protocolType);
    }

    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead")]
    public static IMeterProtocol GetMeter(uint contextIndex, ushort meterAddress,
        DataTransfer read, DataTransfer write, ProtocolType protocolType)
    {
        return GetMeter(contextIndex, meterAddress, 9600, null, read, write, protocolType);
    }

    /// <summary>
    /// The second Obsolete argument, true, makes direct use of this overload a compile error rather
    /// than a warning.
    /// </summary>
    [Obsolete("This feature is obsolete, use GetMeter(read, write, meterSettings, protocolType) instead",
        true)]
    public static IMeterProtocol GetMeter(uint contextIndex, ushort meterAddress,
        uint baudRate, string password, DataTransfer read, DataTransfer write, ProtocolType protocolType)
    {
        if (_contextIndices[contextIndex]) CloseSerialChannelContext(contextIndex);
        InitCallbackChannelContext(contextIndex, read, write);

        return ConnectMeter(contextIndex, meterAddress, baudRate, password, protocolType);
    }

    #endregion

    /// <summary>
    /// Closes without checking the flag; if the native close fails, it throws and the flag keeps
    /// its value.
    /// </summary>
    public static void FreeSerialPort(uint contextIndex)
    {
        CloseSerialChannelContext(contextIndex);
    }

    private static void Init()
    {
        var result = NativeInterface.Init();
        if (result != 0x00) throw new MeterProtocolException("Не удалось инициализировать нативную библиотеку", result);
    }

    /// <summary>
    /// An explicit protocol writes its code page into the caller's settings object and leaves it
    /// there. Auto-detection instead tries MercuryHex, then MercuryAscii, then Spodes, and returns
    /// the first meter whose Connect succeeds.
    /// </summary>
    private static IMeterProtocol ConnectMeter(MeterSettings meterSettings, ProtocolType protocolType)
    {
        switch (protocolType)
        {
            case ProtocolType.MercuryHex:
                meterSettings.Mercury.CodePage = CodePage.Hex;
                return ConnectConcreteMeter(new Mercury(meterSettings));

            case ProtocolType.MercuryAscii:
                meterSettings.Mercury.CodePage = CodePage.Ascii;
                return ConnectConcreteMeter(new Mercury(meterSettings));

            case ProtocolType.Spodes:
                return ConnectConcreteMeter(new Spodes(meterSettings));

            default:
                var tryProtocols = new List<ProtocolType>();
                tryProtocols.Add(ProtocolType.MercuryHex);
                tryProtocols.Add(ProtocolType.MercuryAscii);
                tryProtocols.Add(ProtocolType.Spodes);

                // The caller's code page is saved so that each Mercury attempt can restore it.
                var codePage = meterSettings.Mercury.CodePage;
                foreach (var protocol in tryProtocols)
                    switch (protocol)
                    {
                        case ProtocolType.MercuryHex:
                            try
                            {
                                meterSettings.Mercury.CodePage = CodePage.Hex;
                                return ConnectConcreteMeter(new Mercury(meterSettings));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }
                            finally
                            {
                                // Finally runs on success as well, so after auto-detection the
                                // settings object always holds its original code page.
                                meterSettings.Mercury.CodePage = codePage;
                            }

                            break;

                        case ProtocolType.MercuryAscii:
                            try
                            {
                                meterSettings.Mercury.CodePage = CodePage.Ascii;
                                return ConnectConcreteMeter(new Mercury(meterSettings));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }
                            finally
                            {
                                meterSettings.Mercury.CodePage = codePage;
                            }

                            break;

                        case ProtocolType.Spodes:
                            try
                            {
                                return ConnectConcreteMeter(new Spodes(meterSettings));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }

                            break;
                    }

                // Reached only when all three attempts threw MeterProtocolException; their
                // individual errors are not kept.
                throw new MeterProtocolException("Не удалось подключиться к ПУ");
        }
    }

    /// <summary>
    /// Legacy counterpart that passes the parameters straight to the protocol constructors, so
    /// nothing shared is modified; the same three-step fallback order applies.
    /// </summary>
    [Obsolete("This feature is obsolete, use ConnectMeter(meterSettings, protocolType) instead",
        true)]
    private static IMeterProtocol ConnectMeter(uint contextIndex, ushort meterAddress, uint baudRate,
        string password, ProtocolType protocolType)
    {
        switch (protocolType)
        {
            case ProtocolType.MercuryHex:
                return ConnectConcreteMeter(new Mercury(contextIndex, meterAddress, baudRate, password,
                    CodePage.Hex));

            case ProtocolType.MercuryAscii:
                return ConnectConcreteMeter(new Mercury(contextIndex, meterAddress, baudRate, password,
                    CodePage.Ascii));

            case ProtocolType.Spodes:
                return ConnectConcreteMeter(new Spodes(contextIndex, meterAddress, baudRate, password));

            default:
                var tryProtocols = new List<ProtocolType>();
                tryProtocols.Add(ProtocolType.MercuryHex);
                tryProtocols.Add(ProtocolType.MercuryAscii);
                tryProtocols.Add(ProtocolType.Spodes);

                foreach (var protocol in tryProtocols)
                    switch (protocol)
                    {
                        case ProtocolType.MercuryHex:
                            try
                            {
                                return ConnectConcreteMeter(new Mercury(contextIndex, meterAddress, baudRate,
                                    password, CodePage.Hex));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }

                            break;

                        case ProtocolType.MercuryAscii:
                            try
                            {
                                return ConnectConcreteMeter(new Mercury(contextIndex, meterAddress, baudRate,
                                    password, CodePage.Ascii));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }

                            break;

                        case ProtocolType.Spodes:
                            try
                            {
                                return ConnectConcreteMeter(new Spodes(contextIndex, meterAddress, baudRate,
                                    password));
                            }
                            catch (MeterProtocolException)
                            {
                                /* ignored */
                            }

                            break;
                    }

                throw new MeterProtocolException("Не удалось подключиться к ПУ");
        }
    }

    /// <summary>
    /// Connect is called before the meter is handed out, so callers only ever receive a connected
    /// meter; if Connect throws, the instance is dropped and the exception propagates.
    /// </summary>
    private static IMeterProtocol ConnectConcreteMeter(IMeterProtocol meter)
    {
        meter.Connect();
        return meter;
    }

    /// <summary>
    /// Creates the native serial context, then sets DTR and then RTS to 1; each step throws with
    /// the native code on failure.
    /// </summary>
    private static void InitSerialChannelContext(uint contextIndex, string serialPortName)
    {
        var result = NativeInterface.CreateSerialChannelContext(contextIndex, serialPortName);
        if (result != 0x00)
            throw new MeterProtocolException($"Порт {serialPortName} используется другим приложением",
                result);

        result = NativeInterface.SerialSetDTR(contextIndex, 1);
        if (result != 0x00) throw new MeterProtocolException("Ошибка настройки DTR", result);

        result = NativeInterface.SerialSetRTS(contextIndex, 1);
        if (result != 0x00) throw new MeterProtocolException("Ошибка настройки RTS", result);

        // The flag is set only after all three native calls have returned 0.
        _contextIndices[contextIndex] = true;
    }

    /// <summary>
    /// Registers the read and write delegates with the native layer as the channel for this index.
    /// </summary>
    private static void InitCallbackChannelContext(uint contextIndex, DataTransfer read, DataTransfer write)
    {
        var result = NativeInterface.CreateCallbackChannelContext(contextIndex, read, write);
        if (result != 0x00)
            throw new MeterProtocolException("Ошибка создания контекста обратного вызова",
                result);

        _contextIndices[contextIndex] = true;
    }

    private static void CloseSerialChannelContext(uint contextIndex)
    {
        var result = NativeInterface.CloseSerialChannelContext(contextIndex);
        if (result != 0x00)
            throw new MeterProtocolException("Ошибка закрытия контекста порта",
                result);

        // The flag is cleared only when the native close reports success.
        _contextIndices[contextIndex] = false;
    }
}
