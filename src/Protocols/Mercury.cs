/*
 * Wraps a native meter library behind IMeterProtocol. Each public operation passes the context
 * index and any arguments to a NativeInterface function, and turns a non-zero result code into a
 * MeterProtocolException. Connect must succeed before other calls are useful: it creates the
 * native protocol for the stored address and code page, tries hex and then ASCII when the code
 * page is unknown, learns the address when it is zero, and proves the link by reading the firmware
 * version, which IsArtery later depends on. Native output buffers come from AllocHGlobal, are
 * copied back byte by byte or struct by struct, and are freed before returning or throwing. The
 * profile-record reader asks the period and range-count methods for its chunk size and list
 * capacity.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

#endregion

namespace Syretec.Meter.Protocols;

/// <summary>
/// Instance state is limited to the settings given at construction plus the address, code page,
/// serial and version learned while talking to the meter. All meter I/O goes through the native
/// context selected by the context index.
/// </summary>
public class Mercury : IMeterProtocol, IDisposable
{
    /// <summary>
    /// Key that selects the native session for every NativeInterface call; Dispose also hands it to
    /// MeterFactory.FreeSerialPort.
    /// </summary>
    private readonly uint _contextIndex;
    private readonly int _readTimeout;
    private readonly int _writeTimeout;
    private readonly int _meterTimeout;
    private readonly uint _baudRate;
    /// <summary>
    /// May stay null when built from MeterSettings. Only the explicit-parameter constructor
    /// replaces null or empty with a fixed default.
    /// </summary>
    private readonly string? _password;

    /// <summary>
    /// Capacity of the buffer handed to MercuryReadSerial; the serial string can never be longer
    /// than these 16 bytes.
    /// </summary>
    private const int SERIAL_SIZE = 16;
    /// <summary>
    /// Size of the timestamp buffer MercuryReadSerial also fills. GetSerial frees it without
    /// reading it.
    /// </summary>
    private const int DATETIME_SIZE = 16;

    /// <summary>
    /// Shared signature of the commercial and additional profile init functions, so one code path
    /// can pick either one in a switch. The period is in minutes, and clearMemory separates reset
    /// from plain init.
    /// </summary>
    private delegate uint InitProfile(uint index, uint period, bool clearMemory);

    /// <summary>
    /// Shared signature of the four date-range profile readers. Records go to pRecords up to
    /// profilePointsCount, the count actually written comes back through pRecordsCount, and the
    /// overflow flag is reported separately.
    /// </summary>
    private delegate uint ReadProfileDateTime(uint index, int startTime, int endTime,
        nint pRecords, uint profilePointsCount, ref uint pRecordsCount, ref bool pOverflow);

    /// <summary>
    /// Shared signature of the last-entry readers. GetEnergyProfileCountEntries uses only
    /// memorySize and lastAddress from it.
    /// </summary>
    private delegate uint ReadProfileLastEntry(uint index,
        ref uint memorySize, ref NativeDateTime initDate, ref uint lastAddress, ref NativeDateTime lastDate,
        ref uint periodMinutes);

    private delegate uint ReadProfilePeriod(uint index, ref uint seconds);

    /// <summary>
    /// Not readonly because DetectMeter replaces a zero address with the one the meter reports.
    /// </summary>
    private ushort _meterAddress;
    /// <summary>
    /// Becomes true only at the end of a fully successful private Connect. Every failure path and
    /// Disconnect reset it.
    /// </summary>
    private bool _isConnected;

    /// <summary>
    /// Starts as the configured value and is overwritten with the code page that actually
    /// connected, so later reconnects reuse it instead of probing again.
    /// </summary>
    private CodePage _codePage;
    private string _serialNumber;
    private string _softwareVersion;
    
    public ushort Address => _meterAddress;
    public uint Speed => _baudRate;
    public uint ContextIndex => _contextIndex;
    public CodePage CodePage => _codePage;
    /// <summary>
    /// Reads the serial from the meter on first access and caches it, because GetSerial also
    /// assigns the field. A failed read throws from the getter and leaves the field null, so the
    /// next access tries again.
    /// </summary>
    public string SerialNumber => _serialNumber ?? (_serialNumber = GetSerial());
    /// <summary>
    /// Null until GetVersion has run, which normally happens inside Connect.
    /// </summary>
    public string SoftwareVersion => _softwareVersion;
    
    public DateTime ActivateTime
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public byte DirectSetTime
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Tests the build part of the version string produced by GetVersion, which has exactly one
    /// underscore before buildMinor. For example, "01.02.03_05.00" gives true and "01.02.03_04.00"
    /// gives false. Before a successful Connect the version is null, so this is false.
    /// </summary>
    public bool IsArtery => _softwareVersion?.Contains("_05") == true ||
                            _softwareVersion?.Contains("_06") == true;

    /// <summary>
    /// Not cached: every get and set is a separate round trip to the meter.
    /// </summary>
    public byte BillingDay
    {
        get
        {
            byte value = 0;
            var errorCode = NativeInterface.MercuryReadBillingDay(_contextIndex, ref value);
            if (errorCode != 0)
                throw new MeterProtocolException("Не удалось прочитать расчетный день с ПУ", errorCode);
            
            return value;
        }
        set
        {
            var errorCode = NativeInterface.MercuryWriteBillingDay(_contextIndex, value);
            if (errorCode != 0)
                throw new MeterProtocolException("Не удалось записать расчетный день на ПУ", errorCode);
        }
    }

    /// <summary>
    /// Copies the settings as they are. Unlike the explicit constructor, the password is not
    /// defaulted here.
    /// </summary>
    public Mercury(MeterSettings meterSettings)
    {
        _isConnected = false;

        _contextIndex = meterSettings.ContextIndex;
        _baudRate = meterSettings.BaudRate;

        _meterAddress = meterSettings.Mercury.MeterAddress;
        _password = meterSettings.Mercury.Password;
        _codePage = meterSettings.Mercury.CodePage;

        _readTimeout = meterSettings.Mercury.ReadTimeout;
        _writeTimeout = meterSettings.Mercury.WriteTimeout;
        _meterTimeout = meterSettings.Mercury.MeterTimeout;
    }

    /// <summary>
    /// Stores the settings only and does no I/O. A CodePage.Unknown value makes Connect probe hex
    /// and then ASCII.
    /// </summary>
    public Mercury(uint contextIndex,
        ushort meterAddress,
        int readTimeout,
        int writeTimeout,
        int meterTimeout,
        uint baudRate,
        string? password, 
        CodePage codePage = CodePage.Unknown)
    {
        _isConnected = false;

        _contextIndex = contextIndex;
        _meterAddress = meterAddress;
        _readTimeout = readTimeout;
        _writeTimeout = writeTimeout;
        _meterTimeout = meterTimeout;
        _baudRate = baudRate;
        // A null or empty password is replaced here by a fixed default, so MercuryCreate always
        // gets a non-empty string from this constructor.
        _password = string.IsNullOrEmpty(password) ? "222222" : password;
        _codePage = codePage;
    }

    /// <summary>
    /// Defaults to 1000 ms read and write timeouts, a 300 ms meter timeout, 9600 baud and the
    /// default password.
    /// </summary>
    public Mercury(uint contextIndex, ushort meterAddress, CodePage codePage = CodePage.Unknown)
        : this(contextIndex, meterAddress, 1000, 1000, 300, 9600, null, codePage) { }

    /// <summary>
    /// Same timeouts as the shorter overload, with a caller-chosen baud rate and password. The
    /// password still goes through the null-or-empty default above.
    /// </summary>
    public Mercury(uint contextIndex, ushort meterAddress, uint baudRate, string password, CodePage codePage = CodePage.Unknown)
        : this(contextIndex, meterAddress, 1000, 1000, 300, baudRate, password, codePage) { }

    public void ChangeProtocol()
    {
        var errorCode = NativeInterface.MercuryChangeProtocol(_contextIndex, 0, 1);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка переключения на протокол \"СПОДЭС\"", errorCode);
    }

    /// <summary>
    /// A configured code page is tried once. Unknown tries hex first and ASCII only if hex did not
    /// connect. A MercuryCreate failure throws from the private Connect straight away, so in that
    /// case ASCII is never tried.
    /// </summary>
    public void Connect()
    {
        if (_codePage != CodePage.Unknown)
        {
            Connect(_codePage);
        }
        else
        {
            Connect(CodePage.Hex);

            if (!_isConnected)
                Connect(CodePage.Ascii);
        }
        
        // After failed probing _codePage is still Unknown, so that is the value the message
        // reports.
        if (!_isConnected)
            throw new MeterProtocolException($"Не удалось подключиться к устройству по протоколу \"Меркурий\" в кодировке <{_codePage}>");
    }

    /// <summary>
    /// Clears the flag first, then recreates the native protocol with the current address and code
    /// page. It recurses once when a zero address is resolved. The second call has a non-zero
    /// address and cannot recurse again.
    /// </summary>
    private void Connect(CodePage codePage)
    {
        Disconnect();

        // Address is narrowed to a byte. An address of 300, for example, reaches the native side
        // as 44.
        var errorCode = NativeInterface.MercuryCreate(_contextIndex, (byte) Address, (byte) codePage,
            _readTimeout, _writeTimeout, _meterTimeout,
            _baudRate, _password);

        if (errorCode != 0)
        {
            _isConnected = false;
            throw new MeterProtocolException("Ошибка инициализации протокола \"Меркурий\"", errorCode);
        }

        // Если адрес устройства не определен, определяем адрес
        if (Address == 0)
        {
            // Any detection failure is swallowed and the method returns disconnected. The public
            // Connect then tries the next code page or throws its own error.
            try
            {
                DetectMeter();
            }
            catch
            {
                _isConnected = false;
                return;
            }

            // The native protocol was created with address zero, so it is created again with the
            // detected address. If the meter reported zero, execution falls through and checks the
            // link with address zero.
            if (Address != 0)
            {
                Connect(codePage);
                return;
            }
        }

        try
        {
            // The version read serves as the link check and also fills _softwareVersion for
            // IsArtery. Any failure here leaves the instance disconnected without throwing.
            GetVersion();
        }
        catch
        {
            _isConnected = false;
            return;
        }
        
        // The code page is stored only after the version read succeeded, so a failed probe never
        // overwrites it.
        _codePage = codePage;
        _isConnected = true;
    }

    /// <summary>
    /// Only clears the flag. No native call is made, and the native context stays as MercuryCreate
    /// left it.
    /// </summary>
    public void Disconnect()
    {
        _isConnected = false;
    }

    /// <summary>
    /// Asks the meter for its link number and stores it as the address. The native protocol is not
    /// recreated here; the private Connect does that itself afterwards.
    /// </summary>
    public void DetectMeter()
    {
        byte address = 0;
        var errorCode = NativeInterface.MercuryReadLinkNumber(_contextIndex, ref address);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка определения адреса устройства", errorCode);

        _meterAddress = address;
    }

    /// <summary>
    /// Decodes the buffer as UTF-8 and trims trailing NULs. A 16-byte buffer holding "12345678"
    /// followed by eight zero bytes gives "12345678". The result is also cached for SerialNumber.
    /// </summary>
    public string GetSerial()
    {
        byte[] value = new byte[SERIAL_SIZE];

        var serialPointer = Marshal.AllocHGlobal(Marshal.SizeOf(value[0]) * value.Length);
        var dateTimePointer = Marshal.AllocHGlobal(DATETIME_SIZE);

        // The buffer length is passed as the capacity, so the native side can write at most
        // SERIAL_SIZE bytes.
        var errorCode = NativeInterface.MercuryReadSerial(_contextIndex, serialPointer, value.Length, dateTimePointer);

        // Both native buffers are freed before throwing, as they are on success.
        if (errorCode != 0)
        {
            Marshal.FreeHGlobal(serialPointer);
            Marshal.FreeHGlobal(dateTimePointer);
            throw new MeterProtocolException("Ошибка чтения серийного номера устройства", errorCode);
        }

        for (var i = 0; i < value.Length; i++)
            value[i] = Marshal.ReadByte(serialPointer, i);

        Marshal.FreeHGlobal(serialPointer);
        Marshal.FreeHGlobal(dateTimePointer);
        
        return (_serialNumber = new string(Encoding.UTF8.GetChars(value)).TrimEnd('\0'));
    }

    /// <summary>
    /// Formats each byte as at least two digits in the order
    /// patch.minor.major_buildMinor.buildMajor. For example, patch 1, minor 2, major 3, buildMinor
    /// 5, buildMajor 0 give "01.02.03_05.00". Values of 100 or more print three digits. The string
    /// is cached in _softwareVersion.
    /// </summary>
    public string GetVersion()
    {
        byte buildMajor = 0;
        byte buildMinor = 0;
        byte versionMajor = 0;
        byte versionMinor = 0;
        byte versionPatch = 0;
        
        var errorCode = NativeInterface.MercuryReadVersion(_contextIndex,
            ref versionPatch, ref versionMinor, ref versionMajor, ref buildMinor, ref buildMajor);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения версии прошивки устройства", errorCode);

        return (_softwareVersion = $"{versionPatch:D2}.{versionMinor:D2}.{versionMajor:D2}_{buildMinor:D2}.{buildMajor:D2}");
    }

    /// <summary>
    /// The native call also returns a load-control value, which is discarded; only the load state
    /// is returned.
    /// </summary>
    public uint GetRelayLoadState()
    {
        uint loadState = 0;
        uint loadControl = 0;
        
        var errorCode = NativeInterface.MercuryReadLoadState(_contextIndex, ref loadState, ref loadControl);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения нагрузки устройства", errorCode);
        
        return loadState;
    }

    /// <summary>
    /// One specific native code is reported as false instead of an exception. Zero returns true,
    /// and every other non-zero code throws.
    /// </summary>
    public bool SetRelayLoadState(uint loadOn)
    {
        var errorCode = NativeInterface.MercuryWriteLoadState(_contextIndex, loadOn);
        if (errorCode == 0x8A070000)
            return false;
            
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка записи нагрузки устройства", errorCode);
        
        return true;
    }

    /// <summary>
    /// The meter returns Unix seconds, which are converted to local time.
    /// </summary>
    public DateTime GetDateTime()
    {
        int time = 0;

        var errorCode = NativeInterface.MercuryReadTime(_contextIndex, ref time);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения времени", errorCode);

        return Utils.UnixTimeToLocalTime(time);
    }

    /// <summary>
    /// The native write takes a before and an after timestamp. Here the before value is the target
    /// minus 240 seconds. A target of 12:00:00, for example, sends 11:56:00 and 12:00:00.
    /// </summary>
    public void SetDateTime(DateTime dateTime)
    {
        var oldTime = dateTime.AddSeconds(-240);
        NativeDateTime beforeTime = new()
        {
            value = Utils.LocalTimeToTimeVal(oldTime)
        };
        NativeDateTime afterTime = new()
        {
            value = Utils.LocalTimeToTimeVal(dateTime)
        };

        var errorCode = NativeInterface.MercuryWriteTime(_contextIndex, ref beforeTime, ref afterTime);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка записи времени", errorCode);
    }

    /// <summary>
    /// Returns the meter's raw flag byte widened to int, without interpreting it.
    /// </summary>
    public int GetSeason()
    {
        byte flag = 0;
        
        var errorCode = NativeInterface.MercuryGetSummerTime(_contextIndex, ref flag);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения флага перехода на летнее/зимнее время", errorCode);
            
        return flag;
    }

    /// <summary>
    /// Same raw-flag pattern as GetSeason, for the automatic daylight-saving switch permission.
    /// </summary>
    public int GetDSTAuto()
    {
        byte flag = 0;
        
        var errorCode = NativeInterface.MercuryReadDSTAutoFlag(_contextIndex, ref flag);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения разрешения перехода на летнее/зимнее время", errorCode);
            
        return flag;
    }
    
    /// <summary>
    /// The raw mode byte is returned and SetBreakerState writes it back unchanged, so the two can
    /// round-trip a value.
    /// </summary>
    public byte GetBreakerState()
    {
        byte state = 0;

        var errorCode = NativeInterface.MercuryReadModeBreaker(_contextIndex, ref state);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка чтения режима управления реле нагрузки", errorCode);

        return state;
    }

    public void SetBreakerState(byte modeBreaker)
    {
        var errorCode = NativeInterface.MercuryWriteModeBreaker(_contextIndex, modeBreaker);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка записи режима управления реле нагрузки", errorCode);
    }

    /// <summary>
    /// Same fixed-buffer pattern as GetSerial, with room for 60 bytes. The result is the UTF-8 text
    /// up to the trailing NULs.
    /// </summary>
    public string GetMeterCode()
    {
        byte[] value = new byte[60];

        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(value[0]) * value.Length);

        var errorCode = NativeInterface.MercuryReadDeviceCode(_contextIndex, pointer, (uint) value.Length);
        if (errorCode != 0)
        {
            Marshal.FreeHGlobal(pointer);
            throw new MeterProtocolException("Ошибка чтения кода устройства", errorCode);
        }

        for (var i = 0; i < value.Length; i++)
            value[i] = Marshal.ReadByte(pointer, i);

        Marshal.FreeHGlobal(pointer);
        
        return new string(Encoding.UTF8.GetChars(value)).TrimEnd('\0');
    }

    /// <summary>
    /// The constant 3 is passed as it is. The inactivity timeout and duration default to 30 and 60,
    /// in whatever units the native call uses.
    /// </summary>
    public void SetTransparentMode(byte destinationUart, byte inactiveTimeout = 30, ushort durationTime = 60)
    {
        var errorCode = NativeInterface.MercurySetTransparentMode(_contextIndex, 3, destinationUart, inactiveTimeout, durationTime);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка проброса порта", errorCode);
    }

    /// <summary>
    /// Reads up to 50 current-energy values into native memory and sorts them by type into the four
    /// tuple fields. A type the meter does not report stays NaN. If a type appears twice, the last
    /// one wins. Any other type throws.
    /// </summary>
    public (double ActiveDirect, double ActiveOpposite, double ReactiveDirect, double ReactiveOpposite) GetEnergy()
    {
        var structSize = Marshal.SizeOf(typeof(EnergySharedValueParams));
        var pointer = Marshal.AllocHGlobal(structSize * 50);
        var count = 0u;
        byte needAnotherRead = 0;
        
        // The need-another-read flag filled by this call is not checked; a single read is taken as
        // the full result.
        var errorCode = NativeInterface.MercuryReadEnergy(_contextIndex, TotalEnergyArray.Current, false, 0, ref needAnotherRead, pointer, 50, ref count);
        if (errorCode != 0)
        {
            Marshal.FreeHGlobal(pointer);
            throw new MeterProtocolException("Не удалось прочитать значения энергии на ПУ", errorCode);
        }

        // Each record sits structSize bytes after the previous one, so record i is read at pointer
        // + structSize × i for i below the reported count.
        var values = new List<EnergySharedValueParams>((int) count);
        for (var i = 0; i < count; i++)
            values.Add(Marshal.PtrToStructure<EnergySharedValueParams>(new IntPtr(pointer.ToInt64() + structSize * i)));

        Marshal.FreeHGlobal(pointer);

        var energyActImport = double.NaN;
        var energyActExport = double.NaN;
        var energyReactImport = double.NaN;
        var energyReactExport = double.NaN;

        foreach (var value in values)
        {
            switch (value.ValueType)
            {
                case EnergySharedValueType.EnergyActiveImport:   energyActImport   = value.Value; break;
                case EnergySharedValueType.EnergyActiveExport:   energyActExport   = value.Value; break;
                case EnergySharedValueType.EnergyReactiveImport: energyReactImport = value.Value; break;
                case EnergySharedValueType.EnergyReactiveExport: energyReactExport = value.Value; break;
                default: throw new MeterProtocolException("Некорректные данные в массиве энергии");
            }
        }

        return (energyActImport, energyActExport, energyReactImport, energyReactExport);
    }

    /// <summary>
    /// Reads up to 68 instant values and keeps only those with TariffRate 0, keyed by value type.
    /// Dictionary.Add throws ArgumentException if two tariff-0 records share a value type.
    /// </summary>
    public Dictionary<EnergySharedValueType, double> GetInstants()
    {
        var structSize = Marshal.SizeOf(typeof(EnergySharedValueParams));
        var pointer = Marshal.AllocHGlobal(structSize * 68);
        var count = 0u;
        
        var errorCode = NativeInterface.MercuryReadInstants(_contextIndex, pointer, 68, ref count);
        if (errorCode != 0)
        {
            Marshal.FreeHGlobal(pointer);
            throw new MeterProtocolException("Не удалось прочитать значения энергии на ПУ", errorCode);
        }

        var values = new Dictionary<EnergySharedValueType, double>((int) count);
        for (var i = 0; i < count; i++)
        {
            var param = Marshal.PtrToStructure<EnergySharedValueParams>(new IntPtr(pointer.ToInt64() + structSize * i));
            if (param.TariffRate == 0)
                values.Add(param.ValueType, param.Value);
        }

        Marshal.FreeHGlobal(pointer);
        
        return values;
    }

    /// <summary>
    /// The passport struct is filled in place by the native call and returned by value.
    /// </summary>
    public EnergySharedPassport GetPassport()
    {
        EnergySharedPassport value = new();
        
        var errorCode = NativeInterface.MercuryReadPassport(_contextIndex, ref value);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать паспорт устройства", errorCode);

        return value;
    }

    /// <summary>
    /// This is an iterator, so nothing runs until enumeration starts, including the period and
    /// range reads and the allocation. Each step asks for one window of 50 periods and yields that
    /// window's records as a list. Cancellation is checked before each window and ends the sequence
    /// quietly. The finally block frees the buffer when enumeration ends, throws, or its enumerator
    /// is disposed.
    /// </summary>
    public IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile,
        DateTime startDateTime, DateTime endDateTime, CancellationToken token)
    {
        string profileText;
        ReadProfileDateTime method;

        switch (profile)
        {
            case EnergyProfileType.Commercial:  profileText = "коммерческого профиля";  method = NativeInterface.MercuryReadEnergyLoad; break;
            case EnergyProfileType.Additional:  profileText = "дополнительного профиля"; method = NativeInterface.MercuryReadEnergyAdditionalProfile; break;
            case EnergyProfileType.Day:         profileText = "суточного профиля";      method = NativeInterface.MercuryReadEnergyDay; break;
            case EnergyProfileType.Month:       profileText = "месячного профиля";      method = NativeInterface.MercuryReadEnergyMonth; break;
            default: throw new MeterProtocolException("Неизвестный профиль");
        }

        // The period sets the window width: 1800 s gives 90000 s windows, Day gives 50 days, and
        // Month gives 50 × 28 days.
        var period = GetEnergyProfilePeriod(profile);
        // Used only as the initial capacity of each yielded list. The buffer itself always holds
        // 50 records.
        var profilePointsCount = GetProfileRangeCount(profile, startDateTime, endDateTime);
        var structSize = Marshal.SizeOf(typeof(EnergySharedProfileRecord));
        var pointer = Marshal.AllocHGlobal(structSize * 50);
        
        var chunkStartUnixTime = Utils.LocalTimeToUnixTime(startDateTime);
        var endUnixTime = Utils.LocalTimeToUnixTime(endDateTime);
        bool overflow = false;
        
        try
        {
            // A do-while, so at least one window is requested even when the start is after the
            // end.
            do
            {
                if (token.IsCancellationRequested) break;

                var count = 0u;
                var values = new List<EnergySharedProfileRecord>((int) profilePointsCount);
                
                // The window end is clamped to the requested end. For example, a start at 0 with
                // an end at 100000 and a period of 1800 requests 0..90000 and then 90000..100000.
                var nextChunk = (int) (chunkStartUnixTime + 50 * period);
                var errorCode = method(_contextIndex, chunkStartUnixTime,
                    endUnixTime > nextChunk ? nextChunk : endUnixTime, 
                    pointer, 50, ref count, ref overflow);
                // Throwing here still runs the finally block, so the buffer is freed.
                if (errorCode != 0)
                {
                    throw new MeterProtocolException($"Не удалось прочитать значения {profileText} с ПУ", errorCode);
                }

                for (var i = 0; i < count; i++)
                    values.Add(Marshal.PtrToStructure<EnergySharedProfileRecord>(new IntPtr(pointer.ToInt64() + structSize * i)));
                
                // Advances by the full window even if fewer than 50 records came back. The loop
                // ends once the next start passes the end.
                chunkStartUnixTime += (int) period * 50;
                yield return values;
            }
            while (chunkStartUnixTime <= endUnixTime);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Day and Month counts are constants chosen by IsArtery. Because IsArtery is false before
    /// Connect reads the version, calls made before Connect get 123 and 12. For Commercial and
    /// Additional, the meter's memory size and last address are each divided by 16: a last address
    /// of 3200 gives 200 busy entries.
    /// </summary>
    public (uint AllEntries, uint BusyEntries) GetEnergyProfileCountEntries(EnergyProfileType profile)
    {
        string profileText;
        ReadProfileLastEntry method;
        
        switch (profile)
        {
            case EnergyProfileType.Commercial:  method = NativeInterface.MercuryReadEnergyLoadLastEntry; profileText = "коммерческого профиля"; break;
            case EnergyProfileType.Additional:  method = NativeInterface.MercuryReadEnergyAdditionalProfileLastEntry; profileText = "дополнительного профиля"; break;
            case EnergyProfileType.Day:         return IsArtery ? (120u, 120u) : (123u, 123u);
            case EnergyProfileType.Month:       return IsArtery ? (36u, 36u) : (12u, 12u);
            default: throw new MeterProtocolException("Неизвестный профиль");
        }
        
        // The dates and period from the last-entry call are discarded; only the two sizes are
        // used.
        uint memorySize = 0, lastAddress = 0, periodMinutes = 0;
        NativeDateTime initDate = default, lastDate = default;
        
        var errorCode = method(_contextIndex, ref memorySize, ref initDate, ref lastAddress, ref lastDate, ref periodMinutes);
        if (errorCode != 0)
            throw new MeterProtocolException($"Не удалось прочитать количество записей {profileText}", errorCode);

        return (memorySize / 16, lastAddress / 16);
    }

    public IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile,
        ushort startEntry, ushort endEntry, CancellationToken token)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Day and Month periods are constants: 86400 s is one day and 2419200 s is 28 days. The other
    /// two profiles ask the meter.
    /// </summary>
    public uint GetEnergyProfilePeriod(EnergyProfileType profile)
    {
        uint periodSeconds = 0;
        string profileText;
        ReadProfilePeriod method;
        
        switch (profile)
        {
            case EnergyProfileType.Commercial:  profileText = "коммерческого профиля"; method = NativeInterface.MercuryReadEnergyLoadPeriod; break;
            case EnergyProfileType.Additional:  profileText = "дополнительного профиля"; method = NativeInterface.MercuryReadEnergyAdditionalProfilePeriod; break;
            case EnergyProfileType.Day:         return 86400;
            case EnergyProfileType.Month:       return 2419200;
            default: throw new MeterProtocolException("Неизвестный профиль");
        }
        
        var errorCode = method(_contextIndex, ref periodSeconds);
        if (errorCode != 0)
            throw new MeterProtocolException($"Не удалось прочитать период интегрирования {profileText} с ПУ", errorCode);
        
        return periodSeconds;
    }

    /// <summary>
    /// Uses the same native init functions as InitializeProfile, with clearMemory false. Seconds
    /// are cut to whole minutes, so 90 gives 1 minute and 59 gives 0.
    /// </summary>
    public void SetEnergyProfilePeriod(EnergyProfileType profile, uint seconds)
    {
        string profileText;
        InitProfile method;
        
        switch (profile)
        {
            case EnergyProfileType.Commercial:  profileText = "коммерческого профиля"; method = NativeInterface.MercuryInitLoadProfile; break;
            case EnergyProfileType.Additional:  profileText = "дополнительного профиля"; method = NativeInterface.MercuryInitAdditionalProfile; break;
            case EnergyProfileType.Day:         profileText = "суточного профиля"; throw new MeterProtocolException($"Недопустимо изменение периода для {profileText}");
            case EnergyProfileType.Month:       profileText = "месячного профиля"; throw new MeterProtocolException($"Недопустимо изменение периода для {profileText}");
            default: throw new MeterProtocolException("Неизвестный профиль");
        }

        // Integer division: any remainder below a minute is dropped before the native call.
        var minutes = seconds / 60;
        var errorCode = method(_contextIndex, minutes, false);
        if (errorCode != 0)
            throw new MeterProtocolException($"Не удалось записать период интегрирования {profileText} в ПУ", errorCode);
    }

    /// <summary>
    /// Same native calls and arguments as SetEnergyProfilePeriod: clearMemory is false and the
    /// period is cut to whole minutes. Only the error texts differ.
    /// </summary>
    public void InitializeProfile(EnergyProfileType profile, uint periodSeconds)
    {
        string profileText;
        InitProfile method;
        
        switch (profile)
        {
            case EnergyProfileType.Commercial:  profileText = "коммерческий профиль";  method = NativeInterface.MercuryInitLoadProfile; break;
            case EnergyProfileType.Additional:  profileText = "дополнительный профиль";  method = NativeInterface.MercuryInitAdditionalProfile; break;
            case EnergyProfileType.Day:         profileText = "суточного профиля";  throw new MeterProtocolException($"Недопустима инициализация {profileText}");
            case EnergyProfileType.Month:       profileText = "месячного профиля";  throw new MeterProtocolException($"Недопустима инициализация {profileText}");
            default: throw new MeterProtocolException("Неизвестный профиль");
        }

        var minutes = periodSeconds / 60;
        var errorCode = method(_contextIndex, minutes, false);
        if (errorCode != 0)
            throw new MeterProtocolException($"Не удалось инициализировать {profileText} на ПУ", errorCode);
    }

    /// <summary>
    /// Two meter reads happen first: busy entries and period. Month counts calendar steps: Jan 15
    /// to Mar 15 passes Feb 15 and Mar 15, giving 3. Equal dates, or a start after the end, give 1.
    /// Other profiles count both endpoints: a 3600 s span at a 1800 s period gives (3600 + 1800) /
    /// 1800 = 3.
    /// </summary>
    public uint GetProfileRangeCount(EnergyProfileType profile, DateTime startDateTime, DateTime endDateTime)
    {
        var max = GetEnergyProfileCountEntries(profile).BusyEntries;
        var period = GetEnergyProfilePeriod(profile);

        uint count;
        if (profile == EnergyProfileType.Month)
        {
            var months = 1;
            while (startDateTime.AddMonths(months) <= endDateTime) months++;
            count = (uint) months;
        }
        else
        {
            var unix = Utils.LocalTimeToUnixTime(startDateTime);
            count = (uint) (Utils.LocalTimeToUnixTime(endDateTime) - unix + period) / period;
        }

        // The result is never above the entry count reported for the profile.
        return count > max ? max : count;
    }

    /// <summary>
    /// The ushort is reinterpreted as a signed short, so 65526 becomes −10 and shifts the clock
    /// back 10 s. 65300 becomes −236 and is rejected. The meter's current time is then written as
    /// before, with before + shift as after.
    /// </summary>
    public void ShiftDateTime(ushort seconds)
    {
        var value = (short) seconds;
        if (Math.Abs(value) > 235)
            throw new MeterProtocolException($"Запрещен плавная коррекция времени для диапазона более 235 секунд\r\nЗначение было {seconds} секунд");
        
        var currentTime = GetDateTime();
        NativeDateTime beforeTime = new()
        {
            value = Utils.LocalTimeToTimeVal(currentTime)
        };
        NativeDateTime afterTime = new()
        {
            value = Utils.LocalTimeToTimeVal(currentTime.AddSeconds(value))
        };
        
        var errorCode = NativeInterface.MercuryWriteTime(_contextIndex, ref beforeTime, ref afterTime);
        if (errorCode != 0)
            throw new MeterProtocolException("Ошибка записи времени", errorCode);
    }

    /// <summary>
    /// Identical to InitializeProfile except that clearMemory is true, so the native init is told
    /// to clear the stored profile.
    /// </summary>
    public void ResetProfile(EnergyProfileType profile, uint periodSeconds)
    {
        string profileText;
        InitProfile method;
        
        switch (profile)
        {
            case EnergyProfileType.Commercial:  profileText = "коммерческий профиль";  method = NativeInterface.MercuryInitLoadProfile; break;
            case EnergyProfileType.Additional:  profileText = "дополнительный профиль";  method = NativeInterface.MercuryInitAdditionalProfile; break;
            case EnergyProfileType.Day:         profileText = "суточного профиля";  throw new MeterProtocolException($"Недопустимо изменение периода для {profileText}");
            case EnergyProfileType.Month:       profileText = "месячного профиля";  throw new MeterProtocolException($"Недопустимо изменение периода для {profileText}");
            default: throw new MeterProtocolException("Неизвестный профиль");
        }

        var minutes = periodSeconds / 60;
        var errorCode = method(_contextIndex, minutes, true);
        if (errorCode != 0)
            throw new MeterProtocolException($"Не удалось инициализировать {profileText} на ПУ", errorCode);
    }

    /// <summary>
    /// The buffer is sized from GetEventsCountEntries, which is a fixed 100. Only whole seconds go
    /// into the request. Two specific non-zero codes besides zero are accepted, and the records the
    /// native call reported are still copied in those cases.
    /// </summary>
    public List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, DateTime startDateTime, DateTime endDateTime)
    {
        var maxRecordsCount = GetEventsCountEntries(journal).BusyEntries;
        var structSize = Marshal.SizeOf(typeof(EnergySharedEventParams));
        var pointer = Marshal.AllocHGlobal(structSize * (int) maxRecordsCount);

        var unixStart = Utils.LocalTimeToUnixTime(startDateTime);
        var unixEnd = Utils.LocalTimeToUnixTime(endDateTime);
        
        // Only tv_sec is set, so any sub-second part of the bounds is dropped.
        var requestParams = new EnergySharedReadEventsParams
        {
            StartTime = new NativeDateTime { value = new TimeVal { tv_sec = unixStart } },
            EndTime = new NativeDateTime { value = new TimeVal { tv_sec = unixEnd } },
            JournalType = journal
        };
        uint recordsCount = 0;
        bool isOverflow = false;
        
        var values = new List<EnergySharedEventParams>((int) maxRecordsCount);
        
        var errorCode = NativeInterface.MercuryReadEvents(_contextIndex, requestParams, pointer, maxRecordsCount, ref recordsCount, ref isOverflow);
        if (errorCode != 0 && errorCode != 0x8A030000 && errorCode != 0x8A060000)
        {
            Marshal.FreeHGlobal(pointer);
            throw new MeterProtocolException($"Не удалось прочитать значения {journal} с ПУ", errorCode);
        }

        for (var i = 0; i < recordsCount; i++)
            values.Add(Marshal.PtrToStructure<EnergySharedEventParams>(new IntPtr(pointer.ToInt64() + structSize * i)));

        Marshal.FreeHGlobal(pointer);
        
        return values;
    }

    public List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, ushort startEntry, ushort endEntry)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns fixed capacities for every journal, without asking the meter.
    /// </summary>
    public (uint AllEntries, uint BusyEntries) GetEventsCountEntries(EnergySharedJournalType journal)
    {
        return (100, 100);
    }

    /// <summary>
    /// The schedule argument is not passed to the native call. The returned start time is the local
    /// clock at the moment of the call, not a value read from the meter.
    /// </summary>
    public (DateTime startTime, EnergySharedScheduleParams scheduleParams) GetScheduleParams(TariffScheduleType schedule)
    {
        EnergySharedScheduleParams scheduleParams = new();
        
        var errorCode = NativeInterface.MercuryReadTariffSchedule(_contextIndex, ref scheduleParams);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать параметры расписания с ПУ", errorCode);
        
        return (DateTime.Now, scheduleParams);
    }

    /// <summary>
    /// The start time is converted to the native timestamp form and written together with the
    /// schedule in one call.
    /// </summary>
    public void SetScheduleParams(DateTime startDateTime, EnergySharedScheduleParams scheduleParams)
    {
        NativeDateTime startTime = new()
        {
            value = Utils.LocalTimeToTimeVal(startDateTime)
        };
        
        var errorCode = NativeInterface.MercuryWriteTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось записать параметры расписания на ПУ", errorCode);
    }

    public List<MaxPower> GetMaxPower()
    {
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// Every limiter first needs the shared duration table and both mode masks. The threshold and
    /// duration then come from the case for that limiter. The fall and rise durations are always
    /// set to the same value.
    /// </summary>
    public LimiterParams GetLimiterParams(LimiterType limiter)
    {
        LimiterParams result = new();

        ushort minDurationVoltage = 0, minDurationElectromagnetic = 0, timeout = 0;
        byte minDurationCurrent = 0, minDurationTemperature = 0, minDurationOfEnergy = 0, minDurationForCover = 0;
        byte limitersModeFalling = 0, limitersModeRising = 0;
        
        var modeBit = GetModeBitIndex(limiter);

        var errorCode = NativeInterface.MercuryReadDurationLimiters(_contextIndex,
            ref minDurationVoltage, ref minDurationElectromagnetic,
            ref minDurationCurrent, ref minDurationTemperature, ref minDurationOfEnergy, ref minDurationForCover);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать значения времени контроля ограничителей", errorCode);
        
        errorCode = NativeInterface.MercuryReadLimiterParam2(_contextIndex, ref limitersModeRising, ref limitersModeFalling);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать режимы ограничителей", errorCode);

        switch (limiter)
        {
            case LimiterType.ElectromagneticFields:
                // Electromagnetic fields and open cover have no meter-side threshold, so fixed
                // values 150 and 1 are reported.
                result.Threshold = 150;
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationElectromagnetic;
                break;
            
            case LimiterType.UnbalanceCurrent:
                errorCode = NativeInterface.MercuryReadValueUnbalanceCurrent(_contextIndex, ref result.Threshold);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось прочитать значение ограничителя небаланса токов", errorCode);

                timeout = 0;
                errorCode = NativeInterface.MercuryReadLimiterTimeUnbalanceCurrent(_contextIndex, ref timeout);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось прочитать значение времени контроля ограничителя небаланса токов", errorCode);

                result.MinDurationAfterFall = result.MinDurationAfterRise = timeout;
                break;
            
            case LimiterType.MaxTemperature:
                ushort temperature = 0;
                errorCode = NativeInterface.MercuryReadValueTemperature(_contextIndex, ref temperature);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось прочитать значение ограничителя максимальной температуры", errorCode);

                result.Threshold = temperature;
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationTemperature;
                break;
            
            case LimiterType.OpenCover:
                result.Threshold = 1;
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationForCover;
                break;
            
            case LimiterType.ActiveEnergyT1:
            case LimiterType.ActiveEnergyT2:
            case LimiterType.ActiveEnergyT3:
            case LimiterType.ActiveEnergyT4:
                // The tariff number is the limiter's numeric enum value minus 3. SetLimiterParams
                // uses the same mapping.
                var tariff = (uint) limiter - 3;
                uint energyLimit = 0;

                errorCode = NativeInterface.MercuryReadValueLimitEnergy(_contextIndex, tariff, ref energyLimit);
                if (errorCode != 0)
                    throw new MeterProtocolException(
                        $"Не удалось прочитать значение ограничителя энергии по тарифу {tariff}", errorCode);

                result.Threshold = energyLimit;
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationOfEnergy;
                break;
            
            case LimiterType.ActivePower:
                errorCode = NativeInterface.MercuryReadPowerLimit(_contextIndex, ref result.Threshold);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось прочитать значение ограничителя мощности", errorCode);
                
                // timeout still holds 0 from its declaration here, since only the UnbalanceCurrent
                // case assigns it elsewhere.
                errorCode = NativeInterface.MercuryReadPowerLimitPeriod(_contextIndex, ref timeout);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось прочитать значение периода ограничителя мощности", errorCode);

                result.MinDurationAfterFall = result.MinDurationAfterRise = timeout;
                break;
            
            case LimiterType.MaxCurrent:
                var currentNominal = GetPassport().Params.First(p => p.ParamType == EnergySharedPassportParamType.CurrentNominal).ParamValue;

                // The threshold is 5 % above the rated maximum for the meter variant. Variant 2,
                // for example, gives 60 A × 1.05 = 63.
                result.Threshold = 1.05 * GetMaxCurrent();
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationCurrent;
                break;
            
            case LimiterType.MaxVoltage:
                // Enumerable.First throws InvalidOperationException if the passport has no nominal
                // voltage entry. A 230 V nominal gives a threshold of 276.
                var voltageNominal = GetPassport().Params.First(p => p.ParamType == EnergySharedPassportParamType.VoltageNominal).ParamValue;
                
                result.Threshold = 1.2 * voltageNominal;
                result.MinDurationAfterFall = result.MinDurationAfterRise = minDurationVoltage;
                break;
            
            default:
                throw new MeterProtocolException("Не поддерживаемый ограничитель");
        }

        // Bit modeBit of each mask decides the flags, using the positions from GetModeBitIndex.
        // Each flag is set when its bit is 1, as SetLimiterParams writes it.
        result.EnabledOnFall = (limitersModeFalling & 1 << modeBit) != 0;
        result.EnabledOnRise = (limitersModeRising & 1 << modeBit) != 0;

        return result;
    }

    /// <summary>
    /// The native flag means single-phase, so the result is its negation.
    /// </summary>
    public bool IsThreePhased()
    {
        var singlePhase = false;
        var errorCode = NativeInterface.MercuryReadPhaseNumber(_contextIndex, ref singlePhase);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать количество фаз ПУ", errorCode);

        return !singlePhase;
    }

    /// <summary>
    /// Maps the variant byte to a rated maximum current. Variants 1 and 4 give 10, 2 gives 60 and 3
    /// gives 100. Any other variant throws.
    /// </summary>
    private double GetMaxCurrent()
    {
        byte variant = 0;
        
        var errorCode = NativeInterface.MercuryReadVariant(_contextIndex, ref variant);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать вариант исполнения ПУ", errorCode);

        return variant switch
        {
            1 or 4 => 10,
            2 => 60,
            3 => 100,
            _ => throw new MeterProtocolException("Некорректный вариант исполенния ПУ"),
        };
    }

    /// <summary>
    /// Bit position of each limiter in the rising and falling mode masks. All four energy tariffs
    /// share bit 7, so toggling one also toggles the flag for the others.
    /// </summary>
    private int GetModeBitIndex(LimiterType limiter)
    {
        return limiter switch
        {
            LimiterType.ActivePower => 0,
            LimiterType.MaxCurrent => 1,
            LimiterType.MaxVoltage => 2,
            LimiterType.ElectromagneticFields => 3,
            LimiterType.UnbalanceCurrent => 4,
            LimiterType.MaxTemperature => 5,
            LimiterType.OpenCover => 6,
            LimiterType.ActiveEnergyT1 or LimiterType.ActiveEnergyT2 or LimiterType.ActiveEnergyT3 or LimiterType.ActiveEnergyT4 => 7,
            _ => throw new MeterProtocolException("Не поддерживаемый ограничитель"),
        };
    }

    /// <summary>
    /// Read-modify-write: current durations and mode masks are read first so that values for other
    /// limiters can be written back unchanged. Only MinDurationAfterFall is written as the
    /// duration; MinDurationAfterRise is ignored. Narrowing casts keep the low bits, so 300 becomes
    /// 44 in a byte field.
    /// </summary>
    public void SetLimiterParams(LimiterType limiter, LimiterParams limiterParams)
    {
        ushort minDurationVoltage = 0, minDurationElectromagnetic = 0;
        byte minDurationCurrent = 0, minDurationTemperature = 0, minDurationOfEnergy = 0, minDurationForCover = 0;
        byte limitersModeFalling = 0, limitersModeRising = 0;
        
        var modeBit = GetModeBitIndex(limiter);

        var errorCode = NativeInterface.MercuryReadDurationLimiters(_contextIndex,
            ref minDurationVoltage, ref minDurationElectromagnetic,
            ref minDurationCurrent, ref minDurationTemperature, ref minDurationOfEnergy, ref minDurationForCover);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать значения времени контроля ограничителей", errorCode);
        
        errorCode = NativeInterface.MercuryReadLimiterParam2(_contextIndex, ref limitersModeRising, ref limitersModeFalling);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось прочитать режимы ограничителей", errorCode);
        
        switch (limiter)
        {
            case LimiterType.ElectromagneticFields:
                // The native write takes five durations, and the energy duration is not among
                // them. Each case replaces only its own slot.
                errorCode = NativeInterface.MercuryWriteDurationLimiters(_contextIndex, 
                    minDurationVoltage, (ushort) limiterParams.MinDurationAfterFall,
                    minDurationCurrent, minDurationTemperature, minDurationForCover);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значения времени контроля ограничителей", errorCode);
                break;
            
            case LimiterType.UnbalanceCurrent:
                errorCode = NativeInterface.MercuryWriteValueUnbalanceCurrent(_contextIndex, limiterParams.Threshold);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значение ограничителя небаланса токов", errorCode);

                errorCode = NativeInterface.MercuryWriteLimiterTimeUnbalanceCurrent(_contextIndex, (ushort) limiterParams.MinDurationAfterFall);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значение времени контроля ограничителя небаланса токов", errorCode);
                break;
            
            case LimiterType.MaxTemperature:
                errorCode = NativeInterface.MercuryWriteValueTemperature(_contextIndex, (ushort) limiterParams.Threshold);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значение ограничителя максимальной температуры", errorCode);

                errorCode = NativeInterface.MercuryWriteDurationLimiters(_contextIndex,
                    minDurationVoltage, minDurationElectromagnetic,
                    minDurationCurrent, (byte) limiterParams.MinDurationAfterFall, minDurationForCover);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значения времени контроля ограничителей", errorCode);
                break;
            
            case LimiterType.OpenCover:
                errorCode = NativeInterface.MercuryWriteDurationLimiters(_contextIndex,
                    minDurationVoltage, minDurationElectromagnetic,
                    minDurationCurrent, minDurationTemperature, (byte) limiterParams.MinDurationAfterFall);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значения времени контроля ограничителей", errorCode);
                break;
            
            case LimiterType.ActiveEnergyT1:
            case LimiterType.ActiveEnergyT2:
            case LimiterType.ActiveEnergyT3:
            case LimiterType.ActiveEnergyT4:
                var tariff = (byte) ((uint) limiter - 3);

                // The threshold is divided by 1000 before writing, so 5000 goes out as 5.0.
                // GetLimiterParams returns the native value without scaling it.
                errorCode = NativeInterface.MercuryWriteValueLimitEnergy(_contextIndex, tariff, limiterParams.Threshold / 1000.0);
                if (errorCode != 0)
                    throw new MeterProtocolException($"Не удалось записать значение ограничителя энергии по тарифу {tariff}");
                break;
            
            case LimiterType.ActivePower:
                errorCode = NativeInterface.MercuryWritePowerLimit(_contextIndex, limiterParams.Threshold);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значение ограничителя мощности", errorCode);

                errorCode = NativeInterface.MercuryWritePowerLimitPeriod(_contextIndex, (ushort) limiterParams.MinDurationAfterFall);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значение периода ограничителя мощности", errorCode);
                break;
            
            case LimiterType.MaxCurrent:
                errorCode = NativeInterface.MercuryWriteDurationLimiters(_contextIndex,
                    minDurationVoltage, minDurationElectromagnetic,
                    (byte) limiterParams.MinDurationAfterFall, minDurationTemperature, minDurationForCover);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значения времени контроля ограничителей", errorCode);
                break;
            
            case LimiterType.MaxVoltage:
                errorCode = NativeInterface.MercuryWriteDurationLimiters(_contextIndex,
                    (ushort) limiterParams.MinDurationAfterFall, minDurationElectromagnetic,
                    minDurationCurrent, minDurationTemperature, minDurationForCover);
                if (errorCode != 0)
                    throw new MeterProtocolException("Не удалось записать значения времени контроля ограничителей", errorCode);
                break;
            
            default:
                throw new MeterProtocolException("Не поддерживаемый ограничитель");
        }
        
        // Sets bit modeBit to the requested flag and leaves the other bits alone. Enabling bit 1
        // in 0b101 gives (−1 ^ 5) & 2 = 2, so the result is 0b111. Disabling bit 0 in 0b101 gives
        // (0 ^ 5) & 1 = 1, so the result is 0b100.
        int modeFalling = limitersModeFalling;
        modeFalling ^= (-(limiterParams.EnabledOnFall ? 1 : 0) ^ limitersModeFalling) & (1 << modeBit);
        
        int modeRising = limitersModeRising;
        modeRising ^= (-(limiterParams.EnabledOnRise ? 1 : 0) ^ limitersModeRising) & (1 << modeBit);

        // Both masks are written in one call, rising before falling, the same order in which
        // MercuryReadLimiterParam2 returned them.
        errorCode = NativeInterface.MercuryWriteLimiterParam1(_contextIndex, (byte) modeRising, (byte) modeFalling);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось записать режимы ограничителей", errorCode);
    }

    /// <summary>
    /// Access level 1 maps to false and 2 to true; any other level throws before the meter is
    /// contacted. A null password throws NullReferenceException at the length check.
    /// </summary>
    public void ChangePassword(int accessLevel, string newPassword)
    {
        bool level;
        switch (accessLevel)
        {
            case 1: level = false; break;
            case 2: level = true; break;
            default: throw new MeterProtocolException($"Недопустимый уровень доступа <{accessLevel}>");
        }

        // Passwords longer than six characters are rejected; shorter ones, including empty, go to
        // the native call.
        if (newPassword.Length > 6)
            throw new MeterProtocolException("Длина пароля превышает 6 символов");

        var errorCode = NativeInterface.MercuryChangePassword(_contextIndex, level, newPassword);
        if (errorCode != 0)
            throw new MeterProtocolException("Не удалось записать пароль", errorCode);
    }

    public string GetRealCommunicationSoftwareVersion()
    {
        var values = new byte[16];

        var outValues = Marshal.AllocHGlobal(Marshal.SizeOf(values[0]) * values.Length);
        var errorCode = NativeInterface.MercuryReadRealSoftwareVersions(_contextIndex, outValues);
        if (errorCode != 0)
        {
            Marshal.FreeHGlobal(outValues);
            throw new MeterProtocolException("Не удалось прочитать реальную версию ПО на ПУ", errorCode);
        }

        for (var i = 0; i < values.Length; i++) 
            values[i] = Marshal.ReadByte(outValues, i);
        
        Marshal.FreeHGlobal(outValues);
        
        return $"{values[12]:D2}.{values[13]:D2}.{values[14]:D2}.{values[15]:D2}";
    }
    
    /// <summary>
    /// Clears the connection flag, then calls MeterFactory.FreeSerialPort with this instance's
    /// context index.
    /// </summary>
    public void Dispose()
    {
        Disconnect();

        MeterFactory.FreeSerialPort(_contextIndex);
    }
}
