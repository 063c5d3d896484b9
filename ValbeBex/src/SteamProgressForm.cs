/*
 * Runs the download tool at steamCmd as a hidden child process to install or update the given app
 * ID into the target folder. Its standard output and error are streamed line by line into a
 * read-only text box. The run starts once the window is first shown. The process field is shared
 * with the closing handler, which asks for confirmation while the process is still running and
 * then ends it. Output events arrive on background threads, so Append moves each line to the UI
 * thread before writing it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValbeBex
{
    public class SteamProgressForm : Form
    {
        private RichTextBox output;
        private Process process;

        public SteamProgressForm(string steamCmd, string target, int appId, bool validate)
        {
            Text = "SteamCMD – App-ID " + appId;
            Width = 850;
            Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(12, 18, 28);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            output = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(6, 10, 16),
                ForeColor = Color.FromArgb(210, 225, 240),
                Font = new Font("Consolas", 9F)
            };

            Controls.Add(output);

            // Starting in Shown rather than the constructor means the window handle exists when
            // Append calls BeginInvoke. Run catches its own exceptions, so this async handler does
            // not throw.
            Shown += async (_, __) => await Run(steamCmd, target, appId, validate);

            FormClosing += (_, e) =>
            {
                // process is null before Run assigns it and again after the run, so closing then
                // needs no confirmation. Closing while it runs ends the tool with the window.
                if (process != null && !process.HasExited)
                {
                    var result = MessageBox.Show(
                        "SteamCMD läuft noch. Fenster wirklich schließen?",
                        "SteamCMD",
                        MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                        e.Cancel = true;
                    else
                        try { process.Kill(); } catch { }
                }
            };
        }

        private async Task Run(string steamCmd, string target, int appId, bool validate)
        {
            var psi = new ProcessStartInfo
            {
                FileName = steamCmd,
                WorkingDirectory = Path.GetDirectoryName(steamCmd),
                Arguments =
                    "+force_install_dir \"" + (target ?? string.Empty).Replace("\"", string.Empty) + "\" " +
                    "+login anonymous " +
                    "+app_update " + appId + (validate ? " validate" : "") + " " +
                    "+quit",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            process = new Process { StartInfo = psi };
            // The handlers are attached before Start and BeginOutputReadLine so that no early line
            // is missed.
            process.OutputDataReceived += (_, e) => Append(e.Data);
            process.ErrorDataReceived += (_, e) => Append(e.Data);

            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Waiting on a thread-pool thread keeps the UI responsive. The parameterless
                // WaitForExit also waits for the redirected streams to finish, so the exit line
                // comes after the tool's output.
                await Task.Run(() => process.WaitForExit());

                Append("\nSteamCMD beendet. Exit-Code: " + process.ExitCode);
            }
            catch (Exception ex)
            {
                // A failure to start, such as a missing executable, is reported here instead of
                // being thrown.
                Append("\nFEHLER: " + ex.Message);
            }
            finally
            {
                // The process and its pipes are released once the run is over.
                process.Dispose();
                process = null;
            }
        }

        private void Append(string line)
        {
            // A null line marks the end of a redirected stream; after the window has closed,
            // nothing is written.
            if (line == null || output.IsDisposed)
                return;

            if (output.InvokeRequired)
            {
                // BeginInvoke queues the call without blocking the reading thread, and Append then
                // runs again on the UI thread.
                try { output.BeginInvoke((MethodInvoker)(() => Append(line))); } catch (InvalidOperationException) { }
                return;
            }

            output.AppendText(line + Environment.NewLine);
            // Moving the caret to the end before scrolling keeps the newest line in view.
            output.SelectionStart = output.TextLength;
            output.ScrollToCaret();
        }
    }
}
