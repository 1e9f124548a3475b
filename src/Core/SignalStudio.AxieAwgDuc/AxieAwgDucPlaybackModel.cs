using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using SignalStudio.Hardware.Capture;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Axie Awg Duc PlaybackDataModel.
    /// </summary>
    [Export(typeof(PlaybackModel))]
    public class AxieAwgDucPlaybackModel : PlaybackModel
    {
        /// <summary>
        /// The axieAwgDucModel Setting.
        /// </summary>
        public Setting<AxieAwgDucModel> AxieAwgDucModelSetting;

        /// <summary>
        ///  Initializes a new instance of the <see cref="AxieAwgDucPlaybackModel"/> class.
        /// </summary>
        public AxieAwgDucPlaybackModel()
        {
            // AxieAwgDucModel reads and writes through this setting, so the setting must exist
            // before any other member touches the model.
            this.AxieAwgDucModelSetting = CreateModelSetting((AxieAwgDucPlaybackModel x) => x.AxieAwgDucModel).Init(new AxieAwgDucModel());
            this.Name = "AxieAwgDuc";
            this.DisplayName = "M8190A DUC";
            this.Sequence = 2;
        }

        /// <summary>
        /// Gets or sets the carrier frequency.
        /// </summary>
        public override double Frequency
        {
            get
            {
                // Shares the model's CarrierFrequencySetting with GetFrequencySetting, so both
                // views of the frequency stay in step.
                return this.AxieAwgDucModel.CarrierFrequency;
            }

            set
            {
                this.AxieAwgDucModel.CarrierFrequency = value;
            }
        }

        /// <summary>
        /// Get FrequencySetting.
        /// </summary>
        /// <returns>DoubleSetting.</returns>
        public override DoubleSetting GetFrequencySetting()
        {
            return this.AxieAwgDucModel.CarrierFrequencySetting;
        }

        /// <summary>
        /// Gets or sets the amplitude. Only used for LeadingEdge speedRasterWaveform to get extra scaled.
        /// </summary>
        public override double Amplitude { get; set; }

        /// <summary>
        /// Returns whether the amplitude is supported.
        /// </summary>
        /// <returns>Ture if the amplitude is supported.</returns>
        public override bool CanSupportAmplitude()
        {
            // Amplitude is only stored here and never sent to the instrument.
            return false;
        }

        /// <summary>
        /// Gets or sets the voltage.
        /// </summary>
        public override double Voltage
        {
            get
            {
                // Route picks which stored voltage is used: AC gives ACVoltage, DC gives
                // DCVoltage, anything else gives DacVoltage. SendVoltage must follow the same
                // mapping.
                if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.AC)
                {
                    return this.AxieAwgDucModel.ACVoltage;
                }
                else if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC)
                {
                    return this.AxieAwgDucModel.DCVoltage;
                }
                else
                {
                    return this.AxieAwgDucModel.DacVoltage;
                }
            }

            set
            {
                if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.AC)
                {
                    this.AxieAwgDucModel.ACVoltage = value;
                }
                else if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC)
                {
                    this.AxieAwgDucModel.DCVoltage = value;
                }
                else
                {
                    this.AxieAwgDucModel.DacVoltage = value;
                }
            }
        }

        /// <summary>
        /// Returns whether the voltage is supported.
        /// </summary>
        /// <returns>Ture if the voltage is supported.</returns>
        public override bool CanSupportVoltage()
        {
            return true;
        }

        /// <summary>
        /// Gets or sets the sample clock.
        /// </summary>
        public override double SampleClock 
        {
            get
            {
                // Download(Complex[], string) stamps this value on the waveform as its sample rate
                // before oversampling.
                return this.AxieAwgDucModel.SampleClockOfWaveformInDPDCalculation;
            }

            set
            {
                this.AxieAwgDucModel.SampleClockOfWaveformInDPDCalculation = value;
            }
        }

        /// <summary>
        /// Gets or sets the waveform bandwidth.
        /// The value aligns with the waveform bandwidth only when the player starts.
        /// </summary>
        public override double WaveformBandwidth 
        {
            get
            {
                return this.AxieAwgDucModel.WaveformBandwidth;
            }

            set
            {
                this.AxieAwgDucModel.WaveformBandwidth = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether specified generator output is enabled or disabled.
        /// </summary>
        public override bool RFOutputEnabled
        {
            get
            {
                return this.AxieAwgDucModel.OutputState;
            }

            set
            {
                this.AxieAwgDucModel.OutputState = value;
            }
        }

        /// <summary>
        /// Gets or sets the driver.
        /// </summary>
        public override Instrument Driver
        {
            get
            {
                return this.AxieAwgDucModel.Driver;
            }

            set
            {
                this.AxieAwgDucModel.Driver = value;
            }
        }

        /// <summary>
        /// Returns whether the power sweep is supported.
        /// </summary>
        /// <returns>Ture if the power sweep is supported.</returns>
        public override bool CanSupportPowerSweep()
        {
            return false;
        }

        /// <summary>
        /// Returns whether the sweep power servo is supported.
        /// </summary>
        /// <returns>Ture if the sweep power servo is supported.</returns>
        public override bool CanSupportPowerServo()
        {
            return false;
        }

        /// <summary>
        /// Returns whether the burst shape masking is supported.
        /// </summary>
        /// <returns>Ture if the burst shape masking is supported.</returns>
        public override bool CanSupportBurstShapeMasking()
        {
            return false;
        }

        /// <summary>
        /// Gets or sets the axieAwgDucModel.
        /// </summary>
        public AxieAwgDucModel AxieAwgDucModel
        {
            get
            {
                return AxieAwgDucModelSetting.Value;
            }

            set
            {
                AxieAwgDucModelSetting.Value = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether it is connected.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return this.AxieAwgDucModel.IsConnected;
            }
        }

        /// <summary>
        /// Gets a value indicating whether it is scpi.
        /// </summary>
        public override bool IsScpi { get { return true; } }

        /// <summary>
        /// Subs the models.
        /// </summary>
        /// <returns>The child models.</returns>
        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return this.AxieAwgDucModel;
        }

        /// <summary>
        /// A property of a Model is set, use this method for couple.
        /// </summary>
        /// <param name="currentSetting">The current setting.</param>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            this.AxieAwgDucModel.Couple(currentSetting);
            // An address change closes the driver and marks the model disconnected, so the next
            // Connect opens the new address. The model's own Couple runs first.
            if (currentSetting == this.AxieAwgDucModel.AddressSetting)
            {
                this.AxieAwgDucModel.Driver.Close();
                this.AxieAwgDucModel.IsConnected = false;
            }
        }

        /// <summary>
        /// Creates the view.
        /// </summary>
        /// <returns>Return the view</returns>
        public override object CreateViewModel() 
        {
            return new AxieAwgDucPlaybackViewModel(this);
        }

        /// <summary>
        /// Updates to model.
        /// </summary>
        /// <param name="dest">The destination.</param>
        public override void UpdateToModel(InstrumentModel dest)
        {
            RFSignalGeneratorModel model = dest as RFSignalGeneratorModel;
            // Settings are shared only when the configuration type first changes to AxieAwgDuc.
            // Later calls leave the target model untouched.
            if (model != null && model.ConfigurationType != @"AxieAwgDuc")
            {
                model.ConfigurationType = @"AxieAwgDuc";
                model.FrequencySetting = this.AxieAwgDucModel.CarrierFrequencySetting;
            }
        }

        /// <summary>
        /// Intialize the connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns>Return the connection parameter.</returns>
        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                // With no connection passed, a new one is created. The AxieAwgDuc service always
                // takes the current resource and output channel.
                connection = new Connection();
            }

            connection.AddService(typeof(SignalStudio.AxieAwgDuc), new SignalStudio.AxieAwgDuc(this.AxieAwgDucModel.CurrentResource) { OutputChannel = this.AxieAwgDucModel.OutputChannel });

            return connection;
        }

        /// <summary>
        /// Connect to the AXIe AWG.
        /// </summary>
        /// <param name="connection">The connection argument.</param>
        public override bool Connect(Connection connection = null)
        {
            this.AxieAwgDucModel.Connect(connection == null ? null : connection.Get<SignalStudio.AxieAwgDuc>());
            HardwareResource hardwareResource = this.AxieAwgDucModel.Driver.HardwareResource;

            if (this.IsConnected)
            {
                hardwareResource.CheckAny("001,002",true);
                hardwareResource.CheckAny("DUC",true);
                hardwareResource.CheckAny("02G", true);
                hardwareResource.CheckAny("14B,12G", true);
                string minimumSoftwareRevision = "5.1.0.0";
                string softwareRevision = this.AxieAwgDucModel.Driver.GetFirmwareRevision();
                int compareResult = StaticMethods.CompareVersion(softwareRevision, minimumSoftwareRevision, false);
                if (compareResult < 0)
                {
                    throw new InvalidInstrumentException(string.Format("The minimum required firmware version is {0}.", minimumSoftwareRevision));
                }
            }
            else
            {
                // A failed connect clears cached hardware data, so no stale options or revision
                // remain.
                hardwareResource.ClearData();
            }

            return this.IsConnected;
        }

        /// <summary>
        /// Disconnect from the AXIe AWG.
        /// </summary>
        /// <param name="connection">The connected Duc.</param>
        public override void Disconnect(Connection connection = null)
        {
            // The driver is closed only when a connection is given, but the model is marked
            // disconnected and its hardware data cleared either way.
            if (connection != null)
            {
                var axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();
                if (axieAwgDuc != null)
                {
                    axieAwgDuc.Close();
                }
            }

            this.AxieAwgDucModel.IsConnected = false;
            this.AxieAwgDucModel.Driver.HardwareResource.ClearData();
        }

        /// <summary>
        /// Cause the peripheral to enter a state where it is ready to begin playing.
        /// </summary>
        public override void Prepare(Connection connection)
        {
        }

        /// <summary>
        /// Download waveform from PC to the hardware device.
        /// </summary>
        /// <param name="iqWaveform">The waveform.</param>
        /// <param name="instrumentFileName">The downloaded file name in the instrument.</param>
        /// <returns>True if succeed.</returns>
        public override bool Download(Complex[] iqWaveform, string instrumentFileName)
        {
            using (this.BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), iqWaveform, instrumentFileName))
            {
                // Each download builds its own connection and disposes it at the end of the block.
                using (var connection = this.Build(null))
                {
                    var axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();

                    SmallWaveform64 waveformState = new SmallWaveform64(iqWaveform);
                    MarkerBit markerBit = waveformState.MarkerBits[0];
                    // Sets the first 100 samples of the first marker, which DownloadMarkers writes
                    // to the MKR1 file.
                    for (int i = 0; i < 100; i++)
                    {
                        markerBit[i] = 1;
                    }

                    // The sample rate comes from SampleClock, the DPD calculation clock, ahead of
                    // the downloader's oversampling.
                    waveformState.SampleRate = this.SampleClock;
                    waveformState.UpdateExportService(this.Get<ExportServiceBase>());

                    // Oversampling ratio, output channel and mirror flag are captured when the
                    // downloader is created; later model changes do not reach it.
                    IQDownloader iqDownloader = this.CreateDownloader();
                    iqDownloader.Waveform = waveformState;
                    iqDownloader.Waveform.WaveformName = instrumentFileName;
                    iqDownloader.Run(connection);

                    // Instrument settings are pushed after the waveform transfer, then only the
                    // selected channel is started: INIT1 for Channel1, INIT2 otherwise.
                    axieAwgDuc.UpdateModelToInstrument(this.AxieAwgDucModel);
                    string cmd = string.Format(":INIT{0}:IMM", this.AxieAwgDucModel.OutputChannel == Channel.Channel1 ? 1 : 2);
                    axieAwgDuc.Send(cmd);

                    // Success means the run-condition query returns exactly 1 for Channel1 or 2
                    // for any other channel. Channel2 running and the query returning 2 gives
                    // true.
                    int runningChannel = axieAwgDuc.Query("STATus:OPER:RUN:CONDition?").ToInt32();

                    return runningChannel == (this.AxieAwgDucModel.OutputChannel == Channel.Channel1 ? 1 : 2);
                }
            }
        }

        /// <summary>
        /// Download waveform from PC to the hardware device.
        /// </summary>
        /// <param name="pcFileName">The PC file name.</param>
        /// <param name="instrumentFileName">The downloaded file name in the instrument.</param>
        /// <returns>True if succeed.</returns>
        public override bool Download(string pcFileName, string instrumentFileName)
        {
            using (this.BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), pcFileName, instrumentFileName))
            {
                // A missing reader returns false before any connection is built.
                Engine.WaveformReader reader = this.Get<Engine.WaveformReader>();
                if (reader == null)
                {
                    return false;
                }

                using (var connection = this.Build(null))
                {
                    var axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();

                    // The PC file name goes into the first string property declared on the
                    // reader's concrete type, public or not.
                    var fileNameProperty = reader.GetType().GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(x => x.PropertyType == typeof(string));
                    fileNameProperty.SetValue(reader, pcFileName, null);

                    reader.Run(null);

                    // No sample rate is set on this path; the waveform keeps whatever rate the
                    // reader produced.
                    SmallWaveform64 waveformState = reader.Output;
                    MarkerBit markerBit = waveformState.MarkerBits[0];
                    for (int i = 0; i < 100; i++)
                    {
                        markerBit[i] = 1;
                    }

                    waveformState.UpdateExportService(this.Get<ExportServiceBase>());

                    IQDownloader iqDownloader = this.CreateDownloader();
                    iqDownloader.Waveform = waveformState;
                    iqDownloader.Waveform.WaveformName = instrumentFileName;
                    iqDownloader.Run(connection);

                    axieAwgDuc.UpdateModelToInstrument(this.AxieAwgDucModel);
                    string cmd = string.Format(":INIT{0}:IMM", this.AxieAwgDucModel.OutputChannel == Channel.Channel1 ? 1 : 2);
                    axieAwgDuc.Send(cmd);

                    int runningChannel = axieAwgDuc.Query("STATus:OPER:RUN:CONDition?").ToInt32();

                    return runningChannel == (this.AxieAwgDucModel.OutputChannel == Channel.Channel1 ? 1 : 2);
                }
            }
        }

        /// <summary>
        /// Play a connected waveform.
        /// </summary>
        /// <param name="connection">The connected waveform generator.</param>
        /// <param name="rms">Rms value of the waveform.</param>
        public override bool Play(Connection connection, double rms)
        {
            // Play does not download or start the channel. It only pushes settings and reads the
            // run condition, using the same 1 or 2 test as Download.
            SignalStudio.AxieAwgDuc axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();
            axieAwgDuc.UpdateModelToInstrument(this.AxieAwgDucModel);
            int runningChannel = axieAwgDuc.Query("STATus:OPER:RUN:CONDition?").ToInt32();
            return runningChannel == (this.AxieAwgDucModel.OutputChannel == Channel.Channel1 ? 1 : 2);
        }

        /// <summary>
        /// Creates the downloader.
        /// </summary>
        /// <returns>Return the downloader</returns>
        public override IQDownloader CreateDownloader() 
        {
            return new AxieAwgDucDownloader(this.Get<ExportServiceBase>(), this.AxieAwgDucModel.OversamplingRatio, this.AxieAwgDucModel.OutputChannel, MirrorSpectrumEnabled) { Log = this.Get<Log>() };
        }

        /// <summary>
        /// Returns whether the envelope tracking is supported.
        /// </summary>
        /// <returns>True if envelope tracking is supported.</returns>
        public override bool CanSupportEnvelopeTracking()
        {
            return false;
        }

        /// <summary>
        /// Returns whether the realtime is supported.
        /// </summary>
        /// <returns>True if realtime is supported.</returns>
        public override bool CanSupportRealtime()
        {
            return false;
        }

        /// <summary>
        /// Sends the voltage to the hadware.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public override void SendVoltage(Connection connection)
        {
            // Uses the same route-to-voltage mapping as the Voltage property.
            SignalStudio.AxieAwgDuc axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();
            if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.AC)
            {
                axieAwgDuc.ACVoltage = this.AxieAwgDucModel.ACVoltage;
            }
            else if (this.AxieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC)
            {
                axieAwgDuc.DCVoltage = this.AxieAwgDucModel.DCVoltage;
            }
            else
            {
                axieAwgDuc.DacVoltage = this.AxieAwgDucModel.DacVoltage;
            }
        }

        /// <summary>
        /// Gets the installed options.
        /// </summary>
        /// <returns>Option.</returns>
        public override string GetExtOptions()
        {
            var instrument = this.AxieAwgDucModel.Driver;

            // The connection is refreshed only when not yet connected, before the options are
            // read.
            if (!instrument.HardwareResource.Connected)
            {
                instrument.HardwareResource.UpdateConnection(instrument);
            }

            return instrument.HardwareResource.ExtOptions;
        }

        /// <summary>
        /// Check the playstate and capture state, all the states from two different,
        /// such as carrier frequency or freq offset or capture bandwidth, sample clock etc.
        /// </summary>
        /// <param name="capture">The data capture model.</param>
        /// <returns>The error message.</returns>
        public override string CheckError(CaptureModel capture)
        {
            // Only carrier frequency is compared, by exact equality. A mismatch returns a warning
            // prefixed with the level name; an empty string means no error.
            if (this.Frequency != capture.Frequency)
            {
                return PlaybackModel.ErrorLevel.Warning.ToString() + "! Carrier frequency of AWG output is different from frquency of signal analyzer, which will cause DPD failure!";
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
