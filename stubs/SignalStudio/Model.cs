// A stand-in for the Signal Studio host framework: models, the application and small helpers.
namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// The channels of an instrument.
    /// </summary>
    public enum Channel
    {
        Channel1 = 0,
        Channel2
    }

    /// <summary>
    /// The instrument models known to the host.
    /// </summary>
    public enum InstrumentModelNumber
    {
        Unknown = 0,
        M8190A
    }

    /// <summary>
    /// A node of the host's model tree.
    /// </summary>
    public class Model
    {
        /// <summary>
        /// Gets or sets the model that holds this one.
        /// </summary>
        public Model Parent { get; set; }

        /// <summary>
        /// Begins the host's edit transaction of a method call; disposing the result ends it.
        /// </summary>
        /// <param name="method">The method that edits.</param>
        /// <param name="arguments">Its arguments.</param>
        /// <returns>The transaction.</returns>
        public IDisposable BeginEdit(MethodBase method, params object[] arguments)
        {
            return new EditTransaction();
        }

        /// <summary>
        /// Applies the coupling rules after a setting is changed.
        /// </summary>
        /// <param name="currentSetting">The changed setting.</param>
        public virtual void Couple(Setting currentSetting)
        {
        }

        private sealed class EditTransaction : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// The host application: the root model, holding the log and the host's services.
    /// </summary>
    public class ApplicationBase : Model
    {
        private readonly List<object> services = new List<object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationBase"/> class.
        /// </summary>
        public ApplicationBase()
        {
            this.AddService(this.Log);
        }

        /// <summary>
        /// Gets the application log.
        /// </summary>
        public Log Log { get; } = new Log();

        /// <summary>
        /// Gets the services.
        /// </summary>
        public IEnumerable<object> Services
        {
            get { return this.services; }
        }

        /// <summary>
        /// Adds a service.
        /// </summary>
        /// <param name="service">The service.</param>
        public void AddService(object service)
        {
            this.services.Add(service);
        }
    }

    /// <summary>
    /// Extension methods of the host framework.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Gets the first of the model and its ancestors that is a <typeparamref name="T"/>,
        /// or a service of that type held by an application among them.
        /// </summary>
        /// <typeparam name="T">The type asked for.</typeparam>
        /// <param name="model">The model; may be null.</param>
        /// <returns>The model or service found, else null.</returns>
        public static T Get<T>(this Model model) where T : class
        {
            for (Model current = model; current != null; current = current.Parent)
            {
                T found = current as T ?? (current as ApplicationBase)?.Services.OfType<T>().FirstOrDefault();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the first of the model and its ancestors that is a <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The model type.</typeparam>
        /// <param name="model">The model.</param>
        /// <returns>The ancestor, else null.</returns>
        public static T Ancestor<T>(this Model model) where T : Model
        {
            for (Model current = model; current != null; current = current.Parent)
            {
                if (current is T found)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Parses an instrument's integer answer such as "+1\n".
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>The integer.</returns>
        public static int ToInt32(this string text)
        {
            return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clips a value into a range.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <returns>The clipped value.</returns>
        public static int Clip(this int value, int minimum, int maximum)
        {
            return Math.Min(Math.Max(value, minimum), maximum);
        }

        /// <summary>
        /// Gets the model that a property grid's converter works for.
        /// </summary>
        /// <typeparam name="T">The model type.</typeparam>
        /// <param name="context">The context.</param>
        /// <returns>The model, else null.</returns>
        public static T Model<T>(this ITypeDescriptorContext context) where T : class
        {
            return context?.Instance as T;
        }
    }

    /// <summary>
    /// Null-safe calls.
    /// </summary>
    public static class NullChecks
    {
        /// <summary>
        /// Calls the action when the value is not null.
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="value">The value.</param>
        /// <param name="action">The action.</param>
        public static void Do<T>(T value, Action<T> action) where T : class
        {
            if (value != null)
            {
                action(value);
            }
        }
    }

    /// <summary>
    /// Static helpers.
    /// </summary>
    public static class StaticMethods
    {
        /// <summary>
        /// Compares two dotted numeric versions part by part; a missing part counts as 0.
        /// </summary>
        /// <param name="version1">The first version.</param>
        /// <param name="version2">The second version.</param>
        /// <param name="throwOnError">Whether a part that is not a number throws; else it counts as 0.</param>
        /// <returns>Less than 0, 0 or more than 0 as the first version is lower, equal or higher.</returns>
        public static int CompareVersion(string version1, string version2, bool throwOnError)
        {
            string[] parts1 = version1.Split('.');
            string[] parts2 = version2.Split('.');
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                int compare = Part(parts1, i, throwOnError).CompareTo(Part(parts2, i, throwOnError));
                if (compare != 0)
                {
                    return compare;
                }
            }

            return 0;
        }

        private static int Part(string[] parts, int index, bool throwOnError)
        {
            int value;
            if (index >= parts.Length)
            {
                return 0;
            }

            if (int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            if (throwOnError)
            {
                throw new FormatException("Not a version part: " + parts[index]);
            }

            return 0;
        }
    }

    /// <summary>
    /// Facts about instrument model numbers.
    /// </summary>
    public static class ModelNumberInfo
    {
        /// <summary>
        /// Returns whether the model number is an AXIe AWG (M819x).
        /// </summary>
        /// <param name="modelNumber">The model number.</param>
        /// <returns>True for an AXIe AWG.</returns>
        public static bool IsAxieAwg(string modelNumber)
        {
            return modelNumber != null && modelNumber.StartsWith("M819", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Thrown when an instrument cannot serve the model.
    /// </summary>
    public class InvalidInstrumentException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidInstrumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidInstrumentException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The application log.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Gets the messages logged.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Warning(string message)
        {
            this.Messages.Add(message);
            Console.Error.WriteLine("Warning: " + message);
        }
    }
}
