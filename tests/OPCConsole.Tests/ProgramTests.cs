//
// Tests of OPCConsole's jobs: each runs the built program as its users do, 'dotnet OPCConsole.dll <config>',
// in a fresh temporary folder holding the configuration and the stand-in OPC DA server file.
//
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace OPCConsole.Tests
{
    /// <summary>
    /// Each test gets its own instance, so every test has a fresh temporary folder and at most one
    /// child process, which Dispose ends.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string  folder = Directory.CreateTempSubdirectory("opcconsole-").FullName;
        readonly string  output;
        readonly string  server;
        Process          process;

        public ProgramTests()
        {
            output = Path.Combine(folder, "out.txt");
            server = Path.Combine(folder, "server.txt");
            File.WriteAllText(Path.Combine(folder, "test.cfg"),
                "<CONFIG>\n" +
                "  <VALUE name=\"opc_url\"             val=\"opcda://localhost/server.txt\"/>\n" +
                "  <VALUE name=\"opc_group\"           val=\"K1\"/>\n" +
                "  <VALUE name=\"opc_output_filename\" val=\"out.txt\"/>\n" +
                "  <VALUE name=\"m_opc_kiln_register\" val=\"MOIST\"/>\n" +
                "  <VALUE name=\"b_opc_pkg_register\"  val=\"BNRP\"/>\n" +
                "  <VALUE name=\"r_opc_run_register\"  val=\"RUN\"/>\n" +
                "</CONFIG>\n");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so the folder can be deleted after
            // WaitForExit even though the program runs until stopped.
            process?.Kill(true);
            process?.WaitForExit();
            Directory.Delete(folder, true);
        }

        private void Start()
        {
            // The working folder matters: 'test.cfg', 'out.txt' and the URL path 'server.txt' are
            // all resolved relative to it.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OPCConsole.dll"));
            start.ArgumentList.Add("test.cfg");
            process = Process.Start(start);
        }

        //
        // Waits up to 30 s for the output file to hold the expected text, and returns what it last held
        //
        private string WaitForOutput(string expected)
        {
            string text = null;
            // The loop stops on a match or after 300 polls of 100 ms; a missing or locked file
            // throws IOException and is retried.
            for (var waited = 0; waited < 30000 && text != expected; waited += 100) {
                Thread.Sleep(100);
                try {
                    text = File.ReadAllText(output);
                }
                catch (IOException) {
                }
            }
            // Returning the last text rather than failing here lets Assert.Equal show what the
            // file actually held.
            return text;
        }

        [Fact]
        public void StartPublishesFirstValuesOverStaleFile()
        {
            File.WriteAllText(server, "[K1]MOIST,L1=136.613\n[K1]RUN,L1=1\n");
            // The stale content must be replaced, not appended to, for the match to succeed.
            File.WriteAllText(output, "stale");
            Start();
            // Draining redirected stdout in the background stops the child from blocking once the
            // pipe buffer fills.
            process.BeginOutputReadLine();
            var expected = "1\r\n[K1]MOIST,L1=136.613\r\n[K1]RUN,L1=1\r\n";
            Assert.Equal(expected, WaitForOutput(expected));
        }

        [Fact]
        public void ChangeRewritesFileWithNewValue()
        {
            File.WriteAllText(server, "[K1]MOIST,L1=136.613\n[K1]BNRP,L1=86.7\n[K1]RUN,L1=1\n");
            Start();
            process.BeginOutputReadLine();
            // Waiting for the first output ensures the next server write is picked up as a change
            // rather than as the first values.
            WaitForOutput("1\r\n[K1]MOIST,L1=136.613\r\n[K1]BNRP,L1=86.7\r\n[K1]RUN,L1=1\r\n");
            // Only MOIST differs, so the subscription's poll reports one changed item.
            File.WriteAllText(server, "[K1]MOIST,L1=140.5\n[K1]BNRP,L1=86.7\n[K1]RUN,L1=1\n");
            var expected = "2\r\n[K1]MOIST,L1=140.5\r\n[K1]BNRP,L1=86.7\r\n[K1]RUN,L1=1\r\n";
            Assert.Equal(expected, WaitForOutput(expected));
        }

        [Fact]
        public void UnreachableServerEndsStartup()
        {
            Start();
            // ReadToEnd returns only once the child closes stdout, normally when it exits.
            var printed = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("OPC Console caught an exception during startup", printed);
        }
    }
}
