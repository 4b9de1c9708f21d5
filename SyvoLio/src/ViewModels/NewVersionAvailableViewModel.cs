/*
 * Backs the new-version prompt, built from AutoUpdater.NET's update details. Exit shuts the
 * application down. Install hides the buttons, shows a label, downloads the package from
 * DownloadURL into a fixed zip in the temp folder, starts ALU.exe and ends the process. Any
 * failure on that path shows an alert and shuts down.
 */
using SyvoLio.Pages;
using AutoUpdaterDotNET;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SyvoLio.ViewModels
{
    public class NewVersionAvailableViewModel : ViewModelBase
    {
        /// <summary>
        /// Update details from AutoUpdater.NET; only DownloadURL is read.
        /// </summary>
        private UpdateInfoEventArgs _args;
        public bool AreButtonsVisible { get => _areButtonsVisible; set => SetProperty(ref _areButtonsVisible, value); }
        public bool IsLabelVisible { get => _isLabelVisible; set => SetProperty(ref _isLabelVisible, value); }

        public ICommand ExitCommand { get; set; }
        public ICommand InstallCommand { get; set; }

        private bool _areButtonsVisible = false;
        private bool _isLabelVisible;

        public NewVersionAvailableViewModel(UpdateInfoEventArgs args)
        {
            _args = args;
            // The prompt opens with its buttons shown and the label hidden.
            AreButtonsVisible = true;
            IsLabelVisible = false;

            ExitCommand = new DelegateCommand(ExitCommandHandler);
            InstallCommand = new DelegateCommand(InstallCommandHandler);
        }

        private void ExitCommandHandler(object obj)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Because this is async void, the try/catch is the only place where errors from the
        /// awaited download are caught.
        /// </summary>
        private async void InstallCommandHandler(object obj)
        {
            IsLabelVisible = true;
            AreButtonsVisible = false;
            try
            {
                var client = new HttpClient();
                var stream = await client.GetStreamAsync(_args.DownloadURL);
                string saveZipAt = Path.Combine(Path.GetTempPath(), "__syvolio_update.zip");
                // A zip left over from an earlier run is deleted first, because OpenWrite does not
                // truncate, and a shorter new download would keep the old trailing bytes.
                if (File.Exists(saveZipAt))
                {
                    File.Delete(saveZipAt);
                }

                await Task.Delay(200);

                using (var fileStream = File.OpenWrite(saveZipAt))
                {
                    await stream.CopyToAsync(fileStream);
                }

                // If the stream copy left no file, WebClient downloads the same URL again
                // synchronously.
                if (!File.Exists(saveZipAt))
                {
                    using (var clientWebClient = new WebClient())
                    {
                        clientWebClient.DownloadFile(_args.DownloadURL, saveZipAt);
                    }
                }

                // Starts ALU.exe by a relative name. Environment.Exit then ends the process at
                // once, skipping WPF's application shutdown.
                Process.Start(new ProcessStartInfo("ALU.exe") { UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                Environment.Exit(0);
            }
            catch (Exception)
            {
                Statics.ShowAlert("خطا در بروزرسانی");
                Application.Current.Shutdown();
            }
        }
    }
}
