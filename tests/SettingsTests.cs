/*
 * Checks how coupling recomputes dependent settings: the oversampling ratio clipped against the
 * sample clock and the rates it yields, and the valid interpolation modes as rate and bandwidth
 * change. It also covers which voltage settings the output route shows and sends, disconnecting
 * when the address changes, and how the reference frequency is displayed.
 */
namespace SignalStudio.Tests
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using SignalStudio.Hardware;
    using Xunit;

    public class SettingsTests
    {
        [Fact]
        public void CouplingClipsOsrToSampleClockAndComputesRates()
        {
            // No connection is needed, because coupling works on the model alone.
            using (Bench bench = new Bench(connect: false))
            {
                bench.Playback.SampleClock = 5e6;
                bench.Model.OversamplingRatio = 600;
                bench.Playback.Couple(bench.Model.OversamplingRatioSetting);

                // With a 5e6 clock, the ratio of 600 is clipped to 479. That gives a baseband rate
                // of 479 × 5e6 = 2.395e9, and INTx3 triples it to 7.185e9.
                Assert.Equal(479, bench.Model.OversamplingRatio);
                Assert.Equal(2.395e9, bench.Model.BasebandSampleRate);
                Assert.Equal(AxieAwgInterpolatedMode.INTx3, bench.Model.InterpolatedMode);
                Assert.Equal(7.185e9, bench.Model.InternalSampleFrequency);
            }
        }

        [Fact]
        public void InterpolationModesFollowRateAndBandwidthAndBasebandOutOfRangeWarns()
        {
            using (Bench bench = new Bench(connect: false))
            {
                bench.Playback.SampleClock = 5e6;
                bench.Playback.WaveformBandwidth = 200e6;
                bench.Model.OversamplingRatio = 20;
                bench.Playback.Couple(bench.Model.OversamplingRatioSetting);
                // A 200e6 bandwidth leaves only the x12 and x24 modes valid.
                Assert.Equal(new[] { AxieAwgInterpolatedMode.INTx12, AxieAwgInterpolatedMode.INTx24 }, bench.Model.InterpolatedModeSetting.ValidValueList);

                bench.Model.InterpolatedMode = AxieAwgInterpolatedMode.INTx24;
                bench.Playback.WaveformBandwidth = 0;
                // Coupling the mode with zero bandwidth sets the internal rate to 2.4e9 but keeps
                // the two-mode list; INTx48 only appears once the ratio is coupled again.
                bench.Playback.Couple(bench.Model.InterpolatedModeSetting);
                Assert.Equal(2.4e9, bench.Model.InternalSampleFrequency);
                Assert.Equal(2, bench.Model.InterpolatedModeSetting.ValidValueList.Count);
                bench.Playback.Couple(bench.Model.OversamplingRatioSetting);
                Assert.Equal(new[] { AxieAwgInterpolatedMode.INTx12, AxieAwgInterpolatedMode.INTx24, AxieAwgInterpolatedMode.INTx48 }, bench.Model.InterpolatedModeSetting.ValidValueList);

                bench.Model.OversamplingRatio = 1;
                bench.Playback.Couple(bench.Model.OversamplingRatioSetting);
                // A ratio of 1 is raised to 4 and logs a warning that mentions the baseband sample
                // rate.
                Assert.Equal(4, bench.Model.OversamplingRatio);
                Assert.Equal(21e6, bench.Model.BasebandSampleRate);
                Assert.Contains(bench.Model.Driver.Log.Messages, x => x.Contains("baseband sample rate"));
            }
        }

        [Fact]
        public void OutputRouteSelectsTheVoltageShownAndSent()
        {
            using (Bench bench = new Bench())
            {
                bench.Model.OutputRoute = AxieAwgOutputRoute.DC;
                bench.Model.ReducedNoiseFloor = true;
                // With the DC route, only the DC amplitude, offset and complement output are
                // shown, and both delays become read-only.
                bench.Playback.Couple(bench.Model.OutputRouteSetting);
                Assert.True(bench.Model.DCVoltageSetting.Visible && bench.Model.DCVoltageOffsetSetting.Visible && bench.Model.ComplementOutputStateSetting.Visible);
                Assert.False(bench.Model.ACVoltageSetting.Visible || bench.Model.DacVoltageSetting.Visible || bench.Model.DacVoltageOffsetSetting.Visible);
                Assert.True(bench.Model.OutputFineDelaySetting.ReadOnly && bench.Model.OutputCoarseDelaySetting.ReadOnly);

                bench.Playback.Voltage = 0.9;
                // Voltage writes whichever amplitude the route selects: DCVoltage here and
                // DacVoltage on the direct route below.
                Assert.Equal(0.9, bench.Model.DCVoltage);
                bench.Model.OutputRoute = AxieAwgOutputRoute.Direct;
                bench.Playback.Voltage = 0.6;
                bench.Model.OutputChannel = Channel.Channel2;
                using (Connection connection = bench.Playback.Build(null))
                {
                    // SendVoltage sends only the route's amplitude on the chosen channel, so the
                    // DC amplitude on channel 2 and the DAC amplitude on channel 1 keep the
                    // server's 0.5.
                    bench.Playback.SendVoltage(connection);
                    Assert.Equal(0.6, connection.Get<AxieAwgDuc>().DacVoltage);
                }

                Assert.Equal("0.5", bench.Instrument.Execute(":DC2:VOLT:AMPL?"));
                Assert.Equal("0.5", bench.Instrument.Execute(":DAC1:VOLT:AMPL?"));
            }
        }

        [Fact]
        public void ChangingTheAddressDisconnects()
        {
            using (Bench bench = new Bench())
            {
                bench.Model.Address = "TCPIP0::localhost::5025::SOCKET";
                // Coupling a changed address drops the connection in both the playback model and
                // the driver.
                bench.Playback.Couple(bench.Model.AddressSetting);

                Assert.False(bench.Playback.IsConnected);
                Assert.False(bench.Model.Driver.IsConnected());
            }
        }

        [Fact]
        public void ReferenceFrequencyShows100MHzForInternalAndMTrigReferences()
        {
            AxieAwgDucModel model = new AxieAwgDucModel();
            TypeConverter converter = model.ReferenceFrequencySetting.Converter;
            Context context = new Context { Instance = model };

            // The stored 10e6 shows as 100 MHz for the default source and for MTrigIn, and as 10
            // MHz only for an external reference.
            Assert.Equal("100 MHz", converter.ConvertTo(context, CultureInfo.InvariantCulture, 10e6, typeof(string)));
            model.ReferenceSource = AxieAwgReferenceSource.MTrigIn;
            Assert.Equal("100 MHz", converter.ConvertTo(context, CultureInfo.InvariantCulture, 10e6, typeof(string)));
            model.ReferenceSource = AxieAwgReferenceSource.External;
            Assert.Equal("10 MHz", converter.ConvertTo(context, CultureInfo.InvariantCulture, 10e6, typeof(string)));
            // The converter only formats for display and cannot parse text back.
            Assert.False(converter.CanConvertFrom(context, typeof(string)));
        }

        /// <summary>
        /// This minimal context supplies only Instance, the model whose reference source decides
        /// the display; every other member returns null or does nothing.
        /// </summary>
        private sealed class Context : ITypeDescriptorContext
        {
            public object Instance { get; set; }

            public IContainer Container => null;

            public PropertyDescriptor PropertyDescriptor => null;

            public object GetService(Type serviceType) => null;

            public void OnComponentChanged()
            {
            }

            public bool OnComponentChanging() => true;
        }
    }
}
