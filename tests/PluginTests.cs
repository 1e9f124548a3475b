/*
 * Checks that a MEF container over the plug-in assembly exports one playback model named
 * AxieAwgDuc, with its display name and a single AxieAwgDucModel sub-model. It also checks that
 * the AxieAwgDuc driver is exported as an Instrument.
 */
namespace SignalStudio.Tests
{
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using SignalStudio.Hardware.Playback;
    using Xunit;

    public class PluginTests
    {
        [Fact]
        public void HostFindsPlaybackModelAndDriverInPluginAssembly()
        {
            using (CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(AxieAwgDuc).Assembly)))
            {
                // Single throws if no model or more than one model has this name.
                PlaybackModel playback = container.GetExportedValues<PlaybackModel>().Single(x => x.Name == "AxieAwgDuc");
                Assert.Equal("M8190A DUC", playback.DisplayName);
                Assert.IsType<AxieAwgDucModel>(playback.SubModels().Single());
                Assert.Contains(container.GetExportedValues<Instrument>(), x => x is AxieAwgDuc);
            }
        }
    }
}
