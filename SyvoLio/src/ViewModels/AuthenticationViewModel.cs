/*
 * Drives the sign-in screen: bindable flags switch the hint texts, the login button and the
 * progress label, and two commands handle a password login and open the signup page. On
 * construction, if a saved token file exists, the form is hidden and the token is re-authenticated
 * on a background task. A rejected token deletes the file. A password login that succeeds writes
 * the returned token to that same file, so the next start can take the saved-token path. Both
 * paths store the user in Statics.ClientUser and then choose, by the same checks, between the
 * expired page, an alert and the main page.
 */
using SyvoLio.Pages;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoLio.ViewModels
{
    public class AuthenticationViewModel : ViewModelBase
    {
        private bool _isAuthLoading;

        public bool IsAuthLoading
        {
            get { return _isAuthLoading; }
            set { _ = SetProperty(ref _isAuthLoading, value); }
        }

        private bool _isLabelVisible;

        public bool IsLabelVisible
        {
            get { return _isLabelVisible; }
            set { _ = SetProperty(ref _isLabelVisible, value); }
        }

        private bool _isUsernameTextBlockVisible;

        public bool IsUsernameTextBlockVisible
        {
            get { return _isUsernameTextBlockVisible; }
            set { _ = SetProperty(ref _isUsernameTextBlockVisible, value); }
        }

        private bool _isPasswordTextBlockVisible;

        public bool IsPasswordTextBlockVisible
        {
            get { return _isPasswordTextBlockVisible; }
            set { _ = SetProperty(ref _isPasswordTextBlockVisible, value); }
        }

        private bool _isLoginButtonVisible;

        public bool IsLoginButtonVisible
        {
            get { return _isLoginButtonVisible; }
            set { _ = SetProperty(ref _isLoginButtonVisible, value); }
        }

        private string _email;

        public string Email
        {
            get { return _email; }
            set
            {
                SetProperty(ref _email, value);
                // The hint over the email box shows only while the box is empty; typing "a" hides
                // it and clearing the box shows it again.
                if (_email.Length > 0)
                    IsUsernameTextBlockVisible = false;
                else
                    IsUsernameTextBlockVisible = true;
            }
        }

        public ICommand LoginCommand { get; set; }
        public ICommand SignupCommand { get; set; }

        private ObservableCollection<string> _connectionTypes;

        public ObservableCollection<string> ConnectionTypes
        {
            get { return _connectionTypes; }
            set { SetProperty(ref _connectionTypes, value); }
        }

        #region Constructors

        /// <summary>
        /// The form starts usable with the progress label hidden; LoginPrevious runs last so that,
        /// when a token file exists, its hiding of the form replaces these defaults.
        /// </summary>
        public AuthenticationViewModel()
        {
            this.IsLabelVisible = false;
            this.IsLoginButtonVisible = true;
            this.IsUsernameTextBlockVisible = true;
            this.IsPasswordTextBlockVisible = true;
            LoginCommand = new DelegateCommand(LoginCommandHandler);
            SignupCommand = new DelegateCommand(SignupCommandHandler);
            LoginPrevious();
        }

        void LoginPrevious()
        {
            // With no saved token the form keeps the state set in the constructor and nothing runs
            // in the background.
            if (!File.Exists(Statics.SyvolioJWTFile))
                return;

            IsAuthLoading = true;
            IsLoginButtonVisible = false;
            IsUsernameTextBlockVisible = false;
            IsPasswordTextBlockVisible = false;

            Task.Run(async () =>
            {
                // Re-authentication starts only after a ten-second wait, and the form stays hidden
                // for that time.
                await Task.Delay(10000);

                var syvoLioServer = new SyvoLioServer();
                var authenticate = await syvoLioServer.AuthenticateJWtAsync(File.ReadAllText(Statics.SyvolioJWTFile));
                // The form is restored before the result is checked, so it is usable again whether
                // the token is accepted or rejected.
                this.IsLabelVisible = false;
                this.IsLoginButtonVisible = true;
                this.IsUsernameTextBlockVisible = true;
                this.IsPasswordTextBlockVisible = true;
                this.IsAuthLoading = false;

                if (!authenticate.Status)
                {
                    // Removing a rejected token means the next start shows the plain form without
                    // the wait.
                    File.Delete(Statics.SyvolioJWTFile);
                    return;
                }

                Statics.ClientUser = authenticate.ClientUser;
                // This code runs on a thread-pool thread, so navigation and alerts go through the
                // window's dispatcher.
                BaseWindow.Dispatcher.Invoke(() =>
                {
                    if (Statics.ClientUser != null)
                    {
                        // An expired user, or one with no IBSng value, goes to the expired page
                        // even if servers exist; the server list is checked only after that.
                        if (Statics.ClientUser.Expired || Statics.ClientUser.IBSng == null)
                            NavigateToExpired();
                        else if (Statics.ClientUser.Servers == null || Statics.ClientUser.Servers.Count <= 0)
                            Statics.ShowAlert("خطایی رخ داده است");
                        else
                            NavigateToMain();
                    }
                });
            });
        }
        #endregion

        #region Methods

        private void SignupCommandHandler(object obj)
        {
            // The signup address is passed to explorer as an argument rather than opened from
            // inside the application.
            var process = new Process
            {
                StartInfo =
                {
                    FileName = "explorer",
                    Arguments = "https://vendor-portal.example/auth/signup",
                    CreateNoWindow = true
                }
            };
            process.Start();
        }

        private void LoginCommandHandler(object obj)
        {
            // The command parameter is expected to be the PasswordBox itself, so the password is
            // read when the button is pressed.
            HandleLogin((obj as PasswordBox).Password);
        }

        async void HandleLogin(string password)
        {
            // Whitespace-only input counts as empty: "  " trims to length 0 and raises the alert
            // without contacting the server.
            if (Email == null || Email.Trim().Length < 1)
            {
                AlertWindow.ShowAlert("ایمیل خود را وارد کنید");
                return;
            }
            else if (password == null || password.Trim().Length < 1)
            {
                AlertWindow.ShowAlert("گذرواژه خود را وارد کنید");
                return;
            }
            IsLabelVisible = true;
            IsLoginButtonVisible = false;
            SyvoLioServer server = new SyvoLioServer();
            var authenticate = await server.AuthenticateAsync(Email, password);

            if (!authenticate.Status)
            {
                // Both flags were set just before the request, so flipping them gives false and
                // true again and restores the form.
                IsLabelVisible = !IsLabelVisible;
                IsLoginButtonVisible = !IsLoginButtonVisible;
                AlertWindow.ShowAlert("ایمیل یا گذرواژه اشتباه است");
                return;
            }

            Statics.ClientUser = authenticate.ClientUser;
            // The token is written before the expiry check, so an expired user also keeps a token
            // for the next start's automatic attempt.
            File.WriteAllText(Statics.SyvolioJWTFile, authenticate.ClientUser.Token);

            if (Statics.ClientUser.Expired || Statics.ClientUser.IBSng == null)
                NavigateToExpired();
            else if (Statics.ClientUser.Servers == null || Statics.ClientUser.Servers.Count <= 0)
            {
                // As on the saved-token path: an alert, and the form stays usable.
                IsLabelVisible = false;
                IsLoginButtonVisible = true;
                Statics.ShowAlert("خطایی رخ داده است");
            }
            else
                NavigateToMain();
        }

        private void NavigateToMain()
        {
            var mainPage = new MainPage();
            // Both callers reach this only when Servers has at least one entry, so index 0 exists
            // once the servers are loaded.
            mainPage.UpdateServers();
            mainPage.SetSelectedServer(0);
            AuthenticationWindow.Navigate(mainPage);
        }

        private void NavigateToExpired()
        {
            AuthenticationWindow.Navigate(new ExpiredPage());
        }

        #endregion
    }
}
