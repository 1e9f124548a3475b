// A stand-in for the Signal Studio host framework: the VISA I/O session, here a raw SCPI socket.
namespace SignalStudio.Visa
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// A SCPI session on a raw socket, TCPIP0::host::port::SOCKET; commands and answers end with a newline.
    /// </summary>
    public class InstrumentIOSession
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly StreamReader reader;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentIOSession"/> class and opens it.
        /// </summary>
        /// <param name="address">The address, TCPIP0::host::port::SOCKET.</param>
        public InstrumentIOSession(string address)
        {
            string[] parts = address.Split(new[] { "::" }, StringSplitOptions.None);
            if (parts.Length != 4 || !parts[0].StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase) || !parts[3].Equals("SOCKET", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only TCPIP<n>::<host>::<port>::SOCKET addresses are supported: " + address);
            }

            this.Address = address;
            this.client = new TcpClient(parts[1], int.Parse(parts[2], CultureInfo.InvariantCulture)) { NoDelay = true };
            this.stream = this.client.GetStream();
            this.reader = new StreamReader(this.stream, Encoding.ASCII);
        }

        /// <summary>
        /// Gets the address.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Gets or sets the log of the application that uses the session.
        /// </summary>
        public Log Log { get; set; }

        /// <summary>
        /// Gets a value indicating whether the session is open.
        /// </summary>
        public bool IsOpen
        {
            get { return this.client.Connected; }
        }

        /// <summary>
        /// Writes a command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void WriteLine(string command)
        {
            this.Write(Encoding.ASCII.GetBytes(command + "\n"));
        }

        /// <summary>
        /// Writes a query and reads the answer line.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="timeoutInMS">The timeout.</param>
        /// <returns>The answer without its newline.</returns>
        public string Query(string query, int timeoutInMS = 10000)
        {
            this.WriteLine(query);
            this.client.ReceiveTimeout = timeoutInMS;
            string answer = this.reader.ReadLine();
            if (answer == null)
            {
                throw new IOException("The instrument closed the connection.");
            }

            return answer;
        }

        /// <summary>
        /// Starts a command with a definite-length block and writes its first bytes.
        /// </summary>
        /// <param name="command">The command before the block.</param>
        /// <param name="bytes">The first bytes.</param>
        /// <param name="totalLength">The length of the whole block.</param>
        public void WriteManyBlocksStart(string command, byte[] bytes, int totalLength)
        {
            string length = totalLength.ToString(CultureInfo.InvariantCulture);
            this.Write(Encoding.ASCII.GetBytes(command + "#" + length.Length + length));
            this.Write(bytes);
        }

        /// <summary>
        /// Writes more bytes of the block.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public void WriteManyBlocks(byte[] bytes)
        {
            this.Write(bytes);
        }

        /// <summary>
        /// Ends the command.
        /// </summary>
        public void WriteManyBlocksEnd()
        {
            this.Write(new[] { (byte)'\n' });
        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        public void Close()
        {
            this.client.Close();
        }

        private void Write(byte[] bytes)
        {
            this.stream.Write(bytes, 0, bytes.Length);
        }
    }
}
