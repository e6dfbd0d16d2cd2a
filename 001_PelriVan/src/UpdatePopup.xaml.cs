/*
 * Popup that downloads an installer from a given URL into the temp folder and shows progress, then
 * starts the installer and ends the current process. Opening the popup starts RunUpdate, and the
 * Cancel button cancels the shared token and closes the popup. Failures are logged and shown
 * before the popup closes. Started tells the caller whether the installer was launched.
 */
using Microsoft.Maui.Controls;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelriVan
{
    public partial class UpdatePopup : CommunityToolkit.Maui.Views.Popup
    {
        private readonly string _installerUrl;
        /// <summary>
        /// One token source covers the request, the stream reads and the file writes, so a single
        /// Cancel stops whichever step is running.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _closing;

        public bool Started { get; private set; }

        public UpdatePopup(string installerUrl)
        {
            InitializeComponent();
            _installerUrl = installerUrl;
        }

        private void Popup_Opened(object sender, EventArgs e)
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                await RunUpdate();
            });
        }
        private async void OnCancel_Clicked(object sender, EventArgs e)
        {
            _cts.Cancel();
            await CloseSafe();
        }

        private async Task CloseSafe()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            await CloseAsync();
        }

        private async Task RunUpdate()
        {
            // The file name is fixed and FileMode.Create is used, so each run overwrites the
            // earlier download.
            string installerPath = Path.Combine(Path.GetTempPath(), "SetupPelriVan.exe");
            try
            {
                // ResponseHeadersRead lets the call return once the headers arrive, so the body
                // can be read in chunks with progress instead of being buffered whole.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(
                    _installerUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                {
                    response.EnsureSuccessStatusCode();

                    // -1 marks a missing Content-Length. Progress then stays at 0 and the status
                    // shows only the bytes received.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(_cts.Token))
                    using (var fileStream = new FileStream(installerPath, FileMode.Create, FileAccess.Write,
                        FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0;
                        int bytesRead;
                        while ((bytesRead = await contentStream.ReadAsync(buffer, _cts.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _cts.Token);
                            totalRead += bytesRead;

                            // E.g. 40960 of 81920 bytes gives a progress of 0.5 and the text "40.0
                            // KB / 80.0 KB".
                            double progress = totalBytes > 0 ? (double)totalRead / totalBytes : 0;
                            string status = totalBytes > 0
                                ? FormatBytes(totalRead) + " / " + FormatBytes(totalBytes)
                                : FormatBytes(totalRead);

                            DownloadProgress.Progress = progress;
                            StatusLabel.Text = "Downloading... " + status;
                        }
                    }

                    DownloadProgress.Progress = 1;
                    StatusLabel.Text = "Starting installer...";

                    await LaunchInstallerAndExit(installerPath);
                }
            }
            catch (OperationCanceledException)
            {
                // The user cancelled.
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // A Win32Exception with native code 1223 is treated as a cancellation rather than
                // a failure, so it is not logged.
                StatusLabel.Text = "Update cancelled.";
                await CloseSafe();
            }
            catch (Exception ex)
            {
                Global.ErrorLog(this.GetType().Name + " - RunUpdate - " + ex.ToString(), true);
                StatusLabel.Text = "Update failed: " + ex.Message;
                await CloseSafe();
            }
        }
        private async Task LaunchInstallerAndExit(string installerPath)
        {
            // UseShellExecute has the operating system open the file as it would on a
            // double-click.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath)
            {
                UseShellExecute = true
            });


            // Started is set before the process is killed, and it is the flag Updater reads after
            // the popup.
            Started = true;
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            await Task.CompletedTask;
        }

        private static string FormatBytes(long bytes)
        {
            // Each threshold is a power of 1024: 1048576 bytes prints "1.0 MB", 1536 prints "1.5
            // KB" and 1023 prints "1023 B".
            return bytes >= 1048576L ? (bytes >= 1073741824L ? $"{bytes / 1.073741824e+09:F1} GB" : $"{bytes / 1.048576e+06:F1} MB") : (bytes >= 1024L ? $"{bytes / 1024.0:F1} KB" : $"{bytes} B");
        }
    }
}
