// A stand-in for the Keysight M8190A arbitrary waveform generator: a small SCPI server on a loopback TCP port.
// It keeps the settings it is sent, stores files, imports IQ files into a channel's trace and runs channels;
// it generates no signal.
namespace M8190A
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// The M8190A stand-in: two channels with digital up-conversion.
    /// </summary>
    public class M8190AServer
    {
        /// <summary>
        /// The options of the default instrument.
        /// </summary>
        public const string DefaultOptions = "002,DUC,02G,14B,AMP";

        /// <summary>
        /// MMEM:CDIR with a path is only stored as an ordinary setting, so MMEM:CDIR? and FileName
        /// keep using this fixed directory. In SCPI, MMEMory:CDIRectory changes the current
        /// directory.
        /// </summary>
        private const string Directory = @"C:\Users\Public\Documents\M8190";

        // Long forms of the keywords; the capitals are the short form.
        private static readonly Dictionary<string, string> ShortForms = (
            "ABORt AMPLitude APPend CARRier CATalog CDELay CDIRectory COMPlement CONDition CONTinuous COUPle DATA DELay DELete " +
            "DWIDth DYNamic ENABle ERRor EXTended FORMat FREQuency FUNCtion HWDisable IMMediate INITiate INSTrument IQIMport " +
            "LICense MARKer MMEMory OFFSet OPERation OUTPut QUEStionable RASTer ROSCillator ROUTe SAMPle SCALe SOURce STABle " +
            "STATe STATus SYSTem TRACe VOLTage").Split(' ').ToDictionary(x => x.ToUpperInvariant(), x => new string(x.TakeWhile(char.IsUpper).ToArray()));

        // What a query answers before the setting is sent; keys are without channel numbers.
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["TRAC:DWID"] = "WSP", ["INST:COUP:STAT"] = "0", ["FREQ:RAST:SOUR"] = "INT", ["FREQ:RAST"] = "7.2E9",
            ["ROSC:SOUR"] = "INT", ["ROSC:FREQ"] = "1E7", ["OUTP"] = "0", ["OUTP:COMP"] = "0", ["OUTP:ROUT"] = "DAC",
            ["DAC:FORM"] = "DNRZ", ["AC:VOLT:AMPL"] = "0.5", ["DC:VOLT:AMPL"] = "0.5", ["DAC:VOLT:AMPL"] = "0.5",
            ["ARM:RNO"] = "0", ["ARM:DEL"] = "0", ["ARM:CDEL"] = "0", ["CARR:FREQ"] = "0,0", ["CARR:SCAL"] = "1",
            ["STAT:QUES:FREQ:COND"] = "0", ["STAT:QUES:VOLT"] = "0",
        };

        // What MIN and MAX queries answer.
        private static readonly Dictionary<string, double[]> Ranges = new Dictionary<string, double[]>
        {
            ["AC:VOLT:AMPL"] = new[] { 0.2, 2.0 }, ["DC:VOLT:AMPL"] = new[] { 0.15, 1.0 }, ["DC:VOLT:OFFS"] = new[] { -0.925, 3.225 },
            ["DAC:VOLT:AMPL"] = new[] { 0.35, 0.7 }, ["DAC:VOLT:OFFS"] = new[] { -0.02, 0.02 }, ["OUTP:DIOF"] = new[] { -0.02, 0.02 },
            ["FREQ:RAST"] = new[] { 125e6, 7.2e9 }, ["ROSC:FREQ"] = new[] { 1e6, 200e6 }, ["ARM:DEL"] = new[] { 0, 30e-12 },
            ["ARM:CDEL"] = new[] { 0, 10e-9 },
        };

        private readonly object sync = new object();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, long> traces = new Dictionary<int, long>();
        private readonly Queue<string> errors = new Queue<string>();
        private readonly string identity;
        private readonly string options;
        private readonly TcpListener listener;
        private int running;

        /// <summary>
        /// Initializes a new instance of the <see cref="M8190AServer"/> class.
        /// </summary>
        /// <param name="port">The loopback port; 0 for a free one.</param>
        /// <param name="options">The options, comma-separated.</param>
        /// <param name="firmware">The firmware revision.</param>
        public M8190AServer(int port, string options = DefaultOptions, string firmware = "5.5.0.0")
        {
            this.identity = "Agilent Technologies,M8190A,SIM0000001," + firmware;
            this.options = options;
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Gets the port it listens on.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Gets the VISA address of the instrument.
        /// </summary>
        public string Address
        {
            get { return "TCPIP0::127.0.0.1::" + this.Port + "::SOCKET"; }
        }

        /// <summary>
        /// Starts listening; each client is served on its own thread.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = this.listener.AcceptTcpClient();
                        new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception exception) when (exception is SocketException || exception is InvalidOperationException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
        }

        /// <summary>
        /// Executes one program message: commands joined by ';'.
        /// </summary>
        /// <param name="message">The message; a definite-length block stands in it as #@n, the nth of the blocks.</param>
        /// <param name="blocks">The blocks of the message.</param>
        /// <returns>The answers of its queries joined by ';', or null when it has no query.</returns>
        public string Execute(string message, IList<byte[]> blocks = null)
        {
            lock (this.sync)
            {
                List<string> answers = new List<string>();
                foreach (string command in SplitOutsideQuotes(message, ';').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    string answer = this.ExecuteCommand(command, blocks);
                    if (answer != null)
                    {
                        answers.Add(answer);
                    }
                }

                return answers.Count > 0 ? string.Join(";", answers) : null;
            }
        }

        private static IEnumerable<string> SplitOutsideQuotes(string text, char separator)
        {
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote == '\0' && (c == '"' || c == '\''))
                {
                    quote = c;
                }
                else if (c == quote)
                {
                    quote = '\0';
                }
                else if (c == separator && quote == '\0')
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            yield return current.ToString();
        }

        private static string Unquote(string text)
        {
            return text.Trim().Trim('"', '\'');
        }

        private static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        // Returns the header in short form without the channel numbers, e.g. ":OUTPut2:ROUTe" -> "OUTP:ROUT", channel 2.
        private static string Canonical(string header, out int channel)
        {
            channel = 1;
            List<string> keywords = new List<string>();
            foreach (string part in header.TrimStart(':').ToUpperInvariant().Split(':'))
            {
                Match match = Regex.Match(part, @"^([A-Z*]+)(\d*)$");
                string keyword = match.Groups[1].Value;
                string shortForm;
                keywords.Add(ShortForms.TryGetValue(keyword, out shortForm) ? shortForm : keyword);
                if (match.Groups[2].Value.Length > 0 && match.Groups[2].Value != "1")
                {
                    channel = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                }
            }

            return string.Join(":", keywords);
        }

        private string ExecuteCommand(string command, IList<byte[]> blocks)
        {
            int space = command.IndexOfAny(new[] { ' ', '\t' });
            string header = space < 0 ? command : command.Substring(0, space);
            string parameters = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            bool query = header.EndsWith("?", StringComparison.Ordinal);
            int channel;
            string key = Canonical(header.TrimEnd('?'), out channel);
            string[] arguments = SplitOutsideQuotes(parameters, ',').Select(x => x.Trim()).ToArray();
            int bit = 1 << (channel - 1);

            switch (key + (query ? "?" : string.Empty))
            {
                case "*IDN?":
                    return this.identity;
                case "*OPT?":
                    return this.options;
                case "*OPC?":
                    return "1";
                case "*CLS":
                    this.errors.Clear();
                    return null;
                case "*RST":
                    this.settings.Clear();
                    this.running = 0;
                    return null;
                case "SYST:ERR?":
                    return this.errors.Count > 0 ? this.errors.Dequeue() : "0,\"No error\"";
                // This answer is fixed and does not depend on the options the server was started
                // with. The instrument lists the licenses it actually has installed.
                case "SYST:LIC:EXT:LIST?":
                    return "\"SEQ, DUC\"";
                case "MMEM:CDIR?":
                    return "\"" + Directory + "\"";
                case "MMEM:CAT?":
                    // The free-space figure is fixed, not measured from a drive. The used figure
                    // is the sum of the stored files' lengths, so files of 800 and 400 bytes give
                    // "1200,1000000000" followed by one "name,,length" entry per file.
                    return string.Join(",", new[] { this.files.Values.Sum(x => (long)x.Length).ToString(CultureInfo.InvariantCulture), "1000000000" }
                        .Concat(this.files.Select(x => "\"" + x.Key + ",," + x.Value.Length + "\"")));
                case "MMEM:DATA":
                    Match block = Regex.Match(parameters, @"#@(\d+)$");
                    if (block.Success && blocks != null)
                    {
                        this.files[this.FileName(arguments[0])] = blocks[int.Parse(block.Groups[1].Value, CultureInfo.InvariantCulture)];
                    }
                    else
                    {
                        this.errors.Enqueue("-160,\"Block data error\"");
                    }

                    return null;
                case "MMEM:DEL":
                    if (!this.files.Remove(this.FileName(arguments[0])))
                    {
                        this.errors.Enqueue("-256,\"File name not found\"");
                    }

                    return null;
                case "TRAC:IQIM":
                    byte[] data;
                    if (arguments.Length < 2 || !this.files.TryGetValue(this.FileName(arguments[1]), out data))
                    {
                        this.errors.Enqueue("-256,\"File name not found\"");
                    }
                    else if ((this.running & bit) != 0)
                    {
                        this.errors.Enqueue("-221,\"Settings conflict;channel is running\"");
                    }
                    else
                    {
                        // The file's contents are not parsed, whereas the instrument reads the IQ
                        // data in the file. Here the trace length is just the byte count divided
                        // by four, so an 800-byte file gives a trace of 200.
                        this.traces[channel] = data.Length / 4;
                    }

                    return null;
                case "TRAC:DEL:ALL":
                    if ((this.running & bit) != 0)
                    {
                        this.errors.Enqueue("-221,\"Settings conflict;channel is running\"");
                    }
                    else
                    {
                        this.traces.Remove(channel);
                    }

                    return null;
                case "TRAC:CAT?":
                    return this.traces.ContainsKey(channel) ? "1," + this.traces[channel] : "0,0";
                case "INIT:IMM":
                    if (this.traces.ContainsKey(channel))
                    {
                        this.running |= bit;
                    }
                    else
                    {
                        this.errors.Enqueue("-221,\"Settings conflict;no waveform in the trace\"");
                    }

                    return null;
                case "ABOR":
                    this.running &= ~bit;
                    return null;
                case "STAT:OPER:RUN:COND?":
                    return this.running.ToString(CultureInfo.InvariantCulture);
            }

            string setting = channel == 1 ? key : key + "#" + channel;
            if (query)
            {
                double[] range;
                string value;
                if (parameters.Length > 0 && Ranges.TryGetValue(key, out range))
                {
                    // Any parameter that does not start with MIN gets the maximum, so both MAX and
                    // DEF answer range[1]. SCPI defines DEFault as a value of its own.
                    return Format(parameters.ToUpperInvariant().StartsWith("MIN", StringComparison.Ordinal) ? range[0] : range[1]);
                }

                if (this.settings.TryGetValue(setting, out value) || Defaults.TryGetValue(key, out value))
                {
                    return value;
                }

                this.errors.Enqueue("-113,\"Undefined header\"");
                return string.Empty;
            }

            if (parameters.Length == 0)
            {
                this.errors.Enqueue("-109,\"Missing parameter\"");
                return null;
            }

            // The value is kept as sent: upper-cased unless it is quoted, with ON and OFF turned
            // into 1 and 0. No range or type check is made, so an out-of-range value raises no
            // -222 "Data out of range" error as SCPI defines for instruments.
            this.settings[setting] = string.Join(",", arguments.Select(x => x == "ON" ? "1" : x == "OFF" ? "0" : x.StartsWith("\"", StringComparison.Ordinal) ? x : x.ToUpperInvariant()));
            return null;
        }

        // The name of a file in the current directory, from a path relative to it or absolute.
        private string FileName(string path)
        {
            string name = Unquote(path);
            return name.StartsWith(Directory + "\\", StringComparison.OrdinalIgnoreCase) ? name.Substring(Directory.Length + 1) : name;
        }

        // Reads program messages, with their definite-length blocks, and writes the answers.
        private void Serve(TcpClient client)
        {
            using (client)
            using (Stream stream = new BufferedStream(client.GetStream()))
            {
                Stream output = client.GetStream();
                try
                {
                    StringBuilder message = new StringBuilder();
                    List<byte[]> blocks = new List<byte[]>();
                    char quote = '\0';
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        char c = (char)b;
                        // Any '#' outside quotes is read as the start of a definite-length block.
                        // The IEEE 488.2 indefinite-length form #0 and SCPI's #H, #Q and #B
                        // nondecimal numbers are not handled by this stub.
                        if (quote == '\0' && c == '#')
                        {
                            int digits = stream.ReadByte() - '0';
                            long length = long.Parse(Encoding.ASCII.GetString(ReadExactly(stream, digits)), CultureInfo.InvariantCulture);
                            message.Append("#@" + blocks.Count);
                            blocks.Add(ReadExactly(stream, length));
                            continue;
                        }

                        if (c == '\n' && quote == '\0')
                        {
                            string answer = this.Execute(message.ToString(), blocks);
                            if (answer != null)
                            {
                                byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
                                output.Write(bytes, 0, bytes.Length);
                            }

                            message.Clear();
                            blocks = new List<byte[]>();
                            continue;
                        }

                        quote = quote == '\0' && (c == '"' || c == '\'') ? c : c == quote ? '\0' : quote;
                        message.Append(c);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, long length)
        {
            byte[] bytes = new byte[length];
            stream.ReadExactly(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
