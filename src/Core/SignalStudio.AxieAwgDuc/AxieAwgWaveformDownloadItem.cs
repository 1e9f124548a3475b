/*
 * Writes one waveform to the AWG as an instrument file. Secure waveforms are exported to a
 * temporary file when none exists yet, and that file is handed to AxieAwgDuc.Download. Other
 * waveforms are scaled, turned into 16-bit I/Q pairs and sent in blocks of at most 2097152 bytes.
 * Their marker bytes then follow to a matching "MKR1:" file in the same block pattern. Initialize
 * must be called before Download, because Download relies on InstrumentFileName. Progress reports
 * and cancellation go through the optional FileDownloader.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SignalStudio.Engine;
using SignalStudio.Interop;

namespace SignalStudio
{
    public class AxieAwgWaveformDownloadItem : DownloadItem
    {
        // Only report progress by percentage difference at least 5%.
        // Reduce the effect of the downloader to the download profermance.
        private Waveform waveform;
        /// <summary>
        /// This field is static, so every instance shares it. Each download loop resets it to 0
        /// before its first block.
        /// </summary>
        private static double lastReportPercentage;

        /// <summary>
        /// The path comes from the waveform's OutputFileName, and the setter ignores any value it
        /// is given.
        /// </summary>
        public override string PCFileName
        {
            get
            {
                return waveform.OutputFileName;
            }
            protected set
            {
                // Do nothing since pcFileName is assigned via IQWaveform.OutputFileName.
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AxieAwgWaveformDownloadItem"/> class.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        public AxieAwgWaveformDownloadItem(Waveform waveform)
        {
            this.waveform = waveform;
            // Secure waveforms use "SWFM" and all others use "WFM".
            this.Msus = waveform.IsSecure ? "SWFM" : "WFM";
        }

        /// <summary>
        /// Initializes this instance and should be called before added to the queue.
        /// </summary>
        public override void Initialize()
        {
            this.UpdateInstrumentFileName(waveform.WaveformName);
            this.InstrumentFileNameOnly = false; // Always keep directory since randomization is disabled.
        }

        /// <summary>
        /// Downloads the specified signal generator.
        /// </summary>
        /// <param name="signalGenerator">The connected signal generator.</param>
        /// <param name="downloader">The downloader.</param>
        /// <returns>True if succeed; else false.</returns>
        public override bool Download(
            SignalGenerator signalGenerator,
            FileDownloader downloader)
        {
            // If the generator is not an AxieAwgDuc, the cast yields null, the first call on it
            // throws inside the try below, and Download returns false.
            AxieAwgDuc axieAwgDuc = signalGenerator as AxieAwgDuc;

            // DownloadWaveform divides by PeakValue when it scales the samples, so a non-positive
            // peak is recalculated first.
            if (this.waveform.PeakValue <= 0)
            {
                this.waveform.CalculatePeakValue();
            }

            if (this.waveform.Rms <= 0)
            {
                this.waveform.CalculateRms();
            }

            bool isSucceed = false;
            try
            {
                if (this.waveform.IsSecure)
                {
                    if (!File.Exists(waveform.OutputFileName))
                    {
                        // An empty string is passed as the export argument. The same existence
                        // check is repeated afterwards because the export may still leave no file
                        // behind.
                        waveform.ExportToTempFile(string.Empty);
                    }

                    if (!File.Exists(waveform.OutputFileName))
                    {
                        // There should be a download cancel even if waveform .swfm is not exist. so returns false directly
                        return false;
                    }

                    // The file is held open for reading, with read sharing, for as long as the
                    // instrument download runs.
                    using (FileStream fileStream = File.Open(waveform.OutputFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        axieAwgDuc.Download(waveform.OutputFileName, this.InstrumentFileName);
                    }

                    isSucceed = true;
                }
                else
                {
                    // The && skips the markers when the waveform download fails or is cancelled.
                    isSucceed = this.DownloadWaveform(axieAwgDuc, downloader) && this.DownloadMarkers(axieAwgDuc, downloader);
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught and only its message is traced, so the caller sees
                // just a false result.
                Trace.Write(ex.Message);
            }

            return isSucceed;
        }

        private bool DownloadWaveform(
            SignalGenerator signalGenerator,
            FileDownloader downloader)
        {
            bool isSucceed = true;
            string filePath = this.InstrumentFileName;
            // The first block creates the instrument file with :MEM:DATA, and every later block
            // appends to it with :MEM:DATA:APP.
            string downloadStringBegin = ":MEM:DATA '" + filePath + "',";
            string downloadStringContinue = ":MEM:DATA:APP '" + filePath + "',";

            const int MaxBlockFormatSize = 2097152;  // Limit the block size sent to AWG once to avoid out of memory
            byte[] blockFormatBytes = new byte[waveform.ByteLength < MaxBlockFormatSize ? waveform.ByteLength : MaxBlockFormatSize];

            //// Multiply (1/peak) to avoid instant power much higher than the AWG output and leave some margin.
            double resetScalingParameter = waveform.ExtraScaling / waveform.PeakValue;

            lastReportPercentage = 0;
            bool isFirstLoop = true;
            long writtenByteCount = 0;
            Int16Sample int16Sample = new Int16Sample();
            // Because this is a do-while loop, a waveform with ByteLength 0 still sends one empty
            // :MEM:DATA block and then stops.
            do
            {
                string downloadString = isFirstLoop ? downloadStringBegin : downloadStringContinue;

                long remainingWrittenByteCount = waveform.ByteLength - writtenByteCount;
                // Only the last block gets a smaller array. For example, a ByteLength of 5000000
                // gives blocks of 2097152, 2097152 and 805696 bytes.
                byte[] blockFormatBytesTemp = blockFormatBytes.Length <= remainingWrittenByteCount ? blockFormatBytes : new byte[remainingWrittenByteCount];

                long maxSendWrittenByteCount = writtenByteCount + blockFormatBytesTemp.Length;
                // Shifting right by 2 turns byte counts into sample indexes. For example, after
                // the first full block the loop starts at sample 2097152 >> 2 = 524288.
                long writtenSampleCount = maxSendWrittenByteCount >> 2;
                int byteOffset = 0;
                for (long i = writtenByteCount >> 2; i < writtenSampleCount; i++)
                {
                    // Each component is scaled by ExtraScaling / PeakValue, multiplied by 32767
                    // and cast to short. It is then stored high byte first, so the pairs are
                    // big-endian.
                    int16Sample.Value = (short)(waveform[i].Real * resetScalingParameter * short.MaxValue);
                    blockFormatBytesTemp[byteOffset++] = int16Sample.HighByte;
                    blockFormatBytesTemp[byteOffset++] = int16Sample.LowByte;

                    int16Sample.Value = (short)(waveform[i].Imaginary * resetScalingParameter * short.MaxValue);
                    blockFormatBytesTemp[byteOffset++] = int16Sample.HighByte;
                    blockFormatBytesTemp[byteOffset++] = int16Sample.LowByte;
                }

                writtenByteCount += blockFormatBytesTemp.Length;

                signalGenerator.SendBlock(downloadString, blockFormatBytesTemp, 81920);

                if (downloader != null)
                {
                    double reportPercentage = (1.0 * writtenByteCount) / this.waveform.ByteLength;

                    // A report is made only when the fraction has grown by more than 0.05 since
                    // the last report. In the 5000000-byte example, 0.42, 0.84 and 1.0 are all
                    // reported.
                    if (reportPercentage - lastReportPercentage > 0.05)
                    {
                        lastReportPercentage = reportPercentage;
                        DownloadProgressReportEventArgs downloadProgressReportEventArgs = new DownloadProgressReportEventArgs(reportPercentage);
                        // A false return from the handler means cancel: the flag is set, the loop
                        // stops and the method returns false.
                        if (!downloader.OnDownloadProgressReport(this, downloadProgressReportEventArgs))
                        {
                            downloader.CurrentDownloadCanceled = true;
                            isSucceed = false;
                            break;
                        }
                    }
                }

                isFirstLoop = false;
            }
            while (writtenByteCount < waveform.ByteLength);

            return isSucceed;
        }

        private bool DownloadMarkers(
             SignalGenerator signalGenerator,
             FileDownloader downloader)
        {
            // A waveform without markers counts as a successful marker download.
            if (!waveform.HasMarkers)
            {
                // No Markers
                return true;
            }

            // The marker file uses only the text after the last colon of InstrumentFileName, so
            // "A:B" gives "B". An empty result fails the marker download.
            string fileName = string.IsNullOrEmpty(InstrumentFileName) ? string.Empty : this.InstrumentFileName.Split(':').LastOrDefault();
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            bool isSucceed = true;
            string markerFileName = "MKR1:" + fileName;
            string downloadStringBegin = ":MEM:DATA '" + markerFileName + "',";
            string downloadStringContinue = ":MEM:DATA:APP '" + markerFileName + "',";
            const int MaxBlockFormatSize = 2097152;  // Limit the block size sent to AWG once to avoid out of memory
            long byteLength = this.waveform.MarkerBytes.Length;
            byte[] blockFormatBytes = new byte[byteLength < MaxBlockFormatSize ? byteLength : MaxBlockFormatSize];

            lastReportPercentage = 0;
            int writtenByteCount = 0;
            bool isFirstLoop = true;
            do
            {
                string downloadString = isFirstLoop ? downloadStringBegin : downloadStringContinue;
                long remainingWrittenByteCount = byteLength - writtenByteCount;
                byte[] blockFormatBytesTemp = blockFormatBytes.Length <= remainingWrittenByteCount ? blockFormatBytes : new byte[remainingWrittenByteCount];

                // Marker bytes are copied unchanged from the current offset, with no scaling or
                // conversion.
                this.waveform.MarkerBytes.Read(writtenByteCount, blockFormatBytesTemp);
                writtenByteCount += blockFormatBytesTemp.Length;

                signalGenerator.SendBlock(downloadString, blockFormatBytesTemp, 81920);

                if (downloader != null)
                {
                    // This uses the same 5% reporting threshold and the same cancellation handling
                    // as the waveform loop.
                    double reportPercentage = (1.0 * writtenByteCount) / byteLength;
                    if (reportPercentage - lastReportPercentage > 0.05)
                    {
                        lastReportPercentage = reportPercentage;
                        DownloadProgressReportEventArgs downloadProgressReportEventArgs = new DownloadProgressReportEventArgs(reportPercentage);
                        if (!downloader.OnDownloadProgressReport(this, downloadProgressReportEventArgs))
                        {
                            downloader.CurrentDownloadCanceled = true;
                            isSucceed = false;
                            break;
                        }
                    }
                }

                isFirstLoop = false;
            }
            while (writtenByteCount < byteLength);

            return isSucceed;
        }
    }
}
