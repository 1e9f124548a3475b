/*
 * Turns one IQ waveform into an instrument waveform on a chosen AWG channel. The waveform is
 * oversampled by a fixed ratio through the engine Resampler. The downloader then checks that the
 * result has an even length and that mirror spectrum is off, and copies the source waveform's
 * feature, export service and name onto the result. Finally it wraps the result in an
 * AxieAwgWaveformDownloadItem and downloads it to the AxieAwgDuc service taken from the
 * connection. Waveform must be set before Run is called.
 */
using System;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Axie Awg Duc Waveform Downloader.
    /// </summary>
    public class AxieAwgDucDownloader : IQDownloader
    {
        private Channel ducChannel;
        /// <summary>
        /// The constructor always overwrites this initial 3 with the ratio it is given.
        /// </summary>
        private int axieAwgOsr = 3;

        public AxieAwgDucDownloader(ExportServiceBase exportService, int osr, Channel channel, bool mirrorSpectrumEnabled)
            : base(exportService)
        {
            this.axieAwgOsr = osr;
            this.ducChannel = channel;
            this.MirrorSpectrumEnabled = mirrorSpectrumEnabled;
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <exception cref="System.InvalidOperationException">
        /// The oversampled waveform length should be even for AXIe AWG.
        /// or
        /// File name error.
        /// </exception>
        /// <exception cref="System.NotSupportedException">Mirror spectrum is not supported.</exception>
        public override void Run(Connection connection = null)
        {
            // The connection must carry an AxieAwgDuc service, as the playback model's Build adds
            // one.
            SignalStudio.AxieAwgDuc axieAwgDuc = connection.Get<SignalStudio.AxieAwgDuc>();
            // Sets the target channel before anything is sent, so the download reaches the channel
            // this downloader was built for.
            axieAwgDuc.OutputChannel = ducChannel;

            SmallWaveform64 sw = OversampleWaveform(this.Waveform, this.axieAwgOsr);
            // The even-length rule is checked on the oversampled waveform, not on the input.
            if (sw.Length % 2 != 0)
            {
                throw new InvalidOperationException("The oversampled waveform length should be even for AXIe AWG.");
            }

            if (this.MirrorSpectrumEnabled)
            {
                throw new NotSupportedException("Mirror spectrum is not supported.");
            }

            // The download item names the instrument file from WaveformName in Initialize, so the
            // name has to be copied onto the resampled waveform before the item is created.
            sw.Feature = this.Waveform.Feature;
            sw.UpdateExportService(this.ExportService);
            sw.WaveformName = this.Waveform.WaveformName;
            AxieAwgWaveformDownloadItem downloadItem = new AxieAwgWaveformDownloadItem(sw);
            // Initialize sets InstrumentFileName, so it must run before the empty-name check
            // below.
            downloadItem.Initialize();
            downloadItem.SelectedAfterDownload = this.SelectedAfterDownload;
            if (string.IsNullOrEmpty(downloadItem.InstrumentFileName))
            {
                throw new InvalidOperationException("File name error.");
            }

            // Passing a null FileDownloader means no progress is reported and the download cannot
            // be cancelled part way.
            downloadItem.Download(axieAwgDuc, null);
        }

        private static SmallWaveform64 OversampleWaveform(SmallWaveform64 input, int osr)
        {
            SignalStudio.Engine.Resampler resampler = new SignalStudio.Engine.Resampler(osr, -1);
            resampler.Input = input;
            resampler.Run(null);

            return resampler.Output;
        }
    }
}
