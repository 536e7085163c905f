/*
 * End-to-end tests of SolarDumper. The constructor picks a free loopback port, starts a Python
 * stub server on it over a fresh served folder, and copies the program into a folder of its own.
 * Run then launches the program under mono with http_proxy aimed at that stub, so the program's
 * requests are answered from the served folder. Tests write images with Serve, call Run one or
 * more times and inspect what Downloads finds in the program folder. One test instead calls the
 * private tick method inside this process through a proxy it holds by hand, and Dispose stops the
 * stub and deletes both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolarDumper.Tests
{
    // Each test runs the built SolarDumper.exe in a folder of its own, against stubs/sdo_server.py
    // serving a folder of images that the test writes.
    public class DumperTests : IDisposable
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _served = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _appDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _server;
        private readonly int _port;

        public DumperTests()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // the stub can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(_served, "assets/img/latest"));
            Directory.CreateDirectory(_appDir);
            File.Copy(Path.Combine(BinDir, "SolarDumper.exe"), Path.Combine(_appDir, "SolarDumper.exe"));
            var script = Path.Combine(BinDir, "../../../../stubs/sdo_server.py");
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {_port} \"{_served}\"") { UseShellExecute = false });
            // Polls until the stub accepts a connection. Up to 50 failed tries are swallowed with
            // 100 ms pauses, about 5 s in all; after that the filter no longer matches and the
            // SocketException fails the setup.
            for (var tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", _port)) break; }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // The stub is killed first, then both temporary folders are removed with their
            // contents.
            _server.Kill();
            Directory.Delete(_served, true);
            Directory.Delete(_appDir, true);
        }

        private byte[] Serve(string type, byte content)
        {
            // Only the middle byte varies, so calls with different content write files that
            // differ; this is how a test makes an image count as changed.
            var bytes = new byte[] { 0xFF, 0xD8, content, 0xFF, 0xD9 };
            File.WriteAllBytes(Path.Combine(_served, "assets/img/latest/latest_2048_" + type + ".jpg"), bytes);
            return bytes;
        }

        // Runs the program with the shipped settings file, or with these appSettings, and no standard input.
        private string Run(string appSettings = null)
        {
            // The config beside the copied exe is rewritten on every call, so a later Run without
            // settings brings back the shipped file.
            File.WriteAllText(Path.Combine(_appDir, "SolarDumper.exe.config"), appSettings == null
                ? File.ReadAllText(Path.Combine(BinDir, "SolarDumper.exe.config"))
                : "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
            var info = new ProcessStartInfo("mono", "SolarDumper.exe")
            {
                WorkingDirectory = _appDir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends the program's HTTP traffic through the stub server.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + _port;
            using (var program = Process.Start(info))
            {
                // Closing standard input at once gives the program end of input immediately.
                program.StandardInput.Close();
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // program while the test waits on it.
                var output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(30000));
                Assert.Equal(0, program.ExitCode);
                return output;
            }
        }

        private string[] Downloads(string type)
        {
            // The names are sorted so two results can be compared element by element.
            return Directory.GetFiles(_appDir, type + "_*.jpg").Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void StartDownloadsTheLatestImageAndEndsAtTheEndOfInput()
        {
            var served = Serve("0304", 1);

            // The whole output must be a single dot.
            Assert.Equal(".", Run());

            var download = Assert.Single(Downloads("0304"));
            Assert.Matches(@"^0304_\d+\.jpg$", download);
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(_appDir, download)));
        }

        [Fact]
        public void UnchangedImageKeepsOnlyTheEarlierDownloadAndAChangedOneStays()
        {
            Serve("0304", 1);
            Run();
            var first = Downloads("0304");
            Run();
            // With the same bytes on the second run, the file list stays as it was, so no second
            // copy is kept.
            Assert.Equal(first, Downloads("0304"));

            Serve("0304", 2);
            Run();
            // New content makes the third run keep a new file beside the first.
            Assert.Equal(2, Downloads("0304").Length);
        }

        [Theory]
        [InlineData("<add key=\"imgTypesList\" value=\"0171,0304\" />", "0171,0304")]
        [InlineData("<add key=\"other\" value=\"0171\" />", "0304")]
        public void TypesComeFromImgTypesListElse0304(string appSettings, string expected)
        {
            Serve("0171", 1);
            Serve("0304", 2);

            Run(appSettings);

            // Each type must be downloaded once if it appears in expected, otherwise not at all;
            // the second row has no imgTypesList, so only 0304 is fetched.
            foreach (var type in new[] { "0171", "0304" })
                Assert.Equal(expected.Contains(type) ? 1 : 0, Downloads(type).Length);
        }

        // Two timer ticks in this process: the first one's download is held until the second has had its turn.
        [Fact]
        public void ATickDuringARunningOneLetsItFinish()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // This proxy applies to every WebRequest in this test process, so both ticks reach
            // this listener.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            var tick = typeof(Program).GetMethod("getImages", BindingFlags.NonPublic | BindingFlags.Static);
            Action run = () => tick.Invoke(null, new object[] { null, null });
            var running = Task.Run(run);
            Task overlapping;
            // The first accepted connection is the first tick's request; it is held open without a
            // reply, which keeps that tick in progress.
            using (var held = proxy.AcceptTcpClient())
            {
                // Every later request is dropped at once.
                new Thread(() => { while (true) proxy.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
                overlapping = Task.Run(run);
                // Gives the second tick up to 2 s while the first is still held; any failure from
                // its dropped connection surfaces as AggregateException and is ignored.
                try { overlapping.Wait(2000); } catch (AggregateException) { }
                var reader = new StreamReader(held.GetStream());
                // Reads the request line and headers up to the blank line, or to the end of the
                // stream, before answering.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                // A 200 reply with an empty body lets the first tick finish.
                var answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n");
                held.GetStream().Write(answer, 0, answer.Length);
                Assert.True(running.Wait(30000));
            }
            try { overlapping.Wait(30000); } catch (AggregateException) { }
            proxy.Stop();
            // Removes files the in-process ticks may have written under BinDir.
            foreach (var download in Directory.GetFiles(BinDir, "0304_*.jpg")) File.Delete(download);
        }
    }
}
