/*
 * Runs the example program's entry point against a server and checks its exit codes. It returns 0
 * after playing a tone and a CSV file, 1 when nothing listens at the given address, and 2 when it
 * gets no arguments.
 */
namespace SignalStudio.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using M8190A;
    using Xunit;

    public class ExampleTests
    {
        [Fact]
        public void ExamplePlaysToneAndFileOnTheInstrument()
        {
            M8190AServer instrument = new M8190AServer(0);
            instrument.Start();
            string file = Path.Combine(Path.GetTempPath(), "ExampleWaveform.csv");
            // FormattableString.Invariant keeps a decimal point in every culture, so the CSV
            // values parse.
            File.WriteAllLines(file, Enumerable.Range(0, 120).Select(i => FormattableString.Invariant($"{Math.Cos(i / 3.0)},{Math.Sin(i / 3.0)}")));
            try
            {
                Assert.Equal(0, Example.Program.Main(new[] { instrument.Address, file }));
                Assert.Contains("\"MatlabWaveform.bin,,16000\"", instrument.Execute("MMEM:CAT?"));
                Assert.Equal("1,2400", instrument.Execute("TRAC1:CAT?"));
                Assert.Equal("1", instrument.Execute("STAT:OPER:RUN:COND?"));
                Assert.Equal(1, Example.Program.Main(new[] { "TCPIP0::127.0.0.1::1::SOCKET" }));
                Assert.Equal(2, Example.Program.Main(new string[0]));
            }
            finally
            {
                // The server is stopped in finally because no Bench owns it here.
                instrument.Stop();
            }
        }
    }
}
