/*
 * Wraps a native meter driver in one class that speaks a meter protocol. Each request goes to a
 * NativeInterface function keyed by a context index, and any nonzero return code becomes a
 * MeterProtocolException. Connect must run before other calls: it finds the address when none is
 * set, creates the driver session and reads the software version, which later decides which native
 * variant is used for the additional profile and for limiter writes. Strings and record arrays
 * come out of the driver through fixed-size unmanaged buffers, which are copied into managed
 * arrays and then freed. Profile reads are lazy iterators that yield up to 50 records per driver
 * call, and Dispose tears the session down and releases the serial port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syretec.Meter.Protocols;

/// <summary>
/// Every native call passes _contextIndex, so one instance and its driver session share that index.
/// _meterAddress, _serialNumber, _softwareVersion and _controlState are the fields that change
/// after construction.
/// </summary>
public class Spodes : IMeterProtocol, IDisposable
{
	/// <summary>
	/// The driver session index, passed as the first argument of every NativeInterface call;
	/// Dispose also hands it to MeterFactory.FreeSerialPort.
	/// </summary>
	private readonly uint _contextIndex;

	private readonly int _responseTimeout;

	private readonly int _frameTimeout;

	private readonly uint _baudRate;

	private readonly string _password;

	/// <summary>
	/// GetSerial and GetVersion use 16-byte buffers of this kind and trim trailing NUL bytes.
	/// DetectMeter also reads 16 bytes but keeps only the first 8 characters.
	/// </summary>
	private const int SERIAL_SIZE = 16;

	private const int ID_SIZE = 16;

	private const int VERSION_SIZE = 16;

	/// <summary>
	/// Used only by the six-argument constructor when its password argument is null or empty; the
	/// MeterSettings constructor takes its password as given.
	/// </summary>
	private const string DEFAULT_PASSWORD = "2222222222222222";

	/// <summary>
	/// Starts from the constructor argument. A value of 0 makes Connect call DetectMeter, which
	/// overwrites it with the address the driver found.
	/// </summary>
	private ushort _meterAddress;

	/// <summary>
	/// GetBreakerState fills this from the driver and SetBreakerState sends it back unchanged, so a
	/// write reuses the control state last read. Before any read it is 0.
	/// </summary>
	private byte _controlState;

	/// <summary>
	/// Cache behind SerialNumber. DetectMeter writes the first 8 characters and GetSerial writes
	/// the NUL-trimmed text, so the property queries the meter only when neither has run.
	/// </summary>
	private string _serialNumber;

	/// <summary>
	/// Set only by GetVersion, as id, an underscore, then version. It stays null until then, and
	/// while it is null IsArtery is false.
	/// </summary>
	private string _softwareVersion;

	public ushort Address => _meterAddress;

	public uint Speed => _baudRate;

	public uint ContextIndex => _contextIndex;

	public CodePage CodePage => CodePage.Ascii;

	/// <summary>
	/// Reads lazily. A null cache calls GetSerial, which stores its result itself, and the
	/// assignment stores it again. A failed read throws and leaves the cache null, so the next
	/// access retries.
	/// </summary>
	public string SerialNumber => _serialNumber ?? (_serialNumber = GetSerial());

	public string SoftwareVersion => _softwareVersion;

	/// <summary>
	/// True when the cached version contains "_05" or "_06": id "X" and version "05.70" give
	/// "X_05.70", which is true. False when it contains neither or GetVersion has not run. It
	/// selects Load1 over Load2 for the additional profile and is passed to the instant-values
	/// read.
	/// </summary>
	public bool IsArtery
	{
		get
		{
			if (!(_softwareVersion?.Contains("_05") ?? false))
			{
				return _softwareVersion?.Contains("_06") ?? false;
			}
			return true;
		}
	}

	/// <summary>
	/// Copies the settings as given and applies no default to an empty password, unlike the
	/// six-argument constructor.
	/// </summary>
	public Spodes(MeterSettings meterSettings)
	{
		_contextIndex = meterSettings.ContextIndex;
		_baudRate = meterSettings.BaudRate;
		_meterAddress = meterSettings.Spodes.MeterAddress;
		_password = meterSettings.Spodes.Password;
		_responseTimeout = meterSettings.Spodes.ResponseTimeout;
		_frameTimeout = meterSettings.Spodes.FrameTimeout;
	}

	public Spodes(uint contextIndex, ushort meterAddress, int responseTimeout, int frameTimeout, uint baudRate, string password)
	{
		_contextIndex = contextIndex;
		_meterAddress = meterAddress;
		_responseTimeout = responseTimeout;
		_frameTimeout = frameTimeout;
		_baudRate = baudRate;
		// A null or empty password falls back to DEFAULT_PASSWORD before it reaches SpodesCreate
		// in Connect.
		_password = (string.IsNullOrEmpty(password) ? DEFAULT_PASSWORD : password);
	}

	/// <summary>
	/// Uses 5000 for both timeouts, 9600 baud and the default password.
	/// </summary>
	public Spodes(uint contextIndex, ushort meterAddress)
		: this(contextIndex, meterAddress, 5000, 5000, 9600u, null)
	{
	}

	/// <summary>
	/// Uses the same timeouts of 5000 with the caller's baud rate. A null or empty password still
	/// becomes the default through the chained constructor.
	/// </summary>
	public Spodes(uint contextIndex, ushort meterAddress, uint baudRate, string password)
		: this(contextIndex, meterAddress, 5000, 5000, baudRate, password)
	{
	}

	/// <summary>
	/// Asks the driver to switch the meter to the other protocol, then destroys this session. A
	/// failed switch throws, but any exception from Disconnect is discarded, so a switch that
	/// succeeded is not reported as failed.
	/// </summary>
	public void ChangeProtocol()
	{
		uint returnCode = 0u;
		uint result = NativeInterface.SpodesChangeProtocol(_contextIndex, ref returnCode);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка переключения на протокол \"Меркурий\"", result);
		}
		try
		{
			Disconnect();
		}
		catch
		{
		}
	}

	/// <summary>
	/// The order matters. Address discovery must come before SpodesCreate because the address is a
	/// creation argument, and GetVersion runs afterwards so that _softwareVersion is filled for
	/// IsArtery and for the ".70" checks in WriteLimiterParams.
	/// </summary>
	public void Connect()
	{
		if (Address == 0)
		{
			DetectMeter();
		}
		uint result = NativeInterface.SpodesCreate(_contextIndex, Address, _responseTimeout, _frameTimeout, _baudRate, _password);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка инициализации протокола \"СПОДЭС\"", result);
		}
		try
		{
			// Any failure of the version read, including a driver error code, is replaced with a
			// generic connection exception, so a session that cannot answer counts as not
			// connected.
			GetVersion();
		}
		catch
		{
			throw new MeterProtocolException("Не удалось подключиться к устройству по протоколу \"СПОДЭС\"");
		}
	}

	public void Disconnect()
	{
		uint result = NativeInterface.SpodesDestroy(_contextIndex);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка отключения протокола", result);
		}
	}

	/// <summary>
	/// Gets the attached meter's address and serial from the driver in one call. The 16-byte
	/// unmanaged buffer is freed on both the error path and the success path, before the address
	/// check.
	/// </summary>
	public void DetectMeter()
	{
		byte connectedMeterAddress = 0;
		int found = 0;
		byte[] buffer = new byte[SERIAL_SIZE];
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(buffer[0]) * buffer.Length);
		uint result = NativeInterface.DetectMeter(_contextIndex, ref found, ref connectedMeterAddress, pointer);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Ошибка чтения адреса", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		// An address of 0 from the driver means no meter answered, and _meterAddress and
		// _serialNumber keep their previous values.
		if (connectedMeterAddress == 0)
		{
			throw new MeterProtocolException("Не удалось подключиться к устройству по протоколу \"СПОДЭС\"");
		}
		_meterAddress = connectedMeterAddress;
		// ASCII decoding of 16 bytes gives 16 characters, of which only the first 8 are kept; no
		// NUL trimming happens here.
		_serialNumber = Encoding.ASCII.GetString(buffer).Substring(0, 8);
	}

	/// <summary>
	/// Reads into a 16-byte unmanaged buffer whose size is passed to the driver, copies it out byte
	/// by byte, frees it and decodes it as ASCII. Trailing NULs are trimmed, so 8 characters padded
	/// with zero bytes come back as 8 characters.
	/// </summary>
	public string GetSerial()
	{
		byte[] buffer = new byte[SERIAL_SIZE];
		int bufferSize = Marshal.SizeOf(buffer[0]) * buffer.Length;
		IntPtr pointer = Marshal.AllocHGlobal(bufferSize);
		uint result = NativeInterface.SpodesReadSerialNumber(_contextIndex, pointer, bufferSize);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Ошибка чтения серийного номера устройства", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		string serial = new string(Encoding.ASCII.GetChars(buffer));
		serial = serial.TrimEnd('\0');
		// Refreshes the cache behind SerialNumber on every call.
		return _serialNumber = serial;
	}

	/// <summary>
	/// One driver call fills two 16-byte buffers, one for the id and one for the version. On error
	/// both are freed before the throw.
	/// </summary>
	public string GetVersion()
	{
		byte[] idBuffer = new byte[ID_SIZE];
		int idSize = Marshal.SizeOf(idBuffer[0]) * idBuffer.Length;
		IntPtr idPointer = Marshal.AllocHGlobal(idSize);
		byte[] versionBuffer = new byte[VERSION_SIZE];
		int versionSize = Marshal.SizeOf(versionBuffer[0]) * versionBuffer.Length;
		IntPtr versionPointer = Marshal.AllocHGlobal(versionSize);
		uint result = NativeInterface.SpodesReadVersion(_contextIndex, idPointer, idSize, versionPointer, versionSize);
		if (result != 0)
		{
			Marshal.FreeHGlobal(idPointer);
			Marshal.FreeHGlobal(versionPointer);
			throw new MeterProtocolException("Ошибка чтения версии ПО", result);
		}
		for (int i = 0; i < idBuffer.Length; i++)
		{
			idBuffer[i] = Marshal.ReadByte(idPointer, i);
		}
		for (int j = 0; j < versionBuffer.Length; j++)
		{
			versionBuffer[j] = Marshal.ReadByte(versionPointer, j);
		}
		Marshal.FreeHGlobal(idPointer);
		Marshal.FreeHGlobal(versionPointer);
		string id = new string(Encoding.ASCII.GetChars(idBuffer));
		id = id.TrimEnd('\0');
		string version = new string(Encoding.ASCII.GetChars(versionBuffer));
		version = version.TrimEnd('\0');
		// Id "A" and version "05.70" give "A_05.70". IsArtery searches this combined string, and
		// WriteLimiterParams tests it with EndsWith(".70").
		return _softwareVersion = id + "_" + version;
	}

	public DateTime GetDateTime()
	{
		int timestamp = 0;
		uint result = NativeInterface.SpodesReadTime(_contextIndex, ref timestamp);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка чтения даты/времени", result);
		}
		// Meter time arrives as a Unix timestamp in an int and Utils converts it to local time;
		// SetDateTime does the reverse conversion before writing.
		return Utils.UnixTimeToLocalTime(timestamp);
	}

	public void SetDateTime(DateTime dateTime)
	{
		int timestamp = Utils.LocalTimeToUnixTime(dateTime);
		uint result = NativeInterface.SpodesWriteTime(_contextIndex, timestamp);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка записи даты/времени прямой установкой", result);
		}
	}

	/// <summary>
	/// Sends a shift in seconds instead of an absolute time. The ushort limits it to 0 through
	/// 65535.
	/// </summary>
	public void ShiftDateTime(ushort seconds)
	{
		uint result = NativeInterface.SpodesWriteShiftTime(_contextIndex, seconds);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка записи даты/времени плавной коррекцией", result);
		}
	}

	/// <summary>
	/// The driver's 128 is folded to 1 before returning: 0 stays 0, 128 becomes 1, and any other
	/// byte is returned unchanged as an int.
	/// </summary>
	public int GetSeason()
	{
		byte season = 0;
		uint result = NativeInterface.SpodesReadStatusSeasons(_contextIndex, ref season);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка чтения возможности перехода на летнее/зимнее время", result);
		}
		if (season == 128)
		{
			season = 1;
		}
		return season;
	}

	public int GetDSTAuto()
	{
		byte isDstEnabled = 0;
		uint result = NativeInterface.SpodesReadPermissionDstTime(_contextIndex, ref isDstEnabled);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка чтения разрешения перехода на летнее/зимнее время", result);
		}
		return isDstEnabled;
	}

	/// <summary>
	/// Returns the driver's relay load word without interpreting it.
	/// </summary>
	public uint GetRelayLoadState()
	{
		uint relayLoadState = 0u;
		uint result = NativeInterface.SpodesReadLoadState(_contextIndex, ref relayLoadState);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка чтения нагрузки устройства", result);
		}
		return relayLoadState;
	}

	/// <summary>
	/// A result of 0x80000000 is reported as false rather than as an exception, 0 as true, and any
	/// other nonzero code throws. Callers must check the return value to see a refused switch.
	/// </summary>
	public bool SetRelayLoadState(uint loadOn)
	{
		uint result = NativeInterface.SpodesWriteLoadState(_contextIndex, loadOn);
		if (result == 0x80000000u)
		{
			return false;
		}
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка записи нагрузки устройства", result);
		}
		return true;
	}

	/// <summary>
	/// Reads two values: the control state, kept in _controlState for SetBreakerState, and the
	/// control mode, which is the only value returned.
	/// </summary>
	public byte GetBreakerState()
	{
		byte controlMode = 0;
		uint result = NativeInterface.SpodesReadBreakerParams(_contextIndex, ref _controlState, ref controlMode);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка чтения режима управления реле нагрузки", result);
		}
		return controlMode;
	}

	/// <summary>
	/// Sends the _controlState last read by GetBreakerState together with the new mode, so call
	/// GetBreakerState first to avoid writing the initial 0.
	/// </summary>
	public void SetBreakerState(byte controlMode)
	{
		uint result = NativeInterface.SpodesWriteBreakerParams(_contextIndex, _controlState, controlMode);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка записи режима управления реле нагрузки", result);
		}
	}

	/// <summary>
	/// Reads up to 60 bytes, the full buffer length passed to the driver as the limit, then decodes
	/// them as UTF-8 and trims trailing NULs.
	/// </summary>
	public string GetDeviceCode()
	{
		byte[] buffer = new byte[60];
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(buffer[0]) * buffer.Length);
		uint result = NativeInterface.SpodesReadMeterType(_contextIndex, pointer, (uint)buffer.Length);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Ошибка чтения кода устройства", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		return new string(Encoding.UTF8.GetChars(buffer)).TrimEnd('\0');
	}

	/// <summary>
	/// Passes the fixed value 3 ahead of the target UART. The two timeouts default to 30 and 60
	/// when omitted.
	/// </summary>
	public void SetTransparentMode(byte destinationUart, byte inactiveTimeout = 30, ushort durationTime = 60)
	{
		uint result = NativeInterface.SpodesSetTransparentMode(_contextIndex, 3, destinationUart, inactiveTimeout, durationTime);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка проброса порта", result);
		}
	}

	/// <summary>
	/// One call with TariffRate.All returns active and reactive energy in both directions as a
	/// named tuple.
	/// </summary>
	public (double ActiveDirect, double ActiveOpposite, double ReactiveDirect, double ReactiveOpposite) GetEnergy()
	{
		double activeDirect = 0.0;
		double activeOpposite = 0.0;
		double reactiveDirect = 0.0;
		double reactiveOpposite = 0.0;
		uint result = NativeInterface.SpodesReadEnergy(_contextIndex, TariffRate.All, ref activeDirect, ref activeOpposite, ref reactiveDirect, ref reactiveOpposite);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать значения энергии на ПУ", result);
		}
		return (ActiveDirect: activeDirect, ActiveOpposite: activeOpposite, ReactiveDirect: reactiveDirect, ReactiveOpposite: reactiveOpposite);
	}

	/// <summary>
	/// The driver fills a fixed struct, and its first ValuesCount entries are copied into the
	/// dictionary. The current IsArtery value is passed as the last driver argument.
	/// </summary>
	public Dictionary<EnergySharedValueType, double> GetInstants()
	{
		EnergySharedInstantValues value = default(EnergySharedInstantValues);
		uint result = NativeInterface.SpodesReadInstantValues2(_contextIndex, ref value, IsArtery);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать мгновенные значения с ПУ", result);
		}
		Dictionary<EnergySharedValueType, double> instants = new Dictionary<EnergySharedValueType, double>((int)value.ValuesCount);
		for (int i = 0; i < value.ValuesCount; i++)
		{
			// Dictionary.Add throws ArgumentException if the same ValueType appears twice among
			// the returned entries.
			instants.Add(value.Values[i].ValueType, value.Values[i].Value);
		}
		return instants;
	}

	/// <summary>
	/// Returns the passport struct exactly as the driver filled it.
	/// </summary>
	public EnergySharedPassport GetPassport()
	{
		EnergySharedPassport passport = default(EnergySharedPassport);
		uint result = NativeInterface.SpodesReadPassport(_contextIndex, ref passport);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать паспорт устройства", result);
		}
		return passport;
	}

	/// <summary>
	/// This is an iterator. The switch, the unknown-profile exception, the period and range-count
	/// reads and the buffer allocation all run only when enumeration first advances, not when the
	/// method is called. Each step reads a time window of 50 periods into a 50-record buffer and
	/// yields a fresh list.
	/// </summary>
	public IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile, DateTime startDateTime, DateTime endDateTime, CancellationToken token)
	{
		ReadProfileDateTime method;
		// profileText is used only in the error message of a failing chunk read.
		string profileText = profile switch
		{
			EnergyProfileType.Commercial => "коммерческого профиля", 
			EnergyProfileType.Additional => "дополнительного профиля", 
			EnergyProfileType.Day => "суточного профиля", 
			EnergyProfileType.Month => "месячного профиля", 
			_ => throw new MeterProtocolException("Неизвестный профиль"), 
		};
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			method = NativeInterface.SpodesReadEnergyLoad;
			break;
		case EnergyProfileType.Additional:
			// The additional profile uses Load1 when IsArtery is true and Load2 otherwise; the
			// count, period, entry and initialisation methods make the same choice.
			if (IsArtery)
			{
				method = NativeInterface.SpodesReadEnergyLoad1;
			}
			else
			{
				method = NativeInterface.SpodesReadEnergyLoad2;
			}
			break;
		case EnergyProfileType.Day:
			method = NativeInterface.SpodesReadEnergyDay;
			break;
		case EnergyProfileType.Month:
			method = NativeInterface.SpodesReadEnergyMonth;
			break;
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		// The window width is 50 periods, so the period is read from the meter on each
		// enumeration. For Month it is the fixed value that GetEnergyProfilePeriod returns without
		// a driver call.
		uint period = GetEnergyProfilePeriod(profile);
		// This value is only used as the list capacity for each chunk. It takes the smaller of the
		// computed point count and the number of busy entries on the meter.
		uint profilePointsCount = GetProfileRangeCount(profile, startDateTime, endDateTime);
		int structSize = Marshal.SizeOf(typeof(EnergySharedProfileRecord));
		// Room for 50 records, matching the 50u limit passed in every chunk call. All chunks reuse
		// this buffer, and the finally block frees it.
		IntPtr pointer = Marshal.AllocHGlobal(structSize * 50);
		int startUnixTime = Utils.LocalTimeToUnixTime(startDateTime);
		int endUnixTime = Utils.LocalTimeToUnixTime(endDateTime);
		int chunkStartUnixTime = startUnixTime;
		bool overflow = false;
		try
		{
			// The do-while makes at least one driver call, even when the start time is after the
			// end time. The loop stops once the next chunk start passes endUnixTime.
			do
			{
				// Cancellation only ends the loop. The finally frees the buffer, also when the
				// caller disposes the enumerator before the end.
				if (token.IsCancellationRequested)
				{
					break;
				}
				uint pRecordsCount = 0u;
				List<EnergySharedProfileRecord> records = new List<EnergySharedProfileRecord>((int)profilePointsCount);
				// With a period of 1800 and a start S, the window runs from S to S+90000 and is
				// clipped to endUnixTime in the last chunk; the next chunk starts at S+90000.
				int chunkEndUnixTime = chunkStartUnixTime + (int)(period * 50);
				uint result = method(_contextIndex, chunkStartUnixTime, (endUnixTime > chunkEndUnixTime) ? chunkEndUnixTime : endUnixTime, 50u, pointer, ref pRecordsCount, ref overflow);
				if (result != 0)
				{
					throw new MeterProtocolException("Не удалось прочитать значения " + profileText + " с ПУ", result);
				}
				// Records lie back to back, so the i-th is at pointer plus i times structSize.
				// Only pRecordsCount of them are copied.
				for (int i = 0; i < pRecordsCount; i++)
				{
					records.Add(Marshal.PtrToStructure<EnergySharedProfileRecord>(new IntPtr(pointer.ToInt64() + structSize * i)));
				}
				chunkStartUnixTime += (int)period * 50;
				// Each chunk gets a new list, so callers may keep a yielded list after the next
				// chunk overwrites the buffer.
				yield return records;
			}
			while (chunkStartUnixTime <= endUnixTime);
		}
		finally
		{
			Marshal.FreeHGlobal(pointer);
		}
	}

	/// <summary>
	/// Picks a native count function by profile and returns the total capacity and the number of
	/// occupied entries. GetProfileRangeCount uses the occupied count as an upper bound.
	/// </summary>
	public (uint AllEntries, uint BusyEntries) GetEnergyProfileCountEntries(EnergyProfileType profile)
	{
		uint allEntries = 0u;
		uint busyEntries = 0u;
		string profileText;
		ReadProfileCountEntries method;
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			profileText = "коммерческого профиля";
			method = NativeInterface.SpodesReadEnergyLoadCountEntries;
			break;
		case EnergyProfileType.Additional:
			profileText = "дополнительного профиля";
			if (IsArtery)
			{
				method = NativeInterface.SpodesReadEnergyLoad1CountEntries;
			}
			else
			{
				method = NativeInterface.SpodesReadEnergyLoad2CountEntries;
			}
			break;
		case EnergyProfileType.Day:
			profileText = "суточного профиля";
			method = NativeInterface.SpodesReadEnergyDayCountEntries;
			break;
		case EnergyProfileType.Month:
			profileText = "месячного профиля";
			method = NativeInterface.SpodesReadEnergyMonthCountEntries;
			break;
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		uint result = method(_contextIndex, ref allEntries, ref busyEntries);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать количество записей " + profileText + " с ПУ", result);
		}
		return (AllEntries: allEntries, BusyEntries: busyEntries);
	}

	/// <summary>
	/// An iterator like the time-range overload: nothing, not even the profile check, runs until
	/// enumeration starts. It reads entries startEntry through endEntry inclusive, in chunks of 50.
	/// </summary>
	public IEnumerable<List<EnergySharedProfileRecord>> GetEnergyProfileRecords(EnergyProfileType profile, ushort startEntry, ushort endEntry, CancellationToken token)
	{
		string profileText;
		ReadProfileEntries method;
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			profileText = "коммерческого профиля";
			method = NativeInterface.SpodesReadEnergyLoadEntries;
			break;
		case EnergyProfileType.Additional:
			profileText = "дополнительного профиля";
			if (IsArtery)
			{
				method = NativeInterface.SpodesReadEnergyLoad1Entries;
			}
			else
			{
				method = NativeInterface.SpodesReadEnergyLoad2Entries;
			}
			break;
		case EnergyProfileType.Day:
			profileText = "суточного профиля";
			method = NativeInterface.SpodesReadEnergyDayEntries;
			break;
		case EnergyProfileType.Month:
			profileText = "месячного профиля";
			method = NativeInterface.SpodesReadEnergyMonthEntries;
			break;
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		// An inclusive count used only as each list's capacity: entries 1 to 120 give 120.
		uint profilePointsCount = (uint)endEntry - (uint)startEntry + 1u;
		int structSize = Marshal.SizeOf(typeof(EnergySharedProfileRecord));
		IntPtr pointer = Marshal.AllocHGlobal(structSize * 50);
		int currentEntry = startEntry;
		bool overflow = false;
		try
		{
			// When endEntry is below startEntry the loop never runs and the sequence is empty.
			// Entries 1 to 120 are read as 1–50, 51–100 and 101–120.
			while (currentEntry <= endEntry)
			{
				if (token.IsCancellationRequested)
				{
					break;
				}
				uint pRecordsCount = 0u;
				List<EnergySharedProfileRecord> records = new List<EnergySharedProfileRecord>((int)profilePointsCount);
				// The chunk end is the start plus 49, inclusive, which gives 50 entries. The entries
				// are counted in int, so near 65535 neither the chunk end nor the next start wraps.
				int chunkEndEntry = currentEntry + 50 - 1;
				// Both bounds fit in a ushort here, because currentEntry never exceeds endEntry
				// inside the loop and the chunk end is clipped to endEntry.
				uint result = method(_contextIndex, (ushort)currentEntry, (ushort)((endEntry > chunkEndEntry) ? chunkEndEntry : endEntry), 50u, pointer, ref pRecordsCount, ref overflow);
				if (result != 0)
				{
					throw new MeterProtocolException("Не удалось прочитать значения " + profileText + " с ПУ", result);
				}
				for (int i = 0; i < pRecordsCount; i++)
				{
					records.Add(Marshal.PtrToStructure<EnergySharedProfileRecord>(new IntPtr(pointer.ToInt64() + structSize * i)));
				}
				currentEntry += 50;
				yield return records;
			}
		}
		finally
		{
			Marshal.FreeHGlobal(pointer);
		}
	}

	/// <summary>
	/// Month returns a constant without a driver call. Every other profile asks the meter for its
	/// integration period in seconds.
	/// </summary>
	public uint GetEnergyProfilePeriod(EnergyProfileType profile)
	{
		uint seconds = 0u;
		string profileText;
		ReadProfilePeriod method;
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			profileText = "коммерческого профиля";
			method = NativeInterface.SpodesReadEnergyLoadPeriod;
			break;
		case EnergyProfileType.Additional:
			profileText = "дополнительного профиля";
			if (IsArtery)
			{
				method = NativeInterface.SpodesReadEnergyLoad1Period;
			}
			else
			{
				method = NativeInterface.SpodesReadEnergyLoad2Period;
			}
			break;
		case EnergyProfileType.Day:
			profileText = "суточного профиля";
			method = NativeInterface.SpodesReadEnergyDayPeriod;
			break;
		case EnergyProfileType.Month:
			// With 50 periods per chunk, each driver call of a month read covers 50 × 2419200 =
			// 120960000 seconds.
			return 2419200u;
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		uint result = method(_contextIndex, ref seconds);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать период интегрирования " + profileText + " с ПУ", result);
		}
		return seconds;
	}

	/// <summary>
	/// Only the Commercial and Additional periods can be written. Day and Month throw before any
	/// driver call, and the text set in those cases serves only that message.
	/// </summary>
	public void SetEnergyProfilePeriod(EnergyProfileType profile, uint seconds)
	{
		string profileText;
		WriteProfilePeriod method;
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			profileText = "коммерческого профиля";
			method = NativeInterface.SpodesWriteEnergyLoadPeriod;
			break;
		case EnergyProfileType.Additional:
			profileText = "дополнительного профиля";
			// Load1 or Load2 by IsArtery, as reads and initialisation choose.
			if (IsArtery)
			{
				method = NativeInterface.SpodesWriteEnergyLoad1Period;
			}
			else
			{
				method = NativeInterface.SpodesWriteEnergyLoad2Period;
			}
			break;
		case EnergyProfileType.Day:
			profileText = "суточного профиля";
			throw new MeterProtocolException("Недопустимо изменение периода для " + profileText);
		case EnergyProfileType.Month:
			profileText = "месячного профиля";
			throw new MeterProtocolException("Недопустимо изменение периода для " + profileText);
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		uint result = method(_contextIndex, seconds);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать период интегрирования " + profileText + " в ПУ", result);
		}
	}

	/// <summary>
	/// Picks a native initialisation function by profile; each one takes only the context index.
	/// </summary>
	public void InitializeProfile(EnergyProfileType profile, uint period)
	{
		string profileText;
		InitProfile method;
		switch (profile)
		{
		case EnergyProfileType.Commercial:
			profileText = "коммерческий профиль";
			method = NativeInterface.SpodesInitializeLoadProfile;
			break;
		case EnergyProfileType.Additional:
			profileText = "дополнительный профиль";
			if (IsArtery)
			{
				method = NativeInterface.SpodesInitializeLoad1Profile;
			}
			else
			{
				method = NativeInterface.SpodesInitializeLoad2Profile;
			}
			break;
		case EnergyProfileType.Day:
			profileText = "суточный профиль";
			method = NativeInterface.SpodesInitializeDayProfile;
			break;
		case EnergyProfileType.Month:
			profileText = "месячный профиль";
			method = NativeInterface.SpodesInitializeMonthProfile;
			break;
		default:
			throw new MeterProtocolException("Неизвестный профиль");
		}
		uint result = method(_contextIndex);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось инициализировать " + profileText + " на ПУ", result);
		}
	}

	/// <summary>
	/// Nothing is cached: every get and every set is a separate driver call, and Utils converts
	/// local time to and from a Unix timestamp.
	/// </summary>
	public DateTime ActivateTime
	{
		get
		{
			int timestamp = 0;
			uint result = NativeInterface.SpodesReadActivateTime(_contextIndex, ref timestamp);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось прочитать значение времени активации с ПУ", result);
			}
			return Utils.UnixTimeToLocalTime(timestamp);
		}
		set
		{
			int timestamp = Utils.LocalTimeToUnixTime(value);
			uint result = NativeInterface.SpodesWriteActivateTime(_contextIndex, timestamp);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось записать значение времени активации на ПУ", result);
			}
		}
	}

	/// <summary>
	/// Each access reads or writes the mode byte on the meter directly.
	/// </summary>
	public byte DirectSetTime
	{
		get
		{
			byte value = 0;
			uint result = NativeInterface.SpodesReadDirectSetTime(_contextIndex, ref value);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось прочитать режим прямой установки времени на ПУ", result);
			}
			return value;
		}
		set
		{
			uint result = NativeInterface.SpodesWriteDirectSetTime(_contextIndex, value);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось записать режим прямой установки времени на ПУ", result);
			}
		}
	}

	/// <summary>
	/// Gives an upper bound on the number of records in a time range. It costs two driver calls,
	/// one for the busy count and one for the period.
	/// </summary>
	public uint GetProfileRangeCount(EnergyProfileType profile, DateTime startDateTime, DateTime endDateTime)
	{
		uint busyEntries = GetEnergyProfileCountEntries(profile).BusyEntries;
		uint energyProfilePeriod = GetEnergyProfilePeriod(profile);
		uint pointsCount;
		if (profile == EnergyProfileType.Month)
		{
			// Counts calendar months by stepping with AddMonths. A start of Jan 15 and an end of
			// Mar 15 pass the check at 1 and 2 and stop at 3, giving 3 points with the start month
			// counted.
			int months = 1;
			while (startDateTime.AddMonths(months) <= endDateTime)
			{
				months++;
			}
			pointsCount = (uint)months;
		}
		else
		{
			int startUnixTime = Utils.LocalTimeToUnixTime(startDateTime);
			// Adding an int and a uint widens to long before the cast to uint. A start of 0, an
			// end of 3600 and a period of 1800 give (3600+1800)/1800 = 3, counting both ends. A
			// period of 0 throws DivideByZeroException.
			pointsCount = (uint)(Utils.LocalTimeToUnixTime(endDateTime) - startUnixTime + energyProfilePeriod) / energyProfilePeriod;
		}
		// The smaller of the computed and busy counts is returned: a range holds no more records
		// than the meter has stored.
		if (pointsCount <= busyEntries)
		{
			return pointsCount;
		}
		return busyEntries;
	}

	/// <summary>
	/// A separate call reads the journal's busy entry count first; it sets the unmanaged buffer
	/// size and the list capacity, and is passed as the driver's maximum. The time window goes in a
	/// parameter struct as Unix seconds.
	/// </summary>
	public List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, DateTime startDateTime, DateTime endDateTime)
	{
		uint busyEntries = GetEventsCountEntries(journal).BusyEntries;
		int structSize = Marshal.SizeOf(typeof(EnergySharedEventParams));
		IntPtr pointer = Marshal.AllocHGlobal(structSize * (int)busyEntries);
		int startUnixTime = Utils.LocalTimeToUnixTime(startDateTime);
		int endUnixTime = Utils.LocalTimeToUnixTime(endDateTime);
		EnergySharedReadEventsParams parameters = new EnergySharedReadEventsParams
		{
			StartTime = new NativeDateTime
			{
				value = new TimeVal
				{
					tv_sec = startUnixTime
				}
			},
			EndTime = new NativeDateTime
			{
				value = new TimeVal
				{
					tv_sec = endUnixTime
				}
			},
			JournalType = journal
		};
		uint pRecordsCount = 0u;
		bool overflow = false;
		List<EnergySharedEventParams> events = new List<EnergySharedEventParams>((int)busyEntries);
		// The journal's enum ToString supplies its name in the error text.
		uint result = NativeInterface.SpodesReadEvents(_contextIndex, parameters, pointer, busyEntries, ref pRecordsCount, ref overflow);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException($"Не удалось прочитать значения {journal} с ПУ", result);
		}
		// Only pRecordsCount records are copied, each from pointer plus i times structSize.
		for (int i = 0; i < pRecordsCount; i++)
		{
			events.Add(Marshal.PtrToStructure<EnergySharedEventParams>(new IntPtr(pointer.ToInt64() + structSize * i)));
		}
		Marshal.FreeHGlobal(pointer);
		return events;
	}

	/// <summary>
	/// The entry range is inclusive: 10 through 19 gives 10 entries, which sets the buffer size,
	/// the list capacity and the driver's limit.
	/// </summary>
	public List<EnergySharedEventParams> GetEvents(EnergySharedJournalType journal, ushort startEntry, ushort endEntry)
	{
		uint entriesCount = (uint)endEntry - (uint)startEntry + 1u;
		int structSize = Marshal.SizeOf(typeof(EnergySharedEventParams));
		IntPtr pointer = Marshal.AllocHGlobal(structSize * (int)entriesCount);
		EnergySharedReadEventsEntry parameters = new EnergySharedReadEventsEntry
		{
			StartEntry = startEntry,
			EndEntry = endEntry,
			JournalType = journal
		};
		uint pRecordsCount = 0u;
		bool overflow = false;
		List<EnergySharedEventParams> events = new List<EnergySharedEventParams>((int)entriesCount);
		uint result = NativeInterface.SpodesReadEventsEntries(_contextIndex, parameters, pointer, entriesCount, ref pRecordsCount, ref overflow);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException($"Не удалось прочитать значения {journal} с ПУ", result);
		}
		for (int i = 0; i < pRecordsCount; i++)
		{
			events.Add(Marshal.PtrToStructure<EnergySharedEventParams>(new IntPtr(pointer.ToInt64() + structSize * i)));
		}
		Marshal.FreeHGlobal(pointer);
		return events;
	}

	/// <summary>
	/// The time-range GetEvents calls this to size its buffer.
	/// </summary>
	public (uint AllEntries, uint BusyEntries) GetEventsCountEntries(EnergySharedJournalType journal)
	{
		uint allEntries = 0u;
		uint busyEntries = 0u;
		uint result = NativeInterface.SpodesReadEventsCountEntries(_contextIndex, journal, ref allEntries, ref busyEntries);
		if (result != 0)
		{
			throw new MeterProtocolException($"Не удалось прочитать количество записей {journal} с ПУ", result);
		}
		return (AllEntries: allEntries, BusyEntries: busyEntries);
	}

	/// <summary>
	/// Each schedule type maps to its own native read, and SpecialDay uses the active special-day
	/// read. The start time comes back as a native time value and is converted to local time.
	/// </summary>
	public (DateTime startTime, EnergySharedScheduleParams scheduleParams) GetScheduleParams(TariffScheduleType schedule)
	{
		NativeDateTime startTime = default(NativeDateTime);
		EnergySharedScheduleParams scheduleParams = default(EnergySharedScheduleParams);
		uint result;
		switch (schedule)
		{
		case TariffScheduleType.ActiveSeason:
			result = NativeInterface.SpodesReadActiveSeasonTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.PassiveSeason:
			result = NativeInterface.SpodesReadPassiveSeasonTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.ActiveDay:
			result = NativeInterface.SpodesReadActiveDayTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.PassiveDay:
			result = NativeInterface.SpodesReadPassiveDayTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.ActiveWeek:
			result = NativeInterface.SpodesReadActiveWeekTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.PassiveWeek:
			result = NativeInterface.SpodesReadPassiveWeekTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		case TariffScheduleType.SpecialDay:
			result = NativeInterface.SpodesReadActiveSpecialDayTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
			break;
		default:
			throw new MeterProtocolException("Неизвестная схема тарифа");
		}
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать параметры расписания с ПУ", result);
		}
		return (startTime: Utils.TimeValToLocalTime(startTime.value), scheduleParams: scheduleParams);
	}

	/// <summary>
	/// Writes through a single native function that takes no schedule type argument. The start time
	/// is converted from local time to the driver's time value first.
	/// </summary>
	public void SetScheduleParams(DateTime startDateTime, EnergySharedScheduleParams scheduleParams)
	{
		NativeDateTime startTime = new NativeDateTime
		{
			value = Utils.LocalTimeToTimeVal(startDateTime)
		};
		uint result = NativeInterface.SpodesWriteTariffSchedule(_contextIndex, ref startTime, ref scheduleParams);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать параметры расписания на ПУ", result);
		}
	}

	/// <summary>
	/// Each call allocates its own buffer for 20 records and frees it on both the error and success
	/// paths.
	/// </summary>
	public List<MaxPower> GetMaxPower()
	{
		byte maxPowerCount = 0;
		int structSize = Marshal.SizeOf(typeof(MaxPower));
		// The driver writes at most 20 records and gives their count in maxPowerCount.
		IntPtr pointer = Marshal.AllocHGlobal(structSize * 20);
		List<MaxPower> maxPowers = new List<MaxPower>(20);
		uint result = NativeInterface.SpodesReadMaxPower(_contextIndex, pointer, 20, ref maxPowerCount);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Не удалось прочитать значения максимумов мощности с ПУ", result);
		}
		for (int i = 0; i < maxPowerCount; i++)
		{
			maxPowers.Add(Marshal.PtrToStructure<MaxPower>(new IntPtr(pointer.ToInt64() + structSize * i)));
		}
		Marshal.FreeHGlobal(pointer);
		return maxPowers;
	}

	/// <summary>
	/// The get and the set each reach the meter directly; no value is kept in the instance.
	/// </summary>
	public byte BillingDay
	{
		get
		{
			byte billingDay = 0;
			uint result = NativeInterface.SpodesReadBillingDay(_contextIndex, ref billingDay);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось прочитать расчетный день с ПУ", result);
			}
			return billingDay;
		}
		set
		{
			uint result = NativeInterface.SpodesWriteBillingDay(_contextIndex, value);
			if (result != 0)
			{
				throw new MeterProtocolException("Не удалось записать расчетный день на ПУ", result);
			}
		}
	}

	/// <summary>
	/// Reads the meter's full native limiter struct for one limiter kind. ActiveEnergyT1 to T4
	/// share one native read and differ only in the TariffRate argument.
	/// </summary>
	private SpodesLimiterParams ReadLimiterParams(LimiterType limiter)
	{
		SpodesLimiterParams spodesLimiterParams = default(SpodesLimiterParams);
		bool isRead = false;
		string limiterText;
		uint result;
		switch (limiter)
		{
		case LimiterType.ElectromagneticFields:
			limiterText = "электромагнитного поля";
			result = NativeInterface.SpodesReadLimiterElectromagneticFields(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.UnbalanceCurrent:
			limiterText = "небаланса токов";
			result = NativeInterface.SpodesReadLimiterUnbalanceCurrent(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.MaxTemperature:
			limiterText = "максимальной температуры";
			result = NativeInterface.SpodesReadLimiterMaxTemperature(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.OpenCover:
			limiterText = "вскрытия клеммной и приборной крышек";
			result = NativeInterface.SpodesReadLimiterOpenCover(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.ActiveEnergyT1:
			limiterText = "лимита энергии А+, Т1";
			result = NativeInterface.SpodesReadLimiterActiveEnergy(_contextIndex, TariffRate.One, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.ActiveEnergyT2:
			limiterText = "лимита энергии А+, Т2";
			result = NativeInterface.SpodesReadLimiterActiveEnergy(_contextIndex, TariffRate.Two, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.ActiveEnergyT3:
			limiterText = "лимита энергии А+, Т3";
			result = NativeInterface.SpodesReadLimiterActiveEnergy(_contextIndex, TariffRate.Three, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.ActiveEnergyT4:
			limiterText = "лимита энергии А+, Т4";
			result = NativeInterface.SpodesReadLimiterActiveEnergy(_contextIndex, TariffRate.Four, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.ActivePower:
			limiterText = "мощности";
			result = NativeInterface.SpodesReadLimiterActivePower(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.MaxCurrent:
			limiterText = "максимального тока";
			result = NativeInterface.SpodesReadLimiterMaxCurrent(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		case LimiterType.MaxVoltage:
			limiterText = "максимального напряжения";
			result = NativeInterface.SpodesReadLimiterMaxVoltage(_contextIndex, ref spodesLimiterParams, ref isRead);
			break;
		default:
			throw new MeterProtocolException("Неизвестный тип ограничителя");
		}
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать значения ограничителя " + limiterText + " на ПУ", result);
		}
		return spodesLimiterParams;
	}

	/// <summary>
	/// Every limiter kind has two write variants, and the "2" variant is chosen when
	/// SoftwareVersion ends with ".70", as in "A_05.70". SoftwareVersion comes from GetVersion, so
	/// Connect must have run; a null version throws NullReferenceException at EndsWith.
	/// </summary>
	private void WriteLimiterParams(LimiterType limiter, SpodesLimiterParams limiterParams)
	{
		string limiterText;
		uint result;
		switch (limiter)
		{
		case LimiterType.ElectromagneticFields:
			limiterText = "электромагнитного поля";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterElectromagneticFields2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterElectromagneticFields(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.UnbalanceCurrent:
			limiterText = "небаланса токов";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterUnbalanceCurrent2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterUnbalanceCurrent(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.MaxTemperature:
			limiterText = "максимальной температуры";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterMaxTemperature2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterMaxTemperature(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.OpenCover:
			limiterText = "вскрытия клеммной и приборной крышек";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterOpenCover2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterOpenCover(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.ActiveEnergyT1:
			limiterText = "лимита энергии А+, Т1";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy2(_contextIndex, TariffRate.One, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy(_contextIndex, TariffRate.One, ref limiterParams);
			}
			break;
		case LimiterType.ActiveEnergyT2:
			limiterText = "лимита энергии А+, Т2";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy2(_contextIndex, TariffRate.Two, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy(_contextIndex, TariffRate.Two, ref limiterParams);
			}
			break;
		case LimiterType.ActiveEnergyT3:
			limiterText = "лимита энергии А+, Т3";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy2(_contextIndex, TariffRate.Three, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy(_contextIndex, TariffRate.Three, ref limiterParams);
			}
			break;
		case LimiterType.ActiveEnergyT4:
			limiterText = "лимита энергии А+, Т4";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy2(_contextIndex, TariffRate.Four, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterActiveEnergy(_contextIndex, TariffRate.Four, ref limiterParams);
			}
			break;
		case LimiterType.ActivePower:
			limiterText = "мощности";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterActivePower2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterActivePower(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.MaxCurrent:
			limiterText = "максимального тока";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterMaxCurrent2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterMaxCurrent(_contextIndex, ref limiterParams);
			}
			break;
		case LimiterType.MaxVoltage:
			limiterText = "максимального напряжения";
			if (SoftwareVersion.EndsWith(".70"))
			{
				result = NativeInterface.SpodesWriteLimiterMaxVoltage2(_contextIndex, ref limiterParams);
			}
			else
			{
				result = NativeInterface.SpodesWriteLimiterMaxVoltage(_contextIndex, ref limiterParams);
			}
			break;
		default:
			throw new MeterProtocolException("Неизвестный тип ограничителя");
		}
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать значения ограничителя " + limiterText + " на ПУ", result);
		}
	}

	/// <summary>
	/// Maps the native struct to LimiterParams: ThresholdNormal becomes Threshold, and each
	/// direction counts as enabled only when its script selector is 2.
	/// </summary>
	public LimiterParams GetLimiterParams(LimiterType limiter)
	{
		SpodesLimiterParams spodesLimiterParams = ReadLimiterParams(limiter);
		return new LimiterParams
		{
			Threshold = spodesLimiterParams.ThresholdNormal,
			MinDurationAfterRise = spodesLimiterParams.MinDurationAfterRise,
			MinDurationAfterFall = spodesLimiterParams.MinDurationAfterFall,
			EnabledOnFall = (spodesLimiterParams.EmergencyAction.ScriptAfterFall.ScriptSelector == 2),
			EnabledOnRise = (spodesLimiterParams.EmergencyAction.ScriptAfterRise.ScriptSelector == 2)
		};
	}

	/// <summary>
	/// Read-modify-write: the current struct is read first, so fields that LimiterParams does not
	/// carry are written back unchanged. Each selector becomes 2 when enabled and 3 otherwise,
	/// which GetLimiterParams reads back as disabled.
	/// </summary>
	public void SetLimiterParams(LimiterType limiter, LimiterParams limiterParams)
	{
		SpodesLimiterParams spodesLimiterParams = ReadLimiterParams(limiter);
		spodesLimiterParams.ThresholdNormal = limiterParams.Threshold;
		spodesLimiterParams.MinDurationAfterRise = limiterParams.MinDurationAfterRise;
		spodesLimiterParams.MinDurationAfterFall = limiterParams.MinDurationAfterFall;
		spodesLimiterParams.EmergencyAction.ScriptAfterRise.ScriptSelector = (byte)(limiterParams.EnabledOnRise ? 2 : 3);
		spodesLimiterParams.EmergencyAction.ScriptAfterFall.ScriptSelector = (byte)(limiterParams.EnabledOnFall ? 2 : 3);
		WriteLimiterParams(limiter, spodesLimiterParams);
	}

	/// <summary>
	/// Writes the ushort ratio straight to the meter, with no read beforehand and no range check.
	/// </summary>
	public void SetCurrentRatio(ushort currentRatio)
	{
		uint result = NativeInterface.SpodesWriteCurrentRatio(_contextIndex, currentRatio);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать значение коэффициента трансформации тока на ПУ", result);
		}
	}

	public void SetVoltageRatio(ushort voltageRatio)
	{
		uint result = NativeInterface.SpodesWriteVoltageRatio(_contextIndex, voltageRatio);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать значение коэффициента трансформации напряжения на ПУ", result);
		}
	}

	/// <summary>
	/// This accessor and the three after it are single driver calls that return or take a raw byte.
	/// </summary>
	public byte GetConfigIndicationMode()
	{
		byte configIndicationMode = 0;
		uint result = NativeInterface.SpodesReadConfigIndicationMode(_contextIndex, ref configIndicationMode);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать значение режима индикации ПУ", result);
		}
		return configIndicationMode;
	}

	public void SetConfigIndicationMode(byte indicationMode)
	{
		uint result = NativeInterface.SpodesWriteConfigIndicationMode(_contextIndex, indicationMode);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать значение режима индикации ПУ", result);
		}
	}

	public byte GetPermissionFactors()
	{
		byte isSpodesFactorsAllowed = 0;
		uint result = NativeInterface.SpodesReadPermissionSpodesCoefficients(_contextIndex, ref isSpodesFactorsAllowed);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось прочитать разрешение коэффициентов ПУ", result);
		}
		return isSpodesFactorsAllowed;
	}

	public void SetPermissionFactors(byte factors)
	{
		uint result = NativeInterface.SpodesWritePermissionSpodesCoefficients(_contextIndex, factors);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать разрешение коэффициентов на ПУ", result);
		}
	}

	/// <summary>
	/// Reads a fixed 12-byte block and returns the raw bytes without decoding them.
	/// </summary>
	public byte[] GetMercuryProductionInfo()
	{
		uint dataSize = 12u;
		byte[] buffer = new byte[dataSize];
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(buffer[0]) * buffer.Length);
		uint result = NativeInterface.SpodesReadMercuryProductionInfo(_contextIndex, pointer, dataSize);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Не удалось прочитать вариант исполнения ПУ", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		return buffer;
	}

	public void SetMercuryProductionInfo(byte[] info)
	{
		uint dataSize = 12u;
		// The array must be exactly 12 bytes. This is checked before any unmanaged allocation, so
		// a wrong length never reaches the driver.
		if (info.Length != dataSize)
		{
			throw new MeterProtocolException("Неверный размер массива данных варианта исполнения");
		}
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(info[0]) * info.Length);
		Marshal.Copy(info, 0, pointer, info.Length);
		uint result = NativeInterface.SpodesWriteMercuryProductionInfo(_contextIndex, pointer, dataSize);
		// Freed before the result check, so the buffer is released on both outcomes.
		Marshal.FreeHGlobal(pointer);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось записать вариант исполнения на ПУ", result);
		}
	}

	public void UpdateSoft(byte[] image, ImageTransferProgress progress)
	{
		// An empty image throws IndexOutOfRangeException on image[0]. The unmanaged copy is freed
		// once the driver returns, whether or not the update succeeded.
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(image[0]) * image.Length);
		Marshal.Copy(image, 0, pointer, image.Length);
		// The progress callback is passed straight to the driver together with the image length in
		// bytes.
		uint result = NativeInterface.SpodesUpdateSoft(_contextIndex, pointer, (uint)image.Length, progress);
		Marshal.FreeHGlobal(pointer);
		if (result != 0)
		{
			throw new MeterProtocolException("Не удалось обновить ПО на ПУ", result);
		}
	}

	/// <summary>
	/// Decodes a 20-byte buffer as UTF-8 and trims trailing NULs.
	/// </summary>
	public string GetRealCommunicationSoftwareVersion()
	{
		uint bufferSize = 20u;
		byte[] buffer = new byte[bufferSize];
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(buffer[0]) * buffer.Length);
		uint result = NativeInterface.SpodesReadRealCommunicationSoftwareVersion(_contextIndex, pointer, bufferSize);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Не удалось прочитать реальную версию ПО на ПУ", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
	}

	/// <summary>
	/// Same pattern as the version read, with a 64-byte buffer.
	/// </summary>
	public string GetMeterCode()
	{
		uint bufferSize = 64u;
		byte[] buffer = new byte[bufferSize];
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(buffer[0]) * buffer.Length);
		uint result = NativeInterface.SpodesReadMeterCode(_contextIndex, pointer, bufferSize);
		if (result != 0)
		{
			Marshal.FreeHGlobal(pointer);
			throw new MeterProtocolException("Не удалось прочитать код ПУ", result);
		}
		for (int i = 0; i < buffer.Length; i++)
		{
			buffer[i] = Marshal.ReadByte(pointer, i);
		}
		Marshal.FreeHGlobal(pointer);
		return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
	}

	public void ActivatePassiveCalendar()
	{
		uint result = NativeInterface.SpodesActivatePassiveCalendar(_contextIndex);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка активации пассивного календаря", result);
		}
	}

	/// <summary>
	/// The password is sent as its UTF-8 bytes with their count, so a multibyte character counts as
	/// several bytes. An empty string throws IndexOutOfRangeException at bytes[0], before any
	/// allocation.
	/// </summary>
	public void ChangePassword(SpodesClientType clientType, string password)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(password);
		IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(bytes[0]) * bytes.Length);
		Marshal.Copy(bytes, 0, pointer, bytes.Length);
		uint result = NativeInterface.SpodesChangePassword(_contextIndex, clientType, pointer, (uint)bytes.Length);
		Marshal.FreeHGlobal(pointer);
		if (result != 0)
		{
			throw new MeterProtocolException("Ошибка смены пароля ПУ", result);
		}
	}

	/// <summary>
	/// The enum member name is the baud rate after a four-character prefix, so Baud9600 yields
	/// "9600" and then 9600. A nonzero code or a false success flag throws, with result 0 in the
	/// second case.
	/// </summary>
	public uint GetCommSpeed(SpodesUartType uartType)
	{
		BaudRate baudRate = BaudRate.Baud9600;
		bool success = false;
		uint result = NativeInterface.SpodesReadCommSpeed(_contextIndex, ref baudRate, uartType, ref success);
		if (result != 0 || !success)
		{
			throw new MeterProtocolException("Ошибка чтения скорости связи порта UART", result);
		}
		return uint.Parse(baudRate.ToString().Substring(4));
	}

	public void SetCommSpeed(uint baudRate, SpodesUartType uartType)
	{
		// Builds the member name from the number, so 19200 parses as Baud19200. A rate with no
		// such member makes Enum.Parse throw ArgumentException before any driver call.
		BaudRate speed = (BaudRate)Enum.Parse(typeof(BaudRate), $"Baud{baudRate}");
		bool success = false;
		uint result = NativeInterface.SpodesWriteCommSpeed(_contextIndex, speed, uartType, ref success);
		if (result != 0 || !success)
		{
			throw new MeterProtocolException("Ошибка записи скорости связи порта", result);
		}
	}

	/// <summary>
	/// Like the speed read, this fails on either a nonzero code or a false success flag.
	/// </summary>
	public ushort GetDeviceAddress(SpodesUartType uartType)
	{
		ushort address = 0;
		bool success = false;
		uint result = NativeInterface.SpodesReadDeviceAddress(_contextIndex, ref address, uartType, ref success);
		if (result != 0 || !success)
		{
			throw new MeterProtocolException("Ошибка чтения адреса ПУ", result);
		}
		return address;
	}

	/// <summary>
	/// Disconnect runs first; if it throws, FreeSerialPort is not reached.
	/// </summary>
	public void Dispose()
	{
		Disconnect();
		MeterFactory.FreeSerialPort(_contextIndex);
	}

	/// <summary>
	/// These delegates give native functions of one shape a common type, so each switch picks a
	/// function and then shares one call and one error check after it.
	/// </summary>
	private delegate uint InitProfile(uint index);

	private delegate uint ReadProfileDateTime(uint index, int startTime, int endTime, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

	private delegate uint ReadProfileCountEntries(uint index, ref uint allEntries, ref uint busyEntries);

	private delegate uint ReadProfileEntries(uint index, ushort startEntry, ushort endEntry, uint profilePointsCount, IntPtr pRecords, ref uint pRecordsCount, ref bool pOverflow);

	private delegate uint ReadProfilePeriod(uint index, ref uint seconds);

	private delegate uint WriteProfilePeriod(uint index, uint seconds);
}
