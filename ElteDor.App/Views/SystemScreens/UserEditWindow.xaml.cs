/*
 * Modal dialog for editing an existing user. It prefills from the given User, and Save validates
 * the input before exposing the display name, role, active flag and optional new password as
 * Result properties. The username is displayed but not returned.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.SystemScreens
{
    public partial class UserEditWindow : Window
    {
        private readonly User _editingUser;

        public string ResultDisplayName { get; private set; }
        public string ResultRole { get; private set; }
        public bool ResultIsActive { get; private set; }
        public string ResultNewPassword { get; private set; }

        /// <summary>
        /// userToEdit must not be null, since it is dereferenced at once.
        /// </summary>
        public UserEditWindow(User userToEdit)
        {
            InitializeComponent();
            _editingUser = userToEdit;

            UsernameBox.Text = userToEdit.Username;
            DisplayNameBox.Text = userToEdit.DisplayName;
            IsActiveCheck.IsChecked = userToEdit.IsActive;

            // Selects the item whose Tag equals the user's Role. If none matches, the combo keeps
            // its markup selection. Every item must be a ComboBoxItem for this cast loop to run.
            foreach (ComboBoxItem item in RoleCombo.Items)
            {
                if ((string)item.Tag == userToEdit.Role)
                {
                    RoleCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;

            if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
            {
                ShowError("Vui lòng nhập tên hiển thị.");
                return;
            }

            string newPassword = NewPasswordBoxControl.Password;
            // An empty field means the password stays unchanged; only a non-empty value shorter
            // than the minimum is rejected.
            if (!string.IsNullOrEmpty(newPassword) && newPassword.Length < AuthService.MinPasswordLength)
            {
                ShowError("Mật khẩu mới phải có ít nhất 6 ký tự.");
                return;
            }

            ResultDisplayName = DisplayNameBox.Text.Trim();
            // Falls back to the user's current role when no item with a string Tag is selected.
            ResultRole = (RoleCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? _editingUser.Role;
            ResultIsActive = IsActiveCheck.IsChecked == true;
            // Null signals that no reset should happen; SettingsView resets the password only when
            // this is non-null.
            ResultNewPassword = string.IsNullOrEmpty(newPassword) ? null : newPassword;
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
