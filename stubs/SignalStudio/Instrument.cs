// A stand-in for the Signal Studio host framework: instrument drivers and their hardware resource.
namespace SignalStudio
{
    using System;
    using System.Globalization;
    using System.Linq;
    using SignalStudio.Visa;

    /// <summary>
    /// The instrument at one address: its I/O session and what it said of itself.
    /// </summary>
    public class HardwareResource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HardwareResource"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        public HardwareResource(string address)
        {
            this.Address = address;
        }

        /// <summary>
        /// Gets the address.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Gets or sets the I/O session; null until connected.
        /// </summary>
        public InstrumentIOSession Session { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instrument has answered.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Gets the answer to *IDN?.
        /// </summary>
        public string Identity { get; private set; }

        /// <summary>
        /// Gets the model number.
        /// </summary>
        public string ModelNumber { get; private set; }

        /// <summary>
        /// Gets the firmware revision.
        /// </summary>
        public string FirmwareRevision { get; private set; }

        /// <summary>
        /// Gets the installed options, comma-separated.
        /// </summary>
        public string Options { get; private set; } = string.Empty;

        /// <summary>
        /// Gets the extended options, comma-separated.
        /// </summary>
        public string ExtOptions { get; private set; } = string.Empty;

        /// <summary>
        /// Opens the session when closed and reads the identity and the options.
        /// </summary>
        /// <param name="instrument">The driver to read the extended options with.</param>
        public void UpdateConnection(Instrument instrument)
        {
            if (this.Session == null || !this.Session.IsOpen)
            {
                this.Session = new InstrumentIOSession(this.Address);
            }

            this.Identity = this.Session.Query("*IDN?").Trim();
            string[] fields = this.Identity.Split(',').Select(x => x.Trim()).ToArray();
            this.ModelNumber = fields.Length > 1 ? fields[1] : string.Empty;
            this.FirmwareRevision = fields.Length > 3 ? fields[3] : string.Empty;
            this.Options = this.Session.Query("*OPT?").Trim().Trim('"');
            this.Connected = true;
            this.ExtOptions = instrument.GetExternalOptions();
        }

        /// <summary>
        /// Checks that one of the options is installed.
        /// </summary>
        /// <param name="options">The options, comma-separated.</param>
        /// <param name="throwIfNone">Whether to throw when none is installed.</param>
        /// <returns>True if one is installed.</returns>
        public bool CheckAny(string options, bool throwIfNone)
        {
            string[] installed = this.Options.Split(',').Select(x => x.Trim()).ToArray();
            bool any = options.Split(',').Any(x => installed.Contains(x.Trim(), StringComparer.OrdinalIgnoreCase));
            if (!any && throwIfNone)
            {
                throw new InvalidInstrumentException(string.Format("The instrument needs option {0}.", options.Replace(",", " or ")));
            }

            return any;
        }

        /// <summary>
        /// Closes the session and forgets what the instrument said.
        /// </summary>
        public void ClearData()
        {
            this.Close();
            this.Identity = this.ModelNumber = this.FirmwareRevision = null;
            this.Options = this.ExtOptions = string.Empty;
        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        public void Close()
        {
            NullChecks.Do(this.Session, x => x.Close());
            this.Connected = false;
        }
    }

    /// <summary>
    /// Clips settings to the ranges that an instrument reports.
    /// </summary>
    public class Ranges
    {
        /// <summary>
        /// Asks the instrument for the minimum and maximum of a setting, sets the range and clips the value.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="header">The SCPI header of the setting.</param>
        public void QueryAndClip(DoubleSetting setting, Instrument instrument, string header)
        {
            setting.SetRange(instrument.QueryNumber(header + "? MIN"), instrument.QueryNumber(header + "? MAX"));
        }
    }

    /// <summary>
    /// An instrument driver.
    /// </summary>
    public abstract class Instrument : IDisposable, ICloneable
    {
        private readonly HardwareResource ownResource;

        /// <summary>
        /// Initializes a new instance of the <see cref="Instrument"/> class; no I/O until it connects.
        /// </summary>
        /// <param name="address">The address.</param>
        protected Instrument(string address)
            : this(new HardwareResource(address))
        {
            this.ownResource = this.HardwareResource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Instrument"/> class on a shared resource.
        /// </summary>
        /// <param name="resource">The resource.</param>
        protected Instrument(HardwareResource resource)
        {
            this.HardwareResource = resource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Instrument"/> class on a GPIB address.
        /// </summary>
        /// <param name="gpibBoardNumber">The GPIB board.</param>
        /// <param name="gpibAddress">The GPIB address.</param>
        protected Instrument(int gpibBoardNumber, int gpibAddress)
            : this(string.Format(CultureInfo.InvariantCulture, "GPIB{0}::{1}::INSTR", gpibBoardNumber, gpibAddress))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Instrument"/> class on an open session.
        /// </summary>
        /// <param name="session">The session.</param>
        protected Instrument(InstrumentIOSession session)
            : this(new HardwareResource(session.Address) { Session = session })
        {
        }

        /// <summary>
        /// Gets or sets the I/O timeout.
        /// </summary>
        public int TimeoutInMS { get; set; } = 10000;

        /// <summary>
        /// Gets the hardware resource.
        /// </summary>
        public HardwareResource HardwareResource { get; private set; }

        /// <summary>
        /// Gets or sets the log.
        /// </summary>
        public Log Log { get; set; } = new Log();

        /// <summary>
        /// Gets the range helper.
        /// </summary>
        public Ranges Ranges { get; } = new Ranges();

        /// <summary>
        /// Gets or sets the instrument model number.
        /// </summary>
        public abstract InstrumentModelNumber InstrumentModelNumber { get; set; }

        /// <summary>
        /// Gets the current I/O session.
        /// </summary>
        /// <returns>The session, or null.</returns>
        public InstrumentIOSession CurrentSession()
        {
            return this.HardwareResource.Session;
        }

        /// <summary>
        /// Returns whether the session is open.
        /// </summary>
        /// <returns>True if open.</returns>
        public bool IsConnected()
        {
            return this.CurrentSession() != null && this.CurrentSession().IsOpen;
        }

        /// <summary>
        /// Connects the driver to a resource, reading the instrument when the resource has not.
        /// </summary>
        /// <param name="resource">The resource.</param>
        public void Connect(HardwareResource resource)
        {
            this.HardwareResource = resource;
            if (!resource.Connected)
            {
                resource.UpdateConnection(this);
            }
        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        public void Close()
        {
            this.HardwareResource.Close();
        }

        /// <summary>
        /// Gets the model number.
        /// </summary>
        /// <returns>The model number.</returns>
        public string GetModel()
        {
            return this.HardwareResource.ModelNumber ?? string.Empty;
        }

        /// <summary>
        /// Gets the firmware revision.
        /// </summary>
        /// <returns>The revision.</returns>
        public string GetFirmwareRevision()
        {
            return this.HardwareResource.FirmwareRevision ?? string.Empty;
        }

        /// <summary>
        /// Sends a command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void Send(string command)
        {
            this.CurrentSession().WriteLine(command);
        }

        /// <summary>
        /// Sends a command and a number.
        /// </summary>
        /// <param name="prefix">The command.</param>
        /// <param name="value">The number.</param>
        public void SendNumber(string prefix, double value)
        {
            this.Send(prefix + value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends a command with an IEEE 488.2 definite-length block, in chunks.
        /// </summary>
        /// <param name="header">The command before the block.</param>
        /// <param name="bytes">The block.</param>
        /// <param name="chunkSize">The chunk size.</param>
        public void SendBlock(string header, byte[] bytes, int chunkSize)
        {
            InstrumentIOSession session = this.CurrentSession();
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += chunkSize)
            {
                byte[] chunk = bytes.Skip(offset).Take(chunkSize).ToArray();
                if (offset == 0)
                {
                    session.WriteManyBlocksStart(header, chunk, bytes.Length);
                }
                else
                {
                    session.WriteManyBlocks(chunk);
                }
            }

            session.WriteManyBlocksEnd();
        }

        /// <summary>
        /// Sends a query and reads the answer.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>The answer.</returns>
        public string Query(string query)
        {
            return this.Query(query, this.TimeoutInMS);
        }

        /// <summary>
        /// Sends a query and reads the answer.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="timeoutInMS">The timeout.</param>
        /// <returns>The answer.</returns>
        public string Query(string query, int timeoutInMS)
        {
            return this.CurrentSession().Query(query, timeoutInMS);
        }

        /// <summary>
        /// Sends a query and reads a number.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>The number.</returns>
        public double QueryNumber(string query)
        {
            return double.Parse(this.Query(query).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the extended options.
        /// </summary>
        /// <returns>The options.</returns>
        public abstract string GetExternalOptions();

        /// <summary>
        /// Reads the setting ranges from the instrument into the model.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="scpi">The instrument.</param>
        public abstract void QueryRanges(InstrumentModel model, Instrument scpi);

        /// <summary>
        /// Connects the driver to a channel of the instrument.
        /// </summary>
        /// <param name="resource">The resource.</param>
        /// <param name="instrumentChannel">The channel.</param>
        public abstract void Connect(HardwareResource resource, Channel instrumentChannel);

        /// <summary>
        /// Returns whether the driver serves the model on this instrument.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="scpi">The instrument.</param>
        /// <returns>True if it does.</returns>
        public abstract bool IsMatch(InstrumentModel model, Instrument scpi);

        /// <summary>
        /// Applies the driver's coupling rules to the model.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="currentSetting">The changed setting.</param>
        public abstract void Couple(InstrumentModel model, Setting currentSetting);

        /// <summary>
        /// Sends the model's settings to the instrument.
        /// </summary>
        /// <param name="model">The model.</param>
        public abstract void UpdateModelToInstrument(InstrumentModel model);

        /// <summary>
        /// Clips the model's values to their ranges; the settings here clip as they are set, so nothing is left.
        /// </summary>
        /// <param name="model">The model.</param>
        public void ClipValues(InstrumentModel model)
        {
        }

        /// <summary>
        /// Copies the driver; the copy shares the resource.
        /// </summary>
        /// <returns>The copy.</returns>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Closes the session of the resource the driver made for itself; a shared resource's stays open.
        /// </summary>
        public void Dispose()
        {
            if (this.HardwareResource == this.ownResource)
            {
                this.Close();
            }
        }
    }

    /// <summary>
    /// A signal generator driver.
    /// </summary>
    public abstract class SignalGenerator : Instrument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignalGenerator"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        protected SignalGenerator(string address)
            : base(address)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalGenerator"/> class.
        /// </summary>
        /// <param name="resource">The resource.</param>
        protected SignalGenerator(HardwareResource resource)
            : base(resource)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalGenerator"/> class.
        /// </summary>
        /// <param name="gpibBoardNumber">The GPIB board.</param>
        /// <param name="gpibAddress">The GPIB address.</param>
        protected SignalGenerator(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalGenerator"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        protected SignalGenerator(InstrumentIOSession session)
            : base(session)
        {
        }

        /// <summary>
        /// Gets or sets the amplitude.
        /// </summary>
        public abstract double Amplitude { get; set; }

        /// <summary>
        /// Gets or sets the reference frequency.
        /// </summary>
        public abstract double ReferenceFrequency { get; set; }

        /// <summary>
        /// Downloads IQ samples.
        /// </summary>
        /// <param name="iqWaveform">The samples.</param>
        /// <param name="instrumentFileName">The file name on the instrument.</param>
        /// <param name="selectWaveform">Whether to select it.</param>
        public abstract void Download(Complex[] iqWaveform, string instrumentFileName, bool selectWaveform = true);

        /// <summary>
        /// Downloads bytes into a file.
        /// </summary>
        /// <param name="array">The bytes.</param>
        /// <param name="waveformName">The file name on the instrument.</param>
        /// <param name="selectWaveform">Whether to select it.</param>
        public abstract void Download(byte[] array, string waveformName, bool selectWaveform = true);

        /// <summary>
        /// Downloads a PC file.
        /// </summary>
        /// <param name="pcFileName">The PC file.</param>
        /// <param name="instrumentFileName">The file name on the instrument.</param>
        public abstract void Download(string pcFileName, string instrumentFileName);
    }
}
