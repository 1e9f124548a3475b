using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SignalStudio.Hardware.Capture;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Interaction logic for AxieAwgDucPlaybackView.xaml
    /// </summary>
    public partial class AxieAwgDucPlaybackView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AxieAwgDucPlaybackView"/> class.
        /// </summary>
        public AxieAwgDucPlaybackView()
        {
            // Loads the XAML layout; the class adds no behavior of its own.
            this.InitializeComponent();
        }
    }
}
