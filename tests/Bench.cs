/*
 * Starts an M8190AServer, loads the plug-in from a MEF catalog of the driver's assembly through
 * the example program's loader, points the model at that server and, unless told not to, connects.
 * Dispose tears these down in reverse order, so every test gets its own server and container.
 */
namespace SignalStudio.Tests
{
    using System;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using M8190A;
    using SignalStudio.Hardware.Playback;
    using Xunit;

    /// <summary>
    /// The plug-in loaded as the example host loads it, addressed to an instrument stand-in on a free loopback port.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        public Bench(string options = M8190AServer.DefaultOptions, string firmware = "5.5.0.0", bool connect = true)
        {
            // Port 0 lets the system choose a free port.
            this.Instrument = new M8190AServer(0, options, firmware);
            this.Instrument.Start();
            this.Container = new CompositionContainer(new AssemblyCatalog(typeof(AxieAwgDuc).Assembly));
            this.App = new ApplicationBase();
            this.Playback = Example.Program.LoadPlugin(this.Container, this.App);
            this.Model.Address = this.Instrument.Address;
            if (connect)
            {
                // Because the connection is asserted here, tests that expect Connect to fail must
                // pass connect: false.
                Assert.True(this.Playback.Connect());
            }
        }

        public M8190AServer Instrument { get; }

        public CompositionContainer Container { get; }

        public ApplicationBase App { get; }

        public AxieAwgDucPlaybackModel Playback { get; }

        public AxieAwgDucModel Model => this.Playback.AxieAwgDucModel;

        public static Complex[] Tone(int length)
        {
            // Gives a unit-magnitude complex tone with a ten-sample period: sample 0 is (1, 0) and
            // sample 5 is (-1, about 0).
            return Enumerable.Range(0, length).Select(i => new Complex(Math.Cos(2 * Math.PI * i / 10), Math.Sin(2 * Math.PI * i / 10))).ToArray();
        }

        public void Dispose()
        {
            this.Playback.Disconnect();
            this.Instrument.Stop();
            this.Container.Dispose();
        }
    }
}
