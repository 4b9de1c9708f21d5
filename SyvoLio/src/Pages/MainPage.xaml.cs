/*
 * Main page code-behind that owns a MainViewModel and lets other code refresh its server list from
 * Statics.ClientUser.Servers and set the selected server by index.
 */
using SyvoLio.Models;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace SyvoLio.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        public MainPage()
        {
            DataContext = new ViewModels.MainViewModel();
            InitializeComponent();
        }
        /// <summary>
        /// Builds a new ObservableCollection holding the user's current servers and assigns it in
        /// place of the old collection.
        /// </summary>
        public void UpdateServers()
        {
            ((ViewModels.MainViewModel)DataContext).Servers = new ObservableCollection<Server>(Statics.ClientUser.Servers);
        }

        /// <summary>
        /// The index is passed to SelectedServerIndex unchanged, with no range check here.
        /// </summary>
        public void SetSelectedServer(int index)
        {
            ((ViewModels.MainViewModel)DataContext).SelectedServerIndex = index;
        }

    }
}
