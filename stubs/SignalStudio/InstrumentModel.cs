// A stand-in for the Signal Studio host framework: instrument models and the instrument service.
namespace SignalStudio
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// The settings of one instrument, and its driver.
    /// </summary>
    public class InstrumentModel : Model
    {
        /// <summary>
        /// The identity setting.
        /// </summary>
        public Setting<string> IdentitySetting = new Setting<string>("Identity").ReadOnly();

        /// <summary>
        /// The address setting, e.g. TCPIP0::localhost::5025::SOCKET.
        /// </summary>
        public Setting<string> AddressSetting = new Setting<string>("Address").Init(string.Empty);

        private HardwareResource currentResource;

        /// <summary>
        /// Gets the model numbers of the instruments this model supports.
        /// </summary>
        public virtual IEnumerable<string> SupportedInstruments
        {
            get { yield break; }
        }

        /// <summary>
        /// Gets or sets the identity of the connected instrument.
        /// </summary>
        public string Identity
        {
            get { return this.IdentitySetting.Value; }
            set { this.IdentitySetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the instrument address.
        /// </summary>
        public string Address
        {
            get { return this.AddressSetting.Value; }
            set { this.AddressSetting.Value = value; }
        }

        /// <summary>
        /// Gets the hardware resource at the address, shared by every driver built on it.
        /// </summary>
        public HardwareResource CurrentResource
        {
            get
            {
                if (this.currentResource == null || this.currentResource.Address != this.Address)
                {
                    this.currentResource = new HardwareResource(this.Address);
                }

                return this.currentResource;
            }
        }

        /// <summary>
        /// Gets or sets the driver.
        /// </summary>
        public Instrument Driver { get; set; }

        /// <summary>
        /// Gets or sets the driver used when no driver matches the instrument.
        /// </summary>
        public Instrument DefaultDriver { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the model is connected to its instrument.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Connects to the instrument.
        /// </summary>
        /// <param name="instrument">The instrument, or null for the driver.</param>
        public virtual void Connect(Instrument instrument = null)
        {
            this.DoConnect(instrument ?? this.Driver);
        }

        /// <summary>
        /// Couples the settings through the driver's rules.
        /// </summary>
        /// <param name="currentSetting">The changed setting.</param>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            NullChecks.Do(this.Driver, x => x.Couple(this, currentSetting));
        }

        /// <summary>
        /// Does the connection.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        protected virtual void DoConnect(Instrument instrument)
        {
            instrument.HardwareResource.UpdateConnection(instrument);
            this.IsConnected = instrument.HardwareResource.Connected;
        }
    }

    /// <summary>
    /// The model of an RF signal generator.
    /// </summary>
    public class RFSignalGeneratorModel : InstrumentModel
    {
        /// <summary>
        /// Gets or sets the configuration that the generator plays.
        /// </summary>
        public string ConfigurationType { get; set; }

        /// <summary>
        /// Gets or sets the frequency setting.
        /// </summary>
        public DoubleSetting FrequencySetting { get; set; }
    }

    /// <summary>
    /// The host's service that holds the instrument drivers that plug-ins export.
    /// </summary>
    public class InstrumentService
    {
        /// <summary>
        /// Gets or sets the exported drivers.
        /// </summary>
        [ImportMany]
        public IEnumerable<Instrument> Instruments { get; set; } = new Instrument[0];
    }
}
