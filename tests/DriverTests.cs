/*
 * Exercises the driver beneath the playback model. It covers extended options, capture frequency
 * checks and the copying of settings into an RF generator model. It also runs the file downloader
 * and download item path that exports a waveform, uploads it and plays it, and raw byte uploads
 * that replace a file of the same name.
 */
namespace SignalStudio.Tests
{
    using System;
    using System.Linq;
    using SignalStudio.Hardware;
    using SignalStudio.Hardware.Capture;
    using Xunit;

    public class DriverTests
    {
        [Fact]
        public void ReportsOptionsChecksCaptureAndCopiesToRfGenerator()
        {
            using (Bench bench = new Bench())
            {
                Assert.Equal("SEQ,DUC", bench.Playback.GetExtOptions());
                bench.Playback.Disconnect();
                // The options string is the same after disconnecting, so it does not depend on a
                // live session.
                Assert.Equal("SEQ,DUC", bench.Playback.GetExtOptions());

                Assert.Equal(string.Empty, bench.Playback.CheckError(new CaptureModel { Frequency = bench.Model.CarrierFrequency }));
                // A capture frequency equal to the carrier gives an empty message, while 2e9 gives
                // a warning.
                Assert.StartsWith("Warning!", bench.Playback.CheckError(new CaptureModel { Frequency = 2e9 }));

                RFSignalGeneratorModel generator = new RFSignalGeneratorModel();
                bench.Playback.UpdateToModel(generator);
                Assert.Equal("AxieAwgDuc", generator.ConfigurationType);
                // The generator receives the model's own setting instance, not a copy, so later
                // carrier changes show through it.
                Assert.Same(bench.Model.CarrierFrequencySetting, generator.FrequencySetting);

                RFSignalGeneratorModel configured = new RFSignalGeneratorModel { ConfigurationType = "AxieAwgDuc" };
                bench.Playback.UpdateToModel(configured);
                // A generator already set to this configuration type is left without a frequency
                // setting.
                Assert.Null(configured.FrequencySetting);
            }
        }

        [Fact]
        public void FileDownloaderHandsExportedWaveformToDriverWhichPlaysIt()
        {
            using (Bench bench = new Bench())
            using (Connection connection = bench.Playback.Build(null))
            {
                AxieAwgDuc driver = connection.Get<AxieAwgDuc>();
                SmallWaveform64 waveform = new SmallWaveform64(Bench.Tone(150)) { WaveformName = "Queued" };
                waveform.UpdateExportService(new ExportServiceBase());
                AxieAwgWaveformDownloadItem item = new AxieAwgWaveformDownloadItem(waveform);
                item.Initialize();

                // The waveform is downloaded twice, once directly and once through the item,
                // before UpdateModelToInstrument starts playback from the model's settings.
                new AxieAwgFileDownloader().Download(driver, item);
                Assert.True(item.Download(driver, new AxieAwgFileDownloader()));
                driver.UpdateModelToInstrument(bench.Model);

                Assert.Equal(waveform.OutputFileName, item.PCFileName);
                Assert.Contains("\"Queued.bin,,600\"", bench.Instrument.Execute("MMEM:CAT?"));
                // Here the track length of 150 equals the sample count, whereas the playback model
                // path gives a multiple of it.
                Assert.Equal("1,150", bench.Instrument.Execute("TRAC1:CAT?"));
                Assert.Equal("1", bench.Instrument.Execute("STAT:OPER:RUN:COND?"));

                SmallWaveform64 plain = new SmallWaveform64(Bench.Tone(150)) { WaveformName = "Plain" };
                // Setting one marker bit makes the stored data carry a marker name, which is read
                // back as 'MKR1:PLAIN' with the name upper-cased.
                plain.MarkerBits[0][0] = 1;
                AxieAwgWaveformDownloadItem plainItem = new AxieAwgWaveformDownloadItem(plain);
                plainItem.Initialize();
                Assert.True(plainItem.Download(driver, new AxieAwgFileDownloader()));
                Assert.StartsWith("'MKR1:PLAIN',", driver.Query(":MEM:DATA?"));

                Assert.Throws<ArgumentNullException>(() => new AxieAwgFileDownloader().Download(driver, null));
                AxieAwgWaveformDownloadItem unnamed = new AxieAwgWaveformDownloadItem(new SmallWaveform64(Bench.Tone(100)));
                unnamed.Initialize();
                // A waveform with no WaveformName fails with the same message as an empty name
                // given to the playback model.
                Assert.Equal("File name error.", Assert.Throws<InvalidOperationException>(() => new AxieAwgFileDownloader().Download(driver, unnamed)).Message);
            }
        }

        [Fact]
        public void DriverUploadsBytesReplacingAnOlderFile()
        {
            using (Bench bench = new Bench())
            using (Connection connection = bench.Playback.Build(null))
            {
                AxieAwgDuc driver = connection.Get<AxieAwgDuc>();

                driver.Download(new byte[] { 1, 2, 3, 10, 4 }, "upload.bin", true);
                // The second upload uses the same name with the flag set, so it replaces the
                // five-byte file and only the 100000-byte entry is left.
                driver.Download(Enumerable.Repeat((byte)10, 100000).ToArray(), "upload.bin", true);

                string catalog = driver.Query("MMEM:CAT?");
                Assert.Contains("\"upload.bin,,100000\"", catalog);
                Assert.DoesNotContain(",,5\"", catalog);
                Assert.Throws<ArgumentOutOfRangeException>(() => driver.Download(new byte[1], string.Empty, true));
                Assert.Throws<NotSupportedException>(() => driver.Download(Bench.Tone(100), "iq"));
            }
        }
    }
}
