// A stand-in for the Signal Studio host framework: the signal engine blocks the plug-in uses.
namespace SignalStudio.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Oversamples a waveform by an integer ratio, by linear interpolation between the samples of the periodic waveform.
    /// </summary>
    public class Resampler
    {
        private readonly int ratio;

        /// <summary>
        /// Initializes a new instance of the <see cref="Resampler"/> class.
        /// </summary>
        /// <param name="ratio">The oversampling ratio.</param>
        /// <param name="filterLength">The interpolation filter length; -1 for the default, which here is linear interpolation.</param>
        public Resampler(int ratio, int filterLength)
        {
            this.ratio = ratio;
        }

        /// <summary>
        /// Gets or sets the input.
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// Gets the output: ratio times the samples, at ratio times the sample rate.
        /// </summary>
        public SmallWaveform64 Output { get; private set; }

        /// <summary>
        /// Runs the block.
        /// </summary>
        /// <param name="context">The engine context; not used here.</param>
        public void Run(object context)
        {
            long length = this.Input.Length;
            Complex[] output = new Complex[length * this.ratio];
            for (long i = 0; i < output.Length; i++)
            {
                Complex from = this.Input[i / this.ratio];
                Complex to = this.Input[((i / this.ratio) + 1) % length];
                double t = (double)(i % this.ratio) / this.ratio;
                output[i] = new Complex(from.Real + ((to.Real - from.Real) * t), from.Imaginary + ((to.Imaginary - from.Imaginary) * t));
            }

            this.Output = new SmallWaveform64(output) { SampleRate = this.Input.SampleRate * this.ratio };
        }
    }

    /// <summary>
    /// Reads a waveform file: a text file of "I,Q" lines, as MATLAB's writematrix writes them.
    /// </summary>
    public class WaveformReader
    {
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets the waveform read.
        /// </summary>
        public SmallWaveform64 Output { get; private set; }

        /// <summary>
        /// Runs the block.
        /// </summary>
        /// <param name="context">The engine context; not used here.</param>
        public void Run(object context)
        {
            List<Complex> samples = new List<Complex>();
            foreach (string line in File.ReadLines(this.FileName))
            {
                string[] fields = line.Split(new[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0)
                {
                    samples.Add(new Complex(double.Parse(fields[0], CultureInfo.InvariantCulture), fields.Length > 1 ? double.Parse(fields[1], CultureInfo.InvariantCulture) : 0));
                }
            }

            this.Output = new SmallWaveform64(samples.ToArray()) { WaveformName = Path.GetFileNameWithoutExtension(this.FileName) };
        }
    }
}
