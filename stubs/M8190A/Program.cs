// A stand-in for the Keysight M8190A: starts the SCPI server on a loopback port and serves until stopped.
namespace M8190A
{
    using System;
    using System.Threading;

    /// <summary>
    /// M8190A [port] [--options LIST] [--firmware REV]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the stand-in.
        /// </summary>
        /// <param name="args">The port, the options and the firmware revision.</param>
        public static void Main(string[] args)
        {
            int port = 5025;
            string options = M8190AServer.DefaultOptions;
            string firmware = "5.5.0.0";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--options")
                {
                    options = args[++i];
                }
                else if (args[i] == "--firmware")
                {
                    firmware = args[++i];
                }
                else
                {
                    port = int.Parse(args[i]);
                }
            }

            M8190AServer server = new M8190AServer(port, options, firmware);
            server.Start();
            Console.WriteLine("M8190A stand-in at {0} (options {1}, firmware {2})", server.Address, options, firmware);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
