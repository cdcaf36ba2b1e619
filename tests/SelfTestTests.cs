/*
 * Starts the built QWeather.exe under mono with --self-test and a screenshot path, and checks its
 * exit code and standard output. Each test instance gets its own random folder as XDG_DATA_HOME,
 * so extracted files never carry over between runs. One run should pass on the bundled page and
 * write a PNG, while the other seeds an already extracted page whose root is empty and expects
 * exit code 3.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeLia.QWeather.Tests
{
    /// <summary>
    /// Runs the built QWeather.exe from its own output folder, where no WebView2 assembly lies beside
    /// it, with a temporary per-user folder.
    /// </summary>
    public class SelfTestTests
    {
        private readonly string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private int RunSelfTest(string shot, out string output)
        {
            string testBin = AppDomain.CurrentDomain.BaseDirectory;
            // With the test binaries in, for example, tests/bin/Debug/net48/, four ".." steps
            // reach the folder that holds tests, and the parent's name picks the same
            // configuration: src/bin/Debug/net48/QWeather.exe.
            string exe = Path.Combine(testBin, "..", "..", "..", "..", "src", "bin", new DirectoryInfo(testBin).Parent.Name, "net48", "QWeather.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" --self-test \"" + shot + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full stdout pipe cannot block the
                // child while this side waits; the wait is bounded at 60 seconds.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfTest_PassesOnTheBundledPage_AndWritesAPng()
        {
            string shot = Path.Combine(dataHome, "shot.png");
            string output;
            Assert.Equal(0, RunSelfTest(shot, out output));
            Assert.Contains("QWEATHER_SELFTEST=", output);
            // Inside the output the JSON's quotes appear escaped with backslashes, so the check
            // looks for \"hasTitle\":true literally.
            Assert.Contains("\\\"hasTitle\\\":true", output);
            byte[] png = File.ReadAllBytes(shot);
            // The first four bytes of any PNG file are 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
        }

        [Fact]
        public void SelfTest_ExitsWith3_WhenTheExtractedPageHasAnEmptyRoot()
        {
            // The .extracted_v5 marker beside the page makes the run use this empty-root page
            // rather than the bundled one, as rootLen 0 in its output shows.
            string www = Path.Combine(dataHome, "GarbeLia", "QWeather", "runtime-v5.0.0", "www");
            Directory.CreateDirectory(www);
            File.WriteAllText(Path.Combine(www, "index.html"), "<title>QWeather</title><div id=root></div>");
            File.WriteAllText(Path.Combine(www, ".extracted_v5"), "5.0.0");
            string output;
            Assert.Equal(3, RunSelfTest("", out output));
            Assert.Contains("\\\"rootLen\\\":0", output);
        }
    }
}
