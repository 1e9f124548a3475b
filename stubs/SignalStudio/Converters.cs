// A stand-in for the Signal Studio host framework: the converters that format a setting's value.
namespace SignalStudio
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// The number of decimals a converter shows.
    /// </summary>
    public abstract class Digit
    {
        /// <summary>
        /// Gets the number of decimals.
        /// </summary>
        public abstract int Count { get; }

        /// <summary>
        /// No decimals.
        /// </summary>
        public class D0 : Digit
        {
            /// <inheritdoc/>
            public override int Count
            {
                get { return 0; }
            }
        }

        /// <summary>
        /// Three decimals.
        /// </summary>
        public class D3 : Digit
        {
            /// <inheritdoc/>
            public override int Count
            {
                get { return 3; }
            }
        }
    }

    /// <summary>
    /// Formats a double with an SI prefix and a unit, e.g. "10 MHz".
    /// </summary>
    public abstract class UnitConverter : TypeConverter
    {
        private static readonly string[] Prefixes = { "p", "n", "\u00b5", "m", string.Empty, "k", "M", "G" };
        private readonly string unit;
        private readonly int digits;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitConverter"/> class.
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <param name="digits">The number of decimals, or -1 for as many as needed.</param>
        protected UnitConverter(string unit, int digits)
        {
            this.unit = unit;
            this.digits = digits;
        }

        /// <inheritdoc/>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string) || !(value is double))
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            double number = (double)value;
            int exponent = number == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(number)) / 3) * 3;
            exponent = exponent.Clip(-12, 9);
            string scaled = (number / Math.Pow(10, exponent)).ToString(this.digits < 0 ? "G6" : "F" + this.digits, culture ?? CultureInfo.InvariantCulture);
            return scaled + " " + Prefixes[(exponent + 12) / 3] + this.unit;
        }
    }

    /// <summary>
    /// Formats a frequency.
    /// </summary>
    public class Frequency : UnitConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Frequency"/> class.
        /// </summary>
        public Frequency()
            : this(-1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Frequency"/> class.
        /// </summary>
        /// <param name="digits">The number of decimals.</param>
        protected Frequency(int digits)
            : base("Hz", digits)
        {
        }
    }

    /// <summary>
    /// Formats a frequency with a fixed number of decimals.
    /// </summary>
    /// <typeparam name="TDigits">The number of decimals.</typeparam>
    public class Frequency<TDigits> : Frequency
        where TDigits : Digit, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Frequency{TDigits}"/> class.
        /// </summary>
        public Frequency()
            : base(new TDigits().Count)
        {
        }
    }

    /// <summary>
    /// Formats a voltage with a fixed number of decimals.
    /// </summary>
    /// <typeparam name="TDigits">The number of decimals.</typeparam>
    public class Voltage<TDigits> : UnitConverter
        where TDigits : Digit, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Voltage{TDigits}"/> class.
        /// </summary>
        public Voltage()
            : base("V", new TDigits().Count)
        {
        }
    }

    /// <summary>
    /// Formats a short time.
    /// </summary>
    public class ShortTime : UnitConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShortTime"/> class.
        /// </summary>
        public ShortTime()
            : base("s", -1)
        {
        }
    }
}
