/*
 * Holds the connection settings for a meter: a context index and baud rate shared by both
 * protocols, plus nested Mercury and Spodes settings, each with its own address, password and
 * timeouts. Each class has a Copy that builds a new instance and assigns its properties one by
 * one. The outer Copy calls the nested Copy methods, so the result holds its own nested objects
 * rather than references to the source's.
 */
namespace Syretec.Meter.Protocols
{
    public class MeterSettings
    {
        public uint ContextIndex { get; set; }

        /// <summary>
        /// Any property added to these classes must also be assigned in the matching Copy, or
        /// copies silently fall back to that property's default.
        /// </summary>
        public MeterSettings Copy()
        {
            MeterSettings copy = new MeterSettings();
            copy.ContextIndex = ContextIndex;
            copy.BaudRate = BaudRate;
            // Throws if Mercury or Spodes has been set to null, since Copy is called on each.
            copy.Mercury = Mercury.Copy();
            copy.Spodes = Spodes.Copy();
            return copy;
        }

        #region Common
        public uint BaudRate { get; set; } = 9600;
        #endregion

        #region Mercury
        public MercurySettings Mercury { get; set; } = new MercurySettings();
        #endregion

        #region Spodes
        public SpodesSettings Spodes { get; set; } = new SpodesSettings();
        #endregion
    }

    public class MercurySettings
    {
        public ushort MeterAddress { get; set; }

        public MercurySettings Copy()
        {
            MercurySettings copy = new MercurySettings();
            copy.MeterAddress = MeterAddress;
            copy.Password = Password;
            copy.ReadTimeout = ReadTimeout;
            copy.WriteTimeout = WriteTimeout;
            copy.MeterTimeout = MeterTimeout;
            copy.CodePage = CodePage;
            return copy;
        }

        #region Mercury
        public string Password { get; set; } = "222222";
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int MeterTimeout { get; set; } = 300;
        public CodePage CodePage { get; set; } = CodePage.Unknown;
        #endregion
    }

    public class SpodesSettings
    {
        public ushort MeterAddress { get; set; }

        public SpodesSettings Copy()
        {
            SpodesSettings copy = new SpodesSettings();
            copy.MeterAddress = MeterAddress;
            copy.Password = Password;
            copy.FrameTimeout = FrameTimeout;
            copy.ResponseTimeout = ResponseTimeout;
            return copy;
        }

        #region Spodes
        public string Password { get; set; } = "2222222222222222";
        public int FrameTimeout { get; set; } = 5000;
        public int ResponseTimeout { get; set; } = 5000;
        #endregion
    }
}
