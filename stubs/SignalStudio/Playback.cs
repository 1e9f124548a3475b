// A stand-in for the Signal Studio host framework: playback devices, their connection and view model.
namespace SignalStudio.Hardware
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The services that one playback uses, e.g. the connected driver; disposing it disposes them.
    /// </summary>
    public class Connection : IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Adds a service.
        /// </summary>
        /// <param name="type">The type it is asked for by.</param>
        /// <param name="service">The service.</param>
        public void AddService(Type type, object service)
        {
            this.services[type] = service;
        }

        /// <summary>
        /// Gets a service.
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <returns>The service, else null.</returns>
        public T Get<T>() where T : class
        {
            object service;
            return this.services.TryGetValue(typeof(T), out service) ? service as T : null;
        }

        /// <summary>
        /// Disposes the services.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable service in this.services.Values.OfType<IDisposable>())
            {
                service.Dispose();
            }
        }
    }
}

namespace SignalStudio.Hardware.Capture
{
    /// <summary>
    /// The model of a signal analyzer that captures the played signal.
    /// </summary>
    public class CaptureModel : Model
    {
        /// <summary>
        /// Gets or sets the center frequency.
        /// </summary>
        public double Frequency { get; set; }
    }
}

namespace SignalStudio.Hardware.Playback
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using SignalStudio.Hardware.Capture;

    /// <summary>
    /// A playback device as the host drives it.
    /// </summary>
    public abstract class PlaybackModel : Model
    {
        /// <summary>
        /// The level of a check's message.
        /// </summary>
        public enum ErrorLevel
        {
            Warning = 0,
            Error
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name shown.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the place among the playback devices.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the spectrum is mirrored.
        /// </summary>
        public bool MirrorSpectrumEnabled { get; set; }

        /// <summary>Gets or sets the carrier frequency.</summary>
        public abstract double Frequency { get; set; }

        /// <summary>Gets or sets the amplitude.</summary>
        public abstract double Amplitude { get; set; }

        /// <summary>Gets or sets the voltage.</summary>
        public abstract double Voltage { get; set; }

        /// <summary>Gets or sets the sample clock.</summary>
        public abstract double SampleClock { get; set; }

        /// <summary>Gets or sets the waveform bandwidth.</summary>
        public abstract double WaveformBandwidth { get; set; }

        /// <summary>Gets or sets a value indicating whether the output is on.</summary>
        public abstract bool RFOutputEnabled { get; set; }

        /// <summary>Gets or sets the driver.</summary>
        public abstract Instrument Driver { get; set; }

        /// <summary>Gets a value indicating whether it is connected.</summary>
        public abstract bool IsConnected { get; }

        /// <summary>Gets a value indicating whether it is driven by SCPI.</summary>
        public abstract bool IsScpi { get; }

        /// <summary>Gets the frequency setting.</summary>
        /// <returns>The setting.</returns>
        public abstract DoubleSetting GetFrequencySetting();

        /// <summary>Returns whether the amplitude is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportAmplitude();

        /// <summary>Returns whether the voltage is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportVoltage();

        /// <summary>Returns whether the power sweep is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportPowerSweep();

        /// <summary>Returns whether the power servo is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportPowerServo();

        /// <summary>Returns whether burst shape masking is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportBurstShapeMasking();

        /// <summary>Returns whether envelope tracking is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportEnvelopeTracking();

        /// <summary>Returns whether realtime is supported.</summary>
        /// <returns>True if it is.</returns>
        public abstract bool CanSupportRealtime();

        /// <summary>Gets the instrument models.</summary>
        /// <returns>The models.</returns>
        public abstract IEnumerable<InstrumentModel> SubModels();

        /// <summary>Creates the view model.</summary>
        /// <returns>The view model.</returns>
        public abstract object CreateViewModel();

        /// <summary>Copies the settings to another instrument model.</summary>
        /// <param name="dest">The destination.</param>
        public abstract void UpdateToModel(InstrumentModel dest);

        /// <summary>Builds a connection.</summary>
        /// <param name="connection">The connection, or null for a new one.</param>
        /// <returns>The connection.</returns>
        public abstract Connection Build(Connection connection);

        /// <summary>Connects.</summary>
        /// <param name="connection">The connection.</param>
        /// <returns>True if connected.</returns>
        public abstract bool Connect(Connection connection = null);

        /// <summary>Disconnects.</summary>
        /// <param name="connection">The connection.</param>
        public abstract void Disconnect(Connection connection = null);

        /// <summary>Prepares to play.</summary>
        /// <param name="connection">The connection.</param>
        public abstract void Prepare(Connection connection);

        /// <summary>Downloads IQ samples and plays them.</summary>
        /// <param name="iqWaveform">The samples.</param>
        /// <param name="instrumentFileName">The name on the instrument.</param>
        /// <returns>True if it plays.</returns>
        public abstract bool Download(Complex[] iqWaveform, string instrumentFileName);

        /// <summary>Downloads a waveform file and plays it.</summary>
        /// <param name="pcFileName">The file.</param>
        /// <param name="instrumentFileName">The name on the instrument.</param>
        /// <returns>True if it plays.</returns>
        public abstract bool Download(string pcFileName, string instrumentFileName);

        /// <summary>Plays the downloaded waveform.</summary>
        /// <param name="connection">The connection.</param>
        /// <param name="rms">The waveform's RMS.</param>
        /// <returns>True if it plays.</returns>
        public abstract bool Play(Connection connection, double rms);

        /// <summary>Creates the downloader.</summary>
        /// <returns>The downloader.</returns>
        public abstract IQDownloader CreateDownloader();

        /// <summary>Sends the voltage.</summary>
        /// <param name="connection">The connection.</param>
        public abstract void SendVoltage(Connection connection);

        /// <summary>Gets the extended options.</summary>
        /// <returns>The options.</returns>
        public abstract string GetExtOptions();

        /// <summary>Checks the playback against a capture.</summary>
        /// <param name="capture">The capture model.</param>
        /// <returns>The message, or empty.</returns>
        public abstract string CheckError(CaptureModel capture);

        /// <summary>
        /// Creates the setting that holds a child model; this model becomes the child's parent.
        /// </summary>
        /// <typeparam name="TOwner">The owner type.</typeparam>
        /// <typeparam name="TModel">The child model type.</typeparam>
        /// <param name="property">The property that exposes the child.</param>
        /// <returns>The setting.</returns>
        protected Setting<TModel> CreateModelSetting<TOwner, TModel>(Expression<Func<TOwner, TModel>> property)
            where TModel : Model
        {
            return new ModelSetting<TModel>(this, ((MemberExpression)property.Body).Member.Name);
        }
    }

    /// <summary>
    /// Downloads an IQ waveform to a playback device.
    /// </summary>
    public abstract class IQDownloader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IQDownloader"/> class.
        /// </summary>
        /// <param name="exportService">The export service.</param>
        protected IQDownloader(ExportServiceBase exportService)
        {
            this.ExportService = exportService;
        }

        /// <summary>Gets the export service.</summary>
        public ExportServiceBase ExportService { get; private set; }

        /// <summary>Gets or sets the waveform.</summary>
        public SmallWaveform64 Waveform { get; set; }

        /// <summary>Gets or sets a value indicating whether the spectrum is mirrored.</summary>
        public bool MirrorSpectrumEnabled { get; set; }

        /// <summary>Gets or sets a value indicating whether the waveform is selected after the download.</summary>
        public bool SelectedAfterDownload { get; set; }

        /// <summary>Gets or sets the log.</summary>
        public Log Log { get; set; }

        /// <summary>Runs the download.</summary>
        /// <param name="connection">The connection.</param>
        public abstract void Run(Connection connection = null);
    }

    /// <summary>
    /// The view model of a playback view. The host's file dialog and MATLAB session are not here,
    /// so its two download actions take the file name or the IQ samples.
    /// </summary>
    public class PlaybackViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlaybackViewModel"/> class.
        /// </summary>
        /// <param name="playbackModel">The playback model.</param>
        public PlaybackViewModel(PlaybackModel playbackModel)
        {
            this.PlaybackModel = playbackModel;
        }

        /// <summary>Gets the playback model.</summary>
        public PlaybackModel PlaybackModel { get; private set; }

        /// <summary>Gets what the property grid shows: the playback model's instrument model.</summary>
        public object PropertyGridViewModel
        {
            get { return this.PlaybackModel.SubModels().FirstOrDefault(); }
        }

        /// <summary>
        /// "Download File": downloads a waveform file from the PC and plays it.
        /// </summary>
        /// <param name="pcFileName">The file that the file dialog chose.</param>
        /// <returns>True if it plays.</returns>
        public bool DownloadFile(string pcFileName)
        {
            return this.PlaybackModel.Download(pcFileName, Path.GetFileNameWithoutExtension(pcFileName));
        }

        /// <summary>
        /// "Download MATLAB Waveform": downloads the IQ samples that MATLAB holds and plays them.
        /// </summary>
        /// <param name="iqWaveform">The samples.</param>
        /// <returns>True if it plays.</returns>
        public bool DownloadMatlabWaveform(Complex[] iqWaveform)
        {
            return this.PlaybackModel.Download(iqWaveform, "MatlabWaveform");
        }
    }
}
