/*
 * Holds helpers shared by the test classes, namely unique temporary folders and reflection access
 * to RepairForm's private HandleLine and fields, along with tests of the window itself. Parallel
 * running is turned off for the whole assembly, so forms and engine runs never overlap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeRix.Tests {
    public class WindowTests {
        internal static string NewFolder() {
            // The "N" format gives 32 hex digits without hyphens; the folders are not deleted
            // afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "alrinia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
        // HandleLine is private: the worker's standard output reaches it through reflection.
        internal static void Feed(RepairForm form, string line) {
            typeof(RepairForm).GetMethod("HandleLine", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { line });
        }
        internal static T Field<T>(RepairForm form, string name) {
            // GetField returns null for an unknown name, so a misspelled field shows up as a
            // NullReferenceException.
            return (T)typeof(RepairForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        [Fact]
        public void RestartCountdownControlsPassAndRenderTheirPictures() {
            string path = Path.Combine(NewFolder(), "restart.png");
            Assert.StartsWith("Restart controls passed", Program.RenderRestartPreview(path));
            // The picture is written at the given path and at two sibling paths with suffixes; the
            // suffix is passed as the assertion message so a missing file can be identified.
            foreach (string suffix in new[] { "", "_Ana_Ekran", "_Ana_Ekran_Duraklatildi" })
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path), "restart" + suffix + ".png")), suffix);
        }
        [Fact]
        public void PreviewIsRenderedAtTheWindowSize() {
            string path = Path.Combine(NewFolder(), "preview.png");
            Program.RenderPreview(path);
            using (var form = new RepairForm(true, false, null))
            using (var image = Image.FromFile(path))
                Assert.Equal(form.Size, image.Size);
        }
        // The Task Scheduler half of Program.TestStartupLifecycle needs Windows.
        [Fact]
        public void StartupLifecycleArmsOnlyACommittedRestartAndOwnsOnlyItsAction() {
            using (var form = new RepairForm(true, false, null)) {
                // Show and DoEvents create the window handle and process pending messages before
                // the control check runs.
                form.Show();
                Application.DoEvents();
                form.TestStartupControl();
                form.Close();
            }
            string run = Path.Combine(Package.Root, "Run-test-only");
            string exe = Path.Combine(run, "ALRINIA_EImza_Onarim.exe");
            // An action counts as ours only for the exe under Package.Root together with
            // "--resume" and its quoted run folder; other arguments or an exe in the temp folder
            // are rejected.
            Assert.True(ResumeRegistration.IsOurAction(exe, "--resume " + Package.Quote(run)));
            Assert.False(ResumeRegistration.IsOurAction(exe, "--other"));
            Assert.False(ResumeRegistration.IsOurAction(Path.Combine(Path.GetTempPath(), "ALRINIA_EImza_Onarim.exe"), "--resume x"));
        }
        [Fact]
        public void EngineMessagesReachTheWindowAndOtherLinesDoNot() {
            using (var form = new RepairForm(true, false, null)) {
                Feed(form, "@@ALRINIA@@{\"kind\":\"log\",\"message\":\"Java kaydı bulundu\"}");
                Assert.Contains("Java kaydı bulundu", Field<TextBox>(form, "log").Text);
                Feed(form, "@@ALRINIA@@{\"kind\":\"attention\",\"message\":\"Kaldırma sihirbazını tamamlayın\"}");
                Assert.Equal("Kaldırma sihirbazını tamamlayın", Field<Label>(form, "status").Text);
                Assert.True(Field<Button>(form, "windowButton").Enabled);
                string log = Field<TextBox>(form, "log").Text;
                // A line without the marker prefix is ignored, so both the log and the status must
                // stay exactly as they were.
                Feed(form, "{\"kind\":\"log\",\"message\":\"öneksiz satır\"}");
                Assert.Equal(log, Field<TextBox>(form, "log").Text);
                Assert.Equal("Kaldırma sihirbazını tamamlayın", Field<Label>(form, "status").Text);
            }
        }
    }
}
