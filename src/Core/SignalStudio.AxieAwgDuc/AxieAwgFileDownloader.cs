using System;
using System.ComponentModel.Composition;
using System.IO;
using static SignalStudio.AxieAwgDuc;

namespace SignalStudio
{
    /// <summary>
    /// Downloads a waveform item to an AxieAwgDuc instrument.
    /// </summary>
    public class AxieAwgFileDownloader : FileDownloader
    {
        /// <summary>
        /// Main function for file downloading.
        /// Do file transfering and waveform creation.
        /// </summary>
        /// <param name="signalGenerator">target instrument.</param>
        /// <param name="item">target file info.</param>
        public override void Download(SignalGenerator signalGenerator, DownloadItem item)
        {
            var axieAwgDuc = signalGenerator as AxieAwgDuc;
            var axieAwgDucDownloadItem = item as AxieAwgWaveformDownloadItem;

            if (item == null)
                throw new ArgumentNullException("item");

            // An empty instrument file name is refused before anything is sent to the instrument.
            if (string.IsNullOrEmpty(item.InstrumentFileName))
                throw new InvalidOperationException("File name error.");

            //Start downloading.
            CurrentDownloadCanceled = false;
            // The cancel flag is cleared just before, so cancelling an earlier download does not
            // stop this one.
            axieAwgDucDownloadItem.Download(axieAwgDuc, this);
        }

    }
}
