/*
 * Code-behind for the sign-in page that creates an AuthenticationViewModel as its data context and
 * keeps that view model's IsPasswordTextBlockVisible flag in step with whether the password box
 * holds text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoLio.Pages
{
    /// <summary>
    /// Interaction logic for AuthPage.xaml
    /// </summary>
    public partial class AuthPage : Page
    {
        public AuthPage()
        {
            DataContext = new ViewModels.AuthenticationViewModel();
            InitializeComponent();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so the hint is toggled here: any typed character
        /// hides it, and clearing the box shows it again.
        /// </summary>
        private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (passwordBox.Password.Length > 0)
            {
                 ((ViewModels.AuthenticationViewModel)DataContext).IsPasswordTextBlockVisible = false;
                return;
            }

            ((ViewModels.AuthenticationViewModel)DataContext).IsPasswordTextBlockVisible = true;
        }
    }
}
