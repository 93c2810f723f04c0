// The engine's one dialog, compiled by Add-Type in Guided.ps1 (Windows PowerShell 5.1 compiles C# 5 only):
// an installer comes from the bundled file, from the vendor's download page, or from a file the user downloaded.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RenbeRix {
    public static class GuidedUi {
        /// <summary>
        /// Returns the bundled path, a file the user picked, or null when the dialog is closed by
        /// Cancel or the title bar. Opening the page leaves the dialog open so a file can be picked
        /// afterwards.
        /// </summary>
        public static string ChooseInstaller(string component, string architecture, string bundled, string page) {
            string chosen = null;
            using (var form = new Form()) {
                form.Text = "ALRINIA E-İmza Onarım · " + component;
                form.Font = new Font("Segoe UI", 10F);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                // Keeps the dialog above other windows, including a browser opened from it.
                form.TopMost = true;
                form.AutoSize = true;
                // The form grows or shrinks to fit the panel, whose size depends on the wrapped
                // label and the fixed-width buttons.
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16) };
                // A maximum width of 420 with height 0 wraps the text to the button width and
                // leaves the height unlimited.
                panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 12),
                    Text = component + " (" + architecture + ") kurulum dosyası nereden alınsın? Resmî sayfadan indirdiğiniz dosyayı ardından \"İndirdiğim dosyayı seç\" ile seçin." });
                Button use = AddButton(panel, "Hazır dosyayı kullan");
                // The file's existence is checked only once, when the dialog is built.
                use.Enabled = bundled != null && File.Exists(bundled);
                use.Click += delegate { chosen = bundled; form.Close(); };
                Button open = AddButton(panel, "Resmî indirme sayfasını aç");
                open.Enabled = !string.IsNullOrEmpty(page);
                open.Click += delegate { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); };
                Button pick = AddButton(panel, "İndirdiğim dosyayı seç…");
                pick.Click += delegate {
                    using (var dialog = new OpenFileDialog { Filter = "Kurulum dosyaları (*.exe;*.msi;*.zip)|*.exe;*.msi;*.zip" })
                        if (dialog.ShowDialog(form) == DialogResult.OK) { chosen = dialog.FileName; form.Close(); }
                };
                AddButton(panel, "Vazgeç").Click += delegate { form.Close(); };
                form.Controls.Add(panel);
                // Blocks until a handler calls Close; the handlers set the captured chosen before
                // closing.
                form.ShowDialog();
            }
            return chosen;
        }
        private static Button AddButton(FlowLayoutPanel panel, string text) {
            // The width of 420 matches the label's wrap width, so the column lines up.
            var button = new Button { Text = text, Size = new Size(420, 34), Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(button);
            return button;
        }
    }
}
