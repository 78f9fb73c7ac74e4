/*
 * Activation dialog that tells its view model to stop polling when the window closes, whatever the
 * reason it closed.
 */
using System.Windows;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.License
{
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            // DataContext is read when the window closes, and a context of any other type is
            // skipped.
            Closed += (sender, args) => (DataContext as ActivationViewModel)?.StopPolling();
        }

        private ActivationViewModel ViewModel => DataContext as ActivationViewModel;

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
