/*
 * Runs a batch script that installs TapDriver and reports the outcome to its window. The install
 * command hides the buttons, shows a progress label and starts a watchdog task that exits the
 * application after 60 seconds, unless the install task clears a shared flag first. The script's
 * standard output decides the result: text containing "successfully" sets IsTapDriverInstalled and
 * closes the window through ForceClose, and any other text shows an alert. The exit command ends
 * the process at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SyvoLio.ViewModels
{
   public class InstallTapDriverViewModel : ViewModelBase
    {
        private InstallTapDriverWindow _installTapDriverWindow;
        /// <summary>
        /// A plain public field rather than a notifying property, set to true only after the output
        /// reports success.
        /// </summary>
        public bool IsTapDriverInstalled;
        private bool _areButtonsVisible;

        public bool AreButtonsVisible
        {
            get { return _areButtonsVisible; }
            set { SetProperty(ref _areButtonsVisible, value); }
        }

        private bool _isLabelVisible;

        public bool IsLabelVisible
        {
            get { return _isLabelVisible; }
            set { SetProperty(ref _isLabelVisible, value); }
        }

        #region Commands

        public ICommand ExitCommand { get; set; }
        public ICommand InstallCommand { get; set; }
        #endregion

        #region Constructors

        public InstallTapDriverViewModel(InstallTapDriverWindow installTapDriverWindow)
        {
            _installTapDriverWindow = installTapDriverWindow;
            AreButtonsVisible = true;
            IsLabelVisible = false;
            ExitCommand = new DelegateCommand(ExitCommandHandler);
            InstallCommand = new DelegateCommand(InstallCommandHandler);
        }
        #endregion

        #region Methods

        private void ExitCommandHandler(object obj)
        {
            Environment.Exit(0);
        }

        private async void InstallCommandHandler(object obj)
        {
            IsLabelVisible = true;
            AreButtonsVisible = false;
            // The flag is captured by both tasks; the install task clears it when the script
            // returns, which stops the watchdog at its next one-second check.
            var exitAfter60Secs = true;
            _ = Task.Run(async () =>
             {
                 // Sixty one-second delays give the script about a minute; a script that finishes
                 // after 45 seconds clears the flag, and the watchdog returns at its 46th check.
                 for (var i = 0; i < 60; i++)
                 {
                     await Task.Delay(1000);
                     if (!exitAfter60Secs)
                         return;

                 }
                 //60 Seconds passed and could not install driver
                Statics.ShowAlert("خطا در نصب TapDriver");
                 Environment.Exit(0);
             });

            string installResult = await Task.Run(() =>
            {
                string result = InstallDriver();
                exitAfter60Secs = false;
                return result;
            });
              

            // Success depends only on the word "successfully" in standard output; the exit code
            // and standard error are not consulted.
            if (installResult.Contains("successfully"))
            {
                IsTapDriverInstalled = true;
                _installTapDriverWindow.ForceClose();
            }
            else
            {
                Statics.ShowAlert("خطا در نصب TapDriver");
            } 
        }

        private string InstallDriver()
        {
            // Both paths resolve against the current working directory, and the script runs inside
            // the drivers folder.
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = Path.GetFullPath("drivers/add_tap_device.bat"),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetFullPath("drivers")
                }
            };
            process.Start();
            // Both pipes are drained while the script runs, so a full pipe cannot block it.
            var errors = process.StandardError.ReadToEndAsync();
            var result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Standard error is awaited only so that its pipe is drained; its text is not
            // returned.
            errors.Wait();
            return result;
        }
        #endregion
    }
}
