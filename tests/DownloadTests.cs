/*
 * Drives waveform downloads end to end and reads the results back from the server's file catalog,
 * track catalog and run state. It covers a direct IQ array download, the host's
 * downloader-and-play path on channel 2, the view model's file download, and the refusals for bad
 * input. The view test also checks that every x:Name in the playback XAML has a matching view
 * model member.
 */
namespace SignalStudio.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using SignalStudio.Hardware;
    using SignalStudio.Hardware.Playback;
    using Xunit;

    public class DownloadTests
    {
        [Fact]
        public void DownloadsIqArrayAndPlaysIt()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // InvariantCulture is read-only, so a clone is switched to a comma decimal
                // separator and a point group separator; the carrier query below then shows the
                // number still reaches the instrument with a point.
                CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
                CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator = ".";
                using (Bench bench = new Bench())
                {
                    bench.Model.OversamplingRatio = 20;
                    bench.Playback.Couple(bench.Model.OversamplingRatioSetting);
                    bench.Model.CarrierFrequency = 100000000.5;

                    Assert.True(bench.Playback.Download(Bench.Tone(200), "ArrayTone"));
                    Assert.Equal("100000000.5,0", bench.Instrument.Execute(":CARR1:FREQ?"));
                    Assert.Equal(100000000.5, ((AxieAwgDuc)bench.Model.Driver).CarrierFrequency);

                    Assert.Contains("\"ArrayTone.bin,,16000\"", bench.Instrument.Execute("MMEM:CAT?"));
                    // A track length of 4000 matches the 200 tone samples times the ratio of 20.
                    Assert.Equal("1,4000", bench.Instrument.Execute("TRAC1:CAT?"));
                    Assert.Equal("1", bench.Instrument.Execute("STAT:OPER:RUN:COND?"));
                    Assert.Equal("300000000", bench.Instrument.Execute(":FREQ:RAST?"));
                }
            }
            finally
            {
                // The culture is restored in finally so a failed assertion does not leave later
                // tests in the comma culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HostDownloadsThroughItsDownloaderAndPlaysOnChannel2()
        {
            using (Bench bench = new Bench())
            {
                bench.Model.OutputChannel = Channel.Channel2;
                // Build(null) opens the connection that the downloader and Play share; it is
                // disposed before the server is queried.
                using (Connection connection = bench.Playback.Build(null))
                {
                    IQDownloader downloader = bench.Playback.CreateDownloader();
                    downloader.Waveform = new SmallWaveform64(Bench.Tone(100)) { WaveformName = "HostTone" };
                    downloader.Run(connection);

                    Assert.True(bench.Playback.Play(connection, 1));
                }

                Assert.Equal("1,8000", bench.Instrument.Execute("TRAC2:CAT?"));
                Assert.Equal("0,0", bench.Instrument.Execute("TRAC1:CAT?"));
                // Playing on channel 2 reads back as 2, where the channel 1 tests read back 1.
                Assert.Equal("2", bench.Instrument.Execute("STAT:OPER:RUN:COND?"));
            }
        }

        [Fact]
        public void ViewDownloadsWaveformFileAndPlaysIt()
        {
            string file = Path.Combine(Path.GetTempPath(), "ViewWaveform.csv");
            // The alternating rows give 100 IQ samples, and the file name without its extension
            // becomes the instrument file name.
            File.WriteAllLines(file, Enumerable.Range(0, 100).Select(i => i % 2 == 0 ? "1,0" : "0,-0.5"));
            using (Bench bench = new Bench())
            {
                PlaybackViewModel viewModel = (PlaybackViewModel)bench.Playback.CreateViewModel();

                Assert.True(viewModel.DownloadFile(file));

                Assert.Contains("\"ViewWaveform.bin,,32000\"", bench.Instrument.Execute("MMEM:CAT?"));
                Assert.Equal("1,8000", bench.Instrument.Execute("TRAC1:CAT?"));
                Assert.Equal("1", bench.Instrument.Execute("STAT:OPER:RUN:COND?"));
            }

            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Each x:Name in the view's XAML must match a member of the view model type; GetMember
            // returns an empty array when there is no such member.
            foreach (XAttribute name in XDocument.Load("AxieAwgDucPlaybackView.xaml").Descendants().Attributes(xaml + "Name"))
            {
                Assert.NotEmpty(typeof(AxieAwgDucPlaybackViewModel).GetMember(name.Value));
            }
        }

        [Fact]
        public void DownloadRefusesOddLengthMirrorSpectrumNoNameAndNoReader()
        {
            // All four refusals happen without a connection.
            using (Bench bench = new Bench(connect: false))
            {
                bench.Model.OversamplingRatio = 3;
                Assert.Throws<InvalidOperationException>(() => bench.Playback.Download(Bench.Tone(101), "Odd"));

                bench.Playback.MirrorSpectrumEnabled = true;
                Assert.Throws<NotSupportedException>(() => bench.Playback.Download(Bench.Tone(100), "Mirrored"));

                bench.Playback.MirrorSpectrumEnabled = false;
                Assert.Equal("File name error.", Assert.Throws<InvalidOperationException>(() => bench.Playback.Download(Bench.Tone(100), string.Empty)).Message);
            }

            // A model that was not loaded through the host returns false for a file download
            // instead of throwing.
            Assert.False(new AxieAwgDucPlaybackModel().Download("NoReader.csv", "NoReader"));
        }
    }
}
