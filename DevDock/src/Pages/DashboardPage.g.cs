namespace DevDock.Pages
{
    public sealed partial class DashboardPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public DashboardPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Dashboard display state lives on the ViewModel so it survives page navigation.
        /// </summary>
        public DevDock.ViewModels.DashboardViewModel Vm => App.Services.Dashboard;


        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            Vm.SyncAccounts();
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            EmptyState.Visibility = Vm.HasAccounts ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;
            ContentGrid.Visibility = Vm.HasAccounts ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private async void Refresh_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await Vm.RefreshAsync();
        }

        private void Widget_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            App.MainWindow.ShowWidget();
        }

        private void AddAccount_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            App.MainWindow.NavigateTo(typeof(AccountsPage), "add");
        }
    }
}
