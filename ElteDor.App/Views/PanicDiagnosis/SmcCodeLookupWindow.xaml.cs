/*
 * Lookup window that builds its own view model from the given service and role, and deletes a code
 * row after the user confirms.
 */
using System.Windows;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.PanicDiagnosis
{
    public partial class SmcCodeLookupWindow : Window
    {
        public SmcCodeLookupWindow(SmcCodeService service, string role)
        {
            InitializeComponent();
            DataContext = new SmcCodeLookupViewModel(service, role);
        }

        private SmcCodeLookupViewModel ViewModel => DataContext as SmcCodeLookupViewModel;

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose DataContext is not an SmcSensorCode are ignored.
            if (!(((FrameworkElement)sender).DataContext is SmcSensorCode code))
            {
                return;
            }
            // The prompt shows the hex code and device model so the user can identify the row;
            // only Yes deletes it by Id.
            if (MessageBox.Show($"Xóa mã \"{code.HexCode}\" ({code.DeviceModel})?", "Xác nhận xóa",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ViewModel.DeleteById(code.Id);
            }
        }
    }
}
