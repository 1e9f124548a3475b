// A stand-in for the Signal Studio host framework: IQ waveforms, their export and download items.
namespace SignalStudio
{
    using System;
    using System.IO;
    using System.Linq;
    using SignalStudio.Interop;

    /// <summary>
    /// A complex IQ sample.
    /// </summary>
    public struct Complex
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Complex"/> struct.
        /// </summary>
        /// <param name="real">The in-phase part.</param>
        /// <param name="imaginary">The quadrature part.</param>
        public Complex(double real, double imaginary)
        {
            this.Real = real;
            this.Imaginary = imaginary;
        }

        /// <summary>
        /// Gets the in-phase part.
        /// </summary>
        public double Real { get; }

        /// <summary>
        /// Gets the quadrature part.
        /// </summary>
        public double Imaginary { get; }
    }

    /// <summary>
    /// One marker of a waveform: a bit per sample.
    /// </summary>
    public class MarkerBit
    {
        private readonly byte[] bits;

        /// <summary>
        /// Initializes a new instance of the <see cref="MarkerBit"/> class.
        /// </summary>
        /// <param name="length">The number of samples.</param>
        public MarkerBit(long length)
        {
            this.bits = new byte[length];
        }

        /// <summary>
        /// Gets or sets the bit of a sample, 0 or 1.
        /// </summary>
        /// <param name="index">The sample.</param>
        /// <returns>The bit.</returns>
        public int this[long index]
        {
            get { return this.bits[index]; }
            set { this.bits[index] = (byte)(value != 0 ? 1 : 0); }
        }
    }

    /// <summary>
    /// The markers of a waveform as bytes, a byte per sample with marker n in bit n.
    /// </summary>
    public class MarkerBytes
    {
        private readonly byte[] bytes;

        /// <summary>
        /// Initializes a new instance of the <see cref="MarkerBytes"/> class.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public MarkerBytes(byte[] bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>
        /// Gets the number of bytes.
        /// </summary>
        public long Length
        {
            get { return this.bytes.Length; }
        }

        /// <summary>
        /// Copies bytes from an offset into a buffer, as many as it holds.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="buffer">The buffer.</param>
        public void Read(long offset, byte[] buffer)
        {
            Array.Copy(this.bytes, offset, buffer, 0, buffer.Length);
        }
    }

    /// <summary>
    /// An IQ waveform with its markers.
    /// </summary>
    public class Waveform
    {
        private readonly Complex[] samples;

        /// <summary>
        /// Initializes a new instance of the <see cref="Waveform"/> class.
        /// </summary>
        /// <param name="samples">The samples.</param>
        protected Waveform(Complex[] samples)
        {
            this.samples = samples;
            this.MarkerBits = new[] { new MarkerBit(samples.Length), new MarkerBit(samples.Length) };
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string WaveformName { get; set; }

        /// <summary>
        /// Gets or sets the sample rate.
        /// </summary>
        public double SampleRate { get; set; }

        /// <summary>
        /// Gets or sets what the waveform holds, as the host describes it.
        /// </summary>
        public object Feature { get; set; }

        /// <summary>
        /// Gets the peak magnitude; 0 until calculated.
        /// </summary>
        public double PeakValue { get; private set; }

        /// <summary>
        /// Gets the RMS magnitude; 0 until calculated.
        /// </summary>
        public double Rms { get; private set; }

        /// <summary>
        /// Gets or sets a scaling applied on export.
        /// </summary>
        public double ExtraScaling { get; set; } = 1;

        /// <summary>
        /// Gets the file that the waveform was exported to.
        /// </summary>
        public string OutputFileName { get; private set; }

        /// <summary>
        /// Gets the markers.
        /// </summary>
        public MarkerBit[] MarkerBits { get; private set; }

        /// <summary>
        /// Gets the number of samples.
        /// </summary>
        public long Length
        {
            get { return this.samples.Length; }
        }

        /// <summary>
        /// Gets the number of bytes of the samples as 16-bit I/Q pairs.
        /// </summary>
        public long ByteLength
        {
            get { return this.Length * 4; }
        }

        /// <summary>
        /// Gets a value indicating whether any marker bit is set.
        /// </summary>
        public bool HasMarkers
        {
            get { return Enumerable.Range(0, (int)this.Length).Any(i => this.MarkerBits.Any(m => m[i] != 0)); }
        }

        /// <summary>
        /// Gets the markers as bytes.
        /// </summary>
        public MarkerBytes MarkerBytes
        {
            get { return new MarkerBytes(Enumerable.Range(0, (int)this.Length).Select(i => (byte)(this.MarkerBits[0][i] | (this.MarkerBits[1][i] << 1))).ToArray()); }
        }

        /// <summary>
        /// Gets a value indicating whether the waveform is exported through an export service.
        /// </summary>
        public bool IsSecure
        {
            get { return this.ExportService != null; }
        }

        /// <summary>
        /// Gets the export service.
        /// </summary>
        public ExportServiceBase ExportService { get; private set; }

        /// <summary>
        /// Gets a sample.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The sample.</returns>
        public Complex this[long index]
        {
            get { return this.samples[index]; }
        }

        /// <summary>
        /// Attaches the export service.
        /// </summary>
        /// <param name="exportService">The service.</param>
        public void UpdateExportService(ExportServiceBase exportService)
        {
            this.ExportService = exportService;
        }

        /// <summary>
        /// Calculates the peak magnitude.
        /// </summary>
        public void CalculatePeakValue()
        {
            this.PeakValue = this.samples.Select(Magnitude).DefaultIfEmpty().Max();
        }

        /// <summary>
        /// Calculates the RMS magnitude.
        /// </summary>
        public void CalculateRms()
        {
            this.Rms = Math.Sqrt(this.samples.Select(x => Magnitude(x) * Magnitude(x)).DefaultIfEmpty().Average());
        }

        /// <summary>
        /// Exports the waveform into a file in the temp folder through the export service.
        /// </summary>
        /// <param name="prefix">A prefix of the file name.</param>
        public void ExportToTempFile(string prefix)
        {
            string fileName = Path.Combine(Path.GetTempPath(), prefix + this.WaveformName + ".bin");
            this.ExportService.Export(this, fileName);
            this.OutputFileName = fileName;
        }

        private static double Magnitude(Complex sample)
        {
            return Math.Sqrt((sample.Real * sample.Real) + (sample.Imaginary * sample.Imaginary));
        }
    }

    /// <summary>
    /// A waveform held in memory.
    /// </summary>
    public class SmallWaveform64 : Waveform
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SmallWaveform64"/> class.
        /// </summary>
        /// <param name="samples">The samples.</param>
        public SmallWaveform64(Complex[] samples)
            : base(samples)
        {
        }
    }

    /// <summary>
    /// Exports waveforms into files: I/Q as big-endian 16-bit pairs, scaled by 1/peak.
    /// </summary>
    public class ExportServiceBase
    {
        /// <summary>
        /// Exports a waveform.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        /// <param name="fileName">The file.</param>
        public virtual void Export(Waveform waveform, string fileName)
        {
            if (waveform.PeakValue <= 0)
            {
                waveform.CalculatePeakValue();
            }

            double scaling = waveform.PeakValue > 0 ? waveform.ExtraScaling / waveform.PeakValue * short.MaxValue : 0;
            byte[] bytes = new byte[waveform.ByteLength];
            Int16Sample sample = new Int16Sample();
            for (long i = 0; i < waveform.Length; i++)
            {
                sample.Value = (short)(waveform[i].Real * scaling);
                bytes[4 * i] = sample.HighByte;
                bytes[(4 * i) + 1] = sample.LowByte;
                sample.Value = (short)(waveform[i].Imaginary * scaling);
                bytes[(4 * i) + 2] = sample.HighByte;
                bytes[(4 * i) + 3] = sample.LowByte;
            }

            File.WriteAllBytes(fileName, bytes);
        }
    }

    /// <summary>
    /// The progress of a download.
    /// </summary>
    public class DownloadProgressReportEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadProgressReportEventArgs"/> class.
        /// </summary>
        /// <param name="percentage">The part done, 0 to 1.</param>
        public DownloadProgressReportEventArgs(double percentage)
        {
            this.Percentage = percentage;
        }

        /// <summary>
        /// Gets the part done, 0 to 1.
        /// </summary>
        public double Percentage { get; private set; }
    }

    /// <summary>
    /// An item of the host's download queue.
    /// </summary>
    public abstract class DownloadItem
    {
        /// <summary>
        /// Gets or sets the PC file.
        /// </summary>
        public virtual string PCFileName { get; protected set; }

        /// <summary>
        /// Gets or sets the mass storage of the instrument file.
        /// </summary>
        public string Msus { get; set; }

        /// <summary>
        /// Gets the instrument file, MSUS:name; empty without a name.
        /// </summary>
        public string InstrumentFileName { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument file name goes without its directory.
        /// </summary>
        public bool InstrumentFileNameOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the waveform is selected after the download.
        /// </summary>
        public bool SelectedAfterDownload { get; set; }

        /// <summary>
        /// Initializes the item before it is queued.
        /// </summary>
        public abstract void Initialize();

        /// <summary>
        /// Downloads the item.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="downloader">The downloader.</param>
        /// <returns>True if it succeeded.</returns>
        public abstract bool Download(SignalGenerator signalGenerator, FileDownloader downloader);

        /// <summary>
        /// Sets the instrument file from a name.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void UpdateInstrumentFileName(string name)
        {
            this.InstrumentFileName = string.IsNullOrEmpty(name) ? string.Empty : this.Msus + ":" + name;
        }
    }

    /// <summary>
    /// Downloads the items of the host's download queue.
    /// </summary>
    public abstract class FileDownloader
    {
        /// <summary>
        /// Gets or sets a value indicating whether the current download was canceled.
        /// </summary>
        public bool CurrentDownloadCanceled { get; set; }

        /// <summary>
        /// Downloads an item.
        /// </summary>
        /// <param name="signalGenerator">The signal generator.</param>
        /// <param name="item">The item.</param>
        public abstract void Download(SignalGenerator signalGenerator, DownloadItem item);

        /// <summary>
        /// Reports progress; the host's queue cancels by returning false, which nothing here does.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="e">The progress.</param>
        /// <returns>True to go on.</returns>
        public bool OnDownloadProgressReport(DownloadItem item, DownloadProgressReportEventArgs e)
        {
            return true;
        }
    }
}

namespace SignalStudio.Interop
{
    /// <summary>
    /// A 16-bit sample and its bytes.
    /// </summary>
    public struct Int16Sample
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public short Value { get; set; }

        /// <summary>
        /// Gets the high byte.
        /// </summary>
        public byte HighByte
        {
            get { return (byte)(this.Value >> 8); }
        }

        /// <summary>
        /// Gets the low byte.
        /// </summary>
        public byte LowByte
        {
            get { return (byte)this.Value; }
        }
    }
}
