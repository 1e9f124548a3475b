namespace SignalStudio.Tests
{
    using System;
    using System.Linq;
    using M8190A;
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
                Assert.Equal("INTX3", bench.Instrument.Execute(":TRAC1:DWID?"));

                bench.Playback.Disconnect();

                Assert.False(bench.Playback.IsConnected);
                Assert.False(bench.Model.Driver.IsConnected());
            }
        }
    }
}
