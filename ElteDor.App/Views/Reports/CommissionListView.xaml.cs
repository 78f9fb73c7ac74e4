/*
 * Opens the commission settings dialog from the report view, filled with the view model's current
 * settings. It passes the edited values back to the view model only when the dialog is confirmed,
 * so cancelling saves nothing.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.Reports
{
    public partial class CommissionListView : UserControl
    {
        public CommissionListView()
        {
            InitializeComponent();
        }

        private CommissionViewModel? ViewModel => DataContext as CommissionViewModel;

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var current = ViewModel!.GetSettings();
            var dialog = new CommissionSettingsWindow(current) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel.SaveSettings(dialog.Result!);
            }
        }
    }
}
