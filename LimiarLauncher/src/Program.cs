/*
 * Shows a small fixed dialog while it prepares and starts the game. Once the window is shown it
 * reads bootstrap.json from the launcher's folder and runs the optional host start script, waiting
 * for it to exit. It then runs UpdateEngine.Update, sending progress text into the label, writes
 * the local game server connection into the installed folder when bootstrap names one, and
 * launches the installed game. Closing the window cancels the token shared by these steps, and
 * Main returns 0 only when every step got through.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LimiarLauncher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Setup unpacks the launcher beside bootstrap.json, and the engine keeps its installs
            // under the same folder.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Stays 1 unless the launch succeeds, so an exception or an early close exits with a
            // failure code.
            int result = 1;
            Application.EnableVisualStyles();
            using (var cancel = new CancellationTokenSource())
            using (var window = new Form
            {
                Text = "LIMIAR", ClientSize = new Size(420, 80), MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen
            })
            {
                var label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
                window.Controls.Add(label);
                // The same token goes to the script wait and to the update, so closing the window
                // stops the work in progress.
                window.FormClosing += (sender, e) => cancel.Cancel();
                // The work starts on Shown, so the dialog is already on screen while it runs;
                // everything is caught inside because an exception leaving an async void handler
                // would end the process.
                window.Shown += async (sender, e) =>
                {
                    try
                    {
                        Bootstrap bootstrap = UpdateEngine.Json.Deserialize<Bootstrap>(
                            File.ReadAllText(Path.Combine(root, "bootstrap.json")));
                        // The script starts the local servers, so they are up before the update.
                        if (!string.IsNullOrEmpty(bootstrap.host_start_script))
                        {
                            using (Process host = Process.Start(new ProcessStartInfo(
                                Path.Combine(root, bootstrap.host_start_script))
                            { WorkingDirectory = root, UseShellExecute = true }))
                            {
                                // Waiting on a pool thread keeps the message loop, and with it the
                                // dialog, responsive while the script runs.
                                await Task.Run(() => host.WaitForExit(), cancel.Token);
                            }
                        }
                        Installed installed = await UpdateEngine.Update(root, bootstrap.update_url,
                            text => label.Text = text, cancel.Token);
                        if (!string.IsNullOrEmpty(bootstrap.local_game_server_url))
                        {
                            // Runs only when bootstrap names a local server, so otherwise
                            // online.cfg keeps the server the update wrote from the release.
                            UpdateEngine.SetConnection(UpdateEngine.SafeDirectory(root,
                                installed.directory), bootstrap.local_game_server_url);
                        }
                        UpdateEngine.LaunchInstalled(root);
                        result = 0;
                    }
                    catch (Exception error)
                    {
                        // Closing the window cancels the work; that is no failure to report.
                        if (!cancel.IsCancellationRequested)
                        {
                            MessageBox.Show(window, "Não foi possível atualizar ou iniciar o jogo.\n\n"
                                + error.Message, "LIMIAR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    // Runs after both success and failure and ends Application.Run; the
                    // FormClosing it raises also cancels the token, which by then has nothing left
                    // to stop.
                    window.Close();
                };
                // Blocks until the window closes, so result already holds the outcome of the Shown
                // handler.
                Application.Run(window);
            }
            return result;
        }
    }
}
