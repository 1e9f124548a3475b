/*
 * Drives a two-channel arbitrary waveform generator with a digital upconversion option over SCPI
 * text commands, and maps an AxieAwgDucModel onto the instrument. The host framework calls IsMatch
 * and QueryRanges to bind a model to the hardware and restrict its settings, and Couple whenever a
 * setting changes to recompute dependent values. Download(string, string) only records the
 * waveform file names. The later UpdateModelToInstrument call aborts playback, writes every
 * setting in a fixed order, transfers and imports the waveform file, starts playback and checks
 * the instrument's status registers. Almost every property chooses its channel 1 or channel 2
 * command form from the private channel field, so that field must hold the intended output before
 * any of them are used.
 */
namespace SignalStudio
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using SignalStudio.Visa;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// The AxieAwgDuc class imports the AWG's functionalities and settings to SSA.
    /// </summary>
    [Export(typeof(Instrument))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Obfuscation(Exclude = true)]
    public class AxieAwgDuc : SignalGenerator
    {
        /// <summary>
        /// Category label under which the InstrumentModelNumber property is grouped in a property
        /// grid.
        /// </summary>
        private const string categoryConfig = "1. Configuration";
        /// <summary>
        /// Selects which output every per-channel property, Abort and the waveform import address.
        /// Any value other than Channel1 sends the channel 2 command form. Connect, Couple and the
        /// OutputChannel setter assign it, and Clone copies it.
        /// </summary>
        private Channel channel;

        /// <summary>
        /// Initializes a new instance of the AxieAwgDuc class.
        /// </summary>
        public AxieAwgDuc() 
            : this(string.Empty)
        {
        }

        /// <summary>
        /// Both names are stored by Download(string, string) and read later by ImportIQ during
        /// UpdateModelToInstrument. Only the file-name part of pcFileName is used as the name of
        /// the file on the instrument.
        /// </summary>
        private string instrumentFileName = "";
        private string pcFileName = "";

        /// <summary>
        /// Initializes a new instance of the AxieAwgDuc class.
        /// </summary>
        /// <param name="address">The address of the instrument, i.e GPIB0::1, localhost.</param>
        public AxieAwgDuc(string address) 
            : base(address)
        {
            // Every constructor sets a 10 second I/O timeout. The parameterless constructor chains
            // to this one, so it gets the same timeout.
            this.TimeoutInMS = 10000;
        }

        /// <summary>
        /// Initializes a new instance of the AxieAwgDuc class.
        /// </summary>
        /// <param name="resource">Hardware resource</param>
        public AxieAwgDuc(HardwareResource resource) 
            : base(resource)
        {
            this.TimeoutInMS = 10000;
        }

        /// <summary>
        /// Initializes a new instance of the AxieAwgDuc class.
        /// </summary>
        /// <param name="gpibBoardNumber">The GPIB board number of instrument.</param>
        /// <param name="gpibAddress">The GPIB address of instrument.</param>
        public AxieAwgDuc(int gpibBoardNumber, int gpibAddress) 
            : base(gpibBoardNumber, gpibAddress)
        {
            this.TimeoutInMS = 10000;
        }

        /// <summary>
        /// Initializes a new instance of the AxieAwgDuc class.
        /// </summary>
        /// <param name="session">Instrument IO session</param>
        public AxieAwgDuc(InstrumentIOSession session)
            : base(session)
        {
            this.TimeoutInMS = 10000;
        }

        /// <summary>
        /// Returns the instrument's extended license list only when the reported model has the
        /// prefix tested below. Quotes are trimmed from the reply and every space is removed, so a
        /// reply such as "A, B" becomes A,B. Other models return an empty string.
        /// </summary>
        public override string GetExternalOptions()
        {
            string extendedOptions = string.Empty;
            string modelName = this.GetModel();
            if (modelName.StartsWith("M8190", StringComparison.Ordinal))
            {
                extendedOptions = this.Query(":SYSTem:LICense:EXTended:LIST?").Trim('"').Replace(" ", "");
            }
            return extendedOptions;
        }

        /// <summary>
        /// Query the maximum and minmum setting values and set the range to settings accordingly.
        /// </summary>
        /// <param name="model">The AxieAwgDucModel instance whose settings are clipped.</param>
        /// <param name="scpi">The Instrument instance that contain the queried hardware information.</param>
        public override void QueryRanges(InstrumentModel model, Instrument scpi)
        {
            // A model of any other type is ignored without error, leaving its ranges untouched.
            AxieAwgDucModel axieAwgDucModel = model as AxieAwgDucModel;
            if (axieAwgDucModel == null) { return; }

            // The Options string read below comes from the hardware resource, so the connection is
            // refreshed first if it has not been made.
            if (!this.HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(scpi);
            }

            // The DUC test is case-insensitive because Options is upper-cased. A missing option
            // aborts range querying with InvalidInstrumentException before any setting is changed.
            if (!this.HardwareResource.Options.ToUpper().Contains("DUC"))
            {
                throw new InvalidInstrumentException("No DUC option");
            }

            bool hasAmpOption;

            // The "002" option enables the second output, and without it only Channel1 can be
            // chosen. UpdateModelToInstrument enforces the same rule again at write time.
            if (this.HardwareResource.Options.Contains("002"))
            {
                axieAwgDucModel.OutputChannelSetting.ValidValues(Channel.Channel1, Channel.Channel2);
            }
            else
            {
                axieAwgDucModel.OutputChannelSetting.ValidValues(Channel.Channel1);
            }

            // The AMP option unlocks the AC and DC amplifier routes and the complement output.
            // Without it only the Direct route is offered.
            hasAmpOption = this.HardwareResource.Options.Contains("AMP");

            if (hasAmpOption)
            {
                axieAwgDucModel.OutputRouteSetting.ValidValues(AxieAwgOutputRoute.AC, AxieAwgOutputRoute.DC, AxieAwgOutputRoute.Direct);
                axieAwgDucModel.ComplementOutputStateSetting.Visible = true;
            }
            else
            {
                axieAwgDucModel.OutputRouteSetting.ValidValues(AxieAwgOutputRoute.Direct);
                axieAwgDucModel.ComplementOutputStateSetting.Visible = false;
            }

            // Amplifier voltage ranges are queried only when the amplifier routes exist. The DAC,
            // differential offset, sample and reference frequency ranges are always queried.
            // Channel 1 commands serve as the range source for both channels.
            if (hasAmpOption)
            {
                this.Ranges.QueryAndClip(axieAwgDucModel.ACVoltageSetting, this, ":AC1:VOLT:AMPL");
                this.Ranges.QueryAndClip(axieAwgDucModel.DCVoltageSetting, this, ":DC1:VOLT:AMPL");
                this.Ranges.QueryAndClip(axieAwgDucModel.DCVoltageOffsetSetting, this, ":DC1:VOLT:OFFS");
            }

            this.Ranges.QueryAndClip(axieAwgDucModel.DacVoltageSetting, this, ":DAC1:VOLT:AMPL");
            this.Ranges.QueryAndClip(axieAwgDucModel.DacVoltageOffsetSetting, this, ":DAC1:VOLT:OFFS");
            this.Ranges.QueryAndClip(axieAwgDucModel.OutputDiffOffsetSetting, this, ":OUTP:DIOF");
            this.Ranges.QueryAndClip(axieAwgDucModel.InternalSampleFrequencySetting, this, ":FREQuency:RASTer");
            this.Ranges.QueryAndClip(axieAwgDucModel.ReferenceFrequencySetting, this, ":ROSC:FREQ");            
   
            // Caps the carrier at half the clipped sample frequency. For example, an internal
            // sample frequency of 7.2e9 limits a requested carrier of 4e9 to 3.6e9.
            if (axieAwgDucModel.CarrierFrequency > axieAwgDucModel.InternalSampleFrequency * 0.5)
            {
                axieAwgDucModel.CarrierFrequency = axieAwgDucModel.InternalSampleFrequency * 0.5;
            }
        }

        /// <summary>
        /// Connect Axie instrument
        /// </summary>
        public override void Connect(HardwareResource resource, Channel instrumentChannel)
        {
            // Reuses an existing connection, then stores the channel before the interpolation
            // check so that the InterpolatedMode setter addresses the right output.
            if (!this.IsConnected())
            {
                base.Connect(resource);
            }
            channel = instrumentChannel;
            // The data-width query always reads channel 1. If the reply lacks INTX, the instrument
            // is not in an interpolated mode, so it is reset and put into INTx3 through the
            // setter, which may couple and decouple the channels.
            if (!this.Query(":TRAC1:DWID?").ToUpper().Contains("INTX"))
            {
                this.Send("*RST");
                this.InterpolatedMode = AxieAwgInterpolatedMode.INTx3;
            }
            
            // Leaves the channels decoupled so that later per-channel writes affect only one
            // output. When they are already decoupled, the method just pauses 500 ms instead.
            if ( this.Query(":INST:COUP:STAT?").StartsWith("1"))
            {
                this.Send(":INST:COUP:STAT 0");
            }
            else
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Both conditions must hold: the model must list the model number among its supported
        /// instruments, and the connected hardware must report exactly that string.
        /// Non-AxieAwgDucModel models never match.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            AxieAwgDucModel axieAwgDucModel = model as AxieAwgDucModel;
            if (axieAwgDucModel == null) { return false; }
            if (model.SupportedInstruments.Contains("M8190A") && scpi.HardwareResource.ModelNumber == "M8190A")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets or sets the value of the InstrumentModelNumber setting.
        /// </summary>
        /// <value>The value of the InstrumentModelNumber setting.</value>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Category(categoryConfig)]
        [DefaultValue(InstrumentModelNumber.M8190A)]
        public override InstrumentModelNumber InstrumentModelNumber
        {
            // The getter asks the instrument each time, so reading it needs a live connection. The
            // setter ignores any value because the model number is fixed by the hardware.
            get
            {
                string model = this.GetModel();
                return GetInstrumentModelNumber(model);
            }

            set
            {
            }
        }

        /// <summary>
        /// Maps the model string as follows. A null or empty string gives Unknown. The one literal
        /// tested below maps directly. Anything else is parsed as an enum name, case-sensitively,
        /// and an unknown name falls back to Unknown through the caught ArgumentException.
        /// </summary>
        private InstrumentModelNumber GetInstrumentModelNumber(string model)
        {
            if (string.IsNullOrEmpty(model))
            {
                return InstrumentModelNumber.Unknown;
            }
            else if (model == "M8190A")
            {
                return InstrumentModelNumber.M8190A;
            }
            else
            {
                InstrumentModelNumber result = InstrumentModelNumber.Unknown;
                try
                {
                    result = (InstrumentModelNumber)Enum.Parse(typeof(InstrumentModelNumber), model, false);
                }
                catch (ArgumentException)
                {
                }

                return result;
            }
        }

        /// <summary>
        /// Stops playback only on the output selected by the channel field. UpdateModelToInstrument
        /// calls it before reconfiguring, and AxieAwgSelectWaveform calls it after importing.
        /// </summary>
        public void Abort()
        {
            this.Send(this.channel == Channel.Channel1 ? ":ABOR1" : ":ABOR2");
        }
        
        /// <summary>
        /// Reads and writes only the cached channel field, without instrument I/O. Changing it
        /// redirects every later per-channel command.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual Channel OutputChannel
        {
            get { return this.channel; }
            set { this.channel = value; }
        }
        
        /// <summary>
        /// Gets or sets the reference clock source(EXT/INT/AXIe)
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgReferenceSource ReferenceSource
        {
            // Matches the reply by prefix in the order EXT, INT, AXI. Any unrecognised reply is
            // reported as External.
            get
            {
                string result = this.Query(":ROSC:SOUR?");
                if (result.StartsWith("EXT"))
                {
                    return AxieAwgReferenceSource.External;
                }
                else if (result.StartsWith("INT"))
                {
                    return AxieAwgReferenceSource.Internal;
                }
                else if (result.StartsWith("AXI"))
                {
                    return AxieAwgReferenceSource.AXIe;
                }
                else
                {
                    return AxieAwgReferenceSource.External;
                }
            }

            // Each enum value sends its own short form. A value outside the three listed sends
            // nothing.
            set
            {
                if (value == AxieAwgReferenceSource.AXIe)
                {
                    this.Send(":ROSC:SOUR AXI");
                }
                else if (value == AxieAwgReferenceSource.External)
                {
                    this.Send(":ROSC:SOUR EXT");
                }
                else if (value == AxieAwgReferenceSource.Internal)
                {
                    this.Send(":ROSC:SOUR INT");
                }
            }
        }
    
        /// <summary>
        /// Gets or sets the reference frequency of the instrument.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override double ReferenceFrequency
        {
            // Reads and writes the reference oscillator frequency as a plain number.
            // UpdateModelToInstrument writes it only when the reference source reads back as
            // External.
            get
            {
                double result = this.QueryNumber(":ROSC:FREQ?");
                return result;
            }

            set
            {
                this.SendNumber(":ROSC:FREQ ", value);
            }
        }

        /// <summary>
        /// The sample-clock raster is not channel specific: the same command is sent whatever the
        /// channel field holds.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double FrequencyRaster
        {
            get
            {
                double result = this.QueryNumber("FREQuency:RASTer?");
                return result;
            }

            set
            {
                this.SendNumber("FREQuency:RASTer ", value);
            }
        }

        /// <summary>
        /// Gets or sets the sample frequncy of the instrument.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double InternalSampleFrequency
        {
            // Alias of FrequencyRaster. The value Couple stores in the model's
            // InternalSampleFrequency reaches the instrument through this property.
            get
            {
                return this.FrequencyRaster;
            }

            set
            {
                this.FrequencyRaster = value;
            }
        }

        /// <summary>
        /// The external sample clock frequency, shared by both channels like FrequencyRaster.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ExternalFrequencyRaster
        {
            get
            {
                double result = this.QueryNumber("FREQuency:RASTer:EXTernal?");
                                     
                return result;
            }

            set
            {
                this.SendNumber("FREQuency:RASTer:EXTernal ", value);
            }
        }

        /// <summary>
        /// Always addresses channel 1, whatever the channel field holds. A reply that is neither
        /// EXT nor INT is treated as Internal. The InterpolatedMode setter compares this with
        /// FrequencyRasterSource2.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgChannelClockSource FrequencyRasterSource1
        {
            get
            {
                string result = this.Query(":FREQuency:RASTer:SOURce1?");
                if (result.StartsWith("EXT"))
                {
                    return AxieAwgChannelClockSource.External;
                }
                else if (result.StartsWith("INT"))
                {
                    return AxieAwgChannelClockSource.Internal;
                }
                else
                {
                    return AxieAwgChannelClockSource.Internal;
                }
            }

            // Only the Internal and External values send a command; any other value is ignored.
            set
            {
                if (value == AxieAwgChannelClockSource.Internal)
                {
                    this.Send(":FREQuency:RASTer:SOURce1 INT");
                }
                else if (value == AxieAwgChannelClockSource.External)
                {
                    this.Send(":FREQuency:RASTer:SOURce1 EXT");
                }
            }
        }

        /// <summary>
        /// Channel 2 counterpart of FrequencyRasterSource1, with the same parsing and default. It
        /// is also read by the InterpolatedMode setter for either channel.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgChannelClockSource FrequencyRasterSource2
        {
            get
            {
                string result = this.Query(":FREQuency:RASTer:SOURce2?");
                if (result.StartsWith("EXT"))
                {
                    return AxieAwgChannelClockSource.External;
                }
                else if (result.StartsWith("INT"))
                {
                    return AxieAwgChannelClockSource.Internal;
                }
                else
                {
                    return AxieAwgChannelClockSource.Internal;
                }
            }

            set
            {
                if (value == AxieAwgChannelClockSource.Internal)
                {
                    this.Send(":FREQuency:RASTer:SOURce2 INT");
                }
                else if (value == AxieAwgChannelClockSource.External)
                {
                    this.Send(":FREQuency:RASTer:SOURce2 EXT");
                }
            }
        }

        /// <summary>
        /// The output counts as on only when the numeric reply is exactly 1; any other number reads
        /// as off.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool OutputState
        {
            get
            {
                double queryValue = this.QueryNumber(this.channel == Channel.Channel1 ? ":OUTP1?" : ":OUTP2?");
                return queryValue == 1 ? true : false;
            }

            set
            {
                this.Send(this.channel == Channel.Channel1 ? ":OUTP1 " + (value ? "ON" : "OFF") : ":OUTP2 " + (value ? "ON" : "OFF"));
            }
        }
        
        /// <summary>
        /// Complement output state, with the same 1-means-on rule. The model shows it only for the
        /// DC route, and UpdateModelToInstrument writes it only for that route.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual bool ComplementOutputState
        {
            get
            {
                double queryValue = this.QueryNumber(this.channel == Channel.Channel1 ? ":OUTP1:COMPlement?" : ":OUTP2:COMPlement?");
                return queryValue == 1 ? true : false;
            }

            set
            {
                this.Send(this.channel == Channel.Channel1 ? ":OUTP1:COMPlement " + (value ? "ON" : "OFF") : ":OUTP2:COMPlement " + (value ? "ON" : "OFF"));
            }
        }
        
        /// <summary>
        /// The instrument reports the direct route as DAC, which maps to Direct. An unrecognised
        /// reply also falls back to Direct.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgOutputRoute OutputRoute
        {
            get
            {
                string result = "";
                if (this.channel == Channel.Channel1)
                {
                    result = this.Query(":OUTPut1:ROUTe?");
                }
                else
                {
                    result = this.Query(":OUTPut2:ROUTe?");
                }

                if (result.StartsWith("DAC"))
                {
                    return AxieAwgOutputRoute.Direct;
                }
                else if (result.StartsWith("AC"))
                {
                    return AxieAwgOutputRoute.AC;
                }
                else if (result.StartsWith("DC"))
                {
                    return AxieAwgOutputRoute.DC;
                }
                else
                {
                    return AxieAwgOutputRoute.Direct;
                }
            }

            // Direct is sent as DAC, the form the getter expects back. Channel 1 uses the OUTPut1
            // commands and every other channel value uses OUTPut2.
            set
            {
                if (this.channel == Channel.Channel1)
                {
                    if (value == AxieAwgOutputRoute.Direct)
                    {
                        this.Send(":OUTPut1:ROUTe DAC");
                    }
                    else if (value == AxieAwgOutputRoute.AC)
                    {
                        this.Send(":OUTPut1:ROUTe AC");
                    }
                    else if (value == AxieAwgOutputRoute.DC)
                    {
                        this.Send(":OUTPut1:ROUTe DC");
                    }
                }
                else
                {
                    if (value == AxieAwgOutputRoute.Direct)
                    {
                        this.Send(":OUTPut2:ROUTe DAC");
                    }
                    else if (value == AxieAwgOutputRoute.AC)
                    {
                        this.Send(":OUTPut2:ROUTe AC");
                    }
                    else if (value == AxieAwgOutputRoute.DC)
                    {
                        this.Send(":OUTPut2:ROUTe DC");
                    }
                }
            }
        }

        /// <summary>
        /// The data-width reply is upper-cased before matching, and its mode name is mapped to the
        /// enum. Any other reply, such as a non-interpolated width, reads as INTx3, which is also
        /// what Connect forces after a reset.
        /// </summary>
        public AxieAwgInterpolatedMode InterpolatedMode
        {
            get
            {
                string result = this.Query(this.channel == Channel.Channel1 ? ":TRAC1:DWID?" : ":TRAC2:DWID?");
                if (result.ToUpper().StartsWith("INTX3"))
                {
                    return AxieAwgInterpolatedMode.INTx3;
                }
                else if (result.ToUpper().StartsWith("INTX12"))
                {
                    return AxieAwgInterpolatedMode.INTx12;
                }
                else if (result.ToUpper().StartsWith("INTX24"))
                {
                    return AxieAwgInterpolatedMode.INTx24;
                }
                else if (result.ToUpper().StartsWith("INTX48"))
                {
                    return AxieAwgInterpolatedMode.INTx48;
                }
                else
                {
                    return AxieAwgInterpolatedMode.INTx3;
                }
            }

            // The value is sent as its enum name, for example INTx12. When both raster sources are
            // equal, the channels are coupled just for the width write and decoupled afterwards.
            // When they differ, the width is written directly. The channel 2 branch also waits 300
            // ms after each coupling change.
            set
            {
                if (this.channel == Channel.Channel1)
                {
                    // Each comparison costs two instrument queries, one per raster source, on
                    // every write.
                    if (this.FrequencyRasterSource1 == this.FrequencyRasterSource2)
                    {
                        if (this.Query(":INST:COUP:STAT?").StartsWith("0"))
                        {
                            this.Send(":INST:COUP:STAT 1");
                        }

                        this.Send(":TRAC1:DWID " + value.ToString());

                        if (this.Query(":INST:COUP:STAT?").StartsWith("1"))
                        {
                            this.Send(":INST:COUP:STAT 0");
                        }
                    }
                    else
                    {
                        this.Send(":TRAC1:DWID " + value.ToString());
                    }
                }
                else
                {
                    if (this.FrequencyRasterSource1 == this.FrequencyRasterSource2)
                    {
                        if (this.Query(":INST:COUP:STAT?").StartsWith("0"))
                        {
                            this.Send(":INST:COUP:STAT 1");
                            Thread.Sleep(300);
                        }

                        this.Send(":TRAC2:DWID " + value.ToString());

                        if (this.Query(":INST:COUP:STAT?").StartsWith("1"))
                        {
                            this.Send(":INST:COUP:STAT 0");
                            Thread.Sleep(300);
                        }
                    }
                    else
                    {
                        this.Send(":TRAC2:DWID " + value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Prefix matching reads DNRZ as DualNRZ, DOUB as Doublet, NRZ as NRZ and RZ as RTZ. None
        /// of these prefixes overlap, so their order does not matter. An unknown reply reads as
        /// DualNRZ.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgDacFormat DacFormat
        {
            get
            {
                string result;
                if (this.channel == Channel.Channel1)
                {
                    result = this.Query("DAC1:FORM?");
                    if (result.StartsWith("DNRZ"))
                    {
                        return AxieAwgDacFormat.DualNRZ;
                    }
                    else if (result.StartsWith("DOUB"))
                    {
                        return AxieAwgDacFormat.Doublet;
                    }
                    else if (result.StartsWith("NRZ"))
                    {
                        return AxieAwgDacFormat.NRZ;
                    }
                    else if (result.StartsWith("RZ"))
                    {
                        return AxieAwgDacFormat.RTZ;
                    }
                    else
                    {
                        return AxieAwgDacFormat.DualNRZ;
                    }
                }
                else
                {
                    result = this.Query("DAC2:FORM?");
                    if (result.StartsWith("DNRZ"))
                    {
                        return AxieAwgDacFormat.DualNRZ;
                    }
                    else if (result.StartsWith("DOUB"))
                    {
                        return AxieAwgDacFormat.Doublet;
                    }
                    else if (result.StartsWith("NRZ"))
                    {
                        return AxieAwgDacFormat.NRZ;
                    }
                    else if (result.StartsWith("RZ"))
                    {
                        return AxieAwgDacFormat.RTZ;
                    }
                    else
                    {
                        return AxieAwgDacFormat.DualNRZ;
                    }
                }
            }

            // RTZ is sent as RZ, which the getter maps back to RTZ. A value outside the four
            // listed sends nothing.
            set
            {
                if (this.channel == Channel.Channel1)
                {
                    if (value == AxieAwgDacFormat.DualNRZ)
                    {
                        this.Send("DAC1:FORM DNRZ");
                    }
                    else if (value == AxieAwgDacFormat.Doublet)
                    {
                        this.Send("DAC1:FORM DOUBlet");
                    }
                    else if (value == AxieAwgDacFormat.NRZ)
                    {
                        this.Send("DAC1:FORM NRZ");
                    }
                    else if (value == AxieAwgDacFormat.RTZ)
                    {
                        this.Send("DAC1:FORM RZ");
                    }
                }
                else
                {
                    if (value == AxieAwgDacFormat.DualNRZ)
                    {
                        this.Send("DAC2:FORM DNRZ");
                    }
                    else if (value == AxieAwgDacFormat.Doublet)
                    {
                        this.Send("DAC2:FORM DOUBlet");
                    }
                    else if (value == AxieAwgDacFormat.NRZ)
                    {
                        this.Send("DAC2:FORM NRZ");
                    }
                    else if (value == AxieAwgDacFormat.RTZ)
                    {
                        this.Send("DAC2:FORM RZ");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the current channel's route and delegates to ACVoltage, DCVoltage or DacVoltage
        /// using substring tests in that order. A reply matching neither substring uses DacVoltage.
        /// Every get or set therefore costs an extra route query.
        /// </summary>
        public override double Amplitude
        {
            get 
            {
                string result = this.channel == Channel.Channel1 ? this.Query(":OUTP1:ROUT?") : this.Query(":OUTP2:ROUT?");
                if (result.ToUpper().Contains("AC"))
                {
                    return this.ACVoltage;
                }
                else if (result.ToUpper().Contains("DC"))
                {
                    return this.DCVoltage;
                }
                else
                {
                    return this.DacVoltage;
                }
            }
            // The setter uses the same route test as the getter, so the value goes to whichever
            // amplitude the instrument's present route selects, not to the model's route.
            set 
            {
                string result = this.channel == Channel.Channel1 ? this.Query(":OUTP1:ROUT?") : this.Query(":OUTP2:ROUT?");
                if (result.ToUpper().Contains("AC"))
                {
                    this.ACVoltage = value;
                }
                else if (result.ToUpper().Contains("DC"))
                {
                    this.DCVoltage = value;
                }
                else
                {
                    this.DacVoltage = value;
                }            
            }
        }

        /// <summary>
        /// DAC output amplitude for the current channel. QueryRanges clips the model value using
        /// the channel 1 range.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double DacVoltage
        {
            get
            {               
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":DAC1:VOLTage:AMPLitude?" : ":DAC2:VOLTage:AMPLitude?");               
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":DAC1:VOLTage:AMPLitude " : ":DAC2:VOLTage:AMPLitude ", value);
            }
        }

        /// <summary>
        /// DC amplifier amplitude for the current channel. UpdateModelToInstrument writes it only
        /// for the DC route.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double DCVoltage
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":DC1:VOLT:AMPL?" : ":DC2:VOLT:AMPL?");
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":DC1:VOLT:AMPL " : ":DC2:VOLT:AMPL ", value);
            }
        }

        /// <summary>
        /// AC amplifier amplitude for the current channel. It is the only level written for the AC
        /// route, which has no offset here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double ACVoltage
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":AC1:VOLT:AMPL?" : ":AC2:VOLT:AMPL?");
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":AC1:VOLT:AMPL " : ":AC2:VOLT:AMPL ", value);
            }
        }

        /// <summary>
        /// DAC offset for the current channel, written together with DacVoltage for the Direct
        /// route.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double DacVoltageOffset
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":DAC1:VOLT:OFFS?" : ":DAC2:VOLT:OFFS?");
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":DAC1:VOLT:OFFS " : ":DAC2:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// DC amplifier offset, written together with DCVoltage for the DC route.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double DCVoltageOffset
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":DC1:VOLT:OFFS?" : ":DC2:VOLT:OFFS?");
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":DC1:VOLT:OFFS " : ":DC2:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// Differential offset of the current output. UpdateModelToInstrument writes it for every
        /// route.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double OutputDiffOffset
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":OUTP1:DIOF?" : ":OUTP2:DIOF?");
                return result;
            }

            set
            {
                this.SendNumber((this.channel == Channel.Channel1) ? ":OUTP1:DIOF " : ":OUTP2:DIOF ", value);
            }
        }

        /// <summary>
        /// Fine delay for the current channel, with ARM:DEL1 for channel 1 and ARM:DEL2 for the
        /// others.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double OutputFineDelay
        {
            get
            {
                if (this.channel == Channel.Channel1)
                {
                    double result = this.QueryNumber(":ARM:DEL1?");
                    return result;
                }
                else
                {
                    double result = this.QueryNumber(":ARM:DEL2?");
                    return result;
                }
            }

            // Only the upper bound is enforced, by querying the maximum first. If that query
            // returns 2 and the value is 5, then 2 is sent. Values below the range are sent
            // unchanged.
            set
            {
                if (this.channel == Channel.Channel1)
                {
                    double valueMax = this.QueryNumber(":ARM:DEL1? max");
                    if (value > valueMax)
                    {
                        value = valueMax;
                    }
                    this.SendNumber(":ARM:DEL1 ", value);
                }
                else
                {
                    double valueMax = this.QueryNumber(":ARM:DEL2? max");
                    if (value > valueMax)
                    {
                        value = valueMax;
                    }
                    this.SendNumber(":ARM:DEL2 ", value);
                }
            }
        }

        /// <summary>
        /// Coarse delay, with the same channel selection and the same clamp to the queried maximum
        /// as the fine delay.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double OutputCoarseDelay
        {
            get
            {
                if(this.channel == Channel.Channel1)
                {
                    double result = this.QueryNumber(":ARM:CDEL1?");
                    return result;
                }
                else
                {
                    double result = this.QueryNumber(":ARM:CDEL2?");
                    return result;
                }
            }

            set
            {
                if (this.channel == Channel.Channel1)
                {
                    double valueMax = this.QueryNumber(":ARM:CDEL1? max");
                    if (value > valueMax)
                    {
                        value = valueMax;
                    }
                    this.SendNumber(":ARM:CDEL1 ", value);
                }
                else
                {
                    double valueMax = this.QueryNumber(":ARM:CDEL2? max");
                    if (value > valueMax)
                    {
                        value = valueMax;
                    }
                    this.SendNumber(":ARM:CDEL2 ", value);
                }
            }
        }

        /// <summary>
        /// When on, UpdateModelToInstrument skips writing both delays, and Couple makes their
        /// settings read-only.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool ReducedNoiseFloor
        {
            get
            {
                double queryValue = this.QueryNumber(this.channel == Channel.Channel1 ? ":ARM:RNO1?" : ":ARM:RNO2?"); 
                return queryValue == 1 ? true : false;
            }

            set
            {
                this.Send(this.channel == Channel.Channel1 ? ":ARM:RNO1 " + (value ? "ON" : "OFF") : ":ARM:RNO2 " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// The instrument returns the carrier as two comma-separated numbers, which are summed. For
        /// example, "1000000000,0.5" gives 1000000000.5. The invariant culture keeps the decimal
        /// point independent of the PC locale.
        /// </summary>
        public double CarrierFrequency
        {
            get
            {
                string[] result;
                if (this.channel == Channel.Channel1)
                {
                    result = this.Query(":CARR1:FREQ?").Split(',');
                    return Convert.ToDouble(result[0], CultureInfo.InvariantCulture) + Convert.ToDouble(result[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    result = this.Query(":CARR2:FREQ?").Split(',');
                    return Convert.ToDouble(result[0], CultureInfo.InvariantCulture) + Convert.ToDouble(result[1], CultureInfo.InvariantCulture);
                }
            }

            // Sends the whole value as the first number and 0 as the second, so reading it back
            // returns the same sum.
            set
            {
                double carrier1 = value;
                double carrier2 = 0;
                string command = "FREQ " + carrier1.ToString(CultureInfo.InvariantCulture) + ", " + carrier2.ToString(CultureInfo.InvariantCulture);
                if (this.channel == Channel.Channel1)
                {
                    this.Send(":CARR1:" + command);
                }
                else
                {
                    this.Send(":CARR2:" + command);
                }
            }
        }

        /// <summary>
        /// Carrier scale factor for the current channel, written before the carrier frequency in
        /// UpdateModelToInstrument.
        /// </summary>
        public double CarrierScale
        {
            get
            {
                double query = this.QueryNumber(this.channel == Channel.Channel1 ? ":CARR1:SCAL?" : ":CARR2:SCAL?");
                return query;
            }

            set
            {
                this.SendNumber(this.channel == Channel.Channel1 ? ":CARR1:SCAL " : ":CARR2:SCAL ", value);
            }
        }

        /// <summary>
        /// Sync marker amplitude for the current channel. This and the three marker properties
        /// below are written after the waveform import.
        /// </summary>
        public double MarkerSyncVoltageAmplitude
        {
            get
            {               
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":MARK1:SYNC:VOLT:AMPL?" : ":MARK2:SYNC:VOLT:AMPL?");                               
                return result;
            }

            set
            {              
                this.SendNumber(this.channel == Channel.Channel1 ? ":MARK1:SYNC:VOLT:AMPL " : ":MARK2:SYNC:VOLT:AMPL ", value);
            }
        }

        /// <summary>
        /// Sync marker offset for the current channel.
        /// </summary>
        public double MarkerSyncVoltageOffset
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":MARK1:SYNC:VOLT:OFFS?" : ":MARK2:SYNC:VOLT:OFFS?");               
                return result;
            }

            set
            {              
                this.SendNumber(this.channel == Channel.Channel1 ? ":MARK1:SYNC:VOLT:OFFS " : ":MARK2:SYNC:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// Sample marker amplitude for the current channel.
        /// </summary>
        public double MarkerSampleVoltageAmplitude
        {
            get
            {                
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":MARK1:SAMP:VOLT:AMPL?" : ":MARK2:SAMP:VOLT:AMPL?");                               
                return result;
            }

            set
            {              
                this.SendNumber(this.channel == Channel.Channel1 ? ":MARK1:SAMP:VOLT:AMPL " : ":MARK2:SAMP:VOLT:AMPL ", value);
            }
        }

        /// <summary>
        /// Sample marker offset for the current channel.
        /// </summary>
        public double MarkerSampleVoltageOffset
        {
            get
            {
                double result = this.QueryNumber(this.channel == Channel.Channel1 ? ":MARK1:SAMP:VOLT:OFFS?" : ":MARK2:SAMP:VOLT:OFFS?");               
                return result;
            }

            set
            {              
                this.SendNumber(this.channel == Channel.Channel1 ? ":MARK1:SAMP:VOLT:OFFS " : ":MARK2:SAMP:VOLT:OFFS ", value);
            }
        }

        /// <summary>
        /// Gets or sets the status of dynamic stablization of output channel.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable1DynamicState
        {
            // Fixed to channel 1, independent of the channel field. It reads as on only for a
            // reply of exactly 1.
            get
            {
                double result = this.QueryNumber(":STAB1:DYN?");
                return result == 1 ? true : false;
            }

            set
            {
                this.Send(":STAB1:DYN " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Channel 2 counterpart of Stable1DynamicState. It also ignores the channel field.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable2DynamicState
        {
            get
            {
                double result = this.QueryNumber(":STAB2:DYN?");
                return result == 1 ? true : false;
            }

            set
            {
                this.Send(":STAB2:DYN " + (value ? "ON" : "OFF"));
            }
        }
    
        /// <summary>
        /// Gets or sets the status of dynamic stablization hardware disable.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable1DynamicHardwareDisableState
        {
            // Fixed to channel 1, with the same 1-means-on rule. UpdateModelToInstrument does not
            // touch it.
            get
            {
                double result = this.QueryNumber(":STABle1:DYNamic:HWDisable?");
                return result == 1 ? true : false;
            }

            set
            {
                this.Send(":STABle1:DYNamic:HWDisable " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Channel 2 counterpart of Stable1DynamicHardwareDisableState.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool Stable2DynamicHardwareDisableState
        {
            get
            {
                double result = this.QueryNumber(":STABle2:DYNamic:HWDisable?");
                return result == 1 ? true : false;
            }

            set
            {
                this.Send(":STABle2:DYNamic:HWDisable " + (value ? "ON" : "OFF"));
            }
        }
    
        /// <summary>
        /// STSC must be tested before STS because a step-scenario reply also starts with STS and
        /// would otherwise read as Sequence. Unknown replies read as Arbitrary.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgSequenceMode FunctionMode
        {
            get
            {
                string result = this.Query(this.channel == Channel.Channel1 ? ":FUNC1:MODE?" : ":FUNC2:MODE?");
                if (result.StartsWith("ARB"))
                {
                    return AxieAwgSequenceMode.Arbitrary;
                }
                else if (result.StartsWith("STSC"))
                {
                    return AxieAwgSequenceMode.StepScenario;
                }
                else if (result.StartsWith("STS"))
                {
                    return AxieAwgSequenceMode.Sequence;
                }
                else
                {
                    return AxieAwgSequenceMode.Arbitrary;
                }
            }

            // Each mode sends the long form for the current channel. A value outside the three
            // listed sends nothing.
            set
            {
                if (value == AxieAwgSequenceMode.Arbitrary)
                {
                    this.Send(this.channel == Channel.Channel1 ? ":FUNC1:MODE ARBitrary" : ":FUNC2:MODE ARBitrary");
                }
                else if (value == AxieAwgSequenceMode.Sequence)
                {
                    this.Send(this.channel == Channel.Channel1 ? ":FUNC1:MODE STSequence" : ":FUNC2:MODE STSequence");
                }
                else if (value == AxieAwgSequenceMode.StepScenario)
                {
                    this.Send(this.channel == Channel.Channel1 ? ":FUNC1:MODE STSCenario" : ":FUNC2:MODE STSCenario");
                }
            }
        }

        /// <summary>
        /// SELF maps to Auto and ARM to Armed. Any other reply also reads as Armed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public AxieAwgArmMode ArmingMode
        {
            get
            {
                string result = this.Query(this.channel == Channel.Channel1 ? ":INITiate:CONTinuous1:ENABle?" : ":INITiate:CONTinuous2:ENABle?");
                if (result.StartsWith("SELF"))
                {
                    return AxieAwgArmMode.Auto;
                }
                else if (result.StartsWith("ARM"))
                {
                    return AxieAwgArmMode.Armed;
                }
                else
                {
                    return AxieAwgArmMode.Armed;
                }
            }

            set
            {
                if (value == AxieAwgArmMode.Armed)
                {
                    this.Send(this.channel == Channel.Channel1 ? ":INITiate:CONTinuous1:ENABle ARMed" : ":INITiate:CONTinuous2:ENABle ARMed");
                }
                else if (value == AxieAwgArmMode.Auto)
                {
                    this.Send(this.channel == Channel.Channel1 ? ":INITiate:CONTinuous1:ENABle SELF" : ":INITiate:CONTinuous2:ENABle SELF");
                }
            }
        }

        /// <summary>
        /// Continuous triggering for the current channel. UpdateModelToInstrument turns it on only
        /// when the model's trigger mode is Continuous.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool ContinuousMode
        {
            get
            {
                double queryValue = this.QueryNumber(this.channel == Channel.Channel1 ? ":INITiate:CONTinuous1?" : ":INITiate:CONTinuous2?");
                return queryValue == 1 ? true : false;
            }

            set
            {
                this.Send(this.channel == Channel.Channel1
                    ? ":INITiate:CONTinuous1 " + (value ? "ON" : "OFF") : ":INITiate:CONTinuous2 " + (value ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Opens the PC file read-only, transfers it under its bare file name, and imports it into
        /// the current channel. If any step throws, the warning is logged and the stream is
        /// rewound. The transfer and import are then retried once under the name with a suffix
        /// appended, and a second failure propagates to the caller.
        /// </summary>
        private void ImportIQ(string referenceName, string fileName)
        {
            //import iq
            using (Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                string waveformFileName = Path.GetFileName(this.pcFileName);

                try
                {
                    AxieAwgDownload(this.CurrentSession(), stream, waveformFileName);
                    AxieAwgSelectWaveform(waveformFileName);
                }
                catch (Exception e)
                {
                    Log.Warning(e.Message);
                    // The suffix is the text of DateTime.Today from its first space onward, with
                    // colons and spaces removed.
                    string timeSuffix = DateTime.Today.ToString();
                    int n = timeSuffix.IndexOf(" ");
                    timeSuffix = timeSuffix.Substring(n).Replace(":", "").Replace(" ", "");
                    waveformFileName = waveformFileName + timeSuffix;
                    // The failed attempt may have consumed the stream, so it must be rewound
                    // before the retry reads it again.
                    stream.Position = 0;
                    AxieAwgDownload(this.CurrentSession(), stream, waveformFileName);
                    AxieAwgSelectWaveform(waveformFileName);
                }
            }
            {

                //verify it is arb catalog, which is required by Smart Play
                string waveString = this.Query(channel == Channel.Channel1 ? "TRACe1:CATalog?" : "TRACe2:CATalog?");
                // A catalog reply starting with 0 means no segment holds the waveform, so the load
                // is treated as failed.
                if (waveString.StartsWith("0"))
                {
                    throw new Exception("arb catalog is empty");
                }
            }
        }
        /// <summary>
        /// Writes the whole model to the instrument in an order where each step relies on the ones
        /// before it. Playback is stopped, settings are written, the waveform is loaded, outputs
        /// are restored, playback starts and the status registers are checked. Download(string,
        /// string) must have been called first to supply the file names.
        /// </summary>
        public override void UpdateModelToInstrument(InstrumentModel model)
        {
            AxieAwgDucModel axieAwgDucModel = model as AxieAwgDucModel;
            if (axieAwgDucModel == null) { return; }
            // The log is taken from the owning application before any step that may warn,
            // including ImportIQ's retry path.
            this.Log = axieAwgDucModel.Ancestor<ApplicationBase>().Log;

            // Option checks run before any instrument I/O, so an impossible channel or route fails
            // without changing the hardware.
            if (!this.HardwareResource.Options.Contains("002") && this.channel ==  Channel.Channel2)
            {
                throw new Exception("No 002 Option,then output channel 2 is not supported");
            }

            if (!this.HardwareResource.Options.Contains("AMP") && axieAwgDucModel.OutputRoute != AxieAwgOutputRoute.Direct)
            {
                throw new Exception("No AMP option, then only Direct is the only choice for output route");
            }

            this.Send("CLS");

            // The connection is refreshed here because the model-number check below reads from the
            // hardware resource.
            if (!this.HardwareResource.Connected)
            {
                this.HardwareResource.UpdateConnection(this);
            }
            // Models that are not this family return quietly after the option checks and the clear
            // command, without applying the settings.
            bool isAxieAwg = ModelNumberInfo.IsAxieAwg(this.HardwareResource.ModelNumber);

            if (!isAxieAwg)
            {
                return;
            }

            // Playback stops first. Both raster sources are forced to Internal, which makes them
            // equal so the InterpolatedMode setter below takes its coupling branch.
            this.Abort();

            this.FrequencyRasterSource1 = AxieAwgChannelClockSource.Internal;
            this.FrequencyRasterSource2 = AxieAwgChannelClockSource.Internal;

            // An output the model wants on is switched off during reconfiguration and switched
            // back on near the end. The complement output is treated the same way, but only for
            // the DC route.
            if (axieAwgDucModel.OutputState)
            {
                this.OutputState = false;
            }

            if (axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC && axieAwgDucModel.ComplementOutputState)
            {
                this.ComplementOutputState = false;
            }

            // The source is read back after being set, and the reference frequency is written only
            // if the instrument actually reports External.
            this.ReferenceSource = axieAwgDucModel.ReferenceSource;
            if (this.ReferenceSource == AxieAwgReferenceSource.External)
            {
                this.ReferenceFrequency = axieAwgDucModel.ReferenceFrequency;
            }
            
            //avoid overwrite settings issue, force to decouple channels
            this.Send(":INST:COUP:STAT 1");
            Thread.Sleep(500);
            this.InterpolatedMode = axieAwgDucModel.InterpolatedMode;
            Thread.Sleep(100);
            this.Send(":INST:COUP:STAT 0");
            Thread.Sleep(500);

            // The DAC format is written while the channels are decoupled, so it reaches only the
            // current output.
            this.DacFormat = axieAwgDucModel.DacFormat;

            // Only the amplitude, and for DC and Direct the offset, of the route being selected is
            // written. The route itself is switched afterwards.
            if (axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.AC)
            {
                this.ACVoltage = axieAwgDucModel.ACVoltage;
            }
            else if (axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC)
            {
                this.DCVoltage = axieAwgDucModel.DCVoltage;
                this.DCVoltageOffset = axieAwgDucModel.DCVoltageOffset;
            }
            else if (axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.Direct)
            {
                this.DacVoltage = axieAwgDucModel.DacVoltage;
                this.DacVoltageOffset = axieAwgDucModel.DacVoltageOffset;
            }
            this.OutputDiffOffset = axieAwgDucModel.OutputDiffOffset;
            this.OutputRoute = axieAwgDucModel.OutputRoute;

            // The value is read back from the instrument, and only when it reports off are the two
            // delays written, each clamped to its queried maximum.
            this.ReducedNoiseFloor = axieAwgDucModel.ReducedNoiseFloor;
            if(!this.ReducedNoiseFloor)
            {
                this.OutputFineDelay = axieAwgDucModel.OutputFineDelay;
                this.OutputCoarseDelay = axieAwgDucModel.OutputCoarseDelay;
            }

            // Carrier and sample-clock values are set before the waveform import that follows.
            this.CarrierScale = axieAwgDucModel.CarrierScale;
            this.CarrierFrequency = axieAwgDucModel.CarrierFrequency;
            this.InternalSampleFrequency = axieAwgDucModel.InternalSampleFrequency;

            // Loads the file recorded by Download(string, string). A catalog that reads as empty
            // afterwards throws and ends the update here.
            ImportIQ(this.instrumentFileName, this.pcFileName);

            this.MarkerSampleVoltageAmplitude = axieAwgDucModel.MarkerSampleVoltageAmplitude;
            this.MarkerSampleVoltageOffset = axieAwgDucModel.MarkerSampleVoltageOffset;
            this.MarkerSyncVoltageAmplitude = axieAwgDucModel.MarkerSyncVoltageAmplitude;
            this.MarkerSyncVoltageOffset = axieAwgDucModel.MarkerSyncVoltageOffset;            
            
            // Sequencing, arming and trigger modes are applied after the waveform is in place.
            this.FunctionMode = axieAwgDucModel.StatusControlSequenceMode;
            this.ArmingMode = axieAwgDucModel.StatusControlArmMode;
            this.ContinuousMode = axieAwgDucModel.StatusControlTriggerMode == AxieAwgTriggerMode.Continuous;
            
            // Restores the outputs that were switched off earlier, now that the waveform and
            // settings are complete.
            this.OutputState = axieAwgDucModel.OutputState;
            if (axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC)
            {
                this.ComplementOutputState = axieAwgDucModel.ComplementOutputState;
            }
            
            // After a pause, playback starts on the current channel only. Any entry in the error
            // queue other than the no-error reply is thrown as the exception message.
            Thread.Sleep(500);           
            
            this.Send(channel == Channel.Channel1 ? ":INIT:IMM1" : ":INIT:IMM2");
            string systemError = this.Query(":SYST:ERR?");
            if (!systemError.Contains("No error"))
            {
                throw new Exception(systemError);
            }
            Thread.Sleep(300);
            // Each listed value of the frequency condition register is fatal, with the message
            // shown. Zero, or any other value, passes.
            int errorQueryValue = (int)this.QueryNumber(":STATus:QUEStionable:FREQuency:CONDition?");
            switch (errorQueryValue)
            {
                case 1: throw new Exception ("Output 1 signal is invalid");
                case 2: throw new Exception ("Output 2 signal is invalid");
                case 3: throw new Exception ("Both Output 1 signal and Output 2 signal are invalid, or reference signal invalid/unlocked");
            }

            // Voltage status values only log warnings and do not stop the update. Values other
            // than the four listed, including zero, log nothing.
            errorQueryValue = (int)this.QueryNumber(":STATus:QUEStionable:VOLTage?");
            switch (errorQueryValue)
            {
                case 1: Log.Warning("Output 1 has been switched off (to protect itself)"); break;
                case 2: Log.Warning("Output 2 has been switched off (to protect itself)"); break;
                case 4: Log.Warning("The amplitude for output 1 has been clipped to the highest/lowest possible DAC value.");  break;
                case 8: Log.Warning("The amplitude for output 2 has been clipped to the highest/lowest possible DAC value.");  break;
            }
        }
        
        /// <summary>
        /// IQ arrays are always rejected. Waveforms reach this instrument as files, through
        /// Download(string, string) or the byte-array overload.
        /// </summary>
        public override void Download(Complex[] iqWaveform, string instrumentFileName, bool selectWaveform = true)
        {
            throw new NotSupportedException("Downloading IQ arrays is not supported by this instrument.");
        }

        /// <summary>
        /// The abstract method for downloading the waveform to the signal generator.
        /// </summary>
        /// <param name="array">The byte array that contains the waveform data.</param>
        /// <param name="waveformName">The name of the waveform on the signal generator.</param>
        public override void Download(byte[] array, string waveformName, bool selectWaveform)
        {
            // Rejects a null name or array and an empty name before any instrument I/O.
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (waveformName == null)
            {
                throw new ArgumentNullException("waveformName");
            }

            if (waveformName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("waveformName", "waveformName cannot be empty");
            }

            // A name without a colon is placed in the instrument's current directory. For example,
            // a directory reply of "dir" (with the quotes trimmed) and the name a.bin give
            // dir\a.bin.
            string filename = waveformName;
            if (!waveformName.Contains(":"))
            {
                string directoryPath = this.Query(":MMEMory:CDIRectory?").Trim('"');
                filename = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", directoryPath, waveformName);
            }

            // Any existing catalog entry with the bare name is deleted first, which throws if it
            // is still listed afterwards. The full path is built only for the write.
            RemoveM8190AFiles(waveformName, "");

            string header = "MMEM:DATA \"" + filename + "\",";
            // Sends the file as a binary block after the MMEM:DATA header, in pieces of 81920
            // bytes.
            this.SendBlock(header, array, 81920);
        }

        /// <summary>
        /// Searches the lower-cased catalog for the name between a quote and a comma, which is how
        /// each entry appears, so a name that is only a prefix of another does not match. The
        /// catalog is queried again even when nothing was deleted, and the method throws if the
        /// name is still present.
        /// </summary>
        private void RemoveM8190AFiles(string instFile, string instPath)
        {
            string catQuery = "MMEM:CAT?";
            string remove = ":MMEMory:DELete ";
            if (!string.IsNullOrEmpty(instPath))
            {
                catQuery += " ";
                catQuery += "\"" + instPath + "\"";
            }

            string result = this.Query(catQuery).ToLower();

            if (result.Contains("\"" + instFile.ToLower() + ","))
            {
                remove = remove + "\"" + instFile + "\"";
                if (!string.IsNullOrEmpty(instPath))
                {
                    remove = remove + ",\"" + instPath +"\"";
                }

                this.Send(remove);
            }

            result = this.Query(catQuery).ToLower();

            if (result.Contains("\"" + instFile.ToLower() + ","))
            {
                throw new Exception(string.Format("The deletion of old waveform before downloading it again fails. It may due to the malfunction of M8190A. Please reboot M8190A. ", instFile));
            }
        }

        /// <summary>
        /// Clips model values before anything else, then casts the model; a model of another type
        /// is ignored after clipping. The model's output channel is cached so that later
        /// per-channel commands follow it.
        /// </summary>
        public override void Couple(InstrumentModel model, Setting currentSetting)
        {
            ClipValues(model);
            AxieAwgDucModel axieAwgDucModel = model as AxieAwgDucModel;
            if (axieAwgDucModel == null) { return; }
            this.channel = axieAwgDucModel.OutputChannel;
            int minimumSamplingRatio, maximumSamplingRatio;

            // Skipped when the waveform sample clock is zero, which avoids dividing by it. For
            // 100e6, the minimum is floor(0.21 + 0.5) = 0 and the maximum is max(1, floor(24 -
            // 0.5)) = 23, so the ratio is clipped into 0..23.
            if (axieAwgDucModel.SampleClockOfWaveformInDPDCalculation != 0)
            {
                minimumSamplingRatio = (int)Math.Floor(21000000 / axieAwgDucModel.SampleClockOfWaveformInDPDCalculation + 0.5);
                maximumSamplingRatio = Math.Max(1, (int)Math.Floor(2400000000 / axieAwgDucModel.SampleClockOfWaveformInDPDCalculation - 0.5));
                axieAwgDucModel.OversamplingRatio = axieAwgDucModel.OversamplingRatio.Clip(minimumSamplingRatio, maximumSamplingRatio);                
            }

            // The delays cannot be edited while reduced noise floor is on, matching
            // UpdateModelToInstrument, which skips writing them then.
            axieAwgDucModel.OutputFineDelaySetting.ReadOnly = axieAwgDucModel.ReducedNoiseFloor;
            axieAwgDucModel.OutputCoarseDelaySetting.ReadOnly = axieAwgDucModel.ReducedNoiseFloor;
            
            // Exactly one route's voltage settings are visible at a time. The complement output
            // and DC offset appear only for DC, and the DAC offset only for Direct.
            axieAwgDucModel.ComplementOutputStateSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC;
            
            axieAwgDucModel.ACVoltageSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.AC;
            axieAwgDucModel.DCVoltageSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC;
            axieAwgDucModel.DacVoltageSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.Direct;
            axieAwgDucModel.DCVoltageOffsetSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.DC;
            axieAwgDucModel.DacVoltageOffsetSetting.Visible = axieAwgDucModel.OutputRoute == AxieAwgOutputRoute.Direct;

            // Baseband rate equals the waveform clock times the oversampling ratio. For example,
            // 100e6 times 2 gives 200e6.
            double trueSampleRate = axieAwgDucModel.SampleClockOfWaveformInDPDCalculation * axieAwgDucModel.OversamplingRatio;

            // The mode list is left as it is when the interpolation setting itself changed.
            // Otherwise a mode is offered when its factor lies inclusively between 1e9/rate and
            // 7.2e9/rate. For 200e6 these bounds are 5 and 36, so only INTx12 and INTx24 qualify.
            if (currentSetting != axieAwgDucModel.InterpolatedModeSetting)
            {
                double minimumIoversampling = 1000000000 / trueSampleRate;
                double maximumIoversampling = 7200000000 / trueSampleRate;
                List<AxieAwgInterpolatedMode>  validIoversamplings = new List<AxieAwgInterpolatedMode>();
                List<AxieAwgInterpolatedMode> validIoversamplingsWithLimitedBw = new List<AxieAwgInterpolatedMode>();
                if ((minimumIoversampling < 3.0 && maximumIoversampling >3.0) || (minimumIoversampling == 3 || maximumIoversampling == 3))
                {
                    validIoversamplings.Add(AxieAwgInterpolatedMode.INTx3);
                }

                if ((minimumIoversampling < 12 && maximumIoversampling > 12) || (minimumIoversampling == 12 || maximumIoversampling == 12))
                {
                    validIoversamplings.Add(AxieAwgInterpolatedMode.INTx12);
                }

                if ((minimumIoversampling < 24 && maximumIoversampling > 24) || (minimumIoversampling == 24 || maximumIoversampling == 24))
                {
                    validIoversamplings.Add(AxieAwgInterpolatedMode.INTx24);
                }

                if ((minimumIoversampling < 48 && maximumIoversampling > 48) || (minimumIoversampling == 48 || maximumIoversampling == 48))
                {
                    validIoversamplings.Add(AxieAwgInterpolatedMode.INTx48);
                }

                // A nonzero bandwidth keeps only the modes whose bandwidth limit exceeds it. With
                // 300e6, INTx12 stays (below 480e6) and INTx24 drops (not below 240e6). A zero
                // bandwidth uses the unfiltered list, and either list may end up empty.
                if (axieAwgDucModel.WaveformBandwidth != 0)
                {
                    foreach (AxieAwgInterpolatedMode validIoversampling in validIoversamplings)
                    {
                        //3.2/1.66
                        if (validIoversampling == AxieAwgInterpolatedMode.INTx3 && axieAwgDucModel.WaveformBandwidth < 1.92E9)
                        {
                            validIoversamplingsWithLimitedBw.Add(AxieAwgInterpolatedMode.INTx3);
                        }

                        if (validIoversampling == AxieAwgInterpolatedMode.INTx12 && axieAwgDucModel.WaveformBandwidth < 480000000)
                        {
                            validIoversamplingsWithLimitedBw.Add(AxieAwgInterpolatedMode.INTx12);
                        }

                        if (validIoversampling == AxieAwgInterpolatedMode.INTx24 && axieAwgDucModel.WaveformBandwidth < 240000000)
                        {
                            validIoversamplingsWithLimitedBw.Add(AxieAwgInterpolatedMode.INTx24);
                        }

                        if (validIoversampling == AxieAwgInterpolatedMode.INTx48 && axieAwgDucModel.WaveformBandwidth < 120000000)
                        {
                            validIoversamplingsWithLimitedBw.Add(AxieAwgInterpolatedMode.INTx48);
                        }
                    }
                }

                axieAwgDucModel.InterpolatedModeSetting.ValidValues((axieAwgDucModel.WaveformBandwidth != 0 ? validIoversamplingsWithLimitedBw : validIoversamplings).ToArray());
            }

            // calculate sample clock attribute
            {
                // Converts the chosen mode to its numeric factor. Unexpected values count as 3.
                int ioversampling = 3;
                switch (axieAwgDucModel.InterpolatedMode)
                {
                    case AxieAwgInterpolatedMode.INTx3:
                        ioversampling = 3;
                        break;
                    case AxieAwgInterpolatedMode.INTx12:
                        ioversampling = 12;
                        break;
                    case AxieAwgInterpolatedMode.INTx24:
                        ioversampling = 24;
                        break;
                    case AxieAwgInterpolatedMode.INTx48:
                        ioversampling = 48;
                        break;
                    default:
                        ioversampling = 3;
                        break;
                }

                // The raster frequency is the baseband rate times the factor. For example, 200e6
                // with INTx12 gives 2.4e9, which UpdateModelToInstrument later writes through
                // InternalSampleFrequency.
                axieAwgDucModel.BasebandSampleRate = trueSampleRate;

                axieAwgDucModel.InternalSampleFrequency = trueSampleRate * ioversampling;
                if (axieAwgDucModel.BasebandSampleRate != trueSampleRate)
                {
                    Log.Warning("Attention! baseband sample rate of AWG output is different from final waveform sample rate!");
                    Log.Warning("Need change  sampling ratio in Waveform GUI");
                }
            }
        }

        /// <summary>
        /// The channel field is copied explicitly so the clone addresses the same output as the
        /// original.
        /// </summary>
        public override object Clone()
        {
            AxieAwgDuc clone = base.Clone() as AxieAwgDuc;
            clone.channel = this.channel;
            return clone;
        }

        /// <summary>
        /// Clears every segment on the current channel and records the file names. No data moves
        /// here; the transfer happens inside UpdateModelToInstrument through ImportIQ.
        /// </summary>
        public override void Download(string pcFileName, string instrumentFileName)
        {
            this.Send(this.channel == Channel.Channel1 ? "TRACe1:DELete:ALL" : "TRACe2:DELete:ALL");
            this.instrumentFileName = instrumentFileName;
            this.pcFileName = pcFileName;
        }

        /// <summary>
        /// Same catalog match as RemoveM8190AFiles, but it goes through the given session and
        /// re-checks the catalog only after a deletion was actually sent.
        /// </summary>
        private void RemoveAxieAwgFiles(InstrumentIOSession session, string instFile, string instPath)
        {
            string catQuery = "MMEM:CAT?";
            string remove = ":MMEMory:DELete ";
            if (!string.IsNullOrEmpty(instPath))
            {
                catQuery += " ";
                catQuery += "\"" + instPath + "\"";                
            }

            string result = session.Query(catQuery).ToLower();

            if (result.Contains("\"" + instFile.ToLower() + ","))
            {
                remove = remove + "\"" + instFile + "\"";

                if (!string.IsNullOrEmpty(instPath))
                {
                    remove = remove + ",\"" + instPath + "\"";
                }

                session.WriteLine(remove);

                result = session.Query(catQuery).ToLower();

                if (result.Contains("\"" + instFile.ToLower() + ","))
                {
                    throw new Exception(string.Format("Fails to delete the existing waveform {0}, please restart the Awg819xfirmware.exe", instFile));
                }
            }
        }

        /// <summary>
        /// Removes any file with the same name, then streams the data as one block in pieces of up
        /// to 81920 bytes. The first piece opens the block with the total length. For example,
        /// 200000 bytes go as 81920, 81920 and 36160. An empty stream still opens and closes the
        /// block with a single empty piece.
        /// </summary>
        private void AxieAwgDownload(InstrumentIOSession session, Stream stream, string instrumentFileName)
        {
            string command = ":MMEM:DATA \"" + instrumentFileName + "\",";

            RemoveAxieAwgFiles(session, instrumentFileName, "");
      
            int chunkSize = 81920;
            var buffer = new byte[stream.Length < chunkSize ? stream.Length : chunkSize];

            bool isFirstChunk = true;
            do
            {
                long remaining = stream.Length - stream.Position;
                var chunk = (buffer.Length <= remaining) ? buffer : new byte[remaining];

                stream.Read(chunk, 0, chunk.Length);

                if (isFirstChunk)
                {
                    session.WriteManyBlocksStart(command, chunk, (int)stream.Length);
                }
                else
                {
                    session.WriteManyBlocks(chunk);
                }

                isFirstChunk = false;
            }
            while (stream.Position < stream.Length);

            if (!isFirstChunk)
            {
                session.WriteManyBlocksEnd();
            }
        }

        /// <summary>
        /// Clears the channel's segments and status, then imports the file from the instrument's
        /// current directory into segment 1 of the current channel. It waits up to 60 seconds for
        /// completion and throws on any queued error. Playback is aborted at the end, and
        /// UpdateModelToInstrument starts it later with INIT:IMM.
        /// </summary>
        private void AxieAwgSelectWaveform(string instrumentFileName)
        {
            this.Send(this.channel == Channel.Channel1 ? ":TRACe1:DELete:ALL" : ":TRACe2:DELete:ALL");

            this.Send("*CLS");
            string filePath = this.Query(":MMEMory:CDIRectory?").Replace("\"", "");

            if (this.channel == Channel.Channel1)
            {
                this.Send(string.Format(":TRAC{0}:IQIM 1, \"{1}\\{2}\", LICensed, BOTH, ON, ALEN", 1, filePath, instrumentFileName));
                this.Query("*OPC?", 60000);
            }
            else
            {
                this.Send(string.Format(":TRAC{0}:IQIM 1, \"{1}\\{2}\", LICensed, BOTH, ON, ALEN", 2, filePath, instrumentFileName));
                this.Query("*OPC?", 60000);
            }


            var systemError = this.Query("SYST:ERR?");
            if (!systemError.Contains("No error"))
            {
                throw new Exception(string.Format("Failed to play the waveform on {0}. {1}", "M8190A", systemError));
            }

            this.Abort();
        }

    }
}
