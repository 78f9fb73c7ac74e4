/*
 * Settings screen code-behind. It runs the dialogs for creating and editing users, changing the
 * licence and wiping all data. Results go to the SettingsViewModel held in DataContext, after
 * which the affected user list or licence details are refreshed.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.Common;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;
using ElteDor.App.Views.License;

namespace ElteDor.App.Views.SystemScreens
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private SettingsViewModel ViewModel => DataContext as SettingsViewModel;

        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new UserCreateWindow { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel.CreateEmployee(dialog.ResultUsername, dialog.ResultPassword, dialog.ResultDisplayName, dialog.ResultRole);
                ViewModel.RefreshUsersCommand.Execute(null);
            }
        }

        /// <summary>
        /// The profile is updated first. The password is reset only when the dialog returned a
        /// non-null new password, and the list refreshes afterwards.
        /// </summary>
        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            var user = (sender as Button)?.DataContext as User;
            if (user == null) return;

            var dialog = new UserEditWindow(user) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel.UpdateUser(user.Id, dialog.ResultDisplayName, dialog.ResultRole, dialog.ResultIsActive);
                if (dialog.ResultNewPassword != null)
                    ViewModel.ResetPassword(user.Id, dialog.ResultNewPassword);
                ViewModel.RefreshUsersCommand.Execute(null);
            }
        }

        /// <summary>
        /// Unlike at startup, cancelling here keeps the app running. The licence display is
        /// refreshed whatever the outcome.
        /// </summary>
        private void ChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = new ActivationViewModel(AppServices.LicenseService);
            var window = new ActivationWindow { DataContext = viewModel, Owner = Window.GetWindow(this) };
            viewModel.ActivationSucceeded += (_, __) =>
            {
                window.DialogResult = true;
                window.Close();
            };
            window.ShowDialog();
            ViewModel.RefreshLicense();
        }

        /// <summary>
        /// Wiping passes three gates in order: the typed phrase must match, then two Yes answers
        /// are needed. Failing any gate returns without calling the command.
        /// </summary>
        private void WipeAllData_Click(object sender, RoutedEventArgs e)
        {
            // String inequality here is an exact ordinal comparison with no trimming, so a
            // trailing space or a different letter case fails.
            if (ViewModel.WipeConfirmationText != ViewModel.RequiredWipeConfirmationPhrase)
            {
                MessageBox.Show($"Vui lòng gõ đúng \"{ViewModel.RequiredWipeConfirmationPhrase}\" trước khi xóa.",
                    "Chưa xác nhận đúng", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var first = MessageBox.Show(
                "Bạn có chắc chắn muốn XÓA TOÀN BỘ DỮ LIỆU? Hành động này không thể hoàn tác.",
                "Xác nhận lần 1", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (first != MessageBoxResult.Yes) return;

            var second = MessageBox.Show(
                "Xác nhận LẦN CUỐI: toàn bộ kho hàng, khách hàng, đơn bán hàng, tài khoản và bản quyền sẽ mất vĩnh viễn. Tiếp tục?",
                "Xác nhận lần 2", MessageBoxButton.YesNo, MessageBoxImage.Stop);
            if (second != MessageBoxResult.Yes) return;

            ViewModel.WipeAllDataCommand.Execute(null);
        }
    }
}
