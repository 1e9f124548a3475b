/*
 * Checks the connect lifecycle against a running server. A good instrument reports its identity,
 * channels, routes and range limits and then disconnects cleanly. Instruments missing the DUC or
 * 02G option or running older firmware are refused with an exception, and an empty address is
 * refused without one.
 */
namespace SignalStudio.Tests
{
    using Xunit;

    public class ConnectTests
    {
        [Fact]
        public void ConnectsReadsRangesAndDisconnects()
        {
            using (Bench bench = new Bench())
            {
                Assert.True(bench.Playback.IsConnected);
                Assert.StartsWith("Agilent Technologies,M8190A,", bench.Model.Identity);
                Assert.Equal(new[] { Channel.Channel1, Channel.Channel2 }, bench.Model.OutputChannelSetting.ValidValueList);
                Assert.Equal(3, bench.Model.OutputRouteSetting.ValidValueList.Count);
                Assert.Equal(0.35, bench.Model.DacVoltageSetting.Minimum);
                Assert.Equal(125e6, bench.Model.InternalSampleFrequencySetting.Minimum);
                // This is read straight from the server rather than the model, so it checks what
                // the instrument itself holds after connecting.
                Assert.Equal("INTX3", bench.Instrument.Execute(":TRAC1:DWID?"));

                // Disconnecting inside the block means Dispose disconnects a second time, which
                // must not throw.
                bench.Playback.Disconnect();

                Assert.False(bench.Playback.IsConnected);
                Assert.False(bench.Model.Driver.IsConnected());
            }
        }

        [Fact]
        public void RefusesInstrumentsThatLackAnOptionOrFirmwareAndIgnoresAnEmptyAddress()
        {
            // connect: false stops Bench from asserting success, so Connect can be called here and
            // its exception checked.
            using (Bench noDuc = new Bench(options: "002,02G,14B,AMP", connect: false))
            {
                Assert.Equal("No DUC option", Assert.Throws<InvalidInstrumentException>(() => noDuc.Playback.Connect()).Message);
            }

            using (Bench noMemory = new Bench(options: "002,DUC,14B,AMP", connect: false))
            {
                Assert.Contains("02G", Assert.Throws<InvalidInstrumentException>(() => noMemory.Playback.Connect()).Message);
            }

            using (Bench oldFirmware = new Bench(firmware: "5.0.12.0", connect: false))
            {
                Assert.Contains("5.1.0.0", Assert.Throws<InvalidInstrumentException>(() => oldFirmware.Playback.Connect()).Message);
            }

            using (Bench noAddress = new Bench(connect: false))
            {
                // With an empty address, Connect returns false instead of throwing.
                noAddress.Model.Address = string.Empty;
                Assert.False(noAddress.Playback.Connect());
                Assert.False(noAddress.Playback.IsConnected);
            }
        }
    }
}
