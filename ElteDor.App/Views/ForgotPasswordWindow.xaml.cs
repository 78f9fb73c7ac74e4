/*
 * Dialog that resets a password from a username, recovery code and new password, then closes with
 * a true result. When the auth service returns a fresh recovery code, that code is shown in a
 * modal RecoveryCodeWindow before the dialog closes.
 */
namespace ElteDor.App.Views;

using System.Windows;
using ElteDor.App.Common;
using ElteDor.Core.Services;

public partial class ForgotPasswordWindow : Window
{
    public ForgotPasswordWindow()
    {
        this.InitializeComponent();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        this.ErrorText.Visibility = Visibility.Collapsed;
        // A mismatched confirmation is caught here, so the service is never called with it.
        if (this.NewPasswordBox.Password != this.ConfirmPasswordBox.Password)
        {
            this.ShowError("Hai lần nhập mật khẩu mới không khớp.");
            return;
        }

        try
        {
            var newCode = AppServices.AuthService.ResetPasswordWithRecoveryCode(
                this.UsernameBox.Text, this.CodeBox.Text, this.NewPasswordBox.Password);

            MessageBox.Show(this,
                newCode == null
                    ? "Đã đặt lại mật khẩu."
                    : "Đã đặt lại mật khẩu. Mã khôi phục cũ đã hết hiệu lực, hãy lưu mã mới ở bước tiếp theo.",
                "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);

            // A null return means no new code was issued; otherwise it is shown before
            // DialogResult closes this window.
            if (newCode != null)
            {
                var recoveryWindow = new RecoveryCodeWindow(newCode)
                {
                    Owner = this
                };
                recoveryWindow.ShowDialog();
            }

            this.DialogResult = true;
        }
        catch (AuthException ex)
        {
            // Only AuthException is shown inline, and the dialog stays open for another try.
            this.ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        this.ErrorText.Text = message;
        this.ErrorText.Visibility = Visibility.Visible;
    }
}
