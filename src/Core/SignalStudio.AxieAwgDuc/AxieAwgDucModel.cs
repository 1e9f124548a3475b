/*
 * Holds the settings and connection logic for one signal generator model, whose supported list
 * yields a single model string. Each configurable value is a Setting object in a display category,
 * wrapped by a typed property that reads and writes that setting's Value. Connect wraps the work
 * in an edit transaction and passes DoConnect either the given instrument or a temporary driver
 * built from the current resource. DoConnect refreshes the hardware connection and picks a driver
 * that matches, either the current one or one cloned from the instrument service. It then connects
 * that driver on the chosen output channel and, when the identity changes, clears status and
 * queries ranges. A nested converter replaces the reference frequency text depending on the
 * reference source.
 */
using SignalStudio.Visa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using static SignalStudio.AxieAwgDuc;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class AxieAwgDucModel : InstrumentModel
    {
        /// <summary>
        /// The sequence yields exactly one entry.
        /// </summary>
        public override IEnumerable<string> SupportedInstruments { get { yield return "M8190A"; } }

        protected const string catBasic = "2. Basic";
        protected const string catArb = "3. Output";
        protected const string catStatus = "5. Status / Control";
        protected const string catAux = "5. Aux";

        #region Setting Model
        /// <summary>
        /// Init takes the default first, then the lower and upper bounds, then an optional step, so
        /// the carrier starts at 1 GHz within 0 to 12 GHz in 1 Hz steps.
        /// </summary>
        public DoubleSetting CarrierFrequencySetting = new DoubleSetting("CarrierFrequency").Text("Carrier Frequency", catBasic).DisplayIndex(1)
            .Init(1e9, 0, 12e9, 1).Converter<DoubleSetting>(new Frequency());
        /// <summary>
        /// Hidden and read-only, so users never see or edit it and it stays false unless code sets
        /// it.
        /// </summary>
        public BoolSetting InstrumentCoupleStateSetting = new BoolSetting("InstrumentCoupleState").Text("Instrument Couple State", catBasic).DisplayIndex(10).Init(false).Visible(false).ReadOnly();
        public EnumSetting<Channel> OutputChannelSetting = new EnumSetting<Channel>("OutputChannel").Text("Output Channel", catBasic).DisplayIndex(20).Init(Channel.Channel1);
        /// <summary>
        /// The ratio starts at 80 and must stay within 1 to 500.
        /// </summary>
        public Int32Setting OversamplingRatioSetting = new Int32Setting("OversamplingRatio").Text("OSR for AWG", catBasic).DisplayIndex(30).Init(80,1,500);
        /// <summary>
        /// Read-only, so the user cannot type a rate; the 400 MHz default lies in the 21 MHz to 2.4
        /// GHz range.
        /// </summary>
        public DoubleSetting BasebandSampleRateSetting = new DoubleSetting("BasebandSampleRate").Text("Baseband Sample Rate", catBasic).DisplayIndex(40).Converter<DoubleSetting>(new Frequency<Digit.D0>()).Init(400e6, 21e6, 2.4e9).ReadOnly();
        /// <summary>
        /// The default defaults agree with the interpolation factor: 400 MHz times 3 gives the 1.2
        /// GHz default below, and 2.4 GHz times 3 gives its 7.2 GHz upper bound, though nothing in
        /// this class computes one from the other.
        /// </summary>
        public EnumSetting<AxieAwgInterpolatedMode> InterpolatedModeSetting = new EnumSetting<AxieAwgInterpolatedMode>("InterpolatedMode").Text("Interpolated Mode", catBasic).DisplayIndex(50).Init(AxieAwgInterpolatedMode.INTx3).Visible();
        public DoubleSetting InternalSampleFrequencySetting = new DoubleSetting("InternalSampleFrequency").Text("Internal Sample Frequency", catBasic).DisplayIndex(60).Converter<DoubleSetting>(new Frequency<Digit.D0>()).Init(1.2e9, 1e6, 7.2e9).ReadOnly();
        public EnumSetting<AxieAwgReferenceSource> ReferenceSourceSetting = new EnumSetting<AxieAwgReferenceSource>("ReferenceSource").Text("Reference Source", catBasic).DisplayIndex(70).Init(AxieAwgReferenceSource.Internal);

        /// <summary>
        /// Displayed through the nested converter, so the shown text can differ from the stored 10
        /// MHz default depending on ReferenceSource; the range is 1 to 200 MHz in 1 MHz steps.
        /// </summary>
        public DoubleSetting ReferenceFrequencySetting = new DoubleSetting("ReferenceFrequency").Text("Reference Frequency", catBasic).DisplayIndex(80).Converter<DoubleSetting>(new ReferenceFrequencyConverter()).Init(10e6, 1e6, 200e6, 1e6).Visible().ReadOnly();

        /// <summary>
        /// ReadOnly(false) keeps the route editable, unlike the neighbouring read-only settings.
        /// </summary>
        public EnumSetting<AxieAwgOutputRoute> OutputRouteSetting = new EnumSetting<AxieAwgOutputRoute>("OutputRoute").Text("Output Route", catArb).DisplayIndex(10).Init(AxieAwgOutputRoute.AC).ReadOnly(false).Visible();
        public BoolSetting OutputStateSetting = new BoolSetting("OutputState").Text("Output State", catArb).DisplayIndex(20).Init(true);

        public EnumSetting<AxieAwgDacFormat> DacFormatSetting = new EnumSetting<AxieAwgDacFormat>("DacFormat").Text("DAC Format", catArb).DisplayIndex(40).Init(AxieAwgDacFormat.DAC14b);
        /// <summary>
        /// Hidden; accepts whole steps of 1 between -8949 and 7374.
        /// </summary>
        public DoubleSetting OutputDiffOffsetSetting = new DoubleSetting("OutputDiffOffset").Text("Differential Offset", catArb).DisplayIndex(70).Init(0, -8949, 7374, 1).Visible(false);
        public EnumSetting<AxieAwgOutputMode> OutputModeSetting = new EnumSetting<AxieAwgOutputMode>("OutputMode").Text("Output Mode", catArb).DisplayIndex(110).Init(AxieAwgOutputMode.Dac).ReadOnly().Visible(false);
        /// <summary>
        /// The AC, DC and DAC amplitude settings share the label "Amplitude" and display index 50,
        /// each with its own default and range; this class does not choose among them by route or
        /// mode.
        /// </summary>
        public DoubleSetting ACVoltageSetting = new DoubleSetting("ACVoltage").Text("Amplitude", catArb).DisplayIndex(50).Init(1.5, 0.2, 2).Converter<DoubleSetting>(new Voltage<Digit.D3>());
        public DoubleSetting DCVoltageSetting = new DoubleSetting("DCVoltage").Text("Amplitude", catArb).DisplayIndex(50).Init(0.8, 0.15, 1).Converter<DoubleSetting>(new Voltage<Digit.D3>());
        public DoubleSetting DacVoltageSetting = new DoubleSetting("DacVoltage").Text("Amplitude", catArb).DisplayIndex(50).Init(.7, .1, 1).Converter<DoubleSetting>(new Voltage<Digit.D3>());
        
        /// <summary>
        /// The DC offset spans -0.925 V to 3.225 V, while the DAC offset below is limited to ±20
        /// mV.
        /// </summary>
        public DoubleSetting DCVoltageOffsetSetting = new DoubleSetting("DCVoltageOffset").Text("Amplitude Offset", catArb).DisplayIndex(50).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(0, -925e-3, 3225e-3);
        public DoubleSetting DacVoltageOffsetSetting = new DoubleSetting("DacVoltageOffset").Text("Amplitude Offset", catArb).DisplayIndex(50).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(0, -20e-3, 20e-3);

        public BoolSetting ComplementOutputStateSetting = new BoolSetting("ComplementOutputState").Text("Complement Output State", catArb).DisplayIndex(60).Init(true);
        public BoolSetting ReducedNoiseFloorSetting = new BoolSetting("ReducedNoiseFloor").Text("Reduced Noise Floor", catArb).DisplayIndex(120).Init(false);
        /// <summary>
        /// Both delays are hidden; fine delay runs 0 to 30 ps in 1 ps steps, coarse delay 0 to 10
        /// ns in 10 ps steps.
        /// </summary>
        public DoubleSetting OutputFineDelaySetting = new DoubleSetting("OutputFineDelay").Text("Fine Delay", catArb).Converter<DoubleSetting>(new ShortTime()).DisplayIndex(130).Init(0, 0, 30e-12, 1e-12).Visible(false);
        public DoubleSetting OutputCoarseDelaySetting = new DoubleSetting("OutputCoarseDelay").Text("Coarse Delay", catArb).Converter<DoubleSetting>(new ShortTime()).DisplayIndex(140).Init(0, 0, 10e-9, 10e-12).Visible(false);
        /// <summary>
        /// The default equals the upper bound, so the scale can only be lowered from its start
        /// value, in steps of 1e-5.
        /// </summary>
        public DoubleSetting CarrierScaleSetting = new DoubleSetting("CarrierScale").Text("Carrier Scale", catArb).DisplayIndex(150).Init(2.82843, 0, 2.82843, 10e-6);

        /// <summary>
        /// The three sequencing settings are read-only and hidden, so they keep their Single and
        /// Auto defaults unless code changes them.
        /// </summary>
        public EnumSetting<AxieAwgSequenceMode> StatusControlSequenceModeSetting = new EnumSetting<AxieAwgSequenceMode>("StatusControlSequenceMode").Text("Sequence Mode", catStatus).DisplayIndex(20).Init(AxieAwgSequenceMode.Single).ReadOnly().Visible(false);
        public EnumSetting<AxieAwgArmMode> StatusControlArmModeSetting = new EnumSetting<AxieAwgArmMode>("StatusControlArmMode").Text("Arm Mode", catStatus).DisplayIndex(20).Init(AxieAwgArmMode.Auto).ReadOnly().Visible(false);
        public EnumSetting<AxieAwgTriggerMode> StatusControlTriggerModeSetting = new EnumSetting<AxieAwgTriggerMode>("StatusControlTriggerMode").Text("Trigger Mode", catStatus).DisplayIndex(20).Init(AxieAwgTriggerMode.Auto).ReadOnly().Visible(false);

        /// <summary>
        /// Hidden marker levels; each Init gives default, minimum, maximum and a 10 mV step.
        /// </summary>
        public DoubleSetting MarkerSyncVoltageAmplitudeSetting = new DoubleSetting("MarkerSyncVoltageAmplitude").Text("Sync Marker AMPL", catAux).DisplayIndex(20).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(1.3, 0, 1.3, 10e-3).Visible(false);
        public DoubleSetting MarkerSyncVoltageOffsetSetting = new DoubleSetting("MarkerSyncVoltageOffset").Text("Sync Marker Offset", catAux).DisplayIndex(20).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(0.25, 0.15, 1.1, 10e-3).Visible(false);
        public DoubleSetting MarkerSampleVoltageAmplitudeSetting = new DoubleSetting("MarkerSampleVoltageAmplitude").Text("Sample Marker AMPL", catAux).DisplayIndex(20).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(1.5, 0, 1.5, 10e-3).Visible(false);
        public DoubleSetting MarkerSampleVoltageOffsetSetting = new DoubleSetting("MarkerSampleVoltageOffset").Text("Sample Marker Offset", catAux).DisplayIndex(20).Converter<DoubleSetting>(new Voltage<Digit.D3>()).Init(0.95, 0.3, 1.6, 10e-3).Visible(false);
        #endregion

        //Property Model
        #region --Setting Control--
        public double CarrierFrequency { get { return CarrierFrequencySetting.Value; } set { CarrierFrequencySetting.Value = value; } }
        /// <summary>
        /// Every property here just forwards to its Setting's Value, so the property and the
        /// setting always hold the same value and change together.
        /// </summary>
        public bool InstrumentCoupleState { get { return InstrumentCoupleStateSetting.Value; } set { InstrumentCoupleStateSetting.Value = value; } }
        public Channel OutputChannel { get { return OutputChannelSetting.Value; } set { OutputChannelSetting.Value = value; } }
        public int OversamplingRatio { get { return OversamplingRatioSetting.Value; } set { OversamplingRatioSetting.Value = value; } }
        public double BasebandSampleRate { get { return BasebandSampleRateSetting.Value; } set { BasebandSampleRateSetting.Value = value; } }
        public AxieAwgInterpolatedMode InterpolatedMode { get { return InterpolatedModeSetting.Value; } set { InterpolatedModeSetting.Value = value; } }
        public double InternalSampleFrequency { get { return InternalSampleFrequencySetting.Value; } set { InternalSampleFrequencySetting.Value = value; } }

        public AxieAwgReferenceSource ReferenceSource { get { return ReferenceSourceSetting.Value; } set { ReferenceSourceSetting.Value = value; } }


        public double ReferenceFrequency { get { return ReferenceFrequencySetting.Value; } set { ReferenceFrequencySetting.Value = value; } }
        #endregion

        #region -- Output Control--
        public AxieAwgOutputRoute OutputRoute { get { return OutputRouteSetting.Value; } set { OutputRouteSetting.Value = value; } }
        public bool OutputState { get { return OutputStateSetting.Value; } set { OutputStateSetting.Value = value; } }

        public AxieAwgDacFormat DacFormat { get { return DacFormatSetting.Value; } set { DacFormatSetting.Value = value; } }
        public double OutputDiffOffset { get { return OutputDiffOffsetSetting.Value; } set { OutputDiffOffsetSetting.Value = value; } }
        public AxieAwgOutputMode OutputMode { get { return OutputModeSetting.Value; } set { OutputModeSetting.Value = value; } }
        public double ACVoltage { get { return ACVoltageSetting.Value; } set { ACVoltageSetting.Value = value; } }
        public double DCVoltage { get { return DCVoltageSetting.Value; } set { DCVoltageSetting.Value = value; } }
        public double DacVoltage { get { return DacVoltageSetting.Value; } set { DacVoltageSetting.Value = value; } }

        public double DCVoltageOffset { get { return DCVoltageOffsetSetting.Value; } set { DCVoltageOffsetSetting.Value = value; } }
        public double DacVoltageOffset { get { return DacVoltageOffsetSetting.Value; } set { DacVoltageOffsetSetting.Value = value; } }
        public bool ComplementOutputState { get { return ComplementOutputStateSetting.Value; } set { ComplementOutputStateSetting.Value = value; } }
        public bool ReducedNoiseFloor { get { return ReducedNoiseFloorSetting.Value; } set { ReducedNoiseFloorSetting.Value = value; } }
        public double OutputFineDelay { get { return OutputFineDelaySetting.Value; } set { OutputFineDelaySetting.Value = value; } }
        public double OutputCoarseDelay { get { return OutputCoarseDelaySetting.Value; } set { OutputCoarseDelaySetting.Value = value; } }
        public double CarrierScale { get { return CarrierScaleSetting.Value; } set { CarrierScaleSetting.Value = value; } }
        #endregion

        #region -- Status Control--
        public AxieAwgSequenceMode StatusControlSequenceMode { get { return StatusControlSequenceModeSetting.Value; } set { StatusControlSequenceModeSetting.Value = value; } }
        public AxieAwgArmMode StatusControlArmMode { get { return StatusControlArmModeSetting.Value; } set { StatusControlArmModeSetting.Value = value; } }
        public AxieAwgTriggerMode StatusControlTriggerMode { get { return StatusControlTriggerModeSetting.Value; } set { StatusControlTriggerModeSetting.Value = value; } }
        #endregion


        #region -- Aux Control--
        public double MarkerSyncVoltageAmplitude { get { return MarkerSyncVoltageAmplitudeSetting.Value; } set { MarkerSyncVoltageAmplitudeSetting.Value = value; } }
        public double MarkerSyncVoltageOffset { get { return MarkerSyncVoltageOffsetSetting.Value; } set { MarkerSyncVoltageOffsetSetting.Value = value; } }
        public double MarkerSampleVoltageAmplitude { get { return MarkerSampleVoltageAmplitudeSetting.Value; } set { MarkerSampleVoltageAmplitudeSetting.Value = value; } }
        public double MarkerSampleVoltageOffset { get { return MarkerSampleVoltageOffsetSetting.Value; } set { MarkerSampleVoltageOffsetSetting.Value = value; } }
        #endregion

        /// <summary>
        /// Sets the identity text and a fresh driver, which serves as the current driver until
        /// DoConnect finds a matching one.
        /// </summary>
        public AxieAwgDucModel()
        {
            IdentitySetting.Init("Keysight, M8190A");
            Driver = new AxieAwgDuc();
        }

        /// <summary>
        /// Adds no coupling of its own, so values such as the sample rate and internal frequency
        /// are not recomputed here.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
        }

        /// <summary>
        /// A plain field with no checks, so zero or negative values are stored as given.
        /// </summary>
        private double sampleClockOfWaveformInDPDCalculation = 5000000.0;  //default 5Mhz, it is used for pre-distortion calculation.
        public double SampleClockOfWaveformInDPDCalculation
        {
            get { return sampleClockOfWaveformInDPDCalculation; }
            set { sampleClockOfWaveformInDPDCalculation = value; }
        }
        /// <summary>
        /// Auto-property, zero until a caller sets it.
        /// </summary>
        public double WaveformBandwidth { get; set; }



        /// <summary>
        /// Connect to Specified instrument.
        /// </summary>
        /// <param name="instrument"></param>
        public override void Connect(Instrument instrument = null)
        {
            // Without an instrument, a temporary driver is built on the current resource and
            // disposed as soon as DoConnect returns or throws.
            if (instrument == null)
            {
                // The edit transaction receives this method and the argument and is disposed at
                // the end of the block, even on an exception.
                using (var transaction = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), instrument))
                {
                    using (var driver = new AxieAwgDuc(base.CurrentResource))
                    {
                        DoConnect(driver);
                    }
                }
            }
            else
            {
                using (var transaction = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), instrument))
                {
                    // The caller's instrument is used directly and is not disposed here.
                    DoConnect(instrument);
                }
            }
        }
        /// <summary>
        /// Do actual connect.
        /// </summary>
        /// <param name="instrument"></param>
        protected override void DoConnect(Instrument instrument)
        {
            // With no address, the model is marked disconnected and nothing is sent or attached.
            if (string.IsNullOrEmpty(Address))
            {
                if (IsConnected)
                    IsConnected = false;

                return;
            }

            //Attach application log to the session.
            NullChecks.Do(instrument.CurrentSession(), x => x.Log = this.Ancestor<ApplicationBase>().Get<Log>());

            //First update resource slot.
            instrument.HardwareResource.UpdateConnection(instrument);

            // This does not return; the driver matching below still runs and can set IsConnected
            // back to true.
            if (!(instrument.HardwareResource.Connected))
                IsConnected = false;

            //Connect driver to device.
            var service = this.Get<InstrumentService>();

            // Without an InstrumentService nothing further happens, and IsConnected keeps its
            // value from above.
            if (service != null)
            {
                // The current driver is reused when it matches, so its instance and state carry
                // over.
                if (Driver.IsMatch(this, instrument))
                {
                    Driver.Connect(instrument.HardwareResource, OutputChannel);

                    IsConnected = true;
                }
                else
                {
                    // Takes the first matching instrument in the service's order; later matches
                    // are ignored.
                    var matching = service.Instruments.FirstOrDefault(x => x.IsMatch(this, instrument));

                    if (matching != null)
                    {
                        // The driver is replaced by a clone only when its type differs, so a
                        // same-type match keeps the existing driver.
                        if (Driver.GetType() != matching.GetType())
                            Driver = matching.Clone() as Instrument;


                        // Connects on the selected output channel, so changing OutputChannel takes
                        // effect only on the next connect.
                        Driver.Connect(instrument.HardwareResource, OutputChannel);

                        IsConnected = true;
                    }
                    else
                    {
                        //Couple to default instrument.
                        if (DefaultDriver != null)
                            Driver = DefaultDriver;

                        // With no match, the default driver is restored if one exists and the
                        // model reports disconnected.
                        IsConnected = false;
                    }
                }

                //Update identity.
                if (IsConnected && Identity != Driver.HardwareResource.Identity)
                {
                    // Storing the new identity first means a reconnect to the same device skips
                    // the status clear and range query below.
                    Identity = Driver.HardwareResource.Identity;

                    // "*CLS" is the standard clear-status command; it goes through the instrument
                    // passed in, while ranges are queried through Driver.
                    instrument.Send("*CLS");
                    Driver.QueryRanges(this, instrument);
                }
            }
        }

        /// <summary>
        /// Display-only converter for the reference frequency that can override the shown text.
        /// </summary>
        class ReferenceFrequencyConverter : Frequency<Digit.D0>
        {
            /// <summary>
            /// Returning false blocks conversion from text, so the displayed value cannot be parsed
            /// back into the setting.
            /// </summary>
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return false;
            }

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                // When the context yields no model, the null-conditional comparisons below are
                // false and the base formatting is used.
                var model = context.Model<AxieAwgDucModel>();

                // For these two sources the text is fixed at "100 MHz" whatever the stored value,
                // so the 10 MHz default shows as 100 MHz under the Internal source.
                if (model?.ReferenceSource == AxieAwgReferenceSource.Internal || model?.ReferenceSource == AxieAwgReferenceSource.MTrigIn)
                    return "100 MHz";

                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
