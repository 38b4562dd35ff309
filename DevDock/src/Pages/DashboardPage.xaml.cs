/*
 * Shows the app-wide dashboard view model and switches between an empty-state panel and the
 * content grid. Each navigation here re-syncs the cards with the configured accounts before
 * choosing the panel. The buttons hand off to the view model and the main window.
 */
using DevDock.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace DevDock.Pages
{
    public sealed partial class DashboardPage : Page
    {
        public DashboardPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Dashboard display state lives on the ViewModel so it survives page navigation.
        /// </summary>
        public DashboardViewModel Vm => App.Services.Dashboard;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The sync must run first, because HasAccounts reads the card count it updates.
            Vm.SyncAccounts();
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            EmptyState.Visibility = Vm.HasAccounts ? Visibility.Collapsed : Visibility.Visible;
            ContentGrid.Visibility = Vm.HasAccounts ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await Vm.RefreshAsync();
        }

        private void Widget_Click(object sender, RoutedEventArgs e)
        {
            App.MainWindow.ShowWidget();
        }

        private void AddAccount_Click(object sender, RoutedEventArgs e)
        {
            // The "add" parameter is passed through navigation to AccountsPage.
            App.MainWindow.NavigateTo(typeof(AccountsPage), "add");
        }
    }
}
