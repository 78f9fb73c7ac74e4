/*
 * Modal dialog that collects a new account's username, password, display name and role. Save
 * validates the input and fills the Result properties, which the caller reads only when ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.Core.Services;
namespace ElteDor.App.Views.SystemScreens
{
    public partial class UserCreateWindow : Window
    {
        public string ResultUsername { get; private set; }
        public string ResultPassword { get; private set; }
        public string ResultDisplayName { get; private set; }
        public string ResultRole { get; private set; }

        public UserCreateWindow()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Hides any earlier error so that only the current validation message shows.
            ErrorText.Visibility = Visibility.Collapsed;

            if (string.IsNullOrWhiteSpace(UsernameBox.Text))
            {
                ShowError("Vui lòng nhập tên đăng nhập.");
                return;
            }
            // The length is checked against AuthService.MinPasswordLength.
            if (string.IsNullOrEmpty(PasswordBoxControl.Password) || PasswordBoxControl.Password.Length < AuthService.MinPasswordLength)
            {
                ShowError("Mật khẩu phải có ít nhất 6 ký tự.");
                return;
            }

            ResultUsername = UsernameBox.Text.Trim();
            // The password is kept exactly as typed, without trimming.
            ResultPassword = PasswordBoxControl.Password;
            // A blank display name falls back to the trimmed username; for example "  an " with an
            // empty display name gives "an" for both.
            ResultDisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? ResultUsername : DisplayNameBox.Text.Trim();
            // The role comes from the selected item's Tag, or "staff" when nothing is selected or
            // the Tag is not a string.
            ResultRole = (RoleCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "staff";
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
