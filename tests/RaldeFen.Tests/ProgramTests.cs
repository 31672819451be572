/*
 * Each test starts the program as a separate process in its own temporary working folder and
 * checks its standard output and exit code. run and runConfig start mono, and finish collects the
 * output, failing the test if the process outlives a minute. The PDF test waits for a new file in
 * the PDF printer's output folder and reads it with pdfinfo. The config tests find the dialog
 * window with xdotool and send it one key.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RaldeFen.Tests
{
    /// <summary>
    /// Runs the built RaldeFen.exe under Mono as a user does. One class, so the tests that share
    /// the display and the printer's output folder never run at the same time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Resolved from the test binaries' folder, so moving either build output breaks every test
        /// that runs the program.
        /// </summary>
        static readonly string exePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/RaldeFen.exe"));
        static readonly string pdfPath = Path.Combine(AppContext.BaseDirectory, "two-pages.pdf");
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder; relative paths
        /// such as config.json resolve against it because start uses it as the working directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("raldefen").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoCommandPrintsNameAndVersion()
        {
            Assert.Equal(("RaldeFen 1.0.0\n", 0), run(exePath));
        }

        [Fact]
        public void PdfPrintsEveryPageWithTheConfigSettings()
        {
            // Files already in the folder are recorded so that only the file from this run is
            // inspected.
            var outFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(outFolder);
            var before = Directory.GetFiles(outFolder);
            File.WriteAllText(Path.Combine(dir, "config.json"), "{\"Copies\": 2, \"Landscape\": true}");

            Assert.Equal(("", 0), run(exePath, "pdf", "-f", pdfPath, "-c", "config.json"));

            // Printing finishes after the program exits, so this polls every 500 ms, up to 120
            // times (60 s), until pdfinfo can read a complete file.
            string info = "";
            for (int i = 0; i < 120 && !info.Contains("Pages:"); i++)
            {
                Thread.Sleep(500);
                var printed = Directory.GetFiles(outFolder).Except(before).FirstOrDefault();
                info = printed == null ? "" : finish(start("pdfinfo", printed)).output;
            }
            // Two source pages times two copies from the config give four printed pages.
            Assert.Matches(@"Pages:\s+4\n", info);
            var size = Regex.Match(info, @"Page size:\s+([\d.]+) x ([\d.]+)").Groups;
            // A page width greater than its height shows the Landscape setting reached the sheet.
            Assert.True(double.Parse(size[1].Value, CultureInfo.InvariantCulture) > double.Parse(size[2].Value, CultureInfo.InvariantCulture), info);
        }

        [Fact]
        public void BadFilesPrintOneErrorAndExit1()
        {
            File.WriteAllText(Path.Combine(dir, "null.json"), "null");

            // The PDF is checked before the config file.
            Assert.Equal(("Error: Cannot load pdf file.\n", 1), run(exePath, "pdf", "-f", "absent.pdf", "-c", "null.json"));
            Assert.Equal(("Error: Cannot load config file.\n", 1), run(exePath, "pdf", "-f", pdfPath, "-c", "absent.json"));
            // The JSON literal null parses, but yields no config object.
            Assert.Equal(("Error: Loaded config file is null.\n", 1), run(exePath, "pdf", "-f", pdfPath, "-c", "null.json"));
        }

        [Fact]
        public void ConfigOkSavesTheDialogSettings()
        {
            // Return confirms the dialog, which should save the settings it was opened with.
            Assert.Equal(("", 0), runConfig("Return", "out.json"));

            var bytes = File.ReadAllBytes(Path.Combine(dir, "out.json"));
            // A first byte of 0xEF would be a UTF-8 byte order mark, which the saved file must not
            // have.
            Assert.NotEqual(0xEF, bytes[0]);
            var text = Encoding.UTF8.GetString(bytes);
            // Checks the JSON is indented by two spaces.
            Assert.Contains("\n  \"Copies\": 3,", text);
            var root = JsonDocument.Parse(text).RootElement;
            // The saved object holds exactly eleven settings, not just the three given in in.json.
            Assert.Equal(11, root.EnumerateObject().Count());
            Assert.Equal("PDF", root.GetProperty("PrinterName").GetString());
            Assert.Equal(3, root.GetProperty("Copies").GetInt32());
            Assert.True(root.GetProperty("Landscape").GetBoolean());
            Assert.False(root.GetProperty("Collate").GetBoolean());
        }

        [Fact]
        public void ConfigCancelWritesNothing()
        {
            Assert.Equal(("", 0), runConfig("Escape", "out.json"));
            Assert.False(File.Exists(Path.Combine(dir, "out.json")));
        }

        [Fact]
        public void ConfigOutputIntoMissingFolderExits1()
        {
            Assert.Equal(("Error: Cannot write config file.\n", 1), runConfig("Return", "missing/out.json"));
        }

        /// <summary>
        /// Shows the dialog for in.json, waits for its window and presses the key on it.
        /// </summary>
        (string output, int code) runConfig(string key, string outputPath)
        {
            File.WriteAllText(Path.Combine(dir, "in.json"), "{\"Copies\": 3, \"Landscape\": true, \"Collate\": false}");
            var process = start("mono", exePath, "config", "-i", "in.json", "-o", outputPath);
            // Blocks up to 30 s until a window titled exactly Print exists, then takes the first
            // matching window id.
            var window = finish(start("timeout", "30", "xdotool", "search", "--sync", "--name", "^Print$")).output.Split('\n')[0];
            // Gives the dialog time to accept input before the key is sent.
            Thread.Sleep(1000);
            finish(start("xdotool", "key", "--window", window, key));
            return finish(process);
        }

        (string output, int code) run(params string[] args)
        {
            return finish(start("mono", args));
        }

        Process start(string fileName, params string[] args)
        {
            var info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, WorkingDirectory = dir };
            return Process.Start(info);
        }

        static (string output, int code) finish(Process process)
        {
            // Output is read while waiting, so a full pipe cannot stall the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            bool exited = process.WaitForExit(60000);
            if (!exited)
            {
                // Kills the whole process tree so no mono process survives a failed test.
                process.Kill(true);
            }
            Assert.True(exited, "timed out");
            return (output.Result, process.ExitCode);
        }
    }
}
