/*
 * Runs Engine.ps1 from the exe's embedded payload, extracted fresh into a temporary folder, under
 * pwsh, and collects every standard-output line. Each test checks the exit code and then either
 * replays the lines into a RepairForm through WindowTests' reflection helpers or checks the raw
 * message text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RenbeRix.Tests {
    // The engine from the exe's own payload.zip, under pwsh with the window's arguments (-STA is Windows-only).
    public class EngineTests {
        private static string NewRun() {
            string run = WindowTests.NewFolder();
            // The zip is read from the manifest resource of Program's assembly, so the test covers
            // exactly what the exe ships with.
            using (var zip = new ZipArchive(typeof(Program).Assembly.GetManifestResourceStream("payload.zip")))
                zip.ExtractToDirectory(run);
            return run;
        }
        private static int RunEngine(string run, string flags, List<string> lines) {
            // Flags are appended as given, so each one must begin with a space.
            string arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Package.Quote(Path.Combine(run, "Engine.ps1")) +
                " -RunRoot " + Package.Quote(run) + " -OriginSid \"S-1-5-21-1-2-3-1001\"" + flags;
            var start = new ProcessStartInfo("pwsh", arguments) { UseShellExecute = false, WorkingDirectory = run, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process engine = Process.Start(start)) {
                // Output is read to the end before WaitForExit, so the engine cannot block on a
                // full pipe.
                for (string line; (line = engine.StandardOutput.ReadLine()) != null; ) lines.Add(line);
                engine.WaitForExit();
                return engine.ExitCode;
            }
        }

        [Fact]
        public void InspectEndsWithItsCompleteMessageInTheWindow() {
            var lines = new List<string>();
            Assert.Equal(0, RunEngine(NewRun(), " -Inspect", lines));
            using (var form = new RepairForm(true, false, null)) {
                foreach (string line in lines) WindowTests.Feed(form, line);
                string[] log = WindowTests.Field<TextBox>(form, "log").Lines;
                // The message is checked in the next-to-last entry of Lines, which is the last
                // text line when the log ends with a line break.
                Assert.EndsWith("Ön inceleme tamamlandı. Hiçbir program kaldırılmadı ve Chrome verilerine dokunulmadı.", log[log.Length - 2]);
                Assert.DoesNotContain("okunamadı", string.Join("\n", log));
            }
        }
        [Fact]
        public void RepairStopsBeforeItsFirstStepWhenAPauseIsRequested() {
            string run = NewRun();
            // The request file exists before the engine starts, so the pause must be honoured
            // before any step runs: exit code 20, with a single paused message as the only output.
            File.WriteAllText(Path.Combine(run, "pause.request"), "Pause at the next safe boundary.");
            var lines = new List<string>();
            Assert.Equal(20, RunEngine(run, "", lines));
            Assert.Single(lines);
            Assert.StartsWith("@@ALRINIA@@{\"kind\":\"paused\"", lines[0]);
        }
    }
}
