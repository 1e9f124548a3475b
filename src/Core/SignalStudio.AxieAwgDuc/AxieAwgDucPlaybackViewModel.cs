using SignalStudio.Hardware.Playback;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// The view model of AxieAwgDucPlaybackView.
    /// </summary>
    public class AxieAwgDucPlaybackViewModel : PlaybackViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AxieAwgDucPlaybackViewModel"/> class.
        /// </summary>
        /// <param name="playbackModel">The connectionModel.</param>
        public AxieAwgDucPlaybackViewModel(PlaybackModel playbackModel)
            : base(playbackModel)
        {
        }
    }
}
