namespace SignalStudio.Example
{
    using System;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using SignalStudio.Engine;
    using SignalStudio.Hardware.Playback;

    /// <summary>
    /// The host's part: composes the plug-in, connects to the M8190A and plays a tone and a waveform file.
    /// Usage: AxieAwgDucExample ADDRESS [waveform.csv]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Composes the plug-in as the host does: its drivers go into the application's instrument service,
        /// and its playback model named "AxieAwgDuc" joins the application.
        /// </summary>
        /// <param name="container">The MEF container of the plug-in.</param>
        /// <param name="application">The application.</param>
        /// <returns>The playback model.</returns>
        public static AxieAwgDucPlaybackModel LoadPlugin(CompositionContainer container, ApplicationBase application)
        {
            InstrumentService instrumentService = new InstrumentService();
            container.ComposeParts(instrumentService);
            application.AddService(instrumentService);
            application.AddService(new ExportServiceBase());
            application.AddService(new WaveformReader());
            PlaybackModel playbackModel = container.GetExportedValues<PlaybackModel>().Single(x => x.Name == "AxieAwgDuc");
            playbackModel.Parent = application;
            return (AxieAwgDucPlaybackModel)playbackModel;
        }

        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">The instrument address and an optional waveform file.</param>
        /// <returns>0 when the channel runs.</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: AxieAwgDucExample TCPIP0::localhost::5025::SOCKET [waveform.csv]");
                return 2;
            }

            try
            {
                using (CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(AxieAwgDuc).Assembly)))
                {
                    AxieAwgDucPlaybackModel playbackModel = LoadPlugin(container, new ApplicationBase());
                    AxieAwgDucModel model = playbackModel.AxieAwgDucModel;
                    model.Address = args[0];
                    if (!playbackModel.Connect())
                    {
                        Console.Error.WriteLine("Not connected: " + args[0]);
                        return 1;
                    }

                    Console.WriteLine("Connected: " + model.Identity);
                    Console.WriteLine("Options: " + model.Driver.HardwareResource.Options + "; extended: " + playbackModel.GetExtOptions());

                    model.OversamplingRatio = 20;
                    playbackModel.Couple(model.OversamplingRatioSetting);
                    Console.WriteLine("OSR {0}: baseband {1} Sa/s, sample frequency {2} Sa/s", model.OversamplingRatio, model.BasebandSampleRate, model.InternalSampleFrequency);

                    PlaybackViewModel viewModel = (PlaybackViewModel)playbackModel.CreateViewModel();
                    Complex[] tone = Enumerable.Range(0, 200).Select(i => new Complex(Math.Cos(Math.PI * i / 10), Math.Sin(Math.PI * i / 10))).ToArray();
                    bool running = viewModel.DownloadMatlabWaveform(tone);
                    Console.WriteLine("Tone of {0} samples: channel running: {1}", tone.Length, running);

                    if (args.Length > 1)
                    {
                        running = viewModel.DownloadFile(args[1]);
                        Console.WriteLine("File {0}: channel running: {1}", args[1], running);
                    }

                    playbackModel.Disconnect();
                    Console.WriteLine("Disconnected.");
                    return running ? 0 : 1;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
